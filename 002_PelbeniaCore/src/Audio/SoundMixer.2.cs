namespace Pelbenia.Core.Audio;

/// <summary>
/// How a voice occupies the device: a positional sample, a sample on the listener, or a file
/// streamed off disk. Fixed for the life of the voice.
/// </summary>
public enum VoiceKind { Sample3D, Sample2D, Stream }

/// <summary>
/// A playing sound. Tells whoever holds it that it is gone when it gets stolen.
/// </summary>
public sealed class SoundVoice
{
    /// <summary>
    /// Whether this is still the voice to hold: cleared when it stops, whatever the cause.
    /// </summary>
    public bool Playing { get; internal set; } = true;

    /// <summary>
    /// Created only by SoundVoices, with Handle the voice's index in the pool for its Kind.
    /// </summary>
    internal SoundVoice(SoundGroup group, VoiceKind kind, bool looping, int handle,
        bool owned, bool shielded = false)
    {
        Group = group;
        Kind = kind;
        Looping = looping;
        Handle = handle;
        Owned = owned;
        Shielded = shielded;
    }

    public SoundGroup Group { get; }
    public VoiceKind Kind { get; }
    public bool Positional => Kind == VoiceKind.Sample3D;
    public bool Looping { get; }
    /// <summary>
    /// Stays set after release, so a stolen voice's Handle is the channel index handed to the
    /// newcomer.
    /// </summary>
    internal int Handle { get; }

    /// <summary>
    /// Whether somebody holds it as theirs. Only owned voices are stopped to make room in
    /// their group.
    /// </summary>
    public bool Owned { get; }

    /// <summary>
    /// Whether the voice is kept when its group makes room for another.
    /// </summary>
    public bool Shielded { get; }

    public event Action? Stopped;
    /// <summary>
    /// Raised only when the pool stops a voice to make room. Release never raises it.
    /// </summary>
    internal void RaiseStopped() => Stopped?.Invoke();
}

/// <summary>
/// The voices themselves: per-kind pools and the group caps that are enforced against what
/// is playing. Pure and deterministic — gain staging and the backend are the caller's
/// business; this is where "how many at once" is decided.
///
/// A voice takes a free channel, or steals the one whose group has the highest priority value
/// above its own; a full group that interrupts gives up one of its own voices first.
/// </summary>
public sealed class SoundVoices
{
    private readonly SoundMixer _mixer;
    private readonly SoundVoice?[] _voices3D;
    private readonly SoundVoice?[] _voices2D;
    private readonly SoundVoice?[] _streams;
    /// <summary>
    /// Newest first, because Take inserts at the front. MakeRoomInGroup and the stream search
    /// depend on that order.
    /// </summary>
    private readonly List<SoundVoice> _playing = new();

    internal SoundVoices(SoundMixer mixer, int voices3D, int voices2D, int streams)
    {
        _mixer = mixer;
        _voices3D = new SoundVoice?[voices3D];
        _voices2D = new SoundVoice?[voices2D];
        _streams = new SoundVoice?[streams];
    }

    /// <summary>
    /// Channels per kind.
    /// </summary>
    public int Capacity3D => _voices3D.Length;
    public int Capacity2D => _voices2D.Length;
    public int CapacityStreams => _streams.Length;

    public int Playing3D => Count(_voices3D);
    public int Playing2D => Count(_voices2D);
    public int PlayingStreams => Count(_streams);

    public int PlayingIn(SoundGroup group)
    {
        int n = 0;
        foreach (var voice in _playing)
        {
            if (voice.Group == group) n++;
        }
        return n;
    }

    private static int Count(SoundVoice?[] pool)
    {
        int n = 0;
        foreach (var voice in pool)
        {
            if (voice is not null) n++;
        }
        return n;
    }

    /// <summary>
    /// Pure hearability gate for a positional play: a mono sound within its maximum distance.
    /// </summary>
    public static bool CanStart3D(int channels, float distance, float maxDistance)
        => channels == 1 && SoundRange.InRange(distance, maxDistance);

