// Stand-in for the shop's back end: serves the built DorbeVel.Client and answers every
// WeegbaasShopClient call from the in-memory ShopStore, with stand-ins for sign-in and payment.
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using ShopServer;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Food.Shop.Client;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddSingleton(ShopStore.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));

var app = builder.Build();
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseAuthentication();

var store = app.Services.GetRequiredService<ShopStore>();
var logger = app.Logger;

ShopUser? SignedIn(HttpContext context) => store.Users.FirstOrDefault(u => u.Name == context.User.Identity?.Name);

// Runs the call for the signed-in user and the customer acted for, one call at a time.
IResult Shop(HttpContext context, Func<ShopUser, CustomerRecord?, IResult> call)
{
    var user = SignedIn(context);
    if (user is null)
    {
        return Results.Unauthorized();
    }

    lock (store)
    {
        return call(user, store.ActingCustomer(user, context.Request.Headers[WeegbaasShopClient.CustomerHeader]));
    }
}

IResult ForCustomer(HttpContext context, Func<CustomerRecord, IResult> call) =>
    Shop(context, (_, customer) => customer is null ? Results.StatusCode(403) : call(customer));

IResult OnList(HttpContext context, int listId, Func<FavoritesRecord, IResult> call) =>
    ForCustomer(context, customer => store.ListsOf(customer).FirstOrDefault(l => l.Id == listId) is { } list ? call(list) : Results.NotFound());

// Sign-in stand-in: one link per seeded user; following one signs in with a cookie.
async Task<IResult> SignIn(HttpContext context, string? user, string? redirect)
{
    var target = redirect is not null && redirect.StartsWith('/') && !redirect.StartsWith("//", StringComparison.Ordinal) ? redirect : "/";
    if (store.Users.FirstOrDefault(u => u.Name == user) is not { } shopUser)
    {
        var links = string.Concat(store.Users.Select(u =>
            $"<li><a href=\"/account/login?user={WebUtility.UrlEncode(u.Name)}&redirect={WebUtility.UrlEncode(target)}\">{WebUtility.HtmlEncode(u.Name)}</a></li>"));
        return Results.Content($"<!DOCTYPE html><html lang=\"nl\"><head><meta charset=\"utf-8\"><title>Inloggen</title></head><body><h1>Inloggen (stand-in)</h1><ul>{links}</ul></body></html>", "text/html");
    }

    await context.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, shopUser.Name) }, CookieAuthenticationDefaults.AuthenticationScheme)));
    return Results.Redirect(target);
}

app.MapGet("/account/login", (HttpContext context, string? user, string? redirect) => SignIn(context, user, redirect));
app.MapGet("/login", (HttpContext context, string? user, string? redirect) => SignIn(context, user, redirect));
app.MapGet("/account/logout", async (HttpContext context) =>
{
    await context.SignOutAsync();
    return Results.Redirect("/");
});

var api = app.MapGroup("/api");
api.MapGet("/userinfo", (HttpContext context) => SignedIn(context) is null
    ? Results.Ok(new ShopUserInfo())
    : Shop(context, (user, customer) => Results.Ok(store.UserInfo(user, customer))));
api.MapGet("/customers", (HttpContext context) => Shop(context, (user, _) =>
    Results.Ok(user.IsAdmin ? store.Customers : store.OwnCustomers(user))));
api.MapPost("/associate/{code}", (HttpContext context, string code) => Shop(context, (user, _) =>
    store.Associate(user, code) ? Results.NoContent() : Results.NotFound()));
api.MapPut("/customer", (HttpContext context, ShopCustomer changes) => ForCustomer(context, customer =>
{
    store.SaveCustomer(customer, changes);
    return Results.NoContent();
}));
api.MapGet("/zipcode", (HttpContext context, string zipCode, string number) => Shop(context, (_, _) =>
    store.FindAddress(zipCode, number) is { } location ? Results.Ok(location) : Results.NoContent()));

api.MapGet("/categories", (HttpContext context) => Shop(context, (_, _) => Results.Ok(store.Categories)));
api.MapGet("/categories/{id:int}/items", (HttpContext context, int id) => Shop(context, (_, _) =>
    Results.Ok(store.Items.Where(i => i.ItemGroupId == id).OrderBy(i => i.Name).ToList())));
