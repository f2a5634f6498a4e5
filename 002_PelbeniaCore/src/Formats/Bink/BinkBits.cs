using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>Reads bits off a Bink stream, least significant bit first; past the end it reads zeroes.</summary>
internal ref struct BinkBits
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public BinkBits(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
    }

    /// <summary>Bits read so far.</summary>
    public readonly int Position => _position;
    /// <summary>Bits read so far, rounded up to whole dwords.</summary>
    public readonly int WordsUsed => (_position + 31) / 32;

    /// <summary>Whether more bits were read than the data holds.</summary>
    public readonly bool Overrun => _position > _data.Length * 8;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private readonly ulong Window()
    {
        int i = _position >> 3;
        ulong word;
        // Eight whole bytes allow one load; near the end missing bytes read as zero.
        if (i + 8 <= _data.Length)
            word = BinaryPrimitives.ReadUInt64LittleEndian(_data[i..]);
        else
        {
            word = 0;
            for (int k = 0; i + k < _data.Length && k < 8; k++)
                word |= (ulong)_data[i + k] << (8 * k);
        }
        // Read counts must stay at most 57 so the window still holds every requested bit after
        // this shift.
        return word >> (_position & 7);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly uint Peek(int count) => (uint)(Window() & ((1UL << count) - 1));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Skip(int count) => _position += count;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Read(int count)
    {
        uint value = Peek(count);
        _position += count;
        return (int)value;
    }

    /// <remarks>Reads one bit; past the end it reads zero.</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Bit()
    {
        // Reading past the end still advances the position, so Overrun can report it.
        int value = _position >> 3 < _data.Length ? (_data[_position >> 3] >> (_position & 7)) & 1 : 0;
        _position++;
        return value;
    }
}
