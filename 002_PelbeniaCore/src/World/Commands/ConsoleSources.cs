namespace Pelbenia.Core.World.Commands;

using System.Text;

/// <summary>
/// Reads and rewrites console commands that live inside other files — `console ...`
/// probe steps, launch-option tokens and backticked examples in prose — changing only
/// the spans it found.
/// </summary>
public static class ConsoleSources
{
    /// <summary>The prefixes that introduce a console token; the flag marks the
    /// launch-option form, which takes its operand whatever follows.</summary>
    private static readonly (string Text, bool Launch)[] Prefixes =
    [
        ("--console=", true),
        ("console:", false),
        ("console=", false),
    ];

    /// <summary>Every console span in `text`.  In a .probe file every line may be a
    /// step; in Markdown only lines inside fenced blocks may.</summary>
    public static List<Span> Find(string text, string path)
    {
        // Only the extension picks the mode; any other file is searched as prose only.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var opaque = extension == ".probe";
        var markdown = extension == ".md";
        var spans = new List<Span>();
        var fenced = false;
        var line = 0;
        var start = 0;

        while (start < text.Length)
        {
            var newline = text.IndexOf('\n', start);
            if (newline < 0) newline = text.Length;
            // A CRLF line drops its '\r', so spans never include it and offsets stay in the
            // original text.
            var end = newline > start && text[newline - 1] == '\r' ? newline - 1 : newline;
            line++;
            var content = text[start..end];

            // Fence lines themselves are never searched; an unclosed fence leaves the rest of the
            // file treated as steps.
            if (markdown && content.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                fenced = !fenced;                       // ```text opens, ``` closes: either way the line is fence
            }
            else
            {
                // start is the line's offset in text, so every span's Start indexes the whole
                // file.
                FindInLine(content, start, line, opaque || (markdown && fenced), spans);
            }
            start = newline + 1;
        }
        return spans;
    }

    /// <summary>
    /// A line that is a probe step yields its command as one span, and the rest of the
    /// line after its comment is searched as prose; any other line is searched as prose
    /// whole.
    /// </summary>
    private static void FindInLine(string line, int offset, int number, bool steps, List<Span> spans)
    {
        // Prose search on a step line begins at its comment, so the command is never claimed
        // twice.
        var from = 0;                                   // where prose may start

        if (steps)
        {
            var step = ProbeStep(line);
            if (step is var (literal, code, comment))
            {
                // The gap is the whitespace between the command and its comment.
                var g = comment >= 0 ? comment - code : 0;
                // A bare "console" with only spaces after it yields no step span but still stops
                // prose search before the comment.
                if (code > literal)
                    spans.Add(new Span(offset + literal, code - literal, number, SpanKind.ProbeStep, g));
                from = comment >= 0 ? comment : line.Length;
                FindProse(line, from, offset, number, spans);
                return;
            }
        }
        FindProse(line, from, offset, number, spans);
    }

    /// <summary>A .probe line as the control channel runs it: its command, from after an
    /// optional `?` to its comment, and whether the `?` lets it fail; null for a blank line
    /// or a `#` comment line.</summary>
    public static (string Command, bool MayFail)? ReadStep(string line)
    {
        if (line.TrimStart().StartsWith('#') || ProbeStep(line, anyVerb: true) is not (var literal, var code, _) || code == literal) return null;
        return (line[literal..code], line.TrimStart().StartsWith('?'));
    }

    /// <summary>A step is an optional `?`, then `console` and whitespace (with `anyVerb`, any
    /// command); its command runs to a `#` comment outside double quotes, trailing spaces off.</summary>
    private static (int Literal, int Code, int Comment)? ProbeStep(string line, bool anyVerb = false)
    {
        var i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        if (i < line.Length && line[i] == '?') { i++; while (i < line.Length && char.IsWhiteSpace(line[i])) i++; }
        // "console" must be followed by whitespace and more text: "console" alone or "consoles" is
        // not a step.
        if (!anyVerb && (string.CompareOrdinal(line, i, "console", 0, 7) != 0 || i + 7 >= line.Length || !char.IsWhiteSpace(line[i + 7])))
            return null;
        if (!anyVerb) i += 7;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;

        var comment = -1;
        // A comment is a `#` preceded by whitespace, outside double quotes.
        var quoted = false;
        for (var x = i; x < line.Length; x++)
        {
            // A backslash-escaped quote does not toggle quoting; a quote opening the line has
            // nothing before it.
            if (line[x] == '"' && (x == 0 || line[x - 1] != '\\')) { quoted = !quoted; continue; }
            // "a#b" is not a comment; "a #b" is. Example: "console give 5 # note" gives code
            // ending after "5".
            if (!quoted && line[x] == '#' && x > i && char.IsWhiteSpace(line[x - 1])) { comment = x; break; }
        }
        var code = comment >= 0 ? comment : line.Length;
        while (code > i && char.IsWhiteSpace(line[code - 1])) code--;
        return (i, code, comment);
    }

