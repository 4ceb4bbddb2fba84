namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// One line on the unpaid-folios screen.
/// </summary>
/// <param name="ShortStay">
/// True when the guest checks in and out on the same business day.
/// </param>
public sealed record FolioCard(
    Guid FolioId,
    Guid BookingId,
    int Number,
    string GuestName,
    string RoomNumber,
    DateOnly Departure,
    long TotalMinor,
    bool ShortStay = false);
