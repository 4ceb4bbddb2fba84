using System.Diagnostics;
using System.Windows;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Restarts the till, for the settings that do not take effect until it is
/// started again.
///
/// The new copy is started with <see cref="Flag"/> so it knows it was restarted.
/// </summary>
public static class AppRestart
{
    public const string Flag = "--restarted";

    /// <summary>
    /// The new copy is started before this one shuts down; if the path is unknown the till simply
    /// closes.
    /// </summary>
    public static void Now()
    {
        var exe = Environment.ProcessPath;
        if (exe is not null)
            Process.Start(new ProcessStartInfo(exe, Flag) { UseShellExecute = true });

        Application.Current.Shutdown();
    }
}
