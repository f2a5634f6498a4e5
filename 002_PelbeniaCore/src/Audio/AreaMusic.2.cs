using System;
using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Audio;

/// <summary>What an area's music stack hands its player: tracks out, and the states it gets told to settle into.</summary>
public interface IAreaMusicOutput
{
    /// <summary>True once no music is playing.</summary>
    bool MusicIdle { get; }

    /// <summary>Starts a music track; false if it could not be played.</summary>
    bool PlayMusic(string resRef);

    /// <summary>Fades whatever music is playing over <paramref name="seconds"/> (zero stops at once).</summary>
    void FadeOutMusic(float seconds);

    /// <summary>The battle music's win stinger, played once.</summary>
    void PlayStinger(string resRef);

    /// <summary>True while no ambient bed is sounding.</summary>
    bool AmbientIdle { get; }

    /// <summary>Starts an ambient bed at a volume; false if it could not be played.</summary>
    bool PlayAmbient(string resRef, int volume);

    /// <summary>Sets the playing bed's volume.</summary>
    void SetAmbientVolume(int volume);

    /// <summary>Fades the ambient bed out over <paramref name="seconds"/>.</summary>
    void FadeOutAmbient(float seconds);

    /// <summary>
    /// Readies the ambient bed <see cref="PlayAmbient"/> would start with the same resref.
    /// </summary>
    void PrepareAmbient(string resRef)
    {
    }

    /// <summary>Sets the music stream's volume.</summary>
    void SetMusicVolume(float volume)
    {
    }
}

/// <summary>
/// An area's background music, battle music and ambient beds.
/// </summary>
/// <remarks>
/// A battle cuts the back music, plays out its track and brings the back music back once it stops.
/// "STOP" on a playing track fades it over MusicFade.
/// </remarks>
public sealed class AreaMusic
{
    public const float MusicFade = 0.8f;
    public const float AmbientFade = 6f;

    /// <summary>The wait after a track that didn't exist; a missing resref must not make the pick spin.</summary>
    private const float MissingRetry = 10f;

    /// <summary>The battle music's own pause between two plays of it.</summary>
    private const float BattleGap = 1f;

    /// <summary>The short wait before a track that replaces a fading one is picked.</summary>
    private const float SwitchDelay = 0.01f;

    private readonly MusicTables _tables;
    private readonly Random _random;
    private IAreaMusicOutput? _output;
    private Playing _playing;
    private float _countdown;
    private bool _ambientPlaying;
    private bool _ambientMissing;

    /// <summary>The ceiling of a scripted ambient volume.</summary>
    public const int MaxScriptAmbientVolume = 100;

    public bool BackgroundOn { get; private set; } = true;

    public bool AmbientOn { get; private set; } = true;

