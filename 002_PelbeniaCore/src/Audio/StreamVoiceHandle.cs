namespace Pelbenia.Core.Audio;

/// <summary>
/// A client's claim on a streaming voice. Held or released rather than raised each frame, and
/// a looping stream that asks again resumes rather than steals a voice.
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

    /// <summary>Whether this stream holds the voice right now.</summary>
    public bool Held => _voice is { Playing: true };

    /// <summary>Raised when the voice is taken from this stream rather than released by it.</summary>
    public event Action? Lost;

    /// <summary>
    /// Tries to start playing; a looping stream that has tried before resumes instead. Returns
    /// false when no voice is free and nothing can be taken.
    /// </summary>
    public bool Acquire()
    {
        if (Held) return true;
        // A looping stream that has tried once, whether or not it got a voice, only ever resumes
        // afterwards, and resuming never steals. So after its first try a parked loop can't push
        // out another stream.
        SoundVoice? voice = _tried && Looping
            ? _voices.TryResumeStream(Group)
            : _voices.TryStartStream(Group, Looping);
        _tried = true;
        if (voice == null) return false;
        _voice = voice;
        // Subscribed so a steal clears _voice and raises Lost.
        voice.Stopped += OnStopped;
        return true;
    }

    /// <summary>Gives the voice up.</summary>
    public void Release()
    {
        SoundVoice? voice = _voice;
        if (voice == null) return;
        _voice = null;
        // Unsubscribed before release; release on its own doesn't raise Stopped, so Lost never
        // fires for a voluntary release.
        voice.Stopped -= OnStopped;
        _voices.Release(voice);
    }

    private void OnStopped()
    {
        SoundVoice? voice = _voice;
        // A stolen voice is never used again, so the handler is dropped.
        if (voice != null) voice.Stopped -= OnStopped;
        _voice = null;
        Lost?.Invoke();
    }
}
