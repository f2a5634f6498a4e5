using System.Globalization;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Game.Gui;
using Godot;
using GameData = Pelbenia.Core.Game.GameData;

namespace Pelbenia.Game.Audio;

public partial class MenuMusic : Node, ICreditsMusic {
    public const MenuTheme MainMenuTheme = MenuTheme.MainMenu;
    public const MenuTheme CharacterCreationTheme = MenuTheme.CharacterCreation;

    private AudioStreamPlayer _player = new() { Name = "Track" }; // non-readonly: ReleaseTrack swaps in a fresh one
    private GameData _data = null!;
    private string? _playing;
    private SoundMixer? _mixer;

    // the credits reel plays on its own player, so it never touches _playing
    private readonly AudioStreamPlayer _credits = new() { Name = "CreditsMusic" };

    public void Play(MenuTheme theme) => Play(Track(theme));

    // the theme to the track it plays
    public string Track(MenuTheme theme)
        => theme != MainMenuTheme
            ? MenuMusicTracks.CharacterCreation(_data.Install.Game, _data.TryGet2DA("loadscreens"))
            : MenuMusicTracks.MainMenu(_data.Install.Game);

    public void Initialize(GameData data, SoundMixer mixer) {
        _data = data;
        _mixer = mixer;
        ProcessMode = ProcessModeEnum.Always; // so the volume still follows the mixer while the tree is paused
        AddChild(_player);
        AddChild(_credits);
    }

    // the next track lookup reads the new game's data
    public void Rebind(GameData data) => _data = data;

    public override void _Process(double delta) {
        // every fade reads its target volume from the mixer rather than caching a dB, so the slider moves a
        // playing track's level, not only the next one started
        if (_mixer == null) {
            return;
        }

        if (_player.Playing) {
            _player.VolumeDb = SoundStreams.Db(_mixer.StreamGain(SoundGroup.Music));
        }

        if (_credits.Playing) {
            _credits.VolumeDb = SoundStreams.Db(CreditsGain());
        }

        if (_fading == null) {
            return;
        }

        // Counts down; the fade ends once the time left reaches _fadeCut.
        _fadeLeft -= delta;
        if (_fadeLeft > _fadeCut) {
            // Linear in gain, not dB: with 2 s total and 0.5 s left the track plays at a quarter
            // of the mixer gain.
            _fading.VolumeDb = SoundStreams.Db(_mixer.StreamGain(SoundGroup.Music) * (float)(_fadeLeft / _fadeTotal));
            return;
        }

        // The fading player goes first so the queued track doesn't overlap it.
        EndFade();
        var queued = _next;
        if (queued != null) {
            _next = null;
            Play(queued);
        }
    }

    public void Play(string resRef) {
        // A direct Play overrides any fade in progress and drops its queued track.
        CancelFade();
        // Compared ignoring case, so resrefs differing only in case count as the same track.
        if (string.Equals(_playing, resRef, StringComparison.OrdinalIgnoreCase) && _player.Playing) { // already the wanted track - keep it playing, no reset
            return;
        }

        _player.Stop();
        // Cleared before loading so a failed load leaves no stale track name.
        _playing = null;
        var stream = SoundStreams.From(_data.TryReadMusic(resRef), true);
        if (stream == null) {
            GD.PushWarning($"menu music: '{resRef}' not found"); // warn, so the log says why the menu is quiet
            return;
        }

        _playing = resRef;
        _player.Stream = stream;
        _player.VolumeDb = SoundStreams.Db(_mixer!.StreamGain(SoundGroup.Music));
        _player.Play();
        ConsoleLog.Print($"[audio] MenuMusic: {resRef}");
    }

    // A track change that lands while an earlier one is still fading is remembered, not played over the top of it.
    public void FadeTo(string resRef, float seconds) {
        if (string.Equals(_playing, resRef, StringComparison.OrdinalIgnoreCase) && _player.Playing) { // asking for the track already playing changes nothing
            return;
        }

        if (_fading != null){ // queue the change for when the fade finishes
            _next = resRef;
            return;
        }

        // With nothing to fade out, or a zero duration, the change is immediate.
        if (!_player.Playing || seconds <= 0) {
            Play(resRef);
            return;
        }

        ConsoleLog.Print($"[audio] MenuMusic: {_playing} fading out over {seconds:0.0#} s, then {resRef}");
        // The old track moves to its own player so the new one can start on _player once the fade
        // ends.
        _fading = ReleaseTrack();
        if (_fading != null){
            AddChild(_fading);
        }

        // The new track starts only when the fade completes, not alongside it.
        _next = resRef;
        _fadeLeft = _fadeTotal = seconds;
    }

