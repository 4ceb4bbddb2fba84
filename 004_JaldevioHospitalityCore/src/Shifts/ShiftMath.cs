/*
 * Rolls one shift's sales, cash movements, returns and voided sales into a single ShiftSummary of
 * minor-unit totals. Summarise walks the sales once to split each sale's takings into cash,
 * per-provider mobile money and tips. It then sums the remaining figures with LINQ. CashKept
 * supplies the net cash per sale.
 */
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Shifts;

public static class ShiftMath
{
    /// <summary>
    /// Returns and voided are optional, and null becomes an empty collection with zero counts and
    /// sums. Voided sales are only counted and valued here, since takings come from sales alone.
    /// </summary>
    public static ShiftSummary Summarise(ShiftRecord shift, IReadOnlyCollection<SaleRecord> sales, IReadOnlyCollection<CashMovementRecord> movements, IReadOnlyCollection<ReturnRecord>? returns = null, IReadOnlyCollection<SaleRecord>? voided = null)
    {
        long cashSales = 0;
        long mobileMtn = 0;
        long mobileAirtel = 0;
        long mobileOther = 0;
        long tipsCash = 0;
        long tipsMobile = 0;

        foreach (var s in sales)
        {
            // Cash takings exclude the cash tip, so a sale paid 10000 in cash with 1000 change and
            // a 500 cash tip adds 8500.
            cashSales += CashKept(s) - s.TipCashMinor;
            tipsCash += s.TipCashMinor;
            tipsMobile += s.TipMobileMinor;

            var mobileTipLeft = s.TipMobileMinor; // tip attributed first
            foreach (var p in s.Payments.Where(p => p.Method == PaymentMethod.MobileMoney))
            {
                // Split the payment's mobile portion across the tip and the provider pool.
                var tipPortion = Math.Min(mobileTipLeft, p.AmountMinor);
                // Example: a 2000 mobile tip with MTN 1500 then Airtel 5000 takes 1500 from MTN
                // and 500 from Airtel, adding 0 to MTN and 4500 to Airtel.
                mobileTipLeft -= tipPortion;
                var provPortion = p.AmountMinor - tipPortion;
                // Provider names match case-insensitively, and any other or null provider lands in
                // the other pool.
                if (string.Equals(p.Provider, "MTN", StringComparison.OrdinalIgnoreCase)) mobileMtn += provPortion;
                else if (string.Equals(p.Provider, "Airtel", StringComparison.OrdinalIgnoreCase)) mobileAirtel += provPortion;
                else mobileOther += provPortion;
            }
        }

        var totals = sales.Sum(s => s.Totals.TotalMinor);
        var vatTotal = sales.Sum(s => s.Totals.VatMinor);
        var discounts = sales.Sum(s => s.Totals.DiscountMinor);
        // Mobile takings are net of mobile tips, because only provider portions were summed.
        var mobileNet = mobileMtn + mobileAirtel + mobileOther;

        // The MoneyIn flag puts each movement in exactly one of paid in or paid out.
        var moneyIn = movements.Where(m => m.MoneyIn).Sum(m => m.AmountMinor);
        var moneyOut = movements.Where(m => !m.MoneyIn).Sum(m => m.AmountMinor);

        voided ??= [];
        returns ??= [];
        return new ShiftSummary(
            SaleCount: sales.Count,
            GrossMinor: totals,
            VatMinor: vatTotal,
            DiscountMinor: discounts,
            CashTakingsMinor: cashSales,
            MobileTakingsMinor: mobileNet,
            MtnMinor: mobileMtn,
            AirtelMinor: mobileAirtel,
            OtherMobileMinor: mobileOther,
            PaidInMinor: moneyIn,
            PaidOutMinor: moneyOut,
            OpeningFloatMinor: shift.OpeningFloatMinor,
            ReturnCount: returns.Count,
            ReturnsMinor: returns.Sum(r => r.TotalMinor),
            ReturnsVatMinor: returns.Sum(r => r.VatMinor),
            CashRefundsMinor: returns.Where(r => r.RefundMethod == PaymentMethod.Cash).Sum(r => r.TotalMinor),
            MobileRefundsMinor: returns.Where(r => r.RefundMethod == PaymentMethod.MobileMoney).Sum(r => r.TotalMinor),
            TipCashMinor: tipsCash,
            TipMobileMinor: tipsMobile,
            VoidCount: voided.Count,
            VoidValueMinor: voided.Sum(v => v.Totals.TotalMinor),
            CardTakingsMinor: sales.Sum(s => s.Payments.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.AmountMinor)),
            DepositAppliedMinor: sales.Sum(s => s.Payments.Where(p => p.Method == PaymentMethod.Deposit).Sum(p => p.AmountMinor)));
    }

    public static long CashKept(SaleRecord s) => s.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor) - s.ChangeMinor;
}
