using System.IO;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Where the till keeps its files, in one place: a folder of its own in the
/// user's local application data.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Worked out once when first used; every other path sits inside it.
    /// </summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldevio", "Hospitality");

    public static string Database => Path.Combine(Folder, "till.db");
    public static string KeyFile => Path.Combine(Folder, "till.key");
    public static string RecoveryFile => Path.Combine(Folder, "till.recovery");
    public static string Logs => Path.Combine(Folder, "logs");
    public static string Backups => Path.Combine(Folder, "backups");

    /// <summary>Records how the till runs: on its own, as a hub, or connected to one.</summary>
    public static string ModeFile => Path.Combine(Folder, "mode.json");

    /// <summary>The hub's own certificate.</summary>
    public static string HubCertificate => Path.Combine(Folder, "hub.pfx");

    /// <summary>The link a connected till reconnects to the hub with.</summary>
    public static string HubLinkFile => Path.Combine(Folder, "hub-link.dat");

    /// <summary>Names an optional second folder the till copies its backups to, usually on a USB drive.</summary>
    public static string BackupFolderFile => Path.Combine(Folder, "backup-folder.txt");
}
