using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// One line of a split bill, with amounts in minor units. Provider and Reference are used only by
/// mobile money, card and deposit lines.
/// </summary>
public sealed record PaymentEntry(PaymentMethod Method, long AmountMinor,
    string? Provider = null, string? Reference = null);

public sealed record TenderStatus(long TotalMinor, long PaidMinor,
    long RemainingMinor, long ChangeMinor, bool IsComplete);

/// <summary>Splits a bill between methods. The status works from what has
/// actually been entered, never from the last line alone, so perhaps 20,000 in
/// mobile money and then cash cannot both appear to settle a 30,000 bill.
/// Every rule here is a known way to lose or double-count money.</summary>
public static class Tender
{
    /// <summary>
    /// Change is taken only from cash, and is capped at the cash given. So a 30,000 bill paid with
    /// 20,000 mobile money and 15,000 cash gives 5,000 change. A 35,000 card line alone gives none.
    /// </summary>
    public static TenderStatus Status(long totalMinor, IEnumerable<PaymentEntry> payments)
    {
        // The payments are listed once so they are enumerated a single time for the cash sum and
        // the total.
        var list = payments.ToList();
        var cash = list.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor);
        var paid = list.Sum(p => p.AmountMinor);
        // The Max keeps change at zero while the bill is still short, when paid minus total is
        // negative.
        var change = System.Math.Max(0, System.Math.Min(cash, paid - totalMinor));
        // A zero or negative total never counts as complete, even with nothing owed.
        return new TenderStatus(totalMinor, paid, System.Math.Max(0, totalMinor - paid), change,
            paid >= totalMinor && totalMinor > 0);
    }

    /// <summary>Checks the next line being added against everything already
    /// recorded, and says in plain words what is wrong with it.</summary>
    public static string? Check(long totalMinor, IReadOnlyCollection<PaymentEntry> existing,
        PaymentEntry next)
    {
        if (totalMinor <= 0)
        {
            return "There is nothing to pay.";
        }
        if (next.AmountMinor <= 0)
        {
            return "The amount must be more than zero.";
        }
        // The next line is judged against the status of what is already recorded, not against its
        // own amount.
        var status = Status(totalMinor, existing);
        if (status.IsComplete)
        {
            return "This sale is already fully paid.";
        }

        if (next.Method == PaymentMethod.MobileMoney)
        {
            // Mobile money and card must not exceed what is still owed, because only cash can
            // produce change.
            if (next.AmountMinor > status.RemainingMinor)
            {
                return "Mobile money cannot be more than what is still owed. "
                    + "Take the rest in cash.";
            }
            var provider = (next.Provider ?? "").Trim();
            // Matching the provider here is what lets Tidy's First find it. Tidy relies on Check
            // having passed.
            if (!Sales.MobileProviders.All.Contains(provider,
                    System.StringComparer.OrdinalIgnoreCase))
            {
                return "Choose MTN, Airtel or Other.";
            }
            var reference = (next.Reference ?? "").Trim();
            if (reference.Length < MobileProviders.MinReference)
            {
                return "Type the transaction ID from the mobile money message.";
            }
            if (reference.Length > MobileProviders.MaxReference)
            {
                return "That transaction ID is too long.";
            }
            // The same transaction ID may not be entered twice on one sale, ignoring case and
            // surrounding spaces. Without this check one payment could count twice.
            if (existing.Any(p => p.Method == PaymentMethod.MobileMoney
                                  && string.Equals(p.Reference?.Trim(), reference,
                                      System.StringComparison.OrdinalIgnoreCase)))
            {
                return "That transaction ID was already entered on this sale.";
            }
        }
        else if (next.Method == PaymentMethod.Card)
        {
            if (next.AmountMinor > status.RemainingMinor)
            {
                return "A card payment cannot be more than what is still owed.";
            }
            var reference = (next.Reference ?? "").Trim();
            if (reference.Length < 4)
            {
                return "Type the approval code from the card slip.";
            }
            if (reference.Length > 40)
            {
                return "That approval code is too long.";
            }
            if (existing.Any(p => p.Method == PaymentMethod.Card
                                  && string.Equals(p.Reference?.Trim(), reference,
                                      System.StringComparison.OrdinalIgnoreCase)))
            {
                return "That approval code was already entered on this sale.";
            }
        }
        else if (next.Method == PaymentMethod.Deposit
                 && next.AmountMinor > status.RemainingMinor)
        {
            // Applying a deposit must never overpay the bill.
            return "The deposit applied cannot be more than what is still owed.";
        }
        // Cash lines pass with any positive amount, because overpaying in cash becomes change.
        return null;
    }

    /// <summary>Normalises a line before it is stored.</summary>
    public static PaymentEntry Tidy(PaymentEntry p) => p.Method switch
    {
        PaymentMethod.MobileMoney => p with
        {
            Provider = MobileProviders.All.First(x =>
                x.Equals((p.Provider ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)),
            Reference = (p.Reference ?? "").Trim().ToUpperInvariant()
        },
        // An approval code is stored in upper case.
        PaymentMethod.Card => p with
        {
            Provider = null,
            Reference = (p.Reference ?? "").Trim().ToUpperInvariant()
        },
        // A deposit reference is kept as typed, only trimmed.
        PaymentMethod.Deposit => p with
        {
            Provider = null,
            Reference = string.IsNullOrWhiteSpace(p.Reference) ? null : p.Reference.Trim()
        },
        _ => p with { Provider = null, Reference = null }
    };
}
