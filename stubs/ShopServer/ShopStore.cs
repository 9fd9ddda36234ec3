// Stand-in for the shop's back end: the in-memory shop, loaded from seed.json and changed by the
// client's calls while the server runs.
using System.Text.Json;
using System.Text.Json.Serialization;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.API.Output;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Food.Shop.Client;

namespace ShopServer;

public class ShopUser
{
    public string Name { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = new();
    public List<int> CustomerIds { get; set; } = new();
    public bool IsAdmin => Roles.Contains("Admin");
}

public class CustomerRecord : ShopCustomer
{
    public List<DeliveryDay> DeliveryDays { get; set; } = new();
}

public class FavoritesRecord : ShopFavorites
{
    public int CustomerId { get; set; }
    public List<ShopFavoritesBindingModel> Lines { get; set; } = new();
}

public class OrderRecord : ShopOrder
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string? Comments { get; set; }
    public DateTime DeliveryDate { get; set; }
    /// <summary>Null while no payment was started.</summary>
    public PaymentTransactionStatus? PaymentStatus { get; set; }
}

public class InvoiceRecord : ShopInvoice
{
    public int CustomerId { get; set; }
}

public class Postcode
{
    public string ZipCode { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
}

public class ShopStore
{
    private static readonly JsonSerializerOptions SeedOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public List<ShopUser> Users { get; set; } = new();
    public List<CustomerRecord> Customers { get; set; } = new();
    /// <summary>Association code to the customer it links.</summary>
    public Dictionary<string, int> Associations { get; set; } = new();
    public List<Postcode> Postcodes { get; set; } = new();
    public List<ShopCategory> Categories { get; set; } = new();
    public List<ShopItem> Items { get; set; } = new();
    public List<FavoritesRecord> Lists { get; set; } = new();
    public List<OrderRecord> Orders { get; set; } = new();
    public List<InvoiceRecord> Invoices { get; set; } = new();

    public static ShopStore Load(string path)
    {
        var store = JsonSerializer.Deserialize<ShopStore>(File.ReadAllText(path), SeedOptions)!;
        foreach (var category in store.Categories)
        {
            category.Path = store.CategoryPath(category);
        }

        foreach (var item in store.Items)
        {
            var category = store.Categories.First(c => c.Id == item.ItemGroupId);
            item.ItemGroupName = category.Name;
            item.ItemGroupPath = category.Path;
        }

        return store;
    }

    private string CategoryPath(ShopCategory category)
    {
        var parent = Categories.FirstOrDefault(c => c.Id == category.ParentItemGroupId);
        return parent is null ? category.Name : CategoryPath(parent) + " / " + category.Name;
    }

    /// <summary>
    /// The customer named by the client when the user may act for it (an Admin for any), else the
    /// user's first customer, else for an Admin the shop's first.
    /// </summary>
    public CustomerRecord? ActingCustomer(ShopUser user, string? customerId)
    {
        var named = int.TryParse(customerId, out var id) ? Customers.FirstOrDefault(c => c.Id == id) : null;
        if (named is not null && (user.IsAdmin || user.CustomerIds.Contains(named.Id)))
        {
            return named;
        }

        return OwnCustomers(user).FirstOrDefault() ?? (user.IsAdmin ? Customers.FirstOrDefault() : null);
    }

    public List<CustomerRecord> OwnCustomers(ShopUser user) => Customers.Where(c => user.CustomerIds.Contains(c.Id)).ToList();

    public ShopUserInfo UserInfo(ShopUser user, CustomerRecord? customer) => new()
    {
        Id = user.Name,
        Customer = customer,
        CustomerId = customer?.Id,
        CustomerName = customer?.Name ?? string.Empty,
        Customers = OwnCustomers(user).Cast<ShopCustomer>().ToList(),
        Roles = user.Roles,
        DeliveryDays = customer?.DeliveryDays
    };

    public bool Associate(ShopUser user, string code)
    {
        if (!Associations.TryGetValue(code, out var customerId))
        {
            return false;
        }

        if (!user.CustomerIds.Contains(customerId))
        {
            user.CustomerIds.Add(customerId);
        }

        return true;
    }

    public void SaveCustomer(CustomerRecord customer, ShopCustomer changes)
    {
        customer.Name = changes.Name;
        customer.Email = changes.Email;
        customer.Phone = changes.Phone;
        customer.VatNumber = changes.VatNumber;
        customer.Newsletter = changes.Newsletter;
        customer.Addresses = changes.Addresses?.ToList();
    }

