namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>What the desk panel is doing: booking a walk-in, checking one in, or refusing for a reason.</summary>
public enum DeskStage
{
    /// <summary>
    /// The first member, so a new DeskStage value is the board, not a booking.
    /// </summary>
    Board,
    /// <summary>Booking a reservation or a walk-in — a person and a room.</summary>
    Book,
    CheckIn,
    /// <summary>Raising the reason-first cap.</summary>
    Reason,
    /// <summary>Signing the reason-first cap off — a manager or the owner only.</summary>
    Approve
}
