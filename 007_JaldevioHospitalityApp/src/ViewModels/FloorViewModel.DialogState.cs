/*
 * Holds the bindable state behind the floor screen's sales, room-charge, pay and move views as
 * source-generated observable properties, and reacts to property changes through generated hooks.
 * Each hook passes the new value on, or simply triggers, a pane refresh, search, recompute, guest
 * reload or move rebuild, so the screen follows the input without explicit commands.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Backs the waiter Floor view.
/// </summary>
public sealed partial class FloorViewModel : ObservableObject
{
    // Sales view sub-state.
    [ObservableProperty] public partial string NoteText { get; set; }
    [ObservableProperty] public partial string NoteMessage { get; set; } = "";
    [ObservableProperty] public partial string DiscountLineName { get; set; }
    [ObservableProperty] public partial string DiscountLineTotal { get; set; }
    /// <summary>
    /// Changing the percent text also raises change notifications for DiscountNeedsApproval and
    /// DiscountSavesText, so bindings to those values re-read them on each keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiscountNeedsApproval))]
    [NotifyPropertyChangedFor(nameof(DiscountSavesText))]
    public partial string DiscountPercentText { get; set; } = "";
    [ObservableProperty] public partial string DiscountNote { get; set; }
    [ObservableProperty] public partial string DiscountMessage { get; set; }
    [ObservableProperty] public partial bool DiscountHasCurrent { get; set; }
    [ObservableProperty] public partial string BillPreview { get; set; }
    [ObservableProperty] public partial string BillStatus { get; set; } = "";
    [ObservableProperty] public partial bool BillFailed { get; set; }

    // Room-charge view sub-state.
    [ObservableProperty] public partial string RoomSearchText { get; set; }
    /// <summary>The tapped in-house guest.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoomChargeText))]
    [NotifyPropertyChangedFor(nameof(CanChargeRoom))]
    public partial RoomGuestRow SelectedGuest { get; set; }
    [ObservableProperty] public partial string RoomMessage { get; set; }
    [ObservableProperty] public partial bool RoomNeedsApproval { get; set; }
    /// <summary>
    /// Setting the room total also raises a notification for RoomChargeText, so that text's
    /// bindings re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoomChargeText))]
    public partial string RoomTotalText { get; set; }
    [ObservableProperty] public partial bool RoomEmpty { get; set; }

    // Pay view sub-state.
    [ObservableProperty] public partial string SplitChosenText { get; set; }
    [ObservableProperty] public partial string SplitHelp { get; set; }
    /// <summary>
    /// CanPaySplit and CanMove start true, so those actions are enabled until something turns them
    /// off.
    /// </summary>
    [ObservableProperty] public partial bool CanPaySplit { get; set; } = true;
    [ObservableProperty] public partial bool CanMove { get; set; } = true;
    [ObservableProperty] public partial bool HasSplitSeats { get; set; }
    /// <summary>
    /// Split defaults to two ways; each change also notifies HasSplitWays.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSplitWays))]
    public partial int SplitWays { get; set; } = 2;
    [ObservableProperty] public partial string SplitHint { get; set; }
    /// <summary>
    /// The pay scope starts as WholeOrderScope.
    /// </summary>
    [ObservableProperty] public partial string PayScopeText { get; set; } = WholeOrderScope;

    [ObservableProperty] public partial bool HasSeatChips { get; set; }

    // Move view sub-state.
    [ObservableProperty] public partial string MoveMessage { get; set; }
    [ObservableProperty] public partial string MoveSearch { get; set; }
    [ObservableProperty] public partial string MoveSection { get; set; }
    [ObservableProperty] public partial string MoveCountText { get; set; }
    [ObservableProperty] public partial bool HasMoveSections { get; set; }

    partial void OnCanChangeChanged(bool value) => RefreshPane();

    /// <summary>
    /// The pane is refreshed before the search starts. The search task is not awaited because this
    /// hook returns void.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        RefreshPane();
        SearchAsync(value);
    }

    /// <summary>
    /// Selection syncs into the reason pills, and the note header label follows it.
    /// </summary>
    partial void OnSelectedReasonChanged(string value)
    {
        // String equality marks at most the pills whose Text matches, and clears every other pill.
        // For example, selecting "Comp" leaves only the "Comp" pill selected, and a value no pill
        // carries leaves none selected.
        foreach (ReasonChoice r in ReasonChoices)
            r.IsSelected = r.Text == value;
        ApproveNoteLabel = ReasonNote.Label(value);
        // Clears any earlier approval message so it is not shown against the new reason.
        ApproveMessage = "";
    }

    partial void OnTipTextChanged(string value)
    {
        // Recompute runs on every tip edit, but the amount is reset only while the Pay stage is
        // showing.
        Recompute();
        if (Stage == FloorStage.Pay) ResetAmount();
    }

    /// <summary>Toggling menu browsing refreshes the pane.</summary>
    partial void OnIsMenuBrowseChanged(bool value) => RefreshPane();

    /// <summary>Reloads the in-house guests for the new search text.</summary>
    partial void OnRoomSearchTextChanged(string value) => LoadRoomGuestsAsync();

    /// <summary>
    /// HasPayScope has no generated notification, so it is raised by hand whenever the scope text
    /// changes.
    /// </summary>
    partial void OnPayScopeTextChanged(string value) => OnPropertyChanged(nameof(HasPayScope));

    /// <summary>
    /// Every edit to the move search text rebuilds the move list.
    /// </summary>
    partial void OnMoveSearchChanged(string value) => RebuildMove();
}
