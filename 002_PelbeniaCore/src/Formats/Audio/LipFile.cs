using System.Buffers.Binary;
using System.Text;

namespace Pelbenia.Core.Formats.Audio;

/// <summary>One mouth shape of a lip track, reached at <see cref="Time"/> seconds.</summary>
public readonly record struct LipKey(float Time, byte Shape);

/// <summary>
/// A lip-sync track for a spoken line: the "LIP V1.0" signature, the track length as a float,
/// a uint32 key count, then per key a float time and a one-byte mouth shape.
/// </summary>
public sealed class LipFile
{
    private const int HeaderSize = 16, KeySize = 5;

    /// <summary>The track length in seconds.</summary>
    public float Length { get; }

    public IReadOnlyList<LipKey> Keys { get; }

    /// <summary>Whether the track has a length and a key to play.</summary>
    public bool IsUsable => Length > 0f && Keys.Count > 0;

    private LipFile(float length, LipKey[] keys)
    {
        Length = length;
        Keys = keys;
    }

    public static LipFile Read(byte[] data)
    {
        if (data.Length < HeaderSize || Encoding.ASCII.GetString(data, 0, 8) != "LIP V1.0")
        {
            throw new InvalidDataException("Not a LIP V1.0 file.");
        }
        float length = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(8));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        // Checked in long so a huge count cannot wrap around and pass.
        if (HeaderSize + (long)count * KeySize > data.Length)
        {
            throw new InvalidDataException($"LIP key table of {count} keys is truncated.");
        }
        var keys = new LipKey[count];
        for (int i = 0; i < keys.Length; i++)
        {
            int at = HeaderSize + i * KeySize;
            keys[i] = new LipKey(BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at)), data[at + 4]);
        }
        return new LipFile(length, keys);
    }
}
