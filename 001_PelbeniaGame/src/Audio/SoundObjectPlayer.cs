using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;
using Godot.Bridge;

namespace Pelbenia.Game.Audio ;

/// <summary>
/// Plays a level's sound objects. Each one loops or repeats on its own timing (<see cref="SoundSequence"/>), one clip at a time, on a player of
/// its own made under this node.
/// </summary>
public partial class SoundObjectPlayer : Node3D
{
    private readonly List<Voice> _voices = [];
    private readonly Dictionary<string, AudioStream> _streams = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SoundFile> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AudioStream> _sampleStreams = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SoundFile> _sampleSounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random _random = new();
    private GameData _data = null! ;
    private SoundMixer _mixer = null! ;
    private GameWorld _world = null! ;

    /// <summary>
    /// Whether positional clips are muffled by the mixer's obstruction. On by default.
    /// </summary>
    public bool Obstructed { get; set; } = true;

    /// <summary>
    /// Sets up a voice for each of the world's sound objects and prepares the clips of those that are switched on.
    /// </summary>
    /// <param name="mixer"> The mixer to share, or null for one of its own </param>
    public void Initialize ( GameWorld world, GameData data, SoundMixer? mixer, Camera3D listener )
    {
        _world = world;
        _data = data;
        // A mixer made here is not shared with any other player, so its voices and modes only
        // arbitrate among this node's sound objects.
        _mixer = mixer ?? new SoundMixer(16, 24, null, null);
        // The node keeps processing while the tree is paused; pausing a group is done by `Hold`,
        // from the mixer's modes.
        ProcessMode = ProcessModeEnum.Always;

        foreach ( var sound in world.Objects.OfType<SoundObject>() )
        {
            var sequence = new SoundSequence(sound.Template, _random);
            var voice = new Voice
            {
                Core = sound,
                Sequence = sequence,
                Restarts = sound.Restarts
            };
            // Restarted before `FirstWait` is read, so the first wait comes from a fresh sequence.
            voice.Sequence.Restart();
            // An object that starts off keeps a wait of zero, so once switched on its first clip
            // starts on the next frame it plays.
            if ( sound.Active ) voice.Wait = voice.Sequence.FirstWait();
            _voices.Add(voice);

            if ( !sound.Active ) continue;
            bool loops = voice.Sequence.LoopsClip;
            // Fills the clip and stream caches under the same keys `StartClip` uses (sample for
            // one-shots, `|loop` when the clip loops), so the first clip needs no read.
            foreach ( string clip in sound.Template.Sounds ) Stream(clip, Sound(clip, !sound.Template.Looping), loops, !sound.Template.Looping);
        }
        // Unsubscribed in `_ExitTree`, so the world stops calling this node once it has left the
        // tree.
        _world.SoundObjectChanged += OnChanged;
    }

    public override void _ExitTree () => _world.SoundObjectChanged -= OnChanged;

    /// <summary>
    /// Follows a script's change to a sound object: switching it off fades or stops its clip, a move carries a panned player along, and a pitch
    /// change retunes a one-shot that is playing.
    /// </summary>
    private void OnChanged( SoundObject sound )
    {
        var voice = _voices.FirstOrDefault(v => v.Core == sound);
        if ( voice is null ) return;

        // Only a clip that is playing fades; an object with no player just stops starting clips.
        if ( !sound.Active && voice.Player is not null )
        {
            // `_Process` counts `FadeLeft` down to zero, and `SetVolume` scales the gain by what
            // is left.
            voice.FadeTotal = voice.FadeLeft = sound.FadeSeconds;
            if ( sound.FadeSeconds <= 0 ) StopClip(voice);
        }

        // A moved object carries its panned player along.
        if ( voice.Player is PannedPlayer3D panned ) panned.Source = ToGlobal(GameSpace.V(sound.Position));

        // A pitch change retunes the clip in flight.
        if ( sound.PitchChanges != voice.PitchChanges )
        {
            voice.PitchChanges = sound.PitchChanges;
            // `SampleRate` is zero for loops, so only a playing one-shot is retuned.
            if ( voice.Player is not null && voice.SampleRate > 0 )
            {
                float variance = sound.LastPitchChangeFixed ? sound.FixedVariance : sound.PitchVariance;
                var rate = SoundMixer.SoundObjectSetterRate(voice.SampleRate, sound.LastPitchChangeFixed, variance, _random);
                // A null rate leaves the pitch as it was.
                if ( rate is { } pitch ) switch ( voice.Player )
                {
                    case AudioStreamPlayer flat: flat.PitchScale = pitch; break;
                    case AudioStreamPlayer3D threeD: threeD.PitchScale = pitch; break;
                }
            }
        }
    }

