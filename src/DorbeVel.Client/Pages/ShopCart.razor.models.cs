/*
 * Holds the cart form's values: date and delivery method are set through the base class Set
 * helper, while comments, email and name are plain properties, email checked as an address and
 * name limited to 250 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DorbeVel.Client.Models;
using Weegbaas.Shared.Models;

namespace DorbeVel.Client.Pages;

internal class ShopCartModel : ModelBase
{
    private DateTime? date;
    private int? deliveryMethodId;
    public string? Comments { get; set; }

    public DateTime? Date 
    {
        get { return date; }
        set { Set(ref date, ref value!); }
    }

    public int? DeliveryMethodId
    {
        get { return deliveryMethodId; }
        set { Set(ref deliveryMethodId, ref value); }
    }

    [EmailAddress] 
    public string? Email { get; set; }

    public List<ShopCartView> Items { get; } = new();

    public DateTime? FirstDelivery
    {
        get
        {
            // Taken from the first item only; an empty cart gives null.
            return Items.FirstOrDefault()?.FirstDelivery;
        }
    }

    [StringLength(250)]
    public string? Name { get; set; }
}
