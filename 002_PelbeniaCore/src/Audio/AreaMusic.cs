using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Audio;

/// <summary>
/// Where an area's music, battle stingers and area-wide ambient loop are played.
/// </summary>
public interface IAreaMusicOutput
{
    /// <summary>False while any music instance is still running.</summary>
    bool MusicIdle { get; }

    /// <summary>
    /// Start the track; false when the sound would not play now or ever.
    /// </summary>
    bool PlayMusic(string resRef);

    /// <summary>Let the track fade over this long, then release it.</summary>
    void FadeOutMusic(float seconds);

    /// <summary>One battle stinger on top of whatever else is playing.</summary>
    void PlayStinger(string resRef);

    /// <summary>False while the area-wide loop is still fading out.</summary>
    bool AmbientIdle { get; }

    /// <summary>
    /// Start the area-wide loop; false when the sound would not play now or
    /// ever, and the caller stops trying until something changes that.
    /// </summary>
    bool PlayAmbient(string resRef, int volume);

    /// <summary>Move the playing loop's volume; nothing else changes.</summary>
    void SetAmbientVolume(int volume);

    /// <summary>Let the area-wide loop fade over this long, then release it.</summary>
    void FadeOutAmbient(float seconds);

    /// <summary>Buffer the area-wide loop ahead of time.</summary>
    void PrepareAmbient(string resRef) { }

    /// <summary>The master music volume right now (0..1).</summary>
    void SetMusicVolume(float volume) { }
}

/// <summary>
/// One area's track logic: starting, changing day and night, going to battle
/// and back with a stinger, fading away and switching tracks. A track that
/// would not play is asked for again after a while.
/// </summary>
public sealed class AreaMusic
{
    /// <summary>What the music channel is playing for this area.</summary>
    private enum Playing { None, Background, Battle }

    /// <summary>Seconds a track takes to fade out.</summary>
    public const float MusicFade = 0.8f;

    /// <summary>Seconds the area-wide loop takes to fade out.</summary>
    public const float AmbientFade = 6f;

    // A track that would not play is asked for again after this many seconds.
    private const float MissingRetry = 10f;
    // Countdown set once a battle track has started.
    private const float BattleGap = 1f;
    // Pause before the other track starts after a switch.
    private const float SwitchDelay = 0.01f;

    // Plays background music
    public bool BackgroundOn { get; private set; } = true;

    // Plays ambient sound
    public bool AmbientOn { get; private set; } = true;

    private readonly MusicTables _tables;
    private readonly Random _random;
    private IAreaMusicOutput? _output;
    private Playing _playing = Playing.None;
    private float _countdown;
    private bool _ambientPlaying;
    private bool _ambientMissing;

    /// <summary>Highest volume a script may set on an ambient bed.</summary>
    public const int MaxScriptAmbientVolume = 100;

    /// <summary>Whether a stinger is tried through the music stream for this game.</summary>
    public static bool StingerTriesStreamMusic(Game.GameKind game)
        => game == Game.GameKind.TSL;

    /// <summary>Reads the area's tracks, beds, delay and volumes.</summary>
    public AreaMusic(MusicTables tables, Game.GitAreaAudio area, Random random)
    {
        // The area starts in its day state, since IsNight begins false.
        _tables = tables;
        _random = random;
        DayTrack = area.MusicDay;
        NightTrack = area.MusicNight;
        BattleTrack = area.MusicBattle;
        Delay = area.MusicDelay;
        AmbientDay = area.AmbientDay;
        AmbientNight = area.AmbientNight;
        AmbientDayVolume = area.AmbientDayVolume;
        AmbientNightVolume = area.AmbientNightVolume;
    }

    /// <summary>The day track in use, as a row of the music table.</summary>
    public int DayTrack { get; private set; }

    /// <summary>The night track in use, as a row of the music table.</summary>
    public int NightTrack { get; private set; }

    /// <summary>The battle track in use, as a row of the music table.</summary>
    public int BattleTrack { get; private set; }

