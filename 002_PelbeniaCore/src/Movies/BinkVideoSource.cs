using System.Diagnostics;
using Pelbenia.Core.Formats.Bink;

namespace Pelbenia.Core.Movies;

/// <summary>
/// A .bik played straight from its file, with its frames and its sound turned to RGBA and PCM as we go.
/// </summary>
/// <remarks>
/// One frame of the file carries video frame *i* and the sound that goes with it; where *i* falls in seconds is
/// worked out here from the file's own frame rate.
///
/// <see cref="VideoFrame.Still"/> is taken straight off the decoder's keyframe flag.
///
/// The picture in a VideoFrame belongs to this source, and comes back through <see cref="Recycle(VideoFrame)"/> once
/// the caller is done with it. A sound chunk circulates the same way. Give back one that isn't ours and it's harmless:
/// it is ignored, and the garbage collector keeps it.
///
/// What the picture and the sound cost to make, in wall clock per frame:
///   <see cref="Times"/> keeps the three steps apart, since they meet in different threads and don't add up.
/// </remarks>
public sealed class BinkVideoSource : IVideoDecoder, IDisposable
{
    /// <summary>How far past the reader's position the movie thread may work, in frames.</summary>
    /// <remarks>
    /// Three give a frame of headroom: a reader that has to wait once still finds frames ready.
    /// </remarks>
    public const int FramesAhead = 3;

    private readonly BinkFile _file;
    private readonly BinkVideoDecoder _video;
    private readonly BinkAudioDecoder _audio; // the first track
    private readonly BinkRgbaConverter _converter;
    private readonly bool _mono;

    private byte[] _packet;            // reused for every frame, grown when one turns out too big for it
    private readonly Range[] _audioRanges;
    private short[] _pcm = Array.Empty<short>();
    private int _nextFrame;
    private long _audioSamples;        // per channel, the running clock the sound chunks are cut from

    /// <summary>The pipeline's two threads: null while the source only makes a frame when asked.</summary>
    private readonly Thread _decoder;
    private readonly Thread _convertThread;

    private readonly object _gate = new object();
    private readonly Queue<MovieSample> _ready = new Queue<MovieSample>();   // decoded, for the reader
    private readonly Stack<byte[]> _pictures = new Stack<byte[]>();
    private readonly Stack<float[]> _sounds = new Stack<float[]>();
    private int _picturesQueued;       // frames in _ready still holding a picture
    private int _convertedThrough = -1; // the last frame converted
    private bool _finished;
    private bool _stopping;

    // the hand-over between the two threads: a queue of one, since the gate below already stops the decoder
    // getting far ahead of the reader
    private Decoded _handoff;             // decoded, waiting for the thread that turns it to pixels
    private bool _handoffFull;
    private bool _converting;
    private bool _decodeDone;
    private string _decodeError;

    public MovieDecodeTimes Times { get; } = new MovieDecodeTimes();

    public int Width => _file.Width;
    public int Height => _file.Height;
    public double FrameRate => _file.FrameRate;
    public double Duration => _file.Duration;
    public bool HasAudio => _audio != null;
    public int AudioSampleRate => _audio?.SampleRate ?? 0;

    /// <summary>How many frames the reader has found not ready, and the longest any one left it waiting.</summary>
    public int ReaderWaits { get; private set; }
    public double LongestWaitMs => _longestWait * 1000.0 / Stopwatch.Frequency;
    public int LongestWaitAtFrame { get; private set; }
    private long _longestWait;

    /// <summary>Why the movie stopped early, when it did (<see cref="IVideoDecoder.ReadNext"/> returned null).</summary>
    public string Error { get; private set; }

    private BinkVideoSource(BinkFile file, bool background)
    {
        _file = file;
        _video = new BinkVideoDecoder(file.Width, file.Height);
        _converter = new BinkRgbaConverter(file.Width);
        // An empty file reports a largest frame of zero; the floor keeps the packet buffer from
        // being empty.
        _packet = new byte[Math.Max(file.LargestFrameSize, 16)]; // 16: a zero-length index entry still reads nothing
        _audioRanges = new Range[file.AudioTracks.Count];
        if (file.AudioTracks.Count > 0)
        {
            _audio = new BinkAudioDecoder(file.AudioTracks[0]);
            _mono = _audio.Channels == 1;
        }
        if (background)
        {
            _decoder = new Thread(DecodeLoop) { IsBackground = true, Name = "Bink movie decoder" };
            _convertThread = new Thread(ConvertLoop) { IsBackground = true, Name = "Bink movie RGBA" };
            _decoder.Start();
            _convertThread.Start();
        }
    }

