namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>The key typed in does not open the recovery file.</summary>
public sealed class WrongRecoveryKeyException : Exception
{
    /// <summary>
    /// A fixed message with no inner exception, so it says nothing of which check failed.
    /// </summary>
    public WrongRecoveryKeyException() : base("That recovery key does not open this recovery file.")
    {
    }
}
