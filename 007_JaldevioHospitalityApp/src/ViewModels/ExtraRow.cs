using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// One extra on the chooser: the catalogue entry plus the display text, formatted with the
/// shared money rule so a price never reads as a raw number.
/// </summary>
public sealed record ExtraRow(CatalogueEntry Item, string Name, string PriceText)
{
    /// <summary>
    /// Price is first converted to minor units so it goes through the same MoneyText.Format as
    /// folio amounts.
    /// </summary>
    public static ExtraRow From(CatalogueEntry e) =>
        new(e, e.Name, MoneyText.Format(MinorUnits.ToMinor(e.Price)));
}
