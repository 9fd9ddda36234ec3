/*
 * Checks the rules the client relies on at two levels. ModelRuleTests builds models and calls
 * static helpers directly, with no services. PageRuleTests inherits ShopTest, signs a user in over
 * HTTP, renders pages with bunit, then asserts on the markup, on CartService and
 * SharedDataService, and on the server's Store. Expected dates are computed from DateTime.Today
 * and DateTime.Now, so the assertions hold on any weekday and at any hour.
 */
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;
using Microsoft.Extensions.DependencyInjection;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Tests;

/// <summary>The rules the jobs rest on, in the models and helpers.</summary>
public class ModelRuleTests
{
    [Fact]
    public void ShopItemView_TakesUnitWeightAndFirstDelivery()
    {
        // The 48-hour Deadline is the lead time that the first-delivery assertions subtract.
        static ShopItem Item(int group, params ShopItemUnit[] units) =>
            new() { Id = 1, Name = "Kip filet", ItemGroupId = group, Units = units.ToList(), Deadline = TimeSpan.FromHours(48) };
        var kg = new ShopItemUnit { Unit = "kg", IsDefault = true, Weight = 0.15m };
        var box = new ShopItemUnit { Unit = "doos" };

        // The preferred unit, else the default one, else the first.
        Assert.Equal("stuk", new ShopItemView(Item(28, kg, new ShopItemUnit { Unit = "stuk", IsPreferred = true })).SelectedUnit.Unit);
        // With no preferred unit and no default unit, the first unit in the list wins.
        Assert.Same(box, new ShopItemView(Item(28, box, new ShopItemUnit { Unit = "stuk" })).SelectedUnit);
        // kg is the default but comes second, so being the default beats position.
        var view = new ShopItemView(Item(28, box, kg));
        Assert.Same(kg, view.SelectedUnit);
        // The unit's weight in kg becomes the portion in grams.
        Assert.Equal(150m, view.UnitWeight);
        Assert.Equal("kip-filet", view.Fragment);

        // First delivery: the first day but Sunday whose midnight, less the lead time, is ahead;
        // its deadline is shown only within six hours.
        var first = DateTime.Today.AddDays(3);
        // Worked case: Today+2 at midnight less 48 h is today's midnight, already past; Today+3
        // less 48 h is tomorrow's midnight, still ahead, so Today+3 is chosen, or Today+4 when it
        // falls on Sunday.
        first = first.DayOfWeek == DayOfWeek.Sunday ? first.AddDays(1) : first;
        var deadline = first.AddHours(-48);
        Assert.Equal(first, view.FirstDelivery);
        // The deadline is at least tomorrow's midnight, so it is within six hours only when the
        // test runs after 18:00.
        Assert.Equal(deadline <= DateTime.Now.AddHours(6) ? deadline : null, view.FirstDeliveryDeadline);

        // On a Sunday, items outside group 28 come tomorrow, without a deadline.
        var other = new ShopItemView(Item(11, kg));
        // On other days group 11 follows the same rule as group 28, so it must equal the first
        // view's values.
        Assert.Equal(DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? (DateTime.Today.AddDays(1), null) : (first, view.FirstDeliveryDeadline),
            (other.FirstDelivery, other.FirstDeliveryDeadline));
    }

    [Fact]
    public void UrlHelper_MakesSafeLinksAndRewritesImages()
    {
        // Punctuation is dropped and the words are lowercased and joined by a single hyphen, not
        // one hyphen per dropped character.
        Assert.Equal("pizza-pasta", UrlHelper.CreateSafeLink("Pizza & Pasta!"));
        // Input made only of dropped characters gives an empty string, while empty input throws
        // instead.
        Assert.Equal(string.Empty, UrlHelper.CreateSafeLink("&!"));
        Assert.Throws<ArgumentNullException>(() => UrlHelper.CreateSafeLink(string.Empty));

        // The host is replaced, and the path from the client segment on keeps its case; the query
        // lists format, height and width, and the final true adds mode=min.
        Assert.Equal("https://img.shop-assets.example/client-DorbeVel/a.jpg?format=png&height=220&width=270&mode=min&quality=95",
            UrlHelper.RewriteImageLink("https://cdn.example/x/client-DorbeVel/a.jpg", "png", 270, 220, 95, true));
        // An empty format, a null height and quality 100 leave only width in the query; a path
        // without a scheme is accepted too.
        Assert.Equal("https://img.shop-assets.example/client-dorbevel/a.jpg?width=60",
            UrlHelper.RewriteImageLink("x/client-dorbevel/a.jpg", string.Empty, 60, null, 100));
        // A link with no client segment comes back unchanged.
        Assert.Equal("assets/camera_24px.svg", UrlHelper.RewriteImageLink("assets/camera_24px.svg"));
    }

