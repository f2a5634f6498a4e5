using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Erf;

/// <summary>Reads and writes ERF archives (`.erf`, `.mod`, `.hak`, `.sav`).</summary>
public static class ErfWriter {
    /// <summary>Byte length of the ERF header.</summary>
    public const int HeaderSize = 160;

    private const int KeySize = 24;
    private const int ResourceSize = 8;

    /// <summary>Write an ERF archive.</summary>
    /// <param name="fileType">The 4-byte file type, e.g. "ERF ", "MOD ".</param>
    /// <param name="entries">Entries to include. The order is preserved as-is.</param>
    /// <param name="built">The archive's build date. Any value other than <see cref="DateTime.Now"/> is for tests that need a reproducible archive.</param>
    /// <param name="entryWriting">Called once per entry as its bytes are written, with the entry's index and the total. The payload is the bulk of an archive and written entry by entry, so this is a progress point that need not wait for the whole archive; it cannot change its bytes.</param>
    public static byte[] Write(
        string fileType, IReadOnlyList<ErfEntry> entries, DateTime? built = null,
        Action<int, int>? entryWriting = null,
        uint descriptionStrRef = 0) {
        var made = built ?? DateTime.Now;
        var entryCount = entries.Count;
        // With no localized strings, keys follow the 160-byte header; for example 3 entries put
        // resources at 232 and data at 256.
        var keyTableOffset = HeaderSize;
        var resourceTableOffset = keyTableOffset + entryCount * KeySize;
        var dataStart = resourceTableOffset + entryCount * ResourceSize;

        using var stream = new MemoryStream(dataStart + entries.Sum(e => e.Data.Length));
        using var writer = new BinaryWriter(stream);

        // The type is padded or cut to exactly four characters, so "MOD" becomes "MOD ".
        writer.Write(Encoding.ASCII.GetBytes(fileType.PadRight(4)[..4]));
        writer.Write(Encoding.ASCII.GetBytes("V1.0"));
        writer.Write(0);                                    // language count: V1.0 localizations aren't written here
        writer.Write(0);                                    // localized string size
        writer.Write(entryCount);
        // This is the localized strings offset, pointing at the key table because that region is
        // empty.
        writer.Write(keyTableOffset);                       // no localized strings: key table directly after header
        writer.Write(keyTableOffset);
        writer.Write(resourceTableOffset);
        // The build date is stored as years since 1900 and a zero-based day of year, so 1 January
        // is day 0.
        writer.Write(made.Year - 1900);
        writer.Write(made.DayOfYear - 1);
        writer.Write(descriptionStrRef);
        // 116 zero bytes bring the header to 160: 44 bytes of fields precede them.
        writer.Write(new byte[116]);                        // reserved

        for (var i = 0; i < entryCount; i++) {
            var resref = new byte[16];
            var name = KotorEncoding.Default.GetBytes(entries[i].ResRef);
            // A ResRef must fit its 16-byte slot; shorter names are left zero-padded.
            if (name.Length > resref.Length)
                throw new ArgumentException($"ERF ResRef '{entries[i].ResRef}' is longer than {resref.Length} characters.");
            name.CopyTo(resref, 0);
            writer.Write(resref);
            writer.Write(i);                                // resource id
            writer.Write((ushort)entries[i].Type);
            writer.Write((ushort)0);                        // unused
        }

        // Payloads are packed in entry order with no gaps, each offset being the previous one plus
        // its length.
        var offset = dataStart;
        foreach (var entry in entries) {
            writer.Write(offset);
            writer.Write(entry.Data.Length);
            offset += entry.Data.Length;
        }

        for (var i = 0; i < entryCount; i++) {
            // The callback fires before each entry's bytes, so index i means entry i is about to
            // be written.
            entryWriting?.Invoke(i, entryCount);
            writer.Write(entries[i].Data);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Read an ERF archive from bytes.</summary>
    public static List<ErfEntry> Read(byte[] archive) {
        using var reader = new BinaryReader(new MemoryStream(archive, writable: false));
        var type = Encoding.ASCII.GetString(reader.ReadBytes(4));
        var version = Encoding.ASCII.GetString(reader.ReadBytes(4));
        // Any four-letter kind is accepted here; only the version is checked.
        if (version != "V1.0")
            throw new InvalidDataException($"Not an ERF V1.0 archive: '{type}{version}'.");

        reader.ReadUInt32();                                // language count
        reader.ReadUInt32();                                // localized strings size
        var entryCount = reader.ReadUInt32();
        reader.ReadUInt32();                                // localized strings offset
        var keyTableOffset = reader.ReadUInt32();
        var resourceTableOffset = reader.ReadUInt32();

        if (keyTableOffset + (long)entryCount * KeySize > archive.Length
         || resourceTableOffset + (long)entryCount * ResourceSize > archive.Length)
            throw new InvalidDataException("ERF tables run past the end of the archive.");

        var entries = new List<ErfEntry>((int)entryCount);
        for (var i = 0; i < entryCount; i++) {
            reader.BaseStream.Position = keyTableOffset + i * KeySize;
            var rawResRef = reader.ReadBytes(16);
            // The name ends at the first zero byte, or fills all 16 bytes if none.
            var nameLength = Array.IndexOf(rawResRef, (byte)0);
            var resRef = KotorEncoding.Default.GetString(rawResRef, 0, nameLength < 0 ? rawResRef.Length : nameLength);
            reader.ReadUInt32();                            // resource id
            var resourceType = (ResourceType)reader.ReadUInt16();

            reader.BaseStream.Position = resourceTableOffset + i * ResourceSize;
            var offset = reader.ReadUInt32();
            var size = reader.ReadUInt32();
            // Widened to long so offset plus size cannot wrap before the comparison.
            if ((long)offset + size > archive.Length)
                throw new InvalidDataException($"ERF entry '{resRef}' runs past the end of the archive.");

            entries.Add(new ErfEntry(resRef, resourceType, archive.AsSpan((int)offset, (int)size).ToArray()));
        }

        return entries;
    }
}
