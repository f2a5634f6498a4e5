/*
 * Plays interface sounds by row index from the "guisounds" table whenever a GUI control raises its
 * sound request. Each index gets a Row on first use: a child AudioStreamPlayer plus a voice handle
 * owned from the mixer's Gui group. The row is then cached and reused for later plays. Initialize
 * must run before any request arrives, because Play and MakeRow read the stored data and mixer.
 * Whether a request is dropped, replays the existing player, or starts fresh with new volume and
 * pitch depends on what the voice handle's Start returns.
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Game.Gui;
using Godot;
using GameData = Pelbenia.Core.Game.GameData;

namespace Pelbenia.Game.Audio;

public partial class GuiSoundPlayer : Node {
    /// <summary>
    /// Keyed by guisounds row index; a null entry records a row that could not be built, so later
    /// requests return at once without re-reading the table.
    /// </summary>
    private readonly Dictionary<int, Row> _rows = [];
    private static readonly Random Random = new();
    private GameData _data = null!;
    private SoundMixer? _mixer;

    public void Initialize(GameData data, SoundMixer mixer) {
        _data = data;
        _mixer = mixer;
        // GUI sounds keep playing while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        GuiControlNode.SoundRequested += Play;
    }

    // A new game builds a new GameData; the rows cached against the old one's sound files would otherwise replay after a load.
    public void Rebind(GameData data) {
        _data = data;
        _rows.Clear();
    }

    public override void _ExitTree() {
        // The event is static, so unsubscribing here stops it calling Play on a node that has left
        // the tree.
        GuiControlNode.SoundRequested -= Play;
    }

    private void Play(int index) {
        if (!_rows.TryGetValue(index, out var row)) {
            // Built once per index, and a null result is cached too.
            _rows[index] = row = MakeRow(index);
        }

        if (row == null) {
            return;
        }

        var player = row.Player;
        // Dropped means no voice was free in the Gui group or the 2D pool, so nothing plays.
        // Rewound replays the player with the volume and pitch it already has. Any other result
        // falls through to a fresh start.
        switch (row.Voice.Start()) {
            case SampleStart.Dropped:
                Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned) dropped: no voice " +
                                            $"({_mixer!.Voices.PlayingIn(SoundGroup.Gui)}/{_mixer.Group(SoundGroup.Gui).MaxPlaying} in its group, " +
                                            $"{_mixer.Voices.Playing2D}/{_mixer.Voices.Capacity2D} 2D)");
                return;
            case SampleStart.Rewound:
                player.Play();
                SoundModeGate.Started(player, SoundGroup.Gui, _mixer!.Modes, true, row.Label);
                Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned) rewound");
                return;
        }

        player.VolumeDb = SoundStreams.Db(_mixer!.SampleGain(SoundGroup.Gui));
        // Pitch comes from the sample rate, the group's playback variance and a fresh random draw,
        // so repeated clicks vary slightly.
        player.PitchScale = SoundMixer.PitchFactor(row.Sound.SampleRate, _mixer.Group(SoundGroup.Gui).PlaybackVariance, SoundMixer.Rand(Random));
        player.Play();
        SoundModeGate.Started(player, SoundGroup.Gui, _mixer!.Modes, true, row.Label);
        Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned, {row.Sound.Duration:0.00} s, " +
                                    $"{row.Sound.SampleRate} Hz, {row.Sound.Channels} ch) started " +
                                    $"({_mixer!.Voices.PlayingIn(SoundGroup.Gui)}/{_mixer.Group(SoundGroup.Gui).MaxPlaying} in its group" +
                                    $"{(row.Voice.Shielded ? "; shielded from its Interrupt" : "")})");
    }

    private Row? MakeRow(int index) {
        var resRef = _data.Get2DA("guisounds").GetString(index, "soundresref");
        SoundFile? sound;
        AudioStream? stream;
        // An empty resref, an unreadable sample or a failed stream conversion each yield null.
        if (string.IsNullOrEmpty(resRef) || (sound = _data.TryReadSample(resRef)) == null ||
            (stream = SoundStreams.From(sound, false)) == null) {
            return null;
        }

        var player = new AudioStreamPlayer { Stream = stream, Name = $"GuiSound{index}" };
        // Adding the player as a child ties its lifetime to this node, and its TreeExiting hook
        // below releases the voice.
        AddChild(player);
        var row = new Row { Index = index, ResRef = resRef, Sound = sound, Player = player,
                            Label = $"guisounds row {index} {resRef}",
                            Voice = new OwnedSampleHandle(_mixer!.Voices, SoundGroup.Gui, false,
                                                          Pelbenia.Core.World.StatusSummaryBlock.IsAlignmentSting(_data, index)) };
        player.Finished += () => {
            // Releasing on Finished frees the voice so the group and 2D counts in the trace lines
            // fall back.
            row.Voice.Release();
            Samples.TraceSample?.Invoke($"guisounds row {row.Index} {row.ResRef} (Gui, 2D owned) ended");
        };
        // A new play took this voice: stop the player and say so
        row.Voice.Lost += () => {
            if (GodotObject.IsInstanceValid(player)) {
                player.Stop();
                player.StreamPaused = false;
            }
            Samples.TraceSample?.Invoke($"guisounds row {row.Index} {row.ResRef} (Gui, 2D owned) cut off: its voice was taken");
        };
        // The player leaving the tree must not leave the voice marked as playing
        player.TreeExiting += row.Voice.Release;
        return row;
    }

    private sealed class Row {
        public required int Index;
        public required string ResRef;
        public required SoundFile Sound;
        public required AudioStreamPlayer Player;
        public required OwnedSampleHandle Voice;
        public required string Label; // "guisounds row {Index} {ResRef}": cached so the gate's log lines don't re-format it per play
    }
}
