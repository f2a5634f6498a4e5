namespace Pelbenia.Core.Audio;

/// <summary>
/// The engine's voice pools — sample voices per kind, and the streaming voices.
/// </summary>
/// <remarks>
/// <para>
/// Counts what is actually playing, so every group's limit is exact without any registration.
/// A group at its limit that may interrupt stops its newest voice of the same kind, unless that
/// voice isn't <em>Owned</em> or is <em>Shielded</em>; a group that may not interrupt refuses.
/// </para>
/// <para>
/// When a pool is full, the voice whose group has the largest priority value above the
/// requester's is stopped to make room; streams give up only looping ones.
/// </para>
/// </remarks>
public sealed class SoundVoices
{
    private readonly SoundMixer _mixer;
    private readonly SoundVoice?[] _voices3D, _voices2D, _streams;
    // Newest first. A voice is removed the moment it stops, so this only ever holds playing voices.
    private readonly List<SoundVoice> _playing = [];

    internal SoundVoices(SoundMixer mixer, int voices3D, int voices2D, int streams)
    {
        _mixer = mixer;
        _voices3D = new SoundVoice?[voices3D];
        _voices2D = new SoundVoice?[voices2D];
        _streams = new SoundVoice?[streams];
    }

    public int Capacity3D => _voices3D.Length;
    public int Capacity2D => _voices2D.Length;
    public int CapacityStreams => _streams.Length;

    public int Playing3D => Count(_voices3D);
    public int Playing2D => Count(_voices2D);
    public int PlayingStreams => Count(_streams);

    /// <summary>Voices currently playing in a group, whichever pool they use.</summary>
    public int PlayingIn(SoundGroup group)
    {
        int n = 0;
        foreach (SoundVoice voice in _playing)
            if (voice.Group == group) n++;
        return n;
    }

    private static int Count(SoundVoice?[] pool)
    {
        int n = 0;
        foreach (SoundVoice? voice in pool)
            if (voice != null) n++;
        return n;
    }

    /// <summary>
    /// Whether a positional one-shot may start: it must be mono and the source must be within
    /// its maximum distance.
    /// </summary>
    public static bool CanStart3D(int channels, float distance, float maxDistance) =>
        channels == 1 && SoundRange.InRange(distance, maxDistance);

    /// <summary>
    /// Takes a sample voice, in the 3D pool when <paramref name="positional"/> and 2D otherwise.
    /// <paramref name="owned"/> is whether the caller holds a <see cref="SoundVoice"/> for it;
    /// only those can be stopped to make room in their group, and <paramref name="shielded"/>
    /// keeps even those from it. Null when nothing can be stopped to make room.
    /// </summary>
    public SoundVoice? TryStart(SoundGroup group, bool positional, bool owned, bool shielded = false)
    {
        if (!MakeRoomInGroup(group, false)) return null;
        SoundVoice?[] pool = positional ? _voices3D : _voices2D;
        int handle = FreeOrStealable(pool, group, false);
        return handle < 0 ? null : Take(pool, handle, group, positional ? VoiceKind.Sample3D : VoiceKind.Sample2D, false, owned, shielded);
    }

    /// <summary>
    /// Takes a streaming voice. When none is free, a looping stream whose group has a larger
    /// priority value is stopped to make room.
    /// </summary>
    public SoundVoice? TryStartStream(SoundGroup group, bool looping)
    {
        if (!MakeRoomInGroup(group, true)) return null;
        int handle = FreeOrStealableStream(group);
        return handle < 0 ? null : Take(_streams, handle, group, VoiceKind.Stream, looping, true);
    }

    /// <summary>
    /// Resumes a looping stream that has been parked. Null when the group is full or no
    /// streaming voice is free; nothing is stolen here.
    /// </summary>
    public SoundVoice? TryResumeStream(SoundGroup group)
    {
        if (PlayingIn(group) >= _mixer.Group(group).MaxPlaying) return null;
        int handle = Array.IndexOf(_streams, null);
        return handle < 0 ? null : Take(_streams, handle, group, VoiceKind.Stream, true, true);
    }

