using Pelbenia.Core.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Keeps a music or ambient player on the stream voice budget
/// (<see cref="StreamVoiceHandle"/>): it holds a voice while it plays and hands it back once it
/// stops. A looping player that cannot get a voice, or loses it, is parked and starts again as
/// soon as one frees; a one-shot that cannot get one is not started, and one that loses it is
/// stopped.
/// </summary>
public partial class StreamVoiceNode : Node
{
    private SoundMixer _mixer;
    private SoundGroup _group;
    private AudioStreamPlayer _player;
    private StreamVoiceHandle _handle;
    private bool _parked;

    /// <summary>
    /// Attaches a budget node to the player. With no mixer the player plays unbudgeted.
    /// </summary>
    public static StreamVoiceNode Attach(AudioStreamPlayer player, SoundMixer? mixer, SoundGroup group)
    {
        // ProcessMode Always keeps _Process running while the tree is paused, so parked players
        // still re-acquire and stopped ones still release.
        var node = new StreamVoiceNode { Name = "StreamVoice", ProcessMode = ProcessModeEnum.Always, _mixer = mixer, _group = group, _player = player };
        // As the player's child, the node is freed with the player, and its predelete notification
        // hands the voice back.
        player.AddChild(node);
        // Counted with the music players.
        SoundPlayers.Track(player, SoundPlayerKind.Music);
        return node;
    }

    /// <summary>Whether this player holds a voice.</summary>
    public bool Held => _handle?.Held ?? false;

    /// <summary>
    /// Starts playback, taking a voice first where one is needed. Returns whether it will play:
    /// false means the budget refused a one-shot, which is not started; a looping player that is
    /// refused is parked until a voice frees and still returns true.
    /// </summary>
    public bool Play(bool looping, float from = 0f)
    {
        // Dropping any earlier handle first means a replay never holds two voices.
        Release();
        // No mixer: play, unbudgeted.
        if (_mixer == null)
        {
            _player.Play(from);
            return true;
        }
        var handle = new StreamVoiceHandle(_mixer.Voices, _group, looping);
        // The handle is captured so OnLost can tell whether it is still the current one.
        handle.Lost += () => OnLost(handle);
        // Stored before Acquire so the refused one-shot path below can Release it.
        _handle = handle;
        if (!handle.Acquire())
        {
            ConsoleLog.Print($"[audio] {_player.Name}: no stream voice{(looping ? " (parked)" : "")}");
            if (!looping)
            {
                Release();
                return false;
            }
            // The handle is kept, and _Process retries Acquire every frame until it succeeds.
            _parked = true;
            return true;
        }
        _player.Play(from);
        return true;
    }

    /// <summary>Stops playback and hands the voice back at once.</summary>
    public void Stop()
    {
        Release();
        _player.Stop();
    }

    public override void _Process(double delta)
    {
        var handle = _handle;
        if (handle == null)
        {
            return;
        }
        // A parked player re-acquires the moment a voice frees and starts again from the top.
        if (_parked)
        {
            if (handle.Acquire())
            {
                _parked = false;
                // Restarts from the top; the `from` offset given to Play is not kept.
                _player.Play();
            }
            return;
        }
        // A paused player (the sound-mode gate's hold) keeps its voice; one that has stopped
        // hands it back.
        if (!_player.Playing && !_player.StreamPaused)
        {
            Release();
        }
    }

    public override void _Notification(int what)
    {
        // A node being freed hands its voice back.
        if (what == NotificationPredelete)
        {
            Release();
        }
    }

    /// <summary>
    /// The budget took this voice away: the player stops, and a looping one is parked to
    /// re-acquire as soon as a voice frees while a one-shot lets its handle go.
    /// Checked by handle identity, so a voice taken away from a handle that was already
    /// superseded can't stop the clip that replaced it.
    /// </summary>
    private void OnLost(StreamVoiceHandle handle)
    {
        if (_handle != handle || !IsInstanceValid(_player))
        {
            return;
        }
        _player.Stop();
        // A pause held by the sound-mode gate ends with the stop.
        _player.StreamPaused = false;
        if (handle.Looping)
        {
            _parked = true;
            return;
        }
        // The voice is already gone, so the handle is dropped without Release.
        _handle = null;
    }

    private void Release()
    {
        // Cleared so _Process never retries a handle that has been let go.
        _parked = false;
        _handle?.Release();
        _handle = null;
    }
}
