namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// A folio's state at one point, lines included. SettledSaleId stays null until settlement is
/// recorded as a sale.
/// </summary>
public sealed record FolioSnapshot(
    Guid FolioId,
    int Number,
    Guid BookingId,
    string GuestName,
    Guid RoomId,
    string RoomNumber,
    DateTimeOffset OpenedAt,
    FolioStatus Status,
    string? CloseReason,
    Guid? CloseApprovedBy,
    // Set when this folio's settlement was recorded as a Sales-model sale
    // (the handoff's transaction/audit key — also settles the sale's stock lines).
    Guid? SettledSaleId,
    IReadOnlyList<FolioLine> Lines);
