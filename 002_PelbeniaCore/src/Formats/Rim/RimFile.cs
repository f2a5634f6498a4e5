using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Rim;

/// <summary>
/// A resource-module archive (.rim).
///
/// <para>Header: "RIM V1.0", a uint32 reserved, then the uint32 resource count and the
/// uint32 offset of the entry table (0 means it is at the standard 120). One entry is a
/// 16-byte name (NUL padded), a uint32 type, a uint32 unused id, the data offset, and the
/// uint32 size.</para>
/// </summary>
public sealed class RimFile : ArchiveFile {
    private const uint DefaultEntryTableOffset = 120;

    public override ResourceLocationKind Kind => ResourceLocationKind.Rim;

    private RimFile(string path) : base(path) {
        try {
            using var r = Storage.OpenReader();
            r.ExpectSignature("RIM ", "V1.0");
            r.ReadUInt32(); // reserved
            uint count = r.ReadUInt32();
            uint tableOffset = r.ReadUInt32();
            // A zero table offset is read as the default position rather than the header itself.
            if (tableOffset == 0) tableOffset = DefaultEntryTableOffset;

            r.BaseStream.Position = tableOffset;
            for (int i = 0; i < count; i++) {
                string resRef = r.ReadFixedString(16);
                var type = (ResourceType)r.ReadUInt32();
                r.ReadUInt32(); // unused id
                uint offset = r.ReadUInt32();
                uint size = r.ReadUInt32();
                // Size is cast to int, so sizes above int.MaxValue turn negative; offsets are
                // passed unchecked.
                AddEntry(new ResourceId(resRef, type), offset, (int)size);
            }
        } catch {
            Dispose();
            throw;
        }
    }

    public static RimFile Open(string path) => new(path);
}
