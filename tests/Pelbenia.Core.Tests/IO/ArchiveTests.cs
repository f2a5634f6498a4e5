/*
 * Checks two archive readers. BifFile serves resources from a BIF by the index a key gives.
 * SafeArchive.ExtractZip unpacks a zip into a folder under size, path and free-space limits. BIF
 * bytes are laid out by hand, and zips are built in memory by the Zip helper. Each test gets a
 * temporary folder, which Dispose deletes with its contents.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Pelbenia.Core.Formats.Bif;
using Pelbenia.Core.IO;
using Xunit;

namespace Pelbenia.Core.Tests.IO;

public sealed class ArchiveTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbenia-archive-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void BifReadsAResourceByTheIndexTheKeyGives()
    {
        // Two entries, listed out of order; ids carry a BIF number in their high bits.
        var data = new byte[20 + 2 * 16 + 8];
        Encoding.ASCII.GetBytes("BIFFV1  ").CopyTo(data, 0);
        // Offset 8 holds the entry count 2, and offset 16 holds 20, where the entry table starts.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), 20);
        // Each entry is four words: id, data offset, size and a fourth word. The low bits of the
        // id are the index, so the first listed entry is index 1 at offset 52 with 3 bytes, and
        // the second is index 0 at offset 55 with 5.
        uint[] entries = [(3u << 20) | 1, 52, 3, 2022, (3u << 20) | 0, 55, 5, 2017];
        for (int i = 0; i < entries.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(20 + i * 4), entries[i]);
        "abcdefgh"u8.CopyTo(data.AsSpan(52));
        string path = Path.Combine(_folder, "data.bif");
        File.WriteAllBytes(path, data);

        using var bif = BifFile.Open(path);

        // Read goes by index, not by listing order. Index 2 matches no entry and gives null.
        Assert.Equal("abc"u8.ToArray(), bif.Read(1));
        Assert.Equal("defgh"u8.ToArray(), bif.Read(0));
        Assert.Null(bif.Read(2));
    }

    [Fact]
    public void BifRefusesAnotherFile()
    {
        string path = Path.Combine(_folder, "other.bif");
        // A KEY signature padded out to 20 bytes is not a BIF.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("KEY V1  ").Concat(new byte[12]).ToArray());

        Assert.Throws<InvalidDataException>(() => BifFile.Open(path));
    }

    /// <summary>
    /// Each entry holds that many zero bytes. leaveOpen keeps the stream usable after the archive
    /// is finished, and Position is rewound so extraction reads from the start.
    /// </summary>
    private static MemoryStream Zip(params (string Name, int Size)[] entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, size) in entries)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(new byte[size]);
            }
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The second positional value is the per-entry byte cap, as the entryBytes parameter shows.
    /// KeepFree 100 is space to leave spare, and FreeSpace reports the given free bytes for any
    /// path.
    /// </summary>
    private static ExtractLimits Limits(long entryBytes = 1000, long free = long.MaxValue / 2) =>
        new(10, entryBytes, 5000, KeepFree: 100, FreeSpace: _ => free);

    [Fact]
    public void UnpacksAZipIntoTheFolder()
    {
        var files = SafeArchive.ExtractZip(Zip(("a.txt", 3), ("sub/b.bin", 10)), _folder, Limits());

        // ExtractZip returns each file with its name as given in the zip, forward slash included,
        // and its size.
        Assert.Equal([("a.txt", 3L), ("sub/b.bin", 10L)], files.Select(f => (f.Name, f.Size)));
        Assert.Equal(10, new FileInfo(Path.Combine(_folder, "sub", "b.bin")).Length);
    }

    [Fact]
    public void RefusesWhatBreaksTheLimits()
    {
        string inner = Directory.CreateDirectory(Path.Combine(_folder, "in")).FullName;
        // ../out.txt would land outside the inner folder and is refused. 1001 bytes is over the
        // 1000 cap.
        Assert.Throws<InvalidDataException>(() => SafeArchive.ExtractZip(Zip(("../out.txt", 1)), inner, Limits()));
        Assert.Throws<InvalidDataException>(() => SafeArchive.ExtractZip(Zip(("big.bin", 1001)), _folder, Limits()));
        // 500 bytes plus KeepFree 100 needs 600, which is more than the 550 free, and Needed
        // reports 600.
        var full = Assert.Throws<NotEnoughSpaceException>(() => SafeArchive.ExtractZip(Zip(("a.bin", 500)), _folder, Limits(free: 550)));
        Assert.Equal(600, full.Needed);
        // Refusals write nothing: neither a.bin nor the escaping out.txt exists afterwards.
        Assert.False(File.Exists(Path.Combine(_folder, "a.bin")));
        Assert.False(File.Exists(Path.Combine(_folder, "out.txt")));
    }
}
