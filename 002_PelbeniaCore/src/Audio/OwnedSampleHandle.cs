namespace Pelbenia.Core.Audio;

/// <summary>
/// One client's claim on a sample voice, started and released from outside rather than raised
/// as a one-shot each time.
/// </summary>
public sealed class OwnedSampleHandle
{
    private readonly SoundVoices _voices;
    private readonly Action _onStopped;
    private SoundVoice? _voice;

    public OwnedSampleHandle(SoundVoices voices, SoundGroup group, bool positional, bool shielded = false)
    {
        _voices = voices;
        Group = group;
        Positional = positional;
        Shielded = shielded;
        // The delegate is cached, so the same instance is added and removed; the removal always
        // matches.
        _onStopped = OnStopped;
    }

    public SoundGroup Group { get; }
    public bool Positional { get; }

    /// <summary>Shielded sounds are not stopped to make room in their group.</summary>
    public bool Shielded { get; }

    /// <summary>Whether this claim holds a voice right now.</summary>
    public bool Held => _voice is { Playing: true };

    /// <summary>Raised when the voice is taken from this claim rather than released by it.</summary>
    public event Action? Lost;

    /// <summary>Starts the sample. Already holding one just rewinds it.</summary>
    public SampleStart Start()
    {
        // Rewinding is left to the caller; no new voice is taken and the group count is unchanged.
        if (Held) return SampleStart.Rewound;
        // owned is always true here, so this claim's voice is one its group may stop to make room,
        // unless it is Shielded.
        SoundVoice? voice = _voices.TryStart(Group, Positional, owned: true, Shielded);
        if (voice == null) return SampleStart.Dropped;
        _voice = voice;
        voice.Stopped += _onStopped;
        return SampleStart.Started;
    }

    /// <summary>Gives the voice up.</summary>
    public void Release()
    {
        SoundVoice? voice = _voice;
        if (voice == null) return;
        _voice = null;
        voice.Stopped -= _onStopped;
        _voices.Release(voice);
    }

    private void OnStopped()
    {
        SoundVoice? voice = _voice;
        if (voice != null) voice.Stopped -= _onStopped;
        _voice = null;
        Lost?.Invoke();
    }
}