    /// <summary>
    /// Launch tokens first, at every position: their operand is split at `|`, `,` and `;`
    /// into launch-option spans.  Then prose: `console` followed by a quoted or
    /// backticked command.
    /// </summary>
    private static void FindProse(string line, int from, int offset, int number, List<Span> spans)
    {
        // Launch prefixes are scanned before prose so their spans claim first and AddTrimmed drops
        // later overlaps.
        foreach (var (text, equals) in Prefixes)
        {
            var at = line.IndexOf(text, from, StringComparison.Ordinal);
            while (at >= 0)
            {
                // A short prefix counts only at a word boundary.
                if (!equals && at > 0)
                {
                    var before = line[at - 1];
                    // "xconsole:" or "my_console=" is skipped; "--console=" is exempt because its
                    // own dashes are the boundary.
                    if (char.IsLetterOrDigit(before) || before is '-' or '_') { at = line.IndexOf(text, at + 1, StringComparison.Ordinal); continue; }
                }
                var operand = at + text.Length;
                // The launch form takes an empty or space-led operand; the short forms need a
                // non-space character right after.
                if (equals || (operand < line.Length && !char.IsWhiteSpace(line[operand])))
                {
                    var opener = at > 0 ? line[at - 1] : ' ';
                    // A quote right after the prefix opens the operand, and the operand then ends
                    // at the matching quote.
                    if (operand < line.Length && line[operand] is '"' or '\'') opener = line[operand++];
                    var closer = opener is '"' or '\'' ? line.IndexOf(opener, operand) : -1;
                    if (closer < 0)
                    {
                        closer = line.Length;
                        // Unquoted, the operand ends at the first " --", backtick or double quote,
                        // else the line end.
                        foreach (var stop in new[] { " --", "`", "\"" })
                        {
                            var another = line.IndexOf(stop, operand, StringComparison.Ordinal);
                            if (another >= 0 && another < closer) closer = another;
                        }
                    }
                    // Segments are separated by `|`; within one, elements by `;`.
                    var segment = operand;
                    while (segment < closer)
                    {
                        var pipe = equals ? line.IndexOf('|', segment, closer - segment) : -1;
                        var segmentEnd = pipe < 0 ? closer : pipe;
                        // For the launch form only the text after the first ',' in a segment is
                        // split; the short forms start at the segment itself (comma = segment -
                        // 1).
                        var comma = equals ? line.IndexOf(',', segment, segmentEnd - segment) : segment - 1;
                        if (comma >= segment - 1)
                        {
                            var element = comma + 1;
                            // <= lets a trailing ';' or empty segment produce an empty element,
                            // which AddTrimmed then drops.
                            while (element <= segmentEnd)
                            {
                                var semi = line.IndexOf(';', element, segmentEnd - element);
                                if (semi < 0) semi = segmentEnd;
                                AddTrimmed(line, element, semi, offset, number, SpanKind.LaunchOption, spans);
                                element = semi + 1;
                            }
                        }
                        segment = segmentEnd + 1;
                    }
                }
                at = line.IndexOf(text, at + 1, StringComparison.Ordinal);
            }
        }

        for (var at = line.IndexOf("console", from, StringComparison.Ordinal); at >= 0;
             at = line.IndexOf("console", at + 1, StringComparison.Ordinal))
        {
            var verbStart = at + "console".Length;
            // "myconsole" or "re-console" is not a verb; the loop moves on.
            if (at > 0 && (char.IsLetterOrDigit(line[at - 1]) || line[at - 1] is '-' or '_')) continue;
            var opener = at > 0 ? line[at - 1] : ' ';
            // Form "`console cmd`" or "\"console cmd\"": the command runs to the matching closing
            // mark.
            if (opener is '"' or '`' && verbStart < line.Length && line[verbStart] == ' ')
            {
                var closer = line.IndexOf(opener, verbStart);
                if (closer > verbStart) AddTrimmed(line, verbStart, closer, offset, number, SpanKind.Prose, spans);
            }
            else if (verbStart + 1 < line.Length && line[verbStart] == ' ' && line[verbStart + 1] == '`')
            {
                var closer = line.IndexOf('`', verbStart + 2);
                if (closer > verbStart + 2) AddTrimmed(line, verbStart + 2, closer, offset, number, SpanKind.Prose, spans);
            }
        }
    }

