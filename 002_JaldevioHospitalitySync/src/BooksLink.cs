namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// What the till believes about contacting its server.
/// </summary>
public enum BooksLink
{
    /// <summary>Nothing attempted yet this session.</summary>
    Unknown,

    /// <summary>
    /// The last contact succeeded.
    /// </summary>
    Online,

    /// <summary>
    /// The server could not be reached.
    /// </summary>
    Offline,

    /// <summary>
    /// The server was reached but something needs a person.
    /// </summary>
    Attention,
}
