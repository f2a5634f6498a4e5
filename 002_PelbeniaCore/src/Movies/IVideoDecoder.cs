namespace Pelbenia.Core.Movies;

/// <summary>
/// A movie, replayed in real time, with sound: what the game plays its .bik with.
/// </summary>
/// <remarks>
/// The movie may decode on threads of its own; the reader takes what's ready.
/// </remarks>
public interface IVideoDecoder
{
    int Width { get; }
    int Height { get; }
    double FrameRate { get; }
    double Duration { get; }

    /// <summary>
    /// The next decoded sample, a frame or a chunk of sound, or null once the movie's over.
    /// </summary>
    MovieSample ReadNext();

    /// <summary>Whether enough frames are decoded ahead that the movie can start now.</summary>
    bool ReadyToStart => true;
}
