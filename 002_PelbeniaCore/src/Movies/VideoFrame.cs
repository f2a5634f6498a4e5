namespace Pelbenia.Core.Movies;

/// <summary>A decoded picture: tightly packed R8G8B8A8 scanlines.</summary>
public sealed record VideoFrame(double Time, int Width, int Height, byte[] Rgba) : MovieSample(Time)
{
    /// <summary>Set when this picture holds the previous frame still.</summary>
    public bool Still { get; init; }
}
