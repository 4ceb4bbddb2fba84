namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>The recovery file itself cannot be read: empty, damaged or of another version.</summary>
public sealed class RecoveryFileException : Exception
{
    /// <summary>
    /// The inner exception keeps the parse or crypto cause for logs while the message stays
    /// readable.
    /// </summary>
    public RecoveryFileException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
