using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Services;

/// <summary>
/// Holds the data the pages share: the customer acted for, the user info, the categories and the
/// favourites lists. Per-customer data is dropped when another customer is impersonated.
/// </summary>
public class SharedDataService
{
    private readonly WeegbaasShopClient _weegbaas;
    private IEnumerable<ShopCategory>? _categories;
    private ShopUserInfo? _userInfo;

    public SharedDataService(WeegbaasShopClient weegbaas)
    {
        _weegbaas = weegbaas ?? throw new ArgumentNullException(nameof(weegbaas));
    }

    public event EventHandler? SwitchedCustomer;

    /// <summary>
    /// The customers the user may act for, filled once by AccountSwitch and shared.
    /// </summary>
    public static List<ShopCustomer> Customers { get; } = new();

    /// <summary>
    /// Cache of the lists of the current customer; set to null to reload it.
    /// </summary>
    public IEnumerable<ShopFavorites>? Favorites { get; set; }

    public static ShopCustomer? ImpersonatedCustomer { get; set; }

    public async Task<IEnumerable<ShopCategory>> GetCategoriesAsync()
    {
        return _categories ??= (await _weegbaas.GetCategoriesAsync().ConfigureAwait(true)).ToList();
    }

    public async Task<IEnumerable<ShopFavorites>> GetFavoritesAsync()
    {
        return Favorites ??= (await _weegbaas.GetMenusAsync().ConfigureAwait(true)).ToList();
    }

    public Task<IEnumerable<ShopItem>> GetItemsInCategoryAsync(int categoryId)
    {
        return _weegbaas.GetItemsInCategoryAsync(categoryId);
    }

    /// <summary>
    /// The category tree: the root categories, each holding its children.
    /// </summary>
    public async Task<IEnumerable<ShopMenuItem>> GetMenuItemsAsync()
    {
        var categories = await GetCategoriesAsync().ConfigureAwait(true);
        return categories.Where(c => c.ParentItemGroupId is null).Select(c => new ShopMenuItem(c, categories)).ToList();
    }

    public async Task<ShopUserInfo> GetUserInfoAsync()
    {
        return _userInfo ??= await _weegbaas.GetUserInfoAsync().ConfigureAwait(true);
    }

    public void Impersonate(ShopCustomer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        ImpersonatedCustomer = customer;
        _weegbaas.Impersonate(customer.Id);
        _userInfo = null;
        Favorites = null;
        SwitchedCustomer?.Invoke(this, EventArgs.Empty);
    }
}
