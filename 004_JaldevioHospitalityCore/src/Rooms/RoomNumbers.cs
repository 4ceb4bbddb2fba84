/*
 * Expands typed room input into a flat list of room numbers, or returns an empty list with a
 * message for the user. Each comma, semicolon or newline separated entry is either a numeric
 * range, which is expanded, or kept as written. The size cap is checked once per entry and applies
 * to the running total, and duplicates are rejected only after every entry has been read.
 */
namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>Turns "101", "101, 102, 201" or "101-110" into a list of room numbers.</summary>
public static class RoomNumbers
{
    public const int MaxAtOnce = 300;

    public static (IReadOnlyList<string> Numbers, string? Message) Expand(string? text)
    {
        var list = new List<string>();
        // A null input becomes empty and yields the "type a room number" message, since no entries
        // survive the split.
        foreach (string raw in (text ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int dash = raw.IndexOf('-');
            // The dash must come after the first character and both sides must parse, so "-5" or
            // "A-12" is stored as a single literal room name.
            if (dash > 0 && int.TryParse(raw[..dash].Trim(), out int from) && int.TryParse(raw[(dash + 1)..].Trim(), out int to))
            {
                if (to < from)
                {
                    return ([], $"\"{raw}\" runs backwards. Write the smaller number first.");
                }

                // "101-500" gives 500 - 101 + 1 = 400 rooms, over 300, so it is refused before any
                // number is added.
                if (to - from + 1 > MaxAtOnce)
                {
                    return ([], $"A range can have up to {MaxAtOnce} rooms. Add the rest in a second step.");
                }

                // A range written with leading zeros, such as "0101-0120", keeps them: 0101..0120.
                string pad = raw[..dash].Trim().StartsWith('0') ? new string('0', raw[..dash].Trim().Length) : "";
                for (int n = from; n <= to; n++)
                {
                    // With pad "0000", 101.ToString("0000") gives "0101"; the width comes only
                    // from the start of the range.
                    list.Add(pad.Length > 0 ? n.ToString(pad) : n.ToString());
                }
            }
            else
            {
                list.Add(raw);
            }

            // "101-250, 301-460" passes each range check but reaches 310 here and fails.
            if (list.Count > MaxAtOnce)
            {
                return ([], $"Add up to {MaxAtOnce} rooms at a time.");
            }
        }

        if (list.Count == 0)
        {
            return ([], "Type a room number, a list (101, 102) or a range (101-110).");
        }

        // Duplicates compare case-insensitively, so "a1, A1" fails, as does "101, 100-102", where
        // the range repeats 101.
        var dup = list.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        return dup is null ? (list, null) : ([], $"Room {dup.Key} is in the list twice.");
    }
}
