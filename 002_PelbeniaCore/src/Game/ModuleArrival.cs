namespace Pelbenia.Core.Game;

/// <summary>
/// A module arrival's loading visuals and the audio mode its load ran under: hides the loading
/// screen, goes black, releases the load sound mode, starts the area audio and fades in (or holds
/// the fade behind a dialog), deferring the audio and fade while an autosave is pending.
/// </summary>
public sealed class ModuleArrival
{
    /// <summary>The black beat before the fade, in seconds.</summary>
    public const float FadeWait = 0.5f;

    /// <summary>How long the fade itself runs, in seconds.</summary>
    public const float FadeSeconds = 1f;

    /// <summary>
    /// How many more frames are drawn before the world frame is due once the loading screen goes
    /// down, and before the movie hold runs out once the load finishes.
    /// </summary>
    public const int FramesBeforeWorld = 2;

    private readonly IArrivalOutput _output;
    private readonly bool _withLoadScreen;
    private readonly Func<long> _framesDrawn;
    private readonly bool _countsFrames;
    /// <summary>
    /// Only ever set to true, so checks after the first showing do no further work.
    /// </summary>
    private bool _sceneShown;  // monotone; the answer stops mattering once it's true
    /// <summary>
    /// MinValue keeps HoldsWorld false until the loading screen is hidden at arrival.
    /// </summary>
    private long _worldFrom = long.MinValue;  // set when the arrival hides its loading screen
    /// <summary>
    /// MaxValue leaves the movie hold open until FinishLoad sets the window's end.
    /// </summary>
    private long _moviesFrom = long.MaxValue;  // set when the load finishes

    /// <param name="output">The platform seam the arrival drives.</param>
    /// <param name="loadScreen">Whether this arrival shows a loading screen (a module load) or only fades.</param>
    /// <param name="framesDrawn">The drawn-frame count the frame gates walk. Null when the surface counts no frames.</param>
    public ModuleArrival(IArrivalOutput output, bool loadScreen, Func<long>? framesDrawn = null)
    {
        _output = output;
        _withLoadScreen = loadScreen;
        LoadScreenUp = loadScreen;
        // With no counter, the count stays 0, so HoldsWorld ends once _worldFrom is set, and
        // _countsFrames keeps HoldsMovies off.
        _framesDrawn = framesDrawn ?? (() => 0);
        _countsFrames = framesDrawn is not null;
    }

    /// <summary>True while the world frame hasn't become due.</summary>
    public bool HoldsWorld => _framesDrawn() < _worldFrom;

    /// <summary>True once this arrival has started (or held) its fade and no other transition has taken it over.</summary>
    public bool OwnsFade { get; private set; }

    /// <summary>True while the arrival owns the fade and the world frame isn't due yet.</summary>
    public bool FadeWaitsForWorld => OwnsFade && HoldsWorld;

    /// <summary>
    /// The fade no longer belongs to this arrival: another transition took the shared fade.
    /// </summary>
    public void FadeReplaced() => OwnsFade = false;

    /// <summary>True until the scene has been shown once.</summary>
    public bool SceneHidden => !_sceneShown;

    /// <summary>
    /// Called once per world frame by the owner: the first frame after arrival that shows no
    /// loading screen and is not fully faded out shows the scene.
    /// </summary>
    public void ObserveScreen(bool loadScreenShowing, float fadeAlpha)
    {
        // Arrived is required, so fade states seen during the load can't show the scene early.
        if (!_sceneShown && Arrived && !loadScreenShowing && fadeAlpha < 1f) _sceneShown = true;
    }

    /// <summary>True while the loading screen is shown.</summary>
    public bool LoadScreenUp { get; private set; }

    /// <summary>True once the module load itself has completed.</summary>
    public bool LoadFinished { get; private set; }

    /// <summary>True once the load has finished, no movie is busy and the arrival's visuals have run.</summary>
    public bool Arrived { get; private set; }

    /// <summary>True once the arrival's fade has been held behind a dialog.</summary>
    public bool FadeHeld { get; private set; }

