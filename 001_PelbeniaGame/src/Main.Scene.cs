using System;
using System.Linq;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scene;
using Pelbenia.Core.Audio;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.World;
using Godot;
using Profiler = Pelbenia.Core.Diagnostics.Profiler;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    public override void _UnhandledInput(InputEvent @event)
    {
        // The cheat console owns all key and pointer input while it's open (type
        // and Enter textboxes and Esc belong to it, not the game).  Polled, not
        // signalled: _cheatConsole can be null where the console isn't built at all.
        if (_saving || _dev.ConsoleFocused || _cheatConsole?.IsOpen == true) { return; }
        if (WorldNotStarted) { return; }
        // Mini-game input comes before pad and keyboard routing, so the mini-game gets first claim
        // on every event.
        if (MiniGameInputEvent(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            // A pad event is marked handled only when one of the handlers claims it; pad events
            // never reach the key handling below.
            if (PadFreeLookInput(@event) || PadWorldInput(@event))
            {
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        // Only fresh presses pass; releases and key repeats are left unhandled.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) { return; }
        // The game-over prompt: its menu keys are checked before the gameplay keys.
        if (_area is { World: { GameOver: true } dying } && _cameras.Orbit?.Keys is { } menuKeys
            && Array.Exists(GameMenu.Tabs, tab => menuKeys.Is(key, tab.KeyAction, InputContexts.PCGUI)))
        {
            // While the game-over prompt is up, menu-tab keys never fall through to gameplay keys,
            // even when the prompt declines them.
            if (dying.GameOverMenuKey())
            {
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        if (key.Keycode is Key.F1 && _area != null) { _area.WalkmeshDebug.Visible = !_area.WalkmeshDebug.Visible; }
        else
        {
            var keys = _cameras.Orbit?.Keys;
            // Each binding counts as consumed only when its handler returns true; a declined Pause
            // falls through to the next test.
            if (keys is not null
                && ((keys.Is(key, "Pause", InputContexts.PC) && PauseKey($"key {key.Keycode}"))
                    || (keys.Is(key, "PartyActive", InputContexts.PC) && PartyActiveKey())
                    || (keys.Is(key, "ChangeChar", InputContexts.PC) && ChangeCharKey(false))))
            {
                // Consumed by the handler.
            }
            else if (keys?.Is(key, "Freelook", InputContexts.PC) == true)
            {
                _cameras.EnterFreeLook("Freelook key");
            }
            else if (keys?.Is(key, "STEALTH", InputContexts.PC) == true
                     && _area is { World: { } stealthWorld }
                     && stealthWorld.Conversation is not { Ended: false }
                     && _screens?.Menu is null or { IsOpen: false, LevelUpOpen: false }
                     && (stealthWorld.PausedBy & PauseSource.Menu) == 0)
            {
                RequestStealth();
            }
            else if (!QuickSaveKey(key)) { return; }
        }
        GetViewport().SetInputAsHandled();
    }
    // The common request behind the stealth hotkey: a refused request opens
    // the solo query.
    void RequestStealth()
    {
        var world = _area?.World;
        if (world is null) { return; }
        if (world.RequestStealthToggle() == StealthRequest.NeedsSoloMode)
        {
            _screens?.SoloQuery?.Show(true);
        }
    }
    // Moves to the module a transition link names, if this install has it.
    void Transition(TransitionLink link)
    {
        // A second link touched while a load is already under way is ignored, so one transition
        // never starts two loads.
        if (_transitionPending) { return; }
        if (!_modules.Contains(link.Module, StringComparer.OrdinalIgnoreCase))
        {
            ShowMessage($"Module '{link.Module}' doesn't exist in this install.");
            return;
        }
        // Set only after the module check passes, so a missing module leaves transitions open and
        // just shows a message.
        _transitionPending = true;
        LoadBehindLoadScreen(link.Module, link, _areaAudio?.ReleaseMusic());
    }
    // Ends the intro skip once the intro has been quiet for five seconds (or the
    // give-up time has passed) and puts the timescale back to normal.
    void UpdateSkipIntro(GameWorld world, float delta)
    {
        _introElapsed += delta;
        _introSawConversation |= world.Conversation is { Ended: false };
        // Quiet time counts only after a conversation has been seen and has ended; before the
        // first conversation the intro never counts as quiet.
        bool quiet = _introSawConversation
            && world.Conversation is not { Ended: false }
            // A party selection still waits for its owner.
            && _screens?.Party is not { IsSelecting: true };
        // Any non-quiet frame resets the quiet timer, so the five seconds must be continuous game
        // time.
        _introQuiet = quiet ? _introQuiet + delta : 0f;
        // Example: with quiet frames of 0.5 s each, the skip ends on the tenth such frame, unless
        // the give-up time passes first.
        if (_introQuiet < 5f && _introElapsed < SkipIntroGiveUpSeconds) { return; }
        _skippingIntro = false;
        // Skipping speeds the intro up, so the timescale goes back to 1 here.
        Engine.TimeScale = 1.0;
        if (_screens?.Party != null)
        {
            // The party screen accepts on its own only when an auto-dialog argument was given.
            _screens.Party.AutoAccept = _args.ContainsKey("autodialog") || _args.ContainsKey("skip"
                + "dialog");
        }
        ConsoleLog.Print($"skipintro: done after {_introElapsed:0.0} s of game time");
    }
    void ShowMessage(string text)
    {
        _message = text;
        _messageTime = 3;
    }
    public override void _ExitTree()
    {
        ExitGuard.BeginQuit();
        // The stage crash-test path: the exception put aside for quit is thrown here.
        if (_crashOnQuit is { } crash)
        {
            DebugCrash.Crash(crash);
        }
        _dev.StopControl();
        // A write still running at quit is waited out, not cut off.
        if (_saveWrite is { IsCompleted: false } pending)
        {
            ConsoleLog.Print("exit: waiting for the save being written");
            // The wait is capped at 5000 ms so a stuck write cannot hold quit forever; a faulted
            // write surfaces as AggregateException and is dropped so teardown still runs.
            try { pending.Wait(5000); }
            catch (AggregateException) { }
            ExitGuard.Mark("the save written");
        }
        // Tear down the off-thread pipeline work before the engine's own teardown.
        PipelineRecorder.Stop();
        _pipelineJournal?.Disconnect();
        if (InLauncher)
        {
            ProtectPipelineCacheAtLauncherQuit();
        }
        AudioDelivery.Stop();
        if (Profiler.Enabled) { ConsoleLog.Print(Profiler.Summary()); }
        // Workers drain inside one deadline the watchdog is armed to match,
        // THEN the log flushes.
        ExitGuard.StartWatchdog(ExitGuard.DrainWorkers());
        // The log is flushed only after the worker drain so lines written by draining workers
        // still reach it; the flush waits at most 2000 ms.
        ConsoleLog.Flush(2000);
        _cursors?.Release();
        _scene.Release();
        GammaDecodePass.Shared.Release();
        SceneBuffers.ReleaseAll();
        _resources?.Dispose();
        _resources = null;
    }
    void BuildScene()
    {
        _scene = new ScenePipeline(this, () => _area);
        // The startup mouse capture is skipped under the headless harnesses.
        _cameras.Build(this, !(_args.ContainsKey("noedgepan") || _args.ContainsKey("screens"
            + "hot") || _args.ContainsKey("probe")));
        // -fog force-or-suppress.
        if (_args.TryGetValue("fog", out string fogArg) && int.TryParse(fogArg, out int fogForce))
        {
            // Any nonzero value forces fog on, zero suppresses it; a non-numeric value leaves the
            // override untouched.
            SceneFog.Override = fogForce != 0;
        }
        var ui = _ui = new CanvasLayer();
        AddChild(FrameOrder.Place(ui, FrameOrder.UiLayer));
        // The fade overlay fills the viewport.
        _fadeRect = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _fadeRect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ui.AddChild(_fadeRect);
        _dev.BuildConsole(ui);
        _dev.BindConsole();
        _prompt = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AnchorLeft = 0, AnchorRight = 1, AnchorTop = 0.8f, AnchorBottom = 0.8f,
        };
        _prompt.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _prompt.AddThemeFontSizeOverride("font_size", 22);
        ui.AddChild(_prompt);
    }
    SoundMixer LoadMixer()
    {
        // The cue register and the play-volume policy both follow the installed
        // game (SoundMixer.Load).
        var mixer = SoundMixer.Load(_data);
        PannedPlayer3D.Rules = mixer.Rules;
        return mixer;
    }
    static void StopAndQueueFree(Node node)
    {
        if (node == null) { return; }
        node.ProcessMode = ProcessModeEnum.Disabled;
        node.QueueFree();
    }
    void UnloadArea()
    {
        // The bolts are freed once the HUD has gone.
        void FreeAfterHud()
        {
            FreeSwoopHud();
            StopAndQueueFree(_bolts);
            _bolts = null;
        }
        RegionMaskOff();
        _regionMask.Forget();
        _area?.World.UnloadArea();
        _mixer?.ResetConversationDuck();
        _duckPhase = "out";
        _uiRequests?.Detach();
        CloseProblemReport();
        WaterReflection.Clear();
        ForceSightDrawing.Clear();
        PipelineStaticContent.Clear();
        StealthDrawing.ClearTileMeshes();
        // The old room set's idle buffers go here, before the next load.
        _scene.ReleaseIdleBuffers();
        var world = _area?.World;
        if (world != null)
        {
            _dev.ForgetConsoleWorld(world);
        }
        _notifications.Reset(_install?.Game == GameKind.K1);
        StopAndQueueFree(_interaction);
        _interaction = null;
        StopAndQueueFree(_dialogue);
        _dialogue = null;
        _areaAudio?.StopMiniGameMusic();
        SetMiniGamePointer(null);
        StopAndQueueFree(_areaAudio);
        _areaAudio = null;
        // The HUD frees itself and calls back; without screens the previews are released and the
        // callback runs directly, so the bolts are freed on both paths.
        if (_screens != null) { _screens.Free(FreeAfterHud); } else { CharacterPreview.ReleaseAll(); FreeAfterHud(); }
        _screens = null;
        // A pause left by the old area is lifted so the next area does not start paused.
        GetTree().Paused = false;
        _mixer?.Modes.Follow(default);
        _mixer?.Modes.Release(_pazaakSoundMode);
        _cameras.LeaveArea();
        StopAndQueueFree(_player);
        _player = null;
        _cameras.DetachOrbit();
        var areaRoot = _area?.Root;
        // The area root is freed at once rather than queued, so the next area never shares the
        // tree with it; the validity check covers a root already freed.
        if (areaRoot != null && GodotObject.IsInstanceValid(areaRoot)) { areaRoot.Free(); }
        _area?.Loader.Unload();
        _area = null;
        _creatureForArea = null;
        _creatureFor = null;
        _windLeader = null;
        _roomCulling = null;
        _grass = null;
        AudioListener.MicRange = null;
        AudioListener.AfterFeed = null;
        EmitterNode.Collision = null;
        EmitterNode.Ground = null;
        EmitterNode.Wind = null;
        EmitterNode.Chunks?.Clear();
        EmitterNode.Chunks = null;
        _scene.ApplyFog(AreaFog.None, false);
        ConsoleLog.Print("instance uniforms after unloading: "
            + InstanceUniformCensus.Take(GetTree()).Describe());
    }
    void StartPipelineQueue()
    {
        // Runs at most once per install; repeat calls are ignored.
        if (_pipelineQueue != null || _install == null) { return; }
        // The compatibility renderer gets no pipeline prebuilding.
        if (RenderPath.Compatibility) { return; }
        string gkind = _install.Game == GameKind.TSL ? "tsl" : "k1";
        string userDir = UserDirectory();
        _pipelineJournal = new PipelineJournal(GetTree(), userDir, gkind, PipelineSeedLists.For(gkind));
        _pipelineJournal.Connect();
        // Shader work is held back while logos or a movie play, and the movie callbacks let it fit
        // between frames.
        _pipelineQueue = new PipelineQueue(gkind) { Journal = _pipelineJournal,
            HoldShaders = () => _logosPlaying || _moviePlayer?.IsPlaying == true,
            MovieFrameRoom = () => _moviePlayer?.MsUntilNextFrame,
            MovieNextStill = () => _moviePlayer?.NextPictureStill == true,
            MoviePictureMs = () => _moviePlayer?.MsPerPicture };
        AddChild(FrameOrder.Place(_pipelineQueue, FrameOrder.PipelineQueue));
        _pipelineQueue.Start();
    }
    void FinishPipelineQueue(string why)
    {
        // Runs whatever the queue still holds into the cache.
        if (_pipelineQueue is { Running: true } q)
        {
            using var scope = Profiler.Scope("Load.PipelineQueue");
            q.Finish(why);
        }
    }
    /// <summary>
    /// A numeric -grass argument wins, nonzero meaning on; otherwise the options decide, and with
    /// no data grass is on.
    /// </summary>
    bool GrassEnabled => _args.TryGetValue("grass", out string gv) && int.TryParse(gv, out int g)
        ? g != 0 : _data?.Options.Graphics.Grass ?? true;
    float GrassReachSquared => GrassField.ReachSquared(_data?.Options.Pelbenia.GrassDistanceHigh == true);
    // The player's wind source: only the leader drives it; when the leader
    // changes, the measured displacement restarts from the new leader's feet.
    void AddPlayerWind(float dt)
    {
        // Clearing the stored leader means the next leader found is treated as new and starts from
        // zero displacement.
        if (EmitterNode.Wind is not { } wind || _area?.World?.Leader is not { } leader)
        {
            _windLeader = null;
            return;
        }
        var feet = leader.Position;
        // On a leader change the stored feet jump to the new leader, so this frame measures zero
        // distance instead of the gap between two characters.
        if (leader != _windLeader) { _windLeader = leader; _windFeet = feet; }
        float delta = Vector3.Distance(feet, _windFeet);
        _windFeet = feet;
        // The feet are still updated while paused, so unpausing does not release one large
        // displacement.
        if (!_area.World.IsPaused) { wind.AddPlayerSource(feet, delta, dt); }
    }
}
