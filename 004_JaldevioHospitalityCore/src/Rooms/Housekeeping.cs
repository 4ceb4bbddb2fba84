namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Housekeeping on the board, as pure rules. The pure rules pick which moves between
/// housekeeping states are allowed and which are forbidden; UI asks, DB stores.
/// </summary>
public static class Housekeeping
{
    /// <summary>
    /// Whether a person may move a room from one housekeeping state to another. A null
    /// result means "allowed"; otherwise it is a short, readable message that the
    /// UI can show.
    ///
    /// Occupied is never set by hand: it follows check-in and check-out.
    /// Out of order can only be set or cleared by a supervisor or manager.
    /// </summary>
    public static string Problem(
        HousekeepingStatus from, HousekeepingStatus to, bool isSupervisor)
    {
        // Checked first, so asking for Occupied when the room is already Occupied gets this
        // message, not the check-in one.
        if (from == to) return "The room is already like that.";
        if (from == HousekeepingStatus.Occupied || to == HousekeepingStatus.Occupied)
            return "A room becomes occupied at check-in and vacant at check-out. "
                 + "It is not set by hand.";
        // Either direction needs a supervisor: taking a room out of order and bringing it back are
        // the same rule.
        if (to == HousekeepingStatus.OutOfOrder || from == HousekeepingStatus.OutOfOrder)
        {
            if (!isSupervisor)
                return "Only a supervisor or manager can take a room out of order or "
                     + "bring it back.";
            return null;
        }
        return null;  // any other move is open to any operator
    }

    /// <summary>
    /// A copy of the room in its new state. This layer performs no storage calls, so
    /// it is easy to run on its own with no database at all.
    ///
    /// A note is trimmed and kept only if it has words in it, so an empty field clears
    /// the note rather than storing a blank line.
    /// </summary>
    public static Room Set(Room room, HousekeepingStatus to, string note = null)
        => room with
        {
            Status     = to,
            StatusNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
}
