/*
 * Tests each job of the client app end to end, the way a user would do it. Most tests sign a user
 * in, render a page or component, and drive it with DOM events sent through the renderer's
 * dispatcher. They then check the markup, the shared Store (customers, lists, orders, users), the
 * cart in CartService, the navigation history (newest entry first) and the recorded calls to
 * Confirm, OpenModal, Alert and Reload. Pages load asynchronously, so a test waits with
 * WaitForAssertion or WaitForElement before it reads or clicks anything. Some tests change the
 * Store directly to set up a case, or sign out midway so the shop's next answer fails.
 */
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using DorbeVel.Client.Pages;
using DorbeVel.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Tests;

/// <summary>One test per job of the app, driven as a user would.</summary>
public class JobTests : ShopTest
{
    [Fact]
    public async Task Job01_SignInAndOut()
    {
        // No one is signed in yet, so rendering the app at once leads to the login page, which
        // carries "/" as its redirect target.
        var app = Render<App>();
        app.WaitForAssertion(() => Assert.EndsWith("/login?redirect=/", Navigation.History.First().Uri));

        // The stand-in's sign-in page links each user; following jan's signs in and goes back.
        var page = await Http.GetStringAsync(Navigation.History.First().Uri);
        // Groups[1] is the href value without its quotes, taken from the first link whose URL
        // holds user=jan. HtmlDecode turns entities such as &amp; back into characters before the
        // link is requested.
        var link = System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"]*user=jan[^\"]*)\"").Groups[1].Value;
        using (var response = await Http.GetAsync(System.Net.WebUtility.HtmlDecode(link)))
        {
            // The redirect is checked and not followed: the Location header must point back to the
            // "/" that the login page was given.
            Assert.Equal("/", response.Headers.Location?.OriginalString);
            // Authentication is reloaded before the navigation, so the header checked below
            // renders for the signed-in user.
            ReloadAuthentication();
            Navigation.NavigateTo(response.Headers.Location!.OriginalString);
        }

        app.WaitForAssertion(() => Assert.Contains("Mijn account", app.Find("header").TextContent));
        // A fresh sign-in starts with an empty cart, so the header badge shows 0.
        Assert.Equal("0", app.Find("header .cart div").TextContent);

