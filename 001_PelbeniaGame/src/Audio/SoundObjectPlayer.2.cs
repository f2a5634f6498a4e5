using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// Plays the level's sound objects. Each object either sounds a looping stream
/// or plays sample clips, one after another, separated by its sequence's
/// intervals. A restart begins the sequence again from the top.
public partial class SoundObjectPlayer : Node3D
{
    private readonly List<Voice> _voices = new();
    private GameData _data;

    // Decoded audio is cached per clip, separately for sounds and samples.
    private readonly Dictionary<string, AudioStream> _streams = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SoundFile> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AudioStream> _sampleStreams = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SoundFile> _sampleSounds = new(StringComparer.OrdinalIgnoreCase);

    // Clip choices, volumes and pitch variance are all drawn from here.
    private readonly Random _random = new();
    private SoundMixer _mixer;
    private GameWorld _world;

    /// Whether positional clips are muffled by obstructions.
    public bool Obstructed { get; set; } = true;

    public void Initialize(GameWorld world, GameData data, SoundMixer mixer, Camera3D listener)
    {
        // Sound objects keep being processed while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _world = world;
        _data = data;

        // Sound objects may play without a mixer handed in, so there is always one.
        _mixer = mixer ?? new SoundMixer();

        foreach (var sound in world.Objects.OfType<SoundObject>())
        {
            var voice = new Voice
            {
                Core = sound,
                Sequence = new SoundSequence(sound.Template, _random),
                Restarts = sound.Restarts
            };
            voice.Sequence.Restart();
            // An inactive object gets no wait here. When it turns active, its wait stays at zero
            // and its first clip starts on the next frame.
            if (sound.Active) voice.Wait = voice.Sequence.FirstWait();
            _voices.Add(voice);

            // The clips of active objects are read and decoded up front so a
            // clip never waits on the disk when it starts.
            if (!sound.Active) continue;
            bool looping = voice.Sequence.LoopsClip;
            foreach (string clip in sound.Template.Sounds)
                Stream(clip, Sound(clip, !sound.Template.Looping), looping, !sound.Template.Looping);
        }

        world.SoundObjectChanged += OnChanged;
    }

    /// <summary>
    /// Unsubscribing keeps the world from calling back into a node that has left the tree.
    /// </summary>
    public override void _ExitTree()
        => _world.SoundObjectChanged -= OnChanged;

    private void OnChanged(SoundObject sound)
    {
        var voice = _voices.FirstOrDefault(v => v.Core == sound);
        if (voice is null) return;
        if (!sound.Active && voice.Player is not null)
        {
            // A deactivated object fades its clip out over its fade time;
            // zero stops it at once.
            voice.FadeTotal = voice.FadeLeft = sound.FadeSeconds;
            // When FadeSeconds is positive, _Process counts FadeLeft down and SetVolume scales the
            // level by FadeLeft / FadeTotal. With a fade of 2 s and 0.5 s left, the clip plays at
            // a quarter of its level.
            if (sound.FadeSeconds <= 0f) StopClip(voice);
        }

        // The placement is re-read so a moving object is followed.
        if (voice.Player is PannedPlayer3D panned)
            panned.Source = ToGlobal(GameSpace.V(sound.Position));

        // A pitch change re-rates the running clip from its file's sample rate.
        if (sound.PitchChanges != voice.PitchChanges)
        {
            voice.PitchChanges = sound.PitchChanges;
            // Only samples that are playing are re-rated, since a SampleRate of zero marks a
            // stream. A null rate from the mixer leaves the pitch as it is.
            if (voice.Player is not null && voice.SampleRate > 0
                && SoundMixer.SoundObjectSetterRate(voice.SampleRate, sound.LastPitchChangeFixed,
                    sound.LastPitchChangeFixed ? sound.FixedVariance : sound.PitchVariance,
                    SoundMixer.Rand(_random)) is { } rate)
                switch (voice.Player)
                {
                    case AudioStreamPlayer flat: flat.PitchScale = rate; break;
                    case AudioStreamPlayer3D placed: placed.PitchScale = rate; break;
                }
        }
    }

