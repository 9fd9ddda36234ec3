// Stand-in for the maker's package Weegbaas.Food.Shared: item options, delivery days, payment
// states and the order input and output models.
using Weegbaas.Shared.Enums;
using Weegbaas.Shared.Models;

namespace Weegbaas.Food.Shared.Models
{
    public class ItemOptionGroup
    {
        public int Id { get; set; }
        public string Description { get; set; } = string.Empty;
        public int MinOptions { get; set; }
        public int MaxOptions { get; set; }
        public int Position { get; set; }
        public List<ItemOption> Options { get; set; } = new();
    }

    public class ItemOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Position { get; set; }
    }

    public class DeliveryDay
    {
        public DayOfWeek? Day { get; set; }
        public DateTime? Date { get; set; }
        public bool IsBlocked { get; set; }
        /// <summary>Lead time before midnight of the delivery day.</summary>
        public TimeSpan Deadline { get; set; }
    }

    public enum PaymentTransactionStatus
    {
        Failed,
        Open,
        Paid,
        Canceled,
        Expired
    }

    /// <summary>The default means the item has no price.</summary>
    public enum PriceSource
    {
        None,
        PriceList,
        Agreement
    }
}

namespace Weegbaas.Food.Shared.API.Input
{
    public class AddressModel : ModelBase
    {
        private AddressType type;
        private string? address1;
        private string? address2;
        private string? zipCode;
        private string? city;

        public AddressType Type { get => type; set => Set(ref type, value); }
        public string? Address1 { get => address1; set => Set(ref address1, value); }
        public string? Address2 { get => address2; set => Set(ref address2, value); }
        public string? ZipCode { get => zipCode; set => Set(ref zipCode, value); }
        public string? City { get => city; set => Set(ref city, value); }
    }

    public class CompleteOrderModel
    {
        public string? Comments { get; set; }
        public int? DeliveryMethodId { get; set; }
        public IEnumerable<CartLineModel> Lines { get; set; } = Array.Empty<CartLineModel>();
        public string? Name { get; set; }
        public bool SendConfirmation { get; set; }
    }

    public class CartLineModel
    {
        public Guid Id { get; set; }
        public int ItemId { get; set; }
        public DateTime DeliveryDate { get; set; }
        public int Pieces { get; set; }
        public decimal Quantity { get; set; }
        public int[]? SelectedOptions { get; set; }
        public string Unit { get; set; } = string.Empty;
        public decimal? UnitWeight { get; set; }
    }
}

namespace Weegbaas.Food.Shared.API.Output
{
    public class CartConfirmationResult
    {
        public bool Succeeded { get; set; }
    }
}
