namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// Outcome of an order action — allowed, or the reason shown to the operator.
/// </summary>
public sealed record OrderResult(bool Ok, string? Problem = null)
{
    /// <summary>
    /// One shared instance serves every success. Because it is a record, results compare by value
    /// and need no reference equality.
    /// </summary>
    public static readonly OrderResult Success = new(true);

    public static OrderResult Fail(string problem) => new(false, problem);
}
