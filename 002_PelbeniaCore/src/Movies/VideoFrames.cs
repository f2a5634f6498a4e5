namespace Pelbenia.Core.Movies;

/// <summary>What a movie hands the game: a frame or a chunk of sound, and where it falls in time.</summary>
public abstract record MovieSample(double Time);

/// <summary>One frame, as RGBA.</summary>
/// <remarks>
/// <paramref name="Rgba"/> belongs to the source that made it, and goes back through
/// <see cref="BinkVideoSource.Recycle(VideoFrame)"/> once it's no longer needed.
/// </remarks>
public record VideoFrame(double Time, int Width, int Height, byte[] Rgba) : MovieSample(Time)
{
    /// <summary>Whether the decoder marked this frame as a keyframe.</summary>
    public bool Still { get; init; }
}
