/*
 * Tracks the cart item count and the account flags the layout shows. OnInitializedAsync subscribes
 * to CartService.CartChanged and reads the cascaded authentication state. OnAfterRenderAsync loads
 * the cart once, and later CartChanged events overwrite that count. Dispose removes the handler
 * added during initialization.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using DorbeVel.Client.Services;

namespace DorbeVel.Client.Components;

[Authorize]
public sealed partial class MainLayout : IDisposable
{
    [CascadingParameter] public Task<AuthenticationState> AuthenticationState { get; set; } = default!;
    
    [Inject] private CartService CartService { get; set; } = default!;

    [Inject] private ILogger<MainLayout> Logger { get; set; } = default!;

    private bool IsAccountSwitchEnabled { get; set; }
    private bool IsAuthenticated { get; set; }
    private bool IsCustomer { get; set; }
    private int Items { get; set; }

    public void Dispose()
    {
        // Without this, CartService would keep calling the handler of a disposed layout.
        CartService.CartChanged -= HandleCartChanged;
    }

    private void HandleCartChanged(object? sender, CartChangedEventArgs args)
    {
        Items = args.Items;
        // CartChanged does not come from a Blazor UI event, so the layout must ask for a re-render
        // itself.
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                var items = await CartService.GetCartAsync()
                    .ConfigureAwait(true);

                Items = items.Count();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // If loading fails, Items keeps its earlier value, 0 unless CartChanged has set
                // it.
                Logger.LogError(ex, "Failed to load cart.");
            }
        }
    }

    protected override async Task OnInitializedAsync()
    {
        CartService.CartChanged += HandleCartChanged;
        
        var authenticationState = await AuthenticationState
            .ConfigureAwait(true);

        IsAuthenticated = authenticationState.User.Identity?.IsAuthenticated ?? false;

        if (IsAuthenticated)
        {
            // Two or more customer-id claims enable switching without the Admin role, while a
            // single claim sets only IsCustomer.
            IsAccountSwitchEnabled =
                authenticationState.User.IsInRole("Admin") ||
                authenticationState.User
                    .FindAll(c => c.Type == "customer-id")
                    .Count() > 1;

            // An Admin counts as a customer even without any customer-id claim.
            IsCustomer = IsAccountSwitchEnabled ||
                         authenticationState.User
                             .HasClaim(c => c.Type == "customer-id");
        }
    }
}