api.MapGet("/items", (HttpContext context, int[]? ids) => Shop(context, (_, _) =>
    Results.Ok(store.Items.Where(i => ids?.Contains(i.Id) == true).ToList())));
api.MapGet("/items/search", (HttpContext context, string query) => Shop(context, (_, _) => Results.Ok(store.Search(query).ToList())));
api.MapGet("/inventory", (HttpContext context) => Shop(context, (_, _) => Results.Ok(store.Items)));

api.MapGet("/menus", (HttpContext context) => ForCustomer(context, customer =>
    Results.Ok(store.ListsOf(customer).Select(l => new ShopFavorites { Id = l.Id, Name = l.Name }).ToList())));
api.MapPost("/menus", (HttpContext context, ShopFavoritesModel model) => ForCustomer(context, customer =>
{
    if (string.IsNullOrWhiteSpace(model.Name))
    {
        return Results.BadRequest();
    }

    var list = store.AddList(customer, model);
    return Results.Ok(new ShopFavorites { Id = list.Id, Name = list.Name });
}));
api.MapDelete("/menus/{id:int}", (HttpContext context, int id) => OnList(context, id, list =>
{
    store.Lists.Remove(list);
    return Results.NoContent();
}));
api.MapGet("/menus/{id:int}/items", (HttpContext context, int id) => OnList(context, id, list => Results.Ok(store.ItemsOn(list))));
api.MapPost("/menus/{id:int}/items", (HttpContext context, int id, ShopFavoritesBindingModel model) => OnList(context, id, list =>
    store.SaveLine(list, model) ? Results.NoContent() : Results.BadRequest()));
api.MapDelete("/menus/{id:int}/items/{bindingId:int}", (HttpContext context, int id, int bindingId) => OnList(context, id, list =>
    list.Lines.RemoveAll(l => l.Id == bindingId) > 0 ? Results.NoContent() : Results.NotFound()));

api.MapPost("/orders", (HttpContext context, CompleteOrderModel model) => ForCustomer(context, customer =>
    Results.Ok(store.PlaceOrder(customer, model))));
api.MapGet("/orders", (HttpContext context, int page, int pageSize) => ForCustomer(context, customer =>
    Results.Ok(ShopStore.Page<ShopOrder>(store.Orders.Where(o => o.CustomerId == customer.Id).OrderByDescending(o => o.Id), page, pageSize))));
api.MapGet("/invoices", (HttpContext context, int page, int pageSize) => ForCustomer(context, customer =>
    Results.Ok(ShopStore.Page<ShopInvoice>(store.Invoices.Where(i => i.CustomerId == customer.Id).OrderByDescending(i => i.InvoiceDate), page, pageSize))));

// Payment stand-in: a new payment is open and sends the customer straight back; it is never paid.
api.MapGet("/payments/{orderId:int}", (HttpContext context, int orderId) => ForCustomer(context, customer =>
    store.Orders.FirstOrDefault(o => o.Id == orderId && o.CustomerId == customer.Id) is { } order
        ? Results.Ok(new ShopPayment { Status = order.PaymentStatus ?? PaymentTransactionStatus.Failed })
        : Results.NotFound()));
api.MapPost("/payments/{orderId:int}", (HttpContext context, int orderId, string redirect) => ForCustomer(context, customer =>
{
    if (store.Orders.FirstOrDefault(o => o.Id == orderId && o.CustomerId == customer.Id) is not { } order)
    {
        return Results.NotFound();
    }

    order.PaymentStatus = PaymentTransactionStatus.Open;
    return Results.Ok(new ShopPayment
    {
        Status = PaymentTransactionStatus.Open,
        PaymentRedirect = redirect + (redirect.Contains('?') ? "&" : "?") + "orderId=" + orderId
    });
}));

api.MapPost("/contact", (HttpContext context, ShopContact contact) => Shop(context, (user, _) =>
{
    logger.LogInformation("Contact message from {Name} <{Email}> ({Phone}), user {User}: {Message}", contact.Name, contact.Email, contact.Phone, user.Name, contact.Message);
    return Results.NoContent();
}));

app.MapFallbackToFile("index.html");

app.Run();
