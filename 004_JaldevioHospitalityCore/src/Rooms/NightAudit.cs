using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Rooms
{
    /// <summary>One folio's night.</summary>
    public sealed record NightPosted(Guid FolioId, string RoomNumber, string GuestName, long NetMinor);

    /// <summary>What the audit did to the hotel in one night, in the words the desk reads back.</summary>
    public sealed record NightAuditResult(
        DateOnly Night,
        DateOnly NextBusinessDate,
        IReadOnlyList<NightPosted> Posted,
        IReadOnlyList<string> NotPosted,
        IReadOnlyList<string> Overdue,
        IReadOnlyList<string> NotArrived)
    {
        /// <summary>The nights' rent the audit added — the house's day, in one number.</summary>
        public long TotalPostedMinor => Posted.Sum(p => p.NetMinor);
    }

    /// <summary>
    /// The night audit: one business date at a time, charged to its end.
    /// </summary>
    public static class NightAudit
    {
        /// <summary>
        /// Why the business date may not be audited, or null if it may.
        /// </summary>
        /// <remarks>
        /// The audit has one job: <b>close the date the front office has been working under</b>.
        /// <para>
        /// It may run for no other date, nor twice, nor leave a night missing between
        /// runs, because then someone's stay would quietly not be charged at all.
        /// </para>
        /// </remarks>
        public static string? Problem(BusinessDay day, DateOnly requested,
            IEnumerable<Booking> bookings)
        {
            // Only the current business date may be closed, whatever date the caller asks for.
            if (requested != day.Current)
                return $"The business date is {day.Current:dd MMM yyyy}. The audit runs for that date only.";
            if (day.LastAudited is { } last && last >= requested)
                return "That night has already been audited.";
            // DayNumber counts whole days, so a last audit on the 3rd and a request for the 5th
            // gives 2 and is refused.
            if (day.LastAudited is { } prev && requested.DayNumber - prev.DayNumber > 1)
                return "A night was skipped. Audit the missing night first.";
            return null;
        }

        /// <summary>
        /// Run the audit for the current business date over a hotel's bookings and folios.
        /// </summary>
        /// <remarks>
        /// For each in-house booking whose stay covers the night, post <b>its</b> rate under
        /// <b>its</b> plan.
        /// <para>
        /// A booking's nights are charged once. The folio carries which it has, so the audit can
        /// be run again without charging anyone twice.
        /// </para>
        /// </remarks>
        public static (NightAuditResult? Result, BusinessDay? Day, string? Problem) Run(
            BusinessDay day,
            IReadOnlyCollection<Booking> bookings,
            IReadOnlyCollection<Folio> folios,
            RateBook rates,
            Guid by, string byName, DateTimeOffset at,
            long catalogueVersion)
        {
            // Run always audits the current date, so this check only catches a repeated or skipped
            // night.
            var bad = Problem(day, day.Current, bookings);
            if (bad is not null) return (null, null, bad);

            var night = day.Current;
            var posted = new List<NightPosted>();
            var notPosted = new List<string>();
            var overdue = new List<string>();
            var notArrived = new List<string>();

            var byId = bookings.ToDictionary(b => b.BookingId);
            // Sorting by room number keeps the report in the order the desk walks the rooms.
            foreach (var folio in folios.Where(f => f.IsOpen).OrderBy(f => f.RoomNumber, StringComparer.OrdinalIgnoreCase))
            {
                if (!byId.TryGetValue(folio.BookingId, out var b) || b.Status != BookingStatus.CheckedIn)
                    continue; // settled earlier — or, if its booking is gone, not ours to charge

                // A departure on the audited night or earlier means the guest has no stay left to
                // charge.
                if (b.Departure <= night)
                {
                    // Should have left by now: reported, not charged.
                    overdue.Add($"Room {folio.RoomNumber}, {folio.GuestName}: was due to leave on {b.Departure:dd MMM}.");
                    continue;
                }
                // Checked after overdue, so a guest past departure is still reported even if
                // tonight was posted.
                if (folio.HasNight(night)) continue; // already had tonight

                var (item, rate, reason) = rates.Price(b, night);
                if (item is null || rate is null)
                {
                    notPosted.Add($"Room {folio.RoomNumber}, {folio.GuestName}: {reason}");
                    continue;
                }
                // The same date is passed as both ends, posting exactly one night.
                var posting = folio.PostNight(item, rate, night, night, by, byName, at, catalogueVersion);
                // Only postings the folio accepted count towards the total.
                if (posting.Ok) posted.Add(new NightPosted(folio.FolioId, folio.RoomNumber, folio.GuestName, rate.NetMinor));
                else notPosted.Add($"Room {folio.RoomNumber}, {folio.GuestName}: {posting.Problem}");
            }

            // Due to arrive but never turned up. Nothing posts; the desk has to decide what to do.
            foreach (var x in bookings
                .Where(b => b.Status == BookingStatus.Reserved && b.Arrival <= night)
                .OrderBy(b => b.Arrival))
                notArrived.Add($"{x.GuestName} (booking {x.Number}) was due on {x.Arrival:dd MMM}.");

            // The date moves on even when some rooms were not posted or guests are overdue; those
            // lists are the only record of them.
            var next = night.AddDays(1);
            // LastAudited becomes tonight, so the next run must be for the following date.
            return (new NightAuditResult(night, next, posted, notPosted, overdue, notArrived),
                    new BusinessDay(next, night), null);
        }
    }
}
