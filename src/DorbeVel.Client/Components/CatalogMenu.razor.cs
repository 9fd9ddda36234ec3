/*
 * Drives the catalog side menu. It loads the category groups and the user's favorites lists from
 * SharedDataService, and lets the user search, save a new favorites list and collapse the app
 * menu. Favorites are loaded again whenever SharedDataService raises SwitchedCustomer. Each load
 * goes through a one-slot semaphore and is skipped once Disposing is set, because Dispose
 * unsubscribes the handler and disposes that semaphore.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Components;

[Authorize]
public sealed partial class CatalogMenu : IDisposable
{
    [Parameter]
    public bool AppMenuExpanded { get; set; } = true;

    private bool AddList { get; set; }

    [Parameter]
    public EventCallback<bool> AppMenuChanged { get; set; }

    private List<ShopMenuItem> Favorites { get; } = new();

    private ShopFavoritesModel Form { get; } = new()
    {
        Items = Array.Empty<int>()
    };

    [Parameter]
    public ShopMenuItem CurrentItem { get; set; }

    private bool Disposing { get; set; }

    private List<ShopMenuItem> ItemGroups { get; } = new();

    [Inject]
    private ILogger<CatalogMenu> Logger { get; set; }

    private SearchModel Model { get; } = new();

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Parameter]
    public bool ShowFilterButton { get; set; }

    /// <summary>
    /// With one slot, only one favorites load runs at a time. Two overlapping loads could each
    /// clear the list and then both add their results, doubling every entry.
    /// </summary>
    private SemaphoreSlim Semaphore { get; } = new(1);

    [Inject]
    private SharedDataService SharedDataService { get; set; }

    private ViewState State { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; }

    public void Dispose()
    {
        Disposing = true;

        SharedDataService.SwitchedCustomer -= HandleSwitchedCustomer;

        Semaphore.Dispose();
    }

    /// <summary>
    /// Nothing awaits this async void handler. After the 10 ms wait, the Disposing check stops a
    /// reload on a component that was disposed in the meantime.
    /// </summary>
    private async void HandleSwitchedCustomer(object sender, EventArgs e)
    {
        await Task.Delay(10).ConfigureAwait(true);

        if (Disposing)
        {
            return;
        }

        await LoadFavoritesAsync().ConfigureAwait(true);
    }

    private async Task LoadFavoritesAsync()
    {
        if (Disposing)
        {
            return;
        }

        await Semaphore.WaitAsync().ConfigureAwait(true);

        try
        {
            // The list is cleared before the fetch, so if the fetch fails it ends up empty rather
            // than still holding the previous customer's lists.
            Favorites.Clear();

            var favorites = await SharedDataService.GetFavoritesAsync()
                .ConfigureAwait(true);

            Favorites.AddRange(favorites.Select(f => new ShopMenuItem(f)));
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to load favorites lists.");
        }
        finally
        {
            // Once disposed, the semaphore is gone and the component is not rendered again.
            if (!Disposing)
            {
                Semaphore.Release();

                StateHasChanged();
            }
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the first load, so a customer switch during loading
        // still queues a reload behind the semaphore.
        SharedDataService.SwitchedCustomer += HandleSwitchedCustomer;

        try
        {
            var itemGroups = await SharedDataService.GetMenuItemsAsync()
                .ConfigureAwait(true);

            ItemGroups.AddRange(itemGroups);
        }
        catch (Exception e)
        {
            // A failure here leaves ItemGroups empty, but favorites are still loaded below.
            Logger.LogError(e, "Failed to load categories.");
        }

        await LoadFavoritesAsync().ConfigureAwait(true);
    }

    private async Task SaveListAsync()
    {
        State = ViewState.Busy;

        try
        {
            var menu = await WeegbaasShopClient.SaveMenuAsync(Form)
                .ConfigureAwait(true);

            Favorites.Add(new ShopMenuItem(menu));

            // Reset Favorites cache
            SharedDataService.Favorites = null;

            // Ordinal comparison sorts by character code, so "Zuivel" comes before "appels".
            Favorites.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

            // The form is cleared and closed only on success. After a failure the typed name stays
            // in place for another try.
            Form.Name = string.Empty;
            AddList = false;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to save favorites list.");
        }
        finally
        {
            State = ViewState.Default;
        }
    }

    private void Search()
    {
        if (string.IsNullOrWhiteSpace(Model.Query))
        {
            return;
        }

        // The query is escaped as a path segment (a space as %20, not +), so slashes or spaces stay
        // within one route segment and the route gives back the query as typed.
        NavigationManager.NavigateTo("/bestellen/zoek/" + Uri.EscapeDataString(Model.Query));
    }

    private async Task ToggleMenuAsync()
    {
        AppMenuExpanded = !AppMenuExpanded;

        // The new value is reported to the parent through the callback, so the parent's copy of
        // the menu state stays in step.
        await AppMenuChanged.InvokeAsync(AppMenuExpanded)
            .ConfigureAwait(true);
    }
}

/// <summary>
/// Holds the search box text. Search ignores blank input and escapes the rest into the route.
/// </summary>
internal class SearchModel
{
    public string Query { get; set; }
}
