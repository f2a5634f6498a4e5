namespace Pelbenia.Core.Movies;

/// <summary>
/// Media time against the stream's own pace: a picture is shown once its stream
/// time has passed, so display never runs ahead of the clock.
///
/// The decoder reads ahead of display, and audio is decoded up to
/// <see cref="AudioLead"/> seconds ahead of the movie clock.
/// </summary>
public sealed class MoviePlayback(IVideoDecoder decoder) : IDisposable
{
    public IVideoDecoder Decoder { get; } = decoder;

    /// <summary>
    /// How far ahead of the media clock audio is decoded, in seconds.
    /// </summary>
    public const double AudioLead = 0.3;

    private readonly Queue<VideoFrame> _frames = new();
    private VideoFrame? _shown;
    private double _audioDecodedTo;
    private double _lastFrameEnd;
    private double _lastQueuedTime;
    private bool _endOfFile;

    /// <summary>
    /// Advances by <paramref name="dt"/> seconds of real time and returns the
    /// picture to draw, or null when the movie is finished. Audio decoded on the
    /// way goes to <paramref name="audio"/>.
    /// </summary>
    public VideoFrame? Update(double dt, Action<AudioChunk>? audio = null)
    {
        if (Ended)
            return null;
        Time += dt;

        // Decodes until a picture lies past the clock and audio reaches AudioLead ahead, e.g. Time
        // 2.0 needs audio to 2.3.
        while (!_endOfFile
               && (NeedsPicture() || (Decoder.HasAudio && _audioDecodedTo < Time + AudioLead)))
        {
            switch (Decoder.ReadNext())
            {
                case null:
                    _endOfFile = true;
                    break;
                case VideoFrame frame:
                    _frames.Enqueue(frame);
                    _lastQueuedTime = frame.Time;
                    // A zero or negative frame rate is treated as one frame per second so the last
                    // frame keeps a finite end.
                    _lastFrameEnd = Math.Max(_lastFrameEnd, frame.Time + 1 / Math.Max(Decoder.FrameRate, 1));
                    break;
                case AudioChunk chunk:
                    // The chunk's end in seconds: 4800 frames at 48000 Hz after 1.0 gives 1.1.
                    _audioDecodedTo = chunk.Time + chunk.FrameCount / (double)Math.Max(Decoder.AudioSampleRate, 1);
                    audio?.Invoke(chunk);
                    // The chunk is returned right after the callback, so the callback must copy
                    // samples it keeps.
                    Decoder.Recycle(chunk);
                    break;
            }
        }

        VideoFrame? due = null;
        // When several pictures are late, only the newest is shown and the skipped ones go back to
        // the decoder.
        while (_frames.Count > 0 && _frames.Peek().Time <= Time)
        {
            if (due is not null)
                Decoder.Recycle(due);
            due = _frames.Dequeue();
        }

        if (due is not null)
        {
            // The previously shown picture goes back to the decoder, so a caller must
            // copy a frame's rows before the next Update.
            if (_shown is not null)
                Decoder.Recycle(_shown);
            _shown = due;
        }

        // Ends only after the last picture has had its full frame time on screen, not just when
        // decoding stops.
        if (_endOfFile && _frames.Count == 0 && Time >= _lastFrameEnd)
            Ended = true;

        // Null also means no new picture this tick; the caller keeps drawing the previous one.
        return due;
    }

    public double Time { get; private set; }
    public bool Ended { get; private set; }

    /// <summary>True when the next decoded picture is a hold-last-frame stand-in
    /// (<see cref="VideoFrame.Still"/>).</summary>
    public bool NextPictureStill => _frames.Count > 0 && _frames.Peek().Still;

    /// <summary>True while no queued picture lies beyond the current time.</summary>
    private bool NeedsPicture() =>
        _frames.Count == 0 || _lastQueuedTime <= Time;

    public void Dispose() =>
        Decoder.Dispose();
}
