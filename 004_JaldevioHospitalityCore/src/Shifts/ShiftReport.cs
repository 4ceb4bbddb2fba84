/*
 * Builds the end-of-shift report as a list of receipt lines in fixed sections separated by dashed
 * rules: header, sales and VAT, takings by tender and tips, then the cash reconciliation. The
 * local functions Centre, Row and Rule all append to the shared list o and lay text out to the
 * printer width w, while Stamp converts times into the given zone or the machine's local zone.
 * Many rows appear only when their amount is positive, so empty categories stay off the paper.
 * Counted cash is optional; without it the report stops at the expected figure.
 */
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Shifts;

/// <summary>Builds the end-of-shift report as receipt lines.</summary>
public static class ShiftReport
{
    public static IReadOnlyList<ReceiptLine> Render(
        ShiftRecord shift,
        ShiftSummary s,
        long? counted,
        ReceiptSettings settings,
        PrinterProfile profile,
        string tillName,
        TimeZoneInfo? zone = null)
    {
        // Every line is laid out to this column count: rules are exactly w dashes and long centred
        // text wraps at w.
        var w = profile.Columns;
        var o = new List<ReceiptLine>();

        if (!string.IsNullOrWhiteSpace(settings.BusinessName))
        {
            Centre(settings.BusinessName.Trim(), bold: true);
        }
        Centre("SHIFT REPORT", bold: true);
        o.Add(ReceiptLine.Blank);

        Row("Shift", shift.ShiftId);
        if (!string.IsNullOrWhiteSpace(tillName))
        {
            Row("Till", tillName);
        }
        Row("Opened", Stamp(shift.OpenedAt));
        Row("By", shift.OpenedByName);
        if (shift.ClosedAt is { } closed)
        {
            Row("Closed", Stamp(closed));
            if (!string.IsNullOrWhiteSpace(shift.ClosedByName))
            {
                Row("By", shift.ClosedByName);
            }
        }
        Rule();

        Row("Sales", s.SaleCount.ToString());
        Row("Total sales", MoneyText.Format(s.GrossMinor), bold: true);
        if (s.DiscountMinor > 0)
        {
            Row("  of which discounts", MoneyText.Format(s.DiscountMinor));
        }
        Row("  VAT included", MoneyText.Format(s.VatMinor));
        if (s.ReturnCount > 0)
        {
            Row("Returns", s.ReturnCount.ToString());
            // Refunds are printed as a positive formatted amount with a leading minus sign.
            Row("Refunded", "-" + MoneyText.Format(s.ReturnsMinor), bold: true);
            Row("Net sales", MoneyText.Format(s.NetSalesMinor), bold: true);
            if (s.VatMinor > 0 || s.ReturnsVatMinor > 0)
            {
                Row("  VAT in returns", "-" + MoneyText.Format(s.ReturnsVatMinor));
                // Net VAT is sales VAT minus returns VAT, e.g. 1,800 − 300 prints 1,500 minor
                // units.
                Row("  Net VAT", MoneyText.Format(s.VatMinor - s.ReturnsVatMinor), bold: true);
            }
        }
        if (s.VoidCount > 0)
        {
            Row("Voided sales", $"{s.VoidCount}  ({MoneyText.Format(s.VoidValueMinor)})");
        }
        Rule();

        Row("Cash taken", MoneyText.Format(s.CashTakingsMinor));
        Row("Mobile money", MoneyText.Format(s.MobileTakingsMinor));
        if (s.MobileRefundsMinor > 0)
        {
            Row("  Refunded by mobile", "-" + MoneyText.Format(s.MobileRefundsMinor));
        }
        if (s.MtnMinor > 0)
        {
            Row("  MTN", MoneyText.Format(s.MtnMinor));
        }
        if (s.AirtelMinor > 0)
        {
            Row("  Airtel", MoneyText.Format(s.AirtelMinor));
        }
        if (s.OtherMobileMinor > 0)
        {
            Row("  Other", MoneyText.Format(s.OtherMobileMinor));
        }
        if (s.CardTakingsMinor > 0)
        {
            Row("Card", MoneyText.Format(s.CardTakingsMinor));
        }
        if (s.TipsMinor > 0)
        {
            // Tips are listed separately and labelled as not sales.
            Row("Tips (not sales)", MoneyText.Format(s.TipsMinor));
            if (s.TipCashMinor > 0)
            {
                Row("  in cash", MoneyText.Format(s.TipCashMinor));
            }
            if (s.TipMobileMinor > 0)
            {
                Row("  by mobile money", MoneyText.Format(s.TipMobileMinor));
            }
        }
        Rule();

        Row("Opening float", MoneyText.Format(s.OpeningFloatMinor));
        Row("+ Cash taken", MoneyText.Format(s.CashTakingsMinor));
        if (s.TipCashMinor > 0)
        {
            Row("+ Tips in cash", MoneyText.Format(s.TipCashMinor));
        }
        if (s.CashRefundsMinor > 0)
        {
            Row("- Cash refunded", MoneyText.Format(s.CashRefundsMinor));
        }
        if (s.PaidInMinor > 0)
        {
            Row("+ Paid in", MoneyText.Format(s.PaidInMinor));
        }
        if (s.PaidOutMinor > 0)
        {
            Row("- Paid out", MoneyText.Format(s.PaidOutMinor));
        }
        // Expected cash is read from the summary as given, not summed from the rows above.
        Row("Cash expected", MoneyText.Format(s.ExpectedCashMinor), bold: true);
        if (counted is { } c)
        {
            Row("Cash counted", MoneyText.Format(c), bold: true);
            // Counted 49,000 against expected 50,000 gives diff −1,000, printed as "SHORT" with
            // 1,000 in bold; a zero diff prints "Difference" in normal weight.
            var diff = c - s.ExpectedCashMinor;
            Row(diff == 0 ? "Difference" : diff < 0 ? "SHORT" : "OVER",
                MoneyText.Format(Math.Abs(diff)), bold: diff != 0);
        }

        o.Add(ReceiptLine.Blank);
        return o;

        void Centre(string t, bool bold = false)
        {
            // Each wrapped piece becomes its own centred line, so a long business name can take
            // several lines.
            foreach (var part in ReceiptRenderer.Wrap(t, w))
            {
                o.Add(new ReceiptLine(part, LineAlign.Center, bold));
            }
        }

        void Row(string l, string r, bool bold = false) =>
            o.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(l, r, w), LineAlign.Left, bold));

        void Rule() => o.Add(new ReceiptLine(new string('-', w), LineAlign.Left, false));

        // Prints day, short month name, year and 24-hour time.
        string Stamp(DateTimeOffset t) =>
            TimeZoneInfo.ConvertTime(t, zone ?? TimeZoneInfo.Local).ToString("dd MMM yyyy HH:mm");
    }
}