    /// <summary>
    /// Ms the background track waits after a track ends before the next
    /// starts — the area's "Music Delay".
    /// </summary>
    public int Delay { get; set; }

    /// <summary>
    /// Script <c>SetMusicDelay</c>: zero and below are refused.
    /// </summary>
    public void SetDelay(int milliseconds)
    {
        // SetMusicDelay(0) or a negative delay leaves the current delay unchanged.
        if (milliseconds > 0)
        {
            Delay = milliseconds;
        }
    }

    /// <summary>The area-wide ambient bed in use during the day; 0 for none.</summary>
    public int AmbientDay { get; private set; }

    /// <summary>The area-wide ambient bed in use during the night; 0 for none.</summary>
    public int AmbientNight { get; private set; }

    /// <summary>Script <c>SoundSetVolume</c> in the day bed, or the area's own volume; 0..100.</summary>
    public int AmbientDayVolume { get; private set; }

    /// <summary>Likewise for the night bed.</summary>
    public int AmbientNightVolume { get; private set; }

    /// <summary>True while the battle track is to loop.</summary>
    public bool BattleOn { get; private set; }

    /// <summary>True once an output has been attached.</summary>
    public bool Started => _output != null;

    /// <summary>True when the world is at night.</summary>
    public bool IsNight { get; private set; }

    /// <summary>Night and dusk count as night for the music.</summary>
    public static bool IsNightState(World.TimeOfDayState state)
        => state == World.TimeOfDayState.Night || state == World.TimeOfDayState.Dusk;

    /// <summary>The exact 2DA cell the ambient loop is playing for now; null when none.</summary>
    public string? CurrentBed { get; private set; }

    /// <summary>Moves to the day or night instance of the loops; one change of day and night at a time.</summary>
    public void SetNight(bool night)
    {
        if (night == IsNight)
        {
            return;
        }

        // These checks run before IsNight flips: the music or bed is switched only when what is
        // playing is the old half's own entry, so a track or bed a script chose for the other half
        // is left playing.
        string? track = CurrentTrack;
        bool background = _output != null && track != null
            && track.Equals(_tables.Track(IsNight ? NightTrack : DayTrack), StringComparison.OrdinalIgnoreCase);
        bool ambient = _output != null && _ambientPlaying && CurrentBed != null
            && CurrentBed.Equals(_tables.Bed(IsNight ? AmbientNight : AmbientDay), StringComparison.OrdinalIgnoreCase);

        IsNight = night;
        // The new half's bed gets its own try, even if the old one failed to start.
        _ambientMissing = false;
        if (background)
        {
            FadeMusic();
            BackgroundOn = true;
            // The countdown only runs while the output is idle, so the new half's track starts on
            // the first idle frame after the fade ends.
            _countdown = 0.001f;
        }

        if (ambient)
        {
            // AmbientStop clears AmbientOn; AmbientPlay sets it again and starts the new half's
            // bed straight away.
            AmbientStop();
            AmbientPlay();
        }

        DayNightSwitched?.Invoke(night, background, ambient);
    }

    /// <summary>A change of day and night, for a view of it to follow.</summary>
    public event Action<bool, bool, bool>? DayNightSwitched;

    /// <summary>Passes the master music volume, clamped to 0..1, to the output.</summary>
    public void SetMusicVolume(float volume)
    {
        _output?.SetMusicVolume(Math.Clamp(volume, 0f, 1f));
    }

    /// <summary>The track the area is playing now; null when none.</summary>
    public string? CurrentTrack { get; private set; }

    private int BackgroundTrack => IsNight ? NightTrack : DayTrack;
    private int AmbientBed => IsNight ? AmbientNight : AmbientDay;

    /// <summary>The bed volume in use by day or night.</summary>
    private int AmbientVolume => IsNight ? AmbientNightVolume : AmbientDayVolume;

