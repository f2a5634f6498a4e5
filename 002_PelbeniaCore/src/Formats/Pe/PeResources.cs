using System.Buffers.Binary;
using System.Text;

namespace Pelbenia.Core.Formats.Pe;

/// <summary>
/// The resources a PE file embeds, keyed by resource type and id.
///
/// <para>Enough of the PE format to walk the resource tree: the DOS and PE
/// signatures, the section table, and the <c>.rsrc</c> directory. The first level of
/// the resource directory is split by resource type (1 = CURSOR, 12 = GROUP_CURSOR, …),
/// the second by resource id, and the third leads to the data entry. Data addresses are
/// RVAs, mapped to file offsets through the section table.</para>
/// </summary>
public sealed class PeResources {
    public const int Cursor = 1;
    public const int GroupCursor = 12;

    private readonly Dictionary<(int Type, int Id), byte[]> _resources = new();

    private PeResources() { }

    public IEnumerable<int> Ids(int type) =>
        _resources.Keys.Where(k => k.Type == type).Select(k => k.Id).Order();

    public byte[]? Get(int type, int id) =>
        _resources.GetValueOrDefault((type, id));

    public static PeResources Read(string path) => Read(File.ReadAllBytes(path));

    public static PeResources Read(byte[] file) {
        var resources = new PeResources();
        // 64 bytes covers the DOS header, including the PE header offset read at 0x3C.
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
            throw new InvalidDataException("Not a Windows executable.");

        int peOffset = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(0x3C));
        // 0x4550 is "PE\0\0" read little-endian; 24 bytes cover the signature and file header
        // whose fields are read next.
        if (peOffset <= 0 || peOffset + 24 > file.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(peOffset)) != 0x4550)
            throw new InvalidDataException("Missing PE header.");

        int sections = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(peOffset + 6));
        int optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(peOffset + 20));
        // Section headers start after the optional header, whose size varies between 32- and
        // 64-bit images.
        int sectionTable = peOffset + 24 + optionalSize;
        var sectionList = new List<(uint VirtualAddress, uint VirtualSize, uint RawOffset, string Name)>();
        for (int i = 0; i < sections; i++) {
            var s = file.AsSpan(sectionTable + i * 40, 40);
            sectionList.Add((
                BinaryPrimitives.ReadUInt32LittleEndian(s[12..]),
                Math.Max(BinaryPrimitives.ReadUInt32LittleEndian(s[8..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(s[16..])),
                BinaryPrimitives.ReadUInt32LittleEndian(s[20..]),
                Encoding.ASCII.GetString(s[..8]).TrimEnd('\0')));
        }

        var rsrc = sectionList.FirstOrDefault(s => s.Name == ".rsrc");
        // No .rsrc section, or one with no raw data, means an empty result rather than an error.
        if (rsrc.RawOffset == 0) return resources;
        int resourceBase = (int)rsrc.RawOffset;

        // The first level of the resource directory is the type. The address field
        // is the offset of either the data or the next-level directory.
        foreach (var (type, target) in Directory(resourceBase)) {
            // Named types are skipped, and the high bit of a target marks a subdirectory; a type
            // pointing straight at data is skipped.
            if ((type & 0x80000000) != 0 || (target & 0x80000000) == 0)
                continue;
            // The high bit is masked off to get the offset relative to the start of the resource
            // section.
            foreach (var (id, target2) in Directory(resourceBase + ((int)target & int.MaxValue))) {
                if ((id & 0x80000000) != 0 || (target2 & 0x80000000) == 0)
                    continue;
                var data = Directory(resourceBase + ((int)target2 & int.MaxValue));
                // Only the first language entry is used, so one variant per type and id is kept.
                if (data.Length == 0 || (data[0].Target & 0x80000000) != 0) continue;
                // A data entry holds the data RVA at offset 0 and the size at 4.
                int pointer = resourceBase + (int)data[0].Target;
                uint virtualAddress = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(pointer));
                int size = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(pointer + 4));
                int offset = Rva(virtualAddress);
                // Unlike the directory walk, a data range outside the file is reported instead of
                // surfacing as an index exception.
                if (offset < 0 || size < 0 || offset + size > file.Length)
                    throw new InvalidDataException(
                        $"Resource {type}/{id} lies outside the file.");
                resources._resources[((int)type, (int)id)] = file.AsSpan(offset, size).ToArray();
            }
        }
        return resources;

        int Rva(uint virtualAddress) {
            // The section end is start plus the larger size; the first containing section wins.
            foreach (var section in sectionList)
                if (virtualAddress >= section.VirtualAddress &&
                    virtualAddress < section.VirtualAddress + section.VirtualSize)
                    return (int)(virtualAddress - section.VirtualAddress + section.RawOffset);
            throw new InvalidDataException(
                $"Resource RVA 0x{virtualAddress:X} is outside the sections.");
        }

        // IMAGE_RESOURCE_DIRECTORY is 16 bytes; the counts of named and ID entries sit
        // at 12 and 14, and the 8-byte entries follow the header.
        (uint Id, uint Target)[] Directory(int dir) {
            int named = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(dir + 12));
            int ids = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(dir + 14));
            // Named entries come first in the table, so both counts are summed to read every
            // entry.
            return Enumerable.Range(0, named + ids)
                .Select(i => (BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(dir + 16 + 8 * i)),
                    BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(dir + 20 + 8 * i))))
                .ToArray();
        }
    }
}
