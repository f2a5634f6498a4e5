using System.Globalization;
using System.Text;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// A .txi texture-information file.
///
/// <para>Each non-empty line is a <c>key value</c> pair, split at the first space or tab.
/// A few keys (<c>upperleftcoords</c>, <c>lowerrightcoords</c>, <c>channelscale</c>,
/// <c>channeltranslate</c>, <c>filerange</c>) followed by a count start a block: the next
/// count lines are collected as that block's entries.</para>
/// </summary>
public sealed class TxiFile {
    private static readonly HashSet<string> _blockKeys = new(StringComparer.OrdinalIgnoreCase) {
        "upperleftcoords", "lowerrightcoords", "channelscale",
        "channeltranslate", "filerange"
    };

    /// <summary>Top-level <c>key value</c> pairs, case-insensitively keyed.</summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Multi-valued <c>KEY N</c> blocks.</summary>
    public Dictionary<string, List<string>> Blocks { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every top-level line in order, for the section scan
    /// (<see cref="ValuesAfter"/>).</summary>
    public List<KeyValuePair<string, string>> Lines { get; } = [];

    /// <summary>
    /// The <c>key value</c> pairs of every line after the first occurrence of
    /// <paramref name="key"/>; empty when the key does not occur.
    /// </summary>
    public Dictionary<string, string> ValuesAfter(string key) {
        var after = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int at = Lines.FindIndex(l => l.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return after;
        // Later duplicates overwrite earlier ones, so the last value after the marker wins.
        for (int i = at + 1; i < Lines.Count; i++) after[Lines[i].Key] = Lines[i].Value;
        return after;
    }

    /// <summary>
    /// Decodes with the project's game text encoding, not UTF-8, before the text parser below.
    /// </summary>
    public static TxiFile Parse(byte[] data) => Parse(KotorEncoding.Default.GetString(data));

    public static TxiFile Parse(string text) {
        var f = new TxiFile();
        // Dropping every CR lets CRLF and LF files split the same way; a lone CR inside a line is
        // removed too.
        var lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++) {
            // Trailing NULs are stripped after trimming, so padding at the end of a file reads as
            // an empty line and is skipped.
            var raw = lines[i].Trim().TrimEnd('\0');
            if (raw.Length == 0) continue;
            int sep = raw.IndexOfAny([' ', '\t']);
            string key = sep < 0 ? raw : raw[..sep];
            string value = sep < 0 ? "" : raw[(sep + 1)..].Trim();
            // A block key whose value is not an integer is kept as an ordinary value instead, so
            // "filerange abc" lands in Values.
            if (_blockKeys.Contains(key) && int.TryParse(value, out int count)) {
                // The capacity is clamped to the lines left, so a huge or negative count in the
                // file cannot force a large allocation.
                var entries = new List<string>(Math.Clamp(count, 0, lines.Length - i - 1));
                // Block entries are taken verbatim, blank ones included, and stop early at end of
                // input; a negative count gives an empty block.
                for (int n = 0; n < count && i + 1 < lines.Length; n++)
                    entries.Add(lines[++i].Trim());
                // A repeated block key replaces the earlier block; block lines never enter Lines,
                // so ValuesAfter does not see them.
                f.Blocks[key] = entries;
            } else {
                f.Values[key] = value;
                f.Lines.Add(new(key, value));
            }
        }
        return f;
    }

    public string? GetString(string key) => Values.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    public float? GetFloat(string key) =>
        Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float f) ? f : null;

    /// <summary>
    /// Goes through GetFloat so "2.0" reads as 2; the cast truncates toward zero, so "0.9" gives 0.
    /// </summary>
    public int? GetInt(string key) => GetFloat(key) is float f ? (int)f : null;
    public bool GetBool(string key) => GetInt(key) is int i && i != 0;
}
