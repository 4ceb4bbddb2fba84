namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// A kind of room this business sells.
///
/// A night of it is priced through the ITEM in Jaldevio Books named by NightItemId. The
/// capacity caps, and whether the type is on sale, live HERE.
/// <para>
/// A night type has a StayHours of 0. A short type has a StayHours above 0 and may
/// borrow the rooms of the type named in SharesRoomsWithTypeId.
/// </para>
/// </summary>
public sealed record RoomType(
    Guid RoomTypeId,
    string Name,
    int MaxAdults,
    int MaxChildren,
    Guid NightItemId,
    bool IsActive = true,
    int StayHours = 0,
    Guid? SharesRoomsWithTypeId = null)
{
    /// <summary>
    /// True when this type sells stays of a number of hours rather than whole nights.
    /// </summary>
    public bool IsShortStay => StayHours > 0;

    /// <summary>
    /// The type whose rooms this type draws from: the type it shares rooms with, or
    /// itself when it shares none.
    /// </summary>
    public Guid PoolTypeId => SharesRoomsWithTypeId ?? RoomTypeId;

    /// <summary>
    /// One hour reads "Short stay, 1 hour"; three read "Short stay, 3 hours".
    /// </summary>
    public string StayText => IsShortStay ? $"Short stay, {StayHours} {(StayHours == 1 ? "hour" : "hours")}" : "Overnight";
}

/// <summary>
/// One physical room, with its housekeeping status and whether it is in service.
/// </summary>
public sealed record Room(
    Guid RoomId,
    string Number,
    Guid RoomTypeId,
    string? Floor,
    HousekeepingStatus Status,
    bool IsActive = true,
    string? StatusNote = null);

/// <summary>
/// A discounted nightly rate for one room type, limited to a date range and to chosen
/// days of the week.
/// </summary>
public sealed record RatePlan(
    Guid RatePlanId,
    Guid RoomTypeId,
    string Name,
    long RateMinor,
    DateOnly? From,
    DateOnly? To,
    int DaysMask = RateRules.AllDays,
    bool IsActive = true)
{
    /// <summary>True when this plan is in force on THIS calendar night. A missing start or end date leaves that side open.</summary>
    public bool AppliesOn(DateOnly night) =>
        IsActive &&
        (From is not { } from || night >= from) &&
        (To is not { } to || night <= to) &&
        (DaysMask & RateRules.Bit(night.DayOfWeek)) != 0;
}

/// <summary>
/// What one night of a room type costs, with the discount shown LINE BY LINE: the
/// catalogued price and the discount are kept apart rather than totalled.
/// </summary>
public sealed record NightRate(long UnitPriceMinor, long DiscountMinor, string? PlanName)
{
    /// <summary>What is actually rung up for the night: the catalogued price, less the discount shown as a line of its own.</summary>
    public long NetMinor => UnitPriceMinor - DiscountMinor;
}

/// <summary>
/// The rules for pricing a night and for checking a rate plan.
/// </summary>
/// <remarks>
/// A nightly price is not in this file. It is the price of an ITEM Jaldevio Books keeps,
/// read when a room is priced.
/// </remarks>
public static class RateRules
{
    /// <summary>The seven days a week, which is a rate that holds every night.</summary>
    public const int AllDays = 0b111_1111;

    /// <summary>
    /// The longest name a rate plan can have.
    /// </summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// The bit for one day of the week. Sunday sits on 1 and Saturday on 64, so the seven
    /// days of a week are the seven bits of one number, and "the weekend" is the value
    /// 0b1000001, which is 65.
    /// </summary>
    public static int Bit(DayOfWeek day) => 1 << (int)day;

    /// <summary>
    /// What one night of a room type costs on a given night, or the sentence that says
    /// why it cannot cost anything, because a night that cannot be priced is a fact
    /// worth saying rather than zero to report.
    /// </summary>
    public static (NightRate Rate, string? Why) For(CatalogueEntry item, RatePlan? plan, DateOnly night)
    {
        // Checked before the price, so a switched-off item reports that it is off even when it
        // also has no price.
        if (!item.IsActive)
        {
            // Rate is null whenever Why is set, so callers must read Why first and only then use
            // Rate.
            return (null!, $"{item.Name} is switched off in Jaldevio Books, so the room cannot be priced.");
        }
        // The plan's rate is already in minor units, so the item's price is converted before the
        // two are compared.
        var price = MinorUnits.ToMinor(item.Price);
        // A zero or negative catalogue price both count as having no price, so a night is never
        // sold for nothing.
        if (price <= 0)
        {
            return (null!, $"{item.Name} has no price. Set it in Jaldevio Books.");
        }
        // With no plan, or one not in force on this night, the full catalogued price is charged
        // with no plan name. With a plan, a price of 12000 and a plan rate of 9000 give a discount
        // of 3000 and a net of 9000.
        if (plan is null || !plan.AppliesOn(night))
        {
            return (new NightRate(price, 0, null), null);
        }
        // Discount the difference rather than the price alone, so an
        // item repriced below a plan's rate can never produce a negative discount.
        return plan.RateMinor > price
            ? (new NightRate(price, 0, plan.Name), null)
            : (new NightRate(price, price - plan.RateMinor, plan.Name), null);
    }

    /// <summary>
    /// The first thing wrong with a rate plan, or null when there is nothing wrong.
    /// </summary>
    public static string? CheckPlan(string? name, long rateMinor, DateOnly? from, DateOnly? to, int daysMask)
    {
        // A name of only spaces counts as empty, and the length limit applies to the trimmed name.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "Give the rate plan a name.";
        }
        if (trimmed.Length > MaxNameLength)
        {
            return $"A rate plan name can have up to {MaxNameLength} characters.";
        }
        // No ceiling against the item price here, because that price is read only when a night is
        // priced.
        if (rateMinor <= 0)
        {
            return "The rate must be more than zero.";
        }
        // Equal dates pass, giving a plan of one night; a missing date on either side skips this
        // check.
        if (from is { } a && to is { } b && b < a)
        {
            return "The end date is before the start date.";
        }
        // Only the low seven bits count as days, so a mask holding only higher bits, such as 128,
        // is refused like an empty one.
        if ((daysMask & AllDays) == 0)
        {
            return "Choose at least one day of the week.";
        }
        return null;
    }
}
