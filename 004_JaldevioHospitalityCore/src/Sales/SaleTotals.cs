using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>Totals for a sale. All money is integer minor units.</summary>
public sealed record SaleTotals(
    int LineCount,
    decimal ItemQuantity,
    long SubtotalMinor,
    long DiscountMinor,
    long VatMinor,
    long RoundingMinor,
    long TotalMinor,
    IReadOnlyList<TaxBreakdownLine> Tax)
{
    /// <summary>
    /// Totals uses this shared instance for an empty cart, so the empty case always has an empty
    /// tax list and never null.
    /// </summary>
    public static readonly SaleTotals Empty = new(0, 0, 0, 0, 0, 0, 0, Array.Empty<TaxBreakdownLine>());
}
