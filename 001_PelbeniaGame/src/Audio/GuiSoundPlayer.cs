using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Plays guisounds.2da rows as UI sounds: a <see cref="GuiControlNode"/> fires
/// <see cref="GuiControlNode.SoundRequested"/> with a row index and the row's
/// sound plays here. A UI sound is never 3D-positioned: each row gets a plain
/// <see cref="AudioStreamPlayer"/>, made on first request and kept, whose
/// playing holds a voice in the Gui group.
/// </summary>
public partial class GuiSoundPlayer : Node
{
    /// <summary>What a row needs to play: the decoded sample, the 2D player
    /// it is bound to and the voice it holds — all resolved once and
    /// kept.</summary>
    private sealed class Row
    {
        public required int Index;
        public required string ResRef;
        public required SoundFile Sound;
        public required AudioStreamPlayer Player;
        /// <summary>The group voice one playing of the row holds
        /// (<see cref="OwnedSampleHandle"/>); a click already sounding just
        /// rewinds.</summary>
        public required OwnedSampleHandle Voice;
        public required string Label;
    }

    /// <summary>Rolls the pitch variance fresh for every play.</summary>
    private static readonly Random Random = new();

    /// <summary>Row -> its player and decoded sample, made on first
    /// request; a row whose resref is blank or decodes to nothing caches a
    /// null so it is not retried on every request.</summary>
    private readonly Dictionary<int, Row?> _rows = new();

    private GameData _data = null!;
    private SoundMixer _mixer = null!;

    /// <param name="data">The game data: the guisounds table and the samples
    /// the rows resolve to.</param>
    /// <param name="mixer">The routing, gain and group limits.</param>
    public void Initialize(GameData data, SoundMixer mixer)
    {
        _data = data;
        _mixer = mixer;
        // Always processing, so a menu click sounds while the game is paused.
        ProcessMode = ProcessModeEnum.Always;
        GuiControlNode.SoundRequested += Play;
    }

    /// <summary>A module switch: drop the rows (their samples were resolved
    /// against the previous game data) and take the new game data.</summary>
    public void Rebind(GameData data)
    {
        _data = data;
        // Rows made from the old data would keep its samples, so the next request for each index
        // rebuilds its row.
        _rows.Clear();
    }

    /// <summary>
    /// The event is static, so without this it keeps a reference to this node and calls Play after
    /// the node leaves the tree.
    /// </summary>
    public override void _ExitTree() => GuiControlNode.SoundRequested -= Play;

    /// <summary>Plays row <c>index</c>'s sound on the voice the request
    /// wins.</summary>
    private void Play(int index)
    {
        // A cached null counts as found, so a row with no sound is resolved only once. Any other
        // miss builds the row and stores it, even when MakeRow gives null.
        if (!_rows.TryGetValue(index, out Row? row))
            _rows[index] = row = MakeRow(index);
        if (row is null) return;

        AudioStreamPlayer player = row.Player;
        SampleStart start = row.Voice.Start();
        switch (start)
        {
            case SampleStart.Dropped:
                Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned) dropped: no voice " +
                    $"({_mixer.Voices.PlayingIn(SoundGroup.Gui)}/{_mixer.Group(SoundGroup.Gui).MaxPlaying} in its group, " +
                    $"{_mixer.Voices.Playing2D}/{_mixer.Voices.Capacity2D} 2D)");
                return;
            // A rewind restarts the same player in place. Volume and pitch keep what the last full
            // start set, so the variance is not rolled again.
            case SampleStart.Rewound:
                player.Play();
                SoundModeGate.Started(player, SoundGroup.Gui, _mixer.Modes, oneShot: true, row.Label);
                Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned) rewound");
                return;
            default:
                // Gain through the Gui group's own limit.
                player.VolumeDb = SoundStreams.Db(_mixer.SampleGain(SoundGroup.Gui, 127, positional: false));
                // The sample's rate against the output, with the group's
                // playback variance rolled fresh.
                player.PitchScale = SoundMixer.PitchFactor(row.Sound.SampleRate, _mixer.Group(SoundGroup.Gui).PlaybackVariance, Random);
                player.Play();
                SoundModeGate.Started(player, SoundGroup.Gui, _mixer.Modes, oneShot: true, row.Label);

                Samples.TraceSample?.Invoke($"guisounds row {index} {row.ResRef} (Gui, 2D owned, {row.Sound.Duration:0.00} s, {row.Sound.SampleRate} Hz, {row.Sound.Channels} ch) started " +
                    $"({_mixer.Voices.PlayingIn(SoundGroup.Gui)}/{_mixer.Group(SoundGroup.Gui).MaxPlaying} in its group" +
                    $"{(row.Voice.Shielded ? "; shielded from its Interrupt" : "")})");
                return;
        }
    }

    /// <summary>Decodes row <c>index</c>'s sound and builds its 2D
    /// player; null when there is no sound or no decodable
    /// sample.</summary>
    private Row? MakeRow(int index)
    {
        string resRef = _data.Get2DA("guisounds").GetString(index, "soundresref");

        if (string.IsNullOrEmpty(resRef)) return null;
        SoundFile? sound = _data.TryReadSample(resRef);
        AudioStream? stream = sound is not null ? SoundStreams.From(sound) : null;
        // A sample that reads but yields no stream is cached as null, the same as a blank resref.
        if (sound is null || stream is null) return null;

        var player = new AudioStreamPlayer { Stream = stream, Name = $"GuiSound{index}" };
        // As a child, the player is freed with this node.
        AddChild(player);
        SoundPlayers.Track(player, SoundPlayerKind.Gui);
        var row = new Row
        {
            Index = index, ResRef = resRef, Sound = sound, Player = player, Label = $"guisounds row {index} {resRef}",
            Voice = new OwnedSampleHandle(_mixer.Voices, SoundGroup.Gui, false,
                StatusSummaryBlock.IsAlignmentSting(_data, index))
        };
        // The voice frees at the sample's end, every time it plays out.
        player.Finished += () =>
        {
            // Finished fires at the end of every play-through, so the voice each play took is
            // handed back here.
            row.Voice.Release();
            Samples.TraceSample?.Invoke($"guisounds row {row.Index} {row.ResRef} (Gui, 2D owned) ended");
        };
        // A voice taken away stops the player it belonged to.
        row.Voice.Lost += () =>
        {
            // Lost can fire after the player has been freed, and touching a freed node would
            // throw.
            if (GodotObject.IsInstanceValid(player))
            {
                player.Stop();
                // Clears any pause left on the stream, so the next Play of this row is heard
                // instead of staying paused.
                player.StreamPaused = false;
            }
            Samples.TraceSample?.Invoke($"guisounds row {row.Index} {row.ResRef} (Gui, 2D owned) cut off: its voice was taken");
        };
        // Freeing the node frees the voice with it.
        player.TreeExiting += row.Voice.Release;
        return row;
    }
}
