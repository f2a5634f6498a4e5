using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Key;

/// <summary>
/// Drives is stored as read from the BIF table, and the parser gives it no meaning.
/// </summary>
public readonly record struct KeyBifEntry(string FileName, uint FileSize, ushort Drives);

public readonly record struct KeyResourceEntry(int BifIndex, int ResourceIndex);

/// <summary>
/// Parses the KEY v1 file format — the index into the game's compiled BIFs.
/// </summary>
/// <remarks>
/// Layout, in order:
/// <list type="number">
/// <item><description>File signature <c>KEY V1  </c> (8 bytes).</description></item>
/// <item><description>BIF count (<c>uint32</c>), resource count (<c>uint32</c>),
/// BIF-table offset (<c>uint32</c>) and key-table offset (<c>uint32</c>).</description></item>
/// <item><description>BIF table — one 12-byte row per BIF:
/// size (<c>uint32</c>), filename offset (<c>uint32</c>), name length (<c>uint16</c>),
/// drives (<c>uint16</c>).</description></item>
/// <item><description>Key table — <c>ResRef</c> (<c>CHAR16[16]</c>), resource type
/// (<c>uint16</c>), resource id (<c>uint32</c>).</description></item>
/// </list>
/// The resource id packs the BIF index into its high 12 bits and the resource
/// index into its low 20 bits.
/// </remarks>
public sealed class KeyFile
{
    /// <summary>Every BIF the index references, in file order.</summary>
    public IReadOnlyList<KeyBifEntry> Bifs { get; }

    /// <summary>Every keyed resource, keyed by ResRef + type.</summary>
    public IReadOnlyDictionary<ResourceId, KeyResourceEntry> Resources { get; }

    private KeyFile(List<KeyBifEntry> bifs, Dictionary<ResourceId, KeyResourceEntry> resources)
    {
        Bifs = bifs;
        Resources = resources;
    }

    public static KeyFile Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static KeyFile Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, KotorEncoding.Default, leaveOpen: true);
        // Checks the 8-byte signature, which is split into type and version halves.
        reader.ExpectSignature("KEY ", "V1  ");

        uint bifCount = reader.ReadUInt32();
        uint resourceCount = reader.ReadUInt32();
        uint bifOffset = reader.ReadUInt32();
        uint resOffset = reader.ReadUInt32();

        // The capacity is capped by what the stream could hold, so a corrupt count cannot force a
        // huge allocation. The loop itself still runs the full count.
        var bifs = new List<KeyBifEntry>((int)Math.Min(bifCount, stream.Length / 12));
        for (int i = 0; i < bifCount; i++)
        {
            // Each row is positioned explicitly because reading its name moves the stream
            // elsewhere.
            stream.Position = bifOffset + i * 12L;
            uint size = reader.ReadUInt32();
            uint nameOffset = reader.ReadUInt32();
            ushort nameLength = reader.ReadUInt16();
            ushort drives = reader.ReadUInt16();

            stream.Position = nameOffset;
            // Backslash separators are normalised to forward slashes.
            string name = reader.ReadFixedString(nameLength).Replace('\\', '/');
            bifs.Add(new KeyBifEntry(name, size, drives));
        }

        // The cap uses 22 bytes per key row: 16 for the name, 2 for the type and 4 for the id.
        var resources = new Dictionary<ResourceId, KeyResourceEntry>((int)Math.Min(resourceCount, stream.Length / 22));
        stream.Position = resOffset;

        for (int i = 0; i < resourceCount; i++)
        {
            string resRef = reader.ReadFixedString(16);
            ResourceType type = (ResourceType)reader.ReadUInt16();
            uint id = reader.ReadUInt32();

            // Example: id 0x00300005 gives BIF 3, resource 5. The top 12 bits allow up to 4096
            // BIFs.
            var entry = new KeyResourceEntry(
                BifIndex: (int)(id >> 20),
                ResourceIndex: (int)(id & 0xFFFFF));
            // When a ResRef and type repeat, the first entry wins and later ones are dropped.
            resources.TryAdd(new ResourceId(resRef, type), entry);
        }

        return new KeyFile(bifs, resources);
    }
}
