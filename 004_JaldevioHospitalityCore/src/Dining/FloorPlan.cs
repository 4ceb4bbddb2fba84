
namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>A room in the outlet that groups its tables.</summary>
public sealed record Section(Guid SectionId, string Name, int SortOrder, bool IsActive);

/// <summary>
/// A physical table. Whether it is free, taken or waiting on a bill is
/// worked out from the open orders rather than stored — there is one place
/// the truth lives, so a table can never be marked free while a tab is open
/// against it.
/// </summary>
public sealed record DiningTable(
    Guid TableId, Guid? SectionId, string Name, int Seats, bool IsActive);

/// <summary>Validation and state rules for sections and tables.</summary>
public static class FloorRules
{
    /// <summary>
    /// This limit applies to both table and section names and counts characters after trimming.
    /// </summary>
    public const int MaxNameLength = 30;
    public const int MaxSeats = 100;

    /// <summary>Returns the reason a table name or seat count is not usable, or null. Names must be unique.</summary>
    public static string? CheckTable(string name, int seats, IEnumerable<string> otherNames)
    {
        // A null name counts as empty. Surrounding spaces are ignored, so "  " is rejected and "
        // T1 " clashes with "t1".
        string n = (name ?? "").Trim();
        if (n.Length == 0)
            return "Give the table a name or number.";
        if (n.Length > MaxNameLength)
            return $"A table name can have up to {MaxNameLength} characters.";
        // Both ends are inclusive, so 1 and 100 seats pass while 0 and 101 fail.
        if (seats < 1 || seats > MaxSeats)
            return $"Seats must be between 1 and {MaxSeats}.";
        // The name checks run in order and the first failure is returned, so an over-long name
        // that is also a duplicate reports the length.
        if (otherNames.Any(o => string.Equals(o.Trim(), n, StringComparison.OrdinalIgnoreCase)))
            return "Another table already has that name.";
        return null;
    }

    public static string? CheckSection(string name, IEnumerable<string> otherNames)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0)
            return "Give the section a name.";
        if (n.Length > MaxNameLength)
            return $"A section name can have up to {MaxNameLength} characters.";
        if (otherNames.Any(o => string.Equals(o.Trim(), n, StringComparison.OrdinalIgnoreCase)))
            return "Another section already has that name.";
        return null;
    }

    /// <summary>What a table is doing right now, read off its open orders.</summary>
    public static TableState StateOf(Guid tableId, IEnumerable<Order> openOrders)
    {
        // Orders in any other status are left out even when passed in, so a list that was not
        // filtered cannot mark a table taken.
        var live = openOrders
            .Where(o => o.TableId == tableId
                        && o.Status is OrderStatus.Open or OrderStatus.Billed)
            .ToList();
        // A table with no live orders is Free whether or not it is switched on.
        if (live.Count == 0)
            return TableState.Free;
        // One table can hold more than one tab (a split); it shows as billed
        // only if every tab on it has been billed.
        return live.All(o => o.Status == OrderStatus.Billed)
            ? TableState.Billed
            : TableState.Occupied;
    }
}
