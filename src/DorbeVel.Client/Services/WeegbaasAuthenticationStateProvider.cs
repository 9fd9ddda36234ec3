/*
 * Gives Blazor its authentication state from a cached claims principal built from the shop
 * client's user info. The principal, last-check time and semaphore are static, so every instance
 * shares them. Callers are serialized by the semaphore, and user info is fetched again only when
 * more than two minutes have passed since the last fetch. If no user id comes back or the call
 * fails, the cache holds an anonymous principal. The first customer lookup also fills the shared
 * impersonated customer when none is set yet.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Weegbaas.Food.Shop.Client;


namespace DorbeVel.Client.Services;

public class WeegbaasAuthenticationStateProvider : AuthenticationStateProvider
{
    public const string ClaimName = "name";
    public const string ClaimRole = "role";

    private static ClaimsPrincipal CurrentPrincipal { get; set; } = new ClaimsPrincipal();
    private static DateTimeOffset LastCheck { get; set; } = DateTimeOffset.FromUnixTimeSeconds(0);
    /// <summary>
    /// An initial count of 1 lets only one caller check or refresh the cache at a time.
    /// </summary>
    private static SemaphoreSlim Semaphore { get; } = new(initialCount: 1);
    private readonly IConfiguration _configuration;
    private readonly ILogger<WeegbaasAuthenticationStateProvider> _logger;
    private readonly WeegbaasShopClient _weegbaas;

    public WeegbaasAuthenticationStateProvider(IConfiguration configuration,
        ILogger<WeegbaasAuthenticationStateProvider> logger, WeegbaasShopClient weegbaas)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _weegbaas = weegbaas ?? throw new ArgumentNullException(nameof(weegbaas));
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // do not retrieve userinfo each time an action comes by that needs authorization

        await Semaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            // LastCheck starts at the Unix epoch, so the first call always fetches.
            var diff = DateTimeOffset.Now - LastCheck;
            if ( diff > TimeSpan.FromMinutes(2) )
            {
                await GetUserInfoAsync().ConfigureAwait(false);
                // GetUserInfoAsync catches its own exceptions, so a failed fetch also sets this
                // and is retried only after the next two-minute window.
                LastCheck = DateTimeOffset.Now;
            }

            return new AuthenticationState(CurrentPrincipal);
        }
        finally
        {
            // Releasing in finally keeps a thrown fetch from blocking every later caller.
            Semaphore.Release();
        }
    }

    private async Task GetUserInfoAsync()
    {
        try
        {
            var user = await _weegbaas.GetUserInfoAsync().ConfigureAwait(false);
            if ( user != null && !string.IsNullOrEmpty(user.Id) )
            {
                // Adds one "customer-id" claim per customer, with the id formatted in the
                // invariant culture.
                var claims = new List<Claim>(user.Customers.Select(c => new Claim("customer-id", c.Id.ToString(CultureInfo.InvariantCulture))));
                if ( user.Customers.Any() )
                {
                    // The name claim is added only when the user has at least one customer.
                    claims.Add(new Claim(ClaimName, user.CustomerName));
                    // The ??= assignment keeps any impersonated customer that is already set.
                    SharedDataService.ImpersonatedCustomer ??= user.Customer;
                }

                if ( user.Roles != null )
                {
                    claims.AddRange(user.Roles.Select(r => new Claim(ClaimRole, r)));
                }

                // A non-empty authentication type marks the identity as authenticated, and the
                // name and role claim types make Identity.Name and IsInRole read these claims.
                CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(claims, "Weegbaas", ClaimName, ClaimRole));
                _logger.LogDebug("User {UserId} is authenticated.", user.Id);
                return;
            }

            // An identity with no authentication type counts as unauthenticated.
            CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity());
            _logger.LogDebug("User is unauthenticated.");
        }
        catch ( Exception e )
        {
            CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity());
            _logger.LogError(e, "Failed to load user info.");
        }
    }
}