    /// <summary>Attaches the output and starts the area's music and loop.</summary>
    public void Start(IAreaMusicOutput output)
    {
        _output = output;
        // Battle music takes precedence over the background track whenever both are on.
        if (BattleOn)
        {
            Play(Playing.Battle);
        }
        else if (BackgroundOn && output.MusicIdle)
        {
            Play(Playing.Background);
        }
        if (AmbientOn)
        {
            StartAmbient();
        }
    }

    /// <summary>Starts again whatever should be playing and has gone idle.</summary>
    public void Restart()
    {
        IAreaMusicOutput? output = _output;
        if (output == null)
        {
            return;
        }
        if (BattleOn)
        {
            if (output.MusicIdle)
            {
                Play(Playing.Battle);
            }
        }
        else if (BackgroundOn && output.MusicIdle)
        {
            Play(Playing.Background);
        }
        if (AmbientOn && output.AmbientIdle)
        {
            StartAmbient();
        }
    }

    /// <summary>Stops this scene's music; for when the area is unloaded and deleted.</summary>
    public void Leave()
    {
        Left = true;
    }

    /// <summary>True once the scene has nothing left to do; the controller forgets a scene then.</summary>
    public bool Left { get; private set; }

    /// <summary>The area's pre-sounds: only the loop itself, no timing and no decisions.</summary>
    public void Prepare(IAreaMusicOutput output)
    {
        if (!Started && AmbientOn)
        {
            string? bed = _tables.Bed(AmbientBed);
            if (bed != null)
            {
                output.PrepareAmbient(bed);
            }
        }
    }

    /// <summary>
    /// Music's countdown and the ambient loop's restart, from the sound mode.
    /// <paramref name="delta"/> is in seconds.
    /// </summary>
    public void Update(float delta, SoundMode mode)
        => Update(delta, !SoundModes.Plays(mode, SoundGroup.AreaWideAmbient), !SoundModes.Plays(mode, SoundGroup.Music));

    /// <summary>Same as above from the group flags.</summary>
    public void Update(float delta, bool menuOpen = false, bool loading = false)
    {
        IAreaMusicOutput? output = _output;
        if (output == null || loading || Left)
        {
            return;
        }

        // The countdown only runs down while nothing plays, so every delay is measured from when
        // the last track actually went silent.
        if (output.MusicIdle)
        {
            _playing = Playing.None;
            CurrentTrack = null;
            _countdown -= delta;
            if (_countdown <= 0)
            {
                if (BattleOn)
                {
                    Play(Playing.Battle);
                }
                else if (BackgroundOn)
                {
                    Play(Playing.Background);
                }
            }
        }

        // After a failed start the loop is not retried every frame; only Start, Restart,
        // AmbientPlay, a bed change or a day/night switch try it again.
        if (AmbientOn && !_ambientMissing && !menuOpen && output.AmbientIdle)
        {
            StartAmbient();
        }
    }

    /// <summary><c>BackgroundMusicPlay</c>: start again when the background track has let go.</summary>
    public void BackgroundPlay()
    {
        BackgroundOn = true;
        // While battle music is on, the background waits for BattleStop to hand over.
        if (_output != null && _output.MusicIdle && !BattleOn)
        {
            Play(Playing.Background);
        }
    }

    /// <summary><c>BackgroundMusicStop</c>: fade the background (not the battle music) away.</summary>
    public void BackgroundStop()
    {
        BackgroundOn = false;
        if (_playing == Playing.Background)
        {
            FadeMusic();
        }
    }

    /// <summary><c>BackgroundMusicChangeDay</c>: fade away first if the old track is in the air.</summary>
    public void BackgroundChangeDay(int track)
    {
        FadeIfPlaying(DayTrack);
        DayTrack = track;
        BackgroundPlayAfterChange();
    }

    /// <summary><c>BackgroundMusicChangeNight</c>: same, for the night track.</summary>
    public void BackgroundChangeNight(int track)
    {
        FadeIfPlaying(NightTrack);
        NightTrack = track;
        BackgroundPlayAfterChange();
    }

