using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Sync;

namespace Jaldevio.Hospitality.Sync;

/// <summary>The outcome of a pairing attempt.</summary>
public sealed record PairingResult(PairingStatus Status, string Message, DeviceInfo? Device = null);
