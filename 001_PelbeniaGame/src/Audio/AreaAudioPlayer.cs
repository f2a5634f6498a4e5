using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Audio;

/// Area music and ambience through Godot's AudioStreamPlayer nodes: the track, the stinger, the looping ambient bed, the mini-game music, the dialog track and the credits music.
///
/// The decisions are made in Core (AreaMusic and SoundMixer); this node only drives the streams and maps the mixer's modes, gains and voices onto them.
public partial class AreaAudioPlayer : Node, IAreaMusicOutput, ICreditsMusic
{
    /// The six streams, each a child AudioStreamPlayer holding a stream voice of the mixer while it plays.
    private readonly Stream[] _all = new Stream[6];

    private GameData _data;
    private SoundMixer _mixer;
    private AreaMusic _music;                         // the rolls, the timers and the track/stinger state machine
    private Stream _track, _stinger, _ambient, _miniGame, _dialogTrack, _credits;
    private int _ambientVolume = 127;                 // the ambient bed's volume, set with PlayAmbient and SetAmbientVolume

    /// <param name="data">The game's resource context.</param>
    /// <param name="mixer">The mixer whose modes and volumes this drives.</param>
    /// <param name="music">The area music whose streams this plays; its streams are read ahead here.</param>
    public void Initialize(GameData data, SoundMixer mixer, AreaMusic music)
    {
        _data = data;
        _mixer = mixer;
        _music = music;
        // The child players are also set to Always, so they keep running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;             // the music runs on under the pause menu
        _track = Add("Music", SoundGroup.Music);
        _stinger = Add("Stinger", SoundGroup.MusicStingers);
        _ambient = Add("Ambient", SoundGroup.AreaWideAmbient);
        // This is done before the ambient bed is first played, so the bed's player is routed from
        // its first play.
        SurroundRouting.RouteBed(_ambient.Player);            // the looping ambient bed gets its own routing
        _miniGame = Add("MiniGameMusic", SoundGroup.Music);
        _dialogTrack = Add("DialogTrack", SoundGroup.AreaWideAmbient);
        _credits = Add("CreditsMusic", SoundGroup.AreaWideAmbient);
        ListStreams();
        // This is detached in _ExitTree so the mixer holds no handler of a freed node.
        mixer.Modes.Changed += HoldAll;

        // The flag is only set during Prepare. At any other time PrepareAmbient reads the bed
        // synchronously.
        _prefetching = true;
        music.Prepare(this);                              // the area's streams are read ahead, the ambient bed on a worker task
        _prefetching = false;
    }

    /// Begin the scene's music. While it starts, its first track may take over the given load music at its playback time (see PlayMusic).
    public void StartMusic((string Music, float Time)? loadMusic = null)
    {
        if (_music.Started) return;
        // _adopt only stays set during Start. It is cleared even if Start throws, so a later
        // PlayMusic cannot take over stale load music.
        _adopt = loadMusic;
        try { _music.Start(this); }
        finally { _adopt = null; }
    }

    /// <summary>After a save is loaded: restarts the area music.</summary>
    public void RestartAfterSave() => _music.Restart();

    /// <summary>What the track does — the game log's music line: track@time, with ",held" while the modes hold the stream paused.</summary>
    public string DescribeMusic() => _track.Idle ? "none"
        : string.Create(CultureInfo.InvariantCulture, $"{_music.CurrentTrack ?? "?"}@{_track.Player.GetPlaybackPosition():0.00}{(_track.Player.StreamPaused ? ",held" : "")}");

    /// <summary>Reads the area music's streams ahead.</summary>
    public void PrepareMusic() => _music.Prepare(this);

    public override void _ExitTree()
    {
        _mixer.Modes.Changed -= HoldAll;
        _track.ReleaseVoice(); _stinger.ReleaseVoice(); _ambient.ReleaseVoice(); _miniGame.ReleaseVoice(); _dialogTrack.ReleaseVoice(); _credits.ReleaseVoice();
    }

