namespace Pelbenia.Core.Formats.Layout;

/// <summary>
/// A module's room visibility list (.vis): each line is a room name optionally followed by a
/// count N, and the N following lines name the rooms visible from that room.
///
/// The lists in a file may be one-way: a room can name another that never names it back.
/// Parsing adds the missing reverse edge so the graph reads as symmetric, and
/// ListedLinks/OneWayLinks report how much of it was actually in the file.
/// </summary>
public sealed class VisFile
{
    /// <summary>visibility[room] = every room that room can see.</summary>
    public Dictionary<string, HashSet<string>> Visibility { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Same relation, in the order the links were added.</summary>
    private readonly Dictionary<string, List<string>> _order = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared empty set returned for unknown rooms, so lookups of a missing room never allocate or
    /// add an entry.
    /// </summary>
    private static readonly HashSet<string> NoRooms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Distinct (room, listed room) pairs actually present in the file, before any
    /// reverse edges were added.</summary>
    public int ListedLinks { get; private set; }

    /// <summary>Listed pairs whose reverse direction was not listed — the edges that had to be
    /// added.</summary>
    public int OneWayLinks { get; private set; }

    /// <summary>Rooms visible from the given room, or an empty set if it has none.</summary>
    public IReadOnlySet<string> LinkedWith(string room) =>
        Visibility.TryGetValue(room, out HashSet<string>? set) ? set : NoRooms;

    /// <summary>A room's visibility in the order the links were added.</summary>
    public IReadOnlyList<string> LinkedInOrder(string room) =>
        _order.TryGetValue(room, out List<string>? o) ? o : [];

    /// <summary>From raw bytes, decoded with the game's text encoding.</summary>
    public static VisFile Parse(byte[] data, IEnumerable<string> rooms) =>
        Parse(Core.IO.KotorEncoding.Default.GetString(data), rooms);

    /// <summary>
    /// Only rooms in the given list can start a block or be linked. Names compare
    /// case-insensitively throughout.
    /// </summary>
    public static VisFile Parse(string text, IEnumerable<string> rooms)
    {
        var vis = new VisFile();
        var roomSet = new HashSet<string>(rooms, StringComparer.OrdinalIgnoreCase);

        // Every (A,B) pair actually LISTED in the file. OneWayLinks must be computed from
        // this and not from the links we write, otherwise the reverse edge added for (A,B)
        // would be mistaken for a listed (B,A).
        var listed = new HashSet<(string A, string B)>();

        // A line starts a block only if it names a known room and carries a positive count;
        // the following count lines are consumed as that block's entries.
        string[][] tokens = [.. text.Replace("\r", "").Split('\n')
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Length > 0)];
        for (int i = 0; i < tokens.Length; i++)
        {
            string[] tok = tokens[i];
            string key = tok[0];
            // Lines that fail any of these checks are skipped without consuming anything. A room
            // with a zero, negative or unparsable count therefore lists nothing.
            if (tok.Length < 2 || !int.TryParse(tok[1], out int count)
                || count <= 0 || !roomSet.Contains(key)) continue;

            // A count larger than the lines remaining stops at end of input instead of failing.
            // Skipped entries still use up one of the count's lines.
            for (int j = 0; j < count && i + 1 < tokens.Length; j++)
            {
                // Only the first token of an entry line is used as the room name, and anything
                // after it is ignored.
                string target = tokens[++i][0];
                if (!roomSet.Contains(target)) continue; // unknown entry
                // Pairs are lowercased so that a repeat differing only in case counts once in
                // ListedLinks.
                if (!listed.Add((key.ToLowerInvariant(), target.ToLowerInvariant()))) continue; // file repeated itself
                // A self entry still counts as listed, and it is its own reverse, so it never adds
                // to OneWayLinks.
                if (key.Equals(target, StringComparison.OrdinalIgnoreCase)) continue; // self
                vis.Link(key, target);
                vis.Link(target, key); // and they see the listing room back
            }
        }

        vis.ListedLinks = listed.Count;
        // Example: with (a,b) and (b,a) listed plus (a,c), ListedLinks is 3 and OneWayLinks is 1.
        vis.OneWayLinks = listed.Count(p => !listed.Contains((p.B, p.A)));
        return vis;
    }

    private void Link(string from, string to)
    {
        if (!Visibility.TryGetValue(from, out HashSet<string>? set))
            Visibility[from] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stopping on a duplicate keeps the order list free of repeats, so it matches the set.
        if (!set.Add(to)) return; // already linked

        if (!_order.TryGetValue(from, out List<string>? o))
            _order[from] = o = [];
        o.Add(to);
    }
}
