using System.Numerics;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// A bitmap font built from a <c>fontNNbps#.TXI</c>: the per-character cell table that maps each
/// character code to a region of the atlas, the metrics the widget uses (<c>FontHeight</c>,
/// <c>SpacingR</c>, line height), and the measurement/wrapping the text widgets share.
/// </summary>
/// <remarks>
/// A TXI carries <c>upperleftcoords</c> / <c>lowerrightcoords</c> for every character code. An
/// unmapped code appears as zeros — a zero width, which is how a hole in the table is told apart
/// from a genuinely narrow glyph.
/// </remarks>
public sealed class GuiFont
{
    /// <summary>The scale from TXI units to pixels.</summary>
    private const float UnitsToPixels = 100f;

    public required string Name { get; init; }

    /// <summary>Glyph cells by character code; a cell with <see cref="GuiGlyph.Width"/> of 0 is a hole.</summary>
    /// <remarks>Stored as a plain array, so indexing is a bounds check.</remarks>
    public required IReadOnlyList<GuiGlyph> Glyphs
    {
        get => _cells;
        // A list that is already a GuiGlyph array is kept without copying; any other list is
        // copied once so Glyph can index a plain array.
        init => _cells = value as GuiGlyph[] ?? value.ToArray();
    }

    /// <summary>The text code page used to map a character to its cell index.</summary>
    public TextCodePage Page { get; init; } = TextCodePage.Western;

    private readonly GuiGlyph[] _cells = [];

    public required float Height { get; init; }
    public required float Baseline { get; init; }
    public required float SpacingRight { get; init; }
    public required float SpacingBottom { get; init; }

    /// <summary>The glyph for a character code, or <see langword="null"/> for text off the table.</summary>
    public GuiGlyph? Glyph(char c)
    {
        int index = Page.ByteOf(c);
        // The unsigned compare rejects both a negative code-page result and one past the table in
        // a single test; a zero-width cell is treated as off the table.
        return (uint)index < (uint)_cells.Length && _cells[index].Width > 0f ? _cells[index] : null;
    }

    /// <summary>
    /// The sized font a text widget draws with: every font but <c>fnt_console</c> comes in two —
    /// <c>a</c> for scaled-down text, <c>b</c> for full size.
    /// </summary>
    public static string SizedName(string name, bool useSmallFonts)
    {
        // Only fnt_console is exempt from the size suffix, compared case-insensitively, so
        // "Fnt_Console" also stays unsuffixed.
        return name.Equals("fnt_console", StringComparison.OrdinalIgnoreCase) ? name : name + (useSmallFonts ? "a" : "b");
    }

    /// <summary>
    /// The width a line of text occupies: each character contributes its cell width plus the
    /// inter-glyph spacing — <c>w + SpacingR</c> — with no kerning.
    /// </summary>
    public float Measure(ReadOnlySpan<char> text)
    {
        return Accumulate(0f, text);
    }

    private float Accumulate(float width, ReadOnlySpan<char> text)
    {
        foreach (char c in text)
        {
            // A character off the table still adds SpacingRight, so unknown text keeps taking up
            // room; "ab" with widths 6 and 5 and spacing 1 measures 13.
            width += (Glyph(c)?.Width ?? 0f) + SpacingRight;
        }

        return width;
    }

    public List<string> Wrap(string text, float maxWidth)
    {
        List<string> lines = new();
        // Ranges is reused per thread, so the substrings are taken before anything else on this
        // thread wraps again.
        string source = WrapRanges(text, maxWidth, Ranges);
        foreach ((int start, int length) in Ranges)
        {
            lines.Add(source.Substring(start, length));
        }

        return lines;
    }

    /// <summary>
    /// One range list per thread lets Wrap avoid allocating a list each call without sharing state
    /// between threads.
    /// </summary>
    [ThreadStatic] private static List<(int Start, int Length)>? _ranges;

    private static List<(int Start, int Length)> Ranges => _ranges ??= [];

    /// <summary>
    /// The number of lines <see cref="Wrap"/> produces: word wrapping at <paramref name="maxWidth"/>
    /// (measured with the spaces between words), with a blank line preserved as one.
    /// </summary>
    public int LineCount(string text, float maxWidth) => Breaks(Normalize(text), maxWidth, null);

    /// <summary>
    /// <see cref="Wrap"/> without the per-line strings: fills <paramref name="lines"/> with each
    /// line's (<c>Start</c>, <c>Length</c>) range into <paramref name="text"/> — normalised when it
    /// had carriage returns — and returns that normalised text.
    /// </summary>
    public string WrapRanges(string text, float maxWidth, List<(int Start, int Length)> lines)
    {
        lines.Clear();
        string normalized = Normalize(text);
        Breaks(normalized, maxWidth, lines);
        return normalized;
    }

