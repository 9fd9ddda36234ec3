/*
 * Links the signed-in user's account to a code they type in. SubmitAsync ignores a blank code and
 * sets the view to busy. It then sends the upper-cased code through the shop client and reloads
 * the whole page if that succeeds. Any exception is logged and shown to the user as a browser
 * alert. The view goes back to its default state either way.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorbeVel.Client.Models;
using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Components;

[Authorize]
public partial class AssociateAccount
{
    private string Code { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Inject]
    private ILogger<AssociateAccount> Logger { get; set; }

    private ViewState ViewState { get; set; }

    [Inject]
    private WeegbaasShopClient WeegbaasShopClient { get; set; }

    private async Task SubmitAsync()
    {
        if (string.IsNullOrWhiteSpace(Code))
        {
            return;
        }

        ViewState = ViewState.Busy;

        try
        {
            // Upper-casing means a code typed as "ab12" is sent as "AB12".
            await WeegbaasShopClient.AssociateAsync(Code.ToUpperInvariant()).ConfigureAwait(true);

            await JSRuntime.InvokeVoidAsync("location.reload").ConfigureAwait(true);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to associate account.");

            await JSRuntime.InvokeVoidAsync("alert", "De code is helaas niet geldig.")
                .ConfigureAwait(true);
        }
        finally
        {
            ViewState = ViewState.Default;
        }
    }
}