    /// <summary>
    /// Starts a sample voice if its group and pool have room, stealing if need be; null
    /// otherwise.
    /// </summary>
    public SoundVoice? TryStart(SoundGroup group, bool positional, bool owned,
        bool shielded = false)
    {
        // The group cap is settled before the pool. A voice the group stops frees a channel that
        // the search below then finds.
        if (!MakeRoomInGroup(group, false)) return null;

        var pool = positional ? _voices3D : _voices2D;
        int handle = FreeOrStealable(pool, group, false);
        if (handle < 0) return null;

        return Take(pool, handle, group,
            positional ? VoiceKind.Sample3D : VoiceKind.Sample2D, false, owned, shielded);
    }

    /// <summary>
    /// Starts a stream, or none at all.
    /// </summary>
    public SoundVoice? TryStartStream(SoundGroup group, bool looping)
    {
        if (!MakeRoomInGroup(group, true)) return null;

        int handle = FreeOrStealableStream(group);
        if (handle < 0) return null;
        return Take(_streams, handle, group, VoiceKind.Stream, looping, owned: true);
    }

    /// <summary>
    /// Takes a free stream channel for a looping stream, if its group is below its cap.
    /// </summary>
    public SoundVoice? TryResumeStream(SoundGroup group)
    {
        // There is no interrupting or stealing here: it needs room under the cap and an already
        // free channel.
        if (PlayingIn(group) >= _mixer.Group(group).MaxPlaying) return null;

        int handle = System.Array.IndexOf(_streams, null!);
        return handle >= 0 ? Take(_streams, handle, group, VoiceKind.Stream, true, owned: true)
            : null;
    }

    public void Release(SoundVoice voice)
    {
        // A voice already released or stolen is left alone, so repeated calls do nothing.
        if (!voice.Playing) return;
        voice.Playing = false;

        var pool = PoolOf(voice.Kind);
        // The channel is cleared only while it still holds this voice.
        if (ReferenceEquals(pool[voice.Handle], voice)) pool[voice.Handle] = null;
        _playing.Remove(voice);
    }

    private SoundVoice?[] PoolOf(VoiceKind kind) => kind switch
    {
        VoiceKind.Sample3D => _voices3D,
        VoiceKind.Sample2D => _voices2D,
        _ => _streams,
    };

