namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// The rules a room type and a room are saved by. Pure.
///
/// It lives here, not on the screen, for two reasons. The app proves they are followed
/// where money and stock already are. And the back end runs them again, because a
/// function that is public must not trust its caller. A room type and a room are built
/// from text, and text arrives anywhere: a form, a spreadsheet, a call. Every rule
/// checked only on the screen is a rule somebody else walks past.
/// </summary>
public static class SetupRules
{
    /// <summary>The room type, as the guest sees it on the board and in every receipt. Thirty.</summary>
    public const int MaxNameLength = 30;
    /// <summary>The most guests a type can take. Past twenty there is no such room, and a figure that big is a mistype.</summary>
    public const int MaxGuests = 20;
    /// <summary>The longest a short stay is. Past twelve hours it is an overnight stay.</summary>
    public const int MaxStayHours = 12;

    /// <summary><para>
    /// Why a room type will not be saved, as the words the screen shows a person. Null
    /// means it will.
    /// </para><para>
    /// The name is thirty characters at most. The adults are between one and the cap,
    /// the children between zero and it, because a negative is no thing at all and a
    /// figure above the cap is a mistype that would read as a real room.
    /// </para></summary>
    public static string CheckRoomType(
        string name, int maxAdults, int maxChildren, Guid nightItemId,
        IEnumerable<string> otherNames)
    {
        // Null is read as no name at all, and trimming first means a name of spaces is refused and
        // stray spaces do not count toward the thirty.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return "Give the room type a name.";
        if (n.Length > MaxNameLength) return $"A name can have up to {MaxNameLength} characters.";
        if (maxAdults < 1 || maxAdults > MaxGuests)
            return $"Adults must be between 1 and {MaxGuests}.";
        if (maxChildren < 0 || maxChildren > MaxGuests)
            return $"Children must be between 0 and {MaxGuests}.";
        if (nightItemId == Guid.Empty)
            return "Choose the Jaldevio Books item this room sells as.";
        // Compared trimmed and case-blind, so "Suite" and " suite " count as one name. The caller
        // leaves the type being edited out of otherNames, or it would clash with itself.
        if (otherNames.Any(o => string.Equals(o.Trim(), n, StringComparison.OrdinalIgnoreCase)))
            return "Another room type already has that name.";
        return null;
    }

    /// <summary><para>
    /// Why a stay will not be saved, as the words the screen shows a person.
    /// </para><para>
    /// <paramref name="others"/> is the room types the shared rooms are looked up in.
    /// A short stay can borrow an overnight type's rooms. Null means the stay is saved.
    /// </para></summary>
    public static string CheckStay(
        int stayHours, Guid? sharesRoomsWithTypeId, Guid? ownTypeId,
        IEnumerable<RoomType> others)
    {
        // Zero passes here and means overnight; the message speaks of one hour up because a person
        // picks Overnight rather than typing zero.
        if (stayHours < 0 || stayHours > MaxStayHours)
            return $"A short stay can be 1 to {MaxStayHours} hours. "
                 + "Choose Overnight for a night.";
        if (sharesRoomsWithTypeId == null) return null;       // an overnight type, or a short stay with rooms of its own
        // Only reached with a shared type set, so an overnight type that points at another type's
        // rooms is refused here.
        if (stayHours == 0)
            return "Only a short-stay type can use the rooms of another type. "
                 + "An overnight type has its own rooms.";
        // Both sides may be null for a type not yet saved; the shared id is not null by now, so
        // that case passes to the lookup.
        if (sharesRoomsWithTypeId == ownTypeId)
            return "A type cannot use its own rooms twice. Choose another type.";
        var target = others.FirstOrDefault(t => t.RoomTypeId == sharesRoomsWithTypeId);
        if (target == null)
            return "Choose the room type whose rooms this short stay uses.";
        // Sharing stays one step deep: a short stay borrows from an overnight type, never through
        // another short stay.
        if (target.IsShortStay)
            return $"{target.Name} is itself a short stay. Choose an overnight type.";
        return null;
    }

    /// <summary>
    /// Why a room will not be saved, as the words the screen shows a person, or null.
    ///
    /// A room number has up to ten characters. A room whose number has been shortened
    /// is one whose guests say two numbers for one room.
    /// </summary>
    public static string CheckRoomNumber(string number, IEnumerable<string> otherNumbers)
    {
        // Same trimming and case-blind match as room type names, so "12a" and "12A" are one room.
        var n = (number ?? "").Trim();
        if (n.Length == 0) return "Give the room a number.";
        if (n.Length > 10) return "A room number can have up to 10 characters.";
        if (otherNumbers.Any(o => string.Equals(o.Trim(), n, StringComparison.OrdinalIgnoreCase)))
            return "Another room already has that number.";
        return null;
    }
}
