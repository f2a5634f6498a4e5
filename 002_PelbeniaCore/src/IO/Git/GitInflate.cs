using System;

namespace Pelbenia.Core.IO.Git;

/// <summary>
/// The smallest deflate/zlib inflater that reads git's object store: no streaming, no
/// dictionaries, just "everything the store can contain" — stored blocks, fixed Huffman
/// tables and dynamic ones — checked with the adler32 trailer git holds every object to.
/// </summary>
internal static class GitInflate
{
    /// <summary>
    /// Nine bits cover every fixed literal code, which is at most 9 bits long, so the fixed tables
    /// always decode in one lookup.
    /// </summary>
    private const int FastBits = 9;

    // ---------------- tables ----------------

    private static readonly ushort[] LengthBase =
    {
        3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83,
        99, 115, 131, 163, 195, 227, 258,
    };
    /// <summary>
    /// One entry per length symbol 257 to 285; symbol 285 means exactly 258, so it takes no extra
    /// bits.
    /// </summary>
    private static readonly byte[] LengthExtra =
    {
        0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0,
    };
    private static readonly ushort[] DistBase =
    {
        1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025,
        1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577,
    };
    private static readonly byte[] DistExtra =
    {
        0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13,
    };
    /// <summary>
    /// The order in which a dynamic header sends the code-length code lengths; entries past nCode
    /// stay 0.
    /// </summary>
    private static readonly byte[] CodeLengthOrder =
    {
        16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15,
    };

    private static readonly Huffman FixedLit = new(FixedLitCodeLengths());
    /// <summary>
    /// The fixed distance code gives all 30 symbols 5 bits.
    /// </summary>
    private static readonly Huffman FixedDist = new(Enumerable(30, 5));

    private static byte[] FixedLitCodeLengths()
    {
        var lengths = new byte[288];
        // Symbols 0-143 get 8 bits, 144-255 get 9, 256-279 get 7 and 280-287 get 8.
        for (int i = 0; i < 288; i++)
            lengths[i] = (byte)(i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8);
        return lengths;
    }

    private static byte[] Enumerable(int count, int value)
    {
        var lengths = new byte[count];
        Array.Fill(lengths, (byte)value);
        return lengths;
    }

    // ---------------- entry point ----------------

    /// <summary>
    /// Decompresses a zlib stream and checks it against its adler32 and against the
    /// declared size. Tells the caller how many bytes of <paramref name="input"/> the
    /// stream took, so the objects of a pack can be walked from one stream to the next.
    /// </summary>
    public static byte[] Zlib(byte[] input, int offset, int size, out int consumed)
    {
        if (offset + 2 > input.Length)
            throw new InvalidDataException("zlib stream cut short");

        int cmf = input[offset];
        int flg = input[offset + 1];
        // Method 8 is deflate. The two header bytes read big-endian must be a multiple of 31, e.g.
        // 0x78 0x9C is 30876 = 31 * 996. A preset dictionary (0x20) is refused because none is
        // supported.
        if ((cmf & 0x0f) != 8 || ((cmf << 8) | flg) % 31 != 0 || (flg & 0x20) != 0)
            throw new InvalidDataException("not a zlib stream");

        // The output is sized from the declared size and never grows, so a stream that yields more
        // bytes fails while inflating.
        var output = new byte[size];
        var reader = new Reader(input, offset + 2);
        int written = Inflate(ref reader, output);
        if (written != size)
            throw new InvalidDataException($"zlib stream gave {written} bytes, not {size}");

        // The trailer starts at the next whole byte after the last block; whole bytes still
        // buffered in the reader are given back by subtracting them.
        int end = reader.ByteAlignedPosition;
        if (end + 4 > input.Length)
            throw new InvalidDataException("zlib stream cut short");

        // Adler-32 is stored big-endian.
        uint checksum = (uint)((input[end] << 24) | (input[end + 1] << 16) |
                               (input[end + 2] << 8) | input[end + 3]);
        if (Adler32(output) != checksum)
            throw new InvalidDataException("zlib checksum mismatch");

        // The count covers the 2 header bytes, the deflate data and the 4 trailer bytes.
        consumed = (end + 4) - offset;
        return output;
    }

    // ---------------- deflate ----------------

    private static int Inflate(ref Reader r, byte[] output)
    {
        int at = 0;
        bool last;
        do
        {
            // BFINAL comes first, then the 2-bit BTYPE, both least significant bit first.
            last = r.Bits(1) == 1;
            switch (r.Bits(2))
            {
                case 0: at = Stored(ref r, output, at); break;
                case 1: at = Codes(ref r, output, at, FixedLit, FixedDist); break;
                case 2:
                    var (lit, dist) = Dynamic(ref r);
                    at = Codes(ref r, output, at, lit, dist);
                    break;
                default:
                    throw new InvalidDataException("deflate block type 3");
            }
        } while (!last);
        return at;
    }

