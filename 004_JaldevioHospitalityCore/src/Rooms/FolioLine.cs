using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>One charge or credit on a stay‑folio. Prices and tax are captured at write time
/// (<see cref="UnitPriceMinor"/>, <see cref="TaxClass"/>) so a later catalogue price change
/// can't rewrite settled history — the line carries its own snapshot (R15).
/// A void/adjustment is a separate <see cref="IsReversal"/> line referencing the original,
/// never an in‑place edit (BR‑24 / BR‑93).</summary>
public sealed partial record FolioLine(
    Guid LineId,
    Guid ItemId,
    string Name,
    string Sku,
    string Unit,
    long UnitPriceMinor,
    decimal Quantity,
    TaxClassification TaxClass,
    long DiscountMinor,                 // approved discount (BR‑19)
    ChargeSource Source,
    DateOnly BusinessDate,              // local business day (BR‑73)
    DateOnly? NightDate,                // null for same-day rental
    string Note,
    Guid AddedBy,
    string AddedByName,
    DateTimeOffset At,
    long CatalogueVersion,
    Guid? DiscountApprovedBy = null,
    string? DiscountReason = null,
    Guid? SourceOrderId = null,
    Guid? ReversesLineId = null,
    string? ReverseReason = null,
    Guid? ReverseApprovedBy = null)
{
    /// <summary>Gross before discount — always a whole integer. Half‑away‑from‑zero rounding of a
    /// legitimate Decimal quantity to a 0‑decimal minor‑unit grid (R15/R21).</summary>
    public long GrossMinor => (long)decimal.Round(UnitPriceMinor * Quantity, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Discount is taken off after gross is rounded, so it stays in whole minor units. Example: 333
    /// × 2.5 = 832.5, rounded away from zero to 833; a 100 discount leaves 733. This net is
    /// tax-inclusive, and VatMinor derives the tax share from it rather than adding tax on top.
    /// Reversal lines go through the same formula.
    /// </summary>
    public long NetMinor => GrossMinor - DiscountMinor;

    /// <summary>Tax already inside the (tax‑inclusive) NetMinor, for display —
    /// single formula in TaxRules (R21).</summary>
    public long VatMinor => TaxRules.VatIncluded(NetMinor, TaxClass);

    /// <summary>A line that reverses another carries that line's id.</summary>
    public bool IsReversal => ReversesLineId is not null;
}