    /// <summary><c>BattleMusicPlay</c>: start the battle track, fading any other music first.</summary>
    public void BattlePlay()
    {
        BattleOn = true;
        IAreaMusicOutput? output = _output;
        if (output == null || _playing == Playing.Battle)
        {
            return;
        }
        if (output.MusicIdle)
        {
            Play(Playing.Battle);
            return;
        }

        // BackgroundOn is cleared so that, once the fade leaves the output idle, the countdown
        // starts the battle track after SwitchDelay.
        FadeMusic();
        BackgroundOn = false;
        _countdown = SwitchDelay;
    }

    /// <summary><c>BattleMusicStop</c>: fade the battle track away, play the battle's stinger, then the background track.</summary>
    public void BattleStop()
    {
        if (!BattleOn)
        {
            return;
        }
        BattleOn = false;
        IAreaMusicOutput? output = _output;
        if (output == null)
        {
            return;
        }

        // Read before FadeMusic, which does not change the output's idle state itself but does
        // forget the current track.
        bool wasIdle = output.MusicIdle;
        if (!wasIdle)
        {
            FadeMusic();
        }

        // A scene that has been left plays no stinger, though the battle music still fades.
        if (!Left)
        {
            string? stinger = Stinger();
            if (stinger != null)
            {
                output.PlayStinger(stinger);
            }
        }

        BackgroundOn = true;
        if (wasIdle)
        {
            Play(Playing.Background);
        }
        else
        {
            // The background starts BackgroundDelay after the fade has left the output idle.
            _countdown = BackgroundDelay;
        }
    }

    /// <summary><c>BattleMusicChange</c>: a new battle track, straight away if the current one is playing.</summary>
    public void BattleChange(int track)
    {
        // This is read before BattleStop, because BattleStop's fade sets _playing to None.
        bool playing = _playing == Playing.Battle && _output != null;
        if (playing)
        {
            // BattleStop plays a stinger and turns the background on; the lines below turn battle
            // back on and the background off.
            BattleStop();
        }
        BattleTrack = track;
        if (!playing)
        {
            return;
        }

        BattleOn = true;
        BackgroundOn = false;
        _output!.FadeOutMusic(MusicFade);
        _countdown = SwitchDelay;
    }

    /// <summary>Stops everything, music and ambience both.</summary>
    public void StopAll()
    {
        BackgroundOn = false;
        BattleOn = false;
        _countdown = 0;
        // A zero-second fade releases the music at once.
        _output?.FadeOutMusic(0);
        _playing = Playing.None;
        CurrentTrack = null;
        AmbientStop();
    }

    // --- ambiance

    /// <summary>Turns the area-wide loop on and starts it.</summary>
    public void AmbientPlay()
    {
        AmbientOn = true;
        StartAmbient();
    }

    /// <summary>Fades it away and silences it until the next time it is asked for.</summary>
    public void AmbientStop()
    {
        AmbientOn = false;
        _ambientPlaying = false;
        CurrentBed = null;
        _output?.FadeOutAmbient(AmbientFade);
    }

    /// <summary>Day bed only: switches now if day is in progress.</summary>
    public void AmbientChangeDay(int bed)
    {
        AmbientDay = bed;
        if (!IsNight && AmbientOn)
        {
            StartAmbient();
        }
    }

    /// <summary>Night bed only, same rule.</summary>
    public void AmbientChangeNight(int bed)
    {
        AmbientNight = bed;
        if (IsNight && AmbientOn)
        {
            StartAmbient();
        }
    }

    /// <summary>
    /// <c>SoundSetVolume</c> for the day bed; out-of-range values are refused,
    /// and the playing loop follows while it is day.
    /// </summary>
    public void AmbientSetDayVolume(int volume)
    {
        // Setting the current value again does nothing, and does not touch the playing loop.
        if (volume is < 0 or > MaxScriptAmbientVolume || volume == AmbientDayVolume)
        {
            return;
        }
        AmbientDayVolume = volume;
        if (!IsNight && _ambientPlaying)
        {
            _output?.SetAmbientVolume(AmbientDayVolume);
        }
    }

