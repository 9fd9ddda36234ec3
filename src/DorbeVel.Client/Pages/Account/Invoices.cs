/*
 * Renders the signed-in user's invoices page, with a title, the account menu and each invoice with
 * its lines, fetched from the shop client ten at a time. OnInitializedAsync awaits LoadAsync,
 * which asks for the next page and appends the results to _invoiceList. State is Busy while a
 * request is outstanding, and the render tree uses it to show a spinner or the empty-list message.
 */
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Weegbaas.Food.Shop.Client;
using System.Globalization;

namespace DorbeVel.Client.Pages.Account;

[Authorize]
[Route("/account/facturen")]
public class Invoices : ComponentBase
{
    private const int PageSize = 10;
    /// <summary>
    /// Results from each load are appended here rather than replacing earlier ones.
    /// </summary>
    private readonly List<ShopInvoice> _invoiceList = new();

    /// <summary>
    /// Starts at 0 and holds the number of the last page requested.
    /// </summary>
    private int Page { get; set; }
    private ViewState State { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; }

    private async Task LoadAsync()
    {
        // Set before the await, so a render during the request shows the spinner instead of the
        // "no invoices" message.
        State = ViewState.Busy;

        try
        {
            // The prefix increment makes the first request ask for page 1 (Page goes from 0 to 1).
            // It also advances Page even if the call then throws.
            var result = await WeegbaasShopClient.GetInvoicesAsync(++Page, PageSize)
                .ConfigureAwait(true);

            _invoiceList.AddRange(result.Value);
        }
        finally
        {
            // The finally block puts State back to Default even when the request throws, so the
            // spinner does not stay on screen. The exception still propagates.
            State = ViewState.Default;
        }
    }

    protected override async Task OnInitializedAsync() =>
        await LoadAsync()
        .ConfigureAwait(true);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Dutch formatting gives Dutch month names and a comma decimal separator.
        var culture = CultureInfo.CreateSpecificCulture("nl-NL");

        // Sequence numbers are fixed per source position. Inside the loops they repeat on every
        // iteration, which is what the renderer's diffing expects.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, "Facturen | Voorbeeldwinkel")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row");

        builder.OpenElement(6, "aside");
        builder.AddAttribute(7, "class", "d-none d-md-block col-md-3");
        builder.OpenComponent<AccountMenu>(8);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n    ");

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "col-12 col-md-9");
        builder.AddMarkupContent(12, "<h4>Facturen</h4>");

        // Only after loading has finished, so an empty list during the first request does not show
        // the message.
        if (State == ViewState.Default && !_invoiceList.Any())
        {
            builder.AddMarkupContent(13, "<p>Er zijn geen facturen gevonden.</p>");
        }

        foreach (var invoice in _invoiceList)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "mb-4");

            builder.OpenElement(16, "h6");
            builder.AddContent(17, invoice.InvoiceDate.ToString("dd MMMM yyyy", culture));
            builder.AddContent(18, " | Factuurnummer ");
            builder.AddContent(19, invoice.InvoiceNumber);
            builder.CloseElement();

            // An invoice without lines still shows its date and number heading.
            if (invoice.Lines != null)
            {
                foreach (var line in invoice.Lines)
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "row");

                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "col-6");
                    builder.AddContent(24, line.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(25, "\r\n                            ");

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "col-3");
                    builder.AddContent(28, line.Quantity);
                    builder.AddContent(29, " ");
                    builder.AddContent(30, line.Unit);
                    builder.CloseElement();
                    builder.AddMarkupContent(31, "\r\n                            ");

                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "col-3");
                    builder.AddMarkupContent(34, "\r\n                                &euro; ");
                    // N2 with nl-NL formats 1234.5 as "1.234,50".
                    builder.AddContent(35, line.LinePrice.ToString("N2", culture));
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // The spinner is rendered below any invoices already in the list.
        if (State != ViewState.Default)
        {
            builder.OpenComponent<Spinner>(36);
            builder.CloseComponent();
        }

        // Closes the section, then the outer row div.
        builder.CloseElement();
        builder.CloseElement();
    }
}
