namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// What this till is — standalone, the one that holds the shared data, or one of
/// the other tills. Decided once, in the first-run wizard, before the till opens.
/// </summary>
public enum TillMode
{
    /// <summary>One computer, served straight off its own PostgreSQL.</summary>
    Single,

    /// <summary>The restaurant's central till — the one the others connect to.</summary>
    Hub,

    /// <summary>A till that connects to the hub on the network.</summary>
    Station
}

/// <summary>
/// What the installer needs to run a till: which mode it is, and — for a hub — which
/// port it listens on. That port is also what a station's address has to match.
/// </summary>
/// <param name="HubPort">
/// 47821, unless the building's network forces something else. Any port between
/// <see cref="MinPort"/> and <see cref="MaxPort"/> is accepted by <see cref="ModeFile"/>.
/// </param>
public sealed record ModeSettings(TillMode Mode = TillMode.Single, int HubPort = ModeSettings.DefaultPort)
{
    /// <summary>
    /// Used when the wizard leaves the port alone, and by every fallback in ModeFile.Load.
    /// </summary>
    public const int DefaultPort = 47821;

    /// <summary>The lowest port a till may use — anything below it is rejected.</summary>
    public const int MinPort = 1024;

    /// <summary>
    /// The highest TCP port number; CheckPort accepts 1024 and 65535 themselves.
    /// </summary>
    public const int MaxPort = 65535;

    /// <summary>
    /// Why a port is unusable, or null if it's fine. Kept apart from the page so it can be
    /// tested without standing up a wizard.
    /// </summary>
    public static string? CheckPort(int port) =>
        port is < MinPort or > MaxPort ? $"The port must be a number between {MinPort} and {MaxPort}." : null;

    /// <summary>
    /// Any value outside Hub and Station, including an undefined cast, is shown as "Single PC".
    /// </summary>
    public static string Describe(TillMode mode) => mode switch
    {
        TillMode.Hub => "Hub",
        TillMode.Station => "Station",
        _ => "Single PC"
    };
}

/// <summary>
/// The mode file — written once by the first-run wizard. Deliberately a
/// different file to the database config bundle: it's written first and owns
/// nothing about the connection, because a station's connection doesn't exist
/// until it's configured.
/// </summary>
public static class ModeFile
{
    /// <summary>Reads what the install is. Anything unreadable reads as what a fresh install is—single.</summary>
    public static ModeSettings Load(string path)
    {
        try
        {
            // No file means the wizard hasn't run yet, so this is the fresh-install default:
            // Single on port 47821.
            if (!File.Exists(path))
            {
                return new ModeSettings();
            }

            var settings = System.Text.Json.JsonSerializer.Deserialize<ModeSettings>(File.ReadAllText(path));

            // A hand-edited file is still just two values, and a till can still be opened by hand — so it's
            // held to the same rule the wizard's field holds. Falling back to single mode keeps the till
            // openable; rejecting the port keeps a hub off port 1.
            return settings is not null && Enum.IsDefined(settings.Mode) && ModeSettings.CheckPort(settings.HubPort) is null
                ? settings
                : new ModeSettings();
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // A file that isn't valid JSON, can't be read or is locked reads as a single till
            // instead of stopping startup; any other exception still propagates.
            return new ModeSettings();
        }
    }

    public static void Save(string path, ModeSettings settings)
    {
        var problem = ModeSettings.CheckPort(settings.HubPort);

        // Thrown here, not just passed to the page: a mode file with a bad port is never
        // written. Load already reads such a file as single till.
        if (problem is not null)
        {
            // The message is the same text CheckPort gives the page.
            throw new ArgumentException(problem);
        }

        // GetFullPath first, so a bare file name still yields its directory rather than an empty
        // one.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // Write then rename, for the same reason as the database config file: a half
        // written file doesn't read as an empty mode — it isn't read at all.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(settings));
        // The rename replaces any existing mode file in one step, so a reader sees either the old
        // settings or the new ones, never a partial write.
        File.Move(tempPath, path, overwrite: true);
    }
}
