/*
 * Defines the shift record with its open or closed state, and a fixed catalogue of non-sale cash
 * movement kinds looked up by key. Each catalogue entry's MoneyIn flag decides whether its money
 * enters or leaves the drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Shifts;

/// <summary>
/// One cash-drawer shift: opening float, and the closing count once closed.
/// </summary>
public sealed record ShiftRecord(string ShiftId, long Sequence, DateOnly BusinessDate, DateTimeOffset OpenedAt, Guid OpenedBy, string OpenedByName, long OpeningFloatMinor, DateTimeOffset? ClosedAt = null, Guid? ClosedBy = null, string? ClosedByName = null, long? CountedCashMinor = null)
{
    /// <summary>
    /// A shift counts as open until ClosedAt is set, whatever the other closing fields hold.
    /// </summary>
    public bool IsOpen => ClosedAt is null;
}

/// <summary>A cash movement that did not come from a sale.</summary>
public sealed record CashEventInfo(string Key, string Label, bool MoneyIn, string Help);

public static class CashEvents
{
    public static readonly IReadOnlyList<CashEventInfo> All =
    [
        new("expense", "Paid out: expense", MoneyIn: false, "Cash spent from the drawer on a running cost, such as fuel, cleaning or supplies."),
        new("refund", "Paid out: refund", MoneyIn: false, "Cash handed back to a customer without goods coming back. For goods brought back against a receipt, use Return goods instead."),
        new("loss", "Paid out: loss or shortage", MoneyIn: false, "Cash lost or written off."),
        new("other_income", "Paid in: other income", MoneyIn: true, "Cash received that is not a sale, such as a donation."),
        new("deposit_in", "Paid in: deposit or advance", MoneyIn: true, "Cash taken in advance, still owed back as goods or a refund."),
    ];

    /// <summary>
    /// The key is trimmed and compared case-insensitively, with null treated as empty, so " Expense
    /// " finds the expense entry. An unknown key returns null.
    /// </summary>
    public static CashEventInfo? Find(string key) => All.FirstOrDefault(e => e.Key.Equals((key ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
}
