namespace Pelbenia.Core.Automation;

/// <summary>The automation endpoints' wire discipline: every request returns a body whose lines never look like a
/// terminator, followed by exactly one of <c>ok</c> or <c>error: …</c>. Clients report <c>error</c> for anything not
/// starting with <c>ok</c>, so a body line reporting data about an error outcome must never be mistaken for the
/// terminator.</summary>
public static class ControlProtocol
{
    public const string Ok = "ok";
    public const string ErrorPrefix = "error: ";

    /// <summary>The perf window's own port.</summary>
    public const int DefaultPort = 47800;

    /// <summary>Frame an answer: a body line that would read as a terminator (ok or error:) gets a leading space, the last
    /// line is the terminator. <paramref name="error"/> null => ok.</summary>
    public static List<string> Frame(IEnumerable<string> body, string? error)
    {
        var lines = new List<string>();
        foreach (var line in body)
            foreach (var sub in line.Replace("\r\n", "\n").Split('\n'))
                lines.Add(IsTerminator(sub) ? " " + sub : sub);
        // The error text is folded onto one line, so the terminator is always exactly the last
        // line.
        lines.Add(error == null ? Ok : ErrorPrefix + OneLine(error));
        return lines;
    }

    /// <summary>
    /// Any line starting with "error:" counts, with or without the following space, so a line that
    /// would read as an error outcome gets escaped.
    /// </summary>
    public static bool IsTerminator(string line) => line == Ok || line.StartsWith("error:", StringComparison.Ordinal);

    /// <summary>
    /// For example, "a\r\nb\n" becomes "a; b": leading and trailing newlines are trimmed, and inner
    /// newlines become "; ".
    /// </summary>
    public static string OneLine(string message) => message.Replace("\r\n", "\n").Trim('\n').Replace("\n", "; ");
}

/// <summary>Splitting a command line into a command name and its raw argument tail. The naive "first token + Substring of
/// the line" broke when the command led with quoted arguments: Trim removes only the leading quote, and the rest indexed
/// the wrong text. Args honour the same quoting as <see cref="Split"/>.</summary>
public sealed class ControlLine
{
    /// <summary>The command's first word, lower-cased.</summary>
    public string Command { get; }
    /// <summary>Argument words (quotes stripped, backslashes unescaped), for commands that parse them.</summary>
    public IReadOnlyList<string> Args { get; }
    /// <summary>The raw argument text: everything after the command word's END, trimmed. The word ends at its closing
    /// quote when quoted, NOT at the first space, so commands that carry arbitrary text get the raw tail.</summary>
    public string Rest { get; }

    public static ControlLine Parse(string line)
    {
        var words = Split(line);
        // An empty or all-whitespace line gives an empty command, no args and an empty Rest.
        if (words.Count == 0) return new ControlLine("", Array.Empty<string>(), "");
        var trimmed = line.TrimStart();
        var end = 0;
        // This mirrors Split's quote scan so that end lands just after the closing quote; for the
        // line "my cmd" a b, the command is "my cmd" and Rest is "a b".
        if (trimmed.Length > 0 && trimmed[0] == '"') // quoted command word: a backslash skips the next character
        {
            end = 1;
            while (end < trimmed.Length && trimmed[end] != '"') end += trimmed[end] == '\\' ? 2 : 1;
            // The +1 steps past the closing quote; the clamp keeps end in range when an escape
            // runs off the end of the text.
            end = Math.Min(end + 1, trimmed.Length);
        }
        else while (end < trimmed.Length && !char.IsWhiteSpace(trimmed[end])) end++;
        return new ControlLine(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), trimmed[end..].Trim());
    }

    /// <summary>Split a command line into words: spaces separate, double quotes group, and inside quotes a backslash
    /// escapes only a double quote or a backslash (every other backslash - host paths - stays literal).</summary>
    public static List<string> Split(string line)
    {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool tokenStarted = false, quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                // Only \" and \\ are unescaped; a backslash before any other character is kept as
                // written.
                if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\')) cur.Append(line[++i]);
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') { quoted = tokenStarted = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (tokenStarted) words.Add(cur.ToString());
                cur.Clear();
                tokenStarted = false;
            }
            else { cur.Append(c); tokenStarted = true; }
        }
        // An open quote at the end of the line throws, so Parse also throws on an unterminated
        // quote before it scans.
        if (quoted) throw new FormatException("unterminated quote");
        if (tokenStarted) words.Add(cur.ToString());
        return words;
    }

    public ControlLine(string command, IReadOnlyList<string> args, string rest) { Command = command; Args = args; Rest = rest; }
}
