namespace Pelbenia.Core.Movies;

/// <summary>One slot of decoded movie data.</summary>
public abstract record MovieSample(double Time);

/// <summary>
/// Decodes one video into uniform RGBA pictures and its audio.
/// </summary>
public interface IVideoDecoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    double FrameRate { get; }

    /// <summary>Seconds.</summary>
    double Duration { get; }

    bool HasAudio { get; }
    int AudioSampleRate { get; }

    /// <summary>Null at end of stream.</summary>
    MovieSample ReadNext();

    /// <summary>
    /// Takes back a picture the player no longer holds, so its buffer can be reused.
    /// </summary>
    void Recycle(VideoFrame frame);

    /// <summary>
    /// Audio chunks need no return by default, since the player recycles each one straight after
    /// handing it out.
    /// </summary>
    void Recycle(AudioChunk chunk)
    {
    }

    /// <summary>False while a player should not start playback yet.</summary>
    bool ReadyToStart => true;
}
