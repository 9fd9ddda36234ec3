/*
 * A Blazor page that shows the articles of one saved list, or the whole inventory when the route
 * id is 0, and lets the user fill the cart straight from its rows. OnParametersSetAsync fetches
 * the items, refreshes Cart through LoadCartAsync and then calls Load, which builds one
 * ShopItemView per item and prefills rows that already have a cart line. Later edits to a row
 * raise ListChanged on Items, and HandleItemsChanged turns each edit into a cart add, update or
 * removal. The ListChanged subscription is made in OnInitializedAsync and removed in Dispose. Load
 * switches those events off while it rebuilds, so prefilling rows from the cart is never written
 * back to it.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Food.Shop.Client;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;

namespace DorbeVel.Client.Pages;

/// <summary>
/// Shows the articles in a users list.
/// </summary>
[Authorize]
[Route( "/lijst/{listId:int}/{listName}" )]
public sealed partial class FavoritesList : ComponentBase, IDisposable
{
    #region Fields

    /// <summary>
    /// Cart lines as last fetched by LoadCartAsync, read only by Load to prefill rows; when a fetch
    /// fails the previous lines stay in place.
    /// </summary>
    private readonly List<ShopCart> Cart = new();
    
    private readonly List<ShopCategory> Categories = new();

    /// <summary>
    /// Items of the category chosen through SelectedCategoryId, for adding many articles at once;
    /// 20 is only the starting capacity.
    /// </summary>
    private readonly List<ShopItem> CategoryItems = new( 20 );

    /// <summary>
    /// Filled by EditItemAsync for the edit modal, with the unit weight converted to grams.
    /// </summary>
    private readonly ShopFavoritesBindingModel EditBindingModel = new();

    /// <summary>
    /// The rows on screen; a BindingList so row edits reach HandleItemsChanged as ItemChanged
    /// events.
    /// </summary>
    private readonly BindingList<ShopItemView> Items = new();

    private int selectedCategoryId;

    #endregion

    #region Properties

    private bool AppMenuExpanded { get; set; }

    [Inject]
    private CartService CartService { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Set once in OnInitializedAsync, true only when the user's roles contain "Admin".
    /// </summary>
    private bool IsRemoveEnabled { get; set; }

    /// <summary>
    /// Gets or sets the current list.
    /// </summary>
    private ShopFavorites List { get; set; } = null!;

    /// <summary>
    /// Gets or sets the ID of the current list.
    /// </summary>
    [Parameter]
    public int? ListId { get; set; }

    /// <summary>
    /// Gets or sets the name of the current list.
    /// </summary>
    [Parameter]
    public string? ListName { get; set; }

    [Inject]
    private ILogger<FavoritesList> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    /// <summary>
    /// Gets or sets the ID of the added category.
    /// </summary>
    public int SelectedCategoryId
    {
        get => selectedCategoryId;
        set
        {
            if ( selectedCategoryId != value )
            {
                selectedCategoryId = value;
                // Choosing 0 or a negative id stores it but loads nothing, so CategoryItems keeps
                // the last category's items.
                if ( value > 0 )
                {
                    // Runs without being awaited, on the renderer's context like the rest of the
                    // page; LoadItemsAsync calls StateHasChanged itself once the items are in.
                    _ = InvokeAsync( LoadItemsAsync );
                }
            }
        }
    }

    private string? SelectedItemName { get; set; }

    [Inject]
    private SharedDataService SharedDataService { get; set; } = null!;

    /// <summary>
    /// Gets or sets the current view state.
    /// </summary>
    private ViewState State { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; } = null!;

    #endregion

    #region Methods

    private async Task AddItemAsync ( ShopItem item )
    {
        ArgumentNullException.ThrowIfNull( item );

        // A null id, the inventory view (0) or a negative id saves nothing.
        if ( !ListId.HasValue || ListId.Value < 1 )
        {
            return;
        }

        try
        {
            await WeegbaasShopClient.SaveItemOnMenuAsync(
                ListId.Value,
                new ShopFavoritesBindingModel
                {
                    Action = ItemAction.Add,
                    ItemId = item.Id
                } );

            // After the add, the whole list is fetched again and the cart reloaded before Load, so
            // the new row is prefilled like the others.
            IEnumerable<ShopItem> items = await WeegbaasShopClient.GetItemsInMenuAsync( ListId.Value );
            await LoadCartAsync();
            Load( items );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to add item to list {ListId}.", ListId );
            // The message is shown in Dutch to the user, while the details go only to the log.
            await JSRuntime.InvokeVoidAsync( "alert", "Er is helaas iets fout gegaan." );
        }
    }

    private async Task AddItemsAsync ()
    {
        // Categories are fetched once per page instance; an empty result means they are fetched
        // again on the next call.
        if ( !Categories.Any() )
        {
            State = ViewState.Busy;
            try
            {
                IEnumerable<ShopCategory> categories = await SharedDataService.GetCategoriesAsync();
                Categories.AddRange( categories );
            }
            finally
            {
                State = ViewState.Default;
            }
        }

        await JSRuntime.InvokeVoidAsync( "openModal", "addManyToListModal" );
    }

    /// <summary>
    /// Unsubscribes the handler added in OnInitializedAsync, so the rows no longer reach the cart.
    /// </summary>
    public void Dispose () => Items.ListChanged -= HandleItemsChanged;

    private async Task EditItemAsync ( ShopItemView item )
    {
        ArgumentNullException.ThrowIfNull( item );

        EditBindingModel.Action = ItemAction.Edit;
        EditBindingModel.Id = item.Item.BindingId;
        EditBindingModel.ItemId = item.Item.Id;
        EditBindingModel.Unit = item.Unit;
        // The item stores kilograms and the modal grams: 0.25 becomes 250, and a fractional gram
        // value is rounded.
        EditBindingModel.UnitWeight = item.Item.UnitWeight.HasValue
            ? Math.Round( item.Item.UnitWeight.Value * 1000 )
            : null;
        SelectedItemName = item.Item.Name;

        await JSRuntime.InvokeVoidAsync( "openModal", "addToListModal" );
    }

    /// <summary>
    /// Async void because it is an event handler, so cart failures are caught and logged here;
    /// nothing else would observe them.
    /// </summary>
    private async void HandleItemsChanged ( object? _, ListChangedEventArgs e )
    {
        // minWeight is in grams; conversionFactor is grams per kilogram.
        int minWeight = 5;
        int conversionFactor = 1000;

        // Adds, deletes and resets are ignored, so RemoveFromListAsync and Load never touch the
        // cart through here.
        if ( e.ListChangedType != ListChangedType.ItemChanged )
        {
            return;
        }

        ShopItemView item = Items[e.NewIndex];

        // Check if the user removed the pieces value
        if ( item.Pieces is null or <= 0 )
        {
            // CartId is cleared only after the removal succeeds, so a failed call leaves the row
            // linked to its cart line.
            if ( item.CartId is not null )
            {
                try
                {
                    await CartService.RemoveAsync( item.CartId.Value ).ConfigureAwait( true );
                    item.CartId = null;
                }
                catch ( Exception ex )
                {
                    Logger.LogError( ex, "Failed to remove item from cart." );
                }
            }

            return;
        }

        // Check if the user removed the unit weight value
        if ( item.IsWeight && item.UnitWeight is null or <= 0 )
        {
            // A weight article without a positive weight is not sent, and any existing cart line
            // stays as it was.
            return;
        }

        // Check if the user typed in a very light portion weight, like 1 gram
        if ( item.IsWeight
         && item.UnitWeight < minWeight
         && await JSRuntime.InvokeAsync<bool>(
                "confirm",
                $"Je hebt een laag portiegewicht ingevuld: {item.UnitWeight} gram. Is dit juist?" )
             .ConfigureAwait( true ) == false )
        {
            return;
        }

        try
        {
            // A row already in the cart keeps its cart id; otherwise a new id is made here and
            // kept only if the call succeeds.
            Guid id = item.CartId ?? Guid.NewGuid();
            // Quantity is pieces times the weight in kilograms: 3 pieces at 250 g gives 3 × 0.25 =
            // 0.75, and with no weight it equals the pieces. The delivery date is always a week
            // from today.
            await CartService.AddAsync(
                new ShopCartView
                {
                    DeliveryDate = DateTime.Today.AddDays( 7 ),
                    Id = id,
                    ItemId = item.Item.Id,
                    ItemName = item.Item.Name,
                    ItemNumber = item.Item.ItemNumber,
                    Pieces = item.Pieces.Value,
                    PriceSource = item.SelectedUnit.PriceSource,
                    Quantity = item.Pieces.Value * ((item.UnitWeight ?? conversionFactor) / conversionFactor),
                    Unit = item.SelectedUnit.Unit,
                    UnitPrice = item.SelectedUnit.Price,
                    UnitWeight = item.UnitWeight > 0 ? item.UnitWeight / conversionFactor : null,
                    Vat = item.Item.Vat
                } ).ConfigureAwait( true );

            // Stored so the next edit of this row reuses the same cart id, and an emptied pieces
            // value can remove it.
            item.CartId = id;
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to add item to cart." );
        }
    }

    /// <summary>
    /// Called with the binding saved from the edit modal; a null binding or one matching no row
    /// changes nothing.
    /// </summary>
    private void HandleBindingSaved ( ShopFavoritesBindingModel binding )
    {
        if ( binding is null )
        {
            return;
        }

        // A binding id identifies one list entry; without it the row is found by article id,
        // taking the first if the article appears twice.
        ShopItemView? item = binding.Id.HasValue
            ? Items.FirstOrDefault( a => a.Item.BindingId == binding.Id )
            : Items.FirstOrDefault( a => a.Item.Id == binding.ItemId );

        if ( item is not null )
        {
            item.Item.UnitWeight = binding.UnitWeight;
            // The item keeps kilograms while the row shows grams: 0.5 becomes 500.
            item.UnitWeight = binding.UnitWeight.HasValue
                ? Math.Round( binding.UnitWeight.Value * 1000 )
                : null;
        }
    }

    private void Load ( IEnumerable<ShopItem> items )
    {
        ArgumentNullException.ThrowIfNull( items );

        // Rows are replaced and prefilled without ListChanged, so HandleItemsChanged never sends
        // them to the cart.
        Items.RaiseListChangedEvents = false;
        Items.Clear();
        
        if ( items.Any() )
        {
            foreach ( ShopItem item in items )
            {
                Items.Add( new ShopItemView( item ) );
            }

            // Cart lines are matched on item id and unit weight together, so the same item bought
            // with two portion weights fills only the rows whose weight matches. Rows are fresh
            // here and hold each item's own default weight in grams; the cart holds kilograms, so
            // the join compares the cart weight in grams.
            var matches = Items.Join(
                Cart,
                i => new { i.Item.Id, i.UnitWeight },
                c => new { Id = c.ItemId, UnitWeight = c.UnitWeight * 1000 },
                ( i, c ) => new { Item = i, Cart = c } );

            // Each cart line matching a row overwrites it, so with two lines for the same item and
            // weight the later one wins.
            foreach ( var match in matches )
            {
                // When the cart's unit is not among the item's units, the row keeps its default
                // unit.
                ShopItemUnit? currentUnit = match.Item.Item.Units.Find( u => u.Unit == match.Cart.Unit );

                match.Item.CartId = match.Cart.Id;
                match.Item.Pieces = Convert.ToInt32( match.Cart.Pieces );
                match.Item.UnitWeight = match.Cart.UnitWeight.HasValue
                    ? Math.Round( match.Cart.UnitWeight.Value * 1000 )
                    : null;

                if ( currentUnit is not null )
                {
                    match.Item.SelectedUnit = currentUnit;
                }
            }
        }

        // Turning events back on raises nothing for the rebuild; only later row edits reach
        // HandleItemsChanged.
        Items.RaiseListChangedEvents = true;
    }

    private async Task LoadCartAsync ()
    {
        // Populate cart
        try
        {
            IEnumerable<ShopCartView> cart = await CartService.GetCartAsync().ConfigureAwait( true );
            Cart.Clear();
            Cart.AddRange( cart );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to load cart." );
        }
    }

    private async Task LoadItemsAsync ()
    {
        // Captured before the await so a result for a category no longer selected can be
        // recognised.
        int categoryId = SelectedCategoryId;
        CategoryItems.Clear();
        State = ViewState.Busy;

        try
        {
            IEnumerable<ShopItem> items = await WeegbaasShopClient.GetItemsInCategoryAsync(
                categoryId );
            
            // A load overtaken by the choice of another category is dropped, so the items of two
            // categories never mix.
            if ( categoryId == SelectedCategoryId )
            {
                CategoryItems.AddRange( items );
            }
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to load items of category {CategoryId}.", categoryId );
        }
        finally
        {
            State = ViewState.Default;
            // Needed because the load starts from the property setter rather than from a UI event,
            // so nothing else re-renders the page.
            StateHasChanged();
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync ( bool firstRender )
    {
        if ( firstRender )
        {
            // The cart is loaded after the first render too; Load's callers load it again right
            // before it, so rows are always matched to the cart as it is then.
            await LoadCartAsync().ConfigureAwait( true );
        }
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync ()
    {
        Items.ListChanged += HandleItemsChanged;

        ShopUserInfo userInfo = await SharedDataService.GetUserInfoAsync().ConfigureAwait( true );
        IsRemoveEnabled = userInfo.Roles?.Contains( "Admin" ) == true;
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync ()
    {
        // A null id leaves the page and its state as they are.
        if ( ListId.HasValue )
        {
            State = ViewState.Loading;

            try
            {
                IEnumerable<ShopItem> itemsInList = Enumerable.Empty<ShopItem>();
                // A positive id is a saved list and 0 the inventory; a negative id fetches
                // nothing, so the rows are cleared after the cart is refreshed.
                if( ListId.Value > 0 )
                {
                    IEnumerable<ShopFavorites> lists = await WeegbaasShopClient.GetMenusAsync();
                    // SingleOrDefault throws when two lists share the id; that is caught below and
                    // only logged.
                    List = lists.SingleOrDefault( l => l.Id == ListId )!;

                    if ( List is null )
                    {
                        Logger.LogWarning( "Failed to load favorites list {ListId}.", ListId );
                        // An unknown list sends the user home; the finally block still resets the
                        // state.
                        NavigationManager.NavigateTo( "/" );
                        return;
                    }

                    itemsInList = await WeegbaasShopClient.GetItemsInMenuAsync( ListId.Value );
                } 
                else if( ListId.Value == 0 )
                {
                    // The inventory has no list object, so List is cleared.
                    List = null!;
                    itemsInList = await WeegbaasShopClient.GetInventoryAsync();
                }

                await LoadCartAsync().ConfigureAwait( true );
                Load( itemsInList );
            }
            catch ( Exception ex )
            {
                Logger.LogError( ex, "Failed to load favorites list." );
            }
            finally
            {
                State = ViewState.Default;
            }
        }
    }

    private async Task RemoveFromListAsync ( ShopItemView item )
    {
        ArgumentNullException.ThrowIfNull( item );

        // The inventory view (0) and negative ids allow no removal.
        if ( ListId < 1 )
        {
            return;
        }

        if ( await JSRuntime.InvokeAsync<bool>( "confirm", "Weet je zeker dat je dit artikel van de lijst wilt verwijderen?" ).ConfigureAwait( true ) == false )
        {
            return;
        }

        try
        {
            // A row without a binding id is removed only from the page. The removal is an
            // ItemDeleted change, so its cart line is left alone.
            if ( item.Item.BindingId.HasValue )
            {
                await WeegbaasShopClient.RemoveItemFromMenuAsync( List.Id, item.Item.BindingId.Value );
            }

            Items.Remove( item );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to remove item from list." );
        }
    }

    private async Task RemoveListAsync ()
    {
        if ( await JSRuntime.InvokeAsync<bool>( "confirm", "Weet je zeker dat je deze lijst wilt verwijderen?" ).ConfigureAwait( true ) == false )
        {
            return;
        }

        try
        {
            // The list is removed on the server before the cached favorites are dropped and the
            // user is sent home; on failure the page stays and only logs.
            await WeegbaasShopClient.RemoveMenuAsync( List.Id );

            // Reset Favorites cache
            SharedDataService.Favorites = null;

            NavigationManager.NavigateTo( "/" );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Failed to remove list." );
        }
    }

    #endregion
}
