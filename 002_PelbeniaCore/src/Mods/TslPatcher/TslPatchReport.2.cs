namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

using Pelbenia.Core.Game;

/// <summary>What one <c>changes.ini</c> did to a game: what it edited, what it added, and what was left alone.</summary>
public sealed class TslPatchReport
{
    /// <summary>The game it was applied to.</summary>
    public GameKind Game { get; init; }

    /// <summary>The source folder, carried through for the report.</summary>
    public string Source { get; init; } = "";

    /// <summary>The display caption.</summary>
    public string Caption { get; init; } = "";

    /// <summary>The declared <c>ModVersion</c>, or empty.</summary>
    public string Version { get; init; } = "";

    /// <summary>The declared <c>ModTitle</c>, or the package title, or empty.</summary>
    public string Title { get; init; } = "";

    /// <summary>The built-in counters, by name.</summary>
    public SortedDictionary<string, int> Counts { get; } = new(StringComparer.Ordinal);

    /// <summary>What the <c>2DAMEMORYn</c> tokens resolved to, by number.</summary>
    public SortedDictionary<int, string> Memory { get; } = new();

    /// <summary>What the <c>StrRefn</c> tokens resolved to, by number.</summary>
    public SortedDictionary<int, int> StrRefs { get; } = new();

    /// <summary>Rows the mod added to tables.</summary>
    public List<TslRowAdded> RowsAdded { get; } = new();

    /// <summary>The files a Files section added, modified, or part-installed, in install order.</summary>
    public List<string> Files { get; } = new();

    /// <summary>Warnings raised while applying.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Errors raised while applying.</summary>
    public List<string> Errors { get; } = new();

    /// <summary>Notes made along the way, in order.</summary>
    public List<string> Log { get; } = new();

    /// <summary>The compiled output.</summary>
    public TslPatchBuild Build { get; set; } = new();

    /// <summary>Seconds taken, to two places.</summary>
    public double Seconds { get; set; }

    /// <summary>
    /// A name seen for the first time starts from zero, so the first call stores just the
    /// increment; by may be negative or zero, and a zero still adds the name to the counts.
    /// </summary>
    internal void Count(string what, int by = 1) => Counts[what] = Counts.GetValueOrDefault(what) + by;
    internal void Info(string message) => Log.Add(message);
    /// <summary>
    /// Warnings and errors go both to their own list, which the closing line and the JSON count,
    /// and to the log with a prefix, so they keep their place among the notes.
    /// </summary>
    internal void Warn(string message) { Warnings.Add(message); Log.Add("Warning: " + message); }
    internal void Error(string message) { Errors.Add(message); Log.Add("Error: " + message); }

    /// <summary>
    /// The lines Pelbenia shows: a heading, the notes in order, and a closing line that
    /// counts the errors and warnings when there are any.
    /// </summary>
    public IEnumerable<string> LogLines()
    {
        // The heading always comes first, even when no notes were made; an empty caption or source
        // still yields the parentheses.
        yield return Caption + " (" + Source + "), applied by Pelbenia";
        // Notes come out in the order they were added, which is the order the work was done.
        foreach (var line in Log) yield return line;
        // The counts are not pluralised, so one error reads as "1 errors".
        yield return Errors.Count == 0 && Warnings.Count == 0
            ? "The installation is complete with no errors or warnings."
            : $"The installation is complete with {Errors.Count} errors and {Warnings.Count} warnings.";
    }

    /// <summary>
    /// The report as indented JSON, which names the game in it.
    /// </summary>
    /// <returns>The text to write.</returns>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        version = 1,
        source = Source,
        caption = Caption,
        game = Game.ToString(),
        seconds = Math.Round(Seconds, 2),
        counts = Counts,
        tokens = new
        {
            memory = Memory.ToDictionary(p => $"2DAMEMORY{p.Key}", p => p.Value),
            strRefs = StrRefs.ToDictionary(p => $"StrRef{p.Key}", p => p.Value),
        },
        rowsAdded = RowsAdded.Select(r => new { table = r.Table, row = r.Row, label = r.Label }),
        files = Files,
        warnings = Warnings,
        errors = Errors,
        log = Log,
    }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
