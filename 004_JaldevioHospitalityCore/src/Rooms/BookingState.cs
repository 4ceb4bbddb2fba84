using System.Text.Json;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// What the guest writes on the card (<see cref="RegistrationForm"/>).
/// Name, nationality, ID and phone are mandatory; the rest are optional.
/// </summary>
public sealed record GuestRegistration(
    string Name,
    string Nationality,
    IdType IdType,
    string IdNumber,
    string Phone,
    string Address,
    string VehiclePlate,
    DateOnly ExpectedDeparture)
{
    /// <summary>
    /// The fields that must be filled before a guest can be checked in.
    /// </summary>
    public static string? Check(GuestRegistration r, bool requireDetails = true)
    {
        // When details are not required every field passes, so a registration with empty strings
        // is accepted as it stands.
        if (!requireDetails) return null;
        // A null field is treated as empty and a name is trimmed before counting, so "  A " fails
        // with length 1.
        if ((r.Name ?? "").Trim().Length < 2) return "Type the guest's full name.";
        if (string.IsNullOrWhiteSpace(r.Nationality)) return "Type the guest's nationality.";
        if ((r.IdNumber ?? "").Trim().Length < 3) return "Type the ID, passport or permit number.";
        // Only digits are counted, so spaces, dashes, brackets and a leading plus do not matter:
        // "+1 (555) 010-2030" has 11 digits and passes.
        var digits = (r.Phone ?? "").Count(char.IsDigit);
        if (digits < 7) return "Type a phone number the guest can be reached on.";
        // Null means the card is complete; otherwise the first failing field's message is
        // returned, in this order.
        return null;
    }
}

/// <summary>
/// Everything a Booking needs, as plain data, so it can be put in a file.
/// It is made only of:
///   - int        (Number)
///   - Guid?      (RoomId, RatePlanId, OverbookApprovedBy, CloseApprovedBy)
///   - DateOnly   (Arrival, Departure)
///   - DateTimeOffset
///   - enums, strings, Guid
/// </summary>
public sealed record BookingSnapshot(
    Guid BookingId,
    int Number,
    string GuestName,
    string Phone,
    string Email,
    DateOnly Arrival,
    DateOnly Departure,
    Guid RoomTypeId,
    Guid? RoomId,
    int Adults,
    int Children,
    Guid? RatePlanId,
    BookingSource Source,
    string Notes,
    BookingStatus Status,
    DateTimeOffset CreatedAt,
    bool Overbooked,
    Guid? OverbookApprovedBy,
    string CloseReason,
    Guid? CloseApprovedBy,
    GuestRegistration? Registration,
    DateTimeOffset? CheckedInAt,
    DateTimeOffset? CheckedOutAt);
