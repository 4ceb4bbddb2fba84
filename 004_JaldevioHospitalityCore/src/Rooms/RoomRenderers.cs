/*
 * Builds the reception registration card and the guest statement as lists of receipt lines. Both
 * take their line width from the printer profile's column count, share one centred business
 * header, and use a local Pair helper to right-align a value against a label. The statement lists
 * the folio's lines and then takes its totals, deposit and amount due from FolioSettlement.Quote,
 * not from the lines it printed.
 */
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// The two receipts that are not a till sale: the card the guest signs at reception, and the statement they take away.
/// </summary>
public static class RoomRenderers
{
    /// <summary>
    /// Appends each header line that has a value, then a blank line; if every setting is empty,
    /// only the blank line is added.
    /// </summary>
    private static void Header(List<ReceiptLine> o, ReceiptSettings s, int w)
    {
        if (!string.IsNullOrWhiteSpace(s.BusinessName))
        {
            Add(s.BusinessName.Trim(), bold: true, large: true);
        }

        foreach (string l in (s.Address ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            Add(l);
        }

        if (!string.IsNullOrWhiteSpace(s.Phone))
        {
            Add("Tel: " + s.Phone.Trim());
        }

        if (!string.IsNullOrWhiteSpace(s.TaxNumber))
        {
            Add("TIN: " + s.TaxNumber.Trim());
        }

        o.Add(ReceiptLine.Blank);

        void Add(string text, bool bold = false, bool large = false)
        {
            // Large text is wrapped at half the column count, so with 48 columns the business name
            // wraps at 24 characters.
            foreach (string part in ReceiptRenderer.Wrap(text, large ? w / 2 : w))
            {
                o.Add(new ReceiptLine(part, LineAlign.Center, bold, large));
            }
        }
    }

    /// <summary>The card at check in.</summary>
    public static IReadOnlyList<ReceiptLine> RegistrationCard(
        Booking b, string roomNumber, string roomTypeName, ReceiptSettings settings, PrinterProfile profile)
    {
        int w = profile.Columns;
        var o = new List<ReceiptLine>();
        Header(o, settings, w);

        o.Add(new ReceiptLine("REGISTRATION CARD", LineAlign.Center, true));
        o.Add(new ReceiptLine(new string('-', w)));

        // Without a registration, the guest details block is skipped but the card still ends with
        // the signature line.
        GuestRegistration? g = b.Registration;
        Pair("Booking", b.Number.ToString());
        Pair("Room", roomNumber + " (" + roomTypeName + ")");
        Pair("Arrival", b.Arrival.ToString("dd MMM yyyy"));
        Pair("Departure", b.Departure.ToString("dd MMM yyyy"));
        Pair("Nights", b.Nights.ToString());
        Pair("Guests", $"{b.Adults} adult(s), {b.Children} child(ren)");

        o.Add(new ReceiptLine(new string('-', w)));
        if (g is not null)
        {
            Row("Name: " + g.Name);
            Row("Nationality: " + g.Nationality);
            Row($"{g.IdType}: {g.IdNumber}");
            Row("Phone: " + g.Phone);
            if (!string.IsNullOrWhiteSpace(g.Address)) Row("Address: " + g.Address);
            if (!string.IsNullOrWhiteSpace(g.VehiclePlate)) Row("Vehicle: " + g.VehiclePlate);
        }

        // Two blank lines leave writing space above the signature.
        o.Add(ReceiptLine.Blank);
        o.Add(ReceiptLine.Blank);
        Row("Guest signature: ______________________");
        return o;

        void Pair(string l, string r) => o.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(l, r, w)));
        void Row(string t)
        {
            foreach (string p in ReceiptRenderer.Wrap(t, w))
            {
                o.Add(new ReceiptLine(p, LineAlign.Left, false, false));
            }
        }
    }

    /// <summary>What the guest owes, as a statement.</summary>
    public static IReadOnlyList<ReceiptLine> Statement(
        Folio folio, IEnumerable<BookingDeposit> deposits, ReceiptSettings settings, PrinterProfile profile)
    {
        int w = profile.Columns;
        var o = new List<ReceiptLine>();
        Header(o, settings, w);
        o.Add(new ReceiptLine("GUEST STATEMENT", LineAlign.Center, true, false));
        Pair("Guest", folio.GuestName);
        Pair("Room", folio.RoomNumber);
        Pair("Folio", folio.Number.ToString());
        o.Add(new ReceiptLine(new string('-', w)));

        // Lines are printed in the order they were posted (At), whatever order Effective returns
        // them in.
        foreach (FolioLine x in folio.Effective.OrderBy(l => l.At))
        {
            // A night date is preferred to the business date, so a room night shows the night it
            // covers.
            string date = x.NightDate?.ToString("dd MMM") ?? x.BusinessDate.ToString("dd MMM");
            // Room nights read as name then date; other charges read as date then name, with an "
            // x" quantity suffix when the quantity is not 1.
            string label = x.Source == ChargeSource.RoomNight
                ? x.Name + " " + date
                : date + " " + x.Name + (x.Quantity != 1 ? " x" + MoneyText.Quantity(x.Quantity) : "");
            // Wrapping at w - 14 leaves room for the amount, and Take(1) keeps only the first
            // wrapped line, so the rest of a long label is not printed.
            foreach (string p in ReceiptRenderer.Wrap(label, w - 14).Take(1))
            {
                Pair(p, MoneyText.Format(x.NetMinor));
            }

            // The discount goes on its own indented line beneath the charge and shows as a
            // negative amount.
            if (x.DiscountMinor > 0)
            {
                Pair("  discount", "-" + MoneyText.Format(x.DiscountMinor));
            }
        }

        o.Add(new ReceiptLine(new string('-', w)));
        // The quote works out its totals, deposit applied and amount due from the folio and the
        // deposits together.
        FolioQuote q = FolioSettlement.Quote(folio, deposits);
        // VAT is printed only when the setting is on and there is VAT to show, labelled as
        // included in the total.
        if (settings.ShowVat && q.Totals.VatMinor > 0)
        {
            Pair("  includes VAT", MoneyText.Format(q.Totals.VatMinor));
        }

        Pair("Total", ReceiptRenderer.Currency + " " + MoneyText.Format(q.TotalMinor), true);
        // The deposit line appears only when some deposit was actually applied, so Due equals
        // Total when none is shown.
        if (q.DepositAppliedMinor > 0)
        {
            Pair("Deposit paid", "-" + MoneyText.Format(q.DepositAppliedMinor));
        }

        Pair("Due", ReceiptRenderer.Currency + " " + MoneyText.Format(q.DueMinor), true);
        return o;

        void Pair(string l, string r, bool bold = false) =>
            o.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(l, r, w), LineAlign.Left, bold, false));
    }
}
