using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// What a TSLPatcher install actually did, kept on the install rather than only in the log: how many
/// rows were merged, added and replaced per kind, the <c>StrRef</c> indices the install minted, the
/// <c>2DAMEMORY</c> tokens it set, and every warning, every error and every file it touched.
/// </summary>
public sealed class TslPatchReport
{
    /// <summary>The mod's own source folder.</summary>
    public string Source { get; init; } = "";

    /// <summary>The mod's caption.</summary>
    public string Caption { get; init; } = "";

    /// <summary>The mod's version.</summary>
    public string Version { get; init; } = "";

    /// <summary>The game's title at install time.</summary>
    public string Title { get; init; } = "";

    public List<string> Files { get; } = [];
    /// <summary>
    /// Ordinal keys give the JSON counts object an order that does not depend on culture, and keys
    /// that differ only in case stay separate counts.
    /// </summary>
    public SortedDictionary<string, int> Counts { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Every <c>2DAMEMORY</c> token the install set, keyed by token number.</summary>
    public SortedDictionary<int, string> Memory { get; } = new();
    public SortedDictionary<int, int> StrRefs { get; } = new();
    public List<TslRowAdded> RowsAdded { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Log { get; } = [];

    /// <summary>The installation's own game.</summary>
    public GameKind Game { get; init; }

    /// <summary>Wall-clock time the install took, in seconds.</summary>
    public double Seconds { get; set; }

    public TslPatchBuild Build { get; set; } = new();

    /// <summary>
    /// A missing key counts from zero, so Count("x") followed by Count("x", 3) leaves 4.
    /// </summary>
    internal void Count(string what, int by = 1) =>
        Counts[what] = Counts.GetValueOrDefault(what) + by;

    /// <summary>One line of the log.</summary>
    internal void Info(string message) => Log.Add(message);

    /// <summary>
    /// One warning: listed, and kept in the log with its prefix.
    /// </summary>
    internal void Warn(string message)
    {
        // Kept in both places: the list feeds the summary totals, and the log keeps the message in
        // sequence with the info lines.
        Warnings.Add(message);
        Log.Add("Warning: " + message);
    }

    /// <summary>
    /// One error: listed, and kept in the log with its prefix.
    /// </summary>
    internal void Error(string message)
    {
        Errors.Add(message);
        Log.Add("Error: " + message);
    }

    /// <summary>
    /// Everything the install said; ends with a summary of how it went.
    /// </summary>
    public IEnumerable<string> LogLines()
    {
        yield return $"{Caption} ({Source}), applied by Pelbenia";
        foreach (string line in Log)
            yield return line;
        // The totals come from the Warnings and Errors lists, not from prefixed lines in the log.
        yield return Errors.Count == 0 && Warnings.Count == 0
            ? "The installation is complete with no errors or warnings."
            : $"The installation is complete with {Errors.Count} errors and {Warnings.Count} warnings.";
    }

    /// <summary>
    /// The report as JSON.
    /// </summary>
    public string ToJson()
    {
        // The writer is disposed first, which flushes its buffered output into the stream, so
        // ToArray below sees the whole document.
        using var stream = new MemoryStream();
        static void Strings(Utf8JsonWriter w, string name, List<string> values)
        {
            w.WriteStartArray(name);
            foreach (string s in values)
                w.WriteStringValue(s);
            w.WriteEndArray();
        }
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", 1);
            w.WriteString("source", Source);
            w.WriteString("caption", Caption);
            w.WriteString("game", Game.ToString());
            // Two decimals, so 3.14159 seconds is written as 3.14.
            w.WriteNumber("seconds", Math.Round(Seconds, 2));

            w.WriteStartObject("counts");
            foreach (var (what, count) in Counts)
                w.WriteNumber(what, count);
            w.WriteEndObject();

            w.WriteStartObject("tokens");
            w.WriteStartObject("twoDAMemory");
            foreach (var (token, value) in Memory)
                w.WriteString($"2DAMEMORY{token}", value);
            w.WriteEndObject();
            w.WriteStartObject("strRef");
            foreach (var (token, strRef) in StrRefs)
                w.WriteNumber($"StrRef{token}", strRef);
            w.WriteEndObject();
            w.WriteEndObject();

            w.WriteStartArray("rowsAdded");
            foreach (var r in RowsAdded)
            {
                w.WriteStartObject();
                w.WriteString("table", r.Table);
                w.WriteNumber("row", r.Row);
                w.WriteString("label", r.Label);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            Strings(w, "files", Files);
            Strings(w, "warnings", Warnings);
            Strings(w, "errors", Errors);
            Strings(w, "log", Log);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
