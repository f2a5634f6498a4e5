using System.Collections.Generic;
using System.Text;

namespace Pelbenia.Core.Localization;

/// <summary>
/// A <c>.po</c> file — one language's strings, for the program or for a mod, in the format gettext writes. Each entry
/// is a key, its translations by plural form, and the comments beside it; a context line is read and dropped.
/// </summary>
public sealed class PoFile
{
    /// <summary>Where the file came from, for error messages (a language code, a path).</summary>
    public required string Name { get; init; }

    /// <summary>The language the header says this is, where it does.</summary>
    public string Language { get; init; }

    /// <summary>The rule that says which plural form a count uses, as the header writes it: <c>nplurals=2; plural=(n != 1);</c>.</summary>
    public string PluralForms { get; init; }

    /// <summary>Every header field, in the order the file gives them, including the ones this does not name.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> HeaderFields { get; init; } = [];

    public required IReadOnlyList<PoEntry> Entries { get; init; }

    public static PoFile Read(string path) => Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), Path.GetFileName(path));

    /// <summary>
    /// Reads gettext text line by line into entries, throwing InvalidDataException with "name:line"
    /// on any malformed line. A blank line, a comment after a msgstr, or a new msgid or msgctxt
    /// closes the entry before it.
    /// </summary>
    public static PoFile Parse(string text, string name)
    {
        var entries = new List<PoEntry>();
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var headerFields = new List<KeyValuePair<string, string>>();

        string id = null, idPlural = null;
        var forms = new SortedDictionary<int, StringBuilder>();
        StringBuilder target = null, idBuilder = null;
        var fuzzy = false;
        var sawStr = false;
        var comment = new StringBuilder();
        var startLine = 0;
        var remarks = new List<string>();

        // Finishes the pending entry and resets the per-entry state. Comments and flags gathered
        // with no msgid before them are dropped here rather than carried onto the next entry.
        void Close(int line)
        {
            if (id == null)
            {
                if (forms.Count > 0 || target != null) throw new InvalidDataException($"{name}:{line}: msgstr without msgid");
                fuzzy = false;
                comment.Clear();
                return;
            }

            if (!sawStr) throw new InvalidDataException($"{name}:{startLine}: msgid \"{id}\" has no msgstr");

            // Forms may be given sparsely, so the array runs up to the highest index seen and any
            // gap becomes "". Only msgstr[0] and msgstr[2] give three forms with the middle one
            // empty.
            var count = forms.Count == 0 ? 0 : forms.Keys.Max() + 1;
            // There is always at least one form, so texts[0] is safe to read even for an entry
            // with no msgstr.
            var texts = new string[Math.Max(count, 1)];
            for (var i = 0; i < texts.Length; i++) texts[i] = forms.TryGetValue(i, out var b) ? b.ToString() : "";

            if (id.Length == 0)
            {
                // The empty key's translation is the header: "Field: value" per line, as gettext's is.
                foreach (var row in texts[0].Split('\n'))
                {
                    var colon = row.IndexOf(':');
                    // A colon at position 0, or no colon at all, is not a "Field: value" line and
                    // is skipped.
                    if (colon <= 0) continue;
                    var field = row[..colon].Trim();
                    header[field] = row[(colon + 1)..].Trim();
                    // A field named twice keeps the last value in the lookup, but both stay in the
                    // ordered list.
                    headerFields.Add(new KeyValuePair<string, string>(field, header[field]));
                }
            }
            else
            {
                // This scan over all earlier entries makes parsing quadratic in the entry count. A
                // repeated key fails the whole file rather than overwriting.
                if (entries.Any(e => e.Key == id)) throw new InvalidDataException($"{name}:{startLine}: key \"{id}\" appears twice");
                entries.Add(new PoEntry(id, texts, fuzzy, comment.Length == 0 ? null : comment.ToString(), startLine)
                {
                    Plural = idPlural != null,
                    Remarks = remarks.ToArray(),
                });
            }

            remarks.Clear();
            id = idPlural = null;
            forms.Clear();
            target = idBuilder = null;
            fuzzy = sawStr = false;
            comment.Clear();
        }

        // CRLF is folded first, so a stray '\r' left on a line is trimmed away with the rest of
        // the whitespace.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var n = 0; n < lines.Length; n++)
        {
            var line = lines[n];
            var lineNo = n + 1;
            var t = line.Trim();

            if (t.Length == 0)
            {
                Close(lineNo);
                continue;
            }

            if (t[0] == '#')
            {
                // A comment after msgstr starts the next entry, even without a blank line between
                // them.
                if (sawStr) Close(lineNo);
                if (t.StartsWith("#,", StringComparison.Ordinal))
                    fuzzy |= t[2..].Split(',').Any(f => f.Trim() == "fuzzy");
                else if (t.StartsWith("#.", StringComparison.Ordinal))
                    comment.Append(comment.Length == 0 ? "" : "\n").Append(t[2..].Trim());
                // '#:' (source locations) and '#|' (the previous msgid of a fuzzy entry) are discarded; '#~' is an
                // entry the extractor has stopped using.
                else if (t.Length == 1 || t[1] == ' ')
                    remarks.Add(t.Length == 1 ? "" : t[2..]);
                continue;
            }

            if (t[0] == '"')
            {
                // A continuation string extends whichever part was named last: the msgid,
                // msgid_plural, msgctxt or the current msgstr form.
                if (target == null) throw new InvalidDataException($"{name}:{lineNo}: a string with no keyword before it");
                target.Append(Unquote(t, name, lineNo));
                continue;
            }

            var space = t.IndexOf(' ');
            if (space < 0) throw new InvalidDataException($"{name}:{lineNo}: expected a keyword and a string");
            var keyword = t[..space];
            // The string after the keyword is unquoted before the switch, so a malformed value
            // throws even for an unknown keyword.
            var value = Unquote(t[(space + 1)..].Trim(), name, lineNo);

            switch (keyword)
            {
                case "msgctxt":
                    if (sawStr) Close(lineNo);
                    // The context gets its own builder, so its continuation lines are collected
                    // and then dropped. It never becomes part of the key.
                    target = new StringBuilder();
                    break;
                case "msgid":
                    if (sawStr) Close(lineNo);
                    if (id != null) throw new InvalidDataException($"{name}:{lineNo}: msgid after msgid");
                    startLine = lineNo;
                    // Continuation lines append to idBuilder, and id holds only the first piece
                    // until msgstr copies it back.
                    target = idBuilder = new StringBuilder(value);
                    id = value;
                    break;
                case "msgid_plural":
                    if (id == null) throw new InvalidDataException($"{name}:{lineNo}: msgid_plural without msgid");
                    idPlural = value;
                    target = new StringBuilder(value);
                    break;
                case "msgstr":
                    if (id == null) throw new InvalidDataException($"{name}:{lineNo}: msgstr without msgid");
                    // The msgid may have gone on over the lines after it.
                    id = idBuilder.ToString();
                    forms[0] = target = new StringBuilder(value);
                    sawStr = true;
                    break;
                default:
                    // "msgstr[" is 7 characters, so keyword[7..^1] is the digits between the
                    // brackets. Indices from 0 to 15 are accepted.
                    if (keyword.StartsWith("msgstr[", StringComparison.Ordinal) && keyword.EndsWith(']') &&
                        int.TryParse(keyword[7..^1], out var form) && form is >= 0 and < 16)
                    {
                        if (id == null) throw new InvalidDataException($"{name}:{lineNo}: msgstr without msgid");
                        id = idBuilder.ToString();
                        forms[form] = target = new StringBuilder(value);
                        sawStr = true;
                        break;
                    }
                    throw new InvalidDataException($"{name}:{lineNo}: unknown keyword '{keyword}'");
            }
        }

        // Closes the last entry when the file does not end with a blank line.
        Close(lines.Length);

        return new PoFile
        {
            Name = name,
            Language = header.GetValueOrDefault("Language") is { Length: > 0 } l ? l : null,
            PluralForms = header.GetValueOrDefault("Plural-Forms"),
            HeaderFields = headerFields,
            Entries = entries,
        };
    }

    private static string Unquote(string quoted, string name, int line)
    {
        // The text must begin and end with a quote. Anything between them has to be escaped.
        if (quoted.Length < 2 || quoted[0] != '"' || quoted[^1] != '"')
            throw new InvalidDataException($"{name}:{line}: expected a quoted string");
        var one = new StringBuilder(quoted.Length);
        for (var i = 1; i < quoted.Length - 1; i++)
        {
            var c = quoted[i];
            if (c == '"') throw new InvalidDataException($"{name}:{line}: unescaped quote");
            if (c != '\\') { one.Append(c); continue; }
            // A backslash whose next character is the closing quote is an error, not an escaped
            // quote.
            if (++i >= quoted.Length - 1) throw new InvalidDataException($"{name}:{line}: a backslash at the end of the string");
            one.Append(quoted[i] switch
            {
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                '"' => '"',
                '\\' => '\\',
                var other => throw new InvalidDataException($"{name}:{line}: unknown escape '\\{other}'"),
            });
        }
        return one.ToString();
    }

    /// <summary>A string in .po syntax — a multi-line string is written as several quoted pieces, one per line.</summary>
    public static string Quote(string text)
    {
        // Backslashes are doubled first, so the backslashes added for quotes and line breaks are
        // not doubled again. "\r" is left as it is, even though Unquote reads "\\r".
        string One(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

        // Text with no line break, or only one at the very end, fits in one piece. For example,
        // "a\n" is written as "a\n" in quotes.
        if (!text.Contains('\n') || text.IndexOf('\n') == text.Length - 1) return One(text);

        // An empty piece first, then a piece ending after each line break, the way gettext writes it.
        var pieces = new List<string> { "\"\"" };
        var from = 0;
        for (var at = 0; at < text.Length; at++)
        {
            if (text[at] != '\n') continue;
            pieces.Add(One(text[from..(at + 1)]));
            from = at + 1;
        }
        // Text after the last line break becomes a final piece. For example, "a\nb" gives "",
        // "a\n", "b".
        if (from < text.Length) pieces.Add(One(text[from..]));
        return string.Join("\n", pieces);
    }
}
