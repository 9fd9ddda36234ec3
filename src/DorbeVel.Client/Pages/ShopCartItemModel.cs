/*
 * Holds a shopper's choices for one cart item: piece count, unit, an optional weight per unit, and
 * one view per option group that tracks the selected option ids. The constructor copies each given
 * option group into a ShopOptionGroupView. Toggle changes a group's selection, and the item's
 * IsValid combines its own checks with every group's IsValid.
 */
using System.Linq;
using Weegbaas.Food.Shared.Models;
using System.Collections.Generic;
using System;

namespace DorbeVel.Client.Pages
{
    internal class ShopCartItemModel
    {
        public List<ShopOptionGroupView> OptionGroups { get; } = new List<ShopOptionGroupView>();

        public ShopCartItemModel(string unit, IEnumerable<ItemOptionGroup> optionGroups)
        {
            // An empty unit is rejected with the same exception as a null one.
            if (string.IsNullOrEmpty(unit))
            {
                throw new ArgumentNullException(nameof(unit));
            }
            Unit = unit;
            if (optionGroups != null && optionGroups.Any())
            {
                OptionGroups.AddRange(optionGroups.Select(g => new ShopOptionGroupView
                {
                    Description = g.Description,
                    Id = g.Id,
                    MaxOptions = g.MaxOptions,
                    MinOptions = g.MinOptions,
                    Options = g.Options,
                    Position = g.Position
                }));
            }
        }

        public bool IsValid
        {
            get
            {
                // Requires a positive piece count and, only for the kg unit (any case), a unit
                // weight. For example, Pieces 2 with Unit "KG" and no UnitWeight is invalid.
                return Pieces.HasValue && Pieces > 0
                        && (!IsWeight || UnitWeight.HasValue)
                        && (OptionGroups.Any() ? OptionGroups.All(g => g.IsValid) : true);
            }
        }

        public bool IsWeight
        {
            get
            {
                return "kg".Equals(Unit, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        public int? Pieces { get; set; }

        public string Unit { get; set; }

        public decimal? UnitWeight { get; set; }
    }

    internal class ShopOptionGroupView : ItemOptionGroup
    {
        public HashSet<int> Selected { get; } = new HashSet<int>();

        public bool IsValid
        {
            get
            {
                // With MinOptions 1 and MaxOptions 2, selecting zero or three options is invalid.
                return Selected.Count >= this.MinOptions
                    &&  !(Selected.Count > this.MaxOptions);
            }
        }

        public void Toggle(int optionId)
        {
            // Calling this twice with the same id leaves the option unselected.
            if (this.Selected.Contains(optionId))
            {
                this.Selected.Remove(optionId);
            }
            else
            {
                this.Selected.Add(optionId);
            }
        }
    }
}