    private void ListStreams() => (_all[0], _all[1], _all[2], _all[3], _all[4], _all[5]) = (_track, _stinger, _ambient, _miniGame, _dialogTrack, _credits);

    /// A mode change pauses or resumes every stream at once.
    private void HoldAll()
    {
        foreach (Stream stream in _all) stream.Hold(_mixer.Modes);
    }

    private Stream Add(string name, SoundGroup group)
    {
        var player = new AudioStreamPlayer { Name = name, ProcessMode = ProcessModeEnum.Always };
        AddChild(player);
        var stream = new Stream { Player = player, Group = group };
        // The voice is released when a one-shot ends on its own, so a finished stream does not
        // keep hold of a pool slot.
        player.Finished += stream.ReleaseVoice;
        return stream;
    }

    public override void _Process(double delta)
    {
        using (Profiler.Scope(nameof(AreaAudioPlayer)))
        {

        var progress = (float)delta;
        SoundModes modes = _mixer.Modes;
        _track.Gain = _mixer.StreamGain(SoundGroup.Music, 127, 1, _track.GroupVolume);
        _stinger.Gain = _mixer.StreamGain(SoundGroup.MusicStingers, 127, 1);
        _ambient.Gain = AmbientGain();
        _miniGame.Gain = _mixer.StreamGain(SoundGroup.Music, 127, 1, _miniGame.GroupVolume);
        _dialogTrack.Gain = DialogTrackGain();
        // The credits music follows the dialog track's gain, including the mixer's ambient scale.
        _credits.Gain = _dialogTrack.Gain;                                      // the credits music plays at the dialog track's gain
        foreach (Stream stream in _all)
        {
            bool plays = stream.Hold(modes);
            // A fade counts down only while the stream plays, so a held stream keeps its fade
            // level. When the fade runs out, the stream stops and its voice is released.
            if (plays && stream.FadeTotal > 0 && (stream.FadeLeft -= progress) <= 0) stream.Stop();
            // A parked looping stream starts again only while its group plays and its existing
            // handle can acquire a voice again.
            if (plays && stream.Parked && stream.Voice is { } voice && voice.Acquire())
            {
                stream.Parked = false;                          // the pool came free: the parked stream starts again
                stream.Player.Play();
            }
            stream.Apply();
        }
        // The area music updates after the gains and holds, so a track it starts this frame begins
        // at the current gains.
        _music.Update(progress, modes.Current);                 // the roll, the track and the timers after the gains

        }
    }

    /// <summary>Hands the playing track's player over to the caller, where it plays on outside this node, and puts a fresh player in its place; null when the track is not playing.</summary>
    public AudioStreamPlayer ReleaseMusic()
    {
        if (!_track.Player.Playing) return null;
        AudioStreamPlayer player = _track.Player;
        // The voice is released before the player leaves this node, because a player outside the
        // node no longer holds a mixer voice.
        _track.ReleaseVoice();
        RemoveChild(player);
        _track = Add("Music", SoundGroup.Music);
        // _all has to point at the new track, otherwise HoldAll and _Process would keep driving
        // the player that was handed over.
        ListStreams();
        return player;
    }

    // === The mini-game track ===

    /// <summary>The mini-game's looping music track on the Music group.</summary>
    public bool PlayMiniGameMusic(string resRef) => Play(_miniGame, Cached(resRef, true, true),
        _mixer.StreamGain(SoundGroup.Music, 127, 1), true);

    public void StopMiniGameMusic() => _miniGame.Stop();

    /// A cutscene's music track; an empty resref only stops the one playing.
    public void PlayDialogTrack(string resRef)
    {
        _dialogTrack.Stop();
        // Stop runs first, so an empty resref silences the dialog track.
        if (resRef.Length == 0) return;
        if (!Play(_dialogTrack, Cached(resRef, true, false), DialogTrackGain()))
            ConsoleLog.Print($"[audio] DialogTrack: '{resRef}' not played");
    }

