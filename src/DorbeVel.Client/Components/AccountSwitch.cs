/*
 * Renders a dropdown of shop customers that lets an authenticated user choose which customer to
 * act as. Initialization fills a shared customer list once from the shop client, copies it locally
 * and picks the starting customer from an existing impersonation, else a "customer-id" claim, else
 * the first customer. Picking an entry sets CustomerId, whose setter runs HandleAccountSwitch to
 * impersonate through SharedDataService and possibly navigate to "/bestellen".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorbeVel.Client.Services;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Components;

[Authorize]
public sealed class AccountSwitch : ComponentBase
{
    private int customerId;

    protected override async Task OnInitializedAsync()
    {
        // The semaphore is static, so initializations of all instances run one at a time and two
        // of them cannot both see an empty shared list and add the fetched customers twice.
        await Semaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: true);
        try
        {
            AuthenticationState authState = await AuthenticationState.ConfigureAwait(continueOnCapturedContext: true);
            if (!(authState.User.Identity?.IsAuthenticated ?? false))
            {
                throw new InvalidOperationException("Component AccountSwitch should only be available for authenticated users.");
            }

            // Only the first successful initialization fetches; later instances reuse the shared
            // list.
            if (SharedDataService.Customers.Count == 0)
            {
                SharedDataService.Customers.AddRange(
                    await this.WeegbaasShopClient.GetCustomersAsync().ConfigureAwait(continueOnCapturedContext: true));
            }

            this.Customers.AddRange(SharedDataService.Customers);

            if (SharedDataService.ImpersonatedCustomer is not null)
            {
                // Assigns the field, not the property, so restoring an existing impersonation
                // neither impersonates again nor navigates.
                this.customerId = SharedDataService.ImpersonatedCustomer.Id;
            }
            else
            {
                Claim? customerClaim = authState.User.FindFirst("customer-id");
                if (customerClaim is not null && int.TryParse(customerClaim.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int customerId))
                {
                    // Goes through the setter, so HandleAccountSwitch impersonates this customer;
                    // ShouldRedirect is still false, so no navigation happens. Because the field
                    // starts at 0, a claim of 0 does not trigger the setter's work.
                    this.CustomerId = customerId;
                }
                else
                {
                    // Fallback to first customer
                    this.CustomerId = this.Customers[0].Id;
                }
            }
        }
        catch (Exception exception)
        {
            // Every failure, such as an unauthenticated user or an empty list making Customers[0]
            // throw, is logged and swallowed; with no customers nothing is rendered.
            this.Logger.LogError(exception, "Failed to initialize AccountSwitch component.");
        }
        finally
        {
            // Set in finally so that only selections made after initialization can navigate.
            this.ShouldRedirect = true;
            Semaphore.Release();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Customers.Any())
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dropdown");
            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "class", "d-block header-nav dropdown-toggle");
            builder.AddAttribute(4, "href", "#");
            builder.AddAttribute(5, "role", "button");
            builder.AddAttribute(6, "data-bs-toggle", "dropdown");
            builder.AddAttribute(7, "aria-expanded", "false");
            // SelectedCustomer is null when the id matches no customer, for example 0 after a
            // failed claim lookup, so the fallback label is shown.
            builder.AddContent(8, SelectedCustomer?.Name ?? "Klant");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n        ");
            builder.OpenElement(10, "ul");
            builder.AddAttribute(11, "class", "dropdown-menu account-switch");
            foreach (ShopCustomer customer in Customers)
            {
                builder.OpenElement(12, "li");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "dropdown-item");
                // Each foreach iteration has its own customer variable, so every button selects
                // its own customer; clicking the current one does nothing because the setter
                // ignores equal values.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    CustomerId = customer.Id;
                }));
                builder.AddAttribute(16, "type", "button");
                builder.AddContent(17, customer.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void HandleAccountSwitch()
    {
        // The id may match no loaded customer, in which case nothing is impersonated.
        ShopCustomer? customer = Customers.Find((ShopCustomer c) => c.Id == CustomerId);
        if (customer is null)
        {
            Logger.LogWarning("Customer with ID {CustomerId} not found.", CustomerId);
            return;
        }

        this.SharedDataService.Impersonate(customer);
        this.Logger.LogInformation("Impersonated customer {CustomerName} with ID {CustomerId}.", customer.Name, customer.Id);
        // For example, a current URI ending in "/Bestellen" matches case-insensitively and causes
        // no navigation.
        if (ShouldRedirect && !NavigationManager.Uri.EndsWith("/bestellen", StringComparison.OrdinalIgnoreCase))
        {
            NavigationManager.NavigateTo(uri: "/bestellen");
        }
    }

    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationState { get; set; } = null!;

    private int CustomerId
    {
        get
        {
            return customerId;
        }
        set
        {
            // Only a changed id triggers the switch, so repeated assignments of the same id are
            // ignored.
            if (value != customerId)
            {
                customerId = value;
                this.HandleAccountSwitch();
            }
        }
    }

    private List<ShopCustomer> Customers { get; } = new List<ShopCustomer>();

    [Inject]
    private ILogger<AccountSwitch> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    private ShopCustomer? SelectedCustomer => Customers.Find((ShopCustomer x) => x.Id == customerId);

    [Inject]
    private SharedDataService SharedDataService { get; set; } = null!;

    private static SemaphoreSlim Semaphore { get; } = new SemaphoreSlim(1);

    private bool ShouldRedirect { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; } = null!;
}
