/*
 * Renders the product detail page of the ordering portal and turns the shopper's choices into cart
 * lines. OnParametersSetAsync fetches the item named by the route, wraps it in a ShopItemView,
 * builds a matching ShopCartItemModel for the form state, and then loads any linked items listed
 * in the item's attributes. BuildRenderTree and BuildItemDetails draw the image, unit choice,
 * options, linked items and quantity inputs, all bound to Cart, Item and SelectedRelated.
 * AddToCartAsync reads that shared state to add the main line plus one line per ticked linked item
 * through CartService. AddToListAsync fills a form model shared with the list dialog and opens it
 * via JavaScript.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Shared.Enums;


namespace DorbeVel.Client.Pages
{
    /// <summary>
    /// Route segments bind by name to the CategoryId, CategoryName, ItemId and ItemName parameters;
    /// the int constraints mean non-numeric ids never reach this page.
    /// </summary>
    [Authorize]
    [Route("/bestellen/{categoryId:int}/{categoryName}/{itemId:int}/{itemName}")]

    public class CatalogItem : ComponentBase
    {
        /// <summary>
        /// Form model shared with the ListItemDialog rendered below; AddToListAsync fills it right
        /// before opening the dialog.
        /// </summary>
        private readonly Weegbaas.Food.Shop.Client.ShopFavoritesBindingModel AddToListForm = new();
        /// <summary>
        /// Attribute key whose values are item ids of products offered as "order along" extras; it
        /// is compared case-insensitively.
        /// </summary>
        private const string RelatedAttributeKey = "SHOP_LINKED_ITEM";
        /// <summary>
        /// Linked items fetched for the current item; cleared and refilled by LoadRelatedItemsAsync
        /// on every parameter change.
        /// </summary>
        private readonly List<ShopItemView> RelatedItems = new();
        /// <summary>
        /// Ids of linked items the shopper ticked; a set, so each id is added to the cart at most
        /// once.
        /// </summary>
        private readonly HashSet<int> SelectedRelated = new();
        /// <summary>
        /// Holds the inputs of the form (pieces, portion weight, unit, option choices); it stays
        /// null until an item is loaded, which is why rendering checks it first.
        /// </summary>
        private ShopCartItemModel Cart { get; set; } = null!;

        [Inject]
        private CartService CartService { get; set; } = null!;

        [Parameter]
        public int CategoryId { get; set; }

        [Parameter]
        public string CategoryName { get; set; } = null!;

        private bool IsBusy { get; set; } = false;

        private bool IsLoading { get; set; } = true;

        private ShopItemView? Item { get; set; }

        [Parameter]
        public int ItemId { get; set; }

        [Parameter]
        public string ItemName { get; set; } = null!;

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        private ILogger<CatalogItem> Logger { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        private Weegbaas.Food.Shop.Client.WeegbaasShopClient WeegbaasShopClient { get; set; } = null!;

        /// <summary>
        /// Adds the current item, and then each ticked linked item, to the cart as separate
        /// ShopCartView lines.
        /// </summary>
        private async Task AddToCartAsync()
        {
            // Threshold in grams, the same unit the shopper types in the portion field.
            int minimumWeight = 5;
            // Nothing happens without a loaded item and a piece count of at least one, e.g. an
            // empty or zero quantity field.
            if (Cart == null || Cart.Pieces == null || Cart.Pieces < 1 || Item == null)
            {
                return;
            }

            // Disables the add button (see the disabled attribute in BuildItemDetails) until the
            // finally block clears it.
            IsBusy = true;
            try
            {
                // Weight items with a portion under 5 grams ask for confirmation through the
                // browser's confirm dialog; cancelling returns early, and finally still resets
                // IsBusy.
                if (Item.IsWeight && Cart.UnitWeight < minimumWeight)
                {
                    if (!await JSRuntime.InvokeAsync<bool>("confirm", $"Je hebt een laag portiegewicht ingevuld: {Cart.UnitWeight} gram. Is dit juist?").ConfigureAwait(true))
                    {
                        return;
                    }
                }

                // Converts the gram input to kilograms, e.g. 250 becomes 0.25; null stays null for
                // items sold per piece.
                var unitWeight = Cart.UnitWeight == null ? null : Cart.UnitWeight / 1000m;
                // Flattens the selected option ids of every group and joins them with the item's
                // option definitions to get id and name pairs; ids with no matching option are
                // dropped by the join. Example: selected ids 3 and 7 become two ShopSelectedOption
                // entries carrying their option names.
                var selectedOptions = Cart.OptionGroups.SelectMany(g => g.Selected).Join(Item.Item.OptionGroups.SelectMany(g => g.Options), id => id, o => o.Id, (id, o) => new ShopSelectedOption(id, o.Name)).ToArray();


                // Quantity is pieces for non-weight lines and pieces times kilograms for weight
                // lines, e.g. 4 pieces of 0.25 kg give 1.00.
                var model = new ShopCartView
                {
                    DeliveryDate = new DateTime(2050, 1, 1),
                    Id = Guid.NewGuid(),
                    ItemId = ItemId,
                    ItemName = Item.Item.Name,
                    ItemNumber = Item.Item.ItemNumber,
                    Pieces = Cart.Pieces!.Value,
                    PriceSource = Item.SelectedUnit.PriceSource,
                    Quantity = unitWeight == null ? Cart.Pieces!.Value : Cart.Pieces.Value * unitWeight.Value,
                    SelectedOptionsView = selectedOptions,
                    Unit = Item.SelectedUnit.Unit,
                    UnitPrice = Item.SelectedUnit.Price,
                    UnitWeight = unitWeight,
                    Vat = Item.Item.Vat
                };
                // The main line is stored before the linked ones, so a failure further on leaves
                // it in the cart while the catch below only logs.
                await CartService.AddAsync(model).ConfigureAwait(true);

                //Add the selected related items (in case there are any)
                if (SelectedRelated.Any())
                {
                    foreach (int itemId in SelectedRelated)
                    {
                        // Single throws if the ticked id is not exactly once in RelatedItems; the
                        // exception is logged by the catch and the remaining linked items are
                        // skipped.
                        var itemInfo = RelatedItems.Single(i => i.Item.Id == itemId);

                        // Linked lines copy the delivery date and piece count of the main line and
                        // carry no portion weight or options, so their quantity equals the piece
                        // count.
                        var relatedModel = new ShopCartView
                        {
                            DeliveryDate = model.DeliveryDate,
                            Id = Guid.NewGuid(),
                            ItemId = itemId,
                            ItemName = itemInfo.Item.Name,
                            ItemNumber = itemInfo.Item.ItemNumber,
                            Pieces = model.Pieces,
                            PriceSource = itemInfo.SelectedUnit.PriceSource,
                            Quantity = model.Pieces,
                            Unit = itemInfo.SelectedUnit.Unit,
                            UnitPrice = itemInfo.SelectedUnit.Price,
                            Vat = itemInfo.Item.Vat
                        };
                        await CartService.AddAsync(relatedModel).ConfigureAwait(true);
                    }
                }

                // Clears the quantity and portion inputs only after every line was added; on an
                // exception they keep their values.
                Cart.Pieces = null;
                Cart.UnitWeight = null;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to add item to cart.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Prepares the shared list form with the current item, unit and portion weight, then opens
        /// the dialog by its element id through JavaScript.
        /// </summary>
        private async Task AddToListAsync()
        {
            try
            {
                AddToListForm.Action = Weegbaas.Food.Shop.Client.ItemAction.AddToList;
                // Assumes an item is loaded; the star button calling this is only rendered when
                // Item is set.
                AddToListForm.ItemId = Item!.Item.Id;
                AddToListForm.Unit = Item.SelectedUnit.Unit;
                AddToListForm.UnitWeight = Cart.UnitWeight;
                // Any JavaScript failure, such as a missing openModal function, is caught and
                // logged instead of breaking the page.
                await JSRuntime.InvokeVoidAsync("openModal", "addToListModal").ConfigureAwait(true);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to show modal.");
            }
        }

        /// <summary>
        /// Rebuilds the linked-item list for the current Item; clearing first means a new item
        /// never shows the previous item's extras or ticks.
        /// </summary>
        private async Task LoadRelatedItemsAsync()
        {
            RelatedItems.Clear();
            SelectedRelated.Clear();

            if (Item == null || Item.Item == null || Item.Item.Attributes == null)
            {
                return;
            }

            // Items without a linked-item attribute return before any network call.
            if (!Item.Item.Attributes.Any(a => RelatedAttributeKey.Equals(a.Key, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            try
            {
                // Every matching attribute value is parsed as an invariant-culture integer; a
                // non-numeric value throws FormatException, which the catch logs, leaving the list
                // empty.
                int[] itemIds = Item.Item.Attributes
                    .Where(a => RelatedAttributeKey.Equals(a.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(a => int.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture))
                    .ToArray();

                // All linked items are requested in one call and wrapped in ShopItemView so they
                // expose a selected unit and price.
                var items = await WeegbaasShopClient.GetItemsAsync(itemIds).ConfigureAwait(true);
                RelatedItems.AddRange(items.Select(r => new ShopItemView(r)));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to load related items.");
            }
        }

        /// <summary>
        /// Runs on first load and whenever route parameters change, so moving to another item
        /// reloads everything.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // With an ItemId of zero or less nothing loads and IsLoading stays true, so only the
            // spinner shows.
            if (ItemId > 0)
            {
                // SingleOrDefault gives null for an empty result and throws if more than one item
                // comes back.
                var item = (await WeegbaasShopClient.GetItemsAsync(new[] { ItemId }).ConfigureAwait(true)).SingleOrDefault();
                if (item == null)
                {
                    // An unknown item sends the shopper back to the category listing built from
                    // the same route values.
                    NavigationManager.NavigateTo($"/bestellen/{CategoryId}/{CategoryName}");

                    return;
                }

                Item = new ShopItemView(item);
                // The cart model starts with the item's default unit and option groups; it must be
                // created before render, because BuildItemDetails reads it without a null check.
                Cart = new ShopCartItemModel(Item.SelectedUnit.Unit, Item.Item.OptionGroups);
                IsLoading = false;
                // Runs last because it reads the Item set above.
                await LoadRelatedItemsAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Switching unit updates both the cart model and the view's selected unit, keeping the
        /// shown price, unit label and cart line in step.
        /// </summary>
        private void SelectUnit(Weegbaas.Food.Shop.Client.ShopItemUnit unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException(nameof(unit));
            }

            Cart.Unit = unit.Unit;
            Item!.SelectedUnit = unit;
        }

        /// <summary>
        /// Replaces the main image with the clicked thumbnail; the next render recomputes hasImage
        /// and the image links from this path.
        /// </summary>
        private void ShowImage(Weegbaas.Food.Shop.Client.ShopFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            Item!.Image = file.FilePath;
        }

        /// <summary>
        /// Flips the tick state of one linked item; called from each checkbox's change event
        /// without reading the event's value.
        /// </summary>
        private void ToggleRelated(int itemId)
        {
            if (SelectedRelated.Contains(itemId))
            {
                SelectedRelated.Remove(itemId);
            }
            else
            {
                SelectedRelated.Add(itemId);
            }
        }

        /// <summary>
        /// Zero prices are shown as the word "dagprijs" instead of an amount; others use two
        /// decimals in the given culture, e.g. 1234.5 in nl-NL becomes "1.234,50".
        /// </summary>
        private static string FormatPrice(decimal price, CultureInfo culture)
        {
            return price != decimal.Zero ? price.ToString("N2", culture) : "dagprijs";
        }

        /// <summary>
        /// Sequence numbers are fixed constants so the Blazor diff can match frames between
        /// renders; BuildItemDetails uses 11 to 192, and the dialog below continues at 193.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Dutch formatting is used for prices and delivery dates regardless of the browser's
            // culture.
            var culture = CultureInfo.CreateSpecificCulture("nl-NL");

            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, Item?.Item.Name ?? "Bestellen");
                titleBuilder.AddContent(3, " | Demo Bestelportaal");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "item-details");
            // The spinner and the details can coexist only in theory; after a load IsLoading is
            // false and Item is set together.
            if (IsLoading)
            {
                builder.OpenComponent<DorbeVel.Client.Components.Spinner>(7);
                builder.CloseComponent();
            }

            // Both must be set because the form binds to Cart and the details dereference Item
            // without further checks.
            if (Item != null && Cart != null)
            {
                // Portion input visibility is based on the selected unit being "kg", compared
                // without regard to case.
                bool isWeight = "kg".Equals(Item.SelectedUnit.Unit, StringComparison.InvariantCultureIgnoreCase);
                bool hasImage = !string.IsNullOrEmpty(Item.Image);

                builder.OpenComponent<EditForm>(8);
                builder.AddAttribute(9, "Model", Cart);
                // The EditForm's edit context argument is ignored; the details fragment reads
                // component state directly.
                builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder => BuildItemDetails(formBuilder, culture, isWeight, hasImage)));
                builder.CloseComponent();
                builder.OpenComponent<DorbeVel.Client.Components.ListItemDialog>(193);
                builder.AddAttribute(194, "ItemName", Item.Item.Name);
                builder.AddAttribute(195, "Model", AddToListForm);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void BuildItemDetails(RenderTreeBuilder builder, CultureInfo culture, bool isWeight, bool hasImage)
        {
            // Callers only reach this after the null check in BuildRenderTree, so the
            // null-forgiving operator holds.
            var shopItem = Item!;

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-12 col-md-6 order-2 order-md-1");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mb-4");
            builder.OpenComponent<NavLink>(17);
            builder.AddAttribute(18, "href", $"/bestellen/{CategoryId}/{CategoryName}");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(20, Item!.Item.ItemGroupName)));
            builder.CloseComponent();
            builder.AddContent(21, " / ");
            builder.AddContent(22, shopItem.Item.Name);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n\r\n                    ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "image");
            // Without an image path a static placeholder is shown; otherwise a 600-wide main image
            // with 1200 and 1800 variants for 2x and 3x screens.
            if (!hasImage)
            {
                builder.AddMarkupContent(26, "<img alt=\"Geen afbeelding\" class=\"placeholder\" src=\"assets/camera_24px.svg\">");
            }
            else
            {
                builder.OpenElement(27, "img");
                builder.AddAttribute(28, "alt", shopItem.Item.Name);
                builder.AddAttribute(29, "src", UrlHelper.RewriteImageLink(shopItem.Image, "png", 600, null, 95, false));
                builder.AddAttribute(30, "srcset",
                    UrlHelper.RewriteImageLink(shopItem.Image, "png", 1200, null, 95, false) + " 2x, " +
                    UrlHelper.RewriteImageLink(shopItem.Image, "png", 1800, null, 95, false) + " 3x");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Thumbnails appear only when there is more than one file, since a single file is
            // already the main image.
            if (shopItem.Item.Files.Count() > 1)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "thumbs");
                foreach (var file in shopItem.Item.Files)
                {
                    builder.OpenElement(33, "a");
                    builder.AddAttribute(34, "class", "thumb");
                    // The loop variable is captured per iteration, so each thumbnail shows its own
                    // file.
                    builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowImage(file)));
                    builder.OpenElement(36, "img");
                    builder.AddAttribute(37, "src", UrlHelper.RewriteImageLink(file.FilePath, "png", 60, null, 95, false));
                    builder.AddAttribute(38, "alt", "Thumbnail");
                    builder.AddAttribute(39, "srcset",
                        UrlHelper.RewriteImageLink(file.FilePath, "png", 120, null, 95, false) + " 2x, " +
                        UrlHelper.RewriteImageLink(file.FilePath, "png", 180, null, 95, false) + " 3x");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-12 col-md-6 order-1 order-md-2");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "align-items-center d-flex justify-content-between");
            builder.OpenElement(45, "h4");
            builder.AddContent(46, shopItem.Item.Name);
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                        ");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn-icon");
            // The star button opens the add-to-list dialog rather than submitting the form, hence
            // type "button".
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToListAsync));
            builder.AddAttribute(51, "type", "button");
            builder.AddMarkupContent(52, "<span class=\"material-icons-outlined\">star_outlined</span>");
            builder.CloseElement();
            builder.CloseElement();

            // With several units a dropdown lets the shopper switch via SelectUnit; with one unit
            // only a fixed price line is shown.
            if (shopItem.Item.Units.Count > 1)
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn dropdown-toggle mb-3");
                builder.AddAttribute(55, "type", "button");
                builder.AddAttribute(56, "id", "dd2");
                builder.AddAttribute(57, "data-bs-toggle", "dropdown");
                builder.AddAttribute(58, "aria-expanded", "false");
                builder.AddMarkupContent(59, "\r\n                            bestellen per ");
                builder.AddContent(60, shopItem.SelectedUnit.Unit);
                builder.AddContent(61, " (€ ");
                builder.AddContent(62, FormatPrice(shopItem.SelectedUnit.Price, culture));
                builder.AddMarkupContent(63, ")\r\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(64, "\r\n                        ");
                builder.OpenElement(65, "ul");
                builder.AddAttribute(66, "class", "dropdown-menu");
                builder.AddAttribute(67, "aria-labelledby", "dd2");
                foreach (var unit in shopItem.Item.Units)
                {
                    builder.OpenElement(68, "li");
                    builder.OpenComponent<NavLink>(69);
                    builder.AddAttribute(70, "class", "dropdown-item");
                    // Each dropdown entry passes its own unit to SelectUnit, which changes both
                    // Cart.Unit and the shown price.
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUnit(unit)));
                    builder.AddAttribute(72, "ChildContent", (RenderFragment)(unitBuilder =>
                    {
                        unitBuilder.AddMarkupContent(73, "\r\n                                        bestellen per ");
                        unitBuilder.AddContent(74, unit.Unit);
                        unitBuilder.AddContent(75, " (€ ");
                        unitBuilder.AddContent(76, FormatPrice(unit.Price, culture));
                        unitBuilder.AddMarkupContent(77, ")\r\n                                    ");
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "d-flex align-items-center price");
                builder.OpenElement(80, "span");
                builder.AddContent(81, FormatPrice(shopItem.SelectedUnit.Price, culture));
                builder.CloseElement();
                builder.AddMarkupContent(82, "\r\n                            ");
                builder.OpenElement(83, "span");
                builder.AddContent(84, "prijs per ");
                builder.AddContent(85, shopItem.SelectedUnit.Unit);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Each linked item gets a checkbox whose checked state comes from SelectedRelated, so
            // ticks survive re-renders.
            if (RelatedItems.Any())
            {
                builder.OpenElement(86, "div");
                builder.AddMarkupContent(87, "<h6>Direct meebestellen</h6>");
                foreach (var related in RelatedItems)
                {
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "d-flex justify-content-between");
                    builder.OpenElement(90, "label");
                    builder.OpenElement(91, "input");
                    builder.AddAttribute(92, "checked", SelectedRelated.Contains(related.Item.Id));
                    builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleRelated(related.Item.Id)));
                    builder.AddAttribute(94, "type", "checkbox");
                    builder.AddAttribute(95, "name", $"related_{related.Item.Id}");
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\r\n                                        ");
                    builder.AddContent(97, related.Item.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\r\n                                    ");
                    builder.OpenElement(99, "div");
                    builder.AddMarkupContent(100, "\r\n                                        &euro; ");
                    builder.AddContent(101, related.SelectedUnit.Price.ToString("N2", culture));
                    builder.AddContent(102, " ");
                    builder.AddContent(103, related.SelectedUnit.Unit);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The group state (Selected, Toggle, min and max) lives on the cart model's groups,
            // which were built from the item's groups in OnParametersSetAsync.
            if (shopItem.Item.OptionGroups != null && shopItem.Item.OptionGroups.Any())
            {
                builder.AddMarkupContent(104, "<div><h6>Opties</h6></div>");
                foreach (var optionGroup in Cart.OptionGroups)
                {
                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, "class", "mb-2");
                    builder.AddContent(107, optionGroup.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(108, "\r\n                            ");
                    builder.OpenElement(109, "div");
                    builder.AddAttribute(110, "class", "mb-1");
                    // Options are listed by their Position value; each checkbox change toggles
                    // that option id in its group.
                    foreach (var option in optionGroup.Options.OrderBy(o => o.Position))
                    {
                        builder.OpenElement(111, "label");
                        builder.AddAttribute(112, "class", "me-3");
                        builder.OpenElement(113, "input");
                        builder.AddAttribute(114, "type", "checkbox");
                        builder.AddAttribute(115, "name", $"groep__{optionGroup.Id}");
                        builder.AddAttribute(116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => optionGroup.Toggle(option.Id)));
                        builder.AddAttribute(117, "value", option.Id);
                        builder.CloseElement();
                        builder.AddMarkupContent(118, "\r\n                                        ");
                        builder.AddContent(119, option.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(120, "\r\n                            ");
                    builder.OpenElement(121, "div");
                    builder.AddAttribute(122, "class", "mb-2");
                    // Below the minimum a hint is shown, e.g. min 2, max 3, one chosen gives
                    // "Selecteer minimaal 2 opties."; when min equals max the word "minimaal" is
                    // left out.
                    if (optionGroup.Selected.Count < optionGroup.MinOptions)
                    {
                        builder.AddContent(123, "Selecteer ");
                        builder.AddContent(124, optionGroup.MinOptions < optionGroup.MaxOptions ? "minimaal" : "");
                        builder.AddContent(125, " ");
                        builder.AddContent(126, optionGroup.MinOptions);
                        builder.AddContent(127, " opties.");
                    }
                    else if (optionGroup.Selected.Count > optionGroup.MaxOptions)
                    {
                        int excess = optionGroup.Selected.Count - optionGroup.MaxOptions;
                        builder.OpenElement(128, "div");
                        builder.AddAttribute(129, "class", "warn");
                        builder.AddContent(130, "Je hebt ");
                        builder.AddContent(131, excess);
                        builder.AddContent(132, " ");
                        builder.AddContent(133, excess != 1 ? "opties" : "optie");
                        builder.AddContent(134, " teveel gekozen.");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "row add-to-cart");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "col-12 col-md pt-0");
            builder.OpenElement(139, "label");
            builder.AddAttribute(140, "class", "w-100");
            builder.AddMarkupContent(141, "\r\n                                Aantal:\r\n                                ");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "class", "w-100");
            builder.AddAttribute(144, "min", "1");
            builder.AddAttribute(145, "step", "1");
            builder.AddAttribute(146, "type", "number");
            // The value is written and parsed with the invariant culture; an input that cannot be
            // parsed as an integer is not applied to Cart.Pieces.
            builder.AddAttribute(147, "value", BindConverter.FormatValue(Cart.Pieces, CultureInfo.InvariantCulture));
            builder.AddAttribute(148, "oninput", EventCallback.Factory.CreateBinder(this, (int? value) => Cart.Pieces = value, Cart.Pieces, CultureInfo.InvariantCulture));
            // Tells the renderer the value attribute is changed by the browser event, so diffing
            // does not overwrite the shopper's typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Portion weight in grams is only asked for "kg" units; AddToCartAsync divides it by
            // 1000.
            if (isWeight)
            {
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "col-12 col-md pt-3 pt-md-0");
                builder.OpenElement(151, "label");
                builder.AddAttribute(152, "class", "w-100");
                builder.AddMarkupContent(153, "\r\n                                    Portie (gram):\r\n                                    ");
                builder.OpenElement(154, "input");
                builder.AddAttribute(155, "class", "w-100");
                builder.AddAttribute(156, "min", "0");
                builder.AddAttribute(157, "step", "1");
                // Units with a fixed unit weight make the portion field read-only, so the shopper
                // cannot change it.
                builder.AddAttribute(158, "readonly", shopItem.SelectedUnit.FixedUnitWeight);
                builder.AddAttribute(159, "type", "number");
                builder.AddAttribute(160, "value", BindConverter.FormatValue(Cart.UnitWeight, CultureInfo.InvariantCulture));
                builder.AddAttribute(161, "oninput", EventCallback.Factory.CreateBinder(this, (decimal? value) => Cart.UnitWeight = value, Cart.UnitWeight, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "col-12 col-md pt-3 pt-md-0");
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "type", "button");
            builder.AddAttribute(166, "title", "Voeg toe aan bestelling");
            builder.AddAttribute(167, "class", "btn btn-primary");
            // The add button stays disabled while a previous add runs or while the cart model
            // reports invalid input.
            builder.AddAttribute(168, "disabled", IsBusy || !Cart.IsValid);
            builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToCartAsync));
            builder.AddMarkupContent(170, "\r\n                                Voeg toe aan bestelling\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The delivery hint appears only when a first delivery date is known; the order
            // deadline is added only when that is known too.
            if (shopItem.FirstDelivery.HasValue)
            {
                builder.OpenElement(171, "p");
                builder.AddAttribute(172, "class", "d-flex align-items-center");
                builder.AddAttribute(173, "style", "color: darkgreen");
                builder.AddMarkupContent(174, "<span class=\"material-icons-outlined\">hourglass_empty</span> \r\n                            ");
                builder.OpenElement(175, "div");
                builder.AddMarkupContent(176, "\r\n                                Leverbaar vanaf \r\n                                ");
                builder.OpenElement(177, "strong");
                // Shows the Dutch weekday name, day number and month name.
                builder.AddContent(178, shopItem.FirstDelivery.Value.ToString("dddd d MMMM", culture));
                builder.CloseElement();
                if (shopItem.FirstDeliveryDeadline.HasValue)
                {
                    // The non-breaking space keeps this text attached to the date before it.
                    builder.AddContent(179, "\u00A0als je uiterlijk ");
                    builder.OpenElement(180, "strong");
                    // The escaped colon is written literally instead of as the culture's time
                    // separator.
                    builder.AddContent(181, shopItem.FirstDeliveryDeadline.Value.ToString("HH\\:mm", culture));
                    builder.AddContent(182, " uur");
                    builder.CloseElement();
                    builder.AddContent(183, " bestelt");
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(184, "p");
            builder.AddContent(185, "Artikelnummer: ");
            builder.AddContent(186, shopItem.Item.ItemNumber);
            builder.CloseElement();

            if (!string.IsNullOrEmpty(shopItem.Item.Description))
            {
                builder.AddMarkupContent(187, "<strong>Omschrijving</strong><br>\r\n                        ");
                builder.OpenElement(188, "p");
                // The description is rendered as raw markup, with newlines turned into line
                // breaks.
                builder.AddContent(189, new MarkupString(shopItem.Item.Description.Replace("\n", "<br>")));
                builder.CloseElement();
            }

            // The allergen section is skipped when the value equals its type's default.
            if (shopItem.Item.ItemAllergens != default)
            {
                builder.AddMarkupContent(190, "<strong>Allergenen</strong><br>\r\n                        ");
                builder.OpenElement(191, "p");
                var allergens = shopItem.Item.ItemAllergens;
                // The helper takes the allergen value by reference, so a local copy is passed
                // instead of the item's own property.
                builder.AddContent(192, AllergensHelper.GetNames(ref allergens, ", "));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
