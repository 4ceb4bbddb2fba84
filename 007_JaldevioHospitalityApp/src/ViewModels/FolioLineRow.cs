using System.Globalization;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// One ledger line ready to render. Reversed lines stay in the statement but are muted and
/// struck through; a reversal carries the reason it was made.
/// </summary>
public sealed record FolioLineRow(Guid LineId, string Title, string Meta, string QtyText,
    string AmountText, string Tag, bool HasTag, bool IsMuted, bool CanReverse, long NetMinor)
{
    /// <summary>
    /// A night line's <see cref="FolioLine.NightDate"/> is the night consumed (its
    /// <see cref="FolioLine.BusinessDate"/> is the opening day), so a stay wears its arrival
    /// night; "Short stay" marks the same-day case where the night charge still belongs to the
    /// trading day it sold in, a separate tariff code with no date to show.
    /// </summary>
    public static IReadOnlyList<FolioLineRow> All(Folio folio, bool shortStay = false)
    {
        // Lines still in effect; a line missing from this set has been reversed or is itself a
        // reversal, and either way it is shown muted.
        var standing = folio.Effective.Select(l => l.LineId).ToHashSet();
        // Keyed by the line each reversal undoes, so two reversals of the same line would make
        // ToDictionary throw.
        var reversed = folio.Lines.Where(l => l.ReversesLineId is not null)
            .ToDictionary(l => l.ReversesLineId!.Value);

        // Rows are shown in posting order by At, whatever order Lines holds.
        return folio.Lines.OrderBy(l => l.At).Select(l =>
        {
            var kind = l.Source switch
            {
                ChargeSource.RoomNight => shortStay ? "Short stay" : "Room night",
                ChargeSource.Restaurant => "Restaurant",
                ChargeSource.Bar => "Bar",
                _ => "Extra"
            };
            // A short stay always shows its business date, even when NightDate is set; dates use
            // the invariant culture, e.g. "3 Mar".
            var date = l.NightDate is { } night && !shortStay
                ? "night of " + night.ToString("d MMM", CultureInfo.InvariantCulture)
                : l.BusinessDate.ToString("d MMM", CultureInfo.InvariantCulture);
            var meta = kind + ", " + date + (string.IsNullOrWhiteSpace(l.Note) ? "" : "  ·  " + l.Note);
            // Only one tag shows, checked in this order: reversal, reversed, then discount, so a
            // reversed line hides its discount.
            var tag = l.IsReversal ? "Reversal: " + l.ReverseReason
                : reversed.TryGetValue(l.LineId, out var rev) ? "Reversed: " + rev.ReverseReason
                : l.DiscountMinor > 0 ? "Discount " + MoneyText.Format(l.DiscountMinor) : "";
            var notStanding = !standing.Contains(l.LineId);
            return new FolioLineRow(l.LineId, l.Name, meta,
                MoneyText.Quantity(l.Quantity), MoneyText.Format(l.NetMinor), tag, tag.Length > 0,
                (notStanding && !l.IsReversal) || l.IsReversal, standing.Contains(l.LineId),
                l.NetMinor);
        }).ToList();
    }
}
