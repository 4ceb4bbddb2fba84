
namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// The Rooms screen of the Setup area: the room types, room numbers and rate plans these
/// tills sell, held here for the tills that book them. Needs no till pairing - only the
/// account has to be connected, because room types are sold as Jaldevio Books services and
/// turnover is booked to Jaldevio Books. Child of <see cref="SetupDesk"/> in structure, not
/// in authority: changes here do not unlock a till. UI-framework-free.
/// </summary>
public sealed class RoomSetupDesk
{
    private IRoomSetupStore store;
    private IBookingStore bookings;
    private ICatalogueStore catalogue;

    public RoomSetupDesk(IRoomSetupStore setup, IBookingStore bookings, ICatalogueStore catalogue)
    {
        store = setup;
        this.bookings = bookings;
        this.catalogue = catalogue;
    }

    // --- the board: the three lists side by side, switched-off rows after the live ones --

    public async Task<RoomSetupBoard> BoardAsync(CancellationToken ct = default)
    {
        // "includeInactive: true" includes switched-off rows; ordering by the negated IsActive puts live rows
        // first, because false sorts before true.
        var types = (await store.RoomTypesAsync(includeInactive: true, ct))
            .OrderBy(t => !t.IsActive).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var rooms = (await store.RoomsAsync(includeInactive: true, ct))
            .OrderBy(r => !r.IsActive).ThenBy(r => r.Number, NumberOrder.Instance).ToList();
        var plans = (await store.RatePlansAsync(includeInactive: true, ct))
            .OrderBy(p => !p.IsActive).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Every type's night, fetched once, so the list can say what it sells as.
        var nights = (await catalogue.FindByIdsAsync(types.Select(t => t.NightItemId).Distinct().ToList(), ct))
            .ToDictionary(i => i.ItemId);
        return new RoomSetupBoard(types, rooms, plans, nights);
    }

    /// <summary>Ticked Jaldevio Books items to choose as the nights. Empty text shows the
    /// first page, so the picker is useful before anything is typed.</summary>
    public Task<IReadOnlyList<CatalogueEntry>> SearchItemsAsync(string text, CancellationToken ct = default)
        => catalogue.SearchServicesAsync((text ?? "").Trim(), 20, ct);

    /// <summary>The shop's catalogue keeps stock, and a room night is not something it has
    /// units of: turning one on would start counting them down and taking it off the
    /// shelf. Null when the item is a service; the sentence the cash-up paper asks for
    /// when it is not, so the same mistake reads the same in both places.</summary>
    public static string? StockedProblem(CatalogueEntry item)
        => item.OnHand is null
            ? null
            : item.Name + " is a stocked item. A room night is a service, not stock. In Jaldevio Books create the item as a Service (stock not tracked), sync, and choose that one.";

    // --- room types -----------------------------------------------------------------

    public Task<string?> SaveTypeAsync(Guid? typeId, string name, int adults, int children, Guid nightItemId, CancellationToken ct = default)
        => SaveTypeAsync(typeId, name, adults, children, nightItemId, stayHours: 0, sharesRoomsWithTypeId: null, ct);

    public async Task<string?> SaveTypeAsync(Guid? typeId, string name, int adults, int children, Guid nightItemId,
        int stayHours, Guid? sharesRoomsWithTypeId, CancellationToken ct = default)
    {
        var all = await store.RoomTypesAsync(includeInactive: true, ct);
        // A null typeId means a new type; an id that no longer matches a stored type is refused
        // rather than saved as new.
        var existing = typeId is null ? null : all.FirstOrDefault(t => t.RoomTypeId == typeId);
        if (typeId is not null && existing is null)
            return "That room type is no longer there. Close this and try again.";

        var complaint = SetupRules.CheckRoomType(name, adults, children, nightItemId,
            all.Where(t => t.RoomTypeId != typeId).Select(t => t.Name));
        if (complaint is not null)
            return complaint;
        var stayComplaint = SetupRules.CheckStay(stayHours, sharesRoomsWithTypeId, existing?.RoomTypeId, all);
        if (stayComplaint is not null)
            return stayComplaint;

        // The two flags a type's identity hangs on. A type with its own rooms cannot
        // become a short stay in place - every room would suddenly be wrong - and a
        // type that already has guests or bookings must not change shape under them.
        if (existing is not null && (!existing.IsShortStay && stayHours > 0))
        {
            // Only rooms that are switched on count here, so a type whose rooms are all switched
            // off may still become a short stay.
            var rooms = await store.RoomsAsync(includeInactive: false, ct);
            if (rooms.Any(r => r.RoomTypeId == existing.RoomTypeId))
                return existing.Name + " has its own rooms, so it is an overnight type. Make a new short-stay type that uses its rooms instead.";
        }
        // Runs on a change either way, overnight to short stay or back, and only when bookings or
        // guests in house hold this type. A type whose flag is unchanged skips the booking fetch.
        if (existing is not null && existing.IsShortStay != stayHours > 0)
        {
            var holding = await bookings.HoldingAsync(ct);
            if (holding.Any(b => b.RoomTypeId == existing.RoomTypeId))
                return existing.Name + " has bookings or guests in house, so its stay length cannot change now.";
        }

        var item = (await catalogue.FindByIdsAsync(new[] { nightItemId }, ct)).FirstOrDefault();
        if (item is null)
            return "That item is not in this till's catalogue. Sync with Jaldevio Books, then choose it again.";
        if (!item.IsActive)
            return item.Name + " is switched off in Jaldevio Books. Choose another item.";
        // Keeping the night item the type already sells is let through even if it is now stocked,
        // so an old type can still be renamed; only a newly chosen item has to pass the stock
        // check.
        if (nightItemId != existing?.NightItemId)       // keeping the one the type already sells needs no stock check to pass
        {
            var stocked = StockedProblem(item);
            if (stocked is not null)
                return stocked;
        }

        await store.SaveRoomTypeAsync(new RoomType(
            existing?.RoomTypeId ?? Guid.NewGuid(), name.Trim(), adults, children, nightItemId, existing?.IsActive ?? true,
            stayHours, stayHours > 0 ? sharesRoomsWithTypeId : null), ct);
        return null;
    }

