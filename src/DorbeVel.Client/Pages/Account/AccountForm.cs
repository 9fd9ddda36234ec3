/*
 * Holds the account details entered on the account form, with data-annotation attributes giving
 * the validation rules: required fields, maximum lengths, and email and phone format checks.
 * Number and ZipCode are the only properties written through the base class's Set helper. The rest
 * are plain auto-properties.
 */
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Shared.Models;
using System.ComponentModel.DataAnnotations;

namespace DorbeVel.Client.Pages.Account;

internal class AccountForm : ModelBase
{
    private string number;
    private string zipCode;

    /// <summary>
    /// Both addresses are created with the form and are get-only, so they are never null and can be
    /// edited but not replaced.
    /// </summary>
    public AddressModel BillingAddress { get; } = new();

    [EmailAddress]
    [Required]
    public string Email { get; set; }

    [Required]
    [StringLength(250)]
    public string Name { get; set; }

    public bool Newsletter { get; set; }

    [Required]
    [StringLength(10)]
    public string Number
    {
        get => number;
        set => Set(ref number, value);
    }

    [Phone]
    [Required]
    [StringLength(20)]
    public string Phone { get; set; }

    public AddressModel ShippingAddress { get; } = new();

    [StringLength(50)]
    public string VatNumber { get; set; }

    [Required]
    [StringLength(7)]
    public string ZipCode
    {
        get => zipCode;
        set => Set(ref zipCode, value);
    }
}
