using System.Text;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>
/// One line on the receipt. Everything printed goes through here first, which
/// is what makes the text receipt and the page printer show <b>exactly</b> the
/// same slip - and the thing a test asserts against.
/// </summary>
public sealed record ReceiptLine(
    string Text,
    LineAlign Align = LineAlign.Left,
    bool Bold = false,
    bool Large = false)
{
    public static readonly ReceiptLine Blank = new("");
}

/// <summary>
/// Lays a sale out as receipt lines. No printing here, no money type, no I/O:
/// it takes a finished <see cref="SaleRecord"/> and gives back lines.
///
/// All maths is done in <b>minor units</b> and presented with
/// <see cref="MoneyText"/>, so a receipt can never disagree with the till about
/// a total by a rounding quirk.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>Shillings - there are no decimals.</summary>
    public const string Currency = "UGX";

    /// <summary>
    /// The whole receipt as lines. Pure and deterministic, so tests assert on the
    /// text itself and the preview pane shows precisely what the printer will get.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> Render(
        SaleRecord sale,
        ReceiptSettings settings,
        PrinterProfile profile,
        string? tillName,
        TimeZoneInfo? zone = null,
        bool reprint = false)
    {
        var width = profile.Columns;
        var lines = new List<ReceiptLine>();

        void Wrapped(string text, bool bold = false, bool large = false)
        {
            // Large text takes two columns per character, so it wraps at half the width to keep
            // the same printed length.
            foreach (var l in Wrap(text, large ? width / 2 : width))
                lines.Add(new ReceiptLine(l, LineAlign.Center, bold, large));
        }
        void Left(string text, bool bold = false)
        {
            foreach (var l in Wrap(text, width))
                lines.Add(new ReceiptLine(l, LineAlign.Left, bold));
        }
        void Pair(string left, string right, bool bold = false)
            => lines.Add(new ReceiptLine(TwoColumns(left, right, width), LineAlign.Left, bold));
        void Rule(char c = '-') => lines.Add(new ReceiptLine(new string(c, width)));

        // Header: name, address and so on, from the manager's settings - not hard
        // coded, so the same binary serves any customer's till.
        if (!string.IsNullOrWhiteSpace(settings.BusinessName))
            Wrapped(settings.BusinessName.Trim(), bold: true, large: true);
        foreach (var part in Lines(settings.Address))
            Wrapped(part);
        if (!string.IsNullOrWhiteSpace(settings.Phone))
            Wrapped("Tel: " + settings.Phone.Trim());
        if (!string.IsNullOrWhiteSpace(settings.TaxNumber))
            Wrapped("TIN: " + settings.TaxNumber.Trim());

        lines.Add(ReceiptLine.Blank);

        if (sale.IsVoided) Wrapped("*** VOIDED ***", bold: true, large: true);
        if (reprint) Wrapped("*** COPY ***", bold: true);

        // A time zone can be passed in so tests get the same date text on any machine.
        var at = TimeZoneInfo.ConvertTime(sale.At, zone ?? TimeZoneInfo.Local);
        Pair("Receipt", sale.ReceiptNo);
        Pair("Date", at.ToString("dd MMM yyyy HH:mm"));
        Pair("Served by", sale.CashierName);
        if (!string.IsNullOrWhiteSpace(tillName)) Pair("Till", tillName);

        Rule();

        // One block per line: name, then how many at what price, then what it cost.
        foreach (var line in sale.Lines)
        {
            Left(line.Name);
            Pair("  " + MoneyText.Quantity(line.Quantity) + " x "
                 + MoneyText.Format(line.UnitPriceMinor),
                 MoneyText.Format(line.NetMinor + line.DiscountMinor));
            if (line.DiscountMinor > 0)
                Pair($"  Discount {line.DiscountPercent:0.##}%",
                     "-" + MoneyText.Format(line.DiscountMinor));
        }

        Rule();

        var t = sale.Totals;
        if (t.DiscountMinor > 0)
        {
            Pair("Subtotal", MoneyText.Format(t.SubtotalMinor));
            Pair("Discounts", "-" + MoneyText.Format(t.DiscountMinor));
        }
        if (t.RoundingMinor != 0)
            Pair("Rounding", (t.RoundingMinor > 0 ? "" : "-") + MoneyText.Format(Math.Abs(t.RoundingMinor)));

        // VAT is only printed when the settings say to show it and there is
        // VAT on the sale.
        if (settings.ShowVat && t.VatMinor > 0)
        {
            // This comes to the subtotal less discounts and VAT. For example, 118,000 subtotal, no
            // discount and 18,000 VAT print as 100,000 before VAT.
            Pair("Total before VAT", MoneyText.Format(t.SubtotalMinor - t.DiscountMinor - t.VatMinor));
            // Only standard-rated lines carry VAT, so the rate shown is the standard rate.
            Pair($"VAT {TaxRules.StandardRate * 100:0.##}%",
                 MoneyText.Format(t.VatMinor));
        }

        lines.Add(new ReceiptLine(
            TwoColumns("TOTAL", Currency + " " + MoneyText.Format(t.TotalMinor), width / 2),
            Bold: true, Large: true));

        if (sale.TipMinor > 0)
        {
            // The tip goes to the person, not to the bill - say so, so there is
            // no question whether the VAT was based on it.
            Pair("Tip", MoneyText.Format(sale.TipMinor));
            Pair("Total paid", Currency + " " + MoneyText.Format(t.TotalMinor + sale.TipMinor), bold: true);
        }

        Rule();

        foreach (var p in sale.Payments)
        {
            var label = p.Method switch
            {
                PaymentMethod.Cash => "Cash",
                PaymentMethod.Card => "Card",
                PaymentMethod.Deposit => "Deposit paid earlier",
                _ => p.Provider + " Money",
            };
            Pair(label, MoneyText.Format(p.AmountMinor));
            if (p.Method is PaymentMethod.MobileMoney or PaymentMethod.Card
                && !string.IsNullOrWhiteSpace(p.Reference))
                Left("  Ref: " + p.Reference);
        }
        if (sale.ChangeMinor > 0)
            Pair("Change", MoneyText.Format(sale.ChangeMinor), bold: true);

        if (settings.ShowVat && t.VatMinor > 0)
        {
            // The VAT breakdown, one row per tax class.
            Rule();
            Left("VAT included in total:");
            foreach (var b in t.Tax)
            {
                Pair("  " + TaxRules.Label(b.TaxClass) + " sales", MoneyText.Format(b.GrossMinor - b.VatMinor));
                if (b.VatMinor > 0)
                    Pair("    VAT", MoneyText.Format(b.VatMinor));
            }
        }

        lines.Add(ReceiptLine.Blank);
        foreach (var part in Lines(settings.Footer))
            Wrapped(part);

        return lines;
    }

    /// <summary>A short sheet proving the printer works end to end - for the Settings page.</summary>
    public static IReadOnlyList<ReceiptLine> RenderTest(PrinterProfile profile, string? tillName)
    {
        var width = profile.Columns;
        var paperText = profile.Paper == PaperWidth.Mm58 ? "58 mm" : "80 mm";
        return new List<ReceiptLine>
        {
            new("Jaldevio Hospitality", LineAlign.Center, Bold: true, Large: true),
            new("Printer test", LineAlign.Center),
            ReceiptLine.Blank,
            new(new string('-', width)),
            new(TwoColumns("Paper", paperText, width)),
            new(TwoColumns("Characters per line", width.ToString(), width)),
            new(TwoColumns("Till", tillName, width)),
            new(new string('-', width)),
            // Exercises the whole basic character set, so a misconfigured code page
            // shows up here rather than on a customer's receipt.
            new("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[..Math.Min(width, 36)]),
            new("If every line above is complete and readable,", LineAlign.Center),
            new("this printer is set up correctly.", LineAlign.Center),
        };
    }

    /// <summary>
    /// Two fixed character columns: the label at the left, the amount at the
    /// right, padded between. When space is short the label is cut first - an
    /// amount that does not fit reads as a misprint.
    /// </summary>
    public static string TwoColumns(string left, string right, int width)
    {
        left = AsciiSafe.Clean(left);
        right = AsciiSafe.Clean(right);
        // The one subtracted keeps at least a single space between label and amount. For example,
        // width 32 and "12,000" leaves gap 25, so a label is cut to 25 characters.
        var gap = width - right.Length - 1;
        if (gap < 1)
        {
            // Even leaving a one character gap does not fit: the amount wins and
            // the label is dropped.
            return right.Length <= width
                ? right.PadLeft(width)
                : right[..width];
        }
        if (left.Length > gap) left = left[..gap];
        // The padding is at least one space, because the label was already cut to fit within gap.
        return left + new string(' ', width - left.Length - right.Length) + right;
    }

    /// <summary>
    /// Breaks text into lines of at most <paramref name="width"/> characters at
    /// spaces. A single word longer than the width is hard-broken - a URL or a
    /// long food name must never overflow and silently lose its tail.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        text = AsciiSafe.Clean(text);
        // Widths below 4 are raised to 4. A zero width would otherwise make the hard break loop
        // forever.
        if (width < 4) width = 4;

        foreach (var paragraph in text.Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var raw in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = raw;
                // A word too long for the line is cut into width-sized pieces. Whatever is left
                // starts a new line, so nothing overflows.
                while (word.Length > width)
                {
                    if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                    yield return word[..width];
                    word = word[width..];
                }
                if (line.Length + word.Length + (line.Length > 0 ? 1 : 0) > width)
                {
                    yield return line.ToString();
                    line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            // A blank paragraph still gives one empty line, so blank lines meant in the text are
            // kept.
            if (line.Length > 0) yield return line.ToString();
            else if (paragraph.Length == 0) yield return "";
        }
    }

    /// <summary>
    /// Blank and whitespace-only lines are dropped, so a blank line in the address or footer does
    /// not print.
    /// </summary>
    private static IEnumerable<string> Lines(string? text)
        => (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

}
