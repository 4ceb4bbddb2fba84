/*
 * Models restaurant order lines and whole-order snapshots, and derives each line's money amounts
 * in minor currency units. It also holds fixed reason lists for voids, comps and write-offs, plus
 * a helper that joins a chosen reason with a note. Line amounts chain: gross comes from price
 * times quantity, the discount from gross, net from gross less discount, and VAT from net.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Dining;

public sealed record OrderLine(
    Guid LineId,
    Guid ItemId,
    string Name,
    string Sku,
    string Unit,
    long UnitPriceMinor,
    decimal Quantity,
    TaxClassification TaxClass,
    Station Station,
    int Course,
    string? Note,
    int Seat,
    LineStatus Status,
    DateTimeOffset AddedAt,
    DateTimeOffset? SentAt = null,
    decimal DiscountPercent = 0m,
    Guid? DiscountApprovedBy = null,
    string? DiscountReason = null,
    string? VoidReason = null,
    Guid? VoidApprovedBy = null,
    Guid? SettledSaleId = null)
{
    /// <summary>
    /// Rounds half away from zero: 250 minor units times quantity 1.5 gives 375, while 333 times
    /// 0.5 is 166.5 and becomes 167.
    /// </summary>
    public long GrossMinor => (long)Math.Round(UnitPriceMinor * Quantity, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The discount is taken on the already rounded gross, so 167 at 10 percent is 16.7, which
    /// rounds to 17 and leaves a net of 150.
    /// </summary>
    public long DiscountMinor => (long)Math.Round(GrossMinor * DiscountPercent / 100m, 0, MidpointRounding.AwayFromZero);
    public long NetMinor => GrossMinor - DiscountMinor;
    public long VatMinor => TaxRules.VatIncluded(NetMinor, TaxClass);
    /// <summary>
    /// Any discount of 100 percent or more marks the line as a comp.
    /// </summary>
    public bool IsComp => DiscountPercent >= 100m;
    /// <summary>
    /// Only voided lines stop counting toward the bill; every other status stays billable.
    /// </summary>
    public bool IsBillable => Status != LineStatus.Voided;

    // A billable line owes money until a sale settles it.
    public bool IsOwing => IsBillable && SettledSaleId is null;
}

public sealed record OrderSnapshot(
    Guid OrderId,
    int Number,
    OrderKind Kind,
    Guid? TableId,
    string Label,
    int Covers,
    Guid WaiterId,
    string WaiterName,
    DateTimeOffset OpenedAt,
    OrderStatus Status,
    string? CloseReason,
    Guid? CloseApprovedBy,
    IReadOnlyList<OrderLine> Lines);

// Why a line or an order was voided, comped, or written off. A chosen reason may
// carry a free-text note, which is trimmed to 200 characters.
public static class OrderReasons
{
    /// <summary>
    /// Returns null when no reason is chosen, and any note is dropped with it. Otherwise, the
    /// chosen reason "Other" with the note " spilled " gives "Other: spilled".
    /// </summary>
    public static string? Tidy(string? chosen, string? note)
    {
        var reason = (chosen ?? "").Trim();
        if (reason.Length == 0) return null;
        var extra = (note ?? "").Trim();
        if (extra.Length > 200) extra = extra[..200];
        return extra.Length == 0 ? reason : $"{reason}: {extra}";
    }

    public static readonly IReadOnlyList<string> Void =
    [
        "Guest changed their mind",
        "Wrong item taken",
        "Sent back: not as ordered",
        "Kitchen or bar could not make it",
        "Entered twice by mistake",
        "Other"
    ];

    public static readonly IReadOnlyList<string> Comp =
    [
        "Manager's guest",
        "Service recovery",
        "Staff meal",
        "Promotion",
        "Other"
    ];

    public static readonly IReadOnlyList<string> WriteOff =
    [
        "Guest left without paying",
        "Payment could not be collected",
        "Other"
    ];
}