    // Fades the track along a fadeSeconds ramp and stops it after stopAfterSeconds.
    public void FadeOutAndStop(double fadeSeconds, double stopAfterSeconds) {
        CancelFade();
        if (!_player.Playing) { // nothing playing: stop anyway and forget the track
            _player.Stop();
            _playing = null;
            return;
        }

        ConsoleLog.Print(FormattableString.Invariant($"[audio] MenuMusic: {_playing} fading over {stopAfterSeconds:0.0#} s of {fadeSeconds:0.0#} s, then stopped"));
        _fading = ReleaseTrack();
        if (_fading != null){
            AddChild(_fading);
        }

        _fadeTotal = fadeSeconds;
        _fadeLeft = fadeSeconds;
        // Cut as seconds left, e.g. fadeSeconds 4 and stopAfterSeconds 1 give 3: it stops at three
        // quarters volume after 1 s. A stop time past the fade clamps to 0.
        _fadeCut = Math.Max(0.0, fadeSeconds - stopAfterSeconds);
    }

    private float CreditsGain() => _mixer!.StreamGain(SoundGroup.Music, scale: _mixer.ScaleFor(SoundGroup.Music));

    public bool PlayCreditsMusic(string resRef) {
        _credits.Stop();
        // The credits stream is built with false, where menu tracks use true.
        if (resRef.Length == 0 || SoundStreams.From(_data.TryReadMusic(resRef), false) is not { } stream) {
            return false;
        }

        _credits.Stream = stream;
        _credits.VolumeDb = SoundStreams.Db(CreditsGain());
        _credits.Play();
        ConsoleLog.Print("[audio] MenuMusic: credits music " + resRef);
        return true;
    }

    public bool CreditsMusicPlaying => _credits.Playing;

    public void StopCreditsMusic() => _credits.Stop();

    // ReSharper disable InconsistentNaming
    private AudioStreamPlayer? _fading;
    private string? _next;
    private double _fadeLeft;
    private double _fadeTotal;
    private double _fadeCut; // the stop point as seconds left in the fade: 0 to play the tail out

    private void EndFade() {
        // Reset so the next fade plays its tail out unless FadeOutAndStop sets a new cut.
        _fadeCut = 0;
        if (_fading == null){
            return;
        }

        _fading.Stop();
        // QueueFree rather than Free, since this can run inside _Process.
        _fading.QueueFree();
        _fading = null;
    }

    private void CancelFade() {
        EndFade();
        _next = null;
    }

    // Hands the playing track over for a fade and puts a fresh player in its place.
    public AudioStreamPlayer? ReleaseTrack() {
        // Cleared even when nothing plays, so the caller's fade never looks like the current
        // track.
        _playing = null;
        if (!_player.Playing){
            return null;
        }

        var released = _player;
        // Detached from this node; FadeTo and FadeOutAndStop re-add it, another caller must parent
        // or free it.
        RemoveChild(released);
        _player = new AudioStreamPlayer { Name = "Track" };
        AddChild(_player);
        return released;
    }

    // For the log: the track playing and where it is in it, so a glance says whether music came in on time.
    public string Describe() {
        if (_fading != null){
            // While fading, shows the queued track or "stop" for a fade that ends in silence.
            return "fading>" + (_next ?? "stop");
        }
        return _playing != null && _player.Playing ? string.Create(CultureInfo.InvariantCulture, $"{_playing}@{_player.GetPlaybackPosition():0.0}") : "none";
    }

    public void Stop() {
        CancelFade();
        if (_playing != null && _player.Playing) {
            ConsoleLog.Print("[audio] MenuMusic: " + _playing + " stopped");
        }

        _player.Stop();
        _playing = null;
    }
    // ReSharper restore InconsistentNaming
}
