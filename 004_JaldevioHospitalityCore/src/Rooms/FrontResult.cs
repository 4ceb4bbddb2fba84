/*
 * Reports whether an operation succeeded, carrying a problem message only on failure.
 */
namespace Jaldevio.Hospitality.Core.Rooms;

public sealed record FrontResult(bool Ok, string? Problem = null)
{
    public static readonly FrontResult Success = new(true);
    public static FrontResult Fail(string problem) => new(false, problem);
}
