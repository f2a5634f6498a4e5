/*
 * Loads a table of letter probabilities from an LTR V1.0 byte array and looks up its blocks. Read
 * checks the header and size, then reads one singles block, one block per previous letter and one
 * per ordered letter pair. Each block holds start, middle and end arrays of one float per letter.
 * Pair and Triple index into those blocks, and Pick walks a cumulative array.
 */
using System.IO;
using System.Text;

namespace Pelbenia.Core.Formats.Ltr;

/// <summary>
/// Letter-probability tables for random names: cumulative start, middle and end
/// chances for each letter alone, after one letter and after two.
/// </summary>
public sealed class LtrFile
{
    public const string Alphabet = "abcdefghijklmnopqrstuvwxyz'-";

    private readonly Block[] _pairs;
    private readonly Block[] _triples;

    private LtrFile(int letterCount, Block singles, Block[] pairs, Block[] triples)
    {
        LetterCount = letterCount;
        Singles = singles;
        _pairs = pairs;
        _triples = triples;
    }

    public int LetterCount { get; }

    public Block Singles { get; }

    public Block Pair(int previous) => _pairs[previous];

    /// <summary>
    /// Triples are stored row by row: with 28 letters, first 2 and second 5 give block 61.
    /// </summary>
    public Block Triple(int first, int second) => _triples[first * LetterCount + second];

    public static LtrFile Read(byte[] data)
    {
        int count;
        using var reader = new BinaryReader(new MemoryStream(data));

        // The length check comes first, so a short array fails with this message instead of an
        // out-of-range read.
        if (data.Length < 9 || Encoding.ASCII.GetString(data, 0, 8) != "LTR V1.0")
            throw new InvalidDataException("Not an LTR V1.0 file.");

        reader.BaseStream.Position = 8;
        count = reader.ReadByte();
        if (count == 0 || count > Alphabet.Length)
            throw new InvalidDataException($"LTR letter count {count} is out of range.");

        // There are 1 + count + count squared blocks, each three arrays of count four-byte floats;
        // 28 letters need 9 + 813 * 336 = 273,177 bytes.
        long needed = 9L + (1 + count + (long)count * count) * 3L * count * 4L;
        if (data.Length < needed)
            throw new InvalidDataException($"LTR file is {data.Length} bytes; {count} letters need {needed}.");

        Block singles = ReadBlock();
        var pairs = new Block[count];
        for (int i = 0; i < count; i++)
            pairs[i] = ReadBlock();
        var triples = new Block[count * count];
        for (int i = 0; i < triples.Length; i++)
            triples[i] = ReadBlock();
        return new LtrFile(count, singles, pairs, triples);

        Block ReadBlock() => new(Floats(), Floats(), Floats());

        float[] Floats()
        {
            var values = new float[count];
            for (int i = 0; i < count; i++)
                values[i] = reader.ReadSingle();
            return values;
        }
    }

    /// <summary>The first letter whose cumulative chance is above zero and above <paramref name="roll"/>, or -1.</summary>
    public static int Pick(float[] cumulative, float roll)
    {
        for (int i = 0; i < cumulative.Length; i++)
            if (cumulative[i] > 0 && roll < cumulative[i])
                return i;
        return -1;
    }

    public sealed record Block(float[] Start, float[] Middle, float[] End);
}
