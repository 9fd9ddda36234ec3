/*
 * Renders the signed-in user's order history by building the render tree in code. An account menu
 * sits beside the order list, and each order shows its date, number and lines. Each line gives the
 * item number, name, quantity with unit, and a price formatted for the Dutch culture. On
 * initialization, LoadAsync fetches page one with ten orders per page from the injected shop
 * client and appends the results to OrderList. State drives what is visible: a spinner while
 * loading, and the empty-history message only after loading finishes with no orders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Pages.Account;

[Authorize]
[Route("/account/bestellingen")]
public class Orders : ComponentBase
{
    private const int PageSize = 10;
    /// <summary>
    /// Orders from each fetched page are appended and never cleared, so a later call adds the next
    /// page below the earlier ones.
    /// </summary>
    private readonly List<ShopOrder> OrderList = new();
    /// <summary>
    /// This holds the last page fetched. It starts at 0, so the first pre-increment requests page
    /// 1.
    /// </summary>
    private int Page { get; set; }
    private ViewState State { get; set; }
    [Inject]
    private WeegbaasShopClient? WeegbaasShopClient { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The Dutch culture sets month names and number format. For example, 1234.5 with N2
        // renders as 1.234,50.
        CultureInfo culture = CultureInfo.CreateSpecificCulture("nl-NL");
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)((RenderTreeBuilder titleBuilder) =>
        {
            titleBuilder.AddContent(2, "Bestellingen | Voorbeeldwinkel");
        }));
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
        builder.AddMarkupContent(12, "<h4>Bestellingen</h4>");
        // Checking State keeps the empty message from appearing while the first request is still
        // running.
        if (State == ViewState.Default && !OrderList.Any())
        {
            builder.AddMarkupContent(13, "<p>Je hebt nog geen bestellingen geplaatst.</p>");
        }

        foreach (ShopOrder order in OrderList)
        {
            // Sequence numbers inside the loops repeat for every order and line. Blazor's diffing
            // uses them to identify the code position, so they must stay constant rather than
            // count items.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "mb-4");
            builder.OpenElement(16, "h6");
            builder.AddContent(17, order.Date.ToString("dd MMMM yyyy", culture));
            builder.AddContent(18, " | Bestelnummer ");
            builder.AddContent(19, order.OrderNumber);
            builder.CloseElement();

            foreach (ShopOrderLine line in order.Lines)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "row");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "col-1");
                builder.AddContent(24, line.ItemNumber);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\r\n                        ");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "col");
                builder.AddContent(28, line.Name);
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n                        ");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "col-3");
                builder.AddContent(32, line.QuantityOrdered);
                builder.AddContent(33, " ");
                builder.AddContent(34, line.UnitOrdered);
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                        ");
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "col-3");
                builder.AddMarkupContent(38, "\r\n                            &euro; ");
                builder.AddContent(39, line.LinePrice.ToString("N2", culture));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Any state other than Default shows the spinner below the orders already listed.
        if (State != ViewState.Default)
        {
            builder.OpenComponent<Spinner>(40);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task LoadAsync()
    {
        State = ViewState.Busy;

        try
        {
            // Page is raised before the request, so it advances even if the call throws. Capturing
            // the context keeps the list update on the renderer's context.
            ShopResult<ShopOrder> result = await WeegbaasShopClient!.GetOrdersAsync(++Page, PageSize).ConfigureAwait(continueOnCapturedContext: true);
            OrderList.AddRange(result.Value);
        }
        finally
        {
            // Resetting in finally hides the spinner even on failure, while the exception still
            // propagates to OnInitializedAsync.
            State = ViewState.Default;
        }
    }

    /// <summary>
    /// State turns Busy before the first await, so the render Blazor does while this task is
    /// pending shows the spinner. A second render follows once the orders arrive.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await LoadAsync().ConfigureAwait(continueOnCapturedContext: true);
}
