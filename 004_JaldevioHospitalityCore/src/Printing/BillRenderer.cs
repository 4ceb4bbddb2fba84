/*
 * Builds the customer's bill as printable lines sized to the printer's column width, for
 * EscPos.Build or a screen preview. It prints a centred header, order details as label-value rows,
 * each owing item with its price and any discount, then totals from Dining.Billing.Quote and the
 * footer. Local helper functions all append to one shared list, wrapping or padding text to the
 * profile's columns.
 */
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>The bill the waiter hands the customer to pay.</summary>
public static class BillRenderer
{
    public static IReadOnlyList<ReceiptLine> Render(
        Dining.Order order, Dining.ServiceChargePolicy policy,
        ReceiptSettings settings, PrinterProfile profile, string tillName,
        TimeProvider? clock = null, TimeZoneInfo? zone = null)
    {
        // Columns is 32 on 58 mm paper and 48 otherwise, and every helper below lays text out
        // against it.
        int w = profile.Columns;
        var b = new List<ReceiptLine>();
        if (!string.IsNullOrWhiteSpace(settings.BusinessName)) Add(settings.BusinessName.Trim(), bold: true, large: true);
        if (!string.IsNullOrWhiteSpace(settings.Phone)) Add("Tel: " + settings.Phone.Trim());
        b.Add(ReceiptLine.Blank);
        Add("BILL", bold: true, large: true);
        Add("Not a receipt. Please pay at the till.", bold: true);
        b.Add(ReceiptLine.Blank);

        // Defaults to the system clock and local zone; passing both fixes the printed date.
        var at = TimeZoneInfo.ConvertTime((clock ?? TimeProvider.System).GetUtcNow(), zone ?? TimeZoneInfo.Local);
        Row("Order", order.Number.ToString());
        Row("Table", order.Label);
        if (order.Covers > 0) Row("Guests", order.Covers.ToString());
        Row("Date", at.ToString("dd MMM yyyy HH:mm"));
        Row("Served by", order.WaiterName);
        if (!string.IsNullOrWhiteSpace(tillName)) Row("Till", tillName);
        Rule();

        // Materialised once, so the printed items and the quoted totals come from the same lines.
        var lines = order.Owing.ToList();
        foreach (var l in lines)
        {
            Item(l.Name);
            Row($"  {MoneyText.Quantity(l.Quantity)} x {MoneyText.Format(l.UnitPriceMinor)}", MoneyText.Format(l.GrossMinor));
            // A comp line shows "On the house" instead of a percent; otherwise 12.5 prints as
            // "Discount 12.5%" and 10 as "Discount 10%".
            if (l.DiscountMinor > 0) Row(l.IsComp ? "  On the house" : $"  Discount {l.DiscountPercent:0.##}%", "-" + MoneyText.Format(l.DiscountMinor));
        }
        Rule();

        // No extra tip is passed, so only the policy decides the service charge here.
        var bill = Dining.Billing.Quote(lines, policy, extraTipMinor: 0);
        var goods = bill.Goods;
        if (goods.DiscountMinor > 0)
        {
            Row("Subtotal", MoneyText.Format(goods.SubtotalMinor));
            Row("Discounts", "-" + MoneyText.Format(goods.DiscountMinor));
        }
        if (bill.ServiceChargeMinor > 0)
        {
            Row("Goods", MoneyText.Format(goods.TotalMinor));
            Row($"Service charge {policy.Percent}%", MoneyText.Format(bill.ServiceChargeMinor));
        }
        if (settings.ShowVat && goods.VatMinor > 0)
            Row($"VAT {Sales.TaxRules.StandardRate * 100m:0.##}% included", MoneyText.Format(goods.VatMinor));
        // Large text prints double width, so TOTAL is laid out in half the columns: 24 on 80 mm
        // paper.
        b.Add(new ReceiptLine(ReceiptRenderer.TwoColumns("TOTAL", ReceiptRenderer.Currency + " " + MoneyText.Format(bill.PayableMinor), w / 2),
            Bold: true, Large: true));
        b.Add(ReceiptLine.Blank);
        // A null footer prints nothing; blank lines are dropped and each remaining line is trimmed
        // and centred.
        foreach (var f in (settings.Footer ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Add(f);
        return b;

        void Add(string text, bool bold = false, bool large = false)
        {
            // Large lines wrap at half width for the same double-width reason as TOTAL.
            foreach (var part in ReceiptRenderer.Wrap(text, large ? w / 2 : w))
                b.Add(new ReceiptLine(part, LineAlign.Center, bold, large));
        }
        void Item(string text, bool bold = false)
        {
            foreach (var part in ReceiptRenderer.Wrap(text, w))
                b.Add(new ReceiptLine(part, LineAlign.Left, bold));
        }
        void Row(string left, string right, bool bold = false)
            => b.Add(new ReceiptLine(ReceiptRenderer.TwoColumns(left, right, w), LineAlign.Left, bold));
        void Rule() => b.Add(new ReceiptLine(new string('-', w)));
    }
}
