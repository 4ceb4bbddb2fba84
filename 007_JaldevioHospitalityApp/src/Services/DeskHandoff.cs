namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Carries a request to the desk: a booking to open, or a new table.
/// Each is read once and then forgotten.
/// </summary>
public sealed class DeskHandoff
{
    /// <summary>The booking whose turn it is, or <c>null</c>.</summary>
    public Guid? BookingId { get; set; }

    /// <summary>Whether the desk should open ready for a new table.</summary>
    public bool NewTable { get; set; }

    /// <summary>
    /// Reads and clears the new-table flag in one step, so it is acted on
    /// only once.
    /// </summary>
    public bool TakeNewTable()
    {
        // Read then clear, so a second caller gets false.
        var wanted = NewTable;
        NewTable = false;
        return wanted;
    }

    /// <summary>Reads and forgets it, so it is not acted on twice.</summary>
    public Guid? Take()
    {
        // Same read-then-clear as TakeNewTable: the booking is handed over at most once.
        var id = BookingId;
        BookingId = null;
        return id;
    }
}