    public override void _Process(double delta)
    {
        using var __p = Profiler.Scope("SoundObjectPlayer");
        float seconds = (float)delta;
        var modes = _mixer.Modes;

        foreach (var voice in _voices)
        {
            var sound = voice.Core;

            if (sound.Destroyed) { StopClip(voice); continue; }

            // A switched-off sound group holds its objects' clips paused and
            // their interval timers stopped until it is switched back on.
            var group = GroupOf(sound.Template);
            bool plays = modes.Plays(group);
            // Holding a clip goes through Hold, which pauses only players that are playing or
            // already paused.
            if (voice.Player is not null) Hold(voice.Player, !plays);
            // The interval timer is not counted down while the group is off.
            if (!plays) continue;

            // A restart drops the clip and begins the sequence again at the top.
            if (sound.Active && sound.Restarts != voice.Restarts)
            {
                voice.Restarts = sound.Restarts;
                StopClip(voice);
                voice.Sequence.Restart();
                voice.Finished = false;
                voice.FirstClip = true;
                voice.Wait = 0f;
            }

            if (!sound.Active)
            {
                // An inactive object's clip fades out and is stopped at the end.
                if (voice.Player is not null && voice.FadeTotal > 0f && (voice.FadeLeft -= seconds) <= 0f)
                    StopClip(voice);
            }
            else if (voice.Parked)
            {
                // A parked stream resumes once its voice is granted again.
                if (voice.StreamVoice is { } held && held.Acquire() && voice.Player is AudioStreamPlayer flat)
                {
                    voice.Parked = false;
                    flat.Play();
                }
            }
            else if (voice.Player is null || !IsPlaying(voice.Player))
            {
                // Between plays of the clip, counted down by its interval. A
                // clip that could not be sounded is waited out the same way.
                if (voice.Player is not null)
                {
                    // Stopping first releases the finished clip's node and its stream voice before
                    // the next interval is drawn.
                    StopClip(voice);
                    voice.Wait = voice.Sequence.NextInterval();
                }
                // Once the sequence has run out of clips, Finished keeps the object silent until a
                // restart clears it.
                if (!voice.Finished && (voice.Wait -= seconds) <= 0f) StartClip(voice);
            }

            if (voice.Player is not null) SetVolume(voice);
        }
    }

    /// The sound group of a template: streams or clips, positional or not.
    private static SoundGroup GroupOf(SoundTemplate template)
        => template.Looping ? (template.Positional ? SoundGroup.PanStream : SoundGroup.OverStream)
                            : template.Positional ? SoundGroup.PanClip : SoundGroup.OverClip;

