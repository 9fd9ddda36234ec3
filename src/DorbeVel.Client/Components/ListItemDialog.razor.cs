using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Components;

[Authorize]
public partial class ListItemDialog
{
    [Parameter] public string ItemName { get; set; } = string.Empty;
    [Parameter] public EventCallback<ShopFavoritesBindingModel> OnSaved { get; set; }
    [Parameter] public ShopFavoritesBindingModel Model { get; set; } = new();
    [Parameter] public int? SelectedFavoritesId { get; set; }

    private List<ShopFavorites> Favorites { get; } = new();

    private ViewState State { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject] private ILogger<ListItemDialog> Logger { get; set; } = default!;

    [Inject] private WeegbaasShopClient WeegbaasShopClient { get; set; } = default!;

    protected override async Task OnParametersSetAsync()
    {
        if (!SelectedFavoritesId.HasValue)
        {
            // Parameters can be set many times, so the lists are fetched only while none are
            // loaded.
            if (!Favorites.Any())
            {
                var favorites = await WeegbaasShopClient.GetMenusAsync().ConfigureAwait(true);
                Favorites.AddRange(favorites);
            }

            // A single list is preselected so the user need not choose it.
            if (Favorites.Count == 1)
                SelectedFavoritesId = Favorites[0].Id;
        }
    }

    private async Task SaveAsync()
    {
        const int factorGrToKg = 1000;

        // Without a chosen list nothing is saved and the buttons stay enabled.
        if (!SelectedFavoritesId.HasValue)
            return;

        State = ViewState.Busy;
        decimal? enteredWeight = Model.UnitWeight;

        try
        {
            // Only a positive weight is converted, from grams as entered to kilograms, by dividing
            // by 1000. A null or zero weight is sent unchanged. The division changes Model itself,
            // which is also handed to OnSaved; a failed save gives the grams back for a retry.
            if (Model.UnitWeight.HasValue && Model.UnitWeight > 0)
                Model.UnitWeight /= factorGrToKg;

            await WeegbaasShopClient.SaveItemOnMenuAsync(
                    SelectedFavoritesId.Value, Model)
                .ConfigureAwait(true);

            await JSRuntime.InvokeVoidAsync("closeModal").ConfigureAwait(true);
            await OnSaved.InvokeAsync(Model).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // On failure the modal stays open, with the weight as entered, and OnSaved is not raised.
            Model.UnitWeight = enteredWeight;
            Logger.LogError(exception, "Failed to save item to favorites list.");
        }
        finally
        {
            State = ViewState.Default;
        }
    }
}
