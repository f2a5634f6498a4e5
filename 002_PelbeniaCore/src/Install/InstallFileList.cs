using System.Globalization;
using System.Text;
using JetBrains.Annotations;

namespace Pelbenia.Core.Install;

/// <summary>
/// The per-file report next to the install check report, and its reading back.
///
/// The format is a banner, the release, the hash, the time of the check and the counts, then one line per
/// file, sorted with override first, then modules, then everything else, each by path:
///
///     # Pelbenia game folder files 1
///     # release: tslpatcher
///     # hash: 6f1b0c2a9d3e4b51
///     # checked: 2026-05-31T10:22:08Z
///     # counts: changed 8, added 1383, missing 218
///     change	path	size	releaseSize
///     added	override/line_001.wav	41188
///     missing	override/cut_004.wav		48123
/// </summary>
[PublicAPI]
public static class InstallFileList
{
    /// <summary>Where the report sits, next to the check report.</summary>
    public const string ReportName = "game-folder-files.tsv";

    /// <summary>The format, in the banner.</summary>
    public const int Format = 1;

    private const string Banner = "# Pelbenia game folder files ";
    private const string ColumnLine = "change\tpath\tsize\treleaseSize";

    /// <summary>
    /// The check against its report, as one list: the files the release has that are missing or different, and
    /// the files that are not the release's at all. Sorted the way <see cref="Sort"/> sorts.
    /// </summary>
    /// <param name="check">The last check.</param>
    /// <param name="differing">Paths of the release's own files whose size or hash differ.</param>
    public static List<InstallFileEntry> Of(InstallCheck check, IReadOnlyList<string> differing)
    {
        var files = new List<InstallFileEntry>();

        // Without a release there is nothing to be missing or changed: only the extras are listed.
        if (check.Release is null)
        {
            foreach (var f in check.Extras)
            {
                files.Add(new InstallFileEntry(f.Path, InstallFileChange.Added, f.ActualSize, null));
            }

            return Sort(files);
        }

        // The release's list by path, so the differing paths the hasher found can be given their size.
        var by = new Dictionary<string, FileCheck>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in check.Files)
        {
            by.TryAdd(f.Path, f);
        }

        // A path both missing and differing is listed once, as missing, because missing paths are
        // added first. The set ignores case, so "Override/a.wav" and "override/a.wav" count as one
        // path.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in check.Missing)
        {
            if (seen.Add(f.Path))
            {
                files.Add(new InstallFileEntry(f.Path, InstallFileChange.Missing, null, f.ExpectedSize));
            }
        }

        foreach (var path in differing)
        {
            if (seen.Add(path))
            {
                // A differing path the release list doesn't hold keeps its own spelling and gets
                // no sizes. A path the list does hold takes the release's spelling.
                var f = by.GetValueOrDefault(path);
                files.Add(new InstallFileEntry(f?.Path ?? path, InstallFileChange.Changed, f?.ActualSize, f?.ExpectedSize));
            }
        }

        // Extras are not checked against the set. They are not the release's files, so they cannot
        // collide with missing or changed paths.
        foreach (var f in check.Extras)
        {
            files.Add(new InstallFileEntry(f.Path, InstallFileChange.Added, f.ActualSize, null));
        }

