/*
 * Immutable records describing a point-of-sale shift close: outlet, till, device and time
 * identifiers, sale, return and tender lines, and optional cash, void and control summaries.
 */
using System;
using System.Collections.Generic;

namespace Jaldevio.Contracts.Application;

public sealed record PosPaidMovementDto(string EventType, decimal Amount, string? Narration = null);

public sealed record PosCashCountDto(decimal OpeningFloat, decimal? CountedCash, List<PosPaidMovementDto>? Movements = null);

public sealed record PosVoidsDto(int Count, decimal Value);

/// <summary>
/// Only Vat may be omitted; every other control figure is required.
/// </summary>
public sealed record PosControlTotalsDto(int ReceiptCount, string FirstReceipt, string LastReceipt, string ReceiptsHash, decimal GrossSales, decimal TendersTotal, decimal? Vat = null);

/// <summary>
/// Cash, Voids, Control and Narration default to null, so callers may leave them out.
/// </summary>
public sealed record PosCloseRequest(
    string AppCode,
    Guid OutletId,
    Guid TillId,
    string ShiftId,
    DateOnly BusinessDate,
    Guid DeviceId,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    List<PosCloseLineDto> Sales,
    List<PosCloseLineDto> Returns,
    List<PosTenderDto> Tenders,
    PosCashCountDto? Cash = null,
    PosVoidsDto? Voids = null,
    PosControlTotalsDto? Control = null,
    string? Narration = null);