    private static int Stored(ref Reader r, byte[] output, int at)
    {
        // A stored block's LEN and NLEN begin on a byte boundary, and NLEN must be the one's
        // complement of LEN.
        r.AlignToByte();
        int length = r.Bits(16);
        int inverted = r.Bits(16);
        if ((length ^ 0xffff) != inverted)
            throw new InvalidDataException("deflate stored block length mismatch");
        if (at + length > output.Length)
            throw new InvalidDataException("deflate output larger than its header says");
        r.CopyBytes(output, at, length);
        return at + length;
    }

    private static (Huffman Lit, Huffman Dist) Dynamic(ref Reader r)
    {
        int nLit = r.Bits(5) + 257;
        int nDist = r.Bits(5) + 1;
        int nCode = r.Bits(4) + 4;
        // 286 literal/length and 30 distance codes are the most a dynamic block may declare; the
        // fixed table has 288 only to fill out its code space.
        if (nLit > 286 || nDist > 30)
            throw new InvalidDataException("deflate dynamic block counts out of range");

        var lengths = new byte[19];
        for (int i = 0; i < nCode; i++)
            lengths[CodeLengthOrder[i]] = (byte)r.Bits(3);
        var code = new Huffman(lengths);

        var merged = new byte[nLit + nDist];
        for (int i = 0; i < merged.Length;)
        {
            int symbol = code.Decode(ref r);
            if (symbol < 16)
            {
                merged[i++] = (byte)symbol;
                continue;
            }

            // Symbols 17 and 18 repeat zero lengths, so repeat keeps its 0.
            byte repeat = 0;
            int times;
            if (symbol == 16)
            {
                if (i == 0)
                    throw new InvalidDataException("deflate repeat with no length before it");
                repeat = merged[i - 1];
                // Symbol 16 copies the previous length 3 to 6 times.
                times = 3 + r.Bits(2);
            }
            else if (symbol == 17)
            {
                times = 3 + r.Bits(3);
            }
            else
            {
                // Symbol 18 gives 11 to 138 zeros.
                times = 11 + r.Bits(7);
            }

            // A run may cross from literal lengths into distance lengths, which is why both are
            // read into one array.
            if (i + times > merged.Length)
                throw new InvalidDataException("deflate code lengths overrun");
            while (times-- > 0)
                merged[i++] = repeat;
        }

        // Without a code for symbol 256 the block could never end.
        if (merged[256] == 0)
            throw new InvalidDataException("deflate block with no end code");

        return (new Huffman(merged.AsSpan(0, nLit)), new Huffman(merged.AsSpan(nLit)));
    }

    private static int Codes(ref Reader r, byte[] output, int at, Huffman lit, Huffman dist)
    {
        while (true)
        {
            int symbol = lit.Decode(ref r);
            if (symbol < 256)
            {
                if (at >= output.Length)
                    throw new InvalidDataException("deflate output larger than its header says");
                output[at++] = (byte)symbol;
                continue;
            }
            if (symbol == 256)
                return at;

            symbol -= 257;
            if (symbol >= 29)
                throw new InvalidDataException("deflate length code out of range");
            int length = LengthBase[symbol] + r.Bits(LengthExtra[symbol]);

            int d = dist.Decode(ref r);
            if (d >= 30)
                throw new InvalidDataException("deflate distance code out of range");
            int back = DistBase[d] + r.Bits(DistExtra[d]);
            // Each object is inflated on its own, so a distance may reach back only into this
            // output.
            if (back > at)
                throw new InvalidDataException("deflate distance before the output's start");
            if (at + length > output.Length)
                throw new InvalidDataException("deflate output larger than its header says");

            int from = at - back;
            // When back < length the copy overlaps what it is writing, so it goes byte by byte and
            // repeats the pattern: back 1, length 5 writes the last byte five more times.
            if (back >= length)
            {
                Buffer.BlockCopy(output, from, output, at, length);
                at += length;
            }
            else
            {
                for (int i = 0; i < length; i++)
                    output[at++] = output[from + i];
            }
        }
    }

    private static uint Adler32(byte[] data)
    {
        const uint Mod = 65521;
        uint a = 1, b = 0;
        int position = 0;
        while (position < data.Length)
        {
            // 5552 is the longest run for which b cannot overflow a uint before the modulo is
            // taken.
            int run = Math.Min(5552, data.Length - position);
            for (int end = position + run; position < end; position++)
            {
                a += data[position];
                b += a;
            }
            a %= Mod;
            b %= Mod;
        }
        return (b << 16) | a;
    }

    // ---------------- bits and tables ----------------

    private struct Reader
    {
        private readonly byte[] _data;
        private int _position;
        private uint _bits;
        private int _count;

        public Reader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        /// <summary>Where the reader stands counting only the whole bytes it has read.</summary>
        public readonly int ByteAlignedPosition => _position - (_count >> 3);

        public int Bits(int n)
        {
            while (_count < n)
            {
                if (_position >= _data.Length)
                    throw new InvalidDataException("deflate stream cut short");
                // New bytes go above the buffered bits, because deflate packs bits least
                // significant first.
                _bits |= (uint)_data[_position++] << _count;
                _count += 8;
            }
            int value = (int)_bits & ((1 << n) - 1);
            _bits >>= n;
            _count -= n;
            return value;
        }