        (await Http.GetAsync("/account/logout")).Dispose();
        // Signing out at the HTTP level and reloading authentication sends the app back to the
        // login page on its own.
        ReloadAuthentication();
        app.WaitForAssertion(() => Assert.EndsWith("/login?redirect=/", Navigation.History.First().Uri));
        // Three entries: the first login redirect, the navigation to "/", and the login redirect
        // after signing out.
        Assert.Equal(3, Navigation.History.Count);
    }

    [Fact]
    public async Task Job02_BrowseTheCatalogue()
    {
        await SignInAsync("jan");
        var catalog = Render<Catalog>();
        // The top-level categories appear in this order; the list is compared whole, so an extra
        // or missing category fails the test.
        catalog.WaitForAssertion(() => Assert.Equal(
            new[] { "Groente & Fruit", "Vlees & Vis", "Zuivel", "Broodjes" },
            catalog.FindAll(".category-list .name").Select(n => n.TextContent)));
        // The row shown only on small screens lists jan's favourites list by name.
        Assert.Contains("Weekbestelling", catalog.Find(".d-lg-none.row").TextContent);
        // The menu loads its categories by itself; it lists every category once, under its parent.
        catalog.WaitForAssertion(() => Assert.Single(catalog.FindAll("aside a[href='/bestellen/22/vis']")));

        // Rendering again with category 2 switches the list to its two subcategories, Vlees and
        // Vis.
        catalog.Render(p => p.Add(c => c.CategoryId, 2).Add(c => c.CategoryName, "vlees-vis"));
        catalog.WaitForAssertion(() => Assert.Equal(
            new[] { "Vlees", "Vis" }, catalog.FindAll(".category-list .name").Select(n => n.TextContent)));

        catalog.Render(p => p.Add(c => c.CategoryId, 22).Add(c => c.CategoryName, "vis"));
        catalog.WaitForAssertion(() => Assert.Contains("Zalmfilet", catalog.Find(".items").TextContent));
        // Zalmfilet shows "dagprijs" in place of an amount.
        Assert.Equal("dagprijs", catalog.Find(".items .price").TextContent);
        // The menu is opened at the current category only.
        var groups = catalog.FindAll("aside .category-filter > div.ps-3");
        Assert.Contains("d-none", groups[0].ClassName);
        Assert.DoesNotContain("d-none", groups[1].ClassName);

        catalog.Render(p => p.Add(c => c.CategoryId, 21).Add(c => c.CategoryName, "vlees"));
        // Category 21 shows a price in Dutch format: a euro sign, a space and a decimal comma.
        catalog.WaitForAssertion(() => Assert.Contains("€ 9,95", catalog.Find(".items .price").TextContent));
    }

    [Fact]
    public async Task Job03_Search()
    {
        await SignInAsync("jan");
        var catalog = Render<Catalog>();
        // The page's own first load ends, with its category list, before a search is made.
        catalog.WaitForElement(".category-list");
        // A query of spaces only is typed and submitted.
        await catalog.InvokeAsync(() => catalog.Find("input[title=Zoekopdracht]").ChangeAsync("   "));
        await catalog.InvokeAsync(() => catalog.Find("aside form").SubmitAsync());
        // The blank query navigates nowhere, so the history stays empty.
        Assert.Empty(Navigation.History);

        await catalog.InvokeAsync(() => catalog.Find("input[title=Zoekopdracht]").ChangeAsync("tomaten"));
        await catalog.InvokeAsync(() => catalog.Find("aside form").SubmitAsync());
        // A real query becomes a route segment under /bestellen/zoek.
        Assert.EndsWith("/bestellen/zoek/tomaten", Navigation.History.First().Uri);
        // A space goes into the route as %20, which the route gives back as a space (a + stays a +).
        await catalog.InvokeAsync(() => catalog.Find("input[title=Zoekopdracht]").ChangeAsync("verse basilicum"));
        await catalog.InvokeAsync(() => catalog.Find("aside form").SubmitAsync());
        Assert.EndsWith("/bestellen/zoek/verse%20basilicum", Navigation.History.First().Uri);

        // The component is rendered on its own, so the Query parameter is set directly instead of
        // arriving from the route.
        catalog.Render(p => p.Add(c => c.Query, "tomaten"));
        // Find takes the first match, so the first result for "tomaten" must be Trostomaten.
        catalog.WaitForAssertion(() => Assert.Equal("Trostomaten", catalog.Find(".items .name").TextContent));
        Assert.Contains("Zoekresultaten", catalog.Markup);

        catalog.Render(p => p.Add(c => c.Query, "spruitjes"));
        // A query with no hits shows the no-results message instead of an item list.
        catalog.WaitForAssertion(() => Assert.Contains("Er zijn geen artikelen gevonden!", catalog.Markup));
    }

    [Fact]
    public async Task Job04_ItemPage()
    {
        await SignInAsync("jan");
        var page = RenderItem(101, "trostomaten");
        // The checkbox of related item 104 is awaited first, so every read below sees a fully
        // loaded page.
        page.WaitForElement("input[name=related_104]");
        Assert.Equal("Trostomaten", page.Find("h4").TextContent);
        // The unit dropdown starts on kg at € 3,95.
        Assert.Contains("bestellen per kg (€ 3,95)", page.Find("#dd2").TextContent);
        // The description keeps its <br>, so it is rendered as markup and not as escaped text.
        Assert.Contains("Rijpe trostomaten uit Nederland.<br>Per kilo", page.Markup);
        Assert.Contains("Leverbaar vanaf", page.Markup);

        await page.InvokeAsync(() => page.FindAll(".thumb")[1].ClickAsync(new()));
        // Clicking the second thumbnail swaps the main image for that thumbnail's source.
        Assert.Equal("assets/camera_24px.svg?trostomaten-2", page.Find(".image img").GetAttribute("src"));

        await page.InvokeAsync(() => page.FindAll(".dropdown-item")[1].ClickAsync(new()));
        // The second unit is a box at € 17,50. Only one input is left then, for pieces, because a
        // box takes no portion weight. The test switches back to kg afterwards.
        Assert.Contains("bestellen per doos (€ 17,50)", page.Find("#dd2").TextContent);
        Assert.Single(page.FindAll(".add-to-cart input"));
        await page.InvokeAsync(() => page.FindAll(".dropdown-item")[0].ClickAsync(new()));

        // The button waits for pieces and, for kg, a portion in grams.
        await page.InvokeAsync(() => page.Find("input[step='1'][min='1']").InputAsync("3"));
        // Pieces alone are not enough for kg: the add button stays disabled until a portion is
        // entered.
        Assert.True(page.Find("button[title='Voeg toe aan bestelling']").HasAttribute("disabled"));
        // A portion of 250 g is entered, and the related basil is ticked so it is added as well.
        await page.InvokeAsync(() => page.Find("input[min='0']").InputAsync("250"));
        await page.InvokeAsync(() => page.Find("input[name=related_104]").ChangeAsync(true));
        await page.InvokeAsync(() => page.Find("button[title='Voeg toe aan bestelling']").ClickAsync(new()));

        var cart = (await CartService.GetCartAsync()).ToList();
        Assert.Equal(2, cart.Count);
        // 250 g is stored as 0.25 kg, and the quantity is pieces times portion: 3 × 0.25 = 0.75
        // kg.
        Assert.Equal((101, 3, 0.75m, "kg", (decimal?)0.25m), (cart[0].ItemId, cart[0].Pieces, cart[0].Quantity, cart[0].Unit, cart[0].UnitWeight));
        // The ticked related item joins the cart with the same 3 pieces, counted by the piece, so
        // its quantity is also 3.
        Assert.Equal((104, 3, 3m, "stuk"), (cart[1].ItemId, cart[1].Pieces, cart[1].Quantity, cart[1].Unit));

        // A portion under 5 g asks first; declining adds nothing.
        Confirm.SetResult(false);
        // Confirm is set to answer no. Then 1 piece with a 3 g portion is tried, which is below
        // the 5 g threshold.
        await page.InvokeAsync(() => page.Find("input[step='1'][min='1']").InputAsync("1"));
        await page.InvokeAsync(() => page.Find("input[min='0']").InputAsync("3"));
        await page.InvokeAsync(() => page.Find("button[title='Voeg toe aan bestelling']").ClickAsync(new()));
        // The confirmation text names the small portion. Declining leaves the cart at its 2 lines.
        Assert.Contains("3 gram", (string)Confirm.Invocations.Single().Arguments[0]!);
        Assert.Equal(2, (await CartService.GetCartAsync()).Count());
    }

    [Fact]
    public async Task Job05_PutAnItemOnAList()
    {
        await SignInAsync("jan");
        var page = RenderItem(101, "trostomaten");
        page.WaitForElement("input[name=related_104]");
        await page.InvokeAsync(() => page.Find("input[min='0']").InputAsync("300"));
        // The icon button opens the add-to-list dialog through OpenModal and passes the dialog's
        // id.
        await page.InvokeAsync(() => page.Find("button.btn-icon").ClickAsync(new()));
        Assert.Equal("addToListModal", OpenModal.Invocations.Single().Arguments[0]);

        page.WaitForElement("#list");
        // List 2 is chosen as the target.
        await page.InvokeAsync(() => page.Find("#list").ChangeAsync("2"));
        // A save that fails leaves the dialog open; saving again saves the portion as entered.
        (await Http.GetAsync("/account/logout")).Dispose();
        // Signed out, the save fails. Signing in again and submitting the same, still open, form
        // then succeeds.
        await page.InvokeAsync(() => page.Find("#addToListModal form").SubmitAsync());
        await SignInAsync("jan");
        await page.InvokeAsync(() => page.Find("#addToListModal form").SubmitAsync());

        var line = Store.Lists.Single(l => l.Id == 2).Lines.Last();
        // The 300 g entered earlier is stored on the new last line of list 2 as 0.3 kg.
        Assert.Equal((101, "kg", (decimal?)0.3m), (line.ItemId, line.Unit, line.UnitWeight));
    }

    [Fact]
    public async Task Job06_FavouritesLists()
    {
        await SignInAsync("jan");
        var menu = Render<CatalogMenu>();
        menu.WaitForAssertion(() => Assert.Contains("Weekbestelling", menu.Markup));
        await menu.InvokeAsync(() => menu.FindAll("a").Single(a => a.TextContent == "Lijst toevoegen").ClickAsync(new()));
        await menu.InvokeAsync(() => menu.Find("input[title=Naam]").ChangeAsync(""));
        await menu.InvokeAsync(() => menu.Find("form:has(input[title=Naam])").SubmitAsync());
        // An empty name adds nothing, so the store still holds its 3 lists.
        Assert.Equal(3, Store.Lists.Count);
        await menu.InvokeAsync(() => menu.Find("input[title=Naam]").ChangeAsync("Feest"));
        await menu.InvokeAsync(() => menu.Find("form:has(input[title=Naam])").SubmitAsync());
        // A named list is appended at the end of the store and shows up in the menu at once.
        Assert.Equal("Feest", Store.Lists.Last().Name);
        Assert.Contains(">Feest<", menu.Markup);

        var list = RenderList(1);
        // The rows of list 1 are grouped under "parent / child" category headings, in this order.
        list.WaitForAssertion(() => Assert.Equal(
            new[] { "Groente & Fruit / Groente", "Vlees & Vis / Vlees" },
            list.FindAll(".catalog div.mt-4.mb-2").Select(g => g.TextContent)));
        Assert.DoesNotContain("Bestellijst verwijderen", list.Markup);

        await list.InvokeAsync(() => Row(list, "Komkommer").QuerySelector("input[title=Aantal]")!.ChangeAsync("2"));
        // Typing pieces on a list row puts that item in the cart without any other button.
        list.WaitForAssertion(() => Assert.Single(CartService.GetCartAsync().Result));

        // Artikelen toevoegen: an item from a chosen category; the category chosen last is shown.
        await list.InvokeAsync(() => list.FindAll("a").Single(a => a.TextContent.Contains("Artikelen toevoegen")).ClickAsync(new()));
        // "Artikelen toevoegen" opens its own dialog, addManyToListModal.
        Assert.Equal("addManyToListModal", OpenModal.Invocations.Last().Arguments[0]);
        // Both category changes run in one dispatcher call, so the load for 11 is still pending
        // when the load for 3 starts.
        await list.InvokeAsync(async () =>
        {
            await list.Find("#itemgroup").ChangeAsync("11");
            await list.Find("#itemgroup").ChangeAsync("3");
        });
        // The dialog settles on the items of category 3, the one chosen last.
        list.WaitForAssertion(() => Assert.Contains("Jonge kaas", list.Find("#addManyToListModal").TextContent));

        // The link on the Jonge kaas row adds that item (108) to list 1, both in the store and as
        // a new row.
        await list.InvokeAsync(() => list.FindAll("#addManyToListModal .pt-1").Single(r => r.TextContent.Contains("Jonge kaas")).QuerySelector("a")!.ClickAsync(new()));
        list.WaitForAssertion(() => Assert.NotNull(Row(list, "Jonge kaas")));
        Assert.Contains(Store.Lists[0].Lines, l => l.ItemId == 108);
        // Both category loads have answered by now; the first one chosen left nothing behind.
        Assert.DoesNotContain("Trostomaten", list.Find("#addManyToListModal").TextContent);
        // The rebuilt rows keep the line already in the cart.
        Assert.Equal("2", Row(list, "Komkommer")!.QuerySelector("input[title=Aantal]")!.GetAttribute("value"));

        // The unit select, the portion through the edit dialog, and deleting a row.
        await list.InvokeAsync(() => Row(list, "Kipfilet").QuerySelector("select")!.ChangeAsync("stuk"));
        // Switching Kipfilet to the piece unit disables its portion weight field.
        Assert.True(Row(list, "Kipfilet").QuerySelector("input[title=Portiegewicht]")!.HasAttribute("disabled"));
        await list.InvokeAsync(() => Row(list, "Kipfilet").QuerySelector("button[title='Bestellijst bewerken']")!.ClickAsync(new()));
        await list.InvokeAsync(() => list.Find("#unitWeight").ChangeAsync("200"));
        // The edit dialog takes the portion in grams: 200 is saved as 0.2 kg on the line for item
        // 105, and the row shows 200 again.
        await list.InvokeAsync(() => list.Find("#addToListModal form").SubmitAsync());
        Assert.Equal(0.2m, Store.Lists[0].Lines.Single(l => l.ItemId == 105).UnitWeight);
        Assert.Equal("200", Row(list, "Kipfilet").QuerySelector("input[title=Portiegewicht]")!.GetAttribute("value"));

        await list.InvokeAsync(() => Row(list, "Komkommer").QuerySelector("button[title='Van bestellijst verwijderen']")!.ClickAsync(new()));
        Assert.Null(Row(list, "Komkommer"));
        Assert.DoesNotContain(Store.Lists[0].Lines, l => l.ItemId == 102);

        // List 0 is the whole assortment: one pieces input for each item in the store.
        var assortment = RenderList(0);
        assortment.WaitForAssertion(() => Assert.Equal(Store.Items.Count, assortment.FindAll("input[title=Aantal]").Count));
        Assert.Contains("Assortiment", assortment.Markup);
    }

    /// <summary>
    /// A kg row puts its line in the cart; the list opened again shows that line and changes it.
    /// </summary>
    [Fact]
    public async Task Job06_ListRowKeepsItsCartLine()
    {
        await SignInAsync("jan");
        var list = RenderList(1);
        list.WaitForAssertion(() => Assert.NotNull(Row(list, "Trostomaten")));
        // 4 pieces at the row's 250 g portion make 4 × 0.25 = 1.00 kg in the cart.
        await list.InvokeAsync(() => Row(list, "Trostomaten").QuerySelector("input[title=Aantal]")!.ChangeAsync("4"));
        list.WaitForAssertion(() => Assert.Single(CartService.GetCartAsync().Result));
        var line = (await CartService.GetCartAsync()).Single();
        Assert.Equal((101, 4, 1.00m, (decimal?)0.25m), (line.ItemId, line.Pieces, line.Quantity, line.UnitWeight));

        var again = RenderList(1);
        // A fresh render of the same list reads the cart line back into the pieces and portion
        // fields.
        again.WaitForAssertion(() => Assert.Equal("4", Row(again, "Trostomaten").QuerySelector("input[title=Aantal]")!.GetAttribute("value")));
        Assert.Equal("250", Row(again, "Trostomaten").QuerySelector("input[title=Portiegewicht]")!.GetAttribute("value"));

        // Changing to 6 pieces updates the existing line: the cart still holds one line, with the
        // same Id.
        await again.InvokeAsync(() => Row(again, "Trostomaten").QuerySelector("input[title=Aantal]")!.ChangeAsync("6"));
        again.WaitForAssertion(() => Assert.Equal(6, CartService.GetCartAsync().Result.Single().Pieces));
        Assert.Equal(line.Id, (await CartService.GetCartAsync()).Single().Id);

        // Clearing the pieces removes the line from the cart.
        await again.InvokeAsync(() => Row(again, "Trostomaten").QuerySelector("input[title=Aantal]")!.ChangeAsync(""));
        again.WaitForAssertion(() => Assert.Empty(CartService.GetCartAsync().Result));

        // The same page opened at the assortment shows the line just put in the cart.
        await again.InvokeAsync(() => Row(again, "Komkommer").QuerySelector("input[title=Aantal]")!.ChangeAsync("2"));
        again.WaitForAssertion(() => Assert.Single(CartService.GetCartAsync().Result));
        // The same component, switched to list 0, shows the Komkommer line that list 1 put in the
        // cart.
        again.Render(p => p.Add(l => l.ListId, 0));
        again.WaitForAssertion(() => Assert.Equal("2", Row(again, "Komkommer")?.QuerySelector("input[title=Aantal]")!.GetAttribute("value")));

        // A removal the browser's storage refuses keeps the line, and no error escapes the page.
        var escaped = CatchEscapedErrors();
        // Every localStorage.setItem call now throws, so clearing the pieces below cannot save the
        // removal.
        JSInterop.SetupVoid("localStorage.setItem", _ => true).SetException(new Microsoft.JSInterop.JSException("De opslag is vol."));
        await again.InvokeAsync(() => Row(again, "Komkommer").QuerySelector("input[title=Aantal]")!.ChangeAsync(""));
        // An empty dispatcher call lets any queued follow-up work run before the escaped errors
        // are checked.
        await again.InvokeAsync(() => { });
        Assert.Empty(escaped);
        Assert.Single(await CartService.GetCartAsync());
    }

    [Fact]
    public async Task Job07_CartAndOrdering()
    {
        await SignInAsync("jan");
        // The tomatoes' first delivery is made no delivery day of jan's: their group must take the
        // first day offered after it.
        var firstDelivery = new ShopItemView(Store.Items.Single(i => i.Id == 101)).FirstDelivery!.Value;
        // Removing that weekday from jan's delivery days guarantees that the first delivery date
        // is not offered.
        Store.Customers[0].DeliveryDays.RemoveAll(d => d.Day == firstDelivery.DayOfWeek);
        // 3 pieces × 0.4 kg = 1.2 kg. At 3.95 per kg the order line comes to 1.2 × 3.95 = 4.74.
        await CartService.AddAsync(new ShopCartView { Id = Guid.NewGuid(), ItemId = 101, ItemName = "Trostomaten", ItemNumber = "1001", Pieces = 3, UnitWeight = 0.4m, Quantity = 1.2m, Unit = "kg", UnitPrice = 3.95m });
        await CartService.AddAsync(new ShopCartView { Id = Guid.NewGuid(), ItemId = 104, ItemName = "Verse basilicum", ItemNumber = "1004", Pieces = 2, Quantity = 2, Unit = "stuk", UnitPrice = 1.25m });
        // The customer comes from the catalogue, which has loaded the shared user info.
        await Services.GetRequiredService<SharedDataService>().GetUserInfoAsync();
        // The cart page is rendered inside the main layout, so the header badge and the cart can
        // be checked together.
        var layout = Render<MainLayout>(p => p.Add(l => l.Body, b =>
        {
            b.OpenComponent<Pages.Cart>(0);
            b.CloseComponent();
        }));
        layout.WaitForElement(".cart-box");
        layout.WaitForAssertion(() => Assert.Equal("2", layout.Find("header .d-md-flex .cart div").TextContent));

        // Lines with no first delivery are grouped first.
        await layout.InvokeAsync(() => layout.FindAll(".cart-box a.link-icon")[0].ClickAsync(new()));
        // The first remove link belongs to the basil, which has no first delivery. After it is
        // removed, the badge shows 1.
        Assert.Equal("1", layout.Find("header .d-md-flex .cart div").TextContent);
        Assert.DoesNotContain("Verse basilicum", layout.Find(".cart-box").TextContent);

        // Emptying asks first; declining keeps the cart.
        Confirm.SetResult(false);
        // Confirm answers no, so choosing "Winkelwagen leegmaken" keeps the one remaining line.
        await layout.InvokeAsync(() => layout.FindAll("a").Single(a => a.TextContent == "Winkelwagen leegmaken").ClickAsync(new()));
        Assert.Single(await CartService.GetCartAsync());

        // The text input with no type attribute is the order comment, which is sent with the
        // order.
        await layout.InvokeAsync(() => layout.Find(".cart-box input.w-100:not([type])").ChangeAsync("Graag voor acht uur"));
        var offered = layout.FindAll(".cart-box option[value]").Select(o => DateTime.Parse(o.GetAttribute("value")!)).ToList();
        var date = DateTime.Parse(layout.Find(".cart-box select option:checked").GetAttribute("value")!);
        Assert.DoesNotContain(firstDelivery, offered);
        // The preselected date is the earliest offered date on or after the tomatoes' first
        // delivery.
        Assert.Equal(offered.First(d => d >= firstDelivery), date);
        await layout.InvokeAsync(() => layout.Find("form").SubmitAsync());

        var order = Store.Orders.Last();
        // The order is stored for customer 1, with the chosen date and the comment as typed.
        Assert.Equal((1, date, "Graag voor acht uur"), (order.CustomerId, order.DeliveryDate, order.Comments));
        Assert.Equal(("Trostomaten", 1.2m, 4.74m), (order.Lines.Single().Name, order.Lines.Single().QuantityOrdered, order.Lines.Single().LinePrice));
        Assert.Empty(await CartService.GetCartAsync());
        Assert.Equal("0", layout.Find("header .d-md-flex .cart div").TextContent);
        // After a successful order, the cart is emptied, the badge returns to 0, and the page
        // moves to the confirmation route.
        Assert.EndsWith("/winkelwagen/bevestigd", Navigation.History.First().Uri);

        // A cart the browser's storage cannot give back: the page says so, and the header stays.
        JSInterop.Setup<string?>("localStorage.getItem", _ => true).SetException(new Microsoft.JSInterop.JSException("De opslag is niet beschikbaar."));
        // Every localStorage.getItem call now throws, so this second layout cannot read the cart
        // back.
        var failed = Render<MainLayout>(p => p.Add(l => l.Body, b =>
        {
            b.OpenComponent<Pages.Cart>(0);
            b.CloseComponent();
        }));
        // One alert with the general error message is shown, and the page falls back to its
        // empty-cart text.
        failed.WaitForAssertion(() => Assert.Equal("Er is een fout opgetreden.", Alert.Invocations.Single().Arguments[0]));
        Assert.Contains("Je winkelwagen is nog leeg.", failed.Markup);
        // The renderer's unhandled-exception task has not completed, so the failure did not reach
        // the renderer.
        Assert.False(Renderer.UnhandledException.IsCompleted);
    }

    [Fact]
    public async Task Job08_PaymentStatus()
    {
        await SignInAsync("jan");
        // The order id travels in the query string, so the navigation is done before rendering,
        // where the page can read it.
        Navigation.NavigateTo("/winkelwagen/bevestigd?orderId=1");
        var page = Render<CartConfirmed>();
        // For order 1, the shop first reports the payment as failed.
        page.WaitForAssertion(() => Assert.Contains("Je betaling is mislukt.", page.Markup));

        await page.InvokeAsync(() => page.Find("button").ClickAsync(new()));
        // The retry button's navigation ends at the confirmation URL for the same order.
        Assert.Equal("http://localhost/winkelwagen/bevestigd?orderId=1", Navigation.History.First().Uri);

        var back = Render<CartConfirmed>();
        // After the retry, a new render reports the payment as being processed.
        back.WaitForAssertion(() => Assert.Contains("Je betaling wordt verwerkt.", back.Markup));
    }

    [Fact]
    public async Task Job09_AccountDetails()
    {
        await SignInAsync("jan");
        // Two addresses, neither the invoice address: the first is shown. The newsletter stays as set.
        Store.Customers[0].Addresses = new List<AddressModel>
        {
            new() { Type = Weegbaas.Shared.Enums.AddressType.Delivery, Address1 = "Marktweg 1", ZipCode = "1234 AB", City = "Voorbeeldstad" },
            new() { Type = Weegbaas.Shared.Enums.AddressType.Delivery, Address1 = "Duinpad 3", ZipCode = "2345 BD", City = "Zeedorp" }
        };
        Store.Customers[0].Newsletter = true;
        var page = Render<Pages.Account.Index>();
        page.WaitForAssertion(() => Assert.Equal(("Restaurant De Gouden Lepel", "Marktweg 1"),
            (page.Find("#name").GetAttribute("value"), page.Find("#address1").GetAttribute("value"))));
        // The house number field holds 1, which matches the end of the shown street line "Marktweg
        // 1".
        Assert.Equal("1", page.Find("#number").GetAttribute("value"));
        // Loading starts a lookup for the stored postcode; "Opslaan" stays disabled until it answers.
        page.WaitForAssertion(() => Assert.False(page.Find("button[type=submit]").HasAttribute("disabled")));

        // Another postcode clears the number: the form is invalid until the lookup finds it.
        await page.InvokeAsync(() => page.Find("#zipCode").ChangeAsync("9876 ZX"));
        // Changing the postcode makes the form invalid, so saving stays disabled until a number is
        // entered and the lookup answers.
        page.WaitForAssertion(() => Assert.True(page.Find("button[type=submit]").HasAttribute("disabled")));
        await page.InvokeAsync(() => page.Find("#number").ChangeAsync("12"));
        // For 9876 ZX with number 12, the lookup fills in the town and the street line, and the
        // form becomes valid again.
        page.WaitForAssertion(() => Assert.Equal("Nieuwhaven", page.Find("#town").GetAttribute("value")));
        Assert.Equal("Havenkade 12", page.Find("#address1").GetAttribute("value"));
        Assert.False(page.Find("button[type=submit]").HasAttribute("disabled"));

        await page.InvokeAsync(() => page.Find("#name").ChangeAsync("De Gouden Lepel BV"));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        var customer = Store.Customers.Single(c => c.Id == 1);
        // Saving leaves a single address, the looked-up one, in place of the two set above. The
        // newsletter choice stays true.
        Assert.Equal(("De Gouden Lepel BV", "Havenkade 12", "9876 ZX"), (customer.Name, customer.Addresses!.Single().Address1, customer.Addresses!.Single().ZipCode));
        Assert.True(customer.Newsletter);

        // Extra klant koppelen: a wrong code alerts, a right one links and reloads.
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent == "Extra klant koppelen").ClickAsync(new()));
        // The link button opens the addCustomerModal dialog through OpenModal.
        Assert.Equal("addCustomerModal", OpenModal.Invocations.Single().Arguments[0]);
        await page.InvokeAsync(() => page.Find("#addCustomerModal input").InputAsync("fout"));
        await page.InvokeAsync(() => page.Find("#addCustomerModal .btn-primary").ClickAsync(new()));
        // The unknown code "fout" gives one alert and links nothing.
        Assert.Equal("De code is helaas niet geldig.", Alert.Invocations.Single().Arguments[0]);
        await page.InvokeAsync(() => page.Find("#addCustomerModal input").InputAsync("hoek01"));
        await page.InvokeAsync(() => page.Find("#addCustomerModal .btn-primary").ClickAsync(new()));
        Assert.Single(Reload.Invocations);
        // The valid code appends customer 3 to jan's customers and reloads the app once.
        Assert.Equal(new[] { 1, 3 }, Store.Users.Single(u => u.Name == "jan").CustomerIds);
    }

    [Fact]
    public async Task Job10_Orders()
    {
        await SignInAsync("jan");
        // The order is placed through the client directly, for delivery two days from today, so it
        // is the newest order on the page.
        var placed = await Client.PlaceCompleteOrderAsync(new CompleteOrderModel
        {
            Lines = new[] { new CartLineModel { ItemId = 109, Pieces = 6, Quantity = 6, Unit = "pak", DeliveryDate = DateTime.Today.AddDays(2) } }
        }, false);

        var page = Render<Pages.Account.Orders>();
        // Three headings appear: the order just placed and two existing ones.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("h6").Count));
        // The newest order comes first, and its heading ends with the order number the shop
        // returned.
        Assert.EndsWith("Bestelnummer " + placed.Single().Key, page.FindAll("h6")[0].TextContent);
        // The oldest heading combines a long Dutch date with the order number.
        Assert.Equal("20 november 2026 | Bestelnummer VO000001", page.FindAll("h6")[2].TextContent);
        Assert.Contains("€ 6,60", page.Find("section").TextContent);
    }

    [Fact]
    public async Task Job11_Invoices()
    {
        await SignInAsync("jan");
        var page = Render<Pages.Account.Invoices>();
        // Exactly one invoice is listed, with its date and number in the heading.
        page.WaitForAssertion(() => Assert.Equal("30 november 2026 | Factuurnummer F2026-0101", page.Find("h6").TextContent));
        Assert.Single(page.FindAll("h6"));
        // The section shows the invoice total in euro format.
        Assert.Contains("€ 19,75", page.Find("section").TextContent);
    }

    [Fact]
    public async Task Job12_Contact()
    {
        await SignInAsync("jan");
        var page = Render<Contact>();
        await page.InvokeAsync(() => page.Find("input[placeholder='Je naam']").ChangeAsync("Jan"));
        await page.InvokeAsync(() => page.Find("input[placeholder='Je emailadres']").ChangeAsync("geen adres"));
        await page.InvokeAsync(() => page.Find("textarea").ChangeAsync("Kunnen jullie ook op zondag leveren?"));
        // Name and message are filled in, but the email address is not valid, so the form cannot
        // be sent.
        Assert.True(page.Find("button[type=submit]").HasAttribute("disabled"));

        await page.InvokeAsync(() => page.Find("input[placeholder='Je emailadres']").ChangeAsync("jan@example.com"));
        // A well-formed address enables sending, and submitting shows the confirmation text.
        Assert.False(page.Find("button[type=submit]").HasAttribute("disabled"));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        Assert.Contains("Je bericht is verzonden.", page.Markup);
    }

    [Fact]
    public async Task Job13_SwitchAccount()
    {
        await SignInAsync("petra");
        var header = Render(b =>
        {
            b.OpenComponent<AccountSwitch>(0);
            b.CloseComponent();
            b.OpenComponent<CatalogMenu>(1);
            b.CloseComponent();
        });
        // petra starts as her first customer, whose list "Weekbestelling" the menu shows. Loading
        // these sets off no navigation.
        header.WaitForAssertion(() => Assert.Equal("Restaurant De Gouden Lepel", header.Find(".dropdown-toggle").TextContent));
        header.WaitForAssertion(() => Assert.Contains("Weekbestelling", header.Markup));
        Assert.Empty(Navigation.History);

        await header.InvokeAsync(() => header.FindAll(".account-switch button").Single(b => b.TextContent == "Hotel Zeezicht").ClickAsync(new()));
        // Picking Hotel Zeezicht sends the app to /bestellen and replaces the menu's lists with
        // that customer's own.
        Assert.EndsWith("/bestellen", Navigation.History.Single().Uri);
        header.WaitForAssertion(() => Assert.Contains("Ontbijt", header.Markup));
        Assert.DoesNotContain("Weekbestelling", header.Markup);
        // The shop itself now reports customer 2, so the switch carries over to later requests.
        Assert.Equal(2, (await Client.GetUserInfoAsync()).CustomerId);

        // Switching back and leaving the page while a menu still loads the lists ends quietly.
        await DisposeComponentsAsync();
        // Switching back runs on the renderer's dispatcher, where the service's changes are made.
        var shared = Services.GetRequiredService<SharedDataService>();
        await Renderer.Dispatcher.InvokeAsync(() => shared.Impersonate(Store.Customers[0]));
        // The menu is disposed while its list load may still be running.
        Render<CatalogMenu>();
        await DisposeComponentsAsync();
        // Waits on another thread, up to DefaultWaitTimeout, until the load has filled Favorites,
        // so that load has ended after the dispose.
        Assert.True(await Task.Run(() => SpinWait.SpinUntil(() => shared.Favorites is not null, DefaultWaitTimeout)));
        // An empty dispatcher call flushes whatever the finished load queued. The renderer must
        // then still have no unhandled exception.
        await Renderer.Dispatcher.InvokeAsync(() => { });
        Assert.False(Renderer.UnhandledException.IsCompleted);

        // A switch whose lists the shop does not answer for leaves the catalogue without lists.
        var escaped = CatchEscapedErrors();
        var catalog = Render<Catalog>();
        // The catalogue first shows the lists of the current customer.
        catalog.WaitForAssertion(() => Assert.Contains("Weekbestelling", catalog.Find(".d-lg-none.row").TextContent));
        (await Http.GetAsync("/account/logout")).Dispose();
        // Once signed out, the shop refuses the list request that follows this switch.
        await catalog.InvokeAsync(() => shared.Impersonate(Store.Customers[1]));
        // The failed load leaves the small-screen lists row out entirely, and no error escapes the
        // page.
        catalog.WaitForAssertion(() => Assert.Empty(catalog.FindAll(".d-lg-none.row")));
        Assert.Empty(escaped);
    }

    [Fact]
    public async Task Job14_LinkAnAccount()
    {
        await SignInAsync("nieuw");
        var layout = Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "De winkel")));
        // A user with no customer sees the account-linking form instead of the page body.
        layout.WaitForAssertion(() => Assert.Contains("Account koppelen", layout.Markup));
        Assert.DoesNotContain("De winkel", layout.Markup);

        await layout.InvokeAsync(() => layout.Find("main input").InputAsync("fout"));
        await layout.InvokeAsync(() => layout.Find("main button").ClickAsync(new()));
        Assert.Equal("De code is helaas niet geldig.", Alert.Invocations.Single().Arguments[0]);
        // A wrong code only gives an alert, and nothing is reloaded.
        Assert.Empty(Reload.Invocations);

        await layout.InvokeAsync(() => layout.Find("main input").InputAsync("hoek01"));
        await layout.InvokeAsync(() => layout.Find("main button").ClickAsync(new()));
        Assert.Single(Reload.Invocations);
        // The valid code links customer 3 as the new user's only customer and reloads the app
        // once.
        Assert.Equal(new[] { 3 }, Store.Users.Single(u => u.Name == "nieuw").CustomerIds);
    }
}
