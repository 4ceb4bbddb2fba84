namespace Jaldevio.Hospitality.Sync;

/// <summary>What the last sync round did, in the words the page says.</summary>
public enum SyncHealth
{
    /// <summary>No round has finished since the till started.</summary>
    Never,

    /// <summary>The server reported no failures.</summary>
    Ok,

    /// <summary>We could not reach the server.</summary>
    Offline,

    /// <summary>The server reached and refused us: unpaired token, or a park it
    /// will not accept. Retrying the same work will not help.</summary>
    Rejected,

    /// <summary>Something locally is wrong - unreadable outbox, no site paired.</summary>
    Problem,
}
