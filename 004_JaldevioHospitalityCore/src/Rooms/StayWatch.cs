#pragma warning disable 1591

namespace Jaldevio.Hospitality.Core.Rooms;

// Who has stayed past when they should go, and how far.
//
// The departure is the date and the checkout time together. A guest who stays late is
// still on their departure date; what separates a late checkout from a past-due one is
// the time.
//
// Four levels of lateness, because what needs watching differs by an order of
// magnitude. An hour late is a guest keeping a receptionist talking. A night is a
// second bill somebody else is waiting for.

/// <summary>
/// One guest still in the house when they should have gone.
///
/// Computed rather than stored. How late somebody is, is what it looks like at one
/// moment, and it must not be wrong at the next one.
/// </summary>
public sealed record Overstay(
    Guid     FolioId,
    string   RoomNumber,
    string   GuestName,
    int      Level,
    TimeSpan Late)
{
    /// <summary>"45 min", "2 h 10 min", "1 day 5 h".</summary>
    public string LateText
    {
        get
        {
            // Past a day the minutes drop out: 29 h 10 min reads "1 day 5 h".
            if (Late.TotalHours >= 24) return $"{(int)Late.TotalDays} day{((int)Late.TotalDays == 1 ? "" : "s")} {Late.Hours} h";
            if (Late.TotalHours >= 1)  return $"{(int)Late.TotalHours} h {Late.Minutes} min";
            // At least 1, so a few seconds late never reads "0 min".
            return $"{Math.Max(1, (int)Late.TotalMinutes)} min";
        }
    }
}

public static class StayWatch
{
    /// <summary>The usual hotel checkout time, used when nobody told the folio otherwise.</summary>
    public static readonly TimeOnly DefaultCheckOut = new(12, 0);

    /// <summary>
    /// How bad a lateness is. 0 is on time, 4 is the worst.
    ///
    /// Boundaries at one, three and twelve hours, because those are the ones a
    /// receptionist acts on differently.
    /// </summary>
    public static int LevelFor(TimeSpan late)
    {
        // Exactly on the minute is on time; any positive span is at least level 1.
        if (late <= TimeSpan.Zero)           return 0;
        if (late <  TimeSpan.FromHours(1))   return 1;
        if (late <  TimeSpan.FromHours(3))   return 2;
        if (late <  TimeSpan.FromHours(12))  return 3;
        return 4;
    }

    /// <summary>
    /// The guests still in the house past when they should go. Worst first.
    ///
    /// A folio with no departure date is not here.
    /// </summary>
    public static IReadOnlyList<Overstay> Check(
        IEnumerable<FolioCard> inHouse, TimeOnly checkOut, DateTime nowLocal)
    {
        var found = new List<Overstay>();
        foreach (var f in inHouse)
        {
            // A default DateOnly is read as no departure date, so the folio is skipped rather than
            // graded as years late.
            if (f.Departure == default) continue;
            // The checkout time is applied to the departure date, so with 12:00 and a departure on
            // the 5th, 13:30 on the 5th is 1 h 30 min late, level 2.
            var due  = f.Departure.ToDateTime(checkOut);
            // nowLocal is compared to a local wall-clock time, so both must be local or lateness
            // shifts by the offset.
            var late = nowLocal - due;
            var lvl  = LevelFor(late);
            if (lvl > 0)
                found.Add(new Overstay(f.FolioId, f.RoomNumber, f.GuestName, lvl, late));
        }
        // Worst level first; within a level, room numbers sort ordinally and case-blind, so "10"
        // comes before "9".
        return found
            .OrderByDescending(o => o.Level)
            .ThenBy(o => o.RoomNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>"12:00", "11:30 pm"… comes back null when it is not a time at all.</summary>
    public static TimeOnly? ParseTime(string text)
        => TimeOnly.TryParse((text ?? "").Trim(), System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out var t) ? t : null;
}
