using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Hardware;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Drives the waiter's floor screen: the table board, and a dialog
/// per step.
/// </summary>
public sealed partial class FloorViewModel : ObservableObject
{
    void RebuildSeatChips(Guid orderKey, int guests, bool open)
    {
        // A new order starts at the whole table. Reopening one does
        // not: you are here about the same guests, so leave it where
        // it was.
        if (orderKey != _seatOrder)
        {
            _seatOrder = orderKey;
            CurrentSeat = 0;
        }

        // A closed order or zero guests shows no chips and falls back to Shared, so no stale seat
        // carries over.
        if (!open || guests < 1)
        {
            SeatChips.Clear();
            HasSeatChips = false;
            CurrentSeat = 0;
            return;
        }

        var shown = Math.Min(guests, MaxSeatChips);
        // The check uses guests, not shown, so a seat past MaxSeatChips survives without a lit
        // chip: with 12 guests and a cap of 8, seat 10 is kept and only seats 1 to 8 get chips.
        if (CurrentSeat > guests) CurrentSeat = 0;

        var rows = new List<ChipRow>
        {
            new("0", "Shared", CurrentSeat == 0),
        };
        for (var n = 1; n <= shown; n++)
            rows.Add(new ChipRow(n.ToString(Inv), "Seat " + n, CurrentSeat == n));

        Fill(SeatChips, rows);
        HasSeatChips = true;
    }

    [RelayCommand]
    void PickSeat(ChipRow? chip)
    {
        // Key "0" is the Shared chip, so it parses like a seat. A key that is not a number leaves
        // the seat as it was.
        if (chip is null || !int.TryParse(chip.Key, out var seat)) return;

        CurrentSeat = seat;
        // Passing the same order key keeps the pick instead of resetting to Shared. With no order
        // loaded, the draft guest count sizes the chips.
        RebuildSeatChips(_seatOrder, _order?.Covers ?? _draftGuests, open: true);
    }

    [RelayCommand]
    void OpenMove()
    {
        // Opening the dialog always starts unfiltered, with no leftover message.
        if (_order is null || !CanMove) return;

        MoveSection = "";
        MoveMessage = "";

        // While this flag is set, any RebuildMove reached through clearing the search returns at
        // once, so the dialog is rebuilt only once below, after section and message are reset.
        _moveSilently = true;
        MoveSearch = "";
        _moveSilently = false;

        RebuildMove();
        Stage = FloorStage.Move;
    }

    [RelayCommand]
    void PickMoveSection(ChipRow? chip)
    {
        MoveSection = chip?.Key ?? "";
        RebuildMove();
    }

    void RebuildMove()
    {
        if (_moveSilently) return;

        // Only tables in the "Free" state can take the order. Sections and counts are built from
        // this list alone.
        var free = Tables.Where(t => t.StateKey == "Free").ToList();

        // Only sections that actually have a free table. At a full
        // house nothing can move, and the reason is the message, not
        // a row of chips that all do nothing.
        var sections = free
            .Select(t => t.Section)
            .Where(n => n.Length > 0)
            .Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A section the waiter picked may no longer have a free table.
        if (MoveSection.Length > 0 && !sections.Contains(MoveSection))
            MoveSection = "";

        // With no named section there is no chip row at all. The "All" chip's empty key is the
        // same empty MoveSection that means no filter.
        Fill(MoveSections, sections.Count == 0
            ? [] :
            [
                new ChipRow("", $"All ({free.Count})", MoveSection.Length == 0),
                ..sections.Select(n => new ChipRow(
                    n, $"{n} ({free.Count(t => t.Section == n)})", n == MoveSection)),
            ]);
        HasMoveSections = sections.Count > 0;

        var q = MoveSearch.Trim();

        // The search matches the table name or its section, ignoring case, inside the chosen
        // section.
        var match = free
            .Where(t => (MoveSection.Length == 0 || t.Section == MoveSection)
                     && (q.Length == 0
                         || t.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || t.Section.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Only the first MoveShown matches are listed. The count text below tells the waiter to
        // narrow the search when more exist.
        Fill(FreeTables, match.Take(MoveShown).ToList());

        MoveCountText = free.Count == 0
            // Checked first: with no free table nothing was searched, so
            // "No free table matches." under it lies about the cause.
            ? ""
            : match.Count == 0
            ? "No free table matches."
            : match.Count > MoveShown
                ? $"Showing {MoveShown} of {match.Count} free tables. Type to narrow the list."
                : $"{match.Count} free table(s)";

        MoveMessage = free.Count == 0
            ? "Every table has an order. Move this one when a table is free."
            : "";
    }

    [RelayCommand]
    async Task MoveToAsync(TileRow? table)
    {
        // With no open order or no table picked, nothing is sent.
        if (_order is null || table is null) return;

        // The ids are read before the await, so the move uses the order and table chosen now.
        var order = _order.OrderId;
        var target = table.TableId;

        if (await RunAsync(() => _desk.MoveToTableAsync(order, target)))
        {
            Stage = FloorStage.Board;
            Notice = "Moved to " + table.Name + ".";
            // keepOrder leaves the moved order open after the board reloads.
            await RefreshAsync(keepOrder: true);
        }
        else
        {
            // The dialog stays up with the reason on it.
            MoveMessage = Notice;
        }
    }

    #region Observable properties (CommunityToolkit generated)

    [ObservableProperty] string _guestsText = "";

    [ObservableProperty] bool _showGuests;

    [ObservableProperty] bool _canCancel;

    [ObservableProperty] Guid? _activeOrderId;

    [ObservableProperty] string _sectionFilter = "";

    [ObservableProperty] string _boardSummary = "";

    [ObservableProperty] bool _hasTables;

    [ObservableProperty] bool _hasNoTables;

    [ObservableProperty] bool _hasSections;

    [ObservableProperty] bool _hasTabs;

    [ObservableProperty] string _syncLine = "";

    [ObservableProperty] string _notice = "";

    /// <summary>
    /// The current floor step. Each dialog binds to its own Is* flag,
    /// all of which follow this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBoard))]
    [NotifyPropertyChangedFor(nameof(IsNewTab))]
    [NotifyPropertyChangedFor(nameof(IsApprove))]
    [NotifyPropertyChangedFor(nameof(IsPay))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsNote))]
    [NotifyPropertyChangedFor(nameof(IsDiscount))]
    [NotifyPropertyChangedFor(nameof(IsBill))]
    [NotifyPropertyChangedFor(nameof(IsRoom))]
    [NotifyPropertyChangedFor(nameof(IsSplit))]
    [NotifyPropertyChangedFor(nameof(IsMove))]
    [NotifyPropertyChangedFor(nameof(IsOverlay))]
    FloorStage _stage = FloorStage.Board;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoOrder))]
    bool _hasOrder;

    [ObservableProperty] string _orderTitle = "";

    [ObservableProperty] string _orderSubtitle = "";

    [ObservableProperty] string _totalText = "";

    [ObservableProperty] bool _canSend;

    [ObservableProperty] bool _canBill;

    [ObservableProperty] bool _canPay;

    [ObservableProperty] bool _canChange;

    [ObservableProperty] string _searchText = "";

    [ObservableProperty] string _newTabName = "";

    [ObservableProperty] bool _newTabIsTakeaway;

    [ObservableProperty] string _newTabMessage = "";

    #endregion
}
