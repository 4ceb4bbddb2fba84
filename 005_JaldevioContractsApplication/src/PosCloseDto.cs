using System;
using System.Collections.Generic;

namespace Jaldevio.Contracts.Application;

/// <summary>The close outcome's terminal status.</summary>
public static class PosCloseStatus
{
    /// <summary>
    /// Status values are plain lowercase strings, so a stored or serialized close carries this
    /// exact text; renaming a value breaks readers of existing data.
    /// </summary>
    public const string Posted = "posted";
    public const string Variance = "variance";
    public const string Held = "held";
    public const string Reversed = "reversed";
}

/// <summary>Hold / variance reason codes for a close.</summary>
public static class PosHold
{
    /// <summary>
    /// These codes fill the close result's HoldReason as lowercase strings; changing one breaks
    /// matching against closes already recorded.
    /// </summary>
    public const string UnknownItem = "unknown_item";
    public const string PeriodLocked = "period_locked";
    public const string MissingMapping = "missing_mapping";
    public const string ShortStock = "short_stock";
    public const string NoReturnBatch = "no_return_batch";
    /// <summary>
    /// The set is shared between hold and variance outcomes, so one code may appear under either
    /// status.
    /// </summary>
    public const string MissingAccount = "missing_account";
}

/// <summary>One tender-declaration line outside tolerance.</summary>
public sealed record PosVarianceDto(string Kind, string Message, decimal Expected, decimal Actual);

/// <summary>The close-level outcome of a point-of-sale close.</summary>
public sealed record PosCloseResultDto(
    Guid CloseId,
    string Status,
    string? VoucherNumber,
    string? HoldReason,
    string? HoldDetail,
    List<PosVarianceDto> Variances,
    decimal NetSales,
    decimal Vat,
    decimal TendersTotal,
    bool Replayed);
