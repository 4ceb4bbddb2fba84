namespace Jaldevio.Hospitality.Core;

/// <summary>Latest cached snapshot versions + when each dataset last pulled in.</summary>
public sealed record SyncState(
    long CatalogueVersion,
    string? CatalogueHash,
    DateTimeOffset? CatalogueSyncedAt,
    DateTimeOffset? RosterSyncedAt,
    DateTimeOffset? StockSyncedAt)
{
    /// <summary>A till that has never pulled (pre-onboarding).</summary>
    public static readonly SyncState Empty = new(0, null, null, null, null);
}
