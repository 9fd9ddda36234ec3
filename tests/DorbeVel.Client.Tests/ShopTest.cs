using System.Reflection;
using Bunit;
using DorbeVel.Client.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DorbeVel.Client.Pages;
using ShopServer;
using Weegbaas.Food.Shop.Client;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeVel.Client.Tests;

/// <summary>
/// Renders the app's components with the services registered as Program.cs registers them, the
/// client talking to the shop server stand-in started in-process. Only the browser's own
/// functions are set up through bunit's JS interop; localStorage keeps what is written to it.
/// </summary>
public abstract class ShopTest : BunitContext
{
    protected ShopTest()
    {
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);

        // SharedDataService and the authentication state provider keep static state.
        SharedDataService.Customers.Clear();
        SharedDataService.ImpersonatedCustomer = null;
        ResetAuthentication();

        Http = Server.CreateDefaultClient(new Uri("http://localhost"), new CookieContainerHandler(), new FetchHandler());
        Services.AddSingleton(Http);
        Services.AddScoped<WeegbaasShopClient>();
        Services.AddScoped<SharedDataService>();
        Services.AddScoped<CartService>();
        // bunit's placeholders give way to the real authorization.
        Services.RemoveAll<IAuthorizationService>();
        Services.RemoveAll<AuthenticationStateProvider>();
        Services.AddAuthorizationCore();
        Services.AddCascadingAuthenticationState();
        Services.AddScoped<AuthenticationStateProvider, WeegbaasAuthenticationStateProvider>();
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["PaymentRedirect"] = "http://localhost/winkelwagen/bevestigd" })
            .Build());

        var getItem = JSInterop.Setup<string?>("localStorage.getItem", _ => true);
        getItem.SetResult(null);
        JSInterop.SetupVoid("localStorage.setItem", invocation =>
        {
            getItem.SetResult((string?)invocation.Arguments[1]);
            return true;
        }).SetVoidResult();
        Confirm = JSInterop.Setup<bool>("confirm", _ => true);
        Confirm.SetResult(true);
        Alert = JSInterop.SetupVoid("alert", _ => true);
        Alert.SetVoidResult();
        OpenModal = JSInterop.SetupVoid("openModal", _ => true);
        OpenModal.SetVoidResult();
        JSInterop.SetupVoid("closeModal").SetVoidResult();
        Reload = JSInterop.SetupVoid("location.reload");
        Reload.SetVoidResult();
    }

    protected JSRuntimeInvocationHandler Alert { get; }

    protected JSRuntimeInvocationHandler<bool> Confirm { get; }

    protected HttpClient Http { get; }

    protected JSRuntimeInvocationHandler OpenModal { get; }

    protected JSRuntimeInvocationHandler Reload { get; }

    protected WebApplicationFactory<ShopStore> Server { get; } = new();

    protected ShopStore Store => Server.Services.GetRequiredService<ShopStore>();

    protected CartService CartService => Services.GetRequiredService<CartService>();

    protected WeegbaasShopClient Client => Services.GetRequiredService<WeegbaasShopClient>();

    protected Bunit.TestDoubles.BunitNavigationManager Navigation => Services.GetRequiredService<Bunit.TestDoubles.BunitNavigationManager>();

    /// <summary>Follows the sign-in stand-in's link for the user.</summary>
    protected async Task SignInAsync(string user)
    {
        using var response = await Http.GetAsync("/account/login?user=" + user);
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        ResetAuthentication();
    }

    /// <summary>The provider caches the user for two minutes in static state.</summary>
    protected static void ResetAuthentication() =>
        typeof(WeegbaasAuthenticationStateProvider)
            .GetProperty("LastCheck", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, DateTimeOffset.FromUnixTimeSeconds(0));

    /// <summary>
    /// What a page load does in the browser: the user is read again and handed to the components
    /// already rendered.
    /// </summary>
    protected void ReloadAuthentication()
    {
        ResetAuthentication();
        var provider = Services.GetRequiredService<AuthenticationStateProvider>();
        typeof(AuthenticationStateProvider)
            .GetMethod("NotifyAuthenticationStateChanged", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(provider, new object[] { provider.GetAuthenticationStateAsync() });
    }

    /// <summary>
    /// Collects the errors that escape to the renderer's context, as an async void handler's do;
    /// the browser ends the app on one.
    /// </summary>
    protected List<object> CatchEscapedErrors()
    {
        var escaped = new List<object>();
        typeof(Microsoft.AspNetCore.Components.Dispatcher).GetEvent("UnhandledException", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetAddMethod(true)!.Invoke(Renderer.Dispatcher, new object[] { new UnhandledExceptionEventHandler((_, e) => escaped.Add(e.ExceptionObject)) });
        return escaped;
    }

    protected IRenderedComponent<CatalogItem> RenderItem(int itemId, string itemName) => Render<CatalogItem>(p => p
        .Add(c => c.CategoryId, 11).Add(c => c.CategoryName, "groente").Add(c => c.ItemId, itemId).Add(c => c.ItemName, itemName));

    protected IRenderedComponent<FavoritesList> RenderList(int listId) =>
        Render<FavoritesList>(p => p.Add(l => l.ListId, listId).Add(l => l.ListName, "lijst"));

    protected static AngleSharp.Dom.IElement? Row(IRenderedComponent<FavoritesList> list, string name) =>
        list.FindAll(".catalog .row.mb-2").SingleOrDefault(r => r.Children[0].TextContent == name);

    /// <summary>
    /// A browser's fetch never answers on the same turn: the page renders, and runs its
    /// after-render work, before an answer is read. The in-process server can answer at once, so
    /// each answer is handed back on a later turn of the caller's renderer.
    /// </summary>
    private sealed class FetchHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var caller = SynchronizationContext.Current;
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (caller is not null)
            {
                var later = new TaskCompletionSource();
                caller.Post(_ => later.SetResult(), null);
                await later.Task.ConfigureAwait(false);
            }

            return response;
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Http.Dispose();
            Server.Dispose();
        }
    }
}