    public ShopLocation? FindAddress(string zipCode, string number)
    {
        static string Normalize(string zip) => zip.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        var postcode = Postcodes.FirstOrDefault(p => Normalize(p.ZipCode) == Normalize(zipCode));
        return postcode is null ? null : new ShopLocation { Address = $"{postcode.Street} {number.Trim()}", City = postcode.City, ZipCode = postcode.ZipCode };
    }

    public IEnumerable<ShopItem> Search(string query) => Items.Where(i =>
        i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || i.ItemNumber.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (i.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));

    public IEnumerable<FavoritesRecord> ListsOf(CustomerRecord customer) =>
        Lists.Where(l => l.CustomerId == customer.Id).OrderBy(l => l.Name, StringComparer.Ordinal);

    public FavoritesRecord AddList(CustomerRecord customer, ShopFavoritesModel model)
    {
        var list = new FavoritesRecord { Id = Lists.Select(l => l.Id).DefaultIfEmpty().Max() + 1, CustomerId = customer.Id, Name = model.Name.Trim() };
        Lists.Add(list);
        foreach (var itemId in model.Items)
        {
            SaveLine(list, new ShopFavoritesBindingModel { Action = ItemAction.Add, ItemId = itemId });
        }

        return list;
    }

    /// <summary>
    /// The list's items, each carrying its line: the line's portion weight (kg) and unit, which
    /// the client takes as the preferred unit.
    /// </summary>
    public IEnumerable<ShopItem> ItemsOn(FavoritesRecord list) => list.Lines
        .Select(line => (line, item: Items.FirstOrDefault(i => i.Id == line.ItemId)))
        .Where(x => x.item is not null)
        .Select(x =>
        {
            var item = JsonSerializer.Deserialize<ShopItem>(JsonSerializer.Serialize(x.item))!;
            item.BindingId = x.line.Id;
            item.UnitWeight = x.line.UnitWeight ?? item.UnitWeight;
            if (item.Units.Any(u => u.Unit == x.line.Unit))
            {
                item.Units.ForEach(u => u.IsPreferred = u.Unit == x.line.Unit);
            }

            return item;
        })
        .ToList();

    /// <summary>Edit changes the line named by Id; any other action adds a line.</summary>
    public bool SaveLine(FavoritesRecord list, ShopFavoritesBindingModel model)
    {
        if (Items.All(i => i.Id != model.ItemId))
        {
            return false;
        }

        if (model.Action == ItemAction.Edit)
        {
            var line = list.Lines.FirstOrDefault(l => l.Id == model.Id);
            if (line is null)
            {
                return false;
            }

            line.Unit = model.Unit;
            line.UnitWeight = model.UnitWeight;
            return true;
        }

        var nextId = Lists.SelectMany(l => l.Lines).Select(l => l.Id ?? 0).DefaultIfEmpty().Max() + 1;
        list.Lines.Add(new ShopFavoritesBindingModel { Action = model.Action, Id = nextId, ItemId = model.ItemId, Unit = model.Unit, UnitWeight = model.UnitWeight });
        return true;
    }

    /// <summary>
    /// Makes one order of the lines; an order with no lines or an unknown item is refused.
    /// </summary>
    public Dictionary<string, CartConfirmationResult> PlaceOrder(CustomerRecord customer, CompleteOrderModel model)
    {
        var lines = model.Lines.Select(l => (line: l, item: Items.FirstOrDefault(i => i.Id == l.ItemId))).ToList();
        if (lines.Count == 0 || lines.Any(l => l.item is null))
        {
            return new Dictionary<string, CartConfirmationResult> { ["-"] = new() { Succeeded = false } };
        }

        var id = Orders.Select(o => o.Id).DefaultIfEmpty().Max() + 1;
        var order = new OrderRecord
        {
            Id = id,
            CustomerId = customer.Id,
            OrderNumber = $"VO{id:D6}",
            Date = DateTime.Today,
            DeliveryDate = lines[0].line.DeliveryDate,
            Comments = model.Comments,
            Lines = lines.Select(l => new ShopOrderLine
            {
                ItemNumber = l.item!.ItemNumber,
                Name = l.item.Name,
                QuantityOrdered = l.line.Quantity,
                UnitOrdered = l.line.Unit,
                LinePrice = Math.Round(l.line.Quantity * (l.item.Units.FirstOrDefault(u => u.Unit == l.line.Unit)?.Price ?? 0m), 2)
            }).ToList()
        };
        Orders.Add(order);
        return new Dictionary<string, CartConfirmationResult> { [order.OrderNumber] = new() { Succeeded = true } };
    }

    /// <summary>Newest first; pages count from 1.</summary>
    public static ShopResult<T> Page<T>(IEnumerable<T> records, int page, int pageSize) =>
        new() { Value = records.Skip(Math.Max(page - 1, 0) * pageSize).Take(pageSize).ToList() };
}