    /// <summary>
    /// Switching a type off parks it like a night on hold: it sells nothing new and its
    /// rooms are not bookable. Refused while a room still has that type, so nothing that
    /// exists points at a type nobody can choose any more.
    /// </summary>
    public async Task<string?> SetTypeActiveAsync(Guid typeId, bool active, CancellationToken ct = default)
    {
        var all = await store.RoomTypesAsync(includeInactive: true, ct);
        var type = all.FirstOrDefault(t => t.RoomTypeId == typeId);
        if (type is null) return "That room type is no longer there.";
        // Asking for the state the type already has is a success that writes nothing.
        if (type.IsActive == active) return null;
        if (!active)
        {
            // Checked in this order: live rooms of the type, then switched-on types that share its
            // rooms, then held bookings. The first one that fails is the message shown.
            if ((await store.RoomsAsync(includeInactive: false, ct)).Any(r => r.RoomTypeId == typeId))
                return type.Name + " still has rooms in use. Switch those rooms off first.";
            var sharing = (await store.RoomTypesAsync(includeInactive: false, ct))
                .FirstOrDefault(t => t.SharesRoomsWithTypeId == typeId);
            if (sharing is not null)
                return $"{sharing.Name} uses the rooms of {type.Name}. Switch {sharing.Name} off first.";
            if ((await bookings.HoldingAsync(ct)).Any(b => b.RoomTypeId == typeId))
                return type.Name + " has bookings or guests in house. Let them check out or cancel them first.";
        }
        await store.SaveRoomTypeAsync(type with { IsActive = active }, ct);
        return null;
    }

    // --- rooms ----------------------------------------------------------------------

    /// <summary>One room by hand, or several from <c>1-3, 7, 9-10</c>. Nothing is written
    /// when any of them is wrong.</summary>
    public async Task<(int Added, string? Problem)> AddRoomsAsync(Guid typeId, string numbersText, string? floor, CancellationToken ct = default)
    {
        if ((await store.RoomTypesAsync(includeInactive: false, ct)).FirstOrDefault(t => t.RoomTypeId == typeId) is null)
            return (0, "Choose a room type that is switched on.");
        var (numbers, expandProblem) = RoomNumbers.Expand(numbersText);
        if (expandProblem is not null)
            return (0, expandProblem);

        // Switched-off rooms are included, so a new room can never reuse the number of a room that
        // was only switched off.
        var used = (await store.RoomsAsync(includeInactive: true, ct)).Select(r => r.Number).ToList();
        // Every number is checked before anything is saved. A bad number anywhere in the range
        // leaves no rooms added. Numbers repeated within the same text are not checked against
        // each other.
        foreach (var number in numbers)
        {
            var problem = SetupRules.CheckRoomNumber(number, used);
            if (problem is not null)
                return (0, problem);       // nothing has been written yet
        }

        // Blank or whitespace-only floor text is stored as null.
        var cleanedFloor = string.IsNullOrWhiteSpace(floor) ? null : floor.Trim();
        if (cleanedFloor is not null && cleanedFloor.Length > 10)
            return (0, "A floor can have up to 10 characters.");

        // Writes one room at a time with no surrounding transaction, so a store failure partway
        // through leaves the earlier rooms saved.
        foreach (var number in numbers)
            await store.SaveRoomAsync(
                new Room(Guid.NewGuid(), number, typeId, cleanedFloor, HousekeepingStatus.VacantClean, true), ct);
        return (numbers.Count, null);
    }

