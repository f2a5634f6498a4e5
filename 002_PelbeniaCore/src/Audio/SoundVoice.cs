namespace Pelbenia.Core.Audio;

/// <summary>
/// One playing voice. It tracks its own state, so a play attempt never probes the engine to
/// find out whether it is busy.
/// </summary>
public sealed class SoundVoice
{
    /// <summary>Tracked locally so the common "still playing?" test costs nothing.</summary>
    public bool Playing { get; internal set; } = true;

    /// <summary>
    /// The voice starts out playing; pool slot, group and kind are fixed for its life, so a stopped
    /// voice is never reused, and a fresh one is made for each start.
    /// </summary>
    internal SoundVoice(SoundGroup group, VoiceKind kind, bool looping, int handle, bool owned, bool shielded = false)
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

    /// <summary>Index within its kind's pool.</summary>
    internal int Handle { get; }

    /// <summary>Whether the caller holds it, which lets its group stop it to make room.</summary>
    public bool Owned { get; }

    /// <summary>Whether its group may not stop it to make room.</summary>
    public bool Shielded { get; }

    /// <summary>
    /// Raised only when the pools stop the voice to make room, never when its holder releases it.
    /// </summary>
    public event Action? Stopped;

    internal void RaiseStopped() => Stopped?.Invoke();
}
