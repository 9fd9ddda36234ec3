/*
 * Extends the shop cart with a first delivery date and a view-side list of chosen options, and
 * keeps the cart's SelectedOptions id array in step with that list whenever the list is assigned.
 */
using System.Linq;
using System;
using System.Collections.Generic;

using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Models;

public class ShopCartView : ShopCart
{
    private IEnumerable<ShopSelectedOption>? selectedOptionsView;

    public DateTime? FirstDelivery { get; set; }

    public IEnumerable<ShopSelectedOption>? SelectedOptionsView {
        get => selectedOptionsView;
        set {
            // This compares references, so assigning the same collection instance again skips the
            // rebuild. A null value gives an empty id array rather than null.
            if (value != selectedOptionsView) {
                selectedOptionsView = value;

                if (value == null)
                    SelectedOptions = Array.Empty<int>();
                else
                    SelectedOptions = value.Select(a => a.Id).ToArray();
            }
        }
    }
}
