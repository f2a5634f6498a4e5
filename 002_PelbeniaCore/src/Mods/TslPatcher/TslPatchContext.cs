using System.Globalization;
using System.Text.RegularExpressions;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// What one run of a changes.ini shares between its steps: the 2DAMEMORY / StrRef token memory, the
/// refusals met on the way, and the files of the TSLPatchData folder by name.
///
/// Memory can hold a field PATH rather than a value: a 2DAMEMORY token set to a GFF field path is kept
/// apart from one set to a value, and asking for the value of the first is an error.
/// </summary>
internal sealed partial class TslPatchContext
{
    /// <summary>
    /// Keyed by bare file name in any case, so two files differing only in case keep whichever the
    /// enumeration met first; TryAdd never throws on that clash.
    /// </summary>
    private readonly Dictionary<string, string> _dataFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>2DAMEMORY, for a value.</summary>
    public Dictionary<int, string> Memory { get; } = new();

    /// <summary>2DAMEMORY, for a field path.</summary>
    public Dictionary<int, string[]> FieldPaths { get; } = new();

    /// <summary>Every refusal met so far, each message once.</summary>
    public List<string> Refusals { get; } = new();

    /// <summary>StrRef tokens, to the StrRef each was given.</summary>
    public Dictionary<int, int> StrRefs { get; } = new();

    public TslPatchContext(ChangesIni ini, string dataFolder, TslPatchState state, TslPatchReport report, GameKind game)
    {
        Ini = ini;
        DataFolder = dataFolder;
        State = state;
        Report = report;
        Game = game;

        // Only the top level of the data folder is listed; files in subfolders are never found by
        // DataFile.
        foreach (string file in Directory.EnumerateFiles(dataFolder))
            _dataFiles.TryAdd(Path.GetFileName(file), file);
    }

    public ChangesIni Ini { get; }

    public string DataFolder { get; }

    public TslPatchState State { get; }

    public TslPatchReport Report { get; }

    public GameKind Game { get; }

    /// <summary>The table merger, when there is one.</summary>
    public TslTableMerge? Merge { get; init; }

    public void SetMemory(int token, string value)
    {
        // A token holds either a value or a field path, never both: setting one drops the other,
        // so the later assignment wins.
        Memory[token] = value;
        FieldPaths.Remove(token);
    }

    public void SetFieldPath(int token, string[] path)
    {
        // Clears any value under the same token, so Value then throws rather than handing back a
        // stale value.
        FieldPaths[token] = path;
        Memory.Remove(token);
    }

    /// <summary>The token a 2DA cell named, if it named a GFF field path rather than a value.</summary>
    public string[]? FieldPathOf(string value)
    {
        Match match = TokenPattern().Match(value);

        // Only a whole-string 2DAMEMORY token counts; a StrRef token or text with anything around
        // the token gives null.
        return match.Success
               && match.Groups[1].Value.Equals("2DAMEMORY", StringComparison.OrdinalIgnoreCase)
               && FieldPaths.TryGetValue(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), out string[]? path)
            ? path
            : null;
    }

    public void Refuse(TslPatchException e)
    {
        // A plain list scan keeps the first-seen order of messages; the cost grows with the number
        // of refusals, which stays small.
        if (!Refusals.Contains(e.Message)) Refusals.Add(e.Message);
    }

    /// <summary>The full path of a file of the TSLPatchData folder, by name in any case, or null.</summary>
    public string? DataFile(string name) => _dataFiles.GetValueOrDefault(name);

    /// <summary>
    /// Anchored, so "2DAMEMORY5" matches but "x2DAMEMORY5" does not. \d+ can exceed int range and
    /// make int.Parse throw an OverflowException.
    /// </summary>
    [GeneratedRegex(@"^(2DAMEMORY|StrRef)(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex TokenPattern();

    public static bool IsToken(string value) => TokenPattern().IsMatch(value);

    public string Value(string value)
    {
        Match match = TokenPattern().Match(value);
        // Anything that is not a token passes through unchanged, so literal cell text needs no
        // escaping.
        if (!match.Success) return value;

        int number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (match.Groups[1].Value.Equals("StrRef", StringComparison.OrdinalIgnoreCase))
        {
            return StrRefs.TryGetValue(number, out int strRef)
                ? strRef.ToString(CultureInfo.InvariantCulture)
                : throw new TslEditException($"StrRef{number} was never set");
        }

        // A field path is checked before the value so a token last set as a path is reported as
        // such instead of read as missing.
        return FieldPaths.TryGetValue(number, out string[]? path)
            ? throw new TslEditException($"2DAMEMORY{number} holds a GFF field path ({string.Join('\\', path)}), not a value")
            : Memory.TryGetValue(number, out string? text)
            ? text
            : throw new TslEditException($"2DAMEMORY{number} was never set");
    }

    public IniSection Section(string name, string from) =>
        Ini.Section(name) ?? throw new TslEditException($"{from} names section [{name}], which changes.ini hasn't got");

    /// <summary>
    /// Every entry of a list section in order, with whether its key is a Replace one. A key that is
    /// neither File, Replace nor one of <paramref name="words"/> (each with a number after it) is refused.
    /// </summary>
    public static IEnumerable<(string Key, string Value, bool Replace)> FileKeys(IniSection section, string listName, params string[] words)
    {
        foreach ((string key, string value) in section.Entries)
        {
            // Only trailing digits come off: "File12" gives "File" and "Replace3" gives "Replace";
            // a bare "File" with no number is accepted too.
            string word = key.TrimEnd("0123456789".ToCharArray());

            // Replace is tested first and flagged true; every other accepted word yields false.
            if (word.Equals("Replace", StringComparison.OrdinalIgnoreCase)) yield return (key, value, true);
            else if (word.Equals("File", StringComparison.OrdinalIgnoreCase)
                     || words.Any(w => w.Equals(word, StringComparison.OrdinalIgnoreCase)))
                yield return (key, value, false);
            else throw new TslPatchException($"[{listName}] has a key Pelbenia doesn't know: {key}");
        }
    }
}
