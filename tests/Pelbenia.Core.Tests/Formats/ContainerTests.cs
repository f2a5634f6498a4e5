/*
 * Writes ERF, RIM, KEY and BIF files into a fresh temporary folder and checks that each container
 * finds resources by name and type regardless of case. It also covers an archive nested inside an
 * ERF, a RIM table at its default place, and a missing BIF that is reported only when a read needs
 * it. Save creates any subfolder first, and Dispose deletes the folder with everything in it.
 */
using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Key;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Resources;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public sealed class ContainerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbenia-containers-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Save(string name, byte[] data)
    {
        string path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static void Put(byte[] data, int at, params uint[] words)
    {
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + i * 4), words[i]);
    }

    [Fact]
    public void AnErfOpensWithTheEntriesItsWriterPutIn()
    {
        // The SAV entry's content is itself an ERF, which TryReadNested looks into to find a
        // resource by type alone.
        var save = ErfWriter.Write("SAV ", [new ErfEntry("module", ResourceType.Ifo, [7, 8]), new ErfEntry("module", ResourceType.Are, [9])]);
        string path = Save("m01.mod", ErfWriter.Write("MOD ", [new ErfEntry("Area01", ResourceType.Git, [1, 2, 3]),
            new ErfEntry("m01", ResourceType.Sav, save)]));

        using var erf = ErfFile.Open(path);

        Assert.Equal("MOD ", erf.FileType);
        // The lookup name is lower case while the entry was written as Area01, so matching ignores
        // case.
        Assert.Equal([1, 2, 3], erf.TryRead(new ResourceId("area01", ResourceType.Git)));
        Assert.Null(erf.TryRead(new ResourceId("area01", ResourceType.Are)));
        Assert.Equal([9], erf.TryReadNested(new ResourceId("m01", ResourceType.Sav), ResourceType.Are));
        Assert.Null(erf.TryReadNested(new ResourceId("m01", ResourceType.Sav), ResourceType.Git));
        // A KEY signature followed by enough bytes for a header is still refused by the ERF
        // reader.
        string other = Save("other.erf", Encoding.ASCII.GetBytes("KEY V1.0").Concat(new byte[152]).ToArray());
        Assert.Throws<InvalidDataException>(() => ErfFile.Open(other));
    }

    [Fact]
    public void ARimWithNoTableOffsetReadsItsTableFromTheDefaultPlace()
    {
        var data = new byte[120 + 2 * 32 + 6];
        Encoding.ASCII.GetBytes("RIM V1.0").CopyTo(data, 0);
        // Two entries and a table offset of 0; the reader takes 120 instead, where the entries
        // sit.
        Put(data, 12, 2, 0);
        Encoding.ASCII.GetBytes("m01aa").CopyTo(data, 120);
        // Each 32-byte entry holds a 16-byte name, then type, id, data offset and size. The first
        // entry points at "ARE" (184 to 186), the second at "GIT" (187 to 189).
        Put(data, 136, (uint)ResourceType.Are, 0, 184, 3);
        Encoding.ASCII.GetBytes("m01aa").CopyTo(data, 152);
        Put(data, 168, (uint)ResourceType.Git, 1, 187, 3);
        "AREGIT"u8.CopyTo(data.AsSpan(184));

        using var rim = RimFile.Open(Save("m01.rim", data));

        Assert.Equal(2, rim.Count);
        Assert.Equal("ARE"u8.ToArray(), rim.TryRead(new ResourceId("M01AA", ResourceType.Are)));
        Assert.Equal("GIT"u8.ToArray(), rim.TryRead(new ResourceId("m01aa", ResourceType.Git)));
    }

    /// <summary>A chitin.key naming one BIF (by a path in another case than on disk) with one resource at index 1.</summary>
    private string Key(string bifName)
    {
        byte[] name = Encoding.ASCII.GetBytes(bifName);
        var data = new byte[36 + name.Length + 22];
        Encoding.ASCII.GetBytes("KEY V1  ").CopyTo(data, 0);
        // One BIF, one key, the BIF table at 24 and the key table straight after the name. The BIF
        // row holds the size 99, the name offset 36 and, at 32, the name length.
        Put(data, 8, 1, 1, 24, (uint)(36 + name.Length));
        Put(data, 24, 99, 36);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(32), (ushort)name.Length);
        name.CopyTo(data, 36);
        int row = 36 + name.Length;
        Encoding.ASCII.GetBytes("appearance").CopyTo(data, row);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(row + 16), (ushort)ResourceType.TwoDA);
        // The key id 1 must match the id written in the BIF's own table for the lookup to reach
        // the data.
        Put(data, row + 18, 1);
        return Save("chitin.key", data);
    }

    [Fact]
    public void ChitinReadsAResourceFromTheBifItsKeyNames()
    {
        var bif = new byte[20 + 16 + 4];
        Encoding.ASCII.GetBytes("BIFFV1  ").CopyTo(bif, 0);
        // One variable entry, no fixed ones, the table at 20. That entry has id 1 and points at
        // four bytes of type TwoDA at offset 36.
        Put(bif, 8, 1, 0, 20, 1, 36, 4, (uint)ResourceType.TwoDA);
        "2DA!"u8.CopyTo(bif.AsSpan(36));
        Save(Path.Combine("Data", "Templates.BIF"), bif);

        using var chitin = ChitinSource.Open(_folder, Key("data\\templates.bif"));

        // The key's backslash path comes back with forward slashes, and the file on disk is found
        // even though its case differs.
        Assert.Equal("data/templates.bif", chitin.Key.Bifs.Single().FileName);
        Assert.Equal("2DA!"u8.ToArray(), chitin.TryRead(new ResourceId("appearance", ResourceType.TwoDA)));
        Assert.Null(chitin.TryRead(new ResourceId("appearance", ResourceType.Tlk)));
    }

    [Fact]
    public void AMissingBifFailsOnlyWhenOneOfItsResourcesIsRead()
    {
        using var chitin = ChitinSource.Open(_folder, Key("data/gone.bif"));
        var id = new ResourceId("appearance", ResourceType.TwoDA);

        // Contains answers from the key alone, so the missing file is only noticed when its bytes
        // are read.
        Assert.True(chitin.Contains(id));
        Assert.Throws<FileNotFoundException>(() => chitin.TryRead(id));
    }
}
