/*
 * Renders the account navigation for signed-in users: a heading, then a nav element holding three
 * NavLink components for account details, orders and invoices, plus a plain logout anchor.
 * BuildRenderTree writes the tree by hand with fixed sequence numbers, and LinkContent builds each
 * link's icon-and-label body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using System.Linq;

namespace DorbeVel.Client.Components
{
    [Authorize()]
    public class AccountMenu : ComponentBase
    {
        private const string LinkClass = "d-flex align-items-center";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h4>Account</h4>\r\n");
            builder.OpenElement(1, "nav");

            builder.OpenComponent<NavLink>(2);
            // Exact matching keeps the /account link from being marked active on
            // /account/bestellingen and /account/facturen, which the other links' default prefix
            // matching would otherwise do.
            builder.AddAttribute(3, "Match", NavLinkMatch.All);
            builder.AddAttribute(4, "class", LinkClass);
            builder.AddAttribute(5, "href", "/account");
            // The fragment uses sequences 7 and 8, so the next frame continues at 9.
            builder.AddAttribute(6, "ChildContent", LinkContent(7, "person", "Accountgegevens"));
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\r\n    ");

            builder.OpenComponent<NavLink>(10);
            builder.AddAttribute(11, "class", LinkClass);
            builder.AddAttribute(12, "href", "/account/bestellingen");
            builder.AddAttribute(13, "ChildContent", LinkContent(14, "shopping_bag", "Bestellingen"));
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\r\n    ");

            builder.OpenComponent<NavLink>(17);
            builder.AddAttribute(18, "class", LinkClass);
            builder.AddAttribute(19, "href", "/account/facturen");
            builder.AddAttribute(20, "ChildContent", LinkContent(21, "receipt", "Facturen"));
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n    ");

            // Plain markup rather than a NavLink, so this link never receives the active class.
            builder.AddMarkupContent(24, "<a class=\"d-flex align-items-center\" href=\"/account/logout\"><span class=\"material-icons-outlined\">lock</span>\r\n        <span>Uitloggen</span></a>");
            builder.CloseElement();
        }

        /// <summary>
        /// Writes two markup frames at sequence and sequence + 1, e.g. 14 and 15 for the orders
        /// link.
        /// </summary>
        private static RenderFragment LinkContent(int sequence, string icon, string label)
        {
            return content =>
            {
                content.AddMarkupContent(sequence, "<span class=\"material-icons-outlined\">" + icon + "</span>\r\n        ");
                content.AddMarkupContent(sequence + 1, "<span>" + label + "</span>");
            };
        }
    }
}
