/*
 * Runs the main node's per-frame work: input routing, the screen fade, dialog automation,
 * advancing the world, syncing creature views and showing the HUD. A table of named input gates
 * pairs flag sets with conditions, and the fade, the HUD and the gate summary all query it through
 * _inputGates.Any. _Process works in a fixed order. Cameras and the profiler come first, then a
 * return while in the launcher, then world work only while an area is loaded and no save runs,
 * then arrival, fade, load settling and the HUD, with the dev-control sweep last. _Input stops at
 * the first handler that consumes an event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

public partial class Main
{
    internal readonly Autosave _autosave = new();
    private IReadOnlyList<string> _transitionMovies = Array.Empty<string>();
    private IReadOnlyList<string> _autosaveMovies = Array.Empty<string>();
    /// <summary>
    /// Keyed by command-line switch name; _Process only tests whether "skipdialog" or "autodialog"
    /// is present, never the values.
    /// </summary>
    internal readonly Dictionary<string, string> _args = new();
    private readonly AutoPauseOverrides _autoPauseOverrides = new();
    private readonly SkipThrottleOverride _skipThrottleOverride = new();
    private readonly StatusSummaryBlock _notifications = new();
    private readonly MessageLog _messages = new();
    private readonly DialogLocks _dialogLocks = new();
    /// <summary>
    /// Shown in _prompt while _messageTime is above zero and blanked once it runs out.
    /// </summary>
    private string _message = "";
    internal IReadOnlyList<string> _modules = Array.Empty<string>();
    /// <summary>
    /// Updated each frame with the current camera, cut whenever a conversation or its entry
    /// changes, and asked whether the shot has settled before the creature views apply their jump
    /// fade.
    /// </summary>
    private readonly JumpGhost.CutClock _jumpFadeCuts = new();
    /// <summary>
    /// -1 while no conversation is running. It pairs with _jumpFadeTalk so that a change to either
    /// one counts as a cut.
    /// </summary>
    private int _jumpFadeEntry = -1;
    /// <summary>
    /// Filters exceptions from each creature view's sync and reports them through ConsoleLog.Print.
    /// When Catch accepts a fault, the loop moves on to the next view.
    /// </summary>
    private readonly FrameFaults _viewFaults = new(ConsoleLog.Print);
    // Which side of the crossfade the dialogue ducking is headed to or settled on, so the trace
    // reports the change rather than every frame of it.
    private string _duckPhase = "out";
    /// <summary>
    /// Resrefs match regardless of case. Whatever TryReadSample returns is stored, null included,
    /// so a resref is read from the data at most once.
    /// </summary>
    private readonly Dictionary<string, SoundFile> _uiSounds = new(StringComparer.OrdinalIgnoreCase);
    internal readonly PipelineWarmup _pipelineWarmup = new();
    // The save we are in: its logged mods, and the ones the current campaign leaves out.
    private IReadOnlyList<SavedMod> _saveMods = Array.Empty<SavedMod>();
    private IReadOnlyList<ModLeftOut> _modsLeftOut = Array.Empty<ModLeftOut>();
    private IReadOnlyList<string> _modRequires = Array.Empty<string>();
    private double _cameraLogUntil = double.NegativeInfinity;
    private readonly bool[] _padDpad = new bool[4];
    private readonly bool[] _padTriggerDown = new bool[2];
    internal MovieQueue _movies = MovieQueue.None();
    private readonly RegionMask _regionMask = new();
    private readonly object _saveSoundMode = new();
    private readonly object _pazaakSoundMode = new();

    /// <summary>
    /// The gates are built first, but their conditions are lambdas read only when a gate is
    /// queried. That is why they can name _dev, _screens and _area, which are set later.
    /// </summary>
    public Main()
    {
        _inputGates = BuildInputGates();
        _dev = new DevHost(this);
        _cameras = new CameraRig(this);
    }

    /// <summary>
    /// Each gate is a name, a set of flags and a condition. Several gates can be open at once, and
    /// a flag applies when any open gate carries it. The order of Add calls is the order in which
    /// DescribeInputGates lists the active names.
    /// </summary>
    private InputGates BuildInputGates()
    {
        InputGates gates = new(() => _screens is not null);

        // A movie is playing: input is blocked and the free look held.
        gates.Add("movie", InputGate.Blocked | InputGate.Look,
            () => _moviePlayer?.IsPlaying is true);

        // The end-of-game credit roll.
        gates.Add("credits",
            InputGate.Blocked | InputGate.Hud,
            () => _area?.World.CreditsInProgress is true ||
                  _screens?.Credits?.Covers is true);

        // The gap between entering the game and the world starting.
        gates.Add("loading",
            InputGate.Held | InputGate.MenuKey,
            () => WorldNotStarted);

        // Opens while the world says the conversation takes input, or while a computer
        // conversation has not ended. The broader "talk" gate below covers any unended
        // conversation, but it carries only QuickSave.
        gates.Add("conversation",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Hud,
            () => _area?.World.ConversationTakesInput is true || _area?.World.Conversation is
                      { Ended: false, IsComputer: true });

        // This gate and the level-up gate both read the menu screen. Only this one adds FadeHold,
        // so an open level-up page does not freeze the fade clock.
        gates.Add("menu",
            InputGate.Held | InputGate.Party | InputGate.Summary | InputGate.TransitPanel |
            InputGate.EdgePan | InputGate.FadeHold | InputGate.QuickSave | InputGate.OverMenu,
            () => _screens?.Menu?.IsOpen is true);

        gates.Add("level-up",
            InputGate.Held | InputGate.Party | InputGate.Summary | InputGate.TransitPanel |
            InputGate.EdgePan | InputGate.QuickSave | InputGate.OverMenu,
            () => _screens?.Menu?.LevelUpOpen is true);

        gates.Add("container",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.EdgePan,
            () => _screens?.Container?.IsOpen is true);

        gates.Add("store",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Camera | InputGate.Hud | InputGate.FadeHold,
            () => _screens?.Store?.IsOpen is true);

        gates.Add("upgrade",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Camera | InputGate.Hud,
            () => _screens?.Upgrade?.IsOpen is true);

        // The Item Appearance Station.
        gates.Add("station",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Camera | InputGate.Hud,
            () => _screens?.ItemStation?.IsOpen is true);

        gates.Add("galaxymap",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Camera | InputGate.Hud | InputGate.FadeHold,
            () => _screens?.GalaxyMap?.IsOpen is true);

        gates.Add("archetype",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Camera | InputGate.EdgePan | InputGate.Hud |
            InputGate.FadeHold | InputGate.QuickSave,
            () => _screens?.Archetype?.IsOpen is true);

        gates.Add("pazaak",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.EdgePan,
            () => _area?.World.PazaakRunning is true);

        gates.Add("party-select",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.EdgePan | InputGate.FadeHold,
            () => _screens?.Party?.IsSelecting is true);

        gates.Add("summary",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan,
            () => _screens?.StatusSummary?.IsOpen is true);

        gates.Add("console",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan | InputGate.QuickSave,
            () => _dev.ConsoleFocused);

        gates.Add("cheat console",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.EdgePan | InputGate.QuickSave,
            () => _cheatConsole?.IsOpen is true);

        gates.Add("transition",
            InputGate.Held | InputGate.MenuKey | InputGate.Summary | InputGate.Camera,
            () => _area?.World.TransitionPending is true);

        // The "is false" test opens this gate only when a world reports its devices inactive. With
        // no area loaded the gate stays shut.
        gates.Add("devices off",
            InputGate.Held | InputGate.MenuKey | InputGate.Party,
            () => _area?.World.DevicesActive is false);

        gates.Add("saving",
            InputGate.Held | InputGate.MenuKey | InputGate.Summary | InputGate.Camera |
            InputGate.QuickSave,
            () => _saving);

        gates.Add("mini-game",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Summary |
            InputGate.TransitPanel | InputGate.Hud,
            () => _area?.World.InMiniGame is true);

        // The property pattern needs a non-null world whose DialogState is true.
        gates.Add("dialog state (a conversation on its way)",
            InputGate.Blocked | InputGate.MenuKey | InputGate.Summary,
            () => _area?.World is { DialogState: true });

        gates.Add("pelbenia menu",
            InputGate.Hud,
            () => _screens?.Menu?.PelbeniaShown is true);

        gates.Add("pelbenia party",
            InputGate.Hud,
            () => _screens?.Party?.PelbeniaShown is true);

        gates.Add("pazaak screen",
            InputGate.Camera | InputGate.Hud,
            () => _screens?.Pazaak?.IsOpen is true);

        gates.Add("game over",
            InputGate.Hud,
            () => _area?.World.GameOver is true);

        gates.Add("tutorial",
            InputGate.Summary | InputGate.EdgePan | InputGate.Look | InputGate.QuickSave,
            () => _screens?.Tutorial?.IsShowing is true);

        // Also opens while the mods question is shown, even though no confirm screen is open.
        gates.Add("message box",
            InputGate.Summary | InputGate.Look | InputGate.QuickSave,
            () => _screens?.Confirm?.IsOpen is true || ModsQuestionOpen);

        gates.Add("datapad",
            InputGate.Look | InputGate.QuickSave,
            () => _screens?.Datapads?.IsShowing is true);

        gates.Add("script message",
            InputGate.Summary | InputGate.Look | InputGate.QuickSave,
            () => _screens?.ScriptMessage?.IsOpen is true);

        gates.Add("prompt",
            InputGate.Look,
            () => OpenPrompts.AnyOpen);

        gates.Add("on-screen keyboard",
            InputGate.Held | InputGate.MenuKey | InputGate.Party | InputGate.Look | InputGate.QuickSave,
            () => UiOnScreenKeyboard.AnyOpen);

        gates.Add("credits cover",
            InputGate.Look | InputGate.QuickSave,
            () => _screens?.Credits?.Covers is true);

        gates.Add("world loading",
            InputGate.Summary,
            () => _area?.World.Loading is true);

        gates.Add("transition starting",
            InputGate.Summary | InputGate.QuickSave,
            () => _transitionPending);

        // Opens only while an arrival exists and has not yet arrived. A null _arrival keeps it
        // shut.
        gates.Add("arrival",
            InputGate.Summary | InputGate.QuickSave,
            () => _arrival is { Arrived: false });

        // Stays open as long as the fade rectangle has any visible alpha, even after the fade has
        // finished. A screen left fully faded out keeps this gate open.
        gates.Add("fade",
            InputGate.Summary,
            () => _fadeRect.Color.A > 0.001f);

        gates.Add("movie busy",
            InputGate.Summary | InputGate.QuickSave,
            () => _moviePlayer?.Busy is true);

        gates.Add("talk",
            InputGate.QuickSave,
            () => _area?.World.Conversation is { Ended: false });

        gates.Add("after a conversation",
            InputGate.Activate,
            () => _area?.World.PlayerActivationHeld is true);

        return gates;
    }

    /// <summary>
    /// Builds one diagnostic line. Example: "gates: held=none blocked=none … menu_open=0
    /// active=none", with one 0/1 column per remaining InputGate value, written in lower case.
    /// </summary>
    internal string DescribeInputGates()
    {
        StringBuilder text = new("gates:");
        text.Append($" held={InputHeldBy() ?? "none"}");
        text.Append($" blocked={InputBlockReason() ?? "none"}");
        foreach (InputGate gate in Enum.GetValues<InputGate>())
        {
            // Zero is no flag at all, and Held and Blocked are already reported above through
            // InputHeldBy and InputBlockReason.
            if (gate is 0 or InputGate.Held or InputGate.Blocked)
            {
                continue;
            }
            // Look and QuickSave are queried with Held added to the mask, so their columns report
            // that combined query rather than the single flag.
            InputGate from = gate is InputGate.Look or InputGate.QuickSave
                ? gate | InputGate.Held
                : gate;
            text.Append($" {gate.ToString().ToLowerInvariant()}={(_inputGates.Any(from) ? '1' : '0')}");
        }
        text.Append($" menu_open={(_screens?.Menu?.IsOpen is true ? '1' : '0')}");
        text.Append(" active=");
        int active = 0;
        foreach ((string name, InputGate _, bool open) in _inputGates.Describe())
        {
            if (open)
            {
                // Only the first open name goes in without a comma. Spaces become underscores so
                // each name stays one token, e.g. "cheat console" becomes "cheat_console".
                text.Append((active++ == 0 ? "" : ",") + name.Replace(' ', '_'));
            }
        }
        if (active == 0)
        {
            text.Append("none");
        }
        return text.ToString();
    }

    /// <summary>
    /// Ramps the mixer's dialogue ducking and, with trace on, logs only phase changes. Phase
    /// example: an amount moving from 0.3 to 0.4 gives "going in", and reaching 1 gives "in". An
    /// unchanged value between 0 and 1 keeps the last phase, so nothing is printed.
    /// </summary>
    private void UpdateConversationDuck(GameWorld world, float dt)
    {
        SoundMixer? mixer = _mixer;
        if (mixer is null)
        {
            return;
        }

        float before = mixer.DuckRamp.Amount;
        // The caller passes a dt of 0 while the world is paused, which holds the ramp where it is.
        mixer.UpdateConversationDuck(world.DialogueShown, dt);
        if (!world.Trace)
        {
            return;
        }
        float amount = mixer.DuckRamp.Amount;
        string phase = amount >= 1f ? "in" : amount <= 0f ? "out" :
            amount > before ? "going in" : amount < before ? "going out" : _duckPhase;
        if (phase == _duckPhase)
        {
            return;
        }
        _duckPhase = phase;
        ConsoleLog.Print(
            $"[trace] conversation duck {phase} at {world.Time:0.00} s: streams ×{mixer.ConversationDuck:0.000} " +
            $"(music {mixer.StreamGain(SoundGroup.Music):0.000}), " +
            $"sound-object samples ×{mixer.SoundObjectDuck:0.000}{(world.Conversation is { } convo ? $" ({convo.ResRef} E{convo.Entry?.Index})" : "")}");
    }

    // Echo every game-log line to the console; a "[message] " line is also shown on screen.
    private void OnWorldLog(string message)
    {
        ConsoleLog.Print(message);
        if (message.StartsWith("[message] ", StringComparison.Ordinal))
        {
            string line = message;
            // IndexOf finds the space after "[message]" and the +1 skips it, so "[message] Door
            // locked" shows "Door locked".
            int chatter = message.IndexOf(' ') + 1;
            ShowMessage(line[chatter..]);
        }
    }

    // Plays a UI sound from the game data on the GUI group, cached by resref.
    private void PlayUiSound(string resRef)
    {
        // With no game data loaded, the call returns silently and plays nothing.
        if (_data is null)
        {
            return;
        }
        if (!_uiSounds.TryGetValue(resRef, out SoundFile? file))
        {
            _uiSounds[resRef] = file = _data.TryReadSample(resRef);
        }
        // Plays at a volume of 127 on the GUI group. This line relies on a mixer existing whenever
        // game data does.
        Samples.Play2D(this, file, _mixer!, SoundGroup.Gui, 127, resRef);
    }

    private void OnFade(bool fadeOut, float wait, float run, System.Numerics.Vector3 color)
    {
        StartFade(fadeOut, wait, run, color);
    }

    // Starts a fade in the given colour: from clear to full when fading out, from full to clear
    // otherwise, after the wait and over the run seconds.
    private void StartFade(bool fadeOut, float wait, float run, System.Numerics.Vector3 color)
    {
        // Arrival is told first that its fade is being replaced, before the fade state is
        // overwritten.
        _arrival?.FadeReplaced();
        float fromAlpha = fadeOut ? 0f : 1f;
        _fadeRect.Color = new Color(color.X, color.Y, color.Z, fromAlpha);
        // The tuple holds From, To, Wait, Run and Elapsed. Run is raised to at least MinFadeRun,
        // and that minimum marks a fade as an instant cut in ApplyFade.
        _fade = (fromAlpha, 1f - fromAlpha, wait, MathF.Max(run, MinFadeRun), 0f);
        // The flag makes the next UpdateFade skip its clock step, so the frame that started the
        // fade does not count toward it.
        _fadeJustStarted = true;
        // Applying at once puts the starting alpha on screen this frame.
        ApplyFade();
    }

    // Advances the fade's clock, unless the fade has just started, a panel holds it, or the
    // step is too long.
    private void UpdateFade(double delta)
    {
        if (_fade.Run <= 0f || _arrival?.FadeWaitsForWorld == true)
        {
            return;
        }
        if (_fadeJustStarted)
        {
            _fadeJustStarted = false;
        }
        else if (delta < 5.0 && !FadeHeldByPanel)
        {
            // A step of 5 s or more is dropped as a stall rather than jumping the fade ahead. A
            // FadeHold gate freezes the clock, but the alpha is still reapplied.
            _fade.Elapsed += (float)delta;
        }
        ApplyFade();
    }

    internal bool FadeHeldByPanel => _inputGates.Any(InputGate.FadeHold);

    /// <summary>
    /// Maps elapsed time onto the rectangle's alpha and marks the fade finished by zeroing Run.
    /// That zero also ends UpdateFade's work and lets load settling clear.
    /// </summary>
    private void ApplyFade()
    {
        if (_fade.Run <= 0f)
        {
            return;
        }
        float fraction;
        if (_fade.Run <= MinFadeRun)
        {
            // A run at or below the minimum is a cut: alpha jumps from From to To the moment the
            // wait has passed.
            fraction = _fade.Elapsed >= _fade.Wait ? 1f : 0f;
        }
        else
        {
            // Example: Elapsed 1.5, Wait 0.5 and Run 2 give (1.5 − 0.5) / 2 = 0.5. A fade out is
            // therefore at alpha 0.5, and the clamp holds alpha at From during the wait.
            fraction = Math.Clamp((_fade.Elapsed - _fade.Wait) / _fade.Run, 0f, 1f);
        }
        Color colour = _fadeRect.Color;
        _fadeRect.Color = new Color(colour.R, colour.G, colour.B, Mathf.Lerp(_fade.From, _fade.To, fraction));
        if (fraction >= 1f)
        {
            _fade.Run = 0f;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Held-input tracking and mini-game pad tracking see every event before any handler can
        // consume it.
        HeldInput.OnEvent(@event);
        TrackMiniGamePad(@event);
        // An enabled cheat console takes the place of the dev console, and is told whether a text
        // field has GUI focus. An event it does not handle still goes on to free look and the
        // gallery.
        if (_cheatConsole is { Enabled: true } cheats)
        {
            if (cheats.HandleInput(@event, GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
        }
        else
        {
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

    /// <summary>
    /// Profiler.EndFrame closes the previous frame before this frame's "Main" scope opens.
    /// </summary>
    public override void _Process(double delta)
    {
        _dev.SampleProfilerSeries();
        Profiler.EndFrame();
        _cameras.Update();
        if (InLauncher)
        {
            if (_dev.ControlActive)
            {
                _dev.UpdateControl();
            }
            return;
        }

        // The first frame with a running world starts the played-time session.
        if (_area?.World is { Campaign: not null } world && world.Campaign!.PlayedSessionStart is null)
        {
            world.Campaign!.StartPlayedSession();
        }
        UpdateMenuSaveShot();
        Pelbenia.Game.Rendering.EmitterNode.Wind?.Tick((float)delta);
        _grass?.Sway((float)delta, Pelbenia.Game.Rendering.EmitterNode.Wind);
        AddPlayerWind((float)delta);

        using Profiler.ScopeHandle mainScope = Profiler.Scope("Main");
        if (ViewMotionTrace.On && _area is { } trace)
        {
            ViewMotionTrace.Write(trace.Creatures, delta, trace.World.Time);
        }
        _dev.UpdateDebugPanel();
        _dev.UpdateFpsDisplay(delta);

        // The message timer counts down each frame, and the prompt is blanked once it reaches zero
        // or below.
        _messageTime -= delta;
        _prompt.Text = _messageTime > 0 ? _message : "";

        // A pending transition suspends GUI input until it is consumed.
        bool pending = _area?.World.TransitionPending ?? false;
        // GUI input is toggled only when the pending state changes, not rewritten every frame.
        if (pending != _inputSuspended)
        {
            _inputSuspended = pending;
            GetViewport().GuiDisableInput = pending;
            // Release a captured cursor while the transition is pending.
            if (pending && Input.MouseMode == Input.MouseModeEnum.Captured)
            {
                Input.MouseMode = Input.MouseModeEnum.Visible;
            }
        }
        VideoEffect? effect = _area?.World.ActiveVideoEffect;
        _scene.UpdateVideoEffect(effect, _resources, _area?.World, _dialogue, delta);
        _scene.AmbientOcclusion.InConversation = _dialogue?.InCameraConversation ?? false;
        bool forceSightOn = _area?.World.ForceSightSceneOn ?? false;
        ForceSightDrawing.Update(forceSightOn);
        HologramDrawing.ForceSight = forceSightOn;
        _scene.ApplyFog(_area?.World.Fog ?? AreaFog.None, forceSightOn);
        UpdateMiniGamePointer();

        // Only once a world is loaded, and not while saving.
        if (_area is not null && !_saving)
        {
            Profiler.ScopeHandle dialogScope = Profiler.Scope("Main.DialogAutomation");
            // Scripted dialog replies: feed the reply the running script is polling for
            // before the automation below gets a say.
            bool scriptedReply = TryScriptedReply(_area.World.Conversation);

            // --skipdialog (and the intro skip): skip the speech and take the first reply.
            if (!scriptedReply && (_skippingIntro || _args.ContainsKey("skipdialog")))
            {
                Conversation? convo = _area.World.Conversation;
                if (convo is { Ended: false, Paused: false })
                {
                    // The skip path skips the speech, sends replies that were held over, then
                    // tries a scripted reply again. Only if none is waiting does it choose reply
                    // 0.
                    convo.SkipSpeech(true, "--skipdialog");
                    convo.SendRepliesIfHoldOver();
                    if (!TryScriptedReply(convo))
                    {
                        convo.Choose(0, null);
                    }
                }
            }
            if (_skippingIntro)
            {
                UpdateSkipIntro(_area.World, (float)delta);
            }

            // --autodialog: choose reply 0 of any dialog once its line has finished.
            if (!scriptedReply && _args.ContainsKey("autodialog"))
            {
                Conversation? convo = _area.World.Conversation;
                // Autodialog waits until the entry has no duration and nothing is speaking. It
                // then picks reply 0 once the timer runs out and rearms the timer at 0.3 s, so one
                // choice is made at most every 0.3 s.
                if (convo is { Ended: false } && convo.Duration is null && !convo.IsSpeaking)
                {
                    _autoDialogTimer -= (float)delta;
                    if (_autoDialogTimer <= 0)
                    {
                        _autoDialogTimer = 0.3f;
                        // The logged line is cut to 70 characters. A conversation with no replies
                        // logs an empty reply text.
                        ConsoleLog.Print($"autodialog {convo.ResRef}: \"{(convo.Text.Length > 70 ? convo.Text[..70] : convo.Text)}\" -> \"{(convo.Replies.Count > 0 ? convo.Replies[0].Text : "")}\"");
                        convo.Choose(0, "--autodialog");
                    }
                }
            }
            // The profiler scope is disposed by hand so that it covers only the dialog automation.
            dialogScope.Dispose();

            if (_area.World.InMiniGame)
            {
                UpdateMiniGameInput(_area.World);
            }

            // The world is told each frame whether a panel is holding the fade.
            _area.World.ScreenFadeHeld = FadeHeldByPanel;
            if (_arrival is not null)
            {
                _arrival.ObserveScreen(_loadingScreen is { Showing: true }, _fadeRect.Color.A);
            }
            _area.World.SceneHidden = _arrival?.SceneHidden ?? false;
            // While arrival holds the world, its clock does not advance.
            if (_arrival is { HoldsWorld: true })
            {
                _arrivalHeldWorld = true;
            }
            else
            {
                if (_arrivalHeldWorld)
                {
                    _arrivalHeldWorld = false;
                    ConsoleLog.Print(
                        "arrival: the world runs, 2 frames drawn after the loading screen");
                }
                _area.World.AdvanceFrame((float)delta);
                // _worldStarted latches, so the save-name fill starts exactly once, on the first
                // advanced frame after arrival.
                if (_arrival is { Arrived: true } && !_worldStarted)
                {
                    _worldStarted = true;
                    StartSaveNameFill();
                }
            }

            _player?.ApplyFacingSnap();

            // Conversation ducking: lowers the mixer's stream gain while the dialogue is shown.
            UpdateConversationDuck(_area.World, _area.World.IsPaused ? 0f : (float)delta);
            UpdateScriptAutosave();
            UpdateMiniGameView((float)delta);
            // When paused, creature views get a zero delta but keep syncing. SettleDrawUnderPause
            // is given the real frame delta.
            float viewDelta = _area.World.IsPaused ? 0f : (float)delta;
            using (Profiler.ScopeHandle viewsScope = Profiler.Scope("Main.CreatureViews"))
            {
                LoadedArea area = _area;
                // The creature accessor is built once per loaded area.
                if (!ReferenceEquals(_creatureForArea, area))
                {
                    _creatureForArea = area;
                    _creatureFor = area.Loader.CreatureOf;
                }
                Func<GameObject, Creature> creatureFor = _creatureFor!;
                IReadOnlyList<CreatureView> views = area.Creatures;
                // While the loading screen shows, no camera is passed, for both the cut clock and
                // each view's jump fade.
                Camera3D? camera = _loadingScreen is { Showing: true } ? null : GetViewport().GetCamera3D();
                _jumpFadeCuts.Update(camera, area.World.Time);

                // The jump fade's cut clock: a new conversation, or a new entry in the running
                // one, counts as a cut.
                Conversation? talk = area.World.Conversation;
                // RuntimeHelpers.GetHashCode gives an identity hash for the conversation object,
                // and 0 means none is running. A new object, or a new EntrySerial in the same one,
                // records a cut.
                int talkKey = talk is { Ended: false } ? RuntimeHelpers.GetHashCode(talk) : 0;
                int talkEntry = talkKey != 0 ? area.World.Conversation!.EntrySerial : -1;
                if (talkKey != 0 && (talkKey != _jumpFadeTalk || talkEntry != _jumpFadeEntry))
                {
                    _jumpFadeCuts.Cut(area.World.Time);
                }
                _jumpFadeTalk = talkKey;
                _jumpFadeEntry = talkEntry;

                bool shotSettled = _jumpFadeCuts.Settled(area.World.Time);
                for (int spawnIndex = 0; spawnIndex < views.Count; spawnIndex++)
                {
                    CreatureView view = views[spawnIndex];
                    try
                    {
                        SyncCreatureView(view, viewDelta, (float)delta, creatureFor, camera, area, shotSettled);
                    }
                    catch (Exception cause) when (_viewFaults.Catch("Main.CreatureViews", cause, view.Core))
                    {
                        continue;
                    }
                }
            }
        }

        UpdateArrival();
        UpdateFade(delta);
        // Load settling clears only once arrival has arrived, is not held for an autosave, and no
        // fade is running.
        if (_area?.World is { LoadSettling: true } settling
            && _arrival is { Arrived: true, HeldForAutosave: false }
            && _fade.Run <= 0f)
        {
            settling.LoadSettling = false;
        }
        UpdateHudShown();

        // Dev-control sweep after every subsystem's own per-frame updates finished, so an armed
        // --control script reads final world state when it takes its screenshots.
        if (_dev.ControlActive)
        {
            _dev.UpdateControl();
        }
    }

    // One creature view's per-frame sync; faults run through the caller's catch, per creature.
    private void SyncCreatureView(CreatureView view, float viewDelta, float delta,
        Func<GameObject, Creature> creatureFor, Camera3D? camera, LoadedArea area,
        bool shotSettled)
    {
        // The player's own view is released instead of synced. _Process applies the player's
        // facing snap itself.
        if (!ReferenceEquals(view.Core, _player?.Core))
        {
            view.Sync(viewDelta);
        }
        else
        {
            view.Release();
        }
        view.Visual.UpdateGroundTilt(area.World, view.Core, viewDelta);
        view.SyncLook(creatureFor);
        // A zero viewDelta means the world is paused. The draw is then settled with the real frame
        // delta.
        if (viewDelta == 0f)
        {
            view.SettleDrawUnderPause(delta);
        }
        view.SyncHandItems();
        area.Loader.SyncAlignment(view.Core, view.Visual);
        area.Loader.SyncForceSight(view.Core, view.Visual);
        view.SyncAnimationEvents();
        view.SyncJumpFade(camera, area.Root, shotSettled);
    }

    // The HUD is shown unless an input gate hides it; the menu and level-up pages hide it too.
    private void UpdateHudShown()
    {
        if (_screens?.Hud is null)
        {
            return;
        }
        bool shown = !_inputGates.Any(InputGate.Hud);
        // Visible is off when any open gate carries Hud, or when the dev host hides the HUD.
        _screens.Hud.Visible = shown && !_dev.HudHidden;
        // In free look the HUD is marked undrawn rather than hidden.
        bool undrawn = _cameras.InFreeLook;
        _screens.Hud.Undrawn = undrawn;
        // HudShown is also false while the menu or its level-up page is open, even though Visible
        // may still be true.
        bool hudShown = shown
            && (_screens.Menu is not { } ledger || !ledger.IsOpen && !ledger.LevelUpOpen);
        _screens.Hud.HudShown = hudShown;
        if (_screens?.FloatingText is { } floater)
        {
            floater.HudShown = hudShown;
            // Floating text copies HudShown and is only switched off here, when the dev host hides
            // the HUD or the camera is in free look.
            if (_dev.HudHidden || undrawn)
            {
                floater.Visible = false;
            }
        }
    }
}
