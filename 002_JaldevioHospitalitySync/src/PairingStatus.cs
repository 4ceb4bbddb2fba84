namespace Jaldevio.Hospitality.Sync;

/// <summary>How an attempt to pair this till with a server ended.</summary>
public enum PairingStatus
{
    /// <summary>
    /// Pairing succeeded.
    /// </summary>
    Ok,

    /// <summary>No address or no pairing code was given.</summary>
    InvalidInput,

    /// <summary>The server was reached and said no.</summary>
    Refused,

    /// <summary>The server could not be reached.</summary>
    Unreachable,
}
