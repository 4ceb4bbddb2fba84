namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// Current is parsed by UpdateRules.TryParse; text it cannot parse leaves the status Unknown.
/// </summary>
public interface IAppVersion
{
    /// <summary>The version this till is running, as displayed: "1.0.0", or
    /// "1.0.0-beta.1" for a build between releases.</summary>
    string Current { get; }
}
