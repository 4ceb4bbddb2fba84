/*
 * Turns one FolioCard into display text for a card, with the room label, guest name, a folio line
 * whose wording depends on departure, the formatted total, and whether it is the chosen folio.
 */
using System.Globalization;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One folio shown as a card: room, guest, stay and total.</summary>
public sealed record FolioCardRow(Guid FolioId, Guid BookingId, string RoomText, string Guest, string Meta,
    string TotalText, bool IsOn)
{
    /// <summary>
    /// A default Departure shows just the folio number, and ShortStay wins over the date text; IsOn
    /// is false when chosen is null.
    /// </summary>
    public static FolioCardRow From(FolioCard c, Guid? chosen) => new(
        c.FolioId, c.BookingId, $"Room {c.RoomNumber}", c.GuestName,
        c.Departure == default ? $"Folio #{c.Number}"
          : c.ShortStay ? $"Folio #{c.Number}  ·  short stay, leaves today"
          : $"Folio #{c.Number}  ·  leaves {c.Departure.ToString("ddd d MMM", CultureInfo.InvariantCulture)}",
        MoneyText.Format(c.TotalMinor), chosen == c.FolioId);
}
