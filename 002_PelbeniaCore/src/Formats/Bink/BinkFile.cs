using System.Buffers.Binary;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// A Bink .bik file: its header, audio track tables, and the index from each frame to its place
/// in the file. Reads one frame's bytes at a time; decoding the pixels is
/// <see cref="BinkVideoDecoder"/>'s call.
///
/// Revision "i" only; video flags other than the ones the decoder handles are rejected.
/// </summary>

public sealed class BinkFile : IDisposable
{
    /// <summary>
    /// The fixed header: the signature and revision, then ten little-endian 32-bit fields read at
    /// offsets 4 to 40.
    /// </summary>
    public const int HeaderSize = 0x2C;

    private readonly Stream _stream;
    private readonly bool _ownsStream;

    /// <summary>
    /// One entry per frame + 1: the offset to its data, with bit 0 set where the frame is a
    /// keyframe.
    /// </summary>
    private readonly uint[] _index;

    public char Revision { get; }
    public int Width { get; }
    public int Height { get; }
    public int FrameCount { get; }

    public double FrameRate => (double) FrameRateDividend / FrameRateDivider;
    public double Duration => FrameCount / FrameRate;

    /// <summary>The size of the largest frame: how big a single read ever needs to be.</summary>
    public int LargestFrameSize { get; }

    public int FrameRateDividend { get; }
    public int FrameRateDivider { get; }
    public uint VideoFlags { get; }

    public IReadOnlyList<BinkAudioTrack> AudioTracks { get; }

    /// <summary>
    /// Everything is read and checked up front, so later frame reads can rely on the index. Any
    /// inconsistency throws InvalidDataException.
    /// </summary>
    private BinkFile(Stream stream, bool ownsStream)
    {
        _stream = stream;
        _ownsStream = ownsStream;
        long length = stream.Length;

        Span<byte> header = stackalloc byte[HeaderSize];
        // Reads from the start whatever the stream's position was on entry.
        stream.Position = 0;
        ReadExactly(header, "header");

        if (header[0] != 'B' || header[1] != 'I' || header[2] != 'K')
            throw new InvalidDataException("Bink: no BIK signature");

        Revision = (char) header[3];
        if (Revision != 'i')
            throw new InvalidDataException($"Bink: revision '{Revision}' isn't supported (only 'i')");

        uint declaredSize = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        int frameCount = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        LargestFrameSize = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        Width = BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
        Height = BinaryPrimitives.ReadInt32LittleEndian(header[24..]);
        FrameRateDividend = BinaryPrimitives.ReadInt32LittleEndian(header[28..]);
        FrameRateDivider = BinaryPrimitives.ReadInt32LittleEndian(header[32..]);
        VideoFlags = BinaryPrimitives.ReadUInt32LittleEndian(header[36..]);
        int trackCount = BinaryPrimitives.ReadInt32LittleEndian(header[40..]);

        // Widened to ulong so a declared size near uint.MaxValue can't wrap. The size excludes the
        // first eight bytes, so a 1000-byte file declares 992.
        if ((long) (declaredSize + 8UL) != length)
            throw new InvalidDataException($"Bink: the header's size {declaredSize} + 8 isn't the file's {length}");
        // Counted in long so a huge count can't overflow. The index alone needs (count + 1) * 4
        // bytes, so an impossible count is rejected before the array is allocated.
        if (frameCount <= 0 || (frameCount + 1) * 4L > length)
            throw new InvalidDataException($"Bink: frame count {frameCount}");
        if (LargestFrameSize > length)
            throw new InvalidDataException($"Bink: largest frame size {LargestFrameSize} is past the file's {length}");
        if (Width is <= 0 or > 32767 || Height is <= 0 or > 32767)
            throw new InvalidDataException($"Bink: size {Width}x{Height}");
        if (FrameRateDividend <= 0 || FrameRateDivider <= 0)
            throw new InvalidDataException($"Bink: frame rate {FrameRateDividend}/{FrameRateDivider}");
        // Any of these bits means a layout the decoder doesn't handle.
        if ((VideoFlags & 0xF0120000u) != 0)
            throw new InvalidDataException($"Bink: video flags 0x{VideoFlags:x8} (alpha, grayscale or scaling) aren't supported");
        // Bounds the table allocation below to at most 256 * 12 bytes.
        if (trackCount is < 0 or > 256)
            throw new InvalidDataException($"Bink: {trackCount} audio tracks");

        FrameCount = frameCount;

        // Three tables of four bytes per track, ahead of the frame index.
        byte[] tables = new byte[trackCount * 12];
        ReadExactly(tables, "audio track tables");
        var tracks = new BinkAudioTrack[trackCount];
        for (int i = 0; i < trackCount; i++)
        {
            // Table one holds a 16-bit word in the upper half of each entry, kept as Channels (the
            // decoder counts channels by the stereo flag). Table two holds the sample rate then the
            // flags, and table three the id. With 2 tracks, track 1's rate is at byte 12 and its id
            // at byte 20.
            int channels = BinaryPrimitives.ReadUInt16LittleEndian(tables.AsSpan(i * 4 + 2));
            int sampleRate = BinaryPrimitives.ReadUInt16LittleEndian(tables.AsSpan(trackCount * 4 + i * 4));
            int flags = BinaryPrimitives.ReadUInt16LittleEndian(tables.AsSpan(trackCount * 4 + i * 4 + 2));
            int id = BinaryPrimitives.ReadInt32LittleEndian(tables.AsSpan(trackCount * 8 + i * 4));
            tracks[i] = new BinkAudioTrack(id, channels, sampleRate, flags);
        }
        AudioTracks = tracks;

        byte[] indexBytes = new byte[(frameCount + 1) * 4];
        ReadExactly(indexBytes, "frame index");
        _index = new uint[frameCount + 1];
        // The stream now sits just past the index, so no frame may start before it ends.
        long previous = stream.Position;
        // The extra last entry marks where the last frame ends, so FrameSize works for every
        // frame.
        for (int i = 0; i <= frameCount; i++)
        {
            _index[i] = BinaryPrimitives.ReadUInt32LittleEndian(indexBytes.AsSpan(i * 4));
            // Bit 0 is the keyframe flag, so it is masked off before comparing.
            long offset = _index[i] & ~1u;
            // Monotonic and inside the file; the decoder seeks by these.
            if (offset < previous || offset > length)
                throw new InvalidDataException($"Bink: frame {i}'s offset {offset} is out of order or past the file's end");
            previous = offset;
        }
    }