    /// <summary>The night bed's half of the same writer.</summary>
    public void AmbientSetNightVolume(int volume)
    {
        if (volume is < 0 or > MaxScriptAmbientVolume || volume == AmbientNightVolume)
        {
            return;
        }
        AmbientNightVolume = volume;
        if (IsNight && _ambientPlaying)
        {
            _output?.SetAmbientVolume(AmbientNightVolume);
        }
    }

    // --- track choice

    /// <summary>
    /// Starts one of this scene's two tracks; when the sound does not play it
    /// is not tried again for ten seconds.
    /// </summary>
    private void Play(Playing what)
    {
        IAreaMusicOutput? output = _output;
        if (output == null || Left)
        {
            return;
        }
        string? resRef = _tables.Track(what == Playing.Battle ? BattleTrack : BackgroundTrack);
        // Both a table row with no track and a refused track leave nothing playing and retry after
        // MissingRetry seconds of idle output.
        if (resRef == null || !output.PlayMusic(resRef))
        {
            _playing = Playing.None;
            CurrentTrack = null;
            _countdown = MissingRetry;
            return;
        }
        _playing = what;
        CurrentTrack = resRef;
        // After a battle track ends it restarts one second later; a background track restarts
        // after the area's delay.
        _countdown = what == Playing.Battle ? BattleGap : BackgroundDelay;
    }

    /// <summary>Lets the music fade over <see cref="MusicFade"/> and forgets the track.</summary>
    private void FadeMusic()
    {
        _output?.FadeOutMusic(MusicFade);
        _playing = Playing.None;
        CurrentTrack = null;
    }

    /// <summary>Fades first when the area's current track is the one being written over.</summary>
    private void FadeIfPlaying(int oldTrack)
    {
        if (_output == null || _output.MusicIdle || CurrentTrack == null)
        {
            return;
        }
        string? old = _tables.Track(oldTrack);
        // Only a track with the same resource name as the old row is faded; a track a script
        // started from another row is left playing.
        if (old != null && string.Equals(old, CurrentTrack, StringComparison.OrdinalIgnoreCase))
        {
            FadeMusic();
            BackgroundOn = false;
        }
    }

    /// <summary>The tail every background track setter shares.</summary>
    private void BackgroundPlayAfterChange()
    {
        IAreaMusicOutput? output = _output;
        if (output == null)
        {
            return;
        }
        BackgroundOn = true;
        if (output.MusicIdle && !BattleOn)
        {
            Play(Playing.Background);
        }
        // This overrides Play's countdown, so the next idle frame starts the new track, even when
        // Play just failed and had set the ten-second retry.
        _countdown = 0.001f;
    }

    /// <summary>Seconds between one background track ending and the next beginning.</summary>
    private float BackgroundDelay => System.Math.Max(Delay, 1) / 1000f;

    private void StartAmbient()
    {
        IAreaMusicOutput? output = _output;
        if (output == null || Left)
        {
            return;
        }
        string? bed = _tables.Bed(AmbientBed);
        // An empty bed row counts as missing, the same as a refused loop, and so stops the
        // per-frame retries.
        _ambientPlaying = bed != null && output.PlayAmbient(bed, AmbientVolume);
        CurrentBed = _ambientPlaying ? bed : null;
        _ambientMissing = !_ambientPlaying;
    }

    /// <summary>
    /// One of the battle track's stingers, at random; null when it has none.
    /// </summary>
    private string? Stinger()
    {
        IReadOnlyList<string> options = _tables.Stingers(BattleTrack);
        // Each stinger that is present is equally likely. A row with no stinger cells gives no
        // stinger.
        return options.Count > 0 ? options[_random.Next(options.Count)] : null;
    }
}
