/*
 * Builds the display state for one shop item. It picks which unit to show, converts the item's
 * unit weight for editing, and works out the earliest delivery day and, when that day is near, its
 * order deadline. The constructor does all of this once. After that, Pieces and UnitWeight change
 * through the base class Set helper, and Unit swaps SelectedUnit by matching its unit name.
 */
using System;
using System.Linq;
using Weegbaas.Shared.Models;

using Weegbaas.Food.Shop.Client;
using DorbeVel.Client.Services;

namespace DorbeVel.Client.Models;

public class ShopItemView : ModelBase
{
    private const string DefaultWeightUnit = "kg";
    private int? pieces;
    private decimal? unitWeight;

    public Guid? CartId { get; set; }
    public DateTime? FirstDelivery { get; set; }
    public DateTime? FirstDeliveryDeadline { get; set; }
    public string Fragment { get; }
    public string? Image { get; set; }
    public bool IsWeight => DefaultWeightUnit.Equals(SelectedUnit.Unit, StringComparison.OrdinalIgnoreCase);
    public ShopItem Item { get; }
    public ShopItemUnit SelectedUnit { get; set; }
    /// <summary>
    /// A weighed unit with a positive piece count but no unit weight cannot be priced, so it counts
    /// as invalid.
    /// </summary>
    public bool IsInvalid => this.IsWeight && this.Pieces.HasValue && this.Pieces.Value > 0 && !this.UnitWeight.HasValue;

    public int? Pieces {
        get => pieces;
        set => Set(ref pieces, value);
    }


    public string? Unit {
        get => SelectedUnit.Unit;
        // First throws if no unit matches. The match compares names exactly and is case-sensitive,
        // unlike IsWeight.
        set => SelectedUnit = Item.Units.First(u => u.Unit == value);
    }
    public decimal? UnitWeight {
        get => unitWeight;
        set => Set(ref unitWeight, value);
    }

    public ShopItemView(ShopItem item)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));

        // The preferred unit wins, then the default unit, then the first unit. An item with no
        // units makes the final First throw.
        ShopItemUnit? selectedUnit = item.Units.FirstOrDefault(u => u.IsPreferred);
        selectedUnit ??= item.Units.FirstOrDefault(u => u.IsDefault);

        this.Fragment = UrlHelper.CreateSafeLink(item.Name);
        this.Image = item.Files != null && item.Files.Any() ? item.Files.First().FilePath : null;

        this.SelectedUnit = selectedUnit ?? item.Units.First();

        // This writes the unit's weight back into the ShopItem that was passed in, so the caller's
        // object changes.
        if (item.UnitWeight == null && this.SelectedUnit.Weight != null)
            item.UnitWeight = this.SelectedUnit.Weight;

        // Zero or negative weights become null. For example, 0.25 becomes 250, and 0.1234 becomes
        // 123.4 and rounds to 123.
        this.UnitWeight = item.UnitWeight == null || item.UnitWeight <= 0
            ? null
            : Math.Round(item.UnitWeight.Value * 1000);

        if (item.Deadline is not null) {
            DateTime firstDelivery;

            // Group 28 and any weekday other than Sunday start the search tomorrow. Other groups
            // ordering on a Sunday get tomorrow directly, with no deadline set.
            if (item.ItemGroupId == 28 || DateTime.Today.DayOfWeek != DayOfWeek.Sunday)
                firstDelivery = DateTime.Today.AddDays(1);
            else {
                this.FirstDelivery = DateTime.Today.AddDays(1);
                return;
            }

            // Deadline is a TimeSpan, and the cutoff is the delivery day minus that span. Take a
            // Deadline of 14 hours at Monday 11:00: Tuesday 00:00 minus 14 hours is Monday 10:00,
            // which has passed, so the loop moves on to Wednesday with a Tuesday 10:00 cutoff.
            while (firstDelivery.Subtract(item.Deadline.Value) < DateTime.Now || firstDelivery.DayOfWeek == DayOfWeek.Sunday)
                firstDelivery = firstDelivery.AddDays(1);

            this.FirstDelivery = firstDelivery;
            this.FirstDeliveryDeadline = firstDelivery.Subtract(item.Deadline.Value);
            // The cutoff is shown only when it falls within the next six hours.
            if (this.FirstDeliveryDeadline > DateTime.Now.AddHours(6))
                this.FirstDeliveryDeadline = null;
        }
    }
}