    public override void _Process ( double delta )
    {
        using var _ = Profiler.Scope(nameof(SoundObjectPlayer));
        float seconds = (float)delta;
        var modes = _mixer.Modes;
        foreach ( var voice in _voices )
        {
            SoundObject sound = voice.Core;

            // A destroyed object's clip ends there and then.
            if ( sound.Destroyed ) { StopClip(voice); continue; }

            bool plays = modes.Plays(GroupOf(sound.Template));

            // A group its mode has switched off is paused rather than stopped, so the clip goes on from where it was once the group is back.
            if ( voice.Player is not null ) Hold(voice.Player, !plays);
            // A held voice counts down neither its wait nor its fade, so its timing stops with the
            // group.
            if ( !plays ) continue;

            // A script restarted the object: its clip is dropped and its sequence starts over at once.
            if ( sound.Active && sound.Restarts != voice.Restarts )
            {
                // The counter is only compared while the object is on, so a restart made while it
                // was off takes effect once it is switched back on.
                voice.Restarts = sound.Restarts;
                StopClip(voice);
                voice.Sequence.Restart();
                voice.Finished = false;
                voice.FirstClip = true;
                // With no wait, no player and no parking, the branch below starts the new clip in
                // this same frame.
                voice.Wait = 0;
            }

            if ( !sound.Active )
            {
                // Off, and either already stopped or out on its fade (which `OnChanged` started).
                if ( voice.Player is not null && voice.FadeTotal > 0 && ( voice.FadeLeft -= seconds ) <= 0 ) StopClip(voice);
            }
            else if ( voice.Parked )
            {
                // A clip the arbiter cut off waits for a voice to come free, then plays again.
                if ( voice.StreamVoice is { } handle && handle.Acquire() && voice.Player is AudioStreamPlayer flat )
                {
                    // `Acquire` is tried again every frame until it succeeds; only a 2D loop has a
                    // stream voice, so only it can be parked.
                    voice.Parked = false;
                    flat.Play();
                }
            }
            else if ( voice.Player is null || !IsPlaying(voice.Player) )
            {
                // A clip that has played out is let go, and the next one waits out the sequence's interval.
                if ( voice.Player is not null )
                {
                    StopClip(voice);
                    voice.Wait = voice.Sequence.NextInterval();
                }
                // A finished sequence starts nothing more until a script restarts the object.
                if ( !voice.Finished && ( voice.Wait -= seconds ) <= 0 ) StartClip(voice);
            }
            // Set every frame so the clip follows the script's volume and the fade.
            if ( voice.Player is not null ) SetVolume(voice);
        }
    }

    /// <summary>
    /// Looping and positional pick one of four groups; mode and gain are looked up per group.
    /// </summary>
    private static SoundGroup GroupOf( SoundTemplate template ) => ( template.Looping, template.Positional ) switch
    {
        (true, false) => SoundGroup.AreaWideAmbient,
        (true, true) => SoundGroup.PositionalAmbient,
        (false, false) => SoundGroup.SingleShotGlobal,
        (false, true) => SoundGroup.SingleShotPositional
    };

