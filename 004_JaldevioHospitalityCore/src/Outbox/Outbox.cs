using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Core.Outbox;

/// <summary>
/// A locally-authored event waiting for its turn on the wire. Status moves only forward:
/// Pending → Sent, or Pending → Held (retry ladder) → Refused.
/// </summary>
public enum OutboxStatus { Pending = 0, Sent = 1, Held = 2, Refused = 3 }

/// <summary>Hub-side outbox entry kinds — what the row MEANS on the wire.</summary>
public static class OutboxKinds
{
    /// <summary>
    /// The kind string is what goes on the wire; renaming it changes how stored rows are read back.
    /// </summary>
    public const string PosClose = "pos-close"; // /receipts — POS sale envelope, device→cloud
}
