/*
 * Plays a stream once, optionally reserving a voice from the mixer's pool for the given group
 * before playback starts. The reservation is released when playback finishes, when the stream is
 * stopped, or when the node leaves the tree. If the voice is taken away, playback stops.
 */
using Pelbenia.Core.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

public partial class OneShotStreamPlayer : AudioStreamPlayer
{
    private StreamVoiceHandle? _handle;

    public override void _Ready()
    {
        Finished += ReleaseVoice;
    }

    public override void _ExitTree()
    {
        ReleaseVoice();
    }

    public bool PlayIn(SoundMixer? mixer, SoundGroup group)
    {
        StopStream();
        if (mixer != null)
        {
            var handle = new StreamVoiceHandle(mixer.Voices, group, false);
            if (!handle.Acquire()) return false;
            handle.Lost += () =>
            {
                // Ignores a loss notice from a handle that a later PlayIn has already replaced.
                if (_handle != handle) return;
                _handle = null;
                if (GodotObject.IsInstanceValid(this)) Stop();
            };

            _handle = handle;
        }

        Play();
        return true;
    }

    public void StopStream()
    {
        Stop();
        StreamPaused = false;
        ReleaseVoice();
    }

    private void ReleaseVoice()
    {
        _handle?.Release();
        _handle = null;
    }
}