    public async Task<string?> SaveRoomAsync(Guid roomId, string number, Guid typeId, string? floor, CancellationToken ct = default)
    {
        var all = await store.RoomsAsync(includeInactive: true, ct);
        var room = all.FirstOrDefault(r => r.RoomId == roomId);
        if (room is null)
            return "That room is no longer there.";

        // The room's own number is left out of the comparison, so saving it unchanged is not taken
        // as a duplicate.
        var complaint = SetupRules.CheckRoomNumber(number, all.Where(r => r.RoomId != roomId).Select(r => r.Number));
        if (complaint is not null)
            return complaint;

        var types = await store.RoomTypesAsync(includeInactive: false, ct);
        if (!types.Any(t => t.RoomTypeId == typeId))
            return "Choose a room type that is switched on.";
        // The length is checked before trimming, so a floor padded with spaces past 10 characters
        // is refused even when the trimmed text would fit.
        if (floor is not null && floor.Length > 10)
            return "A floor can have up to 10 characters.";

        // A room mid-stay cannot silently turn into a different sort of room beneath the
        // guest sleeping in it.
        if (typeId != room.RoomTypeId && await IsInUseAsync(room, ct))
            return $"Room {room.Number} has a guest or a booking, so its type cannot change now.";

        await store.SaveRoomAsync(room with { Number = number.Trim(), RoomTypeId = typeId, Floor = string.IsNullOrWhiteSpace(floor) ? null : floor.Trim() }, ct);
        return null;
    }

    public async Task<string?> SetRoomActiveAsync(Guid roomId, bool active, CancellationToken ct = default)
    {
        var all = await store.RoomsAsync(includeInactive: true, ct);
        var room = all.FirstOrDefault(r => r.RoomId == roomId);
        if (room is null) return "That room is no longer there.";
        if (room.IsActive == active) return null;
        if (!active && await IsInUseAsync(room, ct))
            return $"Room {room.Number} has a guest or a booking. Check the guest out or move the booking first.";
        // A room cannot come back on under a switched-off type, which matches the rule that a type
        // is only switched off once it has no rooms in use.
        if (active && !(await store.RoomTypesAsync(includeInactive: false, ct)).Any(t => t.RoomTypeId == room.RoomTypeId))
            return $"Its room type is switched off. Switch the room type on first.";

        await store.SaveRoomAsync(room with { IsActive = active }, ct);
        return null;
    }

    /// <summary>A room is in use when a guest is in it or a booking is holding it.</summary>
    private async Task<bool> IsInUseAsync(Room room, CancellationToken ct)
    {
        // Occupied status counts on its own, so a guest in house with no booking row still blocks
        // the change.
        return room.Status == HousekeepingStatus.Occupied
            || (await bookings.HoldingAsync(ct)).Any(b => b.RoomId == room.RoomId);
    }

    // --- rate plans -----------------------------------------------------------------

    public async Task<string?> SavePlanAsync(Guid? planId, Guid typeId, string name, long rateMinor,
        DateOnly? from, DateOnly? to, int daysMask, CancellationToken ct = default)
    {
        var problem = RateRules.CheckPlan(name, rateMinor, from, to, daysMask);
        if (problem is not null) return problem;
        if ((await store.RoomTypesAsync(includeInactive: false, ct)).All(t => t.RoomTypeId != typeId))
            return "Choose a room type that is switched on.";
        var all = await store.RatePlansAsync(includeInactive: true, ct);
        var existing = planId is null ? null : all.FirstOrDefault(p => p.RatePlanId == planId);
        if (planId is not null && existing is null)
            return "That rate plan is no longer there.";
        // Two plans called the same thing would both match in the till and the price
        // would depend on which one sorts first.
        if (all.Any(p => p.RatePlanId != planId
                      && p.RoomTypeId == typeId
                      && string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return "This room type already has a rate plan with that name.";
        await store.SaveRatePlanAsync(new RatePlan(
            existing?.RatePlanId ?? Guid.NewGuid(), typeId, name.Trim(), rateMinor, from, to, daysMask & RateRules.AllDays, existing?.IsActive ?? true), ct);
        return null;
    }

    public async Task<string?> SetPlanActiveAsync(Guid planId, bool active, CancellationToken ct = default)
    {
        var plan = (await store.RatePlansAsync(includeInactive: true, ct)).FirstOrDefault(p => p.RatePlanId == planId);
        if (plan is null) return "That rate plan is no longer there.";
        // Switching a plan off or on is never refused, since bookings are not checked against
        // plans here. A plan already in the requested state is not written again.
        if (plan.IsActive != active) await store.SaveRatePlanAsync(plan with { IsActive = active }, ct);
        return null;
    }

    /// <summary>Numeric-aware name order for room numbers, so 2 sorts before 10.</summary>
    private sealed class NumberOrder : IComparer<string>
    {
        public static readonly NumberOrder Instance = new();
        public int Compare(string? a, string? b)
        {
            var na = int.TryParse(a, out var x);
            var nb = int.TryParse(b, out var y);
            if (na && nb) return x.CompareTo(y);
            // Numeric room numbers sort before text ones, so "12" comes ahead of "A1"; two text
            // numbers compare ignoring case, and two numeric ones compare by value, so "2" sorts
            // before "10".
            if (na != nb) return na ? -1 : 1;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
