using System.Buffers.Binary;
using System.Text;

namespace Pelbenia.Core.Formats.Ssf;

/// <summary>
/// A sound-set file: the string references of the sounds a creature plays, one per slot.
///
/// <para>The file is the "SSF V1.1" signature, a uint32 offset of the entry table, and
/// then one uint32 string reference per slot up to the end of the file. An empty slot
/// holds <see cref="None"/>.</para>
/// </summary>
public sealed class SsfFile {
    public const uint None = 0xFFFFFFFF;

    public IReadOnlyList<uint> Entries { get; }
    private SsfFile(uint[] entries) => Entries = entries;

    public SsfFile(IEnumerable<uint> entries) => Entries = entries.ToArray();

    /// <summary>A new V1.1 file: header, entry table offset (12), then the entries.</summary>
    public byte[] Write() {
        // The writer always puts the table right after the 12-byte header, whatever offset the
        // source file used.
        var b = new byte[12 + Entries.Count * 4];
        Encoding.ASCII.GetBytes("SSF V1.1").CopyTo(b, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), 12);
        for (int i = 0; i < Entries.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12 + i * 4), Entries[i]);
        return b;
    }

    /// <summary>
    /// Out-of-range indices and empty slots both give null; the uint cast makes negative indices
    /// out of range.
    /// </summary>
    public uint? StrRef(int index) =>
        (uint)index < (uint)Entries.Count && Entries[index] != None ? Entries[index] : null;

    public static SsfFile Read(byte[] data) {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "SSF " ||
            Encoding.ASCII.GetString(data, 4, 4) != "V1.1")
            throw new InvalidDataException("Not an SSF V1.1 file.");
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        // An offset equal to the length is allowed and yields zero entries.
        if (offset < 12 || offset > data.Length)
            throw new InvalidDataException(
                $"SSF entry table offset {offset} is outside the file ({data.Length} bytes).");
        // Trailing bytes short of a full uint32 are ignored, e.g. 14 bytes past the offset give 3
        // entries.
        int count = (data.Length - (int)offset) / 4;
        var entries = new uint[count];
        for (int i = 0; i < count; i++)
            entries[i] = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)offset + i * 4));
        return new SsfFile(entries);
    }
}
