using System;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Short sample playback. Positional (3D) samples play on <see cref="LevelledPlayer3D"/> voices.
/// Listener-relative (2D) samples play on plain players. Both kinds stay within the mixer's
/// per-group voice budgets.
/// </summary>
public static class Samples
{
    /// <summary>Reports each 3D sample that starts obstructed, with its name and obstruction
    /// value.</summary>
    public static Action<string, float> TraceObstruction { get; set; }

    /// <summary>Reports what happens to each sample: dropped, started, cut off or ended.</summary>
    public static Action<string> TraceSample { get; set; }

    /// <summary>Draws the pitch variance of each sample.</summary>
    private static readonly Random Random = new();

    /// <summary>The mixer a sound uses when none is given.</summary>
    private static readonly SoundMixer Fallback = new(16, 24);

    /// <summary>Plays a mono sample at <paramref name="position"/> in the parent's local space.
    /// Its distance range comes from the sound's group in the mixer unless
    /// <paramref name="range"/> gives one.</summary>
    /// <param name="volume">The 0-127 volume to play at.</param>
    /// <param name="name">The sample's name, for the traces.</param>
    /// <param name="loop">Whether the sample loops.</param>
    /// <param name="retraced">Whether the obstruction trace follows the voice while it
    /// plays.</param>
    /// <param name="range">A full-volume/silent distance pair to use instead of the group's.</param>
    /// <param name="mixer">The mixer whose group policy applies; null falls back to a default
    /// one.</param>
    /// <returns>The player, or null when the sample could not be made or the mixer refused a
    /// voice.</returns>
    public static LevelledPlayer3D Play3D(Node3D parent, SoundFile sound, Vector3 position, SoundMixer mixer,
                                          SoundGroup group, int volume = 127,
                                          string name = null, bool loop = false, bool retraced = false,
                                          (float Full, float Silent)? range = null)
    {
        return Start3D(parent, sound, position, mixer, group, volume, name, loop, pooled: false, retraced, range, null);
    }

    /// <summary>Plays a mono sample once at <paramref name="position"/> on a pooled player, which
    /// returns to the pool when the sample ends.</summary>
    /// <param name="variance">The pitch variance to use instead of the group's.</param>
    public static void PlayOneShot3D(Node3D parent, SoundFile sound, Vector3 position, SoundMixer mixer,
                                     SoundGroup group, int volume = 127,
                                     string name = null, float? variance = null)
    {
        Start3D(parent, sound, position, mixer, group, volume, name,
                loop: false, pooled: true, retraced: false, null, variance);
    }

    private static LevelledPlayer3D Start3D(Node3D parent, SoundFile sound, Vector3 position, SoundMixer mixer,
                                            SoundGroup group, int volume, string name,
                                            bool loop, bool pooled, bool retraced,
                                            (float Full, float Silent)? range, float? variance)
    {
        // A sample with no stream to make is dropped silently, with no trace line.
        if (!SoundStreams.CanMake(sound)) return null;
        mixer ??= Fallback;

        // Whether the mixer's modes hold this group's sounds when they start.
        bool serialised = mixer.Modes.StartsPaused(group);

        SoundGroupInfo preset = mixer.Group(group);

        // A given range replaces both distances. For example, (5, 30) ignores the group's 10/20
        // entirely.
        float full = range?.Full ?? preset.FullVolumeDistance;
        float silent = range?.Silent ?? preset.SilentDistance;
        int frequency = sound.SampleRate;
        float pitch = SoundMixer.PitchFactor(frequency, variance ?? preset.PlaybackVariance, Random);
        // Stored as a global position, so later moves of the parent don't move the sound.
        Vector3 emitter = parent.ToGlobal(position);

        // With no listener the distance counts as zero.
        float distance = AudioListener.TryGet(parent, out _, out Vector3 ear) ? ear.DistanceTo(emitter) : 0f;
        // The mixer is asked for a voice only after the channel and range check passes. A pooled
        // voice is not held.
        SoundVoice voice = SoundVoices.CanStart3D(sound.Channels, distance, silent)
            ? mixer.Voices.TryStart(group, positional: true, owned: !pooled, shielded: false)
            : null;
        if (voice is null)
        {
            TraceSample?.Invoke(
                $"{name ?? "sample"} ({group}, listener {distance:0.0} m) dropped: "
                + (sound.Channels != 1 ? "not mono"
                   : distance > silent ? $"beyond {silent:0} m"
                   : $"no voice ({mixer.Voices.PlayingIn(group)}/{preset.MaxPlaying} in its group, {mixer.Voices.Playing3D}/{mixer.Voices.Capacity3D} 3D)"));
            return null;
        }

        // A rented player is already under parent. A new one is added only after its fields are
        // set.
        LevelledPlayer3D player = pooled
            ? LevelledPlayer3D.Rent(parent)
            : new LevelledPlayer3D();
        player.Stream = loop ? SoundStreams.Looping(sound) : SoundStreams.OneShot(sound);
        player.Gain = mixer.SampleGain(group, volume, true);
        player.FullVolumeDistance = full;
        player.SilentDistance = silent;
        player.PitchScale = pitch;
        player.OneShot = !loop;
        player.Held = serialised;
        // Cleared because a rented player may still carry the previous sound's trace closure.
        player.Trace = null;
        if (!pooled) parent.AddChild(player);
        player.Source = emitter;
        if (TraceSample is {} traceSample)
        {
            string label = $"{name ?? "sample"} ({group}, listener {distance:0.0} m)";
            player.Trace = what => traceSample(label + " " + what);
            // On a pooled player this adds to OnVoiceTaken, so both run when the voice is taken.
            voice.Stopped += () => traceSample(label + " cut off: its voice was taken");
        }

        // Pooled players hold their voice and are recycled. Others are bound and freed when done.
        if (pooled) player.Hold(mixer.Voices, voice);
        else Bind(player, mixer.Voices, voice, free: true);

        // The obstruction is in place before the first level is worked out.
        float obstruction = player.BeginObstruction(mixer.Obstruction, retraced);
        if (obstruction > 0f) TraceObstruction?.Invoke(name ?? "sample", obstruction);

        // Worked out before Play so that the first audible frame already has its gains, and so the
        // trace line below can read Channels.
        player.UpdateLevel();

        if (TraceSample is {} trace) trace($"{name ?? "sample"} ({group}, listener {distance:0.0} m) started{(serialised ? " paused" : "")} "
                + $"({mixer.Voices.Playing3D}/{mixer.Voices.Capacity3D} 3D voices; gain {player.Gain:0.000}, left {player.Channels.Item1:0.000}, right {player.Channels.Item2:0.000})");
        // The reverb player hears of the sample before playback begins.
        EnvironmentReverbPlayer.SampleStarting(player);
        player.Play();

        // The pooled player's tracking lasts until LetGo's Untrack, across its reuse. Looping
        // sounds don't end the mode.
        if (pooled) SoundModeGate.TrackUntilUntracked(player, group, mixer.Modes, oneShot: !loop, label: name);
        else SoundModeGate.Track(player, group, mixer.Modes, oneShot: !loop, label: name);

        return player;
    }

