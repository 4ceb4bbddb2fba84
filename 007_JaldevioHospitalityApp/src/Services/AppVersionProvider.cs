using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>Reports the installed version, for the sync push and ping.</summary>
public sealed class AppVersionProvider : IAppVersion
{
    /// <summary>
    /// Reads the cached AppInfo value, so the number is the same on every call.
    /// </summary>
    public string Current => AppInfo.Version;
}