    /// <summary>Fades the dialog track out over the seconds, then stops it.</summary>
    public void FadeOutDialogTrack(float seconds) => FadeOut(_dialogTrack, seconds);

    /// The credits music, at the dialog track's gain; false when nothing plays.
    public bool PlayCreditsMusic(string resRef)
    {
        _credits.Stop();
        // Stop runs first, so the old credits music is silenced even when the new resref is empty
        // or fails to play.
        return resRef.Length > 0 && Play(_credits, Cached(resRef, true, false), DialogTrackGain());
    }

    public bool CreditsMusicPlaying => !_credits.Idle;

    public void StopCreditsMusic() => _credits.Stop();

    private float DialogTrackGain() => _mixer.StreamGain(SoundGroup.AreaWideAmbient, 127, _mixer.ScaleFor(SoundGroup.AreaWideAmbient));

    // === The area music ===

    public bool MusicIdle => _track.Idle;

    /// <summary>The load music, with its playback time, that the first track started by StartMusic may take over.</summary>
    private (string Music, float Time)? _adopt;

    public bool PlayMusic(string resRef)
    {
        // the first track of a scene continues the load music at its time when the two match
        if (_adopt is { } adopted && LoadMusicHandover.AreaAdopts(_data.Install.Game, resRef, adopted.Music))
        {
            _adopt = null;
            ConsoleLog.Print($"[audio] Music: {resRef} takes over the load music at {adopted.Time:0.00} s");
            return Play(_track, Cached(resRef, true, false), _mixer.StreamGain(SoundGroup.Music, 127, 1), false, adopted.Time);
        }
        return Play(_track, Cached(resRef, true, false), _mixer.StreamGain(SoundGroup.Music, 127, 1));
    }

    /// <summary>Fades the track out over the seconds, then stops it.</summary>
    public void FadeOutMusic(float seconds) => FadeOut(_track, seconds);

    public void PlayStinger(string resRef)
    {
        Play(_stinger, Cached(resRef, false, false), _mixer.StreamGain(SoundGroup.MusicStingers, 127, 1));
    }

    public bool AmbientIdle => _ambient.Idle;

    /// <summary>The area's looping ambient bed at the given volume.</summary>
    public bool PlayAmbient(string resRef, int volume)
    {
        _ambientVolume = volume;
        return Play(_ambient, Bed(resRef), AmbientGain(), true);
    }

    /// <summary>Reads an area's ambient bed ahead; while prefetching the file is read on a worker task.</summary>
    public void PrepareAmbient(string resRef)
    {
        if (_prefetching)
        {
            // one read in flight, and none for a bed still held in memory
            string key = resRef.ToLowerInvariant();
            // Only one worker read runs at a time, and a bed still held in RecentBeds is not read
            // again.
            if (_bedRead is null && FindRecentBed(key) is null)
            {
                GameData data = _data;
                _bedReadRef = key;
                // The closure captures the GameData in a local rather than using the field.
                _bedRead = Task.Run(() =>
                {
                    SoundFile file = data.TryReadMusic(resRef);
                    SoundStreams.PrepareLoop(file);
                    return file;
                });
            }
            return;
        }
        using var _ = Profiler.Scope("AreaAudio.ReadBed");
        Bed(resRef);
    }

    private static Godot.AudioStream? FindRecentBed(string key)
    {
        for (var i = 0; i < RecentBeds.Count; i++)
            if (RecentBeds[i].Ref == key) return RecentBeds[i].Stream;
        return null;
    }

