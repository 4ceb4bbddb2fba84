/*
 * Outcome of a PIN change; failures carry a user-facing message, success none.
 */
namespace Jaldevio.Hospitality.Core.Staff;

public sealed record SetPinResult(SetPinStatus Status, string? Message = null);