    public void Release(SoundVoice voice)
    {
        // Releasing twice is harmless: the second call finds Playing already false and returns.
        if (!voice.Playing) return;
        voice.Playing = false;
        SoundVoice?[] pool = PoolOf(voice.Kind);
        // Checked by reference so a stale voice never clears a slot that a newer voice has since
        // taken.
        if (ReferenceEquals(pool[voice.Handle], voice)) pool[voice.Handle] = null;
        _playing.Remove(voice);
    }

    private SoundVoice?[] PoolOf(VoiceKind kind) => kind switch
    {
        VoiceKind.Sample3D => _voices3D,
        VoiceKind.Sample2D => _voices2D,
        _ => _streams,
    };

    // A group at its limit that may interrupt stops its newest voice of the same kind, unless
    // that voice isn't owned or is shielded. A group that may not interrupt refuses outright.
    private bool MakeRoomInGroup(SoundGroup group, bool stream)
    {
        SoundGroupInfo info = _mixer.Group(group);
        if (PlayingIn(group) < info.MaxPlaying) return true;
        if (!info.Interrupt) return false;
        foreach (SoundVoice voice in _playing)
        {
            // Only voices of the same group and the same stream-or-sample family count as
            // candidates; the newest one comes first because the list is newest first.
            if (voice.Group != group || (voice.Kind == VoiceKind.Stream) != stream) continue;
            // Only the newest matching voice is considered; if it can't be stopped, none older is
            // tried, and the caller still goes on to take a pool slot, so the group may exceed its
            // limit.
            if (!voice.Owned || voice.Shielded) break;
            Stop(voice);
            break;
        }
        // True even when nothing was stopped, because the group may interrupt.
        return true;
    }

    private int FreeOrStealableStream(SoundGroup group)
    {
        int free = Array.IndexOf(_streams, null);
        if (free >= 0) return free;
        int priority = _mixer.Group(group).Priority;
        SoundVoice? victim = null;
        foreach (SoundVoice voice in _playing)
        {
            // Only looping streams can be taken, since they can resume later; a one-shot stream is
            // never cut off.
            if (voice.Kind != VoiceKind.Stream || !voice.Looping) continue;
            int p = _mixer.Group(voice.Group).Priority;
            // The running bar rises with each pick, so the voice chosen has the largest priority
            // value, and the first one found wins a tie. An equal value never wins, so a group
            // never steals from itself or its peers.
            if (p > priority) { priority = p; victim = voice; }
        }
        if (victim == null) return -1;
        Stop(victim);
        // The handle is still valid after Stop, because Stop only clears the slot, which Take then
        // fills.
        return victim.Handle;
    }

    private int FreeOrStealable(SoundVoice?[] pool, SoundGroup group, bool loopingOnly)
    {
        int free = Array.IndexOf(pool, null);
        if (free >= 0) return free;
        int priority = _mixer.Group(group).Priority, handle = -1;
        // Steal only from a group whose priority value is strictly larger (and, when asked,
        // only looping voices).
        for (int slot = 0; slot < pool.Length; slot++)
        {
            // The pool is full at this point (IndexOf found no null), so every slot holds a voice.
            SoundVoice voice = pool[slot]!;
            if (loopingOnly && !voice.Looping) continue;
            int p = _mixer.Group(voice.Group).Priority;
            if (p > priority) { priority = p; handle = slot; }
        }
        // Stopping raises Stopped, so a holder's Lost handler runs before the new voice is taken.
        if (handle >= 0) Stop(pool[handle]!);
        return handle;
    }

    private SoundVoice Take(SoundVoice?[] pool, int handle, SoundGroup group, VoiceKind kind, bool looping, bool owned, bool shielded = false)
    {
        SoundVoice voice = new(group, kind, looping, handle, owned, shielded);
        pool[handle] = voice;
        _playing.Insert(0, voice);   // newest first
        return voice;
    }

    private void Stop(SoundVoice voice)
    {
        // Release comes first, so handlers see the voice already out of its pool and no longer
        // playing.
        Release(voice);
        voice.RaiseStopped();
    }
}
