using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using DorbeVel.Client.Pages;
using DorbeVel.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Tests;

/// <summary>One test per job of the app, driven as a user would.</summary>
public class JobTests : ShopTest
{
    [Fact]
    public async Task Job01_SignInAndOut()
    {
        var app = Render<App>();
        app.WaitForAssertion(() => Assert.EndsWith("/login?redirect=/", Navigation.History.First().Uri));

        // The stand-in's sign-in page links each user; following jan's signs in and goes back.
        var page = await Http.GetStringAsync(Navigation.History.First().Uri);
        var link = System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"]*user=jan[^\"]*)\"").Groups[1].Value;
        using (var response = await Http.GetAsync(System.Net.WebUtility.HtmlDecode(link)))
        {
            Assert.Equal("/", response.Headers.Location?.OriginalString);
            ReloadAuthentication();
            Navigation.NavigateTo(response.Headers.Location!.OriginalString);
        }

        app.WaitForAssertion(() => Assert.Contains("Mijn account", app.Find("header").TextContent));
        Assert.Equal("0", app.Find("header .cart div").TextContent);

        (await Http.GetAsync("/account/logout")).Dispose();
        ReloadAuthentication();
        app.WaitForAssertion(() => Assert.EndsWith("/login?redirect=/", Navigation.History.First().Uri));
        Assert.Equal(3, Navigation.History.Count);
    }

    [Fact]
    public async Task Job02_BrowseTheCatalogue()
    {
        await SignInAsync("jan");
        var catalog = Render<Catalog>();
        catalog.WaitForAssertion(() => Assert.Equal(
            new[] { "Groente & Fruit", "Vlees & Vis", "Zuivel", "Broodjes" },
            catalog.FindAll(".category-list .name").Select(n => n.TextContent)));
        Assert.Contains("Weekbestelling", catalog.Find(".d-lg-none.row").TextContent);
        // The menu lists every category once, under its parent.
        Assert.Single(catalog.FindAll("aside a[href='/bestellen/22/vis']"));

        catalog.Render(p => p.Add(c => c.CategoryId, 2).Add(c => c.CategoryName, "vlees-vis"));
        catalog.WaitForAssertion(() => Assert.Equal(
            new[] { "Vlees", "Vis" }, catalog.FindAll(".category-list .name").Select(n => n.TextContent)));

        catalog.Render(p => p.Add(c => c.CategoryId, 22).Add(c => c.CategoryName, "vis"));
        catalog.WaitForAssertion(() => Assert.Contains("Zalmfilet", catalog.Find(".items").TextContent));
        Assert.Equal("dagprijs", catalog.Find(".items .price").TextContent);
        // The menu is opened at the current category only.
        var groups = catalog.FindAll("aside .category-filter > div.ps-3");
        Assert.Contains("d-none", groups[0].ClassName);
        Assert.DoesNotContain("d-none", groups[1].ClassName);

        catalog.Render(p => p.Add(c => c.CategoryId, 21).Add(c => c.CategoryName, "vlees"));
        catalog.WaitForAssertion(() => Assert.Contains("€ 9,95", catalog.Find(".items .price").TextContent));
    }
}
