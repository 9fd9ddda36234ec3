/*
 * Cart page that loads the user's cart lines, groups them by first possible delivery date, offers
 * delivery dates for the next 30 days and places one order per chosen date. OnParametersSetAsync
 * loads the user's delivery days, and the first OnAfterRenderAsync loads the cart, fills each
 * line's first delivery and deadline from shop items and builds the groups. Both end by calling
 * SelectDates, so whichever finishes last assigns dates with everything loaded. Dates,
 * DeliveryDays and Models are shared between these steps and ConfirmAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorbeVel.Client.Components;
using DorbeVel.Client.Models;
using DorbeVel.Client.Services;
using Weegbaas.Food.Shared.API.Input;
using Weegbaas.Food.Shared.Models;

namespace DorbeVel.Client.Pages;

[Authorize]
[Route("/winkelwagen")]
public sealed partial class Cart : ComponentBase
{
	/// <summary>
	/// Selectable delivery dates, rebuilt by SelectDates; Models holds one group per distinct first
	/// delivery date of the cart lines.
	/// </summary>
	private readonly List<DateTime> Dates = new();
	private readonly List<DeliveryDay> DeliveryDays = new();
	private readonly List<ShopCartModel> Models = new();

	[Inject]
	private CartService CartService
	{
		get;
		set;
	} = null!;

	private bool IsBusy
	{
		get;
		set;
	}

	/// <summary>
	/// Same condition ConfirmAsync checks before submitting, so a group without a date blocks
	/// ordering.
	/// </summary>
	private bool IsInvalid => Models.Any(m => m.Date == null);

	private bool IsLoading { get; set; } = true;

	[Inject]
	private IJSRuntime JSRuntime
	{
		get;
		set;
	} = null!;

	[Inject]
	private ILogger<Cart> Logger
	{
		get;
		set;
	} = null!;

	[Inject]
	private NavigationManager NavigationManager
	{
		get;
		set;
	} = null!;

	[Inject]
	private SharedDataService SharedDataService
	{
		get;
		set;
	} = null!;

	[Inject]
	private Weegbaas.Food.Shop.Client.WeegbaasShopClient WeegbaasShopClient
	{
		get;
		set;
	} = null!;

	async Task ConfirmAsync()
	{
		if (Models.Any(m => m.Date == null))
		{
			return;
		}
		IsBusy = true;
		try
		{
			// Groups that ended up on the same date are merged into a single order, taking the
			// delivery method and name from the first group with that date.
			IEnumerable<DateTime> dates = Models.Select(m => m.Date!.Value).Distinct();
			List<KeyValuePair<String, Weegbaas.Food.Shared.API.Output.CartConfirmationResult>> failed = new();
			foreach (DateTime deliveryDate in dates)
			{
				ShopCartModel[] models = Models.Where(m => m.Date == deliveryDate).ToArray();
				CompleteOrderModel model = new()
				{
					Comments = String.Join(Environment.NewLine, models.Select(m => m.Comments)),
					DeliveryMethodId = models.First().DeliveryMethodId,
					Lines = models.SelectMany(m => m.Items).Select(i => new CartLineModel
					{
						DeliveryDate = new DateTime(deliveryDate.Date.Ticks, DateTimeKind.Unspecified),
						Id = i.Id,
						ItemId = i.ItemId,
						Pieces = i.Pieces,
						Quantity = i.Quantity,
						SelectedOptions = i.SelectedOptions,
						Unit = i.Unit ?? "kg",
						UnitWeight = i.UnitWeight
					}).ToArray(),
					Name = models.First().Name,
					SendConfirmation = true
				};
				// Failures are gathered across every date before deciding, so the cart is cleared
				// and the confirmation page shown only when no result failed.
				Dictionary<String, Weegbaas.Food.Shared.API.Output.CartConfirmationResult> results = await WeegbaasShopClient.PlaceCompleteOrderAsync(model, DateTime.Today.DayOfWeek == DayOfWeek.Sunday).ConfigureAwait(true);
				failed.AddRange(results.Where(r => !r.Value.Succeeded));
			}
			if (!failed.Any())
			{
				await CartService.ClearAsync().ConfigureAwait(true);
				NavigationManager.NavigateTo("/winkelwagen/bevestigd", false);
			}
			else
			{
				await JSRuntime.InvokeVoidAsync("alert", "Er is een fout opgetreden.").ConfigureAwait(true);
			}
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Failed to confirm cart.");
			await JSRuntime.InvokeVoidAsync("alert", "Er is een fout opgetreden.").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}
	}

	async Task EmptyAsync()
	{
		try
		{
			// On cancel nothing changes; the stored cart is cleared before the local groups, so a
			// failing clear leaves the list as shown.
			var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", "Weet je zeker dat je de winkelwagen wilt leegmaken?").ConfigureAwait(true);
			if (!confirmed)
			{
				return;
			}
			await CartService.ClearAsync().ConfigureAwait(true);
			Models.Clear();
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Failed to empty cart.");
			await JSRuntime.InvokeVoidAsync("alert", "Er is helaas iets fout gegaan.").ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Runs once; StateHasChanged in finally is needed because the groups are filled after the
	/// first render.
	/// </summary>
	protected override async Task OnAfterRenderAsync(Boolean firstRender)
	{
		if (!firstRender)
		{
			return;
		}

		try
		{
			IEnumerable<ShopCartView> cart = await CartService.GetCartAsync().ConfigureAwait(true);
			int[] itemIds = cart.Select(c => c.ItemId).ToArray();
			IEnumerable<Weegbaas.Food.Shop.Client.ShopItem> items = await WeegbaasShopClient.GetItemsAsync(itemIds).ConfigureAwait(true);
			foreach (ShopCartView line in cart)
			{
				// Lines without a matching shop item keep their stored first delivery and
				// deadline.
				Weegbaas.Food.Shop.Client.ShopItem? item = items.SingleOrDefault(i => i.Id == line.ItemId);
				if (item == null)
				{
					continue;
				}
				ShopItemView view = new (item);
				line.Deadline = view.FirstDeliveryDeadline;
				line.FirstDelivery = view.FirstDelivery;
			}
			// Null is a distinct key and sorts first; the Where below matches null to null, so
			// lines with no first delivery form their own group.
			foreach (DateTime? date in cart.Select(c => c.FirstDelivery).Distinct().OrderBy(x => x))
			{
				// With no date offered yet the group gets none, so the order waits for a date.
				this.Models.Add(new ShopCartModel
				{
					Date = date ?? (Dates.Any() ? Dates[0] : null)
				});
				this.Models.Last().Items.AddRange(cart.Where(c => c.FirstDelivery == date));
			}
			SelectDates();
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Failed to load cart.");
			await JSRuntime.InvokeVoidAsync("alert", "Er is een fout opgetreden.").ConfigureAwait(true);
		}
		finally
		{
			IsLoading = false;
			StateHasChanged();
		}
	}

	protected override async Task OnParametersSetAsync()
	{
		try
		{
			Weegbaas.Food.Shop.Client.ShopUserInfo userInfo = await SharedDataService.GetUserInfoAsync().ConfigureAwait(true);
			if (userInfo.Customer == null)
			{
				Logger.LogWarning("User {UserId} has no customer.", userInfo.Id);
				NavigationManager.NavigateTo("/", false);
				return;
			}
			// When no delivery days are returned the previous list is kept.
			if (userInfo.DeliveryDays != null)
			{
				DeliveryDays.Clear();
				DeliveryDays.AddRange(userInfo.DeliveryDays!);
			}
			SelectDates();
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "An error occurred loading user info.");
			await JSRuntime.InvokeVoidAsync("alert", "Er is een fout opgetreden.").ConfigureAwait(true);
			NavigationManager.NavigateTo("/", false);
		}
	}

	async Task RemoveAsync(ShopCartModel model, ShopCartView item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var confirmed = await JSRuntime.InvokeAsync<bool>("confirm", "Weet je zeker dat dit artikel verwijderd moet worden?").ConfigureAwait(true);
		if (!confirmed)
		{
			return;
		}

		try
		{
			await CartService.RemoveAsync(item.Id).ConfigureAwait(true);
			// A group emptied by the removal is dropped so it no longer needs a date.
			model.Items.Remove(item);
			if (!model.Items.Any())
			{
				Models.Remove(model);
			}
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Failed to remove an item from the cart.");
			await JSRuntime.InvokeVoidAsync("alert", "Er is iets fout gegaan!").ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Walks today through 29 days ahead. A date is skipped if a blocked entry has that exact date;
	/// otherwise it is offered when its weekday or an unblocked exact date matches and the first
	/// matching entry's deadline has not passed.
	/// </summary>
	void SelectDates()
	{
		Dates.Clear();
		DateTime to = DateTime.Today.AddDays(30);
		for (DateTime iterator = DateTime.Today; iterator < to; iterator = iterator.AddDays(1))
		{
			if(!DeliveryDays.Any(d => d.Date == iterator && d.IsBlocked))
			{
				if (DeliveryDays.Any(d => d.Day == iterator.DayOfWeek) || DeliveryDays.Any(d => d.Date == iterator && !d.IsBlocked))
				{
					DeliveryDay? deliveryDay = DeliveryDays.FirstOrDefault(d => d.Date == iterator || d.Day == iterator.DayOfWeek);
					if(deliveryDay == null || ValidateDeadline(iterator, deliveryDay.Deadline))
					{
						Dates.Add(iterator);
					}
				}
			}
		}
		if (Dates.Any())
		{
			// Set dates on models
			Models.ForEach(d => d.Date = d.FirstDelivery != null ? Dates.First(x => x >= d.FirstDelivery) : Dates[0]);
		}
	}

	/// <summary>
	/// Example: date Tuesday, deadline 12 hours. Tuesday 00:00 Berlin in winter is Monday 23:00
	/// UTC; minus 12 hours gives Monday 11:00 UTC, so the date is valid only while the current time
	/// is before that.
	/// </summary>
	static Boolean ValidateDeadline(DateTime date, TimeSpan deadline)
	{
		return TimeZoneInfo
			.ConvertTimeToUtc(
				new DateTime(date.Ticks, DateTimeKind.Unspecified),
				TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin")
			)
			.Subtract(deadline) > DateTime.UtcNow;
	}
}
