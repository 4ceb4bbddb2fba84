/*
 * Turns a recorded return into the lines of a refund slip, fitted to the printer's column count.
 * Render appends lines in a fixed order: business header, refund banner, return details, returned
 * items, refund total and method, optional VAT, then a signature space. It does this through local
 * helpers that all write to one shared list, so reordering the calls reorders the printed slip.
 * ReceiptRenderer supplies wrapping and two-column layout, and large text is laid out at half the
 * column count.
 */
namespace Jaldevio.Hospitality.Core.Printing;

using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;

public static class ReturnRenderer
{
    public static IReadOnlyList<ReceiptLine> Render(
        ReturnRecord r, ReceiptSettings settings, PrinterProfile profile,
        string tillName, TimeZoneInfo? zone = null, bool reprint = false)
    {
        var width = profile.Columns;
        var lines = new List<ReceiptLine>();

        if (!string.IsNullOrWhiteSpace(settings.BusinessName))
            Center(settings.BusinessName.Trim(), bold: true, large: true);
        // Address may be null; it is split on newlines, trimmed, blank lines dropped, and each
        // remaining line centred on its own.
        foreach (var a in (settings.Address ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            Center(a);
        if (!string.IsNullOrWhiteSpace(settings.Phone)) Center("Tel: " + settings.Phone.Trim());
        if (!string.IsNullOrWhiteSpace(settings.TaxNumber)) Center("TIN: " + settings.TaxNumber.Trim());

        lines.Add(ReceiptLine.Blank);
        Center("REFUND", bold: true, large: true);
        if (reprint)
            Center("*** COPY ***", bold: true);
        lines.Add(ReceiptLine.Blank);

        // The stored time is converted to the given zone, or the machine's local zone when none is
        // passed, before formatting.
        var when = TimeZoneInfo.ConvertTime(r.At, zone ?? TimeZoneInfo.Local);
        LeftRight("Return", r.ReturnNo);
        LeftRight("Original receipt", r.OriginalReceiptNo);
        LeftRight("Date", when.ToString("dd MMM yyyy HH:mm"));
        LeftRight("Served by", r.CashierName);
        LeftRight("Approved by", r.ApprovedByName);
        if (!string.IsNullOrWhiteSpace(tillName)) LeftRight("Till", tillName);

        WrapRow("Reason: " + r.Reason);
        Dash();

        foreach (var l in r.Lines)
        {
            WrapRow(l.Name);
            // The right column shows net plus discount, the price before discount; e.g. net 900
            // and discount 100 show 1000 in minor units, then a separate -100 row.
            LeftRight($"  {MoneyText.Quantity(l.Quantity)} x {MoneyText.Format(l.UnitPriceMinor)}",
                      MoneyText.Format(l.NetMinor + l.DiscountMinor));
            if (l.DiscountMinor > 0)
                LeftRight("  Discount given at sale", "-" + MoneyText.Format(l.DiscountMinor));
        }

        Dash();
        // Built at half width because the row is printed large, matching the half-width wrapping
        // Center uses for large text.
        lines.Add(new ReceiptLine(ReceiptRenderer.TwoColumns("REFUND", ReceiptRenderer.Currency + " " + MoneyText.Format(r.TotalMinor), width / 2),
                                  LineAlign.Left, Bold: true, Large: true));
        Dash();
        // Any method other than cash is labelled as mobile money with the provider name.
        LeftRight(r.RefundMethod == PaymentMethod.Cash ? "Refunded in cash" : $"Refunded by {r.Provider} Money", MoneyText.Format(r.TotalMinor));
        if (r.RefundMethod == PaymentMethod.MobileMoney && !string.IsNullOrWhiteSpace(r.Reference))
            WrapRow("  Ref: " + r.Reference);

        if (settings.ShowVat && r.VatMinor > 0)
            LeftRight("VAT included", MoneyText.Format(r.VatMinor));

        lines.Add(ReceiptLine.Blank);
        lines.Add(ReceiptLine.Blank);
        WrapRow("Customer signature:");
        lines.Add(ReceiptLine.Blank);
        // Underscores form the line the customer signs on.
        Dash('_');
        lines.Add(ReceiptLine.Blank);
        return lines;

        void Center(string text, bool bold = false, bool large = false)
        {
            foreach (var l in ReceiptRenderer.Wrap(text, large ? width / 2 : width))
                lines.Add(new ReceiptLine(l, LineAlign.Center, bold, large));
        }
        void WrapRow(string text, bool bold = false)
        {
            foreach (var l in ReceiptRenderer.Wrap(text, width))
                lines.Add(new ReceiptLine(l, LineAlign.Left, bold, false));
        }
        void LeftRight(string left, string right, bool bold = false)
            => lines.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(left, right, width), LineAlign.Left, bold, false));
        // Each rule is exactly the printer's column count in characters.
        void Dash(char c = '-') => lines.Add(new ReceiptLine(new string(c, width), LineAlign.Left, false, false));
    }
}