    public AreaMusic(MusicTables tables, GitAreaAudio area, Random random)
    {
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

    public int DayTrack { get; private set; }

    public int NightTrack { get; private set; }

    public int BattleTrack { get; private set; }

    /// <summary>The pause between two plays of the background music, in milliseconds.</summary>
    public int Delay { get; set; }

    /// <summary>Only a positive delay takes; anything else keeps the one already in force.</summary>
    public void SetDelay(int milliseconds)
    {
        if (milliseconds > 0)
        {
            Delay = milliseconds;
        }
    }

    public int AmbientDay { get; private set; }

    public int AmbientNight { get; private set; }

    /// <summary>The day bed's volume.</summary>
    public int AmbientDayVolume { get; private set; }

    public int AmbientNightVolume { get; private set; }

    public bool BattleOn { get; private set; }

    /// <summary>True once the engine owns the player; until then every request just records its place.</summary>
    public bool Started => _output != null;

    /// <summary>Whether the night tracks and beds are the active ones.</summary>
    public bool IsNight { get; private set; }

    /// <summary>Night and dusk play the night tracks, day and dawn the day ones.</summary>
    public static bool IsNightState(TimeOfDayState state) => state is TimeOfDayState.Night or TimeOfDayState.Dusk;

    /// <summary>The ambient bed currently playing.</summary>
    public string? CurrentBed { get; private set; }

    public void SetNight(bool night)
    {
        if (night == IsNight)
        {
            return;
        }

        // Measured before the flag changes: only what the old day/night setting was playing gets switched.
        bool musicChanges = _output != null
            && CurrentTrack is { } track && string.Equals(track, _tables.Track(IsNight ? NightTrack : DayTrack), StringComparison.OrdinalIgnoreCase);
        bool ambientChanges = _output != null && _ambientPlaying
            && CurrentBed is { } bed && string.Equals(bed, _tables.Bed(IsNight ? AmbientNight : AmbientDay), StringComparison.OrdinalIgnoreCase);

        IsNight = night;
        // The new setting's bed gets its own try, even if the old one failed to start.
        _ambientMissing = false;

        // The playing track fades and the new one is picked once it's out.
        if (musicChanges)
        {
            FadeMusic();
            BackgroundOn = true;
            // A countdown just above zero makes the next idle frame pick the new track once the
            // fade is done.
            _countdown = 0.001f;
        }

        // The change re-picks the bed at its own volume.
        if (ambientChanges)
        {
            AmbientStop();
            AmbientPlay();
        }

        DayNightSwitched?.Invoke(night, musicChanges, ambientChanges);
    }

    /// <summary>Raised after a day/night switch, with whether the music and the ambient bed were switched.</summary>
    public event Action<bool, bool, bool>? DayNightSwitched;

    /// <summary>Sets the music stream's own volume, clamped to 0..1.</summary>
    public void SetMusicVolume(float volume)
    {
        _output?.SetMusicVolume(Math.Clamp(volume, 0, 1));
    }

    /// <summary>The track currently playing.</summary>
    public string? CurrentTrack { get; private set; }

    private int BackgroundTrack => IsNight ? NightTrack : DayTrack;

    private int AmbientBed => IsNight ? AmbientNight : AmbientDay;

    private int AmbientVolume => IsNight ? AmbientNightVolume : AmbientDayVolume;

    /// <summary>Wires the stack to its player and starts whatever an earlier request left pending.</summary>
    /// <remarks>
    /// Background music that is still playing keeps playing rather than being cut.
    /// </remarks>
    public void Start(IAreaMusicOutput output)
    {
        _output = output;

        if (BattleOn)
        {
            // A pending battle always wins over background music.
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

    /// <summary>
    /// Starts again whatever should be playing but isn't, without cutting what is.
    /// </summary>
    public void Restart()
    {
        if (_output is not { } output)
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

    /// <summary>Names the ambient bed the area opens with, before the stack is started.</summary>
    public void Prepare(IAreaMusicOutput output)
    {
        if (!Started && AmbientOn)
        {
            var resRef = _tables.Bed(AmbientBed);
            if (resRef != null)
            {
                output.PrepareAmbient(resRef);
            }
        }
    }

    /// <summary>
    /// One frame: what was banked picks itself up once the player is empty.
    /// </summary>
    /// <param name="mode">
    /// The sound mode: whether it plays area-wide ambient gates the ambient bed, whether it plays music the songs.
    /// </param>
    public void Update(float delta, SoundMode mode)
    {
        Update(delta, !SoundModes.Plays(mode, SoundGroup.AreaWideAmbient), !SoundModes.Plays(mode, SoundGroup.Music));
    }

    /// <param name="menuOpen">Holds back the ambient restart.</param>
    /// <param name="loading">Holds everything, timers included.</param>
    public void Update(float delta, bool menuOpen = false, bool loading = false)
    {
        if (_output is not { } output || loading)
        {
            return;
        }

        if (output.MusicIdle)
        {
            _playing = Playing.None;
            CurrentTrack = null;
            // The countdown runs only while the player is idle, so the background delay and the
            // retry wait count from when the music goes silent.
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

        // A bed that failed to start isn't retried every frame.
        if (AmbientOn && !_ambientMissing && !menuOpen && output.AmbientIdle)
        {
            StartAmbient();
        }
    }

    /// <summary>Queues background music again; the track plays at once if nothing else is playing and no battle is on.</summary>
    public void BackgroundPlay()
    {
        BackgroundOn = true;
        if (_output is { MusicIdle: true } && !BattleOn)
        {
            Play(Playing.Background);
        }
    }

    /// <summary>Stops the background music, fading it out over MusicFade.</summary>
    public void BackgroundStop()
    {
        BackgroundOn = false;
        if (_playing == Playing.Background)
        {
            FadeMusic();
        }
    }

    /// <summary>Swaps the day background track; a playing old track fades before the new one comes up.</summary>
    public void BackgroundChangeDay(int track)
    {
        FadeIfPlaying(DayTrack);
        DayTrack = track;
        BackgroundPlayAfterChange();
    }

    /// <summary>Swaps the night background track; a playing old track fades before the new one comes up.</summary>
    public void BackgroundChangeNight(int track)
    {
        FadeIfPlaying(NightTrack);
        NightTrack = track;
        BackgroundPlayAfterChange();
    }

    /// <summary>
    /// Starts the battle music, fading out whatever is playing first.
    /// </summary>
    public void BattlePlay()
    {
        BattleOn = true;
        if (_output == null || _playing == Playing.Battle)
        {
            return;
        }

        // The playing track has to be out before the battle track starts.
        if (_output.MusicIdle)
        {
            Play(Playing.Battle);
        }
        else
        {
            FadeMusic();
            BackgroundOn = false;
            // BackgroundOn is cleared so that the idle frame after the fade picks the battle
            // track, not the background one.
            _countdown = SwitchDelay;
        }
    }

    /// <summary>
    /// The battle track ends, a stinger plays, and the background music comes back.
    /// </summary>
    /// <remarks>
    /// With nothing playing the background track starts at once; otherwise it waits out the background delay.
    /// </remarks>
    public void BattleStop()
    {
        if (!BattleOn)
        {
            return;
        }

        BattleOn = false;
        if (_output is not { } output)
        {
            return;
        }

        // An idle player at battle end means the battle track was already out, so the background
        // track can start at once without waiting out the delay.
        bool ducked = output.MusicIdle;
        if (!ducked)
        {
            FadeMusic();
        }

        // The stinger plays over the fading battle track; with no stinger cells nothing plays.
        if (Stinger() is { } stinger)
        {
            output.PlayStinger(stinger);
        }

        BackgroundOn = true;

        if (ducked)
        {
            Play(Playing.Background);
        }
        else
        {
            _countdown = BackgroundDelay;
        }
    }

    /// <summary>
    /// Swaps the battle track.
    /// </summary>
    /// <remarks>
    /// During a playing battle the old track stops, stinger and all, and the new one goes up after it.
    /// </remarks>
    public void BattleChange(int track)
    {
        // When there is no player, only the track number changes and no battle state is touched.
        bool playing = _playing == Playing.Battle && _output != null;
        if (playing)
        {
            // BattleStop clears BattleOn and queues the background music; the lines below set both
            // back so the new battle track follows the fade.
            BattleStop();
        }

        BattleTrack = track;

        if (!playing)
        {
            return;
        }

        // The next track goes up once the old one has faded: it is what the battle is now.
        BattleOn = true;
        BackgroundOn = false;
        // A second fade covers the case where BattleStop saw an idle player and already started
        // background music.
        _output!.FadeOutMusic(MusicFade);
        _countdown = SwitchDelay;
    }

    /// <summary>Stops the music at once and fades out the ambient bed.</summary>
    public void StopAll()
    {
        BackgroundOn = false;
        BattleOn = false;
        _countdown = 0;
        // A zero fade stops the music at once.
        _output?.FadeOutMusic(0);
        _playing = Playing.None;
        CurrentTrack = null;
        AmbientStop();
    }

    /// <summary>Plays the area's ambient bed.</summary>
    public void AmbientPlay()
    {
        AmbientOn = true;
        StartAmbient();
    }

    /// <summary>Stops the ambient bed, fading it out over AmbientFade.</summary>
    public void AmbientStop()
    {
        AmbientOn = false;
        _ambientPlaying = false;
        CurrentBed = null;
        _output?.FadeOutAmbient(AmbientFade);
    }

    /// <summary>Swaps the day ambient bed; during the day the new one comes up at once.</summary>
    public void AmbientChangeDay(int bed)
    {
        AmbientDay = bed;
        if (!IsNight && AmbientOn)
        {
            StartAmbient();
        }
    }

    /// <summary>Swaps the night ambient bed; at night the new one comes up at once.</summary>
    public void AmbientChangeNight(int bed)
    {
        AmbientNight = bed;
        if (IsNight && AmbientOn)
        {
            StartAmbient();
        }
    }

    /// <summary>Sets the day bed's volume; a playing day bed is re-levelled at once.</summary>
    public void AmbientSetDayVolume(int volume)
    {
        // Out-of-range volumes and repeats of the current volume are ignored, so the output is not
        // told to re-level for nothing.
        if (volume < 0 || volume > MaxScriptAmbientVolume || volume == AmbientDayVolume)
        {
            return;
        }

        AmbientDayVolume = volume;
        if (!IsNight && _ambientPlaying)
        {
            _output?.SetAmbientVolume(AmbientDayVolume);
        }
    }

    /// <summary>Sets the night bed's volume; a playing night bed is re-levelled at once.</summary>
    public void AmbientSetNightVolume(int volume)
    {
        if (volume < 0 || volume > MaxScriptAmbientVolume || volume == AmbientNightVolume)
        {
            return;
        }

        AmbientNightVolume = volume;
        if (IsNight && _ambientPlaying)
        {
            _output?.SetAmbientVolume(AmbientNightVolume);
        }
    }

    private void Play(Playing what)
    {
        if (_output is not { } output)
        {
            return;
        }

        var resRef = _tables.Track(what == Playing.Battle ? BattleTrack : BackgroundTrack);

        // A missing row or a failed play waits MissingRetry seconds, 10, before the next pick,
        // rather than retrying every frame.
        if (resRef == null || !output.PlayMusic(resRef))
        {
            _playing = Playing.None;
            CurrentTrack = null;
            _countdown = MissingRetry;
            return;
        }

        _playing = what;
        CurrentTrack = resRef;
        // A battle track repeats after a 1 s gap; background music waits the area's delay.
        _countdown = what == Playing.Battle ? BattleGap : BackgroundDelay;
    }

    /// <summary>Fades the playing track out over MusicFade.</summary>
    private void FadeMusic()
    {
        _output?.FadeOutMusic(MusicFade);
        _playing = Playing.None;
        CurrentTrack = null;
    }

    /// <summary>The audible case of a track swap: the old track fades over MusicFade.</summary>
    private void FadeIfPlaying(int oldTrack)
    {
        // Only a track that is still sounding, and that is the old track's resref, gets faded;
        // anything else keeps playing.
        if (_output is not { MusicIdle: false } || CurrentTrack == null)
        {
            return;
        }

        var resRef = _tables.Track(oldTrack);
        if (resRef != null && string.Equals(resRef, CurrentTrack, StringComparison.OrdinalIgnoreCase))
        {
            FadeMusic();
            // BackgroundOn is cleared here, and then set again by BackgroundPlayAfterChange once
            // the new track is in place.
            BackgroundOn = false;
        }
    }

    /// <summary>
    /// Turns the background music back on after a track change, starting it if nothing is playing.
    /// </summary>
    private void BackgroundPlayAfterChange()
    {
        if (_output is not { } output)
        {
            return;
        }

        BackgroundOn = true;
        if (output.MusicIdle && !BattleOn)
        {
            Play(Playing.Background);
        }

        // Restarting the countdown near zero lets the new track come up on the first idle frame
        // after the fade.
        _countdown = 0.001f;
    }

    /// <summary>
    /// The delay is in milliseconds and at least 1: a Delay of 0 gives 0.001 s, a Delay of 5000
    /// gives 5 s.
    /// </summary>
    private float BackgroundDelay => Math.Max(Delay, 1) / 1000f;

    /// <summary>
    /// Starts the active bed at the active volume.
    /// </summary>
    private void StartAmbient()
    {
        if (_output is not { } output)
        {
            return;
        }

        var resRef = _tables.Bed(AmbientBed);
        // A null resref or a failed play leaves the bed marked as not playing, with no current
        // bed.
        _ambientPlaying = resRef != null && output.PlayAmbient(resRef, AmbientVolume);
        CurrentBed = _ambientPlaying ? resRef : null;
        // A failed pick doesn't re-roll every frame; the switches start it again.
        _ambientMissing = !_ambientPlaying;
    }

    /// <summary>Picks one of the battle track's stingers at random.</summary>
    private string? Stinger()
    {
        var stingers = _tables.Stingers(BattleTrack);
        // An empty stinger list gives null, so no stinger plays.
        return stingers.Count > 0 ? stingers[_random.Next(stingers.Count)] : null;
    }

    /// <summary>Which music the stack is playing.</summary>
    private enum Playing
    {
        None,
        Background,
        Battle,
    }
}
