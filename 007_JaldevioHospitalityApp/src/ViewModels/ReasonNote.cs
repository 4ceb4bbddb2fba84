namespace Jaldevio.Hospitality.App.ViewModels;

/// The rule for the note next to a reason: "Other" needs a sentence,
/// every other reason leaves the note optional.
public static class ReasonNote
{
    /// The catch-all reason that needs a note.
    public const string Other = "Other";

    /// The note is what the manager will read later, so it is the only place
    /// "Other" can say what it is a catch-all for.
    public static bool NoteRequired(string reason) =>
        string.Equals(reason, Other, StringComparison.OrdinalIgnoreCase);

    /// What the note box says next to the reason that was picked.
    public static string Label(string reason) => NoteRequired(reason)
        ? "Note (needed for Other)"
        : "Note (optional)";

    /// Shown when a reason that needs a note has none.
    public const string NoteNeededMessage = "Say what happened in the note.";
}
