namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>
/// ESC/POS byte generation for receipt printers. Clean ASCII only: the
/// Latin code pages vary per printer and paper is read in a hurry.
/// </summary>
public static class EscPos
{
    const byte ESC = 27, GS = 29, LF = 10;

    /// <summary>Cash drawer kick, connector pin 2.</summary>
    public static readonly byte[] Drawer = [ESC, (byte)'p', 0, 60, 120];

    /// <summary>
    /// Every line resets alignment, bold and size, so a line never inherits the previous line's
    /// style.
    /// </summary>
    public static byte[] Build(IReadOnlyList<ReceiptLine> lines, PrinterProfile profile, bool openDrawer = false)
    {
        var o = new List<byte>(1024)
        {
            ESC, (byte)'@', // initialise
        };
        foreach (var l in lines)
        {
            o.AddRange([ESC, (byte)'a', Align(l.Align)]);
            o.AddRange([ESC, (byte)'E', (byte)(l.Bold ? 1 : 0)]);
            // 0x11 doubles both width and height; 0x00 returns to normal size.
            o.AddRange([GS, (byte)'!', (byte)(l.Large ? 0x11 : 0x00)]);
            o.AddRange(System.Text.Encoding.ASCII.GetBytes(AsciiSafe.Clean(l.Text)));
            o.Add(LF);
        }
        // Styles are reset before the feed so the next job starts from plain left-aligned text.
        o.AddRange([GS, (byte)'!', 0x00, ESC, (byte)'E', 0, ESC, (byte)'a', 0]);
        if (profile.CutPaper)
            o.AddRange([ESC, (byte)'d', 4, GS, (byte)'V', (byte)'B', 0]); // feed, partial cut
        else
            o.AddRange([ESC, (byte)'d', 5]);
        // The drawer kick comes last, after the cut or feed, so it opens only once the receipt is
        // out.
        if (openDrawer) o.AddRange(Drawer);
        return [.. o];
    }

    static byte Align(LineAlign a) => a switch { LineAlign.Center => 1, LineAlign.Right => 2, _ => 0 };
}
