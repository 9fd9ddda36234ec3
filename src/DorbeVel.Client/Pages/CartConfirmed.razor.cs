/*
 * Renders the order-confirmed page for a signed-in user and, once an order id above zero arrives
 * in the query string, asks the shop client for that order's payment status. While the check runs
 * the page shows a spinner; afterward it shows paid, in progress or failed, and on failure offers
 * a button that creates a new payment and navigates to the redirect URL the client returns. One
 * State value guards both flows: the status check only starts from Default with no payment loaded,
 * and the retry button is disabled whenever State is not Default.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Pages;

[Authorize]
[Route("/winkelwagen/bevestigd")]
public class CartConfirmed : ComponentBase
{
    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationState { get; set; } = null!;

    [Inject]
    private IConfiguration Configuration { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Inject]
    private ILogger<CartConfirmed> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Parameter]
    [SupplyParameterFromQuery]
    public int OrderId { get; set; }

    private ShopPayment? Payment { get; set; }

    private ViewState State { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; } = null!;

    protected override async Task OnParametersSetAsync()
    {
        // An absent query value leaves OrderId at 0, so it skips the status check just like any id
        // below 1.
        if (OrderId < 1)
        {
            return;
        }

        // Parameter updates rerun this method, and this guard stops a second fetch while one is
        // Loading or after a payment is loaded. After a failed check Payment stays null and State
        // returns to Default, so the next parameter update tries again.
        if (Payment == null && State == ViewState.Default)
        {
            // Set before the first await so the render that happens during the await shows the
            // spinner.
            State = ViewState.Loading;
            try
            {
                var authState = await AuthenticationState.ConfigureAwait(true);

                // A missing identity counts as not authenticated; the finally block still resets
                // State, so only the thank-you text remains.
                if (!(authState.User.Identity?.IsAuthenticated ?? false))
                {
                    Logger.LogWarning(
                        "Cannot check payment status for order {OrderId} because user is not authenticated.",
                        OrderId);
                    return;
                }

                Payment = await WeegbaasShopClient.CheckPaymentStatusAsync(OrderId).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "An error occurred checking payment status.");
            }
            finally
            {
                // Runs after success, an error and the unauthenticated early return alike, so the
                // spinner never stays on screen.
                State = ViewState.Default;
            }
        }
    }

    /// <summary>
    /// Retry handler for a failed payment: replaces Payment with a newly created one for the same
    /// order and sends the browser to its payment page.
    /// </summary>
    private async Task PayAsync()
    {
        if (Payment == null)
        {
            return;
        }

        // Busy disables the retry button through the disabled attribute, so repeated clicks cannot
        // start several payments during the request.
        State = ViewState.Busy;

        try
        {
            // If this setting is missing, constructing the Uri from null throws and the catch
            // below shows the alert.
            var redirectUrl = Configuration.GetValue<string>("PaymentRedirect");

            Payment =
                await WeegbaasShopClient.CreatePaymentAsync(OrderId, new Uri(redirectUrl!)).ConfigureAwait(true);

            // A created payment without a redirect URL cannot be completed, so the user gets a
            // generic alert instead.
            if (!string.IsNullOrEmpty(Payment.PaymentRedirect))
            {
                NavigationManager.NavigateTo(Payment.PaymentRedirect);
            }
            else
            {
                Logger.LogWarning("No redirect URL was returned for the payment for order {OrderId}.", OrderId);
                await JSRuntime.InvokeVoidAsync("alert", "Er is een onverwachte fout opgetreden.")
                    .ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(
                exception,
                "Failed to create a new payment for sales order {OrderId}.",
                OrderId);
            await JSRuntime.InvokeVoidAsync("alert", "Er is helaas iets fout gegaan.")
                .ConfigureAwait(true);
        }
        finally
        {
            // Re-enables the retry button when the browser has not navigated away.
            State = ViewState.Default;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can match frames between renders;
    /// they must stay constant and unique when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Bestelling geplaatst | Voorbeeldwinkel")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col");
        builder.AddMarkupContent(8, "<h4>Bedankt</h4>\r\n        ");
        builder.AddMarkupContent(
            9,
            "<p>\r\n            Je bestelling is geplaatst.\r\n            Per e-mail ontvang je een bevestiging.\r\n        </p>");

        // Loading wins over any loaded payment; when not loading and no payment exists, no status
        // line is shown.
        if (State == ViewState.Loading)
        {
            builder.OpenComponent<Spinner>(10);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\r\n            ");
            builder.AddMarkupContent(
                12,
                "<span>Bezig met het controleren van de status van je iDEAL betaling</span>");
        }
        else if (Payment != null)
        {
            // Every status other than Paid or Open is shown as failed and gets the retry button.
            if (Payment.Status == PaymentTransactionStatus.Paid)
            {
                builder.AddMarkupContent(
                    13,
                    "<div class=\"d-flex align-items-center\"><span class=\"text-success material-icons-outlined me-1\">done</span>\r\n                    <span>Je betaling is ontvangen.</span></div>");
            }
            else if (Payment.Status == PaymentTransactionStatus.Open)
            {
                builder.AddMarkupContent(
                    14,
                    "<div class=\"d-flex align-items-center\"><span class=\"material-icons-outlined me-1\">hourglass_empty</span>\r\n                    <span>Je betaling wordt verwerkt.</span></div>");
            }
            else
            {
                builder.AddMarkupContent(
                    15,
                    "<div class=\"d-flex align-items-center\"><span class=\"text-error material-icons-outlined me-1\">error</span>\r\n                    <span>Je betaling is mislukt.</span></div>");

                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "class", "btn btn-secondary mt-4");
                // True while Loading or Busy, so a payment request cannot be started twice.
                builder.AddAttribute(18, "disabled", State != ViewState.Default);
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PayAsync));
                builder.AddMarkupContent(20, "\r\n                    Betaling opnieuw starten\r\n                ");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