    [Fact]
    public void ShopMenuItem_BuildsTheTree()
    {
        ShopCategory Category(int id, string name, int? parent) => new() { Id = id, Name = name, ParentItemGroupId = parent };
        // Three levels under category 1, plus an unrelated root 2.
        var categories = new[] { Category(1, "Groente & Fruit", null), Category(11, "Groente", 1), Category(111, "Kool", 11), Category(2, "Vis", null) };

        var root = new ShopMenuItem(categories[0], categories);
        Assert.Equal((ShopMenuItemType.Category, "groente-fruit"), (root.Type, root.Fragment));
        // Children holds only direct children: 111 sits under 11, not under the root.
        Assert.Equal(new[] { 11 }, root.Children.Select(c => c.Id));
        // IsParent searches the whole subtree but is false for the item itself and for other
        // roots.
        Assert.True(root.IsParent(111));
        Assert.False(root.IsParent(1));
        Assert.False(root.IsParent(2));

        // A favorites list gets no category list, so it has no children.
        var list = new ShopMenuItem(new ShopFavorites { Id = 5, Name = "Lunch" });
        Assert.Equal(ShopMenuItemType.Favorite, list.Type);
        Assert.Empty(list.Children);
    }

    [Fact]
    public void ShopCartView_KeepsSelectedOptionsInStep()
    {
        // Setting the option views fills the id list in the same order.
        var line = new ShopCartView { SelectedOptionsView = new[] { new ShopSelectedOption(11, "Wit"), new ShopSelectedOption(21, "Kaas") } };
        Assert.Equal(new[] { 11, 21 }, line.SelectedOptions);
        // Null resets the ids to empty, not to null.
        line.SelectedOptionsView = null;
        Assert.Empty(line.SelectedOptions);
    }
}

/// <summary>The rules the jobs rest on, in the pages, against the shop stand-in.</summary>
public class PageRuleTests : ShopTest
{
    [Fact]
    public async Task CatalogItem_OptionGroupsDecideTheButton()
    {
        await SignInAsync("jan");
        var page = Render<Pages.CatalogItem>(p => p
            .Add(c => c.CategoryId, 4).Add(c => c.CategoryName, "broodjes").Add(c => c.ItemId, 107).Add(c => c.ItemName, "broodje"));
        // Waiting for the allergen text ensures the item has loaded before the option texts are
        // checked.
        page.WaitForAssertion(() => Assert.Contains("Gluten, Eieren, Melk", page.Markup));
        // The double space is the rendered markup as it stands.
        Assert.Contains("Selecteer  1 opties.", page.Markup);
        Assert.Contains("Selecteer minimaal 1 opties.", page.Markup);

        // Radio and check inputs are named groep__ plus the group id, with the option id as value;
        // changes run on the renderer's dispatcher.
        Task Tick(int group, int option) => page.InvokeAsync(() => page.Find($"input[name=groep__{group}][value='{option}']").ChangeAsync(true));
        bool Disabled() => page.Find("button[title='Voeg toe aan bestelling']").HasAttribute("disabled");
        // A quantity alone does not enable the button while the option minimums are unmet.
        await page.InvokeAsync(() => page.Find(".add-to-cart input").InputAsync("2"));
        Assert.True(Disabled());
        await Tick(1, 11);
        // One option in group 1 and one in group 2 meet both minimums.
        await Tick(2, 21);
        Assert.False(Disabled());
        await Tick(2, 22);
        // Three options in group 2 is one over its maximum, so the page shows a message and
        // disables the button.
        await Tick(2, 23);
        Assert.Contains("Je hebt 1 optie teveel gekozen.", page.Markup);
        Assert.True(Disabled());
        // A second change on 23 takes it off again, leaving 21 and 22, as the cart line confirms.
        await Tick(2, 23);

        await page.InvokeAsync(() => page.Find("button[title='Voeg toe aan bestelling']").ClickAsync(new()));
        var line = (await CartService.GetCartAsync()).Single();
        Assert.Equal(new[] { "Wit", "Kaas", "Ham" }, line.SelectedOptionsView!.Select(o => o.Name));
    }

