/*
 * Drives the main Godot scene each frame. _Process samples profiling, moves cameras, wind and
 * grass, and suspends GUI input while a transition is pending. It then sets video effect and fog;
 * with an area loaded and no save running, it runs dialog automation, steps the world unless
 * arrival holds it, and syncs every creature view. Arrival, fade and HUD visibility update after
 * that. The named input gates built in the constructor are read by HUD, fade hold and the gate
 * description, and the fade is a tuple of start alpha, target alpha, wait, run and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    public override void _Process(double delta)
    {
        // The profiler frame ends before this frame's "Main" scope opens below, so that scope and
        // its nested ones count toward the next frame's sample.
        _dev.SampleProfilerSeries();
        Profiler.EndFrame();
        _cameras.Update(delta);
        // StartPlayedSession sets PlayedSessionStart, so this fires once, on the first frame that
        // has a campaign.
        if (_area?.World?.Campaign is { PlayedSessionStart: null } campaign)
        {
            campaign.StartPlayedSession();
        }

        UpdateMenuSaveShot();
        // Wind ticks before grass sway so the grass reads this frame's wind; the grass is handed
        // Wind even when it is null.
        EmitterNode.Wind?.Tick((float)delta);
        _grass?.Sway((float)delta, EmitterNode.Wind);
        AddPlayerWind((float)delta);
        // A using declaration, so the "Main" scope stays open until _Process returns, including
        // the arrival, fade and HUD steps at its end.
        using var profile = Profiler.Scope("Main");
        if (ViewMotionTrace.On && _area is { } windTraced)
        {
            ViewMotionTrace.Write(windTraced.Creatures, delta, windTraced.World.Time);
        }
        _dev.UpdateDebugPanel();
        _dev.UpdateFpsDisplay(delta);

        // The timer keeps falling below zero; the prompt shows _message only while time is left,
        // e.g. set to 3, it clears after 3 s of deltas.
        _messageTime -= delta;
        _prompt.Text = _messageTime > 0 ? _message : "";

        // GUI input is switched only when suspension changes, not every frame; a captured mouse is
        // made visible so the cursor shows during the transition.
        var suspended = _area?.World.TransitionPending ?? false;
        if (suspended != _inputSuspended)
        {
            _inputSuspended = suspended;
            GetViewport().GuiDisableInput = suspended;
            if (suspended && Input.MouseMode == Input.MouseModeEnum.Captured)
            {
                Input.MouseMode = Input.MouseModeEnum.Visible;
            }
        }
        var videoEffect = _area?.World.ActiveVideoEffect;

        _scene.UpdateVideoEffect(videoEffect, _resources, _area?.World, _dialogue, delta);
        // With no dialogue, the null-conditional yields null, which is not true, so ambient
        // occlusion leaves conversation mode.
        _scene.AmbientOcclusion.InConversation =
            _dialogue?.InCameraConversation == true;
        var seeThrough = _area?.World.ForceSightSceneOn == true;
        ForceSightDrawing.Update(seeThrough);
        HologramDrawing.ForceSight = seeThrough;
        // Without an area the fog is AreaFog.None and force sight is off.
        _scene.ApplyFog(_area?.World.Fog ?? AreaFog.None, seeThrough);
        UpdateMiniGamePointer();

        // Dialog automation, world stepping and creature views all wait while a save is in
        // progress.
        if (_area != null && !_saving)
        {
            using (Profiler.Scope("Main.DialogAutomation"))
            {
                WatchDialogLoop(_area.World.Conversation);
                // A scripted reply takes the whole turn: when it answers, neither the skip nor the
                // autodialog branch below acts this frame.
                var scripted = TryScriptedReply(_area.World.Conversation);
                if (!scripted)
                {
                    if (_skippingIntro || _args.ContainsKey("skipdialog"))
                    {
                        var skip = _area.World.Conversation;
                        // A paused or ended conversation, or the one recorded in
                        // _dialogLoopStopped, is left alone so skipping cannot keep answering it.
                        if (skip is { Ended: false, Paused: false } && skip != _dialogLoopStopped)
                        {
                            skip.SkipSpeech(true, "--skipdialog");
                            skip.SendRepliesIfHoldOver();
                            // Skipping the speech can bring replies up, so a scripted reply gets a
                            // second try before the first reply is chosen.
                            if (!TryScriptedReply(skip))
                            {
                                skip.Choose(0);
                            }
                        }
                    }
                }

                if (_skippingIntro)
                {
                    UpdateSkipIntro(_area.World, (float)delta);
                }

                // Autodialog acts only on a conversation with no Duration that is not speaking,
                // and picks the first reply at most once every 0.3 s.
                if (!scripted && _args.ContainsKey("autodialog")
                 && _area.World.Conversation is { Ended: false } autoConversation && autoConversation.Duration == null
                 && !autoConversation.IsSpeaking && autoConversation != _dialogLoopStopped)
                {
                    _autoDialogTimer -= (float)delta;
                    if (_autoDialogTimer <= 0)
                    {
                        _autoDialogTimer = 0.3f;
                        // The logged line truncates the conversation text to 70 characters and
                        // shows an empty string when there are no replies.
                        ConsoleLog.Print($"autodialog {autoConversation.ResRef}: \"{(autoConversation.Text.Length > 70 ? autoConversation.Text[..70] : autoConversation.Text)}\" -> \"{(autoConversation.Replies.Count > 0 ? autoConversation.Replies[0].Text : "")}\"");
                        autoConversation.Choose(0, "--autodialog");
                    }
                }
            }
            if (_area.World.InMiniGame)
            {
                UpdateMiniGameInput(_area.World);
            }
            // The world learns whether a panel's FadeHold gate is holding the screen fade, the
            // same value that pauses UpdateFade.
            _area.World.ScreenFadeHeld = FadeHeldByPanel;
            // Arrival sees whether the loading screen shows and the current fade alpha; without an
            // arrival the scene is never hidden.
            _arrival?.ObserveScreen(_loadingScreen is { Showing: true }, _fadeRect.Color.A);
            _area.World.SceneHidden = _arrival?.SceneHidden ?? false;
            // While arrival holds the world, AdvanceFrame is skipped so world time stands still;
            // _arrivalHeldWorld makes the release log print once.
            if (_arrival is { HoldsWorld: true })
            {
                _arrivalHeldWorld = true;
            }
            else
            {
                if (_arrivalHeldWorld)
                {
                    _arrivalHeldWorld = false;
                    ConsoleLog.Print($"arrival: the world runs, {2} frames drawn after the loading screen");
                }
                _area.World.AdvanceFrame((float)delta);
                // _worldStarted makes StartSaveNameFill run once, on the first advancing frame
                // after arrival reports Arrived.
                if (_arrival is { Arrived: true } && !_worldStarted)
                {
                    _worldStarted = true;
                    StartSaveNameFill();
                }
            }
            _dialogue?.UpdateHold();
            _player?.ApplyFacingSnap();
            // Passing 0 while paused freezes the duck ramp; viewDelta does the same for creature
            // views.
            UpdateConversationDuck(_area.World, _area.World.IsPaused ? 0 : (float)delta);
            UpdateScriptAutosave();
            UpdateMiniGameView((float)delta);
            var viewDelta = _area.World.IsPaused ? 0 : (float)delta;
            using (Profiler.Scope("Main.SpawnViews"))
            {
                _spawnViews.Pump(_area.World);
            }
            using (var viewProfile = Profiler.Scope("Main.CreatureViews"))
            {
                var forArea = _area;
                // The lookup is cached per area instance, compared by reference, so CreatureOf is
                // only fetched again after the area changes.
                if (_creatureForArea != forArea)
                {
                    _creatureForArea = forArea;
                    _creatureFor = forArea.Loader.CreatureOf;
                }
                var creatureFor = _creatureFor;
                var creatures = forArea.Creatures;
                // No camera is passed while the loading screen shows.
                var camera = _loadingScreen is { Showing: true } ? null : GetViewport().GetCamera3D();
                _jumpFadeCuts.Update(camera, forArea.World.Time);
                var conversation = forArea.World.Conversation;
                // RuntimeHelpers.GetHashCode gives the object's identity hash, ignoring any
                // overridden GetHashCode; 0 stands for no running conversation and entry -1 goes
                // with it.
                var talk = conversation is { Ended: false } ? RuntimeHelpers.GetHashCode(conversation) : 0;
                var entry = talk == 0 ? -1 : forArea.World.Conversation.EntrySerial;
                // A cut is marked when a conversation starts, is replaced, or moves to a new entry
                // serial, e.g. serial 4 to 5 cuts at the current world time.
                if (talk != 0 && (talk != _jumpFadeTalk || entry != _jumpFadeEntry))
                {
                    _jumpFadeCuts.Cut(forArea.World.Time);
                }
                _jumpFadeTalk = talk;
                _jumpFadeEntry = entry;
                var shotSettled = _jumpFadeCuts.Settled(forArea.World.Time);
                for (var i = 0; i < creatures.Count; i++)
                {
                    var view = creatures[i];
                    // The filter only swallows the exception when _viewFaults.Catch returns true;
                    // otherwise it propagates out of _Process.
                    try
                    {
                        SyncCreatureView(view, viewDelta, (float)delta, creatureFor, camera, forArea, shotSettled);
                    }
                    catch (Exception exception) when (_viewFaults.Catch("Main.CreatureViews", exception, view.Core))
                    {
                        /* that one creature keeps the pose it last finished with,
                           and the creatures after it still get their pose this frame */
                    }
                }
            }
        }
        // These run with or without an area, so fades and HUD keep updating during loading.
        UpdateArrival();
        UpdateFade(delta);
        UpdateHudShown();
        if (_area?.World.Trace == true && _screens?.Hud is { } tracedHud && _dialogue is { } tracedDialogue)
        {
            // The trace runs deferred, after this frame's processing; the validity check covers a
            // dialogue or HUD freed before it runs.
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(tracedDialogue)
                 && GodotObject.IsInstanceValid(tracedHud))
                {
                    tracedDialogue.TraceLook(tracedHud.Visible, _fadeRect.Color.A);
                }
            }).CallDeferred();
        }
        if (_dev.ControlActive)
        {
            _dev.UpdateControl();
        }
    }

    /// <summary>
    /// Updates one creature's visuals in a fixed order: pose, ground tilt, look, hand items,
    /// alignment, force sight, animation events, then jump fade. The player's own view is released
    /// instead of synced from its core. Under pause viewDelta is 0, and SettleDrawUnderPause then
    /// gets the real frame delta.
    /// </summary>
    private void SyncCreatureView(CreatureView view, float viewDelta, float delta, Func<GameObject, Creature> creatureFor, Camera3D camera, LoadedArea area, bool shotSettled)
    {
        if (view.Core != _player?.Core)
        {
            view.Sync(viewDelta);
        }
        else
        {
            view.Release();
        }
        view.Visual.UpdateGroundTilt(area.World, view.Core, viewDelta);
        view.SyncLook(creatureFor);
        if (viewDelta == 0)
        {
            view.SettleDrawUnderPause(delta);
        }
        view.SyncHandItems();
        area.Loader.SyncAlignment(view.Core, view.Visual);
        area.Loader.SyncForceSight(view.Core, view.Visual);
        view.SyncAnimationEvents();
        view.SyncJumpFade(camera, area.Root, shotSettled);
    }

    /// <summary>
    /// Visible needs no Hud gate and no dev hiding; Undrawn follows free look. HudShown also needs
    /// the menu and level-up closed. A null Menu matches neither pattern, so the HUD counts as
    /// shown.
    /// </summary>
    private void UpdateHudShown()
    {
        if (_screens?.Hud == null)
        {
            return;
        }
        var hudAllowed = !_inputGates.Any(InputGate.Hud);
        _screens.Hud.Visible = hudAllowed && !_dev.HudHidden;
        var undrawn = _cameras.InFreeLook;
        _screens.Hud.Undrawn = undrawn;
        var shown = hudAllowed && _screens?.Menu is not ({ IsOpen: true } or { LevelUpOpen: true });
        _screens.Hud.HudShown = shown;
        if (_screens?.FloatingText != null)
        {
            _screens.FloatingText.HudShown = shown;
            // Floating text is hidden here during dev hiding or free look but never made visible
            // again by this method.
            if (_dev.HudHidden || undrawn)
            {
                _screens.FloatingText.Visible = false;
            }
        }
    }

    internal readonly Autosave _autosave = new(null);
    private IReadOnlyList<string> _transitionMovies = [];
    private IReadOnlyList<string> _autosaveMovies = [];
    internal readonly Dictionary<string, string> _args = [];
    private readonly AutoPauseOverrides _autoPauseOverrides = new();
    private readonly SkipThrottleOverride _skipThrottleOverride = new();
    private readonly StatusSummaryBlock _notifications = new();
    private readonly MessageLog _messages = new();
    private readonly AutoAnswerLoopGuard _dialogLoopGuard = new();
    private readonly DialogLocks _dialogLocks = new();
    private string _message = "";
    internal IReadOnlyList<string> _modules = [];
    private readonly JumpGhost.CutClock _jumpFadeCuts = new();
    /// <summary>
    /// Starts at -1, the same value a frame with no conversation stores, so no cut fires before the
    /// first conversation.
    /// </summary>
    private int _jumpFadeEntry = -1;
    private readonly FrameFaults _viewFaults = new(ConsoleLog.Print);
    /// <summary>
    /// Last traced duck phase; starting at "out" keeps a silent start from being logged.
    /// </summary>
    private string _duckPhase = "out";
    /// <summary>
    /// Case-insensitive, so resRefs differing only in case share one cached sample.
    /// </summary>
    private readonly Dictionary<string, SoundFile> _uiSounds = new(StringComparer.OrdinalIgnoreCase);
    internal readonly PipelineWarmup _pipelineWarmup = new();
    private readonly SpawnPreparation _spawnPreparation = new();
    private readonly SpawnViews _spawnViews = new();

    /// <summary>
    /// Every world log line is printed; a line starting "[message] " also goes to the prompt
    /// without its prefix, e.g. "[message] Door locked" shows "Door locked".
    /// </summary>
    private void OnWorldLog(string message)
    {
        ConsoleLog.Print(message);
        if (message.StartsWith("[message] ", StringComparison.Ordinal))
        {
            ShowMessage(message[(message.IndexOf(' ') + 1)..]);
        }
    }

    /// <summary>
    /// Whatever TryReadSample returns is cached, so each resRef is read at most once; nothing plays
    /// before _data exists.
    /// </summary>
    private void PlayUiSound(string resRef)
    {
        if (_data == null)
        {
            return;
        }
        if (!_uiSounds.TryGetValue(resRef, out var sample))
        {
            _uiSounds[resRef] = sample = _data.TryReadSample(resRef);
        }
        Samples.Play2D(this, sample, _mixer, SoundGroup.Sound, 127, resRef);
    }

    private IReadOnlyList<SavedMod> _saveMods = [];
    private IReadOnlyList<ModLeftOut> _modsLeftOut = [];
    private IReadOnlyList<string> _modRequires = [];

    private double _cameraLogUntil = double.NegativeInfinity;
    private readonly bool[] _padDpad = new bool[4];
    private readonly bool[] _padTriggerDown = new bool[2];
    internal MovieQueue _movies = MovieQueue.None();
    private readonly RegionMask _regionMask = new();

    private readonly object _saveSoundMode = new();
    private readonly object _pazaakSoundMode = new();

    public Main()
    {
        // The gates are built first; their lambdas read fields only when evaluated, so screens and
        // the area may be set up later.
        _inputGates = BuildInputGates();
        _dev = new DevHost(this);
        _cameras = new CameraRig(this);
    }

    /// <summary>
    ///     Predicates of every block, held key and forced pause, in priority order.
    /// </summary>
    private InputGates BuildInputGates()
    {
        // Each gate has a name, the flags it takes, and a predicate evaluated against the current
        // state whenever the gates are queried.
        var gates = new InputGates(() => _screens != null);

        // Blocked.
        gates.Add("movie", InputGate.Blocked | InputGate.Look,
            () => _moviePlayer is { IsPlaying: true });
        gates.Add("credits", InputGate.Blocked | InputGate.Hud,
            () => _area?.World is { CreditsInProgress: true } || _screens?.Credits?.Covers == true);

        // Held.
        gates.Add("loading", InputGate.Held | InputGate.MenuKey, () => WorldNotStarted);
        // A computer conversation holds input even when ConversationTakesInput is false.
        gates.Add("conversation", InputGate.Held | InputGate.MenuKey | InputGate.Party
                                  | InputGate.Summary | InputGate.TransitPanel | InputGate.Hud,
            () => _area?.World is { ConversationTakesInput: true }
                  || _area?.World.Conversation is { Ended: false, IsComputer: true });
        gates.Add("menu", InputGate.Held | InputGate.Party | InputGate.Summary | InputGate.TransitPanel
                          | InputGate.EdgePan | InputGate.FadeHold | InputGate.QuickSave | InputGate.OverMenu,
            () => _screens?.Menu?.IsOpen == true);
        gates.Add("level-up", InputGate.Held | InputGate.Party | InputGate.Summary | InputGate.TransitPanel
                              | InputGate.EdgePan | InputGate.QuickSave | InputGate.OverMenu,
            () => _screens?.Menu?.LevelUpOpen == true);
        gates.Add("container", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                               | InputGate.TransitPanel | InputGate.EdgePan,
            () => _screens?.Container?.IsOpen == true);
        gates.Add("store", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                           | InputGate.TransitPanel | InputGate.Camera | InputGate.Hud | InputGate.FadeHold,
            () => _screens?.Store?.IsOpen == true);
        gates.Add("upgrade", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                             | InputGate.TransitPanel | InputGate.Camera | InputGate.Hud,
            () => _screens?.Upgrade?.IsOpen == true);
        gates.Add("station", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                             | InputGate.TransitPanel | InputGate.Camera | InputGate.Hud,
            () => _screens?.ItemStation?.IsOpen == true);
        gates.Add("galaxymap", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                               | InputGate.TransitPanel | InputGate.Camera | InputGate.Hud | InputGate.FadeHold,
            () => _screens?.GalaxyMap?.IsOpen == true);
        gates.Add("archetype", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                               | InputGate.TransitPanel | InputGate.Camera | InputGate.EdgePan | InputGate.Hud
                               | InputGate.FadeHold | InputGate.QuickSave,
            () => _screens?.Archetype?.IsOpen == true);
        gates.Add("pazaak", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                            | InputGate.TransitPanel | InputGate.EdgePan,
            () => _area?.World.PazaakRunning == true);
        gates.Add("party-select", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                                  | InputGate.TransitPanel | InputGate.EdgePan | InputGate.FadeHold,
            () => _screens?.Party?.IsSelecting == true);
        gates.Add("summary", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan,
            () => _screens?.StatusSummary?.IsOpen == true);
        gates.Add("console", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan
                             | InputGate.QuickSave, () => _dev.ConsoleFocused);
        gates.Add("cheat console", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan
                                   | InputGate.QuickSave, () => _cheatConsole?.IsOpen == true);
        gates.Add("transition", InputGate.Held | InputGate.MenuKey | InputGate.Summary | InputGate.Camera,
            () => _area?.World.TransitionPending == true);
        gates.Add("devices off", InputGate.Held | InputGate.MenuKey | InputGate.Party,
            () => _area?.World is { DevicesActive: false });
        gates.Add("saving", InputGate.Held | InputGate.MenuKey | InputGate.Summary | InputGate.Camera
                            | InputGate.QuickSave, () => _saving);
        gates.Add("mini-game", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary
                               | InputGate.TransitPanel | InputGate.Hud, () => _area?.World.InMiniGame == true);
        // Unlike the gates above it, this one is Blocked rather than Held.
        gates.Add("dialog state (a conversation on its way)",
            InputGate.Blocked | InputGate.MenuKey | InputGate.Summary,
            () => _area?.World is { DialogState: true });
        gates.Add("conversation hold", InputGate.TransitPanel | InputGate.Camera | InputGate.Hud,
            () => _dialogue?.HoldsLook == true);

        // Held by a Pelbenia panel, which has no gate of its own above.
        gates.Add("pelbenia menu", InputGate.Hud, () => _screens?.Menu?.PelbeniaShown == true);
        gates.Add("pelbenia party", InputGate.Hud, () => _screens?.Party?.PelbeniaShown == true);

        gates.Add("pazaak screen", InputGate.Camera | InputGate.Hud, () => _screens?.Pazaak?.IsOpen == true);
        gates.Add("game over", InputGate.Hud, () => _area?.World.GameOver == true);

        // Never hide the hud.
        gates.Add("tutorial", InputGate.Summary | InputGate.EdgePan | InputGate.Look | InputGate.QuickSave,
            () => _screens?.Tutorial?.IsShowing == true);
        gates.Add("message box", InputGate.Summary | InputGate.Look | InputGate.QuickSave,
            () => _screens?.Confirm?.IsOpen == true || ModsQuestionOpen);
        gates.Add("datapad", InputGate.Look | InputGate.QuickSave, () => _screens?.Datapads?.IsShowing == true);
        gates.Add("script message", InputGate.Summary | InputGate.Look | InputGate.QuickSave,
            () => _screens?.ScriptMessage?.IsOpen == true);
        gates.Add("prompt", InputGate.Look, () => OpenPrompts.AnyOpen);
        gates.Add("on-screen keyboard", InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Look
                                        | InputGate.QuickSave, () => UiOnScreenKeyboard.AnyOpen);
        gates.Add("credits cover", InputGate.Look | InputGate.QuickSave, () => _screens?.Credits?.Covers == true);
        gates.Add("world loading", InputGate.Summary, () => _area?.World.Loading == true);
        gates.Add("transition starting",
            InputGate.Summary | InputGate.QuickSave, () => _transitionPending);
        gates.Add("arrival", InputGate.Summary | InputGate.QuickSave, () => _arrival is { Arrived: false });

        gates.Add("fade", InputGate.Summary,
            () => _fadeRect.Color.A > MinFadeRun);

        gates.Add("movie busy", InputGate.Summary | InputGate.QuickSave, () => _moviePlayer?.Busy == true);
        gates.Add("talk", InputGate.QuickSave, () => _area?.World.Conversation is { Ended: false });
        // Only activation is taken, and only while the world says the player's activation is held.
        gates.Add("after a conversation", InputGate.Activate,
            () => _area?.World.PlayerActivationHeld == true);

        return gates;
    }

    /// <summary>One line naming every gate, whether it holds and whether it is taking it this frame.</summary>
    internal string DescribeInputGates()
    {
        // Gives one line of the form "gates: held=… blocked=… look=1 … menu_open=0
        // active=menu,talk".
        var line = new System.Text.StringBuilder("gates:");
        line.Append(" held=").Append(InputHeldBy() ?? "none");
        line.Append(" blocked=").Append(InputBlockReason() ?? "none");
        foreach (InputGate bit in Enum.GetValues<InputGate>())
        {
            // Enum values up to 2 are left out of the per-flag list.
            if ((uint)bit > 2)
            {
                // Look and QuickSave are queried together with Held.
                var what = bit is InputGate.Look or InputGate.QuickSave ? bit | InputGate.Held : bit;
                line.Append(' ').Append(bit.ToString().ToLowerInvariant()).Append('=')
                    .Append(_inputGates.Any(what) ? '1' : '0');
            }
        }
        line.Append(" menu_open=").Append(_screens?.Menu?.IsOpen == true ? '1' : '0');
        line.Append(" active=");
        var active = 0;
        foreach (var gate in _inputGates.Describe())
        {
            if (gate.Item3)
            {
                // Spaces become underscores so the active list stays one token, e.g. "cheat
                // console" becomes "cheat_console".
                line.Append(active++ == 0 ? "" : ",").Append(gate.Item1.Replace(' ', '_'));
            }
        }
        if (active == 0)
        {
            line.Append("none");
        }
        return line.ToString();
    }

    /// <summary>
    /// The duck ramp follows whether dialogue is shown every call; the rest only logs, and only in
    /// trace mode.
    /// </summary>
    private void UpdateConversationDuck(GameWorld world, float dt)
    {
        var mixer = _mixer;
        if (mixer == null)
        {
            return;
        }
        var before = mixer.DuckRamp.Amount;
        mixer.UpdateConversationDuck(world.DialogueShown, dt);
        if (!world.Trace)
        {
            return;
        }
        // Only when the ramp actually moved, and only when that means something different:
        // stating every frame, or a talk stopping before the ramp finished, is noise.
        var after = mixer.DuckRamp.Amount;
        // At 1 or more the duck is "in" and at 0 or less "out"; between them the change sets the
        // phase, e.g. 0.40 to 0.45 is "going in". With no change the previous phase is kept.
        var phase = after >= 1f ? "in" : after <= 0f ? "out"
                  : after > before ? "going in" : after < before ? "going out" : _duckPhase;
        if (phase == _duckPhase)
        {
            return;
        }
        _duckPhase = phase;
        var talk = world.Conversation;
        ConsoleLog.Print($"[trace] conversation duck {phase} at {world.Time:0.00} s: streams ×{mixer.ConversationDuck:0.000} "
                         + $"(music {mixer.StreamGain(SoundGroup.Music, 127, 1f):0.000}), "
                         + $"sound-object samples ×{mixer.SoundObjectDuck:0.000}{(talk != null ? $" ({talk.ResRef} E{talk.Entry?.Index})" : "")}");
    }

    private void OnFade(bool fadeOut, float wait, float run, Vector3 color)
    {
        StartFade(fadeOut, wait, run, color);
    }

    /// <summary>
    /// A fade out runs alpha 0 to 1 and a fade in 1 to 0, starting from the first alpha at once.
    /// Run never drops below MinFadeRun, so the tuple's run item marks the fade as active.
    /// _fadeJustStarted stops the first UpdateFade from counting time.
    /// </summary>
    private void StartFade(bool fadeOut, float wait, float run, Vector3 color)
    {
        _arrival?.FadeReplaced();
        var from = fadeOut ? 0f : 1f;
        _fadeRect.Color = new Color(color.X, color.Y, color.Z, from);
        _fade = (from, 1f - from, wait, MathF.Max(run, MinFadeRun), 0f);
        _fadeJustStarted = true;
        ApplyFade();
    }

    /// <summary>
    /// Elapsed time grows only when the fade is active, arrival is not waiting for the world, and
    /// no panel holds the fade. Deltas of 5 s or more are dropped so one long frame cannot finish a
    /// fade.
    /// </summary>
    private void UpdateFade(double delta)
    {
        if (_fade.Item4 <= 0 || _arrival is { FadeWaitsForWorld: true })
        {
            return;
        }
        if (_fadeJustStarted)
        {
            _fadeJustStarted = false;
        }
        else if (delta < 5 && !FadeHeldByPanel)
        {
            _fade.Item5 += (float)delta;
        }
        ApplyFade();
    }

    internal bool FadeHeldByPanel => _inputGates.Any(InputGate.FadeHold);

    /// <summary>
    /// When run is at its minimum the fade is a step: alpha jumps once the wait is over. Otherwise
    /// it is linear after the wait, e.g. wait 0.5, run 2, elapsed 1.5 gives 0.5.
    /// </summary>
    private void ApplyFade()
    {
        if (_fade.Item4 <= 0)
        {
            return;
        }
        var progress = _fade.Item4 <= MinFadeRun
            ? _fade.Item5 >= _fade.Item3 ? 1f : 0f
            : Math.Clamp((_fade.Item5 - _fade.Item3) / _fade.Item4, 0f, 1f);
        var current = _fadeRect.Color;
        _fadeRect.Color = new Color(current.R, current.G, current.B, Mathf.Lerp(_fade.Item1, _fade.Item2, progress));
        // Zeroing run ends the fade while leaving the final alpha in place.
        if (progress >= 1f)
        {
            _fade.Item4 = 0;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Held-key and mini-game pad tracking see every event before any handler can mark it
        // handled.
        HeldInput.OnEvent(@event);
        TrackMiniGamePad(@event);
        if (_cheatConsole is { Enabled: true } cheatConsole)
        {
            var focus = GetViewport().GuiGetFocusOwner();
            // The cheat console is told whether a text field has focus; when it takes the event,
            // nothing after it sees it.
            if (cheatConsole.HandleInput(@event, focus is LineEdit or TextEdit))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
        }
        else
        {
            // The dev console only gets input while the cheat console is not enabled, and does not
            // stop the event.
            _dev.ConsoleInput(@event);
        }
        if (_cameras.FreeLookInput(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_dev.GalleryInput(@event))
        {
            GetViewport().SetInputAsHandled();
        }
    }
}
