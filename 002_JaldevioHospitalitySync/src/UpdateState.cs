namespace Jaldevio.Hospitality.Sync;

/// <summary>Where this till stands against the latest release.</summary>
public enum UpdateState
{
    /// <summary>Not asked yet, or the answer could not be read.</summary>
    Unknown,

    /// <summary>
    /// The running version is at or above the latest release.
    /// </summary>
    UpToDate,

    /// <summary>A newer release exists; updating is optional.</summary>
    Available,

    /// <summary>This till is below the release's minimum version.</summary>
    Required,
}