        /// <summary>
        /// The next <paramref name="n"/> bits without taking them: past the end of
        /// the stream they read as zero, so that the fast table can still be consulted
        /// on the block's last codes. A decode's true length is checked by
        /// <see cref="Drop"/> before it is taken.
        /// </summary>
        public int Peek(int n)
        {
            while (_count < n)
            {
                if (_position >= _data.Length)
                    return (int)_bits & ((1 << n) - 1);
                _bits |= (uint)_data[_position++] << _count;
                _count += 8;
            }
            return (int)_bits & ((1 << n) - 1);
        }

        public void Drop(int n)
        {
            if (n > _count)
                throw new InvalidDataException("deflate stream cut short");
            _bits >>= n;
            _count -= n;
        }

        public void AlignToByte()
        {
            // Only the partial byte is dropped; whole buffered bytes stay for CopyBytes.
            int drop = _count & 7;
            _bits >>= drop;
            _count -= drop;
        }

        /// <summary>Whole bytes out of what is already buffered, the rest from the data.</summary>
        public void CopyBytes(byte[] output, int at, int length)
        {
            // After alignment the buffered bits are whole bytes that come before _position, so
            // they must be taken first.
            for (; length > 0 && _count >= 8; length--)
            {
                output[at++] = (byte)_bits;
                _bits >>= 8;
                _count -= 8;
            }
            if (_position + length > _data.Length)
                throw new InvalidDataException("deflate stream cut short");
            Buffer.BlockCopy(_data, _position, output, at, length);
            _position += length;
        }
    }

    /// <summary>
    /// Canonical codes over their code lengths, with a primary table indexed by the
    /// next nine input bits: most codes are at most that long, so most symbols cost one
    /// table read instead of a walk over the counts.
    /// </summary>
    private sealed class Huffman
    {
        private readonly short[] _count = new short[16];
        private readonly short[] _symbol;

        /// <summary>
        /// The first <see cref="FastBits"/> input bits turned into the symbol and its true
        /// length in one read. Symbols longer than the table carries keep the walk, and a
        /// window no complete code describes stays 0.
        /// </summary>
        private readonly short[] _fast = new short[1 << FastBits];

        public Huffman(ReadOnlySpan<byte> lengths)
        {
            _symbol = new short[lengths.Length];
            foreach (byte length in lengths)
                _count[length]++;
            // Length 0 marks an unused symbol; it is cleared so unused symbols stay out of the
            // over-subscription check.
            _count[0] = 0;

            // left is the number of codes still free at each length. It may stay positive, so
            // incomplete codes are accepted, but going negative means more codes than the length
            // allows.
            int left = 1;
            for (int len = 1; len < 16; len++)
            {
                left <<= 1;
                left -= _count[len];
                if (left < 0)
                    throw new InvalidDataException("deflate code over-subscribed");
            }

            var offsets = new short[16];
            // offsets[len] is where the symbols of that length begin in _symbol, which is ordered
            // by length and then by symbol.
            for (int len = 1; len < 15; len++)
                offsets[len + 1] = (short)(offsets[len] + _count[len]);

            for (int symbol = 0; symbol < lengths.Length; symbol++)
                if (lengths[symbol] != 0)
                    _symbol[offsets[lengths[symbol]]++] = (short)symbol;

            // Canonical codes are consecutive within one length and shift left by one bit when
            // moving to the next length.
            int code = 0, index = 0;
            for (int len = 1; len <= FastBits; len++)
            {
                for (int c = 0; c < _count[len]; c++, code++, index++)
                {
                    // The table is indexed by bits as they arrive, least significant first. So the
                    // code is reversed and stored at every window whose low len bits match it,
                    // stepping by 1 << len.
                    int window = Reverse(code, len);
                    // len is at least 1, so a filled entry is never 0, and 0 is left to mean "not
                    // in the table".
                    int packed = (_symbol[index] << 4) | len;
                    for (; window < _fast.Length; window += 1 << len)
                        _fast[window] = (short)packed;
                }
                code <<= 1;
            }
        }

        /// <summary>The codes are sent most significant bit first; the stream isn't.</summary>
        private static int Reverse(int code, int len)
        {
            int reversed = 0;
            for (int i = 0; i < len; i++, code >>= 1)
                reversed = (reversed << 1) | (code & 1);
            return reversed;
        }

        /// <summary>The fast table first; otherwise walk the lengths one at a time.</summary>
        public int Decode(ref Reader r)
        {
            // Near the end of the stream Peek pads with zeros; Drop then refuses a code longer
            // than the bits really left.
            int entry = _fast[r.Peek(FastBits)];
            if (entry != 0)
            {
                r.Drop(entry & 15);
                return entry >> 4;
            }

            // Codes longer than FastBits, and windows with no entry, are decoded here one bit at a
            // time.
            int code = 0, first = 0, index = 0;
            for (int len = 1; len < 16; len++)
            {
                code |= r.Bits(1);
                int count = _count[len];
                if (code - count < first)
                    return _symbol[index + (code - first)];
                index += count;
                first += count;
                first <<= 1;
                code <<= 1;
            }
            throw new InvalidDataException("deflate code not in its table");
        }
    }
}
