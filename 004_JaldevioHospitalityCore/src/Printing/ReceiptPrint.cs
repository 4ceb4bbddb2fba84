using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>What a receipt or bill carries away: two renderings of the same text.</summary>
/// <param name="EscPos">The ESC/POS form.</param>
/// <param name="Lines">The same rows for the screen preview.</param>
public sealed record PrintPayload(byte[] EscPos, IReadOnlyList<ReceiptLine> Lines);

/// <summary>Printer transport failure, with text an operator can act on.</summary>
public sealed class PrintException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The result of one print attempt. A printer problem is not a sale problem.</summary>
public sealed record PrintResult(bool Ok, string Message)
{
    /// <summary>
    /// Message defaults to "Printed." when the caller gives none.
    /// </summary>
    public static PrintResult Done(string message = "Printed.") => new(true, message);
    public static PrintResult Failed(string message) => new(false, message);
}
