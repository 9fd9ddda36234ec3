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

/// <summary>
/// Only signed-in users can open this page; the route is the Dutch account orders path.
/// </summary>
[Authorize]
[Route("/account/bestellingen")]
public class Orders : ComponentBase
{
    /// <summary>
    /// Number of orders requested per call to GetOrdersAsync.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// Orders from every loaded page are appended here, so the list grows and is never replaced.
    /// </summary>
    private readonly List<ShopOrder> OrderList = new();
    private int Page { get; set; }
    private ViewState State { get; set; }
    [Inject]
    private WeegbaasShopClient? WeegbaasShopClient { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Dutch culture is used for both dates and prices, e.g. a price of 1234.5 with "N2"
        // renders as "1.234,50".
        CultureInfo _dateCulture = CultureInfo.CreateSpecificCulture("nl-NL");
        // Sequence numbers are fixed literals per source position and repeat inside the loops; the
        // renderer's diffing relies on that.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.AddContent(2, "Bestellingen | Voorbeeldwinkel");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "row");
        __builder.OpenElement(6, "aside");
        __builder.AddAttribute(7, "class", "d-none d-md-block col-md-3");
        __builder.OpenComponent<AccountMenu>(8);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n\r\n    ");
        __builder.OpenElement(10, "section");
        __builder.AddAttribute(11, "class", "col-12 col-md-9");
        __builder.AddMarkupContent(12, "<h4>Bestellingen</h4>");
        // The empty-list text is shown only when no load is running, so it does not appear during
        // the first request.
        if (State == ViewState.Default && !System.Linq.Enumerable.Any(OrderList))
        {
            __builder.AddMarkupContent(13, "<p>Je hebt nog geen bestellingen geplaatst.</p>");
        }

        foreach (ShopOrder _order in OrderList)
        {
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "mb-4");
            __builder.OpenElement(16, "h6");
            __builder.AddContent(17, _order.Date.ToString("dd MMMM yyyy", _dateCulture));
            __builder.AddContent(18, " | Bestelnummer ");
            __builder.AddContent(19, _order.OrderNumber);
            __builder.CloseElement();
            var _Line = _order.Lines;

            foreach (ShopOrderLine _line in _Line)
            {
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "row");
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "col-1");
                __builder.AddContent(24, _line.ItemNumber);
                __builder.CloseElement();
                __builder.AddMarkupContent(25, "\r\n                        ");
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "col");
                __builder.AddContent(28, _line.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(29, "\r\n                        ");
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "col-3");
                __builder.AddContent(32, _line.QuantityOrdered);
                __builder.AddContent(33, " ");
                __builder.AddContent(34, _line.UnitOrdered);
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\r\n                        ");
                __builder.OpenElement(36, "div");
                __builder.AddAttribute(37, "class", "col-3");
                __builder.AddMarkupContent(38, "\r\n                            &euro; ");
                __builder.AddContent(39, _line.LinePrice.ToString("N2", _dateCulture));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // The spinner shows whenever a load is running and sits below any orders already listed.
        if (State != ViewState.Default)
        {
            __builder.OpenComponent<Spinner>(40);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private async Task LoadAsync()
    {
        State = ViewState.Busy;

        try
        {
            // Page is incremented before the request, so the first call asks for page 1 and each
            // later call asks for the next page.
            ShopResult<ShopOrder> _result = await WeegbaasShopClient!.GetOrdersAsync(++Page, PageSize).ConfigureAwait(continueOnCapturedContext: true);
            OrderList.AddRange(_result.Value);
        }
        finally
        {
            // Reset in finally so the spinner goes away even when the request throws; the
            // exception still propagates.
            State = ViewState.Default;
        }
    }

    /// <summary>
    /// State becomes Busy before the first await, so the first render already shows the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await LoadAsync().ConfigureAwait(continueOnCapturedContext: true);
}