    public static BinkFile Open(string path) => new(File.OpenRead(path), ownsStream: true);

    public static BinkFile Open(Stream stream, bool ownsStream = false)
    {
        try
        {
            return new BinkFile(stream, ownsStream);
        }
        catch
        {
            // The constructor threw, so the caller never gets an object to dispose. A stream
            // handed over with ownership is closed here instead.
            if (ownsStream)
                stream.Dispose();
            throw;
        }
    }

    /// <summary>Whether a frame is a keyframe: it and nothing before it are needed to decode it.</summary>
    public bool IsKeyframe(int frame) => (_index[frame] & 1) != 0;

    public long FrameOffset(int frame) => _index[frame] & ~1u;
    /// <summary>
    /// Valid for frames 0 to FrameCount - 1. The index's ordering check keeps the result
    /// non-negative.
    /// </summary>
    public int FrameSize(int frame) => (int) (FrameOffset(frame + 1) - FrameOffset(frame));

    /// <summary>
    /// Read one frame's data, growing <paramref name="buffer"/> when it doesn't fit.
    /// </summary>
    /// <returns>The frame's length; the data is at the start of <paramref name="buffer"/>.</returns>
    public int ReadFrame(int frame, ref byte[] buffer)
    {
        // The unsigned compare rejects negative frames as well.
        if ((uint) frame >= (uint) FrameCount)
            throw new ArgumentOutOfRangeException(nameof(frame));

        int size = FrameSize(frame);
        if (buffer.Length < size)
            buffer = new byte[Math.Max(size, LargestFrameSize)];

        // Seeks on every call, so frames can be read in any order.
        _stream.Position = FrameOffset(frame);
        ReadExactly(buffer.AsSpan(0, size), $"frame {frame}");
        return size;
    }

    /// <summary>
    /// Split a frame's bytes into its audio packets (one per track) and its video packet.
    /// </summary>
    /// <param name="audio">Each packet's range into <paramref name="frame"/>, for as many tracks as it holds.</param>
    public static ReadOnlySpan<byte> VideoPacket(ReadOnlySpan<byte> frame, int tracks,
        Span<Range> audio = default)
    {
        // Each track holds a 32-bit little-endian length followed by that many bytes. The video
        // packet is whatever follows the last one.
        int at = 0;
        for (int i = 0; i < tracks; i++)
        {
            if (at + 4 > frame.Length)
                throw new InvalidDataException("Bink: an audio packet's length runs past the frame");
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(frame[at..]);
            at += 4;
            // Compared against what's left rather than as at + length, which could overflow.
            if (length > frame.Length - at)
                throw new InvalidDataException($"Bink: an audio packet of {length} bytes runs past the frame");
            // A shorter span records fewer ranges, but every track is still stepped over.
            if (i < audio.Length)
                audio[i] = new Range(at, at + (int) length);
            at += (int) length;
        }
        return frame[at..];
    }

    private void ReadExactly(Span<byte> buffer, string what)
    {
        try
        {
            // A short read becomes the format's own exception, naming what was being read.
            _stream.ReadExactly(buffer);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("Bink: the file ends inside the " + what);
        }
    }

    public void Dispose()
    {
        if (_ownsStream)
            _stream.Dispose();
    }
}
