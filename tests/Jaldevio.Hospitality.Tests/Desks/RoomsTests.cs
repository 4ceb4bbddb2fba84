/*
 * Tests the hotel side: room setup, reservations, check-in, folios, charging a table to a room,
 * check-out, write-offs, housekeeping and the night audit. HotelAsync starts a database whose fake
 * clock reads 09:00 UTC on Day and opens that business day. SetUpAsync adds one room type with
 * four rooms and a rack plan. ReserveAsync and InHouseAsync build on these to give a reservation,
 * or a checked-in guest with the arrival night posted. The business day moves forward only through
 * NightAuditDesk.RunAsync, which is what makes no-shows, departures and later nights fall due.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.Extensions.Time.Testing;
using static Jaldevio.Hospitality.Tests.Support.Till;

namespace Jaldevio.Hospitality.Tests.Desks;

public class RoomsTests
{
    /// <summary>
    /// The first business day of every hotel test. The clock set in HotelAsync is the morning of
    /// the same date, so the two agree.
    /// </summary>
    internal static readonly DateOnly Day = new(2026, 3, 10);

    /// <summary>A hotel whose clock reads the morning of <see cref="Day"/>, the business day it starts on.</summary>
    internal static async Task<TestDatabase> HotelAsync()
    {
        // A FakeTimeProvider fixes the current time, so the desks read the same date on every run.
        var till = new TestDatabase(time: new FakeTimeProvider(new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero)));
        await till.Get<IBusinessDayStore>().StartAsync(Day, default);
        return till;
    }

    /// <summary>A "Double" type sold as a room-night service, rooms 101-103 and 105, a rack rate of 800.00.</summary>
    internal static async Task<(Guid Type, Guid Plan)> SetUpAsync(TestDatabase till)
    {
        // The night item's own price of 1_000.00 does not set the room charge; folios later show
        // the plan's 80_000 per night.
        var night = await till.ItemAsync("Room night", 1_000m, service: true);
        var desk = till.Get<RoomSetupDesk>();
        Assert.Null(await desk.SaveTypeAsync(null, "Double", 2, 1, night.ItemId));
        var type = Assert.Single((await desk.BoardAsync()).Types).RoomTypeId;
        // The range 101-103 plus 105 expands to four rooms, and the null in the answer means no
        // problem.
        Assert.Equal((4, (string?)null), await desk.AddRoomsAsync(type, "101-103, 105", "1"));
        // The rack rate is 80_000 minor, which is 800.00 a night.
        Assert.Null(await desk.SavePlanAsync(null, type, "Rack", 80_000, null, null, 127));
        return (type, Assert.Single((await desk.BoardAsync()).Plans).RatePlanId);
    }

    internal static async Task<Booking> ReserveAsync(TestDatabase till, Guid type, Guid? plan, string guest = "Grace", int nights = 2)
    {
        // Departure is nights after Day, so the default stay covers Day and the night after it.
        var answer = await till.Get<FrontDeskDesk>().ReserveAsync(guest, "0772000000", null, Day, Day.AddDays(nights), type, 2, 0,
            plan, BookingSource.Phone, null, null);
        Assert.True(answer.Ok, answer.Problem);
        return answer.Booking!;
    }

    /// <summary>Reserves, checks in to the first room offered and posts the arrival night, as the front desk does.</summary>
    internal static async Task<FolioDetail> InHouseAsync(TestDatabase till)
    {
        var (type, plan) = await SetUpAsync(till);
        var booking = await ReserveAsync(till, type, plan);
        var desk = till.Get<FrontDeskDesk>();
        // The first room that RoomsForAsync offers is the one used.
        var room = (await desk.RoomsForAsync(booking.BookingId))[0].Room;
        Assert.Null(await desk.CheckInAsync(booking.BookingId, room.RoomId,
            new GuestRegistration("Grace", "UG", IdType.NationalId, "CM123", "0772000000", null!, null!, booking.Departure), null));
        var folios = till.Get<FolioDesk>();
        // This posts Day's 80_000 to the folio, so the first night audit finds nothing more to
        // post.
        Assert.Null(await folios.PostArrivalChargeAsync(booking.BookingId, Ann));
        return (await folios.DetailForBookingAsync(booking.BookingId))!;
    }

    [Fact]
    public async Task Room_type_rooms_from_a_range_and_a_rate_plan_are_set_up()
    {
        using var till = await HotelAsync();
        await SetUpAsync(till);

        var board = await till.Get<RoomSetupDesk>().BoardAsync();
        Assert.Equal(["101", "102", "103", "105"], board.Rooms.Select(r => r.Number));
        Assert.Equal((80_000, "Room night"), (board.Plans[0].RateMinor, board.Items[board.Types[0].NightItemId].Name));
    }

    [Fact]
    public async Task A_stay_is_quoted_and_reserved()
    {
        using var till = await HotelAsync();
        var (type, plan) = await SetUpAsync(till);
        var desk = till.Get<FrontDeskDesk>();
        // All four rooms are free on both nights before booking, and one reservation lowers
        // MinFree to 3.
        Assert.Equal(4, (await desk.QuoteAsync(type, Day, Day.AddDays(2))).MinFree);

        var booking = await ReserveAsync(till, type, plan);

        Assert.Equal(3, (await desk.QuoteAsync(type, Day, Day.AddDays(2))).MinFree);
        // The new reservation appears among the day's arrivals.
        Assert.Equal((BookingStatus.Reserved, "Grace"), (booking.Status, Assert.Single((await desk.BoardAsync()).Arrivals).GuestName));
    }

    [Fact]
    public async Task Check_in_opens_the_folio_with_its_arrival_night()
    {
        using var till = await HotelAsync();

        var detail = await InHouseAsync(till);

        Assert.Equal(BookingStatus.CheckedIn, detail.Booking.Status);
        Assert.True(detail.Folio.HasNight(Day));
        Assert.Equal(80_000, detail.Quote.TotalMinor);
        var room = await till.Get<IRoomSetupStore>().GetRoomAsync(detail.Folio.RoomId, default);
        Assert.Equal(HousekeepingStatus.Occupied, room!.Status);
        Assert.Equal(detail.Folio.FolioId, Assert.Single(await till.Get<FolioDesk>().InHouseAsync()).FolioId);
    }

    [Fact]
    public async Task A_booking_is_cancelled_with_a_reason_and_a_guest_who_never_came_is_a_no_show()
    {
        using var till = await HotelAsync();
        var (type, plan) = await SetUpAsync(till);
        var (gone, late) = (await ReserveAsync(till, type, plan, "Gone"), await ReserveAsync(till, type, plan, "Late"));
        var desk = till.Get<FrontDeskDesk>();

        // A blank reason is refused.
        Assert.Equal("Say why the booking is cancelled.", await desk.CancelAsync(gone.BookingId, " ", null));
        Assert.Null(await desk.CancelAsync(gone.BookingId, "Plans changed", null));
        // While the business day is still the arrival date, a no-show is refused. After the audit
        // moves the day on, it is accepted.
        Assert.Equal("The guest can still arrive today. A no-show is marked after the arrival date.", await desk.NoShowAsync(late.BookingId, null, null));
        Assert.True((await till.Get<NightAuditDesk>().RunAsync(Ann)).Ok);
        Assert.Null(await desk.NoShowAsync(late.BookingId, null, null));

        var bookings = till.Get<IBookingStore>();
        Assert.Equal(BookingStatus.Cancelled, (await bookings.GetAsync(gone.BookingId, default))!.Item.Status);
        Assert.Equal(BookingStatus.NoShow, (await bookings.GetAsync(late.BookingId, default))!.Item.Status);
        // Neither the cancelled nor the no-show booking holds a room any more, so all four are
        // free for the second night.
        Assert.Equal(4, (await desk.QuoteAsync(type, Day.AddDays(1), Day.AddDays(2))).MinFree);
    }

    [Fact]
    public async Task Folio_takes_a_night_an_extra_a_reversal_and_a_discount()
    {
        using var till = await HotelAsync();
        var detail = await InHouseAsync(till);
        var folios = till.Get<FolioDesk>();
        var id = detail.Folio.FolioId;
        var soda = await till.ItemAsync("Soda", 20m);

        // The second night is posted early and then reversed with Boss's approval, which nets to
        // zero but leaves a reversal line.
        Assert.Null(await folios.PostNightAsync(id, Day.AddDays(1), Ann));
        Assert.Null(await folios.AddExtraAsync(id, soda, 2m, "minibar", Ann));
        var lines = (await folios.DetailAsync(id))!.Folio.Lines;
        Assert.Null(await folios.ReverseAsync(id, lines.Single(l => l.NightDate == Day.AddDays(1)).LineId, "posted early", Boss, Ann));
        var sodaLine = lines.Single(l => l.Name == "Soda").LineId;
        // A discount of 10 on the 4_000 soda line (2 × 20.00) leaves 3_600 in the total, a 10
        // percent cut. Lowering the discount to 1 without an approver is refused.
        Assert.Null(await folios.DiscountAsync(id, sodaLine, 10m, Boss, "regular", default));
        Assert.Equal("Reducing an approved discount needs a supervisor or manager.", await folios.DiscountAsync(id, sodaLine, 1m, null, "typo", default));

        var after = (await folios.DetailAsync(id))!;
        // 80_000 for the arrival night, 0 for the reversed night and 3_600 for the soda.
        Assert.Equal(80_000 + 3_600, after.Quote.TotalMinor);
        Assert.Contains(after.Folio.Lines, l => l.ReversesLineId is not null);
    }

    [Fact]
    public async Task A_tables_lines_are_charged_to_an_in_house_guests_folio()
    {
        using var till = await HotelAsync();
        var detail = await InHouseAsync(till);
        var (order, _, _, _) = await RestaurantTests.SentAsync(till);
        var charge = till.Get<RoomChargeDesk>();
        // Looking up room 101 finds the single in-house guest.
        var guest = Assert.Single(await charge.GuestsAsync("101"));

        // The whole table goes on the folio: 80_000 for the night plus 20_000 for food and drink.
        // Every line that is not a night points back at the order, and the order counts as
        // finished.
        Assert.Null(await charge.ChargeAsync(order.OrderId, guest.FolioId, null!, null, Ann));

        var folio = (await till.Get<FolioDesk>().DetailAsync(detail.Folio.FolioId))!;
        Assert.Equal(80_000 + 20_000, folio.Quote.TotalMinor);
        Assert.All(folio.Folio.Lines.Where(l => l.Source != ChargeSource.RoomNight), l => Assert.Equal(order.OrderId, l.SourceOrderId));
        Assert.True((await till.Get<DiningDesk>().GetAsync(order.OrderId)).Order!.IsFinished);
    }

    [Fact]
    public async Task Check_out_with_payment_stores_the_sale_and_leaves_the_room_dirty()
    {
        using var till = await HotelAsync();
        var shift = await till.ShiftAsync();
        var detail = await InHouseAsync(till);

        // 100_000 cash against the 80_000 folio gives 20_000 change. The room becomes VacantDirty
        // and the guest leaves the in-house list.
        var outcome = await till.Get<FolioDesk>().CheckOutAsync(detail.Folio.FolioId,
            [new PaymentEntry(PaymentMethod.Cash, 100_000)], shift.ShiftId, Ann);

        Assert.True(outcome.Ok, outcome.Problem);
        var sale = await till.Get<ISaleStore>().GetAsync(outcome.Sale!.ReceiptNo);
        Assert.Equal((80_000, 20_000), (sale!.Totals.TotalMinor, sale.ChangeMinor));
        Assert.Equal(HousekeepingStatus.VacantDirty, (await till.Get<IRoomSetupStore>().GetRoomAsync(detail.Folio.RoomId, default))!.Status);
        Assert.Empty(await till.Get<FolioDesk>().InHouseAsync());
    }

    [Fact]
    public async Task A_balance_is_written_off_only_with_a_reason_and_an_approver()
    {
        using var till = await HotelAsync();
        var shift = await till.ShiftAsync();
        var detail = await InHouseAsync(till);
        var folios = till.Get<FolioDesk>();
        PaymentEntry[] part = [new(PaymentMethod.Cash, 30_000)];

        // Without an approver the write-off is refused. With Boss, the folio closes while the sale
        // records only the 30_000 actually paid.
        Assert.Equal("A write-off needs a manager's approval.", (await folios.WriteOffAsync(detail.Folio.FolioId, part, shift.ShiftId, "left", null, Ann)).Problem);
        var outcome = await folios.WriteOffAsync(detail.Folio.FolioId, part, shift.ShiftId, "Guest left without paying", Boss, Ann);

        Assert.True(outcome.Ok, outcome.Problem);
        var folio = (await folios.DetailAsync(detail.Folio.FolioId))!.Folio;
        Assert.False(folio.IsOpen);
        Assert.Equal(30_000, (await till.Get<ISaleStore>().GetAsync(outcome.Sale!.ReceiptNo))!.Payments.Sum(p => p.AmountMinor));
    }

    [Fact]
    public async Task Housekeeping_board_cleans_a_room_and_takes_one_out_of_order()
    {
        using var till = await HotelAsync();
        var detail = await InHouseAsync(till);
        var shift = await till.ShiftAsync();
        Assert.True((await till.Get<FolioDesk>().CheckOutAsync(detail.Folio.FolioId, [new PaymentEntry(PaymentMethod.Cash, 80_000)], shift.ShiftId, Ann)).Ok);
        var desk = till.Get<HousekeepingDesk>();
        var board = await desk.BoardAsync();
        // After the one check-out on Day, one room is waiting to be cleaned.
        Assert.Equal((Day, 1), (board.Day, board.ToClean));
        var (dirty, other) = (board.Rooms.Single(r => r.Room.RoomId == detail.Folio.RoomId).Room, board.Rooms.First(r => r.Room.RoomId != detail.Folio.RoomId).Room);

        // Cleaning needs no supervisor. Taking a room out of order needs a note, which is kept as
        // StatusNote.
        Assert.Null(await desk.SetAsync(dirty.RoomId, HousekeepingStatus.VacantClean, null, isSupervisor: false));
        Assert.Equal("Say what is wrong with the room.", await desk.SetAsync(other.RoomId, HousekeepingStatus.OutOfOrder, "", true));
        Assert.Null(await desk.SetAsync(other.RoomId, HousekeepingStatus.OutOfOrder, "Leaking tap", true));

        var rooms = (await desk.BoardAsync()).Rooms.ToDictionary(r => r.Room.RoomId, r => r.Room);
        Assert.Equal((HousekeepingStatus.VacantClean, HousekeepingStatus.OutOfOrder, "Leaking tap"),
            (rooms[dirty.RoomId].Status, rooms[other.RoomId].Status, rooms[other.RoomId].StatusNote));
    }

    [Fact]
    public async Task Housekeeping_board_marks_only_the_rooms_whose_guest_leaves_today()
    {
        using var till = await HotelAsync();
        var detail = await InHouseAsync(till);                 // Grace leaves in two nights
        var desk = till.Get<FrontDeskDesk>();
        var sam = await ReserveAsync(till, detail.Booking.RoomTypeId, detail.Booking.RatePlanId, "Sam", nights: 1);
        var room = (await desk.RoomsForAsync(sam.BookingId))[0].Room;
        Assert.Null(await desk.CheckInAsync(sam.BookingId, room.RoomId,
            new GuestRegistration("Sam", "UG", IdType.NationalId, "CM456", "0772000001", null!, null!, sam.Departure), null));
        // The audit moves the day to Day+1, the one-night guest's departure, so only that room is
        // leaving today; the first guest stays until Day+2.
        Assert.True((await till.Get<NightAuditDesk>().RunAsync(Ann)).Ok);

        Assert.Equal([room.RoomId], (await till.Get<HousekeepingDesk>().BoardAsync()).LeavingToday);
    }

    [Fact]
    public async Task Night_audit_previews_posts_the_night_moves_the_day_and_keeps_its_history()
    {
        using var till = await HotelAsync();
        var detail = await InHouseAsync(till);
        var audit = till.Get<NightAuditDesk>();

        var preview = await audit.PreviewAsync();
        Assert.True(preview.CanRun, preview.Problem);
        Assert.Empty(preview.Result!.Posted);                  // the arrival night is already on the folio
        var run = await audit.RunAsync(Ann);
        Assert.True(run.Ok, run.Problem);
        // The first run moves the business day to Day+1.
        Assert.Equal(Day.AddDays(1), (await audit.TodayAsync(default)).Current);

        var next = await audit.RunAsync(Ann);                  // the next night posts the second night
        // The second run posts 80_000 for the second night, bringing the folio to 160_000.
        Assert.Equal(80_000, next.Result!.TotalPostedMinor);
        Assert.Equal(160_000, (await till.Get<FolioDesk>().DetailAsync(detail.Folio.FolioId))!.Quote.TotalMinor);
        // Giving the store the second run's result again, for a day that has already been passed,
        // is rejected with ConcurrencyConflictException.
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => till.Get<IFrontDeskStore>().RunNightAuditAsync(
            new BusinessDay(Day.AddDays(2), Day.AddDays(1)), [], next.Result, Ann.Name, default, default));
        // History lists the audited nights newest first.
        Assert.Equal([Day.AddDays(1), Day], (await audit.HistoryAsync(10)).Select(h => h.Night));
    }
}
