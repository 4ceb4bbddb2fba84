using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Core.Catalogue;

/// <summary>What to do with one catalogue change from the server.</summary>
public enum MergeAction
{
    /// <summary>A live item — upsert it locally.</summary>
    Store,
    /// <summary>Retired — switch it off the till.</summary>
    SwitchOff,
    /// <summary>Nothing to do.</summary>
    Ignore,
}

/// <summary>
/// Pure rules for folding the server's catalogue deltas into the local catalogue.
/// Incremental, so a till that was off for a while catches up in one pull.
/// </summary>
public static class CatalogueMerge
{
    /// <summary>Upsert a live item; switch off a retired one.</summary>
    public static MergeAction Decide(CatalogueChangeDto change)
    {
        // The kind is compared case-insensitively, so "Deactivate" and "DEACTIVATE" count the
        // same.
        var deactivate = string.Equals(change.Kind, "deactivate", StringComparison.OrdinalIgnoreCase);
        // A change that carries an item is always stored, even when its kind says deactivate.
        if (change.Item is not null) return MergeAction.Store;
        // A change with no item and any kind other than deactivate is ignored.
        return deactivate ? MergeAction.SwitchOff : MergeAction.Ignore;
    }

    /// <summary>The cursor to send next time. Never moves backwards (a stale server reply can't).</summary>
    public static long NextSince(long current, CatalogueChangesResponse response) =>
        Math.Max(current, response.CurrentVersion);

    /// <summary>
    /// True when the implied active set is the full catalogue, so its hash can be
    /// checked against the server's. An incremental reply holds only the changes,
    /// so it cannot be checked this way.
    /// </summary>
    public static bool CanVerifyHash(CatalogueChangesResponse response) =>
        response.Snapshot || response.Changes.Count == 0;
}