    /// <param name="background">
    /// Decoding and conversion each get a thread of their own; without, each frame is made when it is asked for.
    /// </param>
    public static BinkVideoSource Open(string path, bool background = true)
    {
        var file = BinkFile.Open(path);
        try { return new BinkVideoSource(file, background); }
        catch { file.Dispose(); throw; }
    }

    /// <inheritdoc/>
    public bool ReadyToStart
    {
        get
        {
            if (_decoder == null) return true; // frames are made on demand: nothing to wait for
            // Ready once FramesAhead pictures are queued, or when the movie ends sooner than that,
            // so a short movie still starts.
            lock (_gate) return _finished || _picturesQueued >= FramesAhead;
        }
    }

    /// <inheritdoc/>
    public MovieSample ReadNext()
    {
        if (_decoder == null)
        {
            // The foreground source makes its frames when asked.
            if (_ready.Count == 0 && !_finished) DecodeInPlace();
            // The foreground path takes no lock; it assumes one thread calls ReadNext and Recycle.
            return _ready.Count > 0 ? _ready.Dequeue() : null;
        }
        lock (_gate)
        {
            // The reader waits for the next sample when none is ready, and the wait is counted.
            if (_ready.Count == 0 && !_finished)
            {
                var sw = Stopwatch.GetTimestamp();
                while (_ready.Count == 0 && !_finished) Monitor.Wait(_gate);
                var waited = Stopwatch.GetTimestamp() - sw;
                ReaderWaits++;
                if (waited > _longestWait)
                {
                    _longestWait = waited;
                    // Records the last frame converted at the time the wait ended, not the frame
                    // the reader was after.
                    LongestWaitAtFrame = _convertedThrough;
                }
            }
            if (_ready.Count == 0) return null;
            var item = _ready.Dequeue();
            if (item is VideoFrame)
            {
                _picturesQueued--;
                // Taking a picture out frees a slot under FramesAhead, and the decoder waits on
                // that count.
                Monitor.PulseAll(_gate);
            }
            return item;
        }
    }

    /// <inheritdoc/>
    public void Recycle(VideoFrame frame)
    {
        // A buffer of a different size can't be reused for this movie's frames, so it is left to
        // the garbage collector.
        if (frame.Rgba.Length != Width * Height * 4) return; // not one of ours
        lock (_gate)
        {
            // The pool is capped, so frames the game holds on to and later returns in a burst
            // don't pile up.
            if (_pictures.Count < 7) _pictures.Push(frame.Rgba);
        }
    }

    /// <inheritdoc/>
    public void Recycle(AudioChunk chunk)
    {
        // Only a full stereo frame is pooled, because TakeSound only reuses buffers of exactly
        // that size.
        if (_audio == null || chunk.Samples.Length != _audio.FrameSamples * 2) return; // ours are stereo frame-sized
        lock (_gate)
        {
            if (_sounds.Count < 8) _sounds.Push(chunk.Samples);
        }
    }

    // -- Decoding ---------------------------------------------------------------------------------

    /// <summary>
    /// The foreground path: one frame decoded and converted on the caller's thread.
    /// </summary>
    private void DecodeInPlace()
    {
        if (_nextFrame >= _file.FrameCount) { _finished = true; return; }
        var number = _nextFrame;
        if (!TryDecode(out var decoded)) { _finished = true; Error = _decodeError; return; }
        var rgba = TakePicture();
        var convertStart = Stopwatch.GetTimestamp();
        _converter.Convert(decoded.Y, decoded.U, decoded.V, rgba, 0, Height);
        Times.Add(decoded.SoundTicks, decoded.DecodeTicks,
                  Stopwatch.GetTimestamp() - convertStart);
        if (decoded.Sound != null) _ready.Enqueue(decoded.Sound);
        _ready.Enqueue(new VideoFrame(FrameTime(number), Width, Height, rgba) { Still = decoded.Still });
    }