        return Sort(files);
    }

    /// <summary>
    /// Sorts override first, then modules, then everything else, and within that by path, not case-sensitively.
    /// </summary>
    public static List<InstallFileEntry> Sort(List<InstallFileEntry> list)
    {
        // Paths that differ only by case are ordered ordinally. That makes the order total, so the
        // unstable List.Sort always gives the same output. For example, "Override/A.wav" sorts
        // before "override/a.wav".
        list.Sort((a, b) => Order(a.Top) == Order(b.Top)
            ? string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase) is var c && c != 0
                ? c
                : string.CompareOrdinal(a.Path, b.Path)
            : Order(a.Top).CompareTo(Order(b.Top)));
        return list;
    }

    /// <summary>
    /// The match is case-sensitive: a top folder spelt any other way than exactly "override" or
    /// "modules" sorts last.
    /// </summary>
    private static int Order(string top) => top switch
    {
        "override" => 0,
        "modules" => 1,
        _ => 2,
    };

    /// <summary>
    /// Anything not Changed or Added is written as "missing", which Parse reads back as Missing.
    /// </summary>
    private static string Word(InstallFileChange change) => change switch
    {
        InstallFileChange.Changed => "changed",
        InstallFileChange.Added => "added",
        _ => "missing",
    };

    /// <summary>
    /// The report as it is written: the banner, the release and hash of the fingerprint, the time of the check
    /// and the counts, then the rows.
    /// </summary>
    public static string Text(InstallFingerprint print, IReadOnlyList<InstallFileEntry> entries, DateTimeOffset checkedAt)
    {
        var b = new StringBuilder();
        b.Append(Banner).Append(Format).Append('\n');
        b.Append("# release: ").Append(print.Release ?? "unrecognised").Append('\n');
        b.Append("# hash: ").Append(print.Hash).Append('\n');
        // A fixed UTC pattern with the invariant culture makes the line the same on every locale.
        b.Append("# checked: ").Append(checkedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        b.Append(CultureInfo.InvariantCulture, $"# counts: changed {entries.Count(e => e.Change == InstallFileChange.Changed)}, added {entries.Count(e => e.Change == InstallFileChange.Added)}, missing {entries.Count(e => e.Change == InstallFileChange.Missing)}\n");
        b.Append(ColumnLine).Append('\n');
        foreach (var e in entries)
        {
            // Trailing tabs from empty sizes are dropped, so an added row ends "\t41188". An empty
            // size before a release size stays as a blank column, as in "missing\tpath\t\t48123".
            b.Append(string.Create(CultureInfo.InvariantCulture, $"{Word(e.Change)}\t{e.Path}\t{e.Size}\t{e.ReleaseSize}")
                .TrimEnd('\t')).Append('\n');
        }

        return b.ToString();
    }

    /// <summary>
    /// Writes the report, or removes it when there are no entries.
    /// </summary>
    /// <returns>The reason the file could not be written or removed, or null.</returns>
    public static string? Write(string path, InstallFingerprint print, IReadOnlyList<InstallFileEntry> entries, DateTimeOffset checkedAt)
    {
        try
        {
            if (entries.Count == 0)
            {
                // File.Delete does not throw when the file is absent, so an empty list with no
                // report is not an error.
                File.Delete(path);
                return null;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Writing to a side file and then moving it over the report means a reader sees either
            // the old report or the whole new one.
            var tmp = path + ".tmp";
            // Writing without a byte order mark keeps the banner at the very start of the text,
            // where Parse looks for it.
            File.WriteAllText(tmp, Text(print, entries, checkedAt), new UTF8Encoding(false));
            File.Move(tmp, path, true);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// What was read back: the header lines of the report, each listed file with the change on it, and how many
    /// lines the report said were cut.
    /// </summary>
    public sealed record Parsed(
        IReadOnlyDictionary<string, string> Header,
        IReadOnlyList<InstallFileEntry> Entries,
        int CutLines)
    {
        public string? Release => Header.GetValueOrDefault("release");

        public string? Hash => Header.GetValueOrDefault("hash");

        public string? Checked => Header.GetValueOrDefault("checked");
    }

    /// <summary>
    /// Reads a file list report. Null when the text does not start with the report's banner.
    /// </summary>
    public static Parsed? Parse(string text)
    {
        // Dropping '\r' lets reports with CRLF line ends read the same as LF ones.
        var lines = text.Replace("\r", "").Split('\n');
        if (lines.Length == 0 || !lines[0].StartsWith(Banner, StringComparison.Ordinal))
        {
            return null;
        }

        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<InstallFileEntry>();
        var cut = 0;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith('#'))
            {
                if (line.StartsWith("# [... ", StringComparison.Ordinal))
                {
                    // "# [... 34 more lines]"
                    var parts = line.Split(' ');
                    // "# [... 34 more lines]" splits on spaces to "#", "[...", "34", ..., so the
                    // count sits at index 2. NumberStyles.None rejects a sign, so a negative count
                    // is never added.
                    if (parts.Length > 2 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                    {
                        cut += n;
                    }
                }
                else
                {
                    var colon = line.IndexOf(':');
                    // The key must be at least one character after "# ". In "# release: x" the
                    // colon is at 9, giving the key "release". A repeated key keeps its last
                    // value.
                    if (colon > 2)
                    {
                        header[line[2..colon].Trim()] = line[(colon + 1)..].Trim();
                    }
                }

                continue;
            }

            var columns = line.Split('\t');
            // The column line and blank lines fall through here. The column line's first word
            // "change" matches no change, and a blank line has one part.
            if (columns.Length >= 2)
            {
                var change = columns[0] switch
                {
                    "changed" => InstallFileChange.Changed,
                    "added" => InstallFileChange.Added,
                    "missing" => InstallFileChange.Missing,
                    _ => (InstallFileChange?)null,
                };
                if (change is { } c)
                {
                    entries.Add(new InstallFileEntry(columns[1], c, Size(columns, 2), Size(columns, 3)));
                }
            }
        }

        return new Parsed(header, entries, cut);
    }

    /// <summary>
    /// A missing, empty or non-numeric column gives null rather than zero.
    /// </summary>
    private static long? Size(string[] parts, int i) => parts.Length > i && long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// A read-back report as lines: the counts, the counts per top folder, and the first few names of what was
    /// added and changed in override.
    /// </summary>
    public static List<string> Summary(Parsed list, int names = 20)
    {
        var s = new List<string>();
        var files = list.Entries;
        s.Add($"{files.Count} files: {CountOf(files, InstallFileChange.Changed)} changed, {CountOf(files, InstallFileChange.Added)} added, {CountOf(files, InstallFileChange.Missing)} missing"
            + $" (release {list.Release ?? "?"}, hash {(list.Hash is { Length: > 0 } h ? h : "?")}"
            + $"{(list.Checked is { } d ? ", checked " + d : "")})");
        if (list.CutLines > 0)
        {
            // The counts above come only from the rows that were kept, so they can be lower than
            // the banner's counts.
            s.Add($"(the report cut {list.CutLines} more lines: the counts are of the lines kept)");
        }

        foreach (var group in files.GroupBy(f => f.Top)
                     .OrderBy(g => Order(g.Key))
                     .ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            // Files at the install root have an empty top folder.
            var top = group.Key.Length == 0 ? "(root)" : group.Key;
            s.Add($"  {top,-16} {CountOf(group, InstallFileChange.Changed),6} changed {CountOf(group, InstallFileChange.Added),6} added {CountOf(group, InstallFileChange.Missing),6} missing");
        }

        var over = files.Where(f => f.Top == "override").ToList();
        foreach (var change in (InstallFileChange[])[InstallFileChange.Added, InstallFileChange.Changed])
        {
            var one = over.Where(f => f.Change == change).Select(f => f.Name).ToList();
            if (one.Count == 0)
            {
                continue;
            }

            var shown = string.Join(", ", one.Take(names));
            // With 25 names and names = 20, the first 20 are shown, followed by " +5 more".
            s.Add($"  Override {Word(change)}: {shown}{(one.Count > names ? $" +{one.Count - names} more" : "")}");
        }

        return s;
    }

    internal static int CountOf(IEnumerable<InstallFileEntry> files, InstallFileChange change) => files.Count(f => f.Change == change);
}
