using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Taking a deposit, and what comes of one when the stay is closed.
/// </summary>
public static class DepositRules
{
    /// <summary>
    /// The drawer's event for a deposit taken in cash — an inflow, tracked like
    /// any other cash coming in.
    /// </summary>
    public const string CashInEvent = "deposit_in";

    /// <summary>
    /// Whether a deposit may be taken, and why not when it may not. Any deposit
    /// needs Books ready to hold it; mobile money and card also need Books to
    /// take non-cash deposits.
    /// </summary>
    public static string? CheckTake(
        Booking booking,
        PaymentMethod method,
        long amountMinor,
        string? provider,
        string? reference,
        DepositSupport books)
    {
        // This check comes first, so a desk without Books support sees why before any other
        // complaint.
        if (!books.CanTake)
        {
            return "Deposits are not available yet: Jaldevio Books must be updated to hold them first.";
        }

        if (!booking.HoldsRoom)
        {
            return "This booking is closed.";
        }

        if (amountMinor <= 0)
        {
            return "The deposit must be more than zero.";
        }

        // This rules out a deposit paid with a deposit, which would move the same money in a
        // circle.
        if (method == PaymentMethod.Deposit)
        {
            return "A deposit cannot be paid with a deposit.";
        }

        // Every method except cash counts as non-cash here, not only mobile money and card.
        if (method != PaymentMethod.Cash && !books.NonCashDeposits)
        {
            return "Mobile money and card deposits need an update in Jaldevio Books. Take cash, or ask for payment at check-in.";
        }

        // The rest of the checks are tender's own: a provider, a reference, a
        // known named method — not a second copy of them here.
        return Tender.Check(totalMinor: 2305843009213693951, [], new PaymentEntry(method, amountMinor, provider, reference));
    }

    /// <summary>
    /// The deposit as it is kept.
    /// </summary>
    public static BookingDeposit Take(
        Booking booking,
        Guid depositId,
        PaymentMethod method,
        long amountMinor,
        string? provider,
        string? reference,
        DateTimeOffset at,
        Guid by,
        string shiftId)
    {
        // Tidy runs before storing, so the record keeps the tidied method, provider and reference,
        // not the raw input.
        var entry = Tender.Tidy(new PaymentEntry(method, amountMinor, provider, reference));

        return new BookingDeposit(
            depositId,
            booking.BookingId,
            entry.Method,
            entry.AmountMinor,
            entry.Provider,
            entry.Reference,
            at,
            by,
            shiftId);
    }

    /// <summary>
    /// What is still held, of the deposits given.
    /// </summary>
    public static long Held(IEnumerable<BookingDeposit> deposits) =>
        deposits.Where(d => d.Status == DepositStatus.Held).Sum(d => d.AmountMinor);

    /// <summary>
    /// The held deposits closed by a cancellation or a no-show — what the hotel
    /// keeps of each, and why.
    /// </summary>
    public static (IReadOnlyList<BookingDeposit>? Deposits, string? Problem) Settle(
        Booking booking,
        IReadOnlyList<BookingDeposit> deposits,
        long keepMinor,
        string? reason,
        Guid? approvedBy,
        DepositSupport books)
    {
        if (booking.Status is not (
            BookingStatus.Cancelled
            or BookingStatus.NoShow))
        {
            return (null, "Deposits are settled here only when the booking is cancelled or a no-show.");
        }

        var held = Held(deposits);

        // With nothing held there is nothing to settle, so the list comes back unchanged and
        // keepMinor, reason and approver go unchecked.
        if (held == 0)
        {
            return (deposits, null);
        }

        if (keepMinor < 0 || keepMinor > held)
        {
            return (null, "The amount kept must be between zero and what is held.");
        }

        // Keeping nothing needs neither a reason nor an approver.
        if (keepMinor > 0 && (string.IsNullOrWhiteSpace(reason) || approvedBy is null))
        {
            return (null, "Keeping a deposit needs a reason and a supervisor or manager.");
        }

        // Refunding a deposit — whether in full or only part — is a money refund,
        // and needs Books to support it.
        if (keepMinor < held && !books.DepositRefunds)
        {
            return (null, "Refunding a deposit needs an update in Jaldevio Books. Keep it for now, or ask the manager to refund it later.");
        }

        var left = keepMinor;
        var updated = new List<BookingDeposit>();

        // The amount kept is taken from held deposits in list order, so earlier deposits are kept
        // first. For example, with held deposits of 5000 then 3000 and keepMinor 6000, the first
        // keeps 5000 and the second keeps 1000, and both become Forfeited. With keepMinor 0, both
        // are Refunded.
        foreach (var deposit in deposits)
        {
            // Deposits already closed pass through unchanged, and the output keeps the input
            // order.
            if (deposit.Status != DepositStatus.Held)
            {
                updated.Add(deposit);
                continue;
            }

            // Since keepMinor never exceeds held, left reaches zero by the last held deposit.
            var kept = Math.Min(left, deposit.AmountMinor);
            left -= kept;

            updated.Add(deposit with
            {
                Status = kept == 0 ? DepositStatus.Refunded : DepositStatus.Forfeited,
                ForfeitedMinor = kept,
                Reason = reason?.Trim(),
                ApprovedBy = approvedBy,
            });
        }

        return (updated, null);
    }
}
