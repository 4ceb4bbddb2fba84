/*
 * A flat record of one return: its number, original receipt, time, cashier and total.
 */
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Returns;

public sealed record ReturnSummary(Guid ReturnId, string ReturnNo, string OriginalReceiptNo, DateTimeOffset At, string CashierName, long TotalMinor);
