namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>What a recovery file gives back once it is opened with the right key.</summary>
public sealed record RecoveryContents(string DatabaseKey, string? DeviceSecret);
