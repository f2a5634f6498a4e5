namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// A <see cref="BinkFile"/> with its decoder: frames out as frames are asked for, the stream of
/// YUV the same size as <see cref="BinkFile.Width"/>x<see cref="BinkFile.Height"/>.
/// </summary>
public sealed class BinkMovie : IDisposable
{
    public BinkFile File { get; }
    public BinkVideoDecoder Video { get; }

    /// <summary>The index of the next frame <see cref="DecodeNext"/> decodes.</summary>
    public int NextFrame { get; private set; }

    private byte[] _buffer;

    private BinkMovie(BinkFile file)
    {
        File = file;
        Video = new BinkVideoDecoder(file.Width, file.Height);
        // At least 16 bytes even when the largest frame is smaller. ReadFrame grows the buffer
        // when a frame needs more.
        _buffer = new byte[Math.Max(file.LargestFrameSize, 16)];
    }

    public static BinkMovie Open(string path) => new(BinkFile.Open(path));
    public static BinkMovie Open(Stream stream, bool ownsStream = false) => new(BinkFile.Open(stream, ownsStream));

    /// <summary>Read and decode the next frame's video; its audio is dropped. <c>false</c> at the end.</summary>
    public bool DecodeNext()
    {
        if (NextFrame >= File.FrameCount)
            return false;

        int size = File.ReadFrame(NextFrame, ref _buffer);
        // Audio packets are only stepped over by their lengths.
        Video.Decode(BinkFile.VideoPacket(_buffer.AsSpan(0, size), File.AudioTracks.Count));
        NextFrame++;
        return true;
    }

    /// <summary>
    /// Decode the frame <paramref name="at"/> of the way through a movie (0 is the first frame,
    /// 1 the last) and return its RGBA, the size of the movie.
    /// </summary>
    public static (int Width, int Height, byte[] Rgba) ReadStill(string path, double at)
    {
        using BinkMovie movie = Open(path);
        // Rounds at * count up, less an epsilon so float error doesn't push an exact value one
        // frame on. For example, 0.5 of 10 frames gives frame 5. The clamp maps 1.0, and anything
        // outside 0..1, onto a real frame.
        int frame = Math.Clamp((int) Math.Ceiling(movie.File.FrameCount * at - 1e-9), 0, movie.File.FrameCount - 1);
        // Decodes every frame from the start, since a frame may depend on the ones before it.
        while (movie.NextFrame <= frame)
            movie.DecodeNext();

        var rgba = new byte[movie.File.Width * movie.File.Height * 4];
        movie.Video.ToRgba(rgba);
        return (movie.File.Width, movie.File.Height, rgba);
    }

    public void Dispose() => File.Dispose();
}
