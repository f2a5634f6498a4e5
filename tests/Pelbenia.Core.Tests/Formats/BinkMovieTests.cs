/*
 * Writes a tiny two-frame Bink movie, built from hand-packed bit planes, to a temporary file. It
 * checks that the background decoder yields both frames with their times and still flag, and that
 * a single frame can be pulled out as RGBA. It also checks that a wrong revision, a length
 * mismatch and an overlong plane are refused. Each test instance owns one uniquely named file,
 * which Dispose deletes.
 */
using System.Buffers.Binary;
using Pelbenia.Core.Formats.Bink;
using Pelbenia.Core.Movies;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public sealed class BinkMovieTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "pelbenia-movie-" + Guid.NewGuid().ToString("N") + ".bik");

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// One 8x8 plane: the 23 trees in their plain form, one block of <paramref name="colour"/> (a fill
    /// block) or a skip block where it is null, and every other bundle empty.
    /// </summary>
    private static byte[] Plane(int? colour)
    {
        var bytes = new byte[28];
        int at = 92;
        // Writes the low width bits of value, least significant first, and advances the shared bit
        // cursor at; the OR relies on the bytes starting at zero.
        void Put(int value, int width) { for (int i = 0; i < width; i++, at++) bytes[at >> 3] |= (byte)((value >> i & 1) << (at & 7)); }
        Put(1, 10); Put(1, 1); Put(colour is null ? 0 : 6, 4); Put(0, 9);
        if (colour is { } c) { Put(1, 10); Put(1, 1); Put(c >> 4, 4); Put(c & 15, 4); }
        // Leaves 70 or 60 further bits for the empty bundles, then trims the plane to whole 32-bit
        // words, so its length always divides by four.
        return bytes[..((at + (colour is null ? 70 : 60) + 31) / 32 * 4)];
    }

    /// <summary>
    /// The first word is the luma plane's length plus 4, which marks where chroma begins; only its
    /// low byte is set because a plane is at most 28 bytes. Chroma planes get the neutral value
    /// 128, and a null luma makes all three planes skip blocks.
    /// </summary>
    private static byte[] Packet(int? luma) =>
        [(byte)(4 + Plane(luma).Length), 0, 0, 0, .. Plane(luma), .. Plane(luma is null ? null : 128), .. Plane(luma is null ? null : 128)];

    /// <summary>An 8x8 movie at 30 frames a second: a grey frame, then the same frame again.</summary>
    private static byte[] Movie(char revision = 'i')
    {
        byte[][] frames = [Packet(200), Packet(null)];
        var file = new byte[44 + 12 + frames.Sum(f => f.Length)];
        file[0] = (byte)'B'; file[1] = (byte)'I'; file[2] = (byte)'K'; file[3] = (byte)revision;
        // Header words after the signature: size minus 8, two frames, width and height 8, and a
        // rate of 30/1. The frame index follows at byte 44. The low bit of its first entry is a
        // flag, so frame 0 still starts at 56, and the last entry equals the file length.
        uint[] header = [(uint)file.Length - 8, 2, 88, 0, 8, 8, 30, 1, 0, 0, 56 | 1, 56 + (uint)frames[0].Length, (uint)file.Length];
        for (int i = 0; i < header.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(4 + 4 * i), header[i]);
        frames[0].CopyTo(file, 56);
        frames[1].CopyTo(file, 56 + frames[0].Length);
        return file;
    }

    /// <summary>
    /// Luma 200 with neutral chroma converts to 214 in every channel, opaque, for all 64 texels.
    /// </summary>
    private static readonly byte[] Grey = [.. Enumerable.Repeat<byte[]>([214, 214, 214, 255], 64).SelectMany(p => p)];

    [Fact]
    public void AMoviePlaysFrameByFrameFromItsDecoderThread_ARepeatedFrameMarkedStill()
    {
        File.WriteAllBytes(_path, Movie());
        using var source = BinkVideoSource.Open(_path, background: true);

        var first = Assert.IsType<VideoFrame>(source.ReadNext());
        var second = Assert.IsType<VideoFrame>(source.ReadNext());

        Assert.Equal((8, 8, 30.0, 2 / 30.0), (source.Width, source.Height, source.FrameRate, source.Duration));
        Assert.Equal((0.0, false), (first.Time, first.Still));
        Assert.Equal(Grey, first.Rgba);
        Assert.Equal((1 / 30.0, true), (second.Time, second.Still));
        Assert.Null(source.ReadNext());
        // Frame 1 is a skip frame, yet reading it alone still yields the grey picture.
        var (width, height, still) = BinkMovie.ReadStill(_path, 1);
        Assert.Equal((8, 8), (width, height));
        Assert.Equal(Grey, still);
    }

    [Fact]
    public void AFileIsCheckedWholeBeforeAnyFrameIsRead()
    {
        Assert.Throws<InvalidDataException>(() => BinkFile.Open(new MemoryStream(Movie('b'))));
        // A revision the reader does not accept, and a file one byte longer than its header
        // states, both fail at Open.
        Assert.Throws<InvalidDataException>(() => BinkFile.Open(new MemoryStream([.. Movie(), 0])));
        // A luma plane longer than its packet.
        var overlong = Movie();
        // Sets the first frame's plane-length byte to 200, beyond its packet. Opening still
        // succeeds, and only decoding fails.
        overlong[56] = 200;
        using var movie = BinkMovie.Open(new MemoryStream(overlong));
        Assert.Throws<InvalidDataException>(() => movie.DecodeNext());
    }
}