    /// <summary>
    /// Adds the whitespace-trimmed span, unless it is empty or overlaps a span
    /// already found.
    /// </summary>
    private static void AddTrimmed(string line, int start, int end, int offset, int number, SpanKind kind, List<Span> spans)
    {
        while (start < end && char.IsWhiteSpace(line[start])) start++;
        while (end > start && char.IsWhiteSpace(line[end - 1])) end--;
        // The whole range is checked against earlier spans, so no later span overlaps any part of
        // one.
        if (end > start && !spans.Exists(s => s.Start < offset + end && offset + start < s.Start + s.Length))
            spans.Add(new Span(offset + start, end - start, number, kind));
    }

    /// <summary>
    /// Every single-line backtick token whose first word is a known lowercase verb, that
    /// has at least one argument and holds no `:` or `=`.
    /// </summary>
    public static List<Span> FindBackticked(string text)
    {
        var spans = new List<Span>();
        var line = 1;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\n') line++;
            if (text[index] != '`') continue;
            var end = text.IndexOf('`', index + 1);
            // An unmatched backtick ends the scan; nothing after it is examined.
            if (end < 0) break;
            var argument = text[(index + 1)..end];
            var verbEnd = 0;
            while (verbEnd < argument.Length && !char.IsWhiteSpace(argument[verbEnd])) verbEnd++;
            // A token that does not open in lowercase is an English word naming a command.
            if (!argument.Contains('\n') &&
                verbEnd > 0 && verbEnd < argument.Length &&
                argument.IndexOfAny([':', '=']) < 0 &&
                ConsoleMigration.Verbs.ContainsKey(argument[..verbEnd]) &&
                argument[..verbEnd] == argument[..verbEnd].ToLowerInvariant())
            {
                // Start skips the opening backtick; trailing spaces inside the backticks are left
                // out of the span.
                spans.Add(new Span(index + 1, argument.TrimEnd().Length, line, SpanKind.Prose));
            }
            // Counts newlines inside a skipped token, since the loop jumps past them and never
            // sees them.
            line += argument.Count(c => c == '\n');
            index = end;
        }
        return spans;
    }

    /// <summary>Rewrites every span found in `text` to the current syntax, recording each
    /// change in `changed` and each rewrite that would lose a word in `skipped`.  With
    /// `backticks`, backticked examples that overlap no other span are rewritten too.</summary>
    public static string Rewrite(string text, string path, List<(int Line, string Old, string New)> changed,
        List<(int Line, string Old, string Why)>? skipped = null, bool backticks = false)
    {
        var spans = Find(text, path);
        if (backticks)
        {
            // Backticked spans overlapping any span Find already claimed are dropped, so no text
            // is rewritten twice.
            spans.AddRange(FindBackticked(text)
                .Where(b => !spans.Exists(s => s.Start < b.Start + b.Length && b.Start < s.Start + s.Length)));
        }
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        var result = new StringBuilder(text);
        // Working from the last span backwards keeps earlier Start offsets valid while later text
        // changes length.
        for (var index = spans.Count - 1; index >= 0; index--)
        {
            var span = spans[index];
            var old = text.Substring(span.Start, span.Length);
            var migrated = ConsoleMigration.Rewrite(old);
            if (migrated is null || migrated == old) continue;
            // Every word after the verb must still be in the output.
            var lost = ConsoleLine.Tokenize(old).Skip(1).Where(word => !migrated.Contains(word, StringComparison.Ordinal)).ToList();
            if (lost.Count > 0) { skipped?.Add((span.Line, old, migrated)); continue; }
            // Outside a probe step, a single command is not turned into a chain.
            if (span.Kind != SpanKind.ProbeStep && migrated.IndexOfAny([';', '|']) >= 0 && old.IndexOfAny([';', '|']) < 0) continue;
            var end = span.Length;
            // Gaps containing a tab are left alone, since column alignment can't be counted in
            // spaces.
            if (span.Gap > 0 && !text.AsSpan(span.Start + span.Length, span.Gap).Contains('\t'))
            {
                // A space-aligned comment keeps its column where the new text allows.
                migrated += new string(' ', Math.Max(1, span.Gap - (migrated.Length - old.Length)));
                end += span.Gap;
            }
            // Replace the source span in place, keeping everything before and after
            // byte-for-byte, so the file's own context is never rewritten.
            result.Remove(span.Start, end).Insert(span.Start, migrated);
            // Inserting at the front keeps changed in file order, since spans are processed last
            // to first.
            changed.Insert(0, (span.Line, old, migrated.TrimEnd()));
        }
        return result.ToString();
    }

    /// <summary>One span the scanner claims: where it lives, its line, what it is, and
    /// the whitespace gap that follows a probe step.</summary>
    public readonly record struct Span(int Start, int Length, int Line, SpanKind Kind, int Gap = 0);

    /// <summary>What Find decided a span was.</summary>
    public enum SpanKind { ProbeStep, LaunchOption, Prose }
}