    /// <summary>The ambient bed's looping stream.</summary>
    private Godot.AudioStream? Bed(string resRef)
    {
        string key = resRef.ToLowerInvariant();
        // Beds are cached apart from Cached's entries by the music and loop flags both being true,
        // in the same dictionary.
        var cacheKey = (key, true, true);
        if (_streams.TryGetValue(cacheKey, out Godot.AudioStream? cached)) return cached;
        // the last beds stay in memory, so an area played before does not read its file again
        int recent = RecentBeds.FindIndex(b => b.Ref == key);
        // A bed found in RecentBeds is taken out here and added again below, which moves it to the
        // newest end.
        if (recent >= 0)
        {
            cached = RecentBeds[recent].Stream;
            RecentBeds.RemoveAt(recent);
        }
        else
        {
            // the worker's read of this bed, when it matches
            SoundFile? file;
            // A read on the worker task is only used when it is for this same bed. Reading Result
            // blocks until that read is done. A read for any other bed stays in _bedRead, and
            // because of that PrepareAmbient starts no new read while it is there.
            if (_bedRead is { } read && _bedReadRef == key)
            {
                file = read.Result;
                _bedRead = null;
            }
            else file = _data.TryReadMusic(resRef);
            cached = Named(SoundStreams.From(file, true), resRef);
        }
        RecentBeds.Add((key, cached));
        // RecentBeds holds at most RecentBedCount beds and drops the oldest one first. The list is
        // static, so it is shared across nodes and outlives this one.
        if (RecentBeds.Count > RecentBedCount) RecentBeds.RemoveAt(0);
        return _streams[cacheKey] = cached;
    }

    private Godot.AudioStream? Cached(string resRef, bool music, bool loop)
    {
        // Keys are lowercased, so resrefs that differ only by case share one stream. The music and
        // loop flags keep separate streams for the same file.
        var key = (resRef.ToLowerInvariant(), music, loop);
        if (!_streams.TryGetValue(key, out Godot.AudioStream? stream))
            _streams[key] = stream = Named(SoundStreams.From(music ? _data.TryReadMusic(resRef) : _data.TryReadSound(resRef), loop), resRef);
        return stream;         // several objects may share a stream
    }

    private float AmbientGain() => _mixer.StreamGain(SoundGroup.AreaWideAmbient, _ambientVolume, _mixer.ScaleFor(SoundGroup.AreaWideAmbient));

    public void SetAmbientVolume(int volume)
    {
        _ambientVolume = volume;
        // The new gain takes effect right away rather than waiting for the next frame.
        _ambient.Gain = AmbientGain();
    }

    public void FadeOutAmbient(float seconds) => FadeOut(_ambient, seconds);

    /// The script's music volume.
    public void SetMusicVolume(float volume) => _mixer.SetScriptMusicVolume(volume);

    /// Play from the given offset at the gain; false plays nothing.
    /// A looping stream that cannot acquire its voice is parked (paused) rather than released and starts once the pool comes free. False only when the sound is missing or a one-shot gets no voice.
    private bool Play(Stream stream, Godot.AudioStream audio, float gain, bool looping = false, float from = 0)
    {
        // Any earlier playback and its voice are released before a new voice is requested.
        stream.Stop();
        if (audio is null) return false;
        stream.Player.Stream = audio;
        // The group's volume is captured here so that the track's per-frame gain in _Process uses
        // the volume from when it started.
        stream.GroupVolume = _mixer.Group(stream.Group).Volume;   // the group's volume at the start
        stream.Gain = gain;
        stream.Apply();
        // the mixer arbitrates the voice pool and reports a lost voice through Lost
        var handle = new StreamVoiceHandle(_mixer.Voices, stream.Group, looping);
        // The handle is compared with the stream's current Voice when Lost fires. Because of that,
        // a lost event from an earlier play of this stream is ignored.
        handle.Lost += () => stream.OnVoiceLost(handle);
        stream.Voice = handle;
        // When the voice is refused, a one-shot is dropped. A looping stream keeps its handle and
        // is parked, and _Process starts it once the handle acquires a voice.
        if (!handle.Acquire())
        {
            ConsoleLog.Print($"[audio] {stream.Player.Name}: {audio.ResourceName} has no stream voice{(looping ? " (parked)" : "")}");
            if (!looping)
            {
                stream.Stop();
                return false;
            }
            stream.Parked = true;
            return true;
        }
        ConsoleLog.Print($"[audio] {stream.Player.Name}: {audio.ResourceName} at {gain:0.00}");
        stream.Player.Play(from);
        // Without this, a stream started while the modes hold its group would play for one frame
        // before _Process pauses it.
        stream.Hold(_mixer.Modes);      // the stream follows the modes from its first frame
        return true;
    }

