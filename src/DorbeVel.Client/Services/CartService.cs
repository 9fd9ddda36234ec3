/*
 * Every change reads the whole stored list, edits it in memory and writes it back whole, and each
 * write raises CartChanged with the line count just written. AddAsync, RemoveAsync and ClearAsync
 * all end in WriteAsync, while GetCartAsync only reads.
 */
using System.Text.Json;
using DorbeVel.Client.Models;
using Microsoft.JSInterop;

namespace DorbeVel.Client.Services;

public class CartChangedEventArgs : EventArgs
{
    public CartChangedEventArgs(int items)
    {
        Items = items;
    }

    /// <summary>
    /// The number of lines in the cart.
    /// </summary>
    public int Items { get; }
}

/// <summary>
/// Keeps the cart in the browser's localStorage as JSON, so it survives a reload, option names
/// included.
/// </summary>
public class CartService
{
    private const string StorageKey = "cart";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; ReadAsync and WriteAsync
    /// share them so the stored JSON reads back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IJSRuntime _jsRuntime;

    public CartService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime ?? throw new ArgumentNullException(nameof(jsRuntime));
    }

    public event EventHandler<CartChangedEventArgs>? CartChanged;

    /// <summary>
    /// Adds the line, or replaces the line with the same id.
    /// </summary>
    public async Task AddAsync(ShopCartView line)
    {
        ArgumentNullException.ThrowIfNull(line);

        var cart = await ReadAsync().ConfigureAwait(true);
        // Lines match on Id only, so adding an Id that is already present replaces that line where
        // it stands and the count stays the same.
        var index = cart.FindIndex(c => c.Id == line.Id);
        if ( index >= 0 )
        {
            cart[index] = line;
        }
        else
        {
            cart.Add(line);
        }

        await WriteAsync(cart).ConfigureAwait(true);
    }

    public async Task ClearAsync()
    {
        await WriteAsync(new List<ShopCartView>()).ConfigureAwait(true);
    }

    public async Task<IEnumerable<ShopCartView>> GetCartAsync()
    {
        return await ReadAsync().ConfigureAwait(true);
    }

    public async Task RemoveAsync(Guid id)
    {
        var cart = await ReadAsync().ConfigureAwait(true);
        // An unknown id removes nothing, yet the list is still written and CartChanged still
        // fires.
        cart.RemoveAll(c => c.Id == id);
        await WriteAsync(cart).ConfigureAwait(true);
    }

    private async Task<List<ShopCartView>> ReadAsync()
    {
        var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", StorageKey).ConfigureAwait(true);
        // getItem gives null for a key never set; null, an empty string or JSON that parses to
        // null all read as an empty cart.
        return string.IsNullOrEmpty(json)
            ? new List<ShopCartView>()
            : JsonSerializer.Deserialize<List<ShopCartView>>(json, JsonOptions) ?? new List<ShopCartView>();
    }

    private async Task WriteAsync(List<ShopCartView> cart)
    {
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageKey, JsonSerializer.Serialize(cart, JsonOptions)).ConfigureAwait(true);
        CartChanged?.Invoke(this, new CartChangedEventArgs(cart.Count));
    }
}
