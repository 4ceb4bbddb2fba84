using System.Collections.Generic;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>Voiding removes a sale outright, as though it were never rung up. It
/// is for a wrong or duplicate sale on the shift that is still open. Once the
/// shift has been closed the sale is part of a reconciled till, so it has to be
/// returned as a refund instead.</summary>
public static class VoidRules
{
    public const int MaxNoteLength = 200;

    /// <summary>Empty when the sale can be voided.</summary>
    public static string? Problem(SaleRecord sale, string? openShiftId)
    {
        if (sale.IsVoided)
        {
            return "This sale has already been voided.";
        }
        // The sale voids only when it belongs to the still-open shift.
        if (string.IsNullOrEmpty(sale.ShiftId) || sale.ShiftId != openShiftId)
        {
            return "This sale belongs to a shift that is already closed, so it can no "
                + "longer be voided. Use Return goods to refund it.";
        }
        return null;
    }

    /// <summary>The reason recorded against the sale, built from the chosen
    /// reason and any note. The sale keeps a single reason string, and the note
    /// is capped so a very long one cannot be stored whole.</summary>
    public static string? Reason(string? chosen, string? note)
    {
        var reason = (chosen ?? "").Trim();
        if (reason.Length == 0)
        {
            return null;
        }
        // The note is cut to the cap before it is joined. The chosen reason is
        // never shortened.
        var extra = (note ?? "").Trim();
        if (extra.Length > MaxNoteLength)
        {
            // The cut keeps the first 200 characters of the trimmed note.
            extra = extra[..MaxNoteLength];
        }
        // With a note the result is "reason: note". With no chosen reason, null is returned and
        // any note is dropped.
        return extra.Length == 0 ? reason : $"{reason}: {extra}";
    }

    /// <summary>
    /// The chosen reason is stored as given, and only the note is capped.
    /// </summary>
    public static readonly IReadOnlyList<string> Reasons =
    [
        "Wrong items rung up",
        "Customer changed their mind",
        "Price was wrong",
        "Entered twice by mistake",
        "Payment problem",
        "Other"
    ];
}
