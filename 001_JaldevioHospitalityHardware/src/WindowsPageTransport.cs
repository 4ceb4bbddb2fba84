using System.Drawing;
using System.Drawing.Printing;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// Prints an ordinary Windows printer (laser, inkjet, thermal-through-driver) as plain text pages.
///
/// This is the fallback for printers Windows manages itself: instead of speaking raw ESC/POS, hand the
/// same lines to GDI. A receipt is one font, so a monospaced draw per line is the whole job.
/// </summary>
public sealed class WindowsPageTransport(string printerName) : IPrintTransport
{
    public Task SendAsync(PrintPayload payload, CancellationToken ct)
        => Task.Run(() => Print(payload.Lines), ct);

    private void Print(IReadOnlyList<ReceiptLine> lines)
    {
        using var doc = new PrintDocument();
        doc.DocumentName = "Jaldevio Hospitality receipt";

        // An empty name leaves the system default printer selected.
        if (!string.IsNullOrWhiteSpace(printerName)) doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new PrintException($"Windows cannot find a printer called \"{printerName}\". Check its name in Settings.", null);

        // The handler runs once per page, and this index persists across calls so each page
        // resumes at the first line the previous page did not fit.
        var next = 0;
        using var normal = FontOrFallback(9f, FontStyle.Regular);
        using var bold = FontOrFallback(9f, FontStyle.Bold);
        using var large = FontOrFallback(14f, FontStyle.Bold);

        // Positions are in hundredths of an inch, the unit of MarginBounds, and each page starts
        // again at the top margin.
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            float y = e.MarginBounds.Top;
            float width = e.MarginBounds.Width;

            while (next < lines.Count)
            {
                var line = lines[next];
                var font = line.Large ? large : line.Bold ? bold : normal;
                var lineHeight = font.GetHeight(g);

                // A line that does not fit ends the page without advancing next. A single line
                // taller than the margin area would request pages forever.
                if (y + lineHeight > e.MarginBounds.Bottom)
                {
                    e.HasMorePages = true;
                    return;
                }

                var text = line.Text;
                float x = e.MarginBounds.Left;
                if (line.Align != LineAlign.Left)
                {
                    var measured = g.MeasureString(text, font, (int)width, StringFormat.GenericTypographic).Width;
                    // Clamping at zero keeps text wider than the margin from starting left of it;
                    // a right-aligned line is placed at width minus its measured width.
                    x += line.Align == LineAlign.Center ? Math.Max(0f, (width - measured) / 2f) : Math.Max(0f, width - measured);
                }

                g.DrawString(text, font, Brushes.Black, x, y, StringFormat.GenericTypographic);
                y += lineHeight;
                next++;
            }
            // Clearing the flag after the last line ends the print job.
            e.HasMorePages = false;
        };

        try { doc.Print(); }
        catch (InvalidPrinterException e) { throw new PrintException($"Windows cannot use the printer \"{printerName}\".", e); }
        catch (System.ComponentModel.Win32Exception e) { throw new PrintException("The printer could not print this receipt. Check that it is on and has paper.", e); }
    }

    /// <summary>A monospaced face so cells line up; falls back to whatever monospace the machine has.</summary>
    private static Font FontOrFallback(float size, FontStyle style)
    {
        // GDI+ raises ArgumentException when the face is not installed.
        try { return new Font("Consolas", size, style); }
        catch (ArgumentException) { return new Font(FontFamily.GenericMonospace, size, style); }
    }
}