    /// Plays the next clip of an object's sequence: positional streams from a
    /// PositionalStreamPlayer, positional samples from a LevelledPlayer3D, the
    /// others from a plain AudioStreamPlayer. A clip that gets no voice waits
    /// its interval out.
    private void StartClip(Voice voice)
    {
        var sound = voice.Core;
        var template = sound.Template;
        bool sample = !template.Looping;
        // A looping sample sequence retries quickly when it could not start.
        bool chain = sample && voice.Sequence.LoopsClip;
        string clip = voice.Sequence.NextClip();
        // A null clip means the sequence has no more clips to play.
        if (clip is null) { voice.Finished = true; return; }

        bool loops = voice.Sequence.LoopsClip;
        var file = Sound(clip, sample);
        var stream = Stream(clip, file, loops, sample);
        // A clip that cannot be decoded is skipped for one interval rather than retried every
        // frame.
        if (stream is null) { voice.Wait = voice.Sequence.NextInterval(); return; }
        var group = GroupOf(template);

        voice.ClipVolume = voice.Sequence.NextVolume(sound.Volume);
        voice.VolumeAtStart = sound.Volume;

        // Samples start with a randomly varied pitch; streams play at their own rate.
        float pitch = sample
            ? SoundMixer.SoundObjectClipRate(file.SampleRate, voice.FirstClip,
                sound.PitchVariance, sound.FixedVariance, SoundMixer.Rand(_random))
            : 1f;
        // Zero marks a stream, and OnChanged re-rates a clip only when this is positive.
        voice.SampleRate = sample ? file.SampleRate : 0;
        voice.PitchChanges = sound.PitchChanges;

        Node player;

        if (template.Positional && !sample)
        {
            var placed = new PositionalStreamPlayer
            {
                Stream = stream, FullVolumeDistance = template.MinDistance,
                SilentDistance = Math.Max(template.MinDistance, template.MaxDistance),
                Obstruction = Obstructed ? _mixer.Obstruction : null,
                Voice = new StreamVoiceHandle(_mixer.Voices, group, full3D: true)
            };
            if (_world.Trace)
            {
                string tag = sound.Tag;
                placed.ObstructionChanged = value => ConsoleLog.Print($"[trace] obstruction {tag}: {value:0.##} (×{Math.Max(0f, 1f - value):0.##})");
                placed.Trace = what => ConsoleLog.Print($"[trace] sound object {tag} stream {what}");
            }
            AddChild(placed);
            placed.Source = ToGlobal(GameSpace.V(sound.Position));
            player = placed;
        }
        else if (template.Positional)
        {
            var placed = new LevelledPlayer3D
            {
                Stream = stream, FullVolumeDistance = template.MinDistance,
                SilentDistance = Math.Max(template.MinDistance, template.MaxDistance),
                PitchScale = pitch,
                OneShot = !loops
            };
            if (_world.Trace)
            {
                string tag = sound.Tag;
                placed.Trace = what => ConsoleLog.Print($"[trace] sound object {tag}: {clip} {what}");
            }
            AddChild(placed);
            placed.Source = ToGlobal(GameSpace.V(sound.Position));
            player = placed;
            // A sample starts in 3D only if the voice pool allows it at the
            // listener's distance.
            if (sample && !SoundVoices.CanStart3D(file.Channels, placed.ListenerDistance(), placed.SilentDistance))
            {
                placed.QueueFree();
                voice.FirstClip = true;
                // FirstClip is set again so the retry is drawn with the first-clip pitch rule, as
                // if the sequence were only now starting.
                voice.Wait = chain ? 0.25f : voice.Sequence.NextInterval();
                return;
            }
        }
        else
        {
            var bed = new AudioStreamPlayer { Stream = stream, PitchScale = pitch };
            SurroundRouting.RouteBed(bed);
            player = bed;
            AddChild(player);
        }

        if (sample)
        {
            // A sample holds a voice for its whole length; without one it
            // waits its interval out.
            var held = _mixer.Voices.TryStart(group, positional: template.Positional, hold: true, wait: false);
            if (held is null)
            {
                player.QueueFree();
                voice.Wait = chain ? 0.25f : voice.Sequence.NextInterval();
                return;
            }
            // Ties the held voice to the player node, so the voice lasts as long as the sample
            // plays.
            Samples.Bind(player, _mixer.Voices, held);
            voice.FirstClip = false;
        }

        if (_world.Trace)
            ConsoleLog.Print($"[trace] sound object {sound.Tag}: {clip}{(loops ? " (loop)" : "")}"
                + (sample && pitch != 1f ? $" rate ×{pitch:0.###}" : ""));

        voice.Player = player;

        // The obstruction factor is cast at the start of the clip.
        if (player is LevelledPlayer3D lp && Obstructed)
        {
            void Label(float value) => ConsoleLog.Print($"[trace] obstruction {sound.Tag}: {value:0.##} (×{(1f - value):0.##})");
            // A non-null label callback lets the player report later changes to the obstruction;
            // the factor at the start is printed straight away.
            var factor = lp.BeginObstruction(_mixer.Obstruction, true, _world.Trace ? Label : null);
            if (_world.Trace) Label(factor);
        }

        SetVolume(voice);

        // A PositionalStreamPlayer takes its voice through the handle it was built with. Plain
        // streams take theirs below.
        if (player is PositionalStreamPlayer half) half.Start();
        else if (!sample)
        {
            // A stream plays only while it holds its voice; losing it parks
            // the stream until the voice is granted again.
            var voice3d = new StreamVoiceHandle(_mixer.Voices, group, full3D: true);
            voice.StreamVoice = voice3d;
            var parked = (AudioStreamPlayer)player;
            // The voice is given back when the node leaves the tree, including through QueueFree
            // in StopClip, so a freed player never keeps it held.
            parked.TreeExiting += voice3d.Release;
            voice3d.Lost += () =>
            {
                // A stopped clip's handle can still report a loss after a newer clip replaced it,
                // or after its node was freed; only the handle that is current and whose player is
                // still valid may park the voice.
                if (!ReferenceEquals(voice.StreamVoice, voice3d) || !GodotObject.IsInstanceValid(parked)) return;
                parked.Stop();
                // The pause flag is cleared so that a parked stream does not count as playing in
                // IsPlaying; it is resumed only through the Parked branch of _Process.
                parked.StreamPaused = false;
                voice.Parked = true;
            };
            if (voice3d.Acquire()) parked.Play();
            else voice.Parked = true;
        }
        else
        {
            // A 3D sample feeds the environment's reverb.
            if (player is LevelledPlayer3D placed) EnvironmentReverbPlayer.SampleStarting(placed);
            player.Call("play");
        }
    }

