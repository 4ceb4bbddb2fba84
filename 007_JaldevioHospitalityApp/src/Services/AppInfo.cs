using System.Reflection;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// The till's version, as it is reported to the server and to a user reading
/// a support note.
///
/// <para>
/// Taken from the assembly rather than being a constant so there is only ONE
/// number to change.
/// </para>
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The version without its build metadata: what the server compares.
    /// </summary>
    public static string Version { get; } = Read();

    /// <summary>
    /// Worked out once; a build "1.4.2+abc" reports "1.4.2".
    /// </summary>
    private static string Read()
    {
        // The informational version carries the exact build; the assembly
        // version is the fallback.
        var assembly = typeof(AppInfo).Assembly;
        var info = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();

        // Neither version available gives the literal "unknown".
        if (string.IsNullOrWhiteSpace(info)) return "unknown";

        // The '+' suffix is the build metadata; the server wants the plain number.
        var plus = info.IndexOf('+');
        // A '+' at the very start is left as it is, since the prefix before it would be empty.
        return plus > 0 ? info[..plus] : info;
    }
}