    private static Godot.AudioStream? Named(Godot.AudioStream? audio, string resRef)
    {
        if (audio is not null) audio.ResourceName = resRef;   // the resolved file, for the log
        return audio;
    }

    /// Attenuate to nothing over the seconds, then stop; a running fade continues from its current level.
    private static void FadeOut(Stream stream, float seconds)
    {
        if (stream.Idle) return;
        if (seconds <= 0) { stream.Stop(); return; }
        // A running fade keeps its current level. FadeTotal is scaled so that FadeLeft/FadeTotal
        // starts at that level and still reaches zero after the given seconds. Example: at level
        // 0.5 with a 2 s fade, FadeTotal becomes 4 and FadeLeft 2, so the level goes from 0.5 to 0
        // over 2 s.
        float step = stream.FadeTotal > 0 ? Math.Clamp(stream.FadeLeft / stream.FadeTotal, 0, 1) : 1;
        // The 0.001 floor keeps a fade that has already reached zero from dividing by zero.
        stream.FadeTotal = seconds / Math.Max(step, 0.001f);
        stream.FadeLeft = seconds;
    }

    private readonly Dictionary<(string, bool, bool), Godot.AudioStream?> _streams = new();
    /// <summary>
    /// This list is ordered oldest first. Bed moves a bed to the end whenever it is used.
    /// </summary>
    private static readonly List<(string Ref, Godot.AudioStream Stream)> RecentBeds = new();      // the ambient beds kept in memory, the latest last
    private bool _prefetching;      // while set, PrepareAmbient reads the bed on a worker task
    private Task<SoundFile> _bedRead;
    private string _bedReadRef;
    private const int RecentBedCount = 2;

    private sealed class Stream
    {
        public required AudioStreamPlayer Player;
        public required SoundGroup Group;
        public float Gain = 1;                   // the stream's gain, the fade applied on top
        public int? GroupVolume;                  // the group's volume, captured at Play
        public float FadeTotal, FadeLeft;         // the running fade toward silence
        public StreamVoiceHandle Voice;           // the voice this stream holds while playing, released the moment it stops
        public bool Parked;                       // a looping stream paused without its voice while the pool is full
        /// <summary>
        /// A parked stream is not idle, even though its player is stopped.
        /// </summary>
        public bool Idle => !Player.Playing && !Player.StreamPaused && !Parked;

        public void Apply()
        {
            float step = FadeTotal > 0 ? Math.Clamp(FadeLeft / FadeTotal, 0, 1) : 1;
            // The fade level multiplies the stream's gain before it is converted to decibels.
            Player.VolumeDb = SoundStreams.Db(Gain * step);
        }

        public void Stop()
        {
            Player.Stop();
            Player.StreamPaused = false;
            FadeTotal = 0;
            Parked = false;
            ReleaseVoice();
        }

        public void ReleaseVoice()
        {
            Voice?.Release();
            Voice = null;
        }

        /// <summary>The voice was lost to another request: a looping stream is parked until a voice comes free, a one-shot stops.</summary>
        public void OnVoiceLost(StreamVoiceHandle handle)
        {
            // A lost event that arrives after the stream has moved on to a newer handle does
            // nothing.
            if (Voice != handle) return;
            bool looping = handle.Looping;
            Player.Stop();
            Player.StreamPaused = false;
            if (looping) Parked = true;
            else Stop();
        }

        /// <summary>Pauses the stream while the modes hold its group and resumes it where it was; returns whether the group plays.</summary>
        public bool Hold(SoundModes modes)
        {
            bool plays = modes.Plays(Group);
            // Only a stream that is playing or paused is changed, so an idle or parked stream is
            // never made paused.
            if (Player.Playing || Player.StreamPaused) Player.StreamPaused = !plays;
            return plays;
        }
    }
}