    /// <summary>
    /// Starts an object's next clip on a player of its own under this node. A clip that cannot start is tried again after a short wait when its
    /// clip loops, or after the sequence's interval otherwise.
    /// </summary>
    private void StartClip( Voice voice )
    {
        SoundObject sound = voice.Core;
        SoundTemplate template = sound.Template;
        bool looping = template.Looping;
        // Read before `NextClip`; this is the value that picks the short retry below.
        bool restart = !looping && voice.Sequence.LoopsClip;
        string? name = voice.Sequence.NextClip();
        // A sequence with no next clip is finished until the object is restarted.
        if ( name is null ) { voice.Finished = true; return; }
        bool loopsClip = voice.Sequence.LoopsClip;

        var clip = Sound(name, !looping);
        var stream = Stream(name, clip, loopsClip, !looping);
        if ( stream is null ) { voice.Wait = voice.Sequence.NextInterval(); return; }

        var group = GroupOf(template);
        // `VolumeAtStart` lets `SetVolume` scale later volume changes against the clip's own pick:
        // picked 100 at volume 80, then set to 40, gives 100 × 40 / 80 = 50.
        voice.ClipVolume = voice.Sequence.NextVolume(sound.Volume);
        voice.VolumeAtStart = sound.Volume;
        // Loops always play at their own rate; only one-shots get a varied pitch.
        float rate = looping ? 1 : SoundMixer.SoundObjectClipRate(clip.SampleRate, voice.FirstClip, sound.PitchVariance, sound.FixedVariance, _random);
        voice.SampleRate = looping ? 0 : clip.SampleRate;
        // Synced here so `OnChanged` retunes only for pitch changes made after the clip started.
        voice.PitchChanges = sound.PitchChanges;

        Node player;
        if ( template.Positional && looping )
        {
            // A positional loop is streamed on a unit of its own, with the template's range.
            player = new PositionalStreamPlayer
            {
                Stream = stream,
                FullVolumeDistance = template.MinDistance,
                SilentDistance = Math.Max(template.MinDistance, template.MaxDistance),
                Obstruction = Obstructed ? _mixer.Obstruction : null,
                Voice = new StreamVoiceHandle(_mixer.Voices, group, looping: true)
            };
            if ( _world.Trace )
            {
                string tag = sound.Tag;
                ( (PositionalStreamPlayer)player ).ObstructionChanged = value
                    => ConsoleLog.Print($"[trace] obstruction {tag}: {value:0.##} (×{Math.Max(0, 1 - value):0.##})");
                ( (PositionalStreamPlayer)player ).Trace = what => ConsoleLog.Print($"[trace] sound object {tag} stream {what}");
            }
            AddChild(player);
            ( (PositionalStreamPlayer)player ).Source = ToGlobal(GameSpace.V(sound.Position));
        }
        else if ( template.Positional )
        {
            var levelledPlayer = new LevelledPlayer3D
            {
                Stream = stream,
                FullVolumeDistance = template.MinDistance,
                SilentDistance = Math.Max(template.MinDistance, template.MaxDistance),
                PitchScale = rate,
                OneShot = !loopsClip
            };
            if ( _world.Trace )
            {
                string tag = sound.Tag;
                levelledPlayer.Trace = what => ConsoleLog.Print($"[trace] sound object {tag}: {name} {what}");
            }
            AddChild(levelledPlayer);
            levelledPlayer.Source = ToGlobal(GameSpace.V(sound.Position));
            player = levelledPlayer;

            // A clip the voices cannot take from where the listener is is not started; the object tries again later.
            if ( !SoundVoices.CanStart3D(clip.Channels, levelledPlayer.ListenerDistance(), levelledPlayer.SilentDistance) )
            {
                levelledPlayer.QueueFree();
                // The clip was never heard, so the next try is treated as the first again.
                voice.FirstClip = true;
                voice.Wait = restart ? .25f : voice.Sequence.NextInterval();
                return;
            }
        }
        else
        {
            // A 2D sound goes to the bed, at the clip's rate.
            var flat = new AudioStreamPlayer { Stream = stream, PitchScale = rate };
            SurroundRouting.RouteBed(flat);
            player = flat;
            AddChild(player);
            SoundPlayers.Track(flat, SoundPlayerKind.Object2D);
        }

        // A one-shot takes a voice from the mixer for each clip; with none free it sits the clip out.
        if ( !looping )
        {
            var handle = _mixer.Voices.TryStart(group, template.Positional, owned: true, shielded: false);
            // The player is already under this node, so it is freed here.
            if ( handle is null ) { player.QueueFree(); voice.Wait = restart ? .25f : voice.Sequence.NextInterval(); return; }
            Samples.Bind(player, _mixer.Voices, handle, false);
            // Cleared only once the clip has a voice, so a clip that could not start still counts
            // as the first.
            voice.FirstClip = false;
        }

        if ( _world.Trace ) ConsoleLog.Print($"[trace] sound object {sound.Tag}: {name}{( loopsClip ? " (loop)" : "" )}{( !looping && rate != 1 ? $" rate ×{rate:0.###}" : "" )}");

        // Set only after every way of not starting has returned, so `Player` never points at a
        // player freed by a failed start.
        voice.Player = player;
        if ( player is LevelledPlayer3D levelled && Obstructed )
        {
            string tag = sound.Tag;
            var trace = _world.Trace ? new Action<float>(value => ConsoleLog.Print($"[trace] obstruction {tag}: {value:0.##} (×{1 - value:0.##})")) : null;
            float level = levelled.BeginObstruction(_mixer.Obstruction, retraced: true, trace);
            trace?.Invoke(level);
        }
        // Set before playing, so the clip does not begin at the player's default level.
        SetVolume(voice);
        // A positional loop brought its stream voice with it and is started by `Start`.
        if ( player is PositionalStreamPlayer open ) { open.Start(); return; }
        if ( looping )
        {
            // A 2D loop holds a stream voice for as long as it plays; one it cannot get leaves the clip parked until a voice is free.
            var handle = new StreamVoiceHandle(_mixer.Voices, group, looping: true);
            voice.StreamVoice = handle;

            var flatPlayer = (AudioStreamPlayer)player;
            // The stream voice is given back however the player leaves the tree, including through
            // `StopClip`.
            flatPlayer.TreeExiting += handle.Release;

            // Cut off by the arbiter - kept out until a voice is free again (`Parked`).
            handle.Lost += () =>
            {
                // A stream voice that has since been replaced, or a player already freed, is
                // ignored.
                if ( voice.StreamVoice != handle || !GodotObject.IsInstanceValid(flatPlayer) ) return;
                flatPlayer.Stop();
                // Cleared so a parked player is not taken for one paused mid-clip by `Hold` or
                // `IsPlaying`.
                flatPlayer.StreamPaused = false;
                voice.Parked = true;
            };
            if ( handle.Acquire() ) flatPlayer.Play();
            else voice.Parked = true;
            return;
        }
        if ( player is LevelledPlayer3D separationReverb ) EnvironmentReverbPlayer.SampleStarting(separationReverb);

        // Called by name so one call starts either kind of player left here.
        player.Call("play");
    }

    /// <summary>
    /// Sets a clip's gain from the object's volume, scaled for its group, and from its fade once the object has been switched off.
    /// </summary>
    private void SetVolume( Voice voice )
    {
        SoundObject sound = voice.Core;
        SoundTemplate template = sound.Template;
        var group = GroupOf(template);
        // Never divides by zero when the object started at volume zero, and stays within 0 to 127.
        int volume = Math.Clamp(voice.ClipVolume * sound.Volume / Math.Max(1, voice.VolumeAtStart), 0, 127);
        float scaleFor = _mixer.ScaleFor(group, template.Positional);
        float gain = template.Looping
            ? _mixer.StreamGain(group, volume, scaleFor)
            : _mixer.SoundObjectSampleGain(group, volume, template.Positional, scaleFor);
        // A linear fade that applies only while the object is off: two seconds in all with half a
        // second left gives ×0.25.
        if ( voice is { FadeTotal: > 0 } fading && !sound.Active ) gain *= Math.Clamp(fading.FadeLeft / fading.FadeTotal, 0, 1);

        switch ( voice.Player )
        {
            case PositionalStreamPlayer stream:
                stream.Gain = gain;
                stream.UpdateLevel();
                break;
            case LevelledPlayer3D levelled:
                levelled.Gain = gain;
                levelled.UpdateLevel();
                break;
            case AudioStreamPlayer flat:
                flat.VolumeDb = SoundStreams.Db(gain);
                break;
        }
    }

    /// <summary>Whether a clip's player is playing or paused mid-clip.</summary>
    private static bool IsPlaying( Node player ) => player switch
    {
        PositionalStreamPlayer stream => stream.Active,
        AudioStreamPlayer3D threeD => threeD.Playing || threeD.StreamPaused,
        AudioStreamPlayer flat => flat.Playing || flat.StreamPaused,
        _ => false
    };

    private static void Hold( Node player, bool paused )
    {
        if ( player is PositionalStreamPlayer stream ) stream.Held = paused;
        // Only a player that is playing or paused mid-clip is touched, so a stopped one is never
        // marked paused.
        if ( player is AudioStreamPlayer3D threeD ) { if ( threeD.Playing || threeD.StreamPaused ) threeD.StreamPaused = paused; return; }
        if ( player is AudioStreamPlayer flat && ( flat.Playing || flat.StreamPaused ) ) flat.StreamPaused = paused;
    }

    private static void StopClip( Voice voice )
    {
        // The player may already have been freed elsewhere.
        if ( voice.Player is not null && GodotObject.IsInstanceValid(voice.Player) ) voice.Player.QueueFree();
        voice.Player = null;
        voice.StreamVoice?.Release();
        voice.StreamVoice = null;
        voice.Parked = false;
        // Clears any fade, so a later switch-off starts from a full level.
        voice.FadeTotal = voice.FadeLeft = 0;
    }

    private SoundFile Sound( string clip, bool sample ) =>
        ( sample ? _sampleSounds : _sounds ).TryGetValue(clip, out var sound) ? sound :
        ( sample ? _sampleSounds : _sounds )[clip] = sample ? _data.TryReadSample(clip) : _data.TryReadSound(clip);

    private AudioStream? Stream( string clip, SoundFile? sound, bool loop, bool sample )
    {
        var streams = sample ? _sampleStreams : _streams;
        // The `|loop` key keeps a clip's looping and one-shot streams apart.
        string key = loop ? clip + "|loop" : clip;
        return streams.TryGetValue(key, out var stream) ? stream : streams[key] = SoundStreams.From(sound, loop);
    }

    /// <summary>One sound object's playing state.</summary>
    private sealed class Voice
    {
        public required SoundObject Core;
        public required SoundSequence Sequence;
        public Node? Player;
        public int ClipVolume = 127;
        /// <summary>
        /// `Restarts` is always overwritten from the object in `Initialize`.
        /// </summary>
        public int VolumeAtStart = 127, Restarts = -1;
        public float Wait, FadeLeft, FadeTotal;

        /// <summary>Whether the next clip is the first since the sequence started over.</summary>
        public bool FirstClip = true;
        public bool Finished;

        /// <summary>A 2D loop only - the stream voice it holds, and whether the arbiter has cut it off in the meantime.</summary>
        public StreamVoiceHandle? StreamVoice;
        public bool Parked;

        /// <summary>One-shot only - the clip's sample rate, for retuning it on a pitch change; and the pitch changes already seen.</summary>
        public int SampleRate, PitchChanges;
    }
}

/// <summary>
/// Keeps track of the players made for sounds, for the trace's count of what is playing and of the loudest of them.
/// </summary>
public static class SoundPlayers
{
    public static bool Enabled { get; set; }

    /// <summary>Called once for each player made; the list is pruned of freed players as it grows.</summary>
    public static void Track( Node player, SoundPlayerKind kind )
    {
        // Players made while tracking is off never appear in the counts, even after it is switched
        // on.
        if ( !Enabled ) return;
        Players.Add(new Entry(player, kind));

        if ( Players.Count >= _pruneAt )
        {
            Prune();
            // The threshold never drops below 256 and doubles with what is left after pruning: 300
            // live players move the next prune to 600.
            _pruneAt = Math.Max(256, Players.Count * 2);
        }
    }

    /// <summary>Drops the players that have been freed.</summary>
    private static void Prune() => Players.RemoveAll(e => !GodotObject.IsInstanceValid(e.Player));

    /// <summary>How many tracked players are playing right now.</summary>
    public static int CountPlaying()
    {
        Prune();
        int count = 0;
        foreach ( var entry in Players ) if ( Level(entry) is not null ) count++;
        return count;
    }

    /// <summary>
    /// The loudest few tracked players, for the trace: name, kind and level of each, and for a panned player its channel levels and its distance
    /// from the listener.
    /// </summary>
    public static string Loudest( int count, Vector3? listener )
    {
        Prune();

        Ranked.Clear();
        // `Ranked` holds indices into `Players`, which stay valid because nothing prunes between
        // here and the output.
        for ( int i = 0; i < Players.Count; i++ )
            if ( Level(Players[i]) is { } level && level > 3e-5f ) Ranked.Add(( level, i ));

        if ( Ranked.Count == 0 ) return "none";
        Ranked.Sort(( a, b ) => b.Level.CompareTo(a.Level));

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var text = new System.Text.StringBuilder();
        for ( int i = 0; i < Ranked.Count && i < count; i++ )
        {
            var ( level, index ) = Ranked[i];
            var entry = Players[index];
            if ( i > 0 ) text.Append(',');
            text.Append(Name(entry.Player)).Append('/').Append(KindName(entry.Kind)).Append('/').Append(Db(level).ToString("0.0", culture)).Append("dB");
            if ( entry.Player is PannedPlayer3D pannedPlayer )
            {
                var ( left, right ) = pannedPlayer.Channels;
                text.Append('/').Append(Db(left).ToString("0", culture)).Append(':').Append(Db(right).ToString("0", culture));
                if ( listener is { } meAt ) text.Append('/').Append(meAt.DistanceTo(pannedPlayer.Source).ToString("0.0", culture)).Append('m');
            }
        }
        // `Ranked` is one buffer shared by every call, cleared before and after use.
        Ranked.Clear();
        return text.ToString();
    }

    /// <summary>A tracked player's current level, or null when it is not playing.</summary>
    private static float? Level( Entry entry ) => entry.Player switch
    {
        AudioStreamPlayer { Playing: false } => null,
        AudioStreamPlayer player when entry.Kind == SoundPlayerKind.Reverb => EnvironmentReverbPlayer.Instance is var reverb and not null ? reverb.OutputPeak : null,
        AudioStreamPlayer { StreamPaused: true } => null,
        AudioStreamPlayer player => Mathf.DbToLinear(player.VolumeDb),
        PannedPlayer3D player when player.Playing && !player.StreamPaused => player.Level,
        AudioStreamPlayer3D { Playing: false } => null,
        AudioStreamPlayer3D { StreamPaused: true } => null,
        AudioStreamPlayer3D player => Mathf.DbToLinear(player.VolumeDb),
        _ => null
    };

    /// <summary>
    /// The name of the sound behind the player's stream, or the node's own name when there is no
    /// such sound or its name is empty.
    /// </summary>
    private static string Name( Node player ) => SoundStreams.SourceOf(player switch
    {
        AudioStreamPlayer sample => sample.Stream,
        AudioStreamPlayer3D sample => sample.Stream,
        _ => null
    })?.Sound.Name is { Length: > 0 } named ? named : player.Name.ToString();

    private static string KindName( SoundPlayerKind kind ) => kind switch
    {
        SoundPlayerKind.Sample3D => "3d",
        SoundPlayerKind.Stream3D => "stream3d",
        SoundPlayerKind.Sample2D => "2d",
        SoundPlayerKind.Object2D => "object2d",
        SoundPlayerKind.Bed => "bed",
        SoundPlayerKind.Music => "music",
        SoundPlayerKind.Stinger => "stinger",
        SoundPlayerKind.Voice => "voice",
        SoundPlayerKind.Gui => "gui",
        SoundPlayerKind.Reverb => "reverb",
        _ => "movie"
    };

    private static float Db( float linear ) => Core.Audio.SpeakerChecks.Db(linear);

    /// <summary>The tracked players, pruned by a scan rather than by a signal per player.</summary>
    private static readonly List<Entry> Players = new();
    private static readonly List<(float Level, int Index)> Ranked = new();
    private static int _pruneAt = 256;

    private readonly struct Entry
    {
        public readonly Node Player;
        public readonly SoundPlayerKind Kind;

        public Entry( Node player, SoundPlayerKind kind )
        {
            Player = player;
            Kind = kind;
        }
    }
}
