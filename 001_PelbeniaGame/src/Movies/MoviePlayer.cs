using System;
using System.Collections.Generic;
using System.IO;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Movies;
using Pelbenia.Game.Audio;
using Godot;

namespace Pelbenia.Game.Movies;

/// <summary>
/// Plays the game's movies: picture on its own layer at the top, sound on a player of its own.
/// The picture follows the sound card's clock where the movie has sound, and the frame time
/// where it has none.
/// </summary>
public partial class MoviePlayer : Node
{
    private const float AudioBufferSeconds = 0.6f;
    private GameData _data = null!;
    private MovieQueue _movies = null!;
    private SoundModes _modes = null!;
    private SoundMixer _mixer = null!;
    private readonly Queue<MovieRequest> _requests = new();
    private bool _holdingSound;
    private bool _heldLogged;
    private bool _startPending;
    private VideoFrame? _lastShown;
    private ulong _shownOnFrame = ulong.MaxValue;
    private readonly MovieSkipButton _skipButton = new();
    private CanvasLayer _layer = null!;
    private TextureRect _picture = null!;
    private ImageTexture? _texture;
    private Image? _image;
    private AudioStreamPlayer _sound = null!;
    private AudioStreamPlayer? _evilEnding;
    private AudioStreamGeneratorPlayback? _soundOut;
    private AudioStreamGenerator? _previousGenerator;
    private ulong _soundStoppedMsec;

    // How long the audio thread is given after the movie's sound stops before the node leaves
    // the tree.
    private const int QuitAudioDrainMs = 100;
    // The output's whole buffer in frames and the running total handed to it since it started;
    // how much has actually been played is one minus the other.
    private int _soundCapacity;
    private long _soundPushed;
    private readonly Queue<Vector2[]> _soundPending = new();
    private int _soundPendingOffset;
    private MoviePlaylist? _playlist;
    private MoviePlayback? _playback;
    private ulong _lastTicks;
    private double _clock;
    private double _longestGap;
    private double _longestGapAt;
    private double _latestChange;
    private double _latestChangeAt;
    private string _openName = "";
    public double? HoldAt { get; set; }
    /// <summary>
    /// Fires when a request has been taken to play, as its list begins.
    /// </summary>
    public event Action? ListStarting;
    public bool IsPlaying => _playlist != null;
    public bool Busy => _playlist != null || _requests.Count > 0;

    /// <summary>
    /// Asked before a waiting request starts: true holds it back for another frame.
    /// Null: play now.
    /// </summary>
    public Func<bool>? HoldStart { get; set; }

    /// <summary>How long until the next frame is due, or null when nothing is playing or the
    /// last picture was not shown on this process frame.</summary>
    public double? MsUntilNextFrame
    {
        get
        {
            var p = _playback;
            if (p == null)
            {
                return null;
            }
            // Null unless a picture was shown on this very process frame, so callers never act on
            // a stale one.
            if (_lastShown == null || _startPending || _shownOnFrame != Engine.GetProcessFrames())
            {
                return null;
            }
            // The next picture is due one frame period after the last shown one; a frame rate
            // under 1 is treated as 1 so the period stays finite. At 25 fps, a frame shown at 2.00
            // s with playback at 2.01 s gives 30 ms.
            return (_lastShown.Time + 1.0 / Math.Max(p.Decoder.FrameRate, 1.0) - p.Time) * 1000.0;
        }
    }

    /// <summary>Milliseconds between pictures of the playing movie. Null when nothing is playing.</summary>
    public double? MsPerPicture
    {
        get
        {
            var p = _playback;
            return p == null ? null : 1000.0 / Math.Max(p.Decoder.FrameRate, 1.0);
        }
    }
    /// <summary>True when the next picture is a still one.</summary>
    public bool NextPictureStill => _playback is { NextPictureStill: true } && !_startPending;
    public Movie? Current => _playback == null ? null : _playlist?.Current;

    /// <summary>Points the player at new game data.</summary>
    public void Rebind(GameData data) => _data = data;

    /// <summary>Fires when a movie opens and again with null when the list is over.</summary>
    public event Action<string?>? MovieChanged;

