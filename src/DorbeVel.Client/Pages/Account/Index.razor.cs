/*
 * Shows the signed-in user's account page: a customer details form and a dialog for linking
 * another customer by code. On start it loads the user's customer record into a form model and
 * attaches change handlers. When the postcode or house number changes, the handlers look up the
 * street and city for the billing address. Each change re-runs validation, and the result enables
 * or disables the save button. Saving sends the form back as one customer record, while linking
 * sends the code and reloads the page. The shared State value disables the buttons while a load or
 * request is in progress.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.Models;
using Weegbaas.Shared.Enums;
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

#pragma warning disable CS0649, IDE0044

namespace DorbeVel.Client.Pages.Account
{
    /// <summary>
    /// Only signed-in users can reach this page, and it is served at /account.
    /// </summary>
    [Authorize]
    [Route("/account")]
    public sealed class Index : ComponentBase, IDisposable
    {
        /// <summary>
        /// Holds the link code typed into the dialog. It is bound on every keystroke and limited to
        /// six characters by the input's maxlength.
        /// </summary>
        private string? Code { get; set; }

        /// <summary>
        /// Left null until OnInitializedAsync assigns it before its first await. The first render
        /// happens at that await, so the EditForm always receives a non-null context.
        /// </summary>
        private EditContext EditContext { get; set; } = default!;

        /// <summary>
        /// Starts as true, so the submit button stays disabled until one of the change handlers has
        /// run validation.
        /// </summary>
        private bool IsInvalid { get; set; } = true;

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        [Inject]
        private ILogger<Index> Logger { get; set; } = default!;

        /// <summary>
        /// The one form model for the component's lifetime; its change events are subscribed in
        /// OnInitializedAsync and unsubscribed in Dispose.
        /// </summary>
        private AccountForm Model { get; } = new AccountForm();

        /// <summary>
        /// Any value other than Default disables the buttons, which prevents a second request while
        /// one is running.
        /// </summary>
        private ViewState State { get; set; }

        [Inject]
        private WeegbaasShopClient WeegbaasShopClient { get; set; } = default!;

        private async Task AddCustomerAsync()
        {
            // Opens the dialog through a script function named openModal, which must exist on the
            // host page.
            await JSRuntime.InvokeVoidAsync("openModal", "addCustomerModal").ConfigureAwait(true);
        }

        private async Task AssociateAsync()
        {
            // A blank or whitespace-only code does nothing, so no request is sent and State is not
            // changed.
            if (string.IsNullOrWhiteSpace(Code))
            {
                return;
            }

            // The first await below lets Blazor render this Busy state, which disables the
            // dialog's input and buttons.
            State = ViewState.Busy;

            try
            {
                // The code is upper-cased before sending, so "ab12cd" is sent as "AB12CD".
                await WeegbaasShopClient.AssociateAsync(Code.ToUpperInvariant()).ConfigureAwait(true);

                // A full page reload on success makes the page fetch the user info again, now
                // including the newly linked customer.
                await JSRuntime.InvokeVoidAsync("location.reload").ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Failed to associate account.");

                await JSRuntime.InvokeVoidAsync("alert", "De code is helaas niet geldig.").ConfigureAwait(true);
            }
            finally
            {
                // Runs on success and failure alike, so the dialog's input and buttons are always
                // re-enabled.
                State = ViewState.Default;
            }
        }

        /// <summary>
        /// The sequence numbers are fixed literals that Blazor uses to diff renders, so they must
        /// stay constant and unique within this method; RenderForm has its own range because it is
        /// a separate fragment.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Accountgegevens | Voorbeeldwinkel")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");

            builder.OpenElement(5, "aside");
            builder.AddAttribute(6, "class", "d-none d-md-block col-md-3");
            builder.OpenComponent<AccountMenu>(7);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(8, "section");
            builder.AddAttribute(9, "class", "col-12 col-md-9");
            builder.OpenComponent<EditForm>(10);
            builder.AddAttribute(11, "EditContext", EditContext);
            // SaveAsync runs only when the EditContext validates, so an invalid form never reaches
            // the server even if the button were enabled.
            builder.AddAttribute(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
            // The fragment ignores the EditContext it is given and renders through RenderForm,
            // which uses the component's own fields.
            builder.AddAttribute(13, "ChildContent", (RenderFragment<EditContext>)(_ => RenderForm));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "id", "addCustomerModal");
            builder.AddAttribute(16, "class", "modal");
            builder.AddAttribute(17, "tabindex", "-1");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "modal-dialog");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "modal-content");
            // The close button relies on Bootstrap's data-bs-dismiss attribute and calls no C#
            // code.
            builder.AddMarkupContent(22, "<div class=\"modal-header\"><h5 class=\"modal-title\">Klant koppelen</h5>\r\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Sluiten\"></button></div>");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "modal-body");
            builder.AddMarkupContent(25, "<label class=\"d-block w-100\" for=\"item\">Code:</label>");
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "class", "w-100");
            // Blazor leaves a false boolean attribute out of the markup, so the input is enabled
            // only in the Default state.
            builder.AddAttribute(28, "disabled", State != ViewState.Default);
            builder.AddAttribute(29, "maxlength", "6");
            builder.AddAttribute(30, "type", "text");
            builder.AddAttribute(31, "value", BindConverter.FormatValue(Code));
            // Binding to oninput rather than onchange updates Code on each keystroke, so clicking
            // save straight after typing uses the latest text.
            builder.AddAttribute(32, "oninput", EventCallback.Factory.CreateBinder(this, value => Code = value, Code));
            // Tells the renderer that this event updates the value attribute, so the typed text is
            // kept when the component re-renders.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "modal-footer");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "disabled", State != ViewState.Default);
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "btn btn-secondary");
            builder.AddAttribute(39, "data-bs-dismiss", "modal");
            builder.AddContent(40, "Annuleren");
            builder.CloseElement();
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "disabled", State != ViewState.Default);
            // Blazor re-renders after the handler's first await and again when it completes, which
            // shows the Busy state and then the reset.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssociateAsync));
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", "btn btn-primary");
            builder.AddContent(46, "Opslaan");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        public void Dispose()
        {
            // Detaches the two handlers attached in OnInitializedAsync, so no events reach this
            // component after it is disposed.
            Model.BillingAddress.PropertyChanged -= HandleBillingAddressChanged;
            Model.PropertyChanged -= HandleModelChanged;
        }

        /// <summary>
        /// Address fields can be set from code, not only from Blazor events, so validation and the
        /// render are triggered here by hand.
        /// </summary>
        private void HandleBillingAddressChanged(object? sender, PropertyChangedEventArgs e)
        {
            IsInvalid = !EditContext.Validate();

            StateHasChanged();
        }

        /// <summary>
        /// The method is async void because it has an event handler's signature. The event returns
        /// at the first await, and the lookup and revalidation finish later.
        /// </summary>
        private async void HandleModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property names are compared ignoring case, and only a postcode or house number
            // change starts the address lookup; other fields just revalidate below.
            if (nameof(AccountForm.Number).Equals(e.PropertyName, StringComparison.OrdinalIgnoreCase) || nameof(AccountForm.ZipCode).Equals(e.PropertyName, StringComparison.OrdinalIgnoreCase))
            {
                // A new postcode that differs from the billing postcode clears the old street,
                // city and number. For example, changing from 1234AB to 5678CD clears all three,
                // and the lookup below is then skipped until a number is entered again.
                if (nameof(AccountForm.ZipCode).Equals(e.PropertyName, StringComparison.OrdinalIgnoreCase) && Model.ZipCode != Model.BillingAddress.ZipCode)
                {
                    Model.BillingAddress.Address1 = string.Empty;
                    Model.BillingAddress.City = string.Empty;
                    Model.BillingAddress.ZipCode = string.Empty;
                    Model.Number = string.Empty;
                }

                // Both parts are needed for a lookup; with either one blank, the address keeps its
                // current or cleared values.
                if (!string.IsNullOrWhiteSpace(Model.ZipCode) && !string.IsNullOrWhiteSpace(Model.Number))
                {
                    try
                    {
                        // The country is always sent as NL.
                        var location = await WeegbaasShopClient.GetAddressForZipCodeAsync(Model.ZipCode, Model.Number, "NL").ConfigureAwait(true);

                        if (location is not null)
                        {
                            Model.BillingAddress.Address1 = location.Address;
                            Model.BillingAddress.City = location.City;
                            Model.BillingAddress.ZipCode = location.ZipCode;
                        }
                        else
                        {
                            // No match clears the address, so no street or city is left over from
                            // an earlier postcode.
                            Model.BillingAddress.Address1 = string.Empty;
                            Model.BillingAddress.City = string.Empty;
                            Model.BillingAddress.ZipCode = string.Empty;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed lookup is only logged; the address fields keep whatever they
                        // held before the call.
                        Logger.LogWarning(exception, "Failed to find address for ZIP code {ZipCode} and {Number}.", Model.ZipCode, Model.Number);
                    }
                }
            }

            // Runs for every model change, so IsInvalid follows the form even when no lookup was
            // made.
            IsInvalid = !EditContext.Validate();

            StateHasChanged();
        }

        protected override async Task OnInitializedAsync()
        {
            // Must be set before the await below, because the first render happens at that await
            // and needs the context.
            EditContext = new EditContext(Model);

            // Handlers are attached before the model is filled, so values loaded from the server
            // pass through them like user edits.
            Model.PropertyChanged += HandleModelChanged;
            Model.BillingAddress.PropertyChanged += HandleBillingAddressChanged;

            // Loading disables both buttons until the fetch has finished.
            State = ViewState.Loading;

            try
            {
                var userInfo = await WeegbaasShopClient.GetUserInfoAsync().ConfigureAwait(true);

                if (userInfo.Customer is not null)
                {
                    // Prefer the invoice address, and otherwise the first address, so a customer
                    // with several addresses still gets the rest of the form filled.
                    var address = userInfo.Customer.Addresses?.FirstOrDefault(a => a.Type == AddressType.Invoice) ?? userInfo.Customer.Addresses?.FirstOrDefault();

                    if (address is not null)
                    {
                        Model.BillingAddress.Address1 = address.Address1;
                        Model.BillingAddress.Address2 = address.Address2;
                        Model.BillingAddress.City = address.City;
                        // The billing postcode is set before Model.ZipCode. If setting
                        // Model.ZipCode raises the change event, the two postcodes already match,
                        // so the handler does not clear the address just loaded.
                        Model.BillingAddress.ZipCode = address.ZipCode;
                        Model.ZipCode = address.ZipCode;
                        // The house number is taken as the last space-separated word of Address1.
                        // For example, "Kerkstraat 12" gives "12". If Address1 is empty or only
                        // spaces, there is no number and the house number stays empty.
                        Model.Number = address.Address1?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                    }

                    // These fields are copied even when the customer has no address.
                    Model.Email = userInfo.Customer.Email;
                    Model.Name = userInfo.Customer.Name;
                    Model.Newsletter = userInfo.Customer.Newsletter;
                    Model.Phone = userInfo.Customer.Phone;
                    Model.VatNumber = userInfo.Customer.VatNumber;
                }
            }
            catch (Exception exception)
            {
                // A failed load is only logged; the form stays empty but becomes usable once the
                // finally block resets State.
                Logger.LogError(exception, "An error occurred loading user info.");
            }
            finally
            {
                // Returns to Default after success or failure, which re-enables the buttons.
                State = ViewState.Default;
            }
        }

        /// <summary>
        /// Each RenderTextInput call uses a single sequence number here; the inner frames are
        /// numbered inside their own region.
        /// </summary>
        private void RenderForm(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h4>Accountgegevens</h4>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "mt-4 row");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-12 col-lg-6");
            builder.AddMarkupContent(5, "<label for=\"name\">Naam*:</label><br>");
            RenderTextInput(builder, 6, "name", null, false, Model.Name, value => Model.Name = value, () => Model.Name);
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-12 col-lg-6 mt-4 mt-lg-0");
            builder.AddMarkupContent(9, "<label for=\"phone\">Telefoonnummer:</label><br>");
            RenderTextInput(builder, 10, "phone", null, false, Model.Phone, value => Model.Phone = value, () => Model.Phone);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "mt-4 row");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-12 col-lg-6");
            builder.AddMarkupContent(15, "<label for=\"email\">Emailadres*:</label><br>");
            RenderTextInput(builder, 16, "email", "email", false, Model.Email, value => Model.Email = value, () => Model.Email);
            builder.AddMarkupContent(17, "<br>");
            builder.CloseElement();
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-12 col-lg-6 mt-4 mt-lg-0");
            builder.AddMarkupContent(20, "<label for=\"vatNumber\">BTW-nummer (voor zakelijke klanten):</label>");
            RenderTextInput(builder, 21, "vatNumber", "text", false, Model.VatNumber, value => Model.VatNumber = value, () => Model.VatNumber);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "mt-4 row");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-12 col-lg-6");
            builder.AddMarkupContent(26, "<label for=\"zipCode\">Postcode*:</label>");
            RenderTextInput(builder, 27, "zipCode", "text", false, Model.ZipCode, value => Model.ZipCode = value, () => Model.ZipCode);
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-12 col-lg-6 mt-4 mt-lg-0");
            builder.AddMarkupContent(30, "<label for=\"number\">Nummer*:</label>");
            RenderTextInput(builder, 31, "number", "text", false, Model.Number, value => Model.Number = value, () => Model.Number);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "mt-4 row");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "col-12 col-lg-6");
            builder.AddMarkupContent(36, "<label for=\"address1\">Adres*:</label>");
            // Street and city are read-only and are filled only by the postcode lookup or by
            // loading.
            RenderTextInput(builder, 37, "address1", "text", true, Model.BillingAddress.Address1, value => Model.BillingAddress.Address1 = value, () => Model.BillingAddress.Address1);
            builder.CloseElement();
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "col-12 col-lg-6 mt-4 mt-lg-0");
            builder.AddMarkupContent(40, "<label for=\"town\">Plaats*:</label>");
            RenderTextInput(builder, 41, "town", "text", true, Model.BillingAddress.City, value => Model.BillingAddress.City = value, () => Model.BillingAddress.City);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "align-items-center d-flex justify-content-between mt-4");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "btn btn-secondary");
            // Save needs both a valid form and an idle state, whereas the link button below checks
            // only the state.
            builder.AddAttribute(46, "disabled", IsInvalid || State != ViewState.Default);
            builder.AddAttribute(47, "type", "submit");
            builder.AddContent(48, "Opslaan");
            builder.CloseElement();
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-secondary");
            builder.AddAttribute(51, "disabled", State != ViewState.Default);
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCustomerAsync));
            builder.AddAttribute(53, "type", "button");
            builder.AddContent(54, "Extra klant koppelen");
            builder.CloseElement();
            builder.CloseElement();

            // Adds data-annotation validation to the EditContext; the EditContext.Validate calls
            // in the change handlers rely on it.
            builder.OpenComponent<DataAnnotationsValidator>(55);
            builder.CloseComponent();
        }

        private void RenderTextInput(RenderTreeBuilder builder, int sequence, string id, string? type, bool isReadOnly, string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression)
        {
            // The region gives this input its own sequence range starting at zero, so these
            // numbers cannot collide with the caller's numbers.
            builder.OpenRegion(sequence);
            builder.OpenComponent<InputText>(0);
            builder.AddAttribute(1, "class", "w-100");
            builder.AddAttribute(2, "id", id);

            if (isReadOnly)
            {
                // Sequence numbers 3 and 4 may be skipped when an attribute is left out, because
                // numbers only need to rise, not be contiguous.
                builder.AddAttribute(3, "readonly", true);
            }

            if (type is not null)
            {
                builder.AddAttribute(4, "type", type);
            }

            // Value, ValueChanged and ValueExpression together do what @bind-Value does. InputText
            // uses the expression to identify the field for validation.
            builder.AddAttribute(5, "Value", value);
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create(this, setValue));
            builder.AddAttribute(7, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private async Task SaveAsync()
        {
            State = ViewState.Busy;

            try
            {
                // The billing address is sent as the customer's only address. The separate
                // postcode and number fields are not sent on their own, because they are already
                // reflected in that address.
                await WeegbaasShopClient.SaveCustomerAsync(new ShopCustomer
                {
                    Addresses = new[] { Model.BillingAddress },
                    Email = Model.Email,
                    Name = Model.Name,
                    Newsletter = Model.Newsletter,
                    Phone = Model.Phone,
                    VatNumber = Model.VatNumber
                }).ConfigureAwait(true);

                // A successful save only writes a log line; the page is not reloaded and no
                // message is shown.
                Logger.LogInformation("Updated customer record.");
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "An error occurred saving customer record.");
                // The user sees an alert, and the form keeps the unsaved values so the save can be
                // tried again.
                await JSRuntime.InvokeVoidAsync("alert", "Er is helaas iets fout gegaan.").ConfigureAwait(true);
            }
            finally
            {
                State = ViewState.Default;
            }
        }
    }
}
