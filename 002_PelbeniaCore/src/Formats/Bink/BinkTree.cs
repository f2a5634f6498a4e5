/*
 * Reads a 16-entry symbol permutation from a bit stream and decodes symbols through it. Read fills
 * Symbols in one of three ways: identity order when Number is zero, an explicit list of leading
 * values followed by the unlisted values in ascending order, or pair swaps refined by bit-driven
 * merge passes. Decode must follow Read, because Number picks its lookup table and Symbols maps
 * the looked-up index to the returned value.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Pelbenia.Core.Formats.Bink;

internal sealed class BinkTree
{
    public readonly byte[] Symbols = new byte[16];
    private readonly byte[] _scratch = new byte[16];
    public int Number;

    public void Read(ref BinkBits bits)
    {
        Number = bits.Read(4);
        if (Number == 0)
        {
            for (var i = 0; i < 16; i++)
            {
                Symbols[i] = (byte)i;
            }
            return;
        }
        if (bits.Bit() == 1)
        {
            var last = bits.Read(3);
            var mask = 0;
            for (var i = 0; i <= last; i++)
            {
                var v = bits.Read(4);
                Symbols[i] = (byte)v;
                mask |= 1 << v;
            }
            // Unlisted values fill the remaining slots in ascending order. For example, with last
            // 1 and listed values 3,3, slots 2 onward get 0,1,2,4,… and 15 is dropped.
            var j = last + 1;
            for (var v = 0; v < 16 && j < 16; v++)
            {
                if ((mask & (1 << v)) == 0)
                {
                    Symbols[j++] = (byte)v;
                }
            }
            for (; j < 16; j++)
            {
                Symbols[j] = 0;
            }
            return;
        }

        var sizeBits = bits.Read(2);
        for (var i = 0; i < 16; i += 2)
        {
            var swap = bits.Bit() == 1;
            Symbols[i] = (byte)(swap ? i + 1 : i);
            Symbols[i + 1] = (byte)(swap ? i : i + 1);
        }
        // Each pass merges runs of k entries into runs of 2k, so sizeBits 3 ends with one 16-entry
        // run.
        for (var w = 1; w <= sizeBits; w++)
        {
            var k = 1 << w;
            for (var start = 0; start < 16; start += k * 2)
            {
                var left = start;
                var leftEnd = start + k;
                var right = leftEnd;
                var rightEnd = leftEnd + k;
                var index = 0;
                // A zero bit takes the left run's next entry. Once either run is exhausted, the
                // rest is copied without reading bits.
                while (left < leftEnd && right < rightEnd)
                {
                    _scratch[index++] = bits.Bit() == 0 ? Symbols[left++] : Symbols[right++];
                }
                while (left < leftEnd)
                {
                    _scratch[index++] = Symbols[left++];
                }
                while (right < rightEnd)
                {
                    _scratch[index++] = Symbols[right++];
                }
                Array.Copy(_scratch, 0, Symbols, start, k * 2);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Decode(ref BinkBits bits)
    {
        if (Number == 0)
        {
            return Symbols[bits.Read(4)];
        }
        // Seven peeked bits index the table. A code of 0x35 skips 3 bits and returns Symbols[5].
        var code = BinkTables.TreeLookup[Number][bits.Peek(7)];
        bits.Skip(code >> 4);
        return Symbols[code & 15];
    }
}
