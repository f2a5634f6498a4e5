using System.Buffers.Binary;
using System.IO;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Erf;

/// <summary>An ERF V1.0 archive read in place.</summary>
/// <remarks>
///   <para>
///     An entry's payload can itself be an ERF the same shape as the top
///     level — `32`-byte header, a `24`-byte key record per entry, then an
///     `8`-byte pointer table.
///     <see cref="TryReadNested(ResourceId, ResourceType)"/> reads that
///     sub-archive out directly, relative to the entry's own offset, and
///     returns the entry the caller asked for.
///   </para>
/// </remarks>
public sealed class ErfFile : ArchiveFile {
    private const int NestedHeaderSize = 32;
    private const int NestedKeySize = 24;
    private const int NestedResourceSize = 8;

    public override ResourceLocationKind Kind => ResourceLocationKind.Erf;

    /// <summary>The four-letter kind from the header — <c>ERF </c>,
    /// <c>MOD </c>, <c>SAV </c> or <c>HAK </c>.</summary>
    public string FileType { get; } = "";

    // ERF / MOD / SAV / HAK are all the same container.
    private static readonly string[] _knownTypes = [ "ERF ", "MOD ", "SAV ", "HAK " ];

    private ErfFile(string path) : base(path) {
        try {
            using var reader = Storage.OpenReader();
            var type = reader.ReadFixedString(4);
            var version = reader.ReadFixedString(4);
            // The kind is kept as read, trailing space included, so a match needs all four
            // characters exactly.
            if (!_knownTypes.Contains(type) || version != "V1.0")
                throw new InvalidDataException($"Not an ERF V1.0 archive: '{type}{version}'.");
            FileType = type;

            reader.ReadUInt32();                        // language count
            reader.ReadUInt32();                        // localized string byte size
            var entryCount = reader.ReadUInt32();
            reader.ReadUInt32();                        // localized strings offset
            var keyTableOffset = reader.ReadUInt32();
            var resourceTableOffset = reader.ReadUInt32();
            // The widening to long keeps a large entry count from wrapping the uint sum and
            // slipping past this check.
            if (keyTableOffset + (long)entryCount * NestedKeySize > Storage.Length
                || resourceTableOffset + (long)entryCount * NestedResourceSize > Storage.Length)
                throw new InvalidDataException("ERF tables run past the end of the archive.");

            // The key records and the resource records are parallel arrays.
            var names = new (string ResRef, ResourceType Type)[entryCount];
            // Keys are read in one pass and pointers in a second, so the two arrays pair up by
            // index only.
            reader.BaseStream.Position = keyTableOffset;
            for (var i = 0; i < entryCount; i++) {
                var resRef = reader.ReadFixedString(16);
                reader.ReadUInt32();                    // resource id
                var type2 = (ResourceType)reader.ReadUInt16();
                reader.ReadUInt16();                    // unused
                names[i] = (resRef, type2);
            }

            reader.BaseStream.Position = resourceTableOffset;
            for (var i = 0; i < entryCount; i++) {
                var offset = reader.ReadUInt32();
                var size = reader.ReadUInt32();
                // The size is cast to int, so an entry of 2 GiB or more would come out negative.
                AddEntry(new ResourceId(names[i].ResRef, names[i].Type), offset, (int)size);
            }
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>Open an archive of any of the four kinds.</summary>
    public static ErfFile Open(string path) => new(path);

    /// <summary>The bytes of an entry of a nested archive.</summary>
    /// <remarks><paramref name="nested"/> names the nested archive;
    /// <paramref name="type"/> selects the entry <em>within</em> it.</remarks>
    /// <param name="nested">The nested archive's ResRef.</param>
    /// <param name="type">The entry within it.</param>
    /// <returns>The payload, or <c>null</c> if the nested archive is not
    /// here or holds no such entry.</returns>
    /// <exception cref="InvalidDataException">The nested archive is not an
    /// ERF V1.0 or its tables run past its end.</exception>
    public byte[]? TryReadNested(ResourceId nested, ResourceType type) {
        // Offsets read from the nested archive are relative to this entry's start, not to the
        // outer file.
        if (!TryGetEntry(nested, out var offset, out var size)) return null;
        if (offset + size > Storage.Length)
            throw new EndOfStreamException($"'{nested}' runs past the end of '{Storage.Path}'.");
        if (size < NestedHeaderSize)
            throw new InvalidDataException("The nested ERF is shorter than its header.");

        // A nested ERF has the same shape as its container: a 32-byte
        // header, then a 24-byte key per entry and an 8-byte pointer per
        // entry.
        var header = Storage.ReadAt(offset, NestedHeaderSize);
        // Only the version bytes are checked; the first four bytes may hold any kind.
        if (header[4] != (byte)'V' || header[5] != (byte)'1' || header[6] != (byte)'.' || header[7] != (byte)'0')
            throw new InvalidDataException("The nested archive isn't an ERF V1.0.");

        // Header fields sit at 16 (entry count), 24 (key table) and 28 (resource table); 20 holds
        // the localized strings offset, which is skipped.
        var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var keyTable = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
        var resourceTable = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28));
        // Bounds are against the entry's size, so a nested table cannot reach into the bytes that
        // follow the entry in the container.
        if (keyTable + (long)entryCount * NestedKeySize > size
            || resourceTable + (long)entryCount * NestedResourceSize > size)
            throw new InvalidDataException("The nested ERF's tables run past its end.");

        // The two tables are parallel arrays; both are read whole.
        var keys = Storage.ReadAt(offset + keyTable, (int)entryCount * NestedKeySize);
        var resources = Storage.ReadAt(offset + resourceTable, (int)entryCount * NestedResourceSize);

        var found = -1;
        // Every pointer is bounds-checked even after a match, so a bad pointer later in the table
        // still throws.
        for (var i = 0; i < entryCount; i++) {
            var entryOffset = BinaryPrimitives.ReadUInt32LittleEndian(resources.AsSpan(i * NestedResourceSize));
            var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(resources.AsSpan(i * NestedResourceSize + 4));
            if ((long)entryOffset + entrySize > size)
                throw new InvalidDataException("A nested ERF entry runs past its end.");
            if (found >= 0) continue;
            // The type sits at byte 20 of each key, after the 16-byte ResRef and 4-byte id; the
            // first entry of that type wins.
            if (BinaryPrimitives.ReadUInt16LittleEndian(keys.AsSpan(i * NestedKeySize + 20)) == (ushort)type)
                found = i;
        }
        if (found < 0) return null;

        var entryAt = BinaryPrimitives.ReadUInt32LittleEndian(resources.AsSpan(found * NestedResourceSize));
        var entryLength = BinaryPrimitives.ReadUInt32LittleEndian(resources.AsSpan(found * NestedResourceSize + 4));
        return Storage.ReadAt(offset + entryAt, (int)entryLength);
    }
}
