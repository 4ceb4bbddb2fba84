using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldevio.Hospitality.Core.Shifts;

/// <summary>One cash event recorded against a shift. MoneyIn maps through
/// CashEvents.Find(EventType)?.MoneyIn; an unknown event type counts as money out.</summary>
public sealed record CashMovementRecord(string ShiftId, int No, string EventType,
    long AmountMinor, string Narration, DateTimeOffset At, Guid By)
{
    /// <summary>
    /// A null from Find means an unrecognised event type, and it falls to false, so that amount
    /// lands on the paid-out side.
    /// </summary>
    public bool MoneyIn => CashEvents.Find(EventType)?.MoneyIn ?? false;
}

/// <summary>A shift's sales aggregate plus its paid-in/out cash events.
/// Money in integer minor units.</summary>
public sealed record ShiftSummary(
    int SaleCount,
    long GrossMinor,
    long VatMinor,
    long DiscountMinor,
    long CashTakingsMinor,    // paid in cash
    long MobileTakingsMinor,  // paid on MTN/Airtel (+other mobile)
    long MtnMinor,
    long AirtelMinor,
    long OtherMobileMinor,
    long PaidInMinor,         // cash events money-in
    long PaidOutMinor,        // cash events money-out
    long OpeningFloatMinor,   // the till float at the start of the shift — reconciliation's anchor
    int ReturnCount = 0,      // credit notes against the till
    long ReturnsMinor = 0,
    long ReturnsVatMinor = 0,
    long CashRefundsMinor = 0,   // refunds paid back in cash  -> subtract from the expected till
    long MobileRefundsMinor = 0, // refunds paid back to mobile -> subtract from mobile takings
    // Tips get their own till counters: they change what the drawer holds, while staying
    // out of gross/VAT/net.
    long TipCashMinor = 0,
    long TipMobileMinor = 0,
    int VoidCount = 0,        // cancelled sales
    long VoidValueMinor = 0,
    long CardTakingsMinor = 0,   // paid by card — its own drawer, separate from cash AND mobile
    long DepositAppliedMinor = 0) // a customer deposit applied against sales
{
    /// <summary>What the drawer SHOULD hold — the cash reconciliation anchor:
    /// opening float + cash takings + cash tips − cash refunds + cash paid in −
    /// cash paid out.</summary>
    public long ExpectedCashMinor =>
        OpeningFloatMinor + CashTakingsMinor + TipCashMinor - CashRefundsMinor + PaidInMinor - PaidOutMinor;

    /// <summary>
    /// There is no card tip counter, so this covers only cash and mobile tips.
    /// </summary>
    public long TipsMinor => TipCashMinor + TipMobileMinor;

    /// <summary>
    /// Takings span every tender plus applied deposits, net of cash and mobile refunds, and exclude
    /// tips. For example, 5000 cash + 3000 mobile + 2000 card + 500 deposit − 400 cash refunds −
    /// 100 mobile refunds = 10000.
    /// </summary>
    public long TakingsMinor =>
        CashTakingsMinor + MobileTakingsMinor + CardTakingsMinor + DepositAppliedMinor - CashRefundsMinor - MobileRefundsMinor;

    /// <summary>
    /// Subtracts the value of returns, not refunds, so it holds whether a return was paid back in
    /// cash, to mobile or not at all. VAT and discounts are left as they stand in GrossMinor.
    /// </summary>
    public long NetSalesMinor => GrossMinor - ReturnsMinor;
}
