namespace Jaldevio.Hospitality.Data;
/// <summary>Result of one attempted recovery restore.</summary>
public sealed record RecoveryRestoreResult(bool Restored, string Message, DateTimeOffset? BackupAt = null);
