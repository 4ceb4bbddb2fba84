using System;
using System.Globalization;
using System.Linq;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>A rate plan, ready for a grid, with its price, its stretch and its days already written out.</summary>
/// <param name="IsActive">A plan the venue stops selling keeps its row but reads as switched off.</param>
public sealed record RatePlanRow(
    Guid Id, Guid TypeId, string TypeName, string Name, long RateMinor, string RateText,
    string WhenText, string DaysText, DateOnly? From, DateOnly? To, int DaysMask, bool IsActive)
{
    // Monday-first.
    private static readonly (DayOfWeek Day, string Label)[] Week =
    [
        (DayOfWeek.Monday, "Mon"), (DayOfWeek.Tuesday, "Tue"), (DayOfWeek.Wednesday, "Wed"),
        (DayOfWeek.Thursday, "Thu"), (DayOfWeek.Friday, "Fri"), (DayOfWeek.Saturday, "Sat"),
        (DayOfWeek.Sunday, "Sun"),
    ];

    /// <summary>The days a plan runs, as the receptionist would write them — <c>"Every day"</c> when it runs them
    /// all (and says so, rather than naming the seven), else the ones it runs, Monday-first.</summary>
    public static string DaysOf(int mask) => (mask & RateRules.AllDays) == RateRules.AllDays
        ? "Every day"
        : string.Join(", ", Week.Where(w => (mask & RateRules.Bit(w.Day)) != 0).Select(w => w.Label));

    /// <summary>The stretch a plan runs, as the receptionist would write it — all year, from a date, to a date, or
    /// between two.</summary>
    public static string WhenOf(DateOnly? from, DateOnly? to) => from is null && to is null
        ? "All year"
        : from is null ? $"Until {to!.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}"
        : to is null ? $"From {from.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}"
        : $"{from.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)} to {to.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}";

    /// <summary>Lays a <see cref="RatePlan"/> out as a grid row.</summary>
    public static RatePlanRow Of(RatePlan p, string typeName) => new(
        p.RatePlanId, p.RoomTypeId, typeName, p.Name, p.RateMinor, MoneyText.Format(p.RateMinor),
        WhenOf(p.From, p.To), DaysOf(p.DaysMask), p.From, p.To, p.DaysMask, p.IsActive);

    /// <summary>Its name, readable in a combo box.</summary>
    /// <remarks>A switched-off plan says so — it keeps its name but no longer reads as one the receptionist can
    /// pick.</remarks>
    public string Text => IsActive ? Name : $"{Name}  (switched off)";
}

/// <summary>An item, ready to be picked.</summary>
public sealed record ItemChoice(Guid Id, string Name, string PriceText, bool Stocked)
{
    /// <summary>A catalogue item; one whose stock is counted is a stocked item.</summary>
    public static ItemChoice From(CatalogueEntry e) =>
        new(e.ItemId, e.Name, MoneyText.Format(MinorUnits.ToMinor(e.Price)), e.OnHand is not null);
}
