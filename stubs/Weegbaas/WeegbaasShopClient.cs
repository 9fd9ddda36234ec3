// Stand-in for the maker's package Weegbaas.Food.Shop.Client: a typed client over the injected
// HttpClient that talks JSON to the shop's API (here the stand-in server in stubs/ShopServer).
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.API.Output;
using Weegbaas.Food.Shared.Models;

namespace Weegbaas.Food.Shop.Client;

public class WeegbaasShopClient
{
    /// <summary>Names the customer the user acts for; the shop falls back to the user's first.</summary>
    public const string CustomerHeader = "X-Customer-Id";

    private readonly HttpClient httpClient;
    private int? customerId;

    public WeegbaasShopClient(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>Every later request acts for this customer.</summary>
    public void Impersonate(int customerId) => this.customerId = customerId;

    public Task<ShopUserInfo> GetUserInfoAsync() => GetAsync<ShopUserInfo>("api/userinfo");

    public Task<IEnumerable<ShopCustomer>> GetCustomersAsync() => GetAsync<IEnumerable<ShopCustomer>>("api/customers");

    /// <summary>Throws when the shop does not know the code.</summary>
    public Task AssociateAsync(string code) => SendAsync(HttpMethod.Post, "api/associate/" + Uri.EscapeDataString(code));

    public Task SaveCustomerAsync(ShopCustomer customer) => SendAsync(HttpMethod.Put, "api/customer", customer);

    /// <summary>Null when the shop knows no address for the postcode.</summary>
    public async Task<ShopLocation?> GetAddressForZipCodeAsync(string zipCode, string number, string country)
    {
        using var response = await RequestAsync(HttpMethod.Get,
            $"api/zipcode?zipCode={Uri.EscapeDataString(zipCode)}&number={Uri.EscapeDataString(number)}&country={Uri.EscapeDataString(country)}").ConfigureAwait(false);
        return response.StatusCode == HttpStatusCode.NoContent ? null : await response.Content.ReadFromJsonAsync<ShopLocation>().ConfigureAwait(false);
    }

    public Task<IEnumerable<ShopCategory>> GetCategoriesAsync() => GetAsync<IEnumerable<ShopCategory>>("api/categories");

    public Task<IEnumerable<ShopItem>> GetItemsInCategoryAsync(int categoryId) => GetAsync<IEnumerable<ShopItem>>($"api/categories/{categoryId}/items");

    public Task<IEnumerable<ShopItem>> GetItemsAsync(int[] itemIds) =>
        GetAsync<IEnumerable<ShopItem>>("api/items?" + string.Join("&", itemIds.Select(id => "ids=" + id.ToString(CultureInfo.InvariantCulture))));

    public Task<IEnumerable<ShopItem>> SearchItemsAsync(string query) => GetAsync<IEnumerable<ShopItem>>("api/items/search?query=" + Uri.EscapeDataString(query));

    public Task<IEnumerable<ShopItem>> GetInventoryAsync() => GetAsync<IEnumerable<ShopItem>>("api/inventory");

    public Task<IEnumerable<ShopFavorites>> GetMenusAsync() => GetAsync<IEnumerable<ShopFavorites>>("api/menus");

    public Task<ShopFavorites> SaveMenuAsync(ShopFavoritesModel model) => GetAsync<ShopFavorites>("api/menus", HttpMethod.Post, model);

    public Task RemoveMenuAsync(int menuId) => SendAsync(HttpMethod.Delete, $"api/menus/{menuId}");

    public Task<IEnumerable<ShopItem>> GetItemsInMenuAsync(int menuId) => GetAsync<IEnumerable<ShopItem>>($"api/menus/{menuId}/items");

    public Task SaveItemOnMenuAsync(int menuId, ShopFavoritesBindingModel model) => SendAsync(HttpMethod.Post, $"api/menus/{menuId}/items", model);

    public Task RemoveItemFromMenuAsync(int menuId, int bindingId) => SendAsync(HttpMethod.Delete, $"api/menus/{menuId}/items/{bindingId}");

    /// <summary>One result per order the shop made of the lines, by order number.</summary>
    public Task<Dictionary<string, CartConfirmationResult>> PlaceCompleteOrderAsync(CompleteOrderModel model, bool isSunday) =>
        GetAsync<Dictionary<string, CartConfirmationResult>>("api/orders?isSunday=" + (isSunday ? "true" : "false"), HttpMethod.Post, model);

    public Task<ShopPayment> CheckPaymentStatusAsync(int orderId) => GetAsync<ShopPayment>($"api/payments/{orderId}");

    public Task<ShopPayment> CreatePaymentAsync(int orderId, Uri redirectUrl) =>
        GetAsync<ShopPayment>($"api/payments/{orderId}?redirect=" + Uri.EscapeDataString(redirectUrl.ToString()), HttpMethod.Post);

    public Task<ShopResult<ShopOrder>> GetOrdersAsync(int page, int pageSize) => GetAsync<ShopResult<ShopOrder>>($"api/orders?page={page}&pageSize={pageSize}");

    public Task<ShopResult<ShopInvoice>> GetInvoicesAsync(int page, int pageSize) => GetAsync<ShopResult<ShopInvoice>>($"api/invoices?page={page}&pageSize={pageSize}");

    public Task SendContactAsync(ShopContact contact) => SendAsync(HttpMethod.Post, "api/contact", contact);

    private async Task<T> GetAsync<T>(string uri, HttpMethod? method = null, object? body = null)
    {
        using var response = await RequestAsync(method ?? HttpMethod.Get, uri, body).ConfigureAwait(false);
        return (await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false))!;
    }

    private async Task SendAsync(HttpMethod method, string uri, object? body = null)
    {
        using var response = await RequestAsync(method, uri, body).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string uri, object? body = null)
    {
        using var request = new HttpRequestMessage(method, uri);
        if (customerId.HasValue)
        {
            request.Headers.Add(CustomerHeader, customerId.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException($"{method} {uri} answered {(int)response.StatusCode}.", null, response.StatusCode);
        }

        return response;
    }
}