    /// <summary>
    /// Frees room in the group's own list if it is full, stopping its newest owned, unshielded
    /// voice of the same kind when the group interrupts. Returns false when the group is full
    /// and does not interrupt.
    /// </summary>
    private bool MakeRoomInGroup(SoundGroup group, bool stream)
    {
        var info = _mixer.Group(group);
        if (PlayingIn(group) < info.MaxPlaying) return true;
        if (!info.Interrupt) return false;

        // Only the newest voice of this group and kind is looked at. An older one is never tried
        // in its place.
        foreach (var voice in _playing)
        {
            if (voice.Group == group && (voice.Kind == VoiceKind.Stream) == stream)
            {
                if (!voice.Owned || voice.Shielded) break;    // saying yes with nothing yet made room
                Stop(voice);
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// A free stream channel, otherwise the looping stream whose group has the highest
    /// priority value above the asker's; -1 when there is none.
    /// </summary>
    private int FreeOrStealableStream(SoundGroup group)
    {
        int handle = System.Array.IndexOf(_streams, null!);
        if (handle >= 0) return handle;

        // Stealing needs a strictly higher priority value than the asker's, so groups of equal
        // value never steal from each other.
        int priority = _mixer.Group(group).Priority;
        SoundVoice? victim = null;
        foreach (var voice in _playing)
        {
            // Only looping streams can be stolen.
            if (voice.Kind != VoiceKind.Stream || !voice.Looping) continue;
            int other = _mixer.Group(voice.Group).Priority;
            // Each candidate raises the bar, so the highest value wins. Ties go to the newest,
            // because the list runs newest first.
            if (other > priority)
            {
                priority = other;
                victim = voice;
            }
        }
        if (victim is null) return -1;

        Stop(victim);
        return victim.Handle;
    }

    /// <summary>
    /// A free channel if the pool has one, otherwise the one whose group has the highest
    /// priority value above the asker's; -1 when there is none.
    /// </summary>
    private int FreeOrStealable(SoundVoice?[] pool, SoundGroup group, bool loopingOnly)
    {
        int handle = System.Array.IndexOf(pool, null!);
        if (handle >= 0) return handle;

        int priority = _mixer.Group(group).Priority;
        for (int n = 0; n < pool.Length; n++)
        {
            // The pool is full here, so every entry is non-null.
            var voice = pool[n]!;
            if (loopingOnly && !voice.Looping) continue;

            int other = _mixer.Group(voice.Group).Priority;
            // Ties go to the lowest index.
            if (other > priority)
            {
                priority = other;
                handle = n;
            }
        }
        if (handle >= 0) Stop(pool[handle]!);
        return handle;
    }

    private SoundVoice Take(SoundVoice?[] pool, int handle, SoundGroup group, VoiceKind kind,
        bool looping, bool owned, bool shielded = false)
    {
        var voice = new SoundVoice(group, kind, looping, handle, owned, shielded);
        pool[handle] = voice;
        _playing.Insert(0, voice);
        return voice;
    }

    private void Stop(SoundVoice voice)
    {
        // Released before Stopped is raised, so handlers already see Playing and Held as false.
        Release(voice);
        voice.RaiseStopped();
    }
}

/// <summary>
/// A hold on the one stream channel a music path owns.
/// </summary>
public sealed class StreamVoiceHandle
{
    private readonly SoundVoices _voices;
    private SoundVoice? _voice;
    private bool _tried;

    public StreamVoiceHandle(SoundVoices voices, SoundGroup group, bool looping)
    {
        _voices = voices;
        Group = group;
        Looping = looping;
    }

    public SoundGroup Group { get; }
    public bool Looping { get; }
    public bool Held => _voice?.Playing == true;

    public event Action? Lost;

    /// <summary>
    /// Takes a stream channel if there is one: the first try starts a stream of the path's own
    /// group, later tries of a looping path resume on a free channel. True while held, false
    /// when nothing is free.
    /// </summary>
    public bool Acquire()
    {
        if (Held) return true;

        // Only the first try may interrupt or steal. Later tries of a looping path resume only
        // into a free channel, under the cap.
        var voice = _tried && Looping ? _voices.TryResumeStream(Group)
            : _voices.TryStartStream(Group, Looping);
        // Set even when the try fails, so a looping path never starts afresh after its first
        // attempt.
        _tried = true;
        if (voice is null) return false;

        _voice = voice;
        voice.Stopped += OnStopped;
        return true;
    }

    public void Release()
    {
        var voice = _voice;
        if (voice is null) return;
        _voice = null;
        voice.Stopped -= OnStopped;
        _voices.Release(voice);
    }

    private void OnStopped()
    {
        var voice = _voice;
        // Detaches from the stolen voice, so it keeps no reference back to this handle.
        if (voice is not null) voice.Stopped -= OnStopped;
        _voice = null;
        Lost?.Invoke();
    }
}

/// <summary>
/// Somebody's own sample — one hold at a time, so starting it again while held does not put a
/// second voice on top of the first.
/// </summary>
public sealed class OwnedSampleHandle
{
    private readonly SoundVoices _voices;
    private readonly Action _onStopped;
    private SoundVoice? _voice;

    public OwnedSampleHandle(SoundVoices voices, SoundGroup group, bool positional,
        bool shielded = false)
    {
        _voices = voices;
        Group = group;
        Positional = positional;
        Shielded = shielded;
        // One delegate instance is used for both subscribing and unsubscribing.
        _onStopped = OnStopped;
    }

    public SoundGroup Group { get; }
    public bool Positional { get; }
    public bool Shielded { get; }
    public bool Held => _voice?.Playing == true;

    public event Action? Lost;

    /// <summary>
    /// Starts a one-shot of the handle's own kind. A voice already held is rewound instead:
    /// its handler firing again just calls this, and a second voice playing the same sound
    /// on top of the first is what this is avoiding.
    /// </summary>
    public SampleStart Start()
    {
        if (Held) return SampleStart.Rewound;

        var voice = _voices.TryStart(Group, Positional, owned: true, Shielded);
        if (voice is null) return SampleStart.Dropped;

        _voice = voice;
        voice.Stopped += _onStopped;
        return SampleStart.Started;
    }

    public void Release()
    {
        var voice = _voice;
        if (voice is null) return;
        _voice = null;
        voice.Stopped -= _onStopped;
        _voices.Release(voice);
    }

    private void OnStopped()
    {
        var voice = _voice;
        if (voice is not null) voice.Stopped -= _onStopped;
        _voice = null;
        Lost?.Invoke();
    }
}
