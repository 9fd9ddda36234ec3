using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Pages;
/// <summary>
/// A page that shows a contact form.
/// </summary>
[Authorize]
[Route("/contact")]
public sealed class Contact : ComponentBase, IDisposable
{
    /// <summary>
    /// Gets the model / data container of this form.
    /// </summary>
    private ShopContact Form { get; } = new();

    /// <summary>
    /// Gets the edit context.
    /// </summary>
    private EditContext EditContext { get; set; }

    /// <summary>
    /// Indicates whether the form is invalid.
    /// </summary>
    private bool FormInvalid { get; set; } = true;

    /// <summary>
    /// Indicates whether the form has been successfully submitted.
    /// </summary>
    private bool FormSubmitted { get; set; }

    /// <summary>
    /// Gets or sets the state of view.
    /// </summary>
    private ViewState State { get; set; }

    /// <summary>
    /// Gets or sets the client.
    /// </summary>
    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; }

    /// <summary>
    /// Cleans up event handlers.
    /// </summary>
    public void Dispose()
    {
        // The null check covers disposal before OnInitialized has created the context.
        if (EditContext != null)
            EditContext.OnFieldChanged -= HandleFieldChanged;
    }

    /// <summary>
    /// Handles changed events on input fields.
    /// </summary>
    private void HandleFieldChanged(object sender, FieldChangedEventArgs e)
    {
        if (EditContext != null)
        {
            // This validates the whole model on every change, so FormInvalid covers all fields,
            // not only the one just edited.
            FormInvalid = !EditContext.Validate();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Method invoked when the component is ready to start, having received its
    /// initial parameters from its parent in the render tree.
    /// </summary>
    protected override void OnInitialized()
    { 
        // Created once per component instance and bound to Form; EditForm takes this context
        // rather than a model.
        EditContext = new EditContext(Form);
        EditContext.OnFieldChanged += HandleFieldChanged;
    }

    /// <summary>
    /// Sends the contact form.
    /// </summary>
    private async Task SendAsync()
    {
        // Set before the await so the render during the call disables the inputs and the button.
        State = ViewState.Busy;

        try
        {
            await WeegbaasShopClient.SendContactAsync(Form);

            FormSubmitted = true;
        }
        finally
        {
            // Runs even when the call throws; FormSubmitted then stays false, so the user can send
            // again.
            State = ViewState.Default;
        }
    }

    /// <summary>
    /// Renders the page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Contact | Demowinkel")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col");
        builder.AddMarkupContent(6, "<h4>Contact</h4>");
        builder.AddMarkupContent(7, "<p>Heb je een vraag of opmerking? Neem contact met ons op d.m.v. onderstaand contactformulier.</p>");

        builder.OpenComponent<EditForm>(8);
        builder.AddAttribute(9, "EditContext", EditContext);
        builder.AddAttribute(10, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SendAsync));
        // The lambda ignores its context argument; BuildFormContent reads this component's own
        // EditContext, which is the same instance passed to the form.
        builder.AddAttribute(11, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the fields and the submit button of the form.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        // Each field's sequence number must stay a fixed constant so the renderer can match
        // regions between renders.
        AddField<InputText>(builder, 1, "Je naam", "type", "text", Form.Name, value => Form.Name = value, () => Form.Name);
        AddField<InputText>(builder, 2, "Je emailadres", "type", "email", Form.Email, value => Form.Email = value, () => Form.Email);
        AddField<InputText>(builder, 3, "Je telefoonnummer", "type", "text", Form.Phone, value => Form.Phone = value, () => Form.Phone);
        AddField<InputTextArea>(builder, 4, "Je bericht", "rows", "5", Form.Message, value => Form.Message = value, () => Form.Message);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-items-center");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-primary");
        // Sending is blocked while the form is invalid, while a send is in progress, and for good
        // once a send has succeeded.
        builder.AddAttribute(9, "disabled", FormInvalid || State != ViewState.Default || FormSubmitted);
        builder.AddAttribute(10, "type", "submit");
        builder.AddContent(11, "Verzenden");
        builder.CloseElement();

        if (FormSubmitted)
            builder.AddMarkupContent(12, "<div class=\"ps-4 text-success\">Je bericht is verzonden.</div>");

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a single bound input field.
    /// </summary>
    private void AddField<TInput>(RenderTreeBuilder builder, int sequence, string placeholder, string attributeName, string attributeValue, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        where TInput : InputBase<string>
    {
        // The region gives each field its own sequence space, so the inner numbers 0 to 9 can
        // repeat across calls without confusing the diffing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenComponent<TInput>(2);
        builder.AddAttribute(3, "class", "form-control w-100");
        // Fields are locked only while busy; after a successful send they stay editable but the
        // button stays disabled.
        builder.AddAttribute(4, "disabled", State != ViewState.Default);
        builder.AddAttribute(5, "placeholder", placeholder);
        builder.AddAttribute(6, attributeName, attributeValue);
        builder.AddAttribute(7, "Value", value);
        builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddAttribute(9, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
