using System.Text;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>ASCII-only text, because that is all the printer we target reliably handles.</summary>
public static class AsciiSafe
{
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var sb = new StringBuilder(text.Length);
        // FormD splits accented letters into a base letter plus a combining mark. The mark is
        // dropped further down, so "é" prints as "e".
        var normalized = text.Normalize(NormalizationForm.FormD);
        foreach (var c in normalized)
        {
            // Newlines are kept so that Wrap can still split paragraphs after cleaning.
            if (c == '\n') { sb.Append('\n'); continue; }
            if (c == '\r') continue;

            switch (c)
            {
                // Dashes, smart quotes and the euro sign get ASCII stand-ins.
                case '–' or '—' or '−': sb.Append('-'); continue;
                case '‘' or '’': sb.Append('\''); continue;
                case '“' or '”': sb.Append('"'); continue;
                case '€': sb.Append("EUR"); continue;
            }

            if (CharUnicodeInfo_IsNonSpacingMark(c)) continue; // accents left after FormD

            // Control characters become spaces. Anything past '~' becomes '?', so each character
            // still has exactly one place on the line.
            sb.Append(c < 0x20 ? ' ' : c > 0x7E ? '?' : c);
        }
        return sb.ToString();
    }

    // NonSpacingMark is the category a FormD decomposition emits for the
    // combining accent ("é" -> "e" + U+0301), which is what we then discard.
    private static bool CharUnicodeInfo_IsNonSpacingMark(char c) =>
        System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
            == System.Globalization.UnicodeCategory.NonSpacingMark;
}
