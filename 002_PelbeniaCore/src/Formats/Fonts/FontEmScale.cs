using System.Buffers.Binary;

namespace Pelbenia.Core.Formats.Fonts;

/// <summary>
/// Adjusts a font's size without touching the glyph outlines: the em size in
/// <c>head.unitsPerEm</c> can be rescaled and the <c>hmtx</c> advances trimmed.
/// </summary>
public static class FontEmScale
{
    /// <summary>
    /// Returns a copy of the font with <c>head.unitsPerEm</c> divided by
    /// <paramref name="scale"/> (clamped to 16..16384). The glyph data and advances are
    /// untouched, so the same outlines draw proportionally bigger.
    /// </summary>
    public static byte[] Apply(ReadOnlySpan<byte> font, float scale)
    {
        // Zero, negative and NaN scales would give a meaningless or infinite em size; the NaN
        // check is needed because NaN fails every comparison.
        if (scale <= 0 || float.IsNaN(scale))
            throw new ArgumentOutOfRangeException(nameof(scale));
        // head must be at least 54 bytes long; unitsPerEm is the big-endian uint16 at offset 18.
        int head = HeadOffset(font);
        var result = font.ToArray();

        // 16..16384: the TrueType unitsPerEm range.
        int units = Math.Clamp((int)MathF.Round(BinaryPrimitives.ReadUInt16BigEndian(result.AsSpan(head + 18)) / scale), 16, 16384);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(head + 18), (ushort)units);
        return result;
    }

    /// <summary>The font's <c>head.unitsPerEm</c> — the unit the advances are measured in.</summary>
    public static int UnitsPerEm(ReadOnlySpan<byte> font)
    {
        int head = HeadOffset(font);
        return BinaryPrimitives.ReadUInt16BigEndian(font.Slice(head + 18));
    }

    /// <summary>
    /// A copy of the font with every non-zero <c>hmtx</c> advance shrunk by
    /// <paramref name="units"/> (never below zero).
    /// </summary>
    public static byte[] TightenAdvances(ReadOnlySpan<byte> font, int units)
    {
        // numberOfHMetrics is the uint16 at hhea offset 34; only that many full advance/bearing
        // records exist.
        int hhea = TableOffset(font, "hhea", 36);
        int hmtx = TableOffset(font, "hmtx", 0);
        var result = font.ToArray();
        int count = BinaryPrimitives.ReadUInt16BigEndian(result.AsSpan(hhea + 34));
        // Records are 4 bytes each, and the long arithmetic keeps a large count from overflowing
        // before the bounds check.
        if (hmtx + 4L * count > result.Length)
            throw new InvalidDataException("font: hmtx table past the end");
        for (int i = 0; i < count; i++)
        {
            var record = result.AsSpan(hmtx + 4 * i);
            int advance = BinaryPrimitives.ReadUInt16BigEndian(record);
            // Zero-width glyphs stay at zero; others are floored at zero, e.g. 100 trimmed by 120
            // gives 0.
            if (advance > 0)
                BinaryPrimitives.WriteUInt16BigEndian(record, (ushort)Math.Max(0, advance - units));
        }
        return result;
    }

    /// <summary>The first <c>hmtx</c> advance, for reporting.</summary>
    public static int FirstAdvance(ReadOnlySpan<byte> font) =>
        BinaryPrimitives.ReadUInt16BigEndian(font.Slice(TableOffset(font, "hmtx", 0)));

    private static int HeadOffset(ReadOnlySpan<byte> font) => TableOffset(font, "head", 54);

    /// <summary>
    /// Finds a table by its 4-character tag and checks that at least
    /// <paramref name="minLength"/> bytes follow its offset.
    /// </summary>
    private static int TableOffset(ReadOnlySpan<byte> font, string tag, int minLength)
    {
        if (font.Length < 12)
            throw new InvalidDataException("font: too short for an sfnt header");
        uint version = BinaryPrimitives.ReadUInt32BigEndian(font);
        if (version is not (0x00010000u   // TrueType
            or 0x4F54544Fu                // 'OTTO'
            or 0x74727565u))              // 'true'
            throw new InvalidDataException($"font: not an sfnt font (version 0x{version:X8})");
        int tables = BinaryPrimitives.ReadUInt16BigEndian(font.Slice(4));
        for (int i = 0; i < tables; i++)
        {
            // The table directory starts after the 12-byte sfnt header, with 16-byte records of
            // tag, checksum, offset and length.
            int record = 12 + 16 * i;
            // A count claiming more records than the data holds ends the search, which then
            // reports the table as missing.
            if (record + 16 > font.Length)
                break;
            if (font[record] == tag[0] && font[record + 1] == tag[1]
                && font[record + 2] == tag[2] && font[record + 3] == tag[3])
            {
                ulong offset = BinaryPrimitives.ReadUInt32BigEndian(font.Slice(record + 8));
                // The sum is done in 64 bits so an offset near uint.MaxValue cannot wrap past the
                // length check.
                if ((long)offset + minLength > font.Length)
                    throw new InvalidDataException($"font: {tag} table past the end");
                return (int)offset;
            }
        }
        throw new InvalidDataException($"font: no {tag} table");
    }
}
