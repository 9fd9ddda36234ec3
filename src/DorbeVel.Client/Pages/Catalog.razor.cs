/*
 * Runs a Blazor page that shows catalog category tiles, the customer's order lists and the items
 * of a chosen category, menu or search query, and sends item edits into the cart.
 * OnInitializedAsync subscribes the handlers and loads the menu tree and, where there is a
 * customer, the favorites. Each later parameter set resolves the routed category inside that tree
 * and reloads the items. ItemChanged notifications from the Items BindingList drive cart adds and
 * removals, and BuildRenderTree draws everything by hand. Dispose unsubscribes both handlers and
 * raises the Disposing flag that the delayed customer-switch handler checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Pages;

/// <summary>
/// The root and plain /bestellen show the top-level view, the id route selects a category through
/// CategoryId, and the search route fills Query, which may be left out.
/// </summary>
[Authorize]
[Route("/bestellen")]
[Route("/bestellen/{categoryId:int}/{categoryName}")]
[Route("/bestellen/zoek/{query?}")]
[Route("/")]
public sealed class Catalog : ComponentBase, IDisposable
{

    /// <summary>
    /// Passed down to CatalogMenu and written back through its AppMenuChanged callback;
    /// OnParametersSetAsync collapses it whenever a category is selected.
    /// </summary>
    private bool AppMenuExpanded { get; set; }

    [Inject]
    private CartService CartService { get; set; }

    /// <summary>
    /// Children of the selected category when it has any, otherwise the root entries (no ParentId)
    /// of ItemGroups. BuildRenderTree reads this only when there is no selection or the selection
    /// has children, so in practice the roots appear only on the unselected view.
    /// </summary>
    private IEnumerable<ShopMenuItem> Categories
    {
        get
        {
            if (this.SelectedCategory is not null && this.SelectedCategory.Children.Any())
            {
                return this.SelectedCategory.Children;
            }

            return ItemGroups.Where(c => !c.ParentId.HasValue);
        }
    }

    [Parameter]
    public int CategoryId { get; set; }

    [Parameter]
    public string CategoryName { get; set; }

    /// <summary>
    /// Set only by Dispose and read by HandleSwitchedCustomer after its delay.
    /// </summary>
    private bool Disposing { get; set; }

    /// <summary>
    /// Order lists of the current customer, refilled by LoadFavoritesAsync and shown only on the
    /// root view.
    /// </summary>
    private List<ShopFavorites> Favorites { get; } = new List<ShopFavorites>();

    private bool IsLoading { get; set; }

    private bool IsSearching { get; set; }

    /// <summary>
    /// Filled once from GetMenuItemsAsync; FindCategoryById searches it and Categories filters its
    /// roots.
    /// </summary>
    private List<ShopMenuItem> ItemGroups { get; } = new List<ShopMenuItem>();

    /// <summary>
    /// A BindingList so edits to listed items raise ListChanged, which HandleItemsChanged turns
    /// into cart calls.
    /// </summary>
    private BindingList<ShopItemView> Items { get; } = new BindingList<ShopItemView>();

    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Inject]
    private ILogger<Catalog> Logger { get; set; }

    [Parameter]
    public string Query { get; set; }

    private ShopMenuItem SelectedCategory { get; set; }

    [Inject]
    private SharedDataService SharedDataService { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; }

    /// <summary>
    /// Removing the SwitchedCustomer handler stops the shared service from calling this page after
    /// disposal; the flag covers a handler already waiting in its delay at that moment.
    /// </summary>
    public void Dispose()
    {
        this.Disposing = true;
        Items.ListChanged -= HandleItemsChanged;
        SharedDataService.SwitchedCustomer -= HandleSwitchedCustomer;
    }

    /// <summary>
    /// Depth-first search for CategoryId: a match anywhere on the current level wins before any
    /// recursion, then each child list is searched in order. Example: id 7 among roots [1, 2], with
    /// root 1 holding children [5, 7], returns child 7. Returns null when nothing matches.
    /// </summary>
    private ShopMenuItem FindCategoryById(IEnumerable<ShopMenuItem> items)
    {
        if (items is null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        if (items.Any(c => c.Id == this.CategoryId))
        {
            return items.First(c => c.Id == this.CategoryId);
        }

        foreach (var item in items)
        {
            if (item.Children.Any())
            {
                var category = this.FindCategoryById(item.Children);

                if (category is not null)
                {
                    return category;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Runs as an async void handler for every BindingList change, so cart failures are caught and
    /// logged here; nothing else would observe them. Only ItemChanged passes, so the Clear (Reset)
    /// and Add (ItemAdded) calls in LoadItemsAsync never touch the cart.
    /// </summary>
    private async void HandleItemsChanged(object sender, ListChangedEventArgs e)
    {
        // Unit weights are in grams (see the confirm text); weightDivider turns them into
        // kilograms, so 250 becomes 250 / 1000.
        const int minimumWeight = 5;
        const int weightDivider = 1000;

        if (e.ListChangedType != ListChangedType.ItemChanged)
        {
            return;
        }

        // NewIndex is the position of the changed item in Items.
        var item = Items[e.NewIndex];

        // A missing or non-positive piece count means removal, which only happens for an item
        // already linked to a cart line. CartId is cleared after a successful remove so a later
        // positive count starts a fresh line.
        if (item.Pieces is null or <= 0)
        {
            if (item.CartId.HasValue)
            {
                try
                {
                    await this.CartService.RemoveAsync(item.CartId.Value).ConfigureAwait(true);
                    item.CartId = null;
                }
                catch (Exception ex)
                {
                    this.Logger.LogError(ex, "Failed to remove item from cart.");
                }
            }

            return;
        }

        // A weight item without a positive unit weight is skipped entirely, leaving any existing
        // cart line as it was.
        if (item.IsWeight && item.UnitWeight is null or <= 0)
        {
            return;
        }

        // Weights below 5 grams need a browser confirm through JS interop; cancelling leaves the
        // cart unchanged.
        if (item.IsWeight && item.UnitWeight < minimumWeight)
        {
            if (!await this.JSRuntime.InvokeAsync<bool>("confirm", $"Je hebt een laag portiegewicht ingevuld: {item.UnitWeight} gram. Is dit juist?"))
            {
                return;
            }
        }

        try
        {
            // An item already in the cart sends its existing Id again; only the first add creates
            // a new Guid.
            var cartId = item.CartId ?? Guid.NewGuid();

            // Quantity is Pieces times unit weight over 1000; without a unit weight the factor is
            // 1000 / 1000, so 3 pieces give Quantity 3. UnitWeight is sent in kilograms, or null
            // when not positive. DeliveryDate is always seven days after today's local date.
            await this.CartService.AddAsync(new ShopCartView
                {
                    DeliveryDate = DateTime.Today.AddDays(7),
                    Id = cartId,
                    ItemId = item.Item.Id,
                    ItemName = item.Item.Name,
                    ItemNumber = item.Item.ItemNumber,
                    Pieces = item.Pieces.Value,
                    PriceSource = item.SelectedUnit.PriceSource,
                    Quantity = item.Pieces.Value * ((item.UnitWeight ?? weightDivider) / weightDivider),
                    Unit = item.SelectedUnit.Unit,
                    UnitPrice = item.SelectedUnit.Price,
                    UnitWeight = item.UnitWeight is not null and > 0 ? item.UnitWeight / weightDivider : null,
                    Vat = item.Item.Vat
                }).ConfigureAwait(true);

            // Stored only after AddAsync succeeds, so a failed add leaves the item unlinked and
            // the next change tries again with another new Guid.
            item.CartId = cartId;
        }
        catch (Exception ex)
        {
            this.Logger.LogError(ex, "Failed to add item to cart.");
        }
    }

    /// <summary>
    /// Also async void, so a failed load is caught and logged here. The Disposing check after the
    /// delay keeps the page from loading favorites or re-rendering once it has been disposed.
    /// </summary>
    private async void HandleSwitchedCustomer(object sender, EventArgs e)
    {
        // Yields 10 ms before checking Disposing, so disposal during that wait suppresses the
        // reload.
        await Task.Delay(10).ConfigureAwait(true);

        if (!this.Disposing)
        {
            try
            {
                await LoadFavoritesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex, "Failed to load favorites.");
            }

            // Re-renders even after a failed load; because LoadFavoritesAsync clears first, the
            // list is then empty.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Appends without clearing; its one caller, OnInitializedAsync, runs once per component
    /// instance.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        var categories = await this.SharedDataService.GetMenuItemsAsync().ConfigureAwait(true);

        this.ItemGroups.AddRange(categories);
    }

    private async Task LoadFavoritesAsync()
    {
        // Cleared before the await, so while loading or after a failure no stale order lists
        // remain.
        this.Favorites.Clear();
        var favorites = await this.SharedDataService.GetFavoritesAsync().ConfigureAwait(true);

        this.Favorites.AddRange(favorites);
    }

    /// <summary>
    /// Picks one source: a search query wins over any category. Category entries come from
    /// SharedDataService, other menu types from the shop client sorted by ItemGroupPath then Name,
    /// and with neither, Items stays empty. Clearing raises a Reset event, which HandleItemsChanged
    /// ignores.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        this.IsLoading = true;
        this.Items.Clear();

        try
        {
            var data = Enumerable.Empty<ShopItemView>();

            if (this.IsSearching)
            {
                data = (await this.WeegbaasShopClient.SearchItemsAsync(this.Query).ConfigureAwait(true)).Select(i => new ShopItemView(i));
            }
            else if (this.SelectedCategory is not null)
            {
                if (this.SelectedCategory.Type == ShopMenuItemType.Category)
                {
                    data = (await this.SharedDataService.GetItemsInCategoryAsync(this.SelectedCategory.Id).ConfigureAwait(true)).Select(i => new ShopItemView(i));
                }
                else
                {
                    data = (await this.WeegbaasShopClient.GetItemsInMenuAsync(this.SelectedCategory.Id)
                        .ConfigureAwait(true))
                        .OrderBy(i => i.ItemGroupPath)
                        .ThenBy(i => i.Name)
                        .Select(i => new ShopItemView(i));
                }
            }

            // Adding raises ItemAdded events, which the handler also ignores, so loading never
            // touches the cart.
            foreach (var item in data)
            {
                Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            this.Logger.LogError(ex, "Failed to load items.");
        }
        finally
        {
            // Reset in finally so the spinner disappears even when the load failed.
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// Blazor finishes this before the first OnParametersSetAsync, so ItemGroups is already filled
    /// when the routed category is looked up. Handlers are attached first so that no list change or
    /// customer switch during loading is missed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Items.ListChanged += HandleItemsChanged;
        SharedDataService.SwitchedCustomer += HandleSwitchedCustomer;
        this.IsLoading = true;

        try
        {
            await LoadCategoriesAsync().ConfigureAwait(true);

            var userInfo = await this.SharedDataService.GetUserInfoAsync().ConfigureAwait(true);

            // Favorites are loaded only for a user with a customer id or while a customer is being
            // impersonated.
            if (userInfo.CustomerId.HasValue || SharedDataService.ImpersonatedCustomer is not null)
            {
                await LoadFavoritesAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            this.Logger.LogError(ex, "Failed to load items.");
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// Runs on the first render and on every navigation between this page's routes, since the same
    /// instance is reused. An id absent from the tree yields null, so the page falls back to the
    /// unselected view.
    /// </summary>
    protected override async Task OnParametersSetAsync()  
    {
        // A null or empty Query means not searching.
        this.IsSearching = !string.IsNullOrEmpty(this.Query);

        if (this.CategoryId > 0 && this.ItemGroups.Any())
        {
            this.SelectedCategory = this.FindCategoryById(this.ItemGroups);
            this.AppMenuExpanded = false;
        }
        else
        {
            this.SelectedCategory = null;
        }

        await this.LoadItemsAsync().ConfigureAwait(true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Prices use Dutch formatting, so 1234.5 renders as "1.234,50".
        var culture = CultureInfo.CreateSpecificCulture("nl-NL");

        // Sequence numbers are fixed per source position so the renderer can match frames between
        // renders; loop bodies reuse the same numbers for every iteration.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(content =>
        {
            content.AddContent(2, "Bestellen | Groothandel Voorbeeld");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-12 col-md-3");
        builder.OpenComponent<CatalogMenu>(8);
        builder.AddAttribute(9, "AppMenuExpanded", this.AppMenuExpanded);
        builder.AddAttribute(10, "AppMenuChanged", EventCallback.Factory.Create<bool>(this, v => { this.AppMenuExpanded = v; }));
        builder.AddAttribute(11, "CurrentItem", this.SelectedCategory);
        // The filter button is shown only when a category is selected.
        builder.AddAttribute(12, "ShowFilterButton", this.SelectedCategory is not null);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n    ");
        builder.OpenElement(14, "section");
        builder.AddAttribute(15, "class", "col-md-9 col-12 catalog");

        if (this.SelectedCategory is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex align-items-center mb-3");
            builder.OpenElement(18, "h4");
            builder.AddContent(19, this.SelectedCategory.Name);
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(this.SelectedCategory.Description))
            {
                builder.OpenElement(20, "p");
                builder.AddContent(21, this.SelectedCategory.Description);
                builder.CloseElement();
            }
        }

        if (this.IsSearching)
        {
            builder.AddMarkupContent(22, "<h4>Zoekresultaten</h4>");
        }

        if (this.IsLoading)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "text-center");
            builder.OpenComponent<Spinner>(25);
            builder.CloseComponent();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.AddMarkupContent(27, "<p>Bezig met laden...</p>");
            builder.CloseElement();
        }

        // Tiles appear only when not searching or loading and either nothing is selected or the
        // selection has subcategories; a leaf category shows items only.
        if (!this.IsSearching && !this.IsLoading && (this.SelectedCategory is null || this.SelectedCategory.Children.Any()))
        {
            // Adds the has-descriptions class to the tile list when at least one tile carries a
            // description.
            var hasDescriptions = this.Categories.Any(c => !string.IsNullOrEmpty(c.Description));

            // Order lists appear only on the unselected view, and the d-lg-none classes hide them
            // on large screens.
            if (this.SelectedCategory is null && this.Favorites.Any())
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "d-block d-lg-none row text-center");
                builder.AddMarkupContent(30, "<h5>Bestellijsten</h5>");

                foreach (var list in this.Favorites)
                {
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "col-12 col-md-6");
                    builder.OpenComponent<NavLink>(33);
                    // Links to the order list by id, followed by a link-safe form of its name.
                    builder.AddAttribute(34, "href", $"/lijst/{list.Id}/{UrlHelper.CreateSafeLink(list.Name)}");
                    builder.AddAttribute(35, "ChildContent", new RenderFragment(content =>
                    {
                        content.OpenElement(36, "div");
                        content.AddAttribute(37, "class", "name");
                        content.AddContent(38, list.Name);
                        content.CloseElement();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.AddMarkupContent(39, "<hr>");
                builder.CloseElement();
                builder.AddMarkupContent(40, "\r\n                ");
                builder.AddMarkupContent(41, "<h5 class=\"d-block d-lg-none text-center\">Categorie&euml;n</h5>");
            }

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "category-list row " + (hasDescriptions ? "has-descriptions" : string.Empty));

            foreach (var category in this.Categories)
            {
                var hasImage = !string.IsNullOrEmpty(category.Image);

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "col-12 col-md-6 col-lg-4");
                builder.OpenComponent<NavLink>(46);
                builder.AddAttribute(47, "class", "category");
                builder.AddAttribute(48, "href", $"/bestellen/{category.Id}/{category.Fragment}");
                builder.AddAttribute(49, "ChildContent", new RenderFragment(content =>
                {
                    content.OpenElement(50, "div");
                    content.AddAttribute(51, "class", "image");

                    if (!hasImage)
                    {
                        content.AddMarkupContent(52, "<img alt=\"Geen afbeelding\" class=\"placeholder\" src=\"assets/camera_24px.svg\">");
                    }
                    else
                    {
                        content.OpenElement(53, "img");
                        content.AddAttribute(54, "alt", category.Name);
                        // Square images at 270 pixels with 2x and 3x variants at 540 and 810 for
                        // high-density screens.
                        content.AddAttribute(55, "src", UrlHelper.RewriteImageLink(category.Image, "png", 270, 270, 95, false));
                        content.AddAttribute(56, "srcset",
                            UrlHelper.RewriteImageLink(category.Image, "png", 540, 540, 95, false) + " 2x, " +
                            UrlHelper.RewriteImageLink(category.Image, "png", 810, 810, 95, false) + " 3x");
                        content.CloseElement();
                    }

                    content.CloseElement();
                    content.AddMarkupContent(57, "\r\n                            ");
                    content.OpenElement(58, "div");
                    content.AddAttribute(59, "class", "name text-truncate");
                    content.AddContent(60, category.Name);
                    content.CloseElement();

                    if (!string.IsNullOrEmpty(category.Description))
                    {
                        content.OpenElement(61, "div");
                        content.AddAttribute(62, "class", "description");
                        content.AddContent(63, category.Description);
                        content.CloseElement();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (this.Items.Any())
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "items row");

            foreach (var item in this.Items)
            {
                var hasImage = !string.IsNullOrEmpty(item.Image);

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "col-12 col-md-6 col-lg-4");
                builder.OpenComponent<NavLink>(68);
                builder.AddAttribute(69, "class", "item");
                // The item link goes through the item's own group, using "Onbekend" as the name
                // when the group name is missing.
                builder.AddAttribute(70, "href", $"/bestellen/{item.Item.ItemGroupId}/{UrlHelper.CreateSafeLink(item.Item.ItemGroupName ?? "Onbekend")}/{item.Item.Id}/{item.Fragment}");
                builder.AddAttribute(71, "ChildContent", new RenderFragment(content =>
                {
                    content.OpenElement(72, "div");
                    content.AddAttribute(73, "class", "image");

                    if (!hasImage)
                    {
                        content.AddMarkupContent(74, "<img alt=\"Geen afbeelding\" class=\"placeholder\" src=\"assets/camera_24px.svg\">");
                    }
                    else
                    {
                        content.OpenElement(75, "img");
                        content.AddAttribute(76, "alt", item.Item.Name);
                        // Item images use a 270 by 220 frame with matching 2x and 3x variants,
                        // unlike the square category tiles.
                        content.AddAttribute(77, "src", UrlHelper.RewriteImageLink(item.Image, "png", 270, 220, 95, true));
                        content.AddAttribute(78, "srcset",
                            UrlHelper.RewriteImageLink(item.Image, "png", 540, 440, 95, true) + " 2x, " +
                            UrlHelper.RewriteImageLink(item.Image, "png", 810, 660, 95, true) + " 3x");
                        content.CloseElement();
                    }

                    content.CloseElement();
                    content.AddMarkupContent(79, "\r\n\r\n                            ");
                    content.OpenElement(80, "div");
                    content.AddAttribute(81, "class", "card-body");
                    content.OpenElement(82, "div");
                    content.AddAttribute(83, "class", "name");
                    content.AddContent(84, item.Item.Name);
                    content.CloseElement();

                    // A zero price is shown as the text "dagprijs" instead of an amount.
                    if (item.SelectedUnit.Price != decimal.Zero)
                    {
                        content.OpenElement(85, "div");
                        content.AddAttribute(86, "class", "price");
                        content.AddMarkupContent(87, "\r\n                                        &euro; ");
                        content.AddContent(88, item.SelectedUnit.Price.ToString("N2", culture));
                        content.AddMarkupContent(89, "\r\n                                        ");
                        content.OpenElement(90, "small");
                        content.AddContent(91, "/ ");
                        content.AddContent(92, item.SelectedUnit.Unit);
                        content.CloseElement();
                        content.CloseElement();
                    }
                    else
                    {
                        content.AddMarkupContent(93, "<div class=\"price\">dagprijs</div>");
                    }

                    content.AddMarkupContent(94, "<div class=\"arrow-btn\"><span class=\"material-icons-outlined\">\r\n                                        east\r\n                                    </span></div>");
                    content.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The empty message needs a finished load, no items, no subcategory tiles on screen, and a
        // search or selection. A search without hits shows it; the bare root view never does.
        if (!this.IsLoading && !this.Items.Any()
            && (this.SelectedCategory is null || !this.SelectedCategory.Children.Any())
            && (this.IsSearching || this.SelectedCategory is not null))
        {
            builder.AddMarkupContent(95, "\r\n                Er zijn geen artikelen gevonden!\r\n            ");
        }

        // Closes the catalog section and then the outer row div.
        builder.CloseElement();
        builder.CloseElement();
    }
}