    [Fact]
    public async Task Cart_OffersDeliveryDaysButBlockedAndPassed()
    {
        await SignInAsync("jan");
        // Every weekday has a three-day deadline, and Today+6 is blocked by date.
        Store.Customers[0].DeliveryDays = Enum.GetValues<DayOfWeek>()
            .Select(d => new DeliveryDay { Day = d, Deadline = TimeSpan.FromDays(3) })
            .Append(new DeliveryDay { Date = DateTime.Today.AddDays(6), IsBlocked = true })
            .ToList();
        await CartService.AddAsync(new ShopCartView { Id = Guid.NewGuid(), ItemId = 102, ItemName = "Komkommer", Pieces = 1, Quantity = 1, Unit = "stuk" });
        // Reloads the user info so the cart sees the delivery days just written to the store.
        await Services.GetRequiredService<SharedDataService>().GetUserInfoAsync();

        var cart = Render<Pages.Cart>();
        cart.WaitForElement(".cart-box select");
        var offered = cart.FindAll(".cart-box option[value]").Select(o => DateTime.Parse(o.GetAttribute("value")!)).ToList();
        // Today+3 at midnight less three days is already past, so the earliest date offered is
        // Today+4.
        Assert.DoesNotContain(offered, d => d < DateTime.Today.AddDays(4));
        // The blocked date is left out even though its weekday is listed, while the days on either
        // side stay.
        Assert.DoesNotContain(DateTime.Today.AddDays(6), offered);
        Assert.Contains(DateTime.Today.AddDays(5), offered);
        Assert.Contains(DateTime.Today.AddDays(7), offered);

        await cart.InvokeAsync(() => cart.FindAll("a").Single(a => a.TextContent == "Winkelwagen leegmaken").ClickAsync(new()));
        Assert.Contains("Je winkelwagen is nog leeg.", cart.Markup);
        // Emptying the cart clears the service's store as well as the markup.
        Assert.Empty(await CartService.GetCartAsync());
    }

    [Fact]
    public async Task Cart_GivesNoDateWhileNoneIsOffered()
    {
        await SignInAsync("jan");
        // With no delivery days, the select renders empty.
        Store.Customers[0].DeliveryDays.Clear();
        await CartService.AddAsync(new ShopCartView { Id = Guid.NewGuid(), ItemId = 104, ItemName = "Verse basilicum", Pieces = 1, Quantity = 1, Unit = "stuk" });

        // A line with no first delivery and no day to offer: nothing can be ordered yet.
        var cart = Render<Pages.Cart>();
        cart.WaitForElement(".cart-box select");
        Assert.Empty(cart.FindAll(".cart-box option[value]"));
        Assert.True(cart.Find("button[type=submit]").HasAttribute("disabled"));
    }

    [Fact]
    public async Task AccountSwitch_ChoosesTheFirstCustomerOrKeepsTheImpersonated()
    {
        await SignInAsync("beheerder");
        var admin = Render<AccountSwitch>();
        // One button per customer the admin can switch to.
        admin.WaitForAssertion(() => Assert.Equal(3, admin.FindAll(".account-switch button").Count));
        Assert.Equal("Restaurant De Gouden Lepel", admin.Find(".dropdown-toggle").TextContent);
        // The first customer is chosen without navigating.
        Assert.Equal(1, SharedDataService.ImpersonatedCustomer?.Id);
        Assert.Empty(Navigation.History);

        var switched = 0;
        Services.GetRequiredService<SharedDataService>().SwitchedCustomer += (_, _) => switched++;
        // Set before rendering, so the component keeps this customer and raises no switch event.
        SharedDataService.ImpersonatedCustomer = SharedDataService.Customers[2];
        var again = Render<AccountSwitch>();
        again.WaitForAssertion(() => Assert.Equal("Lunchroom Het Hoekje", again.Find(".dropdown-toggle").TextContent));
        Assert.Equal(0, switched);
    }

    [Fact]
    public async Task FavoritesList_AnAdminDeletesAWholeList()
    {
        await SignInAsync("beheerder");
        var shared = Services.GetRequiredService<SharedDataService>();
        await shared.GetFavoritesAsync();
        var list = RenderList(1);
        list.WaitForAssertion(() => Assert.Contains("Bestellijst verwijderen", list.Markup));

        await list.InvokeAsync(() => list.FindAll("a").Single(a => a.TextContent.Contains("Bestellijst verwijderen")).ClickAsync(new()));
        Assert.DoesNotContain(Store.Lists, l => l.Id == 1);
        Assert.Null(shared.Favorites);
        // After deleting, the page navigates to the root.
        Assert.EndsWith("/", Navigation.History.First().Uri);
    }
}