    /// Volume from the clip's drawn level scaled by the object's current
    /// volume, through the mixer's group gains. Positional players attenuate
    /// with distance themselves; the bed's volume is set here whole.
    private void SetVolume(Voice voice)
    {
        var sound = voice.Core;
        var template = sound.Template;
        var group = GroupOf(template);
        // Example: a clip drawn at 100 whose object was at 80 when it started and is now at 40
        // plays at 100 * 40 / 80 = 50. Max(1, ...) keeps a start volume of zero from dividing by
        // zero, and the result is clamped to 0..127.
        int level = Math.Clamp(voice.ClipVolume * sound.Volume / Math.Max(1, voice.VolumeAtStart), 0, 127);
        float gain = _mixer.ScaleFor(group, template.Positional);
        float level01 = template.Looping ? _mixer.StreamGain(group, level, gain)
            : _mixer.SoundObjectSampleGain(group, level, template.Positional, gain);
        if (voice.FadeTotal > 0f && !sound.Active) level01 *= Math.Clamp(voice.FadeLeft / voice.FadeTotal, 0f, 1f);
        switch (voice.Player)
        {
            case PositionalStreamPlayer half:
                half.Gain = level01; half.UpdateLevel();
                break;
            case LevelledPlayer3D placed:
                placed.Gain = level01; placed.UpdateLevel();
                break;
            case AudioStreamPlayer flat:
                flat.VolumeDb = SoundStreams.Db(level01);
                break;
        }
    }

    private static bool IsPlaying(Node player) => player switch
    {
        PositionalStreamPlayer half => half.Active,
        AudioStreamPlayer3D placed => placed.Playing || placed.StreamPaused,
        AudioStreamPlayer flat => flat.Playing || flat.StreamPaused,
        _ => false
    };

    private static void Hold(Node player, bool paused)
    {
        if (player is PositionalStreamPlayer half) half.Held = paused;
        // A player that never started is left alone, so setting the pause flag cannot cause it to
        // count as playing.
        if (player is AudioStreamPlayer3D placed && (placed.Playing || placed.StreamPaused)) placed.StreamPaused = paused;
        if (player is AudioStreamPlayer flat && (flat.Playing || flat.StreamPaused)) flat.StreamPaused = paused;
    }

    private static void StopClip(Voice voice)
    {
        // A node that was already freed is not freed a second time. Either way, the references are
        // cleared below.
        if (voice.Player is not null && GodotObject.IsInstanceValid(voice.Player)) voice.Player.QueueFree();
        voice.Player = null;
        voice.StreamVoice?.Release();
        voice.StreamVoice = null;
        voice.Parked = false;
        voice.FadeTotal = voice.FadeLeft = 0f;
    }

    private SoundFile Sound(string clip, bool sample)
    {
        var cache = sample ? _sampleSounds : _sounds;
        if (!cache.TryGetValue(clip, out var file))
            cache[clip] = file = sample ? _data.TryReadSample(clip) : _data.TryReadSound(clip);
        return file;
    }

    private AudioStream Stream(string clip, SoundFile sound, bool loop, bool sample)
    {
        var cache = sample ? _sampleStreams : _streams;
        // The same clip can be cached both looped and unlooped, so the loop variant gets a key of
        // its own.
        string key = loop ? clip + "|loop" : clip;
        if (!cache.TryGetValue(key, out var stream))
            cache[key] = stream = SoundStreams.From(sound, loop);
        return stream;
    }

    /// One of the voices: a sound object, the sequence it draws its clips
    /// from, and the Godot node sounding it (at most one at a time).
    private sealed class Voice
    {
        public required SoundObject Core;
        public required SoundSequence Sequence;
        public Node Player;
        public float Wait;
        public float FadeLeft;
        public float FadeTotal;
        public bool Finished;
        /// The stream voice a looping clip's playback is gated on.
        public StreamVoiceHandle StreamVoice;
        /// Whether the stream lost its voice and waits for it again.
        public bool Parked;
        /// The sample rate of the running clip's file: the basis of a pitch change.
        public int SampleRate;
        /// The object's pitch change counter at the last check of it.
        public int PitchChanges;
        /// The clip's drawn volume.
        public int ClipVolume = 127;
        /// The object's volume when the clip started.
        public int VolumeAtStart = 127;
        /// The object's restart counter at the last check of it.
        public int Restarts = -1;
        /// Whether the next clip is the first of the sequence.
        public bool FirstClip = true;
    }
}
