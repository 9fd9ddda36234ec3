// Stand-in for the maker's package Weegbaas.Food.Shop.Client: the models the shop's API returns and
// takes.
using System.ComponentModel.DataAnnotations;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Shared.Enums;

namespace Weegbaas.Food.Shop.Client;

public class ShopUserInfo
{
    public string? Id { get; set; }
    public ShopCustomer? Customer { get; set; }
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public List<ShopCustomer> Customers { get; set; } = new();
    public IEnumerable<string>? Roles { get; set; }
    public IEnumerable<DeliveryDay>? DeliveryDays { get; set; }
}

public class ShopCustomer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? VatNumber { get; set; }
    public bool Newsletter { get; set; }
    public IEnumerable<AddressModel>? Addresses { get; set; }
}

public class ShopLocation
{
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
}

public class ShopFile
{
    public string FilePath { get; set; } = string.Empty;
}

public class ShopCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Path { get; set; }
    public int? ParentItemGroupId { get; set; }
    public IEnumerable<ShopFile>? Files { get; set; }
}

public class ShopItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ItemNumber { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int ItemGroupId { get; set; }
    public string? ItemGroupName { get; set; }
    public string? ItemGroupPath { get; set; }
    public List<ShopItemUnit> Units { get; set; } = new();
    public IEnumerable<ShopFile> Files { get; set; } = new List<ShopFile>();
    /// <summary>Portion weight in kg.</summary>
    public decimal? UnitWeight { get; set; }
    /// <summary>Lead time before midnight of the delivery day.</summary>
    public TimeSpan? Deadline { get; set; }
    public decimal Vat { get; set; }
    public IEnumerable<ItemOptionGroup> OptionGroups { get; set; } = new List<ItemOptionGroup>();
    public List<KeyValuePair<string, string>> Attributes { get; set; } = new();
    public Allergens ItemAllergens { get; set; }
    /// <summary>The line of a favourites list that this item stands on.</summary>
    public int? BindingId { get; set; }
}

public class ShopItemUnit
{
    public string Unit { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public PriceSource PriceSource { get; set; }
    public bool IsDefault { get; set; }
    public bool IsPreferred { get; set; }
    /// <summary>Weight in kg.</summary>
    public decimal? Weight { get; set; }
    public bool FixedUnitWeight { get; set; }
}

public class ShopCart
{
    public Guid Id { get; set; }
    public int ItemId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string ItemNumber { get; set; } = string.Empty;
    public int Pieces { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>Portion weight in kg.</summary>
    public decimal? UnitWeight { get; set; }
    public decimal Vat { get; set; }
    public PriceSource PriceSource { get; set; }
    public DateTime DeliveryDate { get; set; }
    public DateTime? Deadline { get; set; }
    public int[] SelectedOptions { get; set; } = Array.Empty<int>();
}

public class ShopFavorites
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class ShopFavoritesModel
{
    [Required]
    public string Name { get; set; } = string.Empty;
    public int[] Items { get; set; } = Array.Empty<int>();
}

public enum ItemAction
{
    Add,
    AddToList,
    Edit
}

public class ShopFavoritesBindingModel
{
    public ItemAction Action { get; set; }
    /// <summary>The list line; null for a new one.</summary>
    public int? Id { get; set; }
    public int ItemId { get; set; }
    public string? Unit { get; set; }
    /// <summary>Portion weight in kg.</summary>
    public decimal? UnitWeight { get; set; }
}

public class ShopResult<T>
{
    public IEnumerable<T> Value { get; set; } = Array.Empty<T>();
}

public class ShopOrder
{
    public DateTime Date { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public IEnumerable<ShopOrderLine> Lines { get; set; } = new List<ShopOrderLine>();
}

public class ShopOrderLine
{
    public string ItemNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal QuantityOrdered { get; set; }
    public string UnitOrdered { get; set; } = string.Empty;
    public decimal LinePrice { get; set; }
}

public class ShopInvoice
{
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public IEnumerable<ShopInvoiceLine>? Lines { get; set; }
}

public class ShopInvoiceLine
{
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal LinePrice { get; set; }
}

public class ShopPayment
{
    public PaymentTransactionStatus Status { get; set; }
    public string? PaymentRedirect { get; set; }
}

public class ShopContact
{
    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    [Required]
    public string Message { get; set; } = string.Empty;
}
