using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.App.ViewModels;

// The view-ready shapes for the Setup screen's lists. Everything a row SHOWS is
// decided here — names, "2 adults, 1 child", switched-off wording — so the
// screen's XAML only displays what it is given.

public sealed record RoomTypeRow(Guid Id, string Name, int Adults, int Children,
                                 Guid ItemId, string ItemText, int Rooms, bool IsActive,
                                 int StayHours = 0, Guid? SharesWithId = null,
                                 string SharesWithName = "")
{
    // A short stay lasts some hours; stored hours rather than a name, so an
    // operator who renames "3hrs" to "Day rate" loses nothing.
    public bool IsShortStay => StayHours > 0;

    /// <summary>
    /// For example, 3 hours gives "Short stay, 3 hours", and 1 hour gives the singular "hour".
    /// </summary>
    public string StayText => IsShortStay
        ? $"Short stay, {StayHours} {(StayHours == 1 ? "hour" : "hours")}"
        : "Overnight";

    // What a till sees: the name, marked plainly while it is switched off.
    public string Text => IsActive ? Name : Name + "  (switched off)";

    /// <summary>
    /// Children appear only when above zero. Adults are always shown, so 0 reads "0 adults". For
    /// example, 2 and 1 give "2 adults, 1 child".
    /// </summary>
    public string GuestsText =>
        (Adults == 1 ? "1 adult" : Adults + " adults")
        + (Children > 0 ? (Children == 1 ? ", 1 child" : ", " + Children + " children") : "");

    // A type that shares another type's rooms has none of its own to count.
    public string RoomsText => SharesWithId.HasValue
        ? "Uses rooms of " + SharesWithName
        : Rooms == 1 ? "1 room" : Rooms + " rooms";

    /// <summary>
    /// For example, "Overnight  ·  Sold as Room night (…) a night".
    /// </summary>
    public string SoldAsText => $"{StayText}  ·  Sold as {ItemText}";

    /// <summary>
    /// Builds a row from a stored type. A missing sale item still gives a row, with fallback
    /// wording in place of the price. If the shared type's name is not found or no names are
    /// passed, SharesWithName stays "".
    /// </summary>
    public static RoomTypeRow From(Core.Rooms.RoomType t, int rooms,
        IReadOnlyDictionary<Guid, CatalogueEntry> items,
        IReadOnlyDictionary<Guid, string>? typeNames = null) =>
        new(t.RoomTypeId, t.Name, t.MaxAdults, t.MaxChildren,
            t.NightItemId,
            // The night's charge is whatever its sale line is priced at right now,
            // not the type's snapshot of when the link was last saved.
            items.TryGetValue(t.NightItemId, out var item)
                ? $"{item.Name} ({Core.Sales.MoneyText.Format(Core.MinorUnits.ToMinor(item.Price))} {(t.IsShortStay ? "a stay" : "a night")})"
                : "an item that is no longer in the catalogue",
            rooms, t.IsActive, t.StayHours,
            t.SharesRoomsWithTypeId,
            t.SharesRoomsWithTypeId is Guid sharedId && typeNames is not null
                ? typeNames.GetValueOrDefault(sharedId, "")
                : "");
}

public sealed record SetupRoomRow(Guid Id, string Number, Guid TypeId, string TypeName,
                                  string Floor, string StatusText, bool IsActive)
{
    public string Text => IsActive ? Number : Number + "  (switched off)";

    /// <summary>
    /// An empty floor shows nothing at all, rather than a bare "Floor ".
    /// </summary>
    public string FloorText => Floor.Length == 0 ? "" : "Floor " + Floor;

    /// <summary>
    /// Floor may be null on the room; it becomes "" so FloorText can test Length. Any status not
    /// listed, including values added later, shows as "Out of order".
    /// </summary>
    public static SetupRoomRow From(Room r, string typeName) => new(
        r.RoomId, r.Number, r.RoomTypeId, typeName, r.Floor ?? "",
        r.Status switch
        {
            HousekeepingStatus.VacantClean => "Ready",
            HousekeepingStatus.VacantDirty => "To clean",
            HousekeepingStatus.Occupied => "Occupied",
            _ => "Out of order",
        },
        r.IsActive);
}