    /// <summary>The first stage: the packets read and decoded, as far ahead as FramesAhead allows.</summary>
    private void DecodeLoop()
    {
        while (true)
        {
            lock (_gate)
            {
                // Wait while enough pictures are queued or in flight, or while the converter is two frames behind.
                while (!_stopping && (_picturesQueued + (_handoffFull ? 1 : 0) + (_converting ? 1 : 0) >= FramesAhead
                                      || _convertedThrough < _nextFrame - 2)) Monitor.Wait(_gate);
                if (_stopping) break;
            }

            var decoded = default(Decoded);
            // The file is read and decoded outside the lock so the reader and converter aren't
            // held up while it works.
            var more = _nextFrame < _file.FrameCount && TryDecode(out decoded);

            lock (_gate)
            {
                // Reaching the end and hitting a decode error both set _decodeDone; the converter
                // tells them apart through _decodeError.
                if (!more) { _decodeDone = true; Monitor.PulseAll(_gate); break; }
                while (!_stopping && _handoffFull) Monitor.Wait(_gate); // the converter always empties it, so this won't pin
                if (_stopping) break;
                _handoff = decoded;
                _handoffFull = true;
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>The second stage: decoded planes turned to RGBA, one frame at a time.</summary>
    private void ConvertLoop()
    {
        while (true)
        {
            Decoded decoded;
            byte[] rgba;
            lock (_gate)
            {
                while (!_stopping && !_handoffFull && !_decodeDone) Monitor.Wait(_gate);
                // Stopping is checked before the hand-over, so a frame left in it when Dispose is
                // called is dropped.
                if (_stopping) break;
                if (!_handoffFull)
                {
                    // the decoder found the end, or something it couldn't read: whatever it made, the movie ended there
                    if (Error == null) Error = _decodeError;
                    _finished = true;
                    Monitor.PulseAll(_gate);
                    break;
                }
                decoded = _handoff;
                _handoff = default;
                _handoffFull = false;
                _converting = true;
                Monitor.PulseAll(_gate); // the decoder can start on the next frame straight away
            }

            // Conversion runs outside the lock, so the reader and decoder keep moving meanwhile.
            rgba = TakePicture();
            var convertStart = Stopwatch.GetTimestamp();
            _converter.Convert(decoded.Y, decoded.U, decoded.V, rgba, 0, Height);
            Times.Add(decoded.SoundTicks, decoded.DecodeTicks,
                      Stopwatch.GetTimestamp() - convertStart);

            var frame = new VideoFrame(FrameTime(decoded.Frame), Width, Height, rgba) { Still = decoded.Still };
            lock (_gate)
            {
                // Sound before the picture, as it sits in the movie: the reader takes from the front either way.
                if (decoded.Sound != null) _ready.Enqueue(decoded.Sound);
                _ready.Enqueue(frame);
                _picturesQueued++;
                _converting = false;
                _convertedThrough = decoded.Frame;
                Monitor.PulseAll(_gate);
            }
        }
    }

    // -- The two steps every frame's taken through ------------------------------------------------

    /// <summary>When a frame shows: the file's own frame rate, which isn't always a whole number.</summary>
    private double FrameTime(int frame) => frame * (double)_file.FrameRateDivider / _file.FrameRateDividend;

    /// <summary>
    /// One frame read and decoded into its planes, or the reason it didn't.
    /// </summary>
    /// <remarks>
    /// A damaged packet or an unreadable file is the end of the movie, not a crash in the game.
    /// </remarks>
    private bool TryDecode(out Decoded decoded)
    {
        decoded = default;
        try
        {
            var soundStart = Stopwatch.GetTimestamp();
            var length = _file.ReadFrame(_nextFrame, ref _packet);
            var frame = _packet.AsSpan(0, length);

            // The frame holds the audio tracks' packets before the video's; their ranges come back alongside the video packet.
            var soundRanges = BinkFile.VideoPacket(frame, _audioRanges.Length, _audioRanges);
            if (_audio != null)
            {
                var range = _audioRanges[0];
                var (start, end) = (range.Start.GetOffset(length), range.End.GetOffset(length));
                decoded.Sound = DecodeSound(frame[start..end]);
            }

            var decodeStart = Stopwatch.GetTimestamp();
            _video.Decode(soundRanges);

            decoded.Frame = _nextFrame;
            decoded.Still = _video.LastFrameStill;
            decoded.Y = _video.GetPlane(0);
            decoded.U = _video.GetPlane(1);
            decoded.V = _video.GetPlane(2);
            decoded.SoundTicks = decodeStart - soundStart;
            decoded.DecodeTicks = Stopwatch.GetTimestamp() - decodeStart;
            // The frame number only advances on success, so the error message names the frame that
            // failed.
            _nextFrame++;
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException or IOException)
        {
            _decodeError = $"frame {_nextFrame}: {e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    // -- Sound ------------------------------------------------------------------------------------

    /// <summary>
    /// A packet turned to one chunk of stereo samples, or null when the packet has nothing to play.
    /// </summary>
    /// <returns>null for nothing to play.</returns>
    /// <remarks>
    /// Decoded on the movie thread and not the game's. The decoder's own state lives inside
    /// <see cref="BinkAudioDecoder"/>, so packets must reach it in the file's order.
    /// </remarks>
    private AudioChunk DecodeSound(ReadOnlySpan<byte> packet)
    {
        var samples = BinkAudioDecoder.PacketValues(packet); // the decoder's own count
        // An empty packet yields no chunk and leaves the audio clock unmoved.
        if (samples == 0) return null;
        if (_pcm.Length < samples) _pcm = new short[samples];
        // _pcm is reused across packets and is only ever grown, never shrunk.
        var decoded = _audio.Decode(packet, _pcm, default);

        // Stereo needs two values for each mono sample; for stereo input, the decoded count is
        // already the interleaved total.
        var left = _mono ? decoded * 2 : decoded; // samples in the stereo chunk

        var pcm = TakeSound(left);

        // 16-bit samples scaled to floats; mono is copied to both channels.
        if (_mono) for (var i = 0; i < decoded; i++) pcm[2 * i] = pcm[2 * i + 1] = _pcm[i] / 32768f;
        else for (var i = 0; i < decoded; i++) pcm[i] = _pcm[i] / 32768f;

        var chunk = new AudioChunk((double)_audioSamples / _audio.SampleRate, pcm);
        // A chunk of 2048 interleaved values advances the clock by 1024 samples, so at 22050 Hz
        // the next chunk starts about 46 ms later.
        _audioSamples += left / 2; // per channel, so the next packet's time is where this one stopped
        return chunk;
    }

    /// <summary>A picture to decode into: one the game has finished with, or a fresh one while they're all still out.</summary>
    private byte[] TakePicture()
    {
        // The lock is held only for the pop; allocating a fresh picture happens outside it.
        lock (_gate) if (_pictures.Count > 0) return _pictures.Pop();
        return new byte[Width * Height * 4];
    }

    /// <summary>A chunk of this length's samples: a given-back frame of that size, when there is one.</summary>
    private float[] TakeSound(int length)
    {
        // Short and odd-sized chunks always get a fresh buffer, because only frame-sized ones are
        // pooled.
        if (length == _audio.FrameSamples * 2) // ours are always one frame's worth
            lock (_gate) if (_sounds.Count > 0) return _sounds.Pop();
        return new float[length];
    }

    /// <summary>What one frame's decode came back with, from the decoder's own arrays.</summary>
    private struct Decoded
    {
        public int Frame;
        public bool Still;
        public AudioChunk Sound;
        public BinkPlane Y, U, V;
        public long SoundTicks, DecodeTicks;
    }

    public void Dispose()
    {
        if (_decoder != null)
        {
            lock (_gate)
            {
                _stopping = true;
                Monitor.PulseAll(_gate);
            }
            // Both threads are joined before the file is closed, since the decoder may still be
            // reading from it.
            _decoder.Join();
            _convertThread.Join();
        }
        _file.Dispose();
    }
}