    /// <summary>Plays a sample to the listener, with no attenuation, pan or obstruction. See
    /// <see cref="Play3D"/> for the <paramref name="volume"/>, <paramref name="name"/> and
    /// <paramref name="mixer"/> notes.</summary>
    /// <returns>The player, or null when no stream could be made or the mixer refused a
    /// voice.</returns>
    public static AudioStreamPlayer Play2D(Node parent, SoundFile sound, SoundMixer mixer,
                                           SoundGroup group, int volume = 127,
                                           string name = null, bool loop = false)
    {
        // Listener-relative samples skip the channel and distance checks. Only a missing stream
        // drops them silently.
        AudioStream stream = loop ? SoundStreams.Looping(sound) : SoundStreams.From(sound, false);
        if (stream is null) return null;

        mixer ??= Fallback;
        bool serialised = mixer.Modes.StartsPaused(group);
        SoundVoice voice = mixer.Voices.TryStart(group, positional: false, owned: false, shielded: false);
        if (voice is null)
        {
            TraceSample?.Invoke(
                $"{name ?? "2D sample"} ({group}, 2D) dropped: "
                + $"no voice ({mixer.Voices.PlayingIn(group)}/{mixer.Group(group).MaxPlaying} in its group, {mixer.Voices.Playing2D}/{mixer.Voices.Capacity2D} 2D)");
            return null;
        }

        var player = new AudioStreamPlayer
        {
            Stream = stream,
            VolumeDb = SoundStreams.Db(mixer.SampleGain(group, volume, false)),
            PitchScale = SoundMixer.PitchFactor(sound.SampleRate, mixer.Group(group).PlaybackVariance, Random),
            ProcessMode = Node.ProcessModeEnum.Always,
        };
        parent.AddChild(player);
        SoundPlayers.Track(player, SoundPlayerKind.Sample2D);
        Bind(player, mixer.Voices, voice, free: true);
        player.Play();

        SoundModeGate.Track(player, group, mixer.Modes, oneShot: !loop, label: name ?? "2D sample");

        if (TraceSample is {} trace)
        {
            string label = $"{name ?? "2D sample"} ({group}, 2D {(loop ? "loop" : "fire-and-forget")})";
            trace($"{label} started{(serialised ? " paused" : "")} ({mixer.Voices.PlayingIn(group)}/{mixer.Group(group).MaxPlaying} in its group)");
            voice.Stopped += () => trace(label + " cut off: its voice was taken");
            player.Finished += () => trace(label + " ended");
        }

        return player;
    }

    /// <summary>Ties <paramref name="player"/> to its mixer <paramref name="voice"/>. When the
    /// voice is taken, the player stops and, if <paramref name="free"/> is set, is freed. When the
    /// player leaves the tree or finishes, the voice goes back to <paramref name="voices"/>, and a
    /// finished player is freed if <paramref name="free"/> is set.</summary>
    public static void Bind(Node player, SoundVoices voices, SoundVoice voice, bool free)
    {
        voice.Stopped += () =>
        {
            // The player may be freed before the mixer takes its voice back.
            if (!GodotObject.IsInstanceValid(player)) return;
            // Called by name, so any node with a stop method can be bound, 2D or 3D.
            player.Call("stop");
            if (free) player.QueueFree();
        };
        player.TreeExiting += () => voices.Release(voice);
        // Connected by signal name because Node has no typed Finished event.
        player.Connect("finished", Callable.From(() =>
        {
            voices.Release(voice);
            if (free) player.QueueFree();
        }));
    }
}
