/*
 * Shows the active tickets from the ticket store, optionally limited to the kitchen or the bar
 * station, sorted oldest first. The list reloads every four seconds on a timer, after a station
 * change and after each status change. The Ready, Done and Undo commands each write one status
 * through the store and then reload. A shared busy flag makes any reload return early while a
 * status write is pending. Back stops the timer before navigating to the floor screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Hub;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The kitchen and bar screen. Lists the tickets sent to this screen and
/// lets the cook move them on.
/// </summary>
public sealed partial class KitchenViewModel : ObservableObject
{
	private readonly ITicketStore _tickets;
	private readonly Navigator _nav;
	/// <summary>
	/// DispatcherTimer ticks on the UI thread, so the async tick handler can update the bound
	/// collection directly.
	/// </summary>
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };
	/// <summary>
	/// MoveAsync sets this only while a status write is pending, and RefreshAsync returns at once
	/// while it is true.
	/// </summary>
	private bool _busy;

	public ObservableCollection<TicketCardRow> Cards { get; } = new();

	/// <summary>
	/// Expected values are "all", "kitchen" and "bar". Any other string loads every station, as
	/// "all" does, but leaves all three Is flags false.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsAll), nameof(IsKitchen), nameof(IsBar))]
	private string _filter = "all";

	[ObservableProperty] private string _summary = "";
	[ObservableProperty] private string _notice = "";
	[ObservableProperty] private bool _hasCards;
	[ObservableProperty] private bool _hasNoCards = true;

	/// <summary>True when the screen shows every ticket.</summary>
	public bool IsAll => Filter == "all";

	/// <summary>True when the screen shows only kitchen tickets.</summary>
	public bool IsKitchen => Filter == "kitchen";

	/// <summary>True when the screen shows only bar tickets.</summary>
	public bool IsBar => Filter == "bar";

	public KitchenViewModel(ITicketStore tickets, Navigator nav)
	{
		_tickets = tickets;
		_nav = nav;
		_timer.Tick += async (_, _) => await RefreshAsync();
		// The first load finishes before the timer starts, so the first tick comes four seconds
		// after that load.
		_ = StartAsync();
	}

	private async Task StartAsync()
	{
		await RefreshAsync();
		_timer.Start();
	}

	[RelayCommand]
	private async Task ShowStationAsync(string which)
	{
		// A command parameter of null falls back to "all".
		Filter = which ?? "all";
		await RefreshAsync();
	}

	private async Task RefreshAsync()
	{
		if (_busy) return;
		try
		{
			Station? station = Filter switch
			{
				"kitchen" => Station.Kitchen,
				"bar" => Station.Bar,
				_ => null,
			};
			var rows = await _tickets.ActiveAsync(station);
			var now = DateTimeOffset.Now;
			// A single "now" is passed to every card, so all cards in one refresh are timed
			// against the same moment.
			var mapped = rows.OrderBy(s => s.Ticket.At).Select(s => TicketCardRow.From(s, now)).ToList();

			// The collection is cleared and refilled only when the new list differs element by
			// element, using TicketCardRow's Equals, so an unchanged list is left as it is.
			if (!Cards.SequenceEqual(mapped))
			{
				Cards.Clear();
				foreach (var r in mapped) Cards.Add(r);
			}
			HasCards = mapped.Count > 0;
			HasNoCards = !HasCards;
			// A cancelled card is counted only as cancelled. For example, 3 new cards with 1
			// cancelled and 2 ready cards give "2 to make · 2 ready to serve · 1 cancelled".
			var waiting = mapped.Count(r => r.IsNew && !r.IsCancel);
			var ready = mapped.Count(r => r.IsReady);
			var cancelled = mapped.Count(r => r.IsCancel);
			Summary = HasCards
				? $"{waiting} to make  ·  {ready} ready to serve"
					+ (cancelled > 0 ? $"  ·  {cancelled} cancelled" : "")
				: "";
			Notice = "";
		}
		catch (HubUnavailableException)
		{
			// Cards and Summary keep whatever the last successful load left.
			Notice = "Cannot reach the main till. The tickets shown may be out of date.";
		}
	}

	private async Task MoveAsync(TicketCardRow? card, TicketStatus to)
	{
		// A second tap while a write is pending does nothing.
		if (card is null || _busy) return;
		_busy = true;
		try
		{
			await _tickets.SetStatusAsync(card.TicketId, to, DateTimeOffset.UtcNow);
		}
		catch (HubUnavailableException)
		{
			// A successful refresh straight after this sets Notice back to "".
			Notice = "Cannot reach the main till, so that was not saved. Try again.";
		}
		finally { _busy = false; }
		// This runs after the finally clears _busy, because RefreshAsync returns immediately while
		// it is set.
		await RefreshAsync();
	}

	[RelayCommand]
	private Task ReadyAsync(TicketCardRow? card) => MoveAsync(card, TicketStatus.Ready);

	[RelayCommand]
	private Task DoneAsync(TicketCardRow? card) => MoveAsync(card, TicketStatus.Done);

	[RelayCommand]
	private Task UndoAsync(TicketCardRow? card) => MoveAsync(card, TicketStatus.New);

	[RelayCommand]
	private void Back()
	{
		_timer.Stop();
		_nav.Show<FloorViewModel>();
	}
}
