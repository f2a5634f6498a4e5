using System.Globalization;
using System.Text;

namespace Pelbenia.Core.IO;

/// <summary>
/// A line-oriented INI document. Each line keeps its own trailing "\n". Text is written
/// back with CRLF endings.
/// </summary>
public sealed class IniFile
{
    /// <summary>
    /// Latin-1, one byte per character, with no BOM.
    /// </summary>
    public static Encoding FileEncoding => Encoding.Latin1;

    private readonly List<string> _lines = [];

    public static IniFile Parse(string text)
    {
        IniFile ini = new();
        // Collapse CRLF so every stored line ends in a single "\n". A lone "\r" stays in the
        // content, and ToString turns each "\n" back into CRLF.
        string flat = text.Replace("\r\n", "\n");
        for (int start = 0; start < flat.Length;)
        {
            int newline = flat.IndexOf('\n', start);
            // The last line keeps no "\n" when the text lacks one. For example, "a=1\r\nb=2" gives
            // "a=1\n" and "b=2".
            int end = newline < 0 ? flat.Length : newline + 1;
            ini._lines.Add(flat[start..end]);
            start = end;
        }
        return ini;
    }

    /// <summary>
    /// Reads a file. A null path or a missing file gives an empty document.
    /// </summary>
    public static IniFile Load(string? path)
    {
        return path is not null && File.Exists(path)
            ? Parse(File.ReadAllText(path, FileEncoding))
            : new IniFile();
    }

    /// <summary>
    /// The value of key under [section], or null when absent. A key that is present with an
    /// empty value yields an empty string.
    /// </summary>
    public string? Get(string section, string key)
    {
        int line = FindKey(section, key, out _);
        if (line < 0)
        {
            return null;
        }

        string text = Content(_lines[line]);
        // FindKey only matches a line whose first '=' sits right after the key, so the value is
        // everything past it. "Width=640" gives "640" and "A=b=c" gives "b=c".
        int equals = text.IndexOf('=') + 1;
        return text[equals..];
    }

    /// <summary>
    /// A present but empty value yields 0, not null.
    /// </summary>
    public int? GetInt(string section, string key)
    {
        string? value = Get(section, key);
        // Atol maps an empty or non-numeric value to 0, so only an absent key yields null.
        return value is null ? null : Atol(value);
    }

    public double? GetFloat(string section, string key)
    {
        string? value = Get(section, key);
        return value is null ? null : Atof(value);
    }

    /// <summary>
    /// Replaces the key in place, inserts it right after its section header, or appends a
    /// new section holding it.
    ///
    /// Rewriting an existing key keeps its position, and with it the comments above and the
    /// values around.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        string line = key + "=" + value + "\n";

        int match = FindKey(section, key, out int header);
        if (match >= 0)
        {
            _lines[match] = line;
            return;
        }
        if (header >= 0)
        {
            // A header on the last line may lack "\n". Without it the output would join them as
            // "[Graphics]Key=v".
            NormalizeEnding(header);
            _lines.Insert(header + 1, line);
            return;
        }