    public void Initialize(GameData data, MovieQueue movies, SoundMixer mixer)
    {
        ProcessMode = ProcessModeEnum.Always;
        _data = data;
        _movies = movies;
        _mixer = mixer;
        _modes = mixer.Modes;
        _layer = new CanvasLayer { Layer = 100, Visible = false };
        AddChild(_layer);
        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(black);
        _picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _picture.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_picture);
        _sound = new AudioStreamPlayer { Name = "MovieSound", ProcessMode = ProcessModeEnum.Always };
        AddChild(_sound);
        movies.PlayRequested += request =>
        {
            _requests.Enqueue(request);
            // Movie sound mode is pushed once for any number of queued requests and released in
            // Finish only when no request is left.
            if (!_holdingSound)
            {
                _modes.Push(SoundMode.Loading, this);
                _holdingSound = true;
            }
        };
        movies.MovieModeEnded += StopEvilEnding;
    }

    /// <summary>
    /// Stops the ending's sound. It is stopped when movie mode ends rather than when a movie
    /// does, so it keeps playing through the list's movies.
    /// </summary>
    private void StopEvilEnding()
    {
        if (_evilEnding == null || !GodotObject.IsInstanceValid(_evilEnding))
        {
            return;
        }
        ConsoleLog.Print("movie mode off: evil_ending stopped");
        _evilEnding.Stop();
        _evilEnding.QueueFree();
        _evilEnding = null;
    }

    public override void _Process(double delta)
    {
        if (_playlist == null)
        {
            if (_requests.Count == 0)
            {
                return;
            }
            // The request stays queued while held and is taken only once HoldStart says false or
            // is unset.
            if (HoldStart?.Invoke() ?? false)
            {
                // Logged once per hold, not every frame it lasts.
                if (!_startHeld)
                {
                    ConsoleLog.Print("movie waits for the load's first frames");
                }
                _startHeld = true;
                return;
            }
            if (_startHeld)
            {
                ConsoleLog.Print("movie starts after the load");
            }
            _startHeld = false;
            Begin(_requests.Dequeue());
        }
        if (_playback == null && !OpenCurrent())
        {
            return;
        }
        Advance();
    }

    private void Begin(MovieRequest request)
    {
        _playlist = new MoviePlaylist(request);
        _skipButton.Begin(Time.GetTicksMsec() / 1000.0, request.ClickGuardSeconds);
        _movies.IsPlaying = true;
        _layer.Visible = true;
        ListStarting?.Invoke();
        // The ending plays through the list and is stopped when movie mode ends.
        if (request.EvilEnding)
        {
            // A list started while the previous ending still plays replaces it.
            if (_evilEnding != null && GodotObject.IsInstanceValid(_evilEnding))
            {
                _evilEnding.QueueFree();
            }
            var music = SoundStreams.From(_data.TryReadMusic("evil_ending"), false);
            if (music != null)
            {
                _evilEnding = new AudioStreamPlayer
                {
                    Name = "EvilEnding",
                    Stream = music,
                    ProcessMode = ProcessModeEnum.Always,
                    VolumeDb = SoundStreams.Db(_movies.Options.EvilEndingGain(_mixer)),
                };
                AddChild(_evilEnding);
                // The track frees itself when it ends on its own; StopEvilEnding checks validity
                // for that case.
                _evilEnding.Finished += _evilEnding.QueueFree;
                _evilEnding.Play();
                ConsoleLog.Print("movie mode: evil_ending plays instead of the movie's sound");
            }
        }
    }

    private bool _startHeld;
    private bool OpenCurrent()
    {
        // A movie the decoder rejects with InvalidDataException is warned about and skipped, and
        // the next one is tried; when none are left the list finishes.
        while (true)
        {
            var movie = _playlist!.Current;
            if (movie == null)
            {
                Finish();
                return false;
            }
            try
            {
                var decoder = OpenDecoder(movie);
                _playback = new MoviePlayback(decoder);
                StartSound(decoder);
                _lastTicks = Time.GetTicksUsec();
                _clock = 0;
                _longestGap = 0;
                _longestGapAt = 0;
                _latestChange = 0;
                _latestChangeAt = 0;
                _heldLogged = false;
                // The clock waits in Advance until the decoder reports it is ready to start.
                _startPending = true;
                _lastShown = null;
                _openName = movie.Name;
                ConsoleLog.Print($"movie {movie.Name}: {decoder.Width}x{decoder.Height} {decoder.FrameRate:0.##} fps {decoder.Duration:0.0} s" +
                    (decoder.HasAudio ? $", sound {decoder.AudioSampleRate} Hz" : ", no sound") +
                    (movie.Skippable ? "" : ", not skippable"));
                MovieChanged?.Invoke(movie.Name);
                return true;
            }
            catch (InvalidDataException e)
            {
                GD.PushWarning("movie '" + movie.Name + "': " + e.Message);
                _playlist.Next();
            }
        }
    }

    private static IVideoDecoder OpenDecoder(Movie movie) => BinkVideoSource.Open(movie.Path, true);

    /// <summary>
    /// The clock: what the sound card has played where the movie has sound, the time passed
    /// where it has none. The picture follows the clock and never the reverse.
    /// </summary>
    private void Advance()
    {
        var now = Time.GetTicksUsec();
        var wall = (now - _lastTicks) / 1e6;
        _lastTicks = now;
        if (_startPending)
        {
            if (!_playback!.Decoder.ReadyToStart)
            {
                return;
            }
            _startPending = false;
            // The time spent waiting for the decoder is dropped, so the movie starts at its first
            // frame instead of jumping ahead by the wait.
            wall = 0;
        }
        if (wall > _longestGap)
        {
            _longestGap = wall;
            _longestGapAt = _playback!.Time;
        }
        var target = _clock + wall;
        if (_soundOut != null && _playback!.Decoder.AudioSampleRate > 0)
        {
            // What the sound card has played, less the device's own latency to the speaker;
            // the clock never goes back.
            var played = _soundCapacity - _soundOut.GetFramesAvailable();
            // Until the card has taken something, the wall clock drives the picture so the first
            // frames are not stuck at zero.
            if (played > 0)
            {
                // Frames pushed minus frames still queued is what has reached the card; at 48000
                // Hz, 96000 pushed with 4800 still buffered puts the clock at 1.9 s before
                // latency. Math.Max keeps the clock from stepping back when latency or buffer
                // readings jitter.
                target = Math.Max(_clock, (_soundPushed - played) / (double)_playback!.Decoder.AudioSampleRate - AudioServer.GetOutputLatency());
            }
        }
        // The clock may not run past the hold point.
        var atHold = false;
        if (HoldAt is { } hold && target >= hold)
        {
            // Math.Max keeps the target from going below where playback already is, so a hold
            // point set behind the current time freezes in place rather than rewinding.
            target = Math.Max(hold, _playback!.Time);
            atHold = true;
        }
        // The sound pauses while the picture is held.
        if (_sound.StreamPaused != atHold)
        {
            _sound.StreamPaused = atHold;
        }
        // The clock never runs playback backwards; a target behind playback time advances it by
        // zero.
        var delta = Math.Max(0, target - _playback!.Time);
        _clock = target;
        var shown = _playback.Update(delta, QueueSound);
        if (shown != null)
        {
            Show(shown);
        }
        if (atHold && !_heldLogged && _lastShown is { } held)
        {
            _heldLogged = true;
            ConsoleLog.Print($"movie {_openName}: held at {_playback.Time:0.000} s (frame {Math.Round(held.Time * _playback.Decoder.FrameRate)}, " +
                $"rgba {RgbaHash(held.Rgba):x16})");
        }
        PushSound();
        if (_playback.Ended)
        {
            EndCurrent();
        }
    }

    /// <summary>FNV-1a over the frame's bytes: enough to tell two frames apart, for the log above.</summary>
    private static ulong RgbaHash(byte[] rgba)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var h = offset;
        foreach (var b in rgba)
        {
            h = (h ^ b) * prime;
        }
        return h;
    }

    /// <summary>
    /// Puts a frame on the screen, making a new texture only when the size changes, and keeps
    /// track of how late a changing picture came at most.
    /// </summary>
    private void Show(VideoFrame frame)
    {
        if (!frame.Still && _playback != null && _playback.Time - frame.Time > _latestChange)
        {
            _latestChange = _playback.Time - frame.Time;
            _latestChangeAt = frame.Time;
        }
        _lastShown = frame;
        _shownOnFrame = Engine.GetProcessFrames();
        if (_image == null || _image.GetWidth() != frame.Width || _image.GetHeight() != frame.Height)
        {
            _image = Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.Rgba8, frame.Rgba);
            _texture = ImageTexture.CreateFromImage(_image);
            _picture.Texture = _texture;
            return;
        }
        _image.SetData(frame.Width, frame.Height, false, Image.Format.Rgba8, frame.Rgba);
        _texture!.Update(_image);
    }

    /// <summary>Sets up a generator at the movie's sample rate, when the movie has sound.</summary>
    private void StartSound(IVideoDecoder decoder)
    {
        _sound.Stop();
        _soundOut = null;
        _soundPending.Clear();
        _soundPendingOffset = 0;
        _soundPushed = 0;
        if (!decoder.HasAudio || decoder.AudioSampleRate <= 0)
        {
            return;
        }
        // The previous generator is kept referenced while the new one replaces it.
        _previousGenerator = _sound.Stream as AudioStreamGenerator;
        _sound.Stream = new AudioStreamGenerator { MixRate = decoder.AudioSampleRate, BufferLength = AudioBufferSeconds };
        // While the ending plays, the movie's own sound is silent.
        var evil = _playlist!.Request.EvilEnding;
        // Silent at 0 gain rather than not played, so the sound still drives the picture's clock.
        _sound.VolumeDb = SoundStreams.Db(evil ? 0f : _movies.Options.Gain);
        _sound.Play();
        _soundOut = (AudioStreamGeneratorPlayback)_sound.GetStreamPlayback();
        // Taken right after Play, when the generator is empty, so this is the whole buffer: at
        // 48000 Hz and 0.6 s, about 28800 frames. The clock in Advance depends on it being the
        // full capacity.
        _soundCapacity = _soundOut.GetFramesAvailable();
    }

    /// <summary>
    /// The decoded block's samples — two floats per frame, left then right — are paired into a
    /// Vector2 per frame and queued for the output.
    /// </summary>
    private void QueueSound(AudioChunk chunk)
    {
        // Without an output, decoded sound is dropped; empty chunks add nothing to the queue.
        if (_soundOut == null || chunk.FrameCount == 0)
        {
            return;
        }
        // Assumes Samples holds at least 2 × FrameCount floats, interleaved left then right.
        var frames = new Vector2[chunk.FrameCount];
        for (var i = 0; i < frames.Length; i++)
        {
            frames[i] = new Vector2(chunk.Samples[2 * i], chunk.Samples[2 * i + 1]);
        }
        _soundPending.Enqueue(frames);
    }

    /// <summary>The sound card takes what it has room for, and what is left waits for the next
    /// frame.</summary>
    private void PushSound()
    {
        if (_soundOut == null)
        {
            return;
        }
        var room = _soundOut.GetFramesAvailable();
        while (room > 0 && _soundPending.TryPeek(out var batch))
        {
            // Only as much of the batch as the card has room for is pushed; the offset marks where
            // the next push resumes within the same batch.
            var frames = Math.Min(room, batch.Length - _soundPendingOffset);
            // A whole batch starting at its beginning is pushed as is, to avoid copying it into a
            // slice.
            _soundOut.PushBuffer(_soundPendingOffset == 0 && frames == batch.Length
                ? batch
                : batch[_soundPendingOffset..(_soundPendingOffset + frames)]);
            _soundPushed += frames;
            room -= frames;
            _soundPendingOffset += frames;
            if (_soundPendingOffset >= batch.Length)
            {
                _soundPending.Dequeue();
                _soundPendingOffset = 0;
            }
        }
    }

    public override void _ExitTree()
    {
        if (_sound.Stream is not AudioStreamGenerator)
        {
            return;
        }
        var started = Time.GetTicksMsec();
        // Stopping the stream leaves the audio thread nothing of ours to hold while the
        // process winds down.
        if (_soundOut != null)
        {
            _sound.Stop();
            _soundOut = null;
            _soundPending.Clear();
            _soundStoppedMsec = started;
        }
        // The wait counts from when the sound last stopped, so a movie closed well before quitting
        // costs no sleep; one stopped just now waits the full 100 ms. Before any stop the stamp is
        // zero, so the difference is large and no sleep follows.
        var wait = QuitAudioDrainMs - (long)(started - _soundStoppedMsec);
        if (wait > 0)
        {
            System.Threading.Thread.Sleep((int)wait);
        }
        // The stream goes when the node does.
        _sound.Stream = null;
        _previousGenerator = null;
    }

    public override void _Input(InputEvent @event)
    {
        if (_playlist == null)
        {
            return;
        }
        // Every input is swallowed while a list plays, so nothing reaches the game beneath.
        GetViewport().SetInputAsHandled();
        var mouse = _movies.Options.ReverseMouseButtons ? MouseButton.Right : MouseButton.Left;
        if (@event is InputEventMouseButton m && m.ButtonIndex == mouse)
        {
            var now = Time.GetTicksMsec() / 1000.0;
            if (m.Pressed)
            {
                _skipButton.Press(now);
            }
            else
            {
                // Only a release the skip button accepts skips, after the click guard set in
                // Begin.
                if (_skipButton.Release(now))
                {
                    Skip(all: false);
                }
            }
            return;
        }
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Skip(all: true);
            return;
        }
        // A pad's A, B or Start skips the rest of the list.
        if (@event is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.A or JoyButton.B or JoyButton.Start })
        {
            Skip(all: true);
        }
    }

    public void Skip(bool all)
    {
        if (_playlist == null || _playback == null)
        {
            return;
        }
        // The index is read before skipping moves the list on, so the log names the movie that was
        // skipped.
        var index = _playlist.Index;
        if (!(all ? _playlist.SkipAll() : _playlist.SkipCurrent()))
        {
            // Nothing to skip: the movie plays on.
            return;
        }
        ConsoleLog.Print($"movie {_playlist.Request.Movies[index].Name} skipped{(all ? " (and the rest of the list)" : "")} at {_playback.Time:0.0} s");
        CloseCurrent();
        if (_playlist.Finished)
        {
            Finish();
        }
    }

    private void EndCurrent()
    {
        CloseCurrent();
        _playlist!.Next();
        if (_playlist.Finished)
        {
            Finish();
        }
    }

    private void CloseCurrent()
    {
        if (_playback != null)
        {
            ConsoleLog.Print($"movie {_openName}: longest update gap {_longestGap * 1000:0} ms (at {_longestGapAt:0.0} s) over {_playback.Time:0.0} s; a changing picture late by {_latestChange * 1000:0} ms at most (at {_latestChangeAt:0.0} s)");
            if (_playback.Decoder is BinkVideoSource bnk)
            {
                ConsoleLog.Print($"movie {_openName}: Pelbenia's decoder, {bnk.Times.Describe()}; the player waited for it {bnk.ReaderWaits} times, longest {bnk.LongestWaitMs:0.0} ms (at frame {bnk.LongestWaitAtFrame})");
                if (bnk.Error is { } error)
                {
                    ConsoleLog.Print($"movie {_openName}: Pelbenia's decoder stopped at {error}");
                }
            }
        }
        _lastShown = null;
        // Unpaused before the stream goes, so the next movie does not start paused.
        _sound.StreamPaused = false;
        _sound.Stop();
        if (_soundOut != null)
        {
            // Stamped only when sound was actually running, for the drain wait in _ExitTree.
            _soundStoppedMsec = Time.GetTicksMsec();
        }
        _soundOut = null;
        _soundPending.Clear();
        _playback?.Dispose();
        _playback = null;
    }

    private void Finish()
    {
        var request = _playlist!.Request;
        _playlist = null;
        // Another list may already be waiting, in which case picture and sound hold through the
        // hand-over instead of flashing the game between them.
        if (_requests.Count == 0)
        {
            _layer.Visible = false;
            _picture.Texture = null;
            _image = null;
            _texture = null;
            if (_holdingSound)
            {
                _modes.Release(this);
                _holdingSound = false;
            }
            _movies.IsPlaying = false;
            MovieChanged?.Invoke(null);
        }
        // Completed last, after the state is reset, so whatever it triggers sees the player idle
        // or already on the next list.
        request.Complete();
    }
}