    /// <summary>
    /// Strips carriage returns; text without them is returned as is, so it allocates nothing.
    /// </summary>
    private static string Normalize(string text)
    {
        // Removing every carriage return turns "\r\n" into one newline, so a Windows line break
        // never yields an extra blank line.
        return text.Contains('\r') ? text.Replace("\r", "") : text;
    }

    /// <summary>
    /// The wrap: breaks at space positions against the font cell widths, carrying the line width
    /// across the spaces between words. A word too wide for a line overflows the box in one piece.
    /// </summary>
    private int Breaks(string text, float maxWidth, List<(int Start, int Length)>? lines)
    {
        int lineCount = 0;
        int offset = 0;
        while (true)
        {
            int newline = text.IndexOf('\n', offset);
            int end = newline < 0 ? text.Length : newline;

            int lineStart = offset;
            int lineEnd = offset;                 // End of the last word accepted on the line.
            float lineWidth = 0f;                 // Its width, measured as Measure(line) does.
            int wordStart = offset;
            while (true)
            {
                // The search is bounded to the current paragraph so a space after the newline is
                // never taken for this line.
                int space = text.IndexOf(' ', wordStart, end - wordStart);
                int wordEnd = space < 0 ? end : space;
                ReadOnlySpan<char> word = text.AsSpan(wordStart, wordEnd - wordStart);

                // lineEnd equal to lineStart means nothing is accepted yet, so the first word
                // always goes on the line whatever its width.
                if (lineEnd == lineStart)
                {
                    lineStart = wordStart;        // The first word keeps any indentation.
                    lineEnd = wordEnd;
                    lineWidth = Measure(word);
                }
                else
                {
                    // The candidate width adds one space and the word to the running width,
                    // matching what Measure would give for the joined text.
                    float next = Accumulate(Accumulate(lineWidth, " "), word);
                    // The test is strictly greater, so a line that lands exactly on maxWidth still
                    // takes the word.
                    if (next > maxWidth)
                    {
                        lines?.Add((lineStart, lineEnd - lineStart));
                        lineCount++;
                        lineStart = wordStart;
                        lineEnd = wordEnd;
                        lineWidth = Measure(word);
                    }
                    else
                    {
                        lineEnd = wordEnd;
                        lineWidth = next;
                    }
                }

                if (space < 0)
                {
                    break;
                }

                wordStart = space + 1;
            }

            // Every paragraph emits at least one range, so an empty text or a blank line between
            // two newlines counts as one line of length zero.
            lines?.Add((lineStart, lineEnd - lineStart));
            lineCount++;

            if (newline < 0)
            {
                return lineCount;
            }

            offset = newline + 1;
        }
    }

    /// <summary>Builds a font from a TXI's cell table.</summary>
    public static GuiFont? FromTxi(string name, TxiFile txi, int textureWidth, int textureHeight,
        TextCodePage? page = null)
    {
        if (!txi.Blocks.TryGetValue("upperleftcoords", out List<string>? upperLeft)
            || !txi.Blocks.TryGetValue("lowerrightcoords", out List<string>? lowerRight))
        {
            return null;
        }

        // Only codes present in both coordinate blocks get a cell; the longer block's extra
        // entries are dropped.
        int cells = Math.Min(upperLeft.Count, lowerRight.Count);
        // The pixel scale: a declared texture width smaller than the texture's actual width
        // scales the glyph sizes by their ratio.
        float scale = txi.GetFloat("texturewidth") is { } texturewidth
            && texturewidth * UnitsToPixels < textureWidth
            ? texturewidth * UnitsToPixels / textureWidth
            : 1f;
        GuiGlyph[] glyphs = new GuiGlyph[cells];
        for (int c = 0; c < cells; c++)
        {
            Vector2 topLeft = Coords(upperLeft[c]);
            Vector2 bottomRight = Coords(lowerRight[c]);
            glyphs[c] = new GuiGlyph(
                topLeft.X,
                topLeft.Y,
                bottomRight.X,
                bottomRight.Y,
                (bottomRight.X - topLeft.X) * textureWidth * scale,
                (topLeft.Y - bottomRight.Y) * textureHeight * scale);
        }

        return new GuiFont
        {
            Name = name,
            Glyphs = glyphs,
            Page = page ?? TextCodePage.Western,
            Height = (txi.GetFloat("fontheight") ?? 0.16f) * UnitsToPixels,
            Baseline = (txi.GetFloat("baselineheight") ?? txi.GetFloat("fontheight") ?? 0.16f) * UnitsToPixels,
            SpacingRight = (txi.GetFloat("spacingR") ?? 0f) * UnitsToPixels,
            SpacingBottom = (txi.GetFloat("spacingB") ?? 0f) * UnitsToPixels,
        };
    }

    /// <summary>Parses the leading two floats of a <c>u v</c> coordinate line.</summary>
    private static Vector2 Coords(string line)
    {
        string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float u)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v))
        {
            // An unreadable line becomes (0, 0), which gives a zero-width cell and so reads as a
            // hole.
            return Vector2.Zero;
        }

        return new Vector2(u, v);
    }
}