    /// <summary>
    /// A movie is starting: before arrival, it dismisses the loading screen.
    /// </summary>
    public void MovieStarting()
    {
        // Once the screen is down, it isn't hidden twice; after arrival, movies no longer touch
        // it.
        if (Arrived || !LoadScreenUp) return;
        LoadScreenUp = false;
        _output.HideLoadScreen();
    }

    /// <summary>
    /// Marks the load as finished and starts the movie hold's frame window.
    /// </summary>
    public void FinishLoad()
    {
        LoadFinished = true;
        _moviesFrom = _framesDrawn() + FramesBeforeWorld;
    }

    /// <summary>
    /// True while the loading screen is still up before arrival and the movie hold's frame window
    /// hasn't run out (never on a surface that counts no frames).
    /// </summary>
    public bool HoldsMovies => _countsFrames && LoadScreenUp && !Arrived && _framesDrawn() < _moviesFrom;

    /// <summary>True while the arrival's audio release and fade wait for a pending autosave; <see cref="ReleaseAfterAutosave"/> runs them.</summary>
    public bool HeldForAutosave { get; private set; }

    /// <summary>
    /// Arrives once the load has finished and no movie is busy. Call once per frame from the main loop.
    /// </summary>
    /// <param name="autosavePending">When set, the audio release and the fade are deferred until <see cref="ReleaseAfterAutosave"/>.</param>
    public void Update(bool movieBusy, bool dialogState, bool holdFade = false, bool autosavePending = false)
    {
        // Arrival happens once: the Arrived check makes later calls do nothing.
        if (Arrived || !LoadFinished || movieBusy) return;
        Arrive(dialogState || holdFade, autosavePending);
    }

    private void Arrive(bool hold, bool autosavePending)
    {
        Arrived = true;
        // A fade-only arrival has no loading screen or load sound mode, so it only starts the area
        // audio and goes neither black nor into a fade.
        if (!_withLoadScreen)
        {
            _output.StartAreaAudio();
            return;
        }
        if (LoadScreenUp)
        {
            LoadScreenUp = false;
            _output.HideLoadScreen();
            // The world frame is due FramesBeforeWorld frames later, or at once when no frames are counted.
            _worldFrom = _framesDrawn() + (_countsFrames ? FramesBeforeWorld : 0);
        }
        // The screen goes black before the audio and fade steps, including when an autosave holds
        // them, so the scene never shows unfaded.
        _output.Black();
        if (autosavePending)
        {
            // The audio release and the fade wait for ReleaseAfterAutosave.
            HeldForAutosave = true;
            return;
        }
        // The load sound mode is released before the area audio starts; ReleaseAfterAutosave keeps
        // the same order.
        _output.ReleaseLoadSoundMode();
        _output.StartAreaAudio();
        FadeInOrHold(hold);
    }

    /// <summary>
    /// Runs the steps deferred for a pending autosave: releases the load sound mode, starts the
    /// area audio and, when the fade belongs to this arrival, fades in or holds the fade.
    /// </summary>
    /// <param name="fadeIn">Whether the arrival fade belongs to this arrival.</param>
    /// <param name="dialogState">Whether a dialog holds the fade.</param>
    public void ReleaseAfterAutosave(bool fadeIn, bool dialogState)
    {
        // Runs only while held, so repeated calls can't restart the audio or the fade.
        if (!HeldForAutosave) return;
        HeldForAutosave = false;
        _output.ReleaseLoadSoundMode();
        _output.StartAreaAudio();
        // When the fade has passed to another transition, only the audio is resumed and OwnsFade
        // stays false.
        if (fadeIn) FadeInOrHold(dialogState);
    }

    private void FadeInOrHold(bool hold)
    {
        if (hold)
        {
            FadeHeld = true;
            _output.HoldFade();
        }
        else _output.FadeIn();
        // Ownership is taken whether the fade ran or was held; FadeReplaced is the only thing that
        // clears it.
        OwnsFade = true;
    }
}
