/*
 * Builds the housekeeping board for the business date and changes a room's housekeeping status.
 * BoardAsync reads the stored business date, the room types, the rooms and the bookings from
 * HoldingAsync, then pairs each room, sorted by number, with its checked-in booking. SetAsync
 * loads the room, asks Housekeeping.Problem whether the change is allowed, checks the note and
 * saves. It returns a message when it refuses and null when it succeeds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jaldevio.Hospitality.Core.Rooms
{
    /// <summary>Housekeeping and maintenance: what each room is, and who is in it now.</summary>
    public sealed class HousekeepingDesk
    {
        private readonly IRoomSetupStore setup;
        private readonly IBookingStore bookings;
        private readonly IBusinessDayStore days;
        private readonly TimeProvider time;

        public HousekeepingDesk(IRoomSetupStore setup, IBookingStore bookings,
            IBusinessDayStore days, TimeProvider time)
        { this.setup = setup; this.bookings = bookings; this.days = days; this.time = time; }

        public async Task<HousekeepingBoard> BoardAsync(CancellationToken ct = default)
        {
            // Falls back to the computer's local date when no business day has been stored yet.
            var day = (await days.GetAsync(ct))?.Current ?? DateOnly.FromDateTime(time.GetLocalNow().DateTime);
            var types = (await setup.RoomTypesAsync(true, ct)).ToDictionary(t => t.RoomTypeId);
            var rooms = await setup.RoomsAsync(false, ct);
            var inHouse = (await bookings.HoldingAsync(ct)).Where(b => b.Status == BookingStatus.CheckedIn).ToList();

            var cards = rooms.OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase).Select(r =>
            {
                // If several checked-in bookings name the same room, the first one found is shown.
                var guest = inHouse.FirstOrDefault(b => b.RoomId == r.RoomId);
                // A missing room type gives an empty name. The short-stay flag comes from the
                // guest's booked type, not from the room's own type.
                return new RoomCard(r, types.TryGetValue(r.RoomTypeId, out var type) ? type.Name : "", guest,
                    guest is not null && types.TryGetValue(guest.RoomTypeId, out var t) && t.IsShortStay);
            }).ToList();
            // Due-out rooms have a departure on or before the business date. For example, a
            // departure of 12 May on business date 12 May counts.
            return new HousekeepingBoard(day, cards,
                inHouse.Where(b => b.RoomId is not null && b.Departure <= day).Select(b => b.RoomId!.Value).ToHashSet());
        }

        /// <summary>Change a room's status. <paramref name="isSupervisor"/> lets cleaning back
        /// into service; everyone can say a room is dirty or out of order.</summary>
        public async Task<string?> SetAsync(Guid roomId, HousekeepingStatus to, string? note,
            bool isSupervisor, CancellationToken ct = default)
        {
            var room = await setup.GetRoomAsync(roomId, ct);
            if (room is null || !room.IsActive) return "That room no longer exists.";
            var why = Housekeeping.Problem(room.Status, to, isSupervisor);
            if (why is not null) return why;
            if (to == HousekeepingStatus.OutOfOrder && string.IsNullOrWhiteSpace(note))
                return "Say what is wrong with the room.";
            // The length limit applies even to statuses whose note is dropped on save.
            if (note is not null && note.Length > 120) return "The note can have up to 120 characters.";
            // Only OutOfOrder keeps its note; every other status saves a null note.
            await setup.SaveRoomAsync(Housekeeping.Set(room, to, to == HousekeepingStatus.OutOfOrder ? note : null), ct);
            return null;
        }
    }
}