        // The section is absent: start a new one at the end.
        if (_lines.Count > 0 && !_lines[^1].EndsWith('\n'))
        {
            // An unterminated last line is ended, and the new section follows it with no blank
            // line between.
            NormalizeEnding(_lines.Count - 1);
        }
        else
        {
            // Otherwise a blank line separates the new section. An empty document therefore starts
            // with a blank line.
            _lines.Add("\n");
        }
        _lines.Add("[" + section + "]\n");
        _lines.Add(line);
    }

    public void Set(string section, string key, int value)
    {
        Set(section, key, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Removes the key from [section]. Returns false when it was not there.
    /// </summary>
    public bool Remove(string section, string key)
    {
        int match = FindKey(section, key, out _);
        if (match < 0)
        {
            return false;
        }

        // Only the first match goes. A later duplicate of the key in the same section becomes the
        // one Get returns.
        _lines.RemoveAt(match);
        return true;
    }

    /// <summary>
    /// The document with CRLF line endings.
    /// </summary>
    public override string ToString()
    {
        return string.Concat(_lines).Replace("\n", "\r\n");
    }

    /// <summary>
    /// Writes the document, creating its directory when needed.
    /// </summary>
    public void Save(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, ToString(), FileEncoding);
    }

    /// <summary>atol(3): leading whitespace, sign, then digits until anything else.</summary>
    public static int Atol(string text)
    {
        int i = SkipSpace(text, 0);
        bool negative = i < text.Length && (text[i] == '+' || text[i] == '-');
        if (negative)
        {
            negative = text[i++] == '-';
        }

        // Accumulate into a wide type and clamp at the end, so a long run of digits
        // saturates instead of overflowing.
        long magnitude = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i]))
        {
            // The cap of 2^32 is past the int range of either sign, so clamping still saturates
            // correctly, and magnitude * 10 stays far below long overflow.
            magnitude = long.Min(magnitude * 10 + (text[i] - '0'), 1L << 32);
            i++;
        }
        // "-2147483648" gives magnitude 2147483648, which negates to exactly int.MinValue.
        // "99999999999" gives int.MaxValue.
        return (int)long.Clamp(negative ? -magnitude : magnitude, int.MinValue, int.MaxValue);
    }

    /// <summary>atof(3): leading whitespace, then the longest valid decimal float.</summary>
    public static double Atof(string text)
    {
        int start = SkipSpace(text, 0);
        int i = start;
        if (i < text.Length && (text[i] == '+' || text[i] == '-'))
        {
            i++;
        }

        int digits = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; digits++; }
        if (i < text.Length && text[i] == '.')
        {
            i++;
            while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; digits++; }
        }
        // Input such as "", "-", "." or "abc" returns 0 here, before double.Parse would throw on
        // it.
        if (digits == 0)
        {
            return 0;
        }

        int end = i;
        if (i < text.Length && (text[i] == 'E' || text[i] == 'e'))
        {
            int expStart = i + 1;
            if (expStart < text.Length && (text[expStart] == '+' || text[expStart] == '-'))
            {
                expStart++;
            }
            int expDigits = expStart;
            while (expDigits < text.Length && char.IsAsciiDigit(text[expDigits]))
            {
                expDigits++;
            }
            // An exponent counts only with at least one digit, so "1.5e" reads as 1.5 and "2e+x"
            // as 2.
            if (expDigits > expStart)
            {
                end = expDigits;
            }
        }

        // Invariant culture keeps '.' as the decimal point whatever the machine's locale.
        return double.Parse(text[start..end], NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Skips space, \n \t \f \r \v.</summary>
    private static int SkipSpace(string text, int i)
    {
        while (i < text.Length &&
               text[i] is ' ' or '\t' or '\n' or '\v' or '\f' or '\r')
        {
            i++;
        }
        return i;
    }

    private static string Content(string line)
    {
        return line.EndsWith('\n') ? line[..^1] : line;
    }

    /// <summary>A line opening with '['. The close bracket is optional: the name runs up
    /// to ']' or to the end of the line.</summary>
    private static bool IsHeader(string line, out string name)
    {
        name = "";
        if (line.Length == 0 || line[0] != '[')
        {
            return false;
        }

        string inner = Content(line);
        int close = inner.IndexOf(']');
        // "[Graphics" gives "Graphics", and "[A]x" gives "A". A line with spaces before '[' is not
        // a header.
        name = close < 0 ? inner[1..] : inner[1..close];
        return true;
    }

    private int FindSection(string section)
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            // Names compare ordinally and case-sensitively. The first header of a name wins, so a
            // repeated section later in the file is never read or written.
            if (IsHeader(_lines[i], out string name) && name == section)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The line of key within [section], searching only up to the next header.
    /// </summary>
    private int FindKey(string section, string key, out int header)
    {
        header = FindSection(section);
        if (header < 0)
        {
            return -1;
        }

        // The scan stops at the next header, so a key in a following section is never matched.
        for (int i = header + 1; i < _lines.Count && !IsHeader(_lines[i], out _); i++)
        {
            // A line counts only when it starts with key followed directly by '=' and holds
            // no earlier '=', so "Heightened=280" is not taken for "Height".
            string line = _lines[i];
            // The length test comes first so that indexing at key.Length stays in range. A key
            // with leading spaces does not match.
            if (line.Length > key.Length && line[key.Length] == '=' &&
                line.StartsWith(key, StringComparison.Ordinal) &&
                line.IndexOf('=') == key.Length)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Ends the line at index with "\n" when it has none.</summary>
    private void NormalizeEnding(int index)
    {
        if (!_lines[index].EndsWith('\n'))
        {
            _lines[index] += "\n";
        }
    }
}
