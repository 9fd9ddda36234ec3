/*
 * Starts the browser client: it mounts App on #app and HeadOutlet after head, registers the
 * injected services and authorization, then runs the host.
 */
using DorbeVel.Client;
using DorbeVel.Client.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Weegbaas.Food.Shop.Client;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// In WebAssembly a scope lasts as long as the app, so all components share these instances, and
// relative request paths resolve against the site's base address.
builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddScoped<WeegbaasShopClient>();
builder.Services.AddScoped<SharedDataService>();
builder.Services.AddScoped<CartService>();
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddScoped<AuthenticationStateProvider, WeegbaasAuthenticationStateProvider>();

await builder.Build().RunAsync();
