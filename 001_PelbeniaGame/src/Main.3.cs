using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Gdm = Godot;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
namespace Pelbenia.Game;

public partial class Main : Gdm.Node3D
{
    public override void _UnhandledInput(Gdm.InputEvent @event)
    {
        // Dropped here without being marked handled, so other nodes can still see the event.
        if (_saving || _dev.ConsoleFocused || _cheatConsole is { IsOpen: true })
            return;
        // until the world has started, input is dropped, not queued
        if (WorldNotStarted)
            return;
        // a mini-game (the lockpick's pin game) gets the input before the world does
        if (MiniGameInputEvent(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // a controller's stick and buttons go to the freelook first, then to the world
        if (@event is Gdm.InputEventJoypadButton or Gdm.InputEventJoypadMotion)
        {
            if (PadFreeLookInput(@event) || PadWorldInput(@event))
                GetViewport().SetInputAsHandled();
            // A controller event never reaches the key handling below, handled or not.
            return;
        }
        // Only fresh presses count; releases and auto-repeat echoes are ignored.
        if (@event is not Gdm.InputEventKey key || !key.Pressed || key.Echo) return;
        // game over up, the menu's own keys reach it
        if (_area?.World is { GameOver: true } goWorld
            && _cameras.Orbit?.Keys is { } goKeys && Array.Exists(GameMenu.Tabs, tab => goKeys.Is(key, tab)))
        {
            // The key never reaches the world while game over is up, even when the menu doesn't
            // take it.
            if (goWorld.GameOverMenuKey()) GetViewport().SetInputAsHandled();
            return;
        }
        // F1 shows or hides the walkmesh overlay
        if ((long)key.Keycode == (long)Gdm.Key.F1 && _area != null) _area.WalkmeshDebug.Visible = !_area.WalkmeshDebug.Visible;
        else if (_cameras.Orbit?.Keys is { } keys
            && (keys.Is(key, "Pause", Pelbenia.Core.Game.InputContexts.World)
            && PauseKey($"key {key.Keycode}")
            || keys.Is(key, "PartyActive", Pelbenia.Core.Game.InputContexts.World)
            && PartyActiveKey()
            || keys.Is(key, "ChangeChar", Pelbenia.Core.Game.InputContexts.World)
            && ChangeCharKey()))
        {
            // the key's own handler took it
        }
        else if (_cameras.Orbit?.Keys is { } fkeys && fkeys.Is(key, "Freelook", Pelbenia.Core.Game.InputContexts.World)) _cameras.EnterFreeLook("Freelook key");
        else if (_cameras.Orbit?.Keys is { } stKeys && stKeys.Is(key, "STEALTH", Pelbenia.Core.Game.InputContexts.World) && _area?.World is { } stWorld && stWorld.Conversation is { Ended: false } is false
            && _screens?.Menu is not ({ IsOpen: true } or { LevelUpOpen: true })
            && (stWorld.PausedBy & (PauseSource.Dialogue | PauseSource.Pause | PauseSource.Container | PauseSource.Locked | PauseSource.Steal)) == 0)
            RequestStealth();
        else if (!QuickSaveKey(key)) return;
        // Reached only when some branch took the key; QuickSaveKey returning false leaves it
        // unhandled.
        GetViewport().SetInputAsHandled();
    }
    // the world decides; a queued request shows the solo query
    void RequestStealth()
    {
        var w = _area?.World;
        if (w == null) return;
        // Only a queued request opens the solo query; any other result shows nothing.
        if (w.RequestStealthToggle() == StealthRequest.Queued) _screens?.SoloQuery?.Show(true);
    }
    /// <summary>Follows a transition link: refuses a module the install
    /// doesn't have, otherwise loads it behind the load screen.</summary>
    void Transition(Pelbenia.Core.Game.TransitionLink link)
    {
        // Only one transition at a time; the flag is cleared in LoadModule's finally.
        if (_transitionPending) return;
        // Module names match regardless of case.
        if (!_modules.Contains(link.Module, StringComparer.OrdinalIgnoreCase))
        {
            ShowMessage($"Module '{link.Module}' doesn't exist in this install.");
            return;
        }
        _transitionPending = true;
        // the music being left is released and held for the load
        LoadBehindLoadScreen(link.Module, link, HoldForLoad(_areaAudio?.ReleaseMusic()));
    }
    void UpdateSkipIntro(GameWorld world, float delta)
    {
        // A cutscene that wouldn't stop is given up on after a while.
        _introElapsed += delta;
        // the intro is over once a conversation has been seen and has ended
        _introSawConversation |= world.Conversation is { Ended: false };
        // Done needs a conversation to have been seen, none running now, and no party selection
        // open.
        bool done = _introSawConversation && world.Conversation is not { Ended: false }
            && _screens?.Party?.IsSelecting != true;
        // Quiet time only adds up over consecutive done frames; one frame where a conversation
        // runs or the party screen is selecting sets it back to zero.
        _introQuiet = done ? _introQuiet + delta : 0;
        // The skip ends on whichever comes first: 5 s of unbroken quiet, or SkipIntroGiveUpSeconds
        // of game time in all.
        if (_introQuiet < 5f && _introElapsed < SkipIntroGiveUpSeconds) return;
        _skippingIntro = false;
        // Game time goes back to normal speed.
        Gdm.Engine.TimeScale = 1;
        // The party screen keeps accepting by itself only when autodialog or skipdialog was given.
        if (_screens?.Party != null) _screens.Party.AutoAccept = _args.ContainsKey("autodialog") || _args.ContainsKey("skipdialog");
        ConsoleLog.Print($"skipintro: done after {_introElapsed:0.0} s of game time");
    }
    void ShowMessage(string text)
    {
        _message = text;
        // A new message replaces the current one and restarts its time.
        _messageTime = 3.0;
    }
    /// <summary>
    /// Tears the run down: waits out a save being written, stops the recorders, then releases the
    /// cursors, the scene, its buffers and the resources. A run handed off to the game's own loader
    /// only flushes the console.
    /// </summary>
    public override void _ExitTree()
    {
        // A handed-off run does none of the teardown below.
        if (_handedOff)
        {
            // what it said has to have already reached the console
            ConsoleLog.Flush(2000);
            return;
        }
        ExitGuard.BeginQuit();
        // DEBUG builds only (DebugCrash.Crash is a no-op in release): takes the process down hard,
        // from this Godot callback's stack - see that class.
        if (_crashOnQuit is { } how) DebugCrash.Crash(how);
        // the control endpoint stops before the waits below
        _dev.StopControl();
        // a save being written gets up to five seconds to finish
        var save = _saveWrite;
        // A faulted save is swallowed and a save still running after 5000 ms is not waited on
        // further, so exit always goes on to stop the recorders and release.
        if (save is { IsCompleted: false })
        {
            ConsoleLog.Print("exit: waiting for the save being written");
            try { save.Wait(5000); }
            catch (AggregateException) { }
            ExitGuard.Mark("the save written");
        }
        PipelineRecorder.Stop();
        _pipelineJournal?.Disconnect();
        AudioDelivery.Stop();
        if (Profiler.Enabled) ConsoleLog.Print(Profiler.Summary());
        ExitGuard.StartWatchdog(ExitGuard.DrainWorkers());
        ConsoleLog.Flush(2000);
        // Taken after the flush so the logged time covers only the releases.
        var teardown = Stopwatch.GetTimestamp();
        _cursors?.Release();
        _scene.Release();
        GammaDecodePass.Shared.Release();
        SceneBuffers.ReleaseAll();
        _resources?.Dispose();
        // Nulled so the guarded calls on it skip the disposed instance.
        _resources = null;
        ExitGuard.Mark($"Main's teardown done (its releases {Stopwatch.GetElapsedTime(teardown).TotalMilliseconds:0} ms)");
    }
    void BuildScene()
    {
        // The whole frame is the Forward+ buffer (ScenePipeline)
        _scene = new ScenePipeline(this, () => _area);
        // Edge panning is off if any of noedgepan, screenshot or probe was given.
        _cameras.Build(this, _args.ContainsKey("noedgepan") == false && _args.ContainsKey("screenshot") == false
            && _args.ContainsKey("probe") == false);
        // a fog override if one was asked for
        if (_args.TryGetValue("fog", out var fogArg) && int.TryParse(fogArg, out int fogOn)) SceneFog.Override = fogOn != 0;
        // the text HUD in its own CanvasLayer, placed in the frame's draw order
        var gui = _ui = new Gdm.CanvasLayer();
        AddChild(FrameOrder.Place(gui, 150));
        // and a fade over all of it, for the transitions
        _fadeRect = new Gdm.ColorRect() { Color = new Gdm.Color(0, 0, 0, 0), MouseFilter = Gdm.Control.MouseFilterEnum.Ignore };
        _fadeRect.SetAnchorsAndOffsetsPreset(Gdm.Control.LayoutPreset.FullRect);
        gui.AddChild(_fadeRect);
        _dev.BuildConsole(gui);                      // the console view - between the fade and the prompt
        _dev.BindConsole();
        // Equal top and bottom anchors pin the prompt at 80% of the screen height, centred across
        // the full width.
        _prompt = new Gdm.Label() { HorizontalAlignment = Gdm.HorizontalAlignment.Center,
            AnchorLeft = 0, AnchorRight = 1, AnchorTop = 0.80f, AnchorBottom = 0.80f };
        _prompt.AddThemeColorOverride("font_shadow_color", Gdm.Colors.Black);
        _prompt.AddThemeFontSizeOverride("font_size", 22);
        gui.AddChild(_prompt);
    }

    SoundMixer LoadMixer()
    {
        var mixer = SoundMixer.Load(_data);
        PannedPlayer3D.Rules = mixer.Rules;          // the mixer's rules, for 3D sounds too
        return mixer;
    }
    /// <summary>
    /// Stops a node processing and queues it for freeing; a null node is ignored.
    /// </summary>
    static void StopAndQueueFree(Gdm.Node node)
    {
        if (node == null) return;
        // Disabled first, so it does no processing in the frames before the deferred free.
        node.ProcessMode = Gdm.Node.ProcessModeEnum.Disabled;
        node.QueueFree();
    }
    /// <summary>Takes the loaded area out of the scene, together with the controllers, screens, audio and shared state bound to it.</summary>
    void UnloadArea()
    {
        // the bolts go with the HUD: after it when there are screens, at once otherwise
        void freeAfterHud()
        {
            FreeSwoopHud();
            StopAndQueueFree(_bolts); _bolts = null;
        }
        RegionMaskOff();
        _regionMask.Forget();
        _area?.World.UnloadArea();
        _mixer?.ResetConversationDuck();
        _duckPhase = "out";
        WatchDialogLoop(null);
        _uiRequests?.Detach();
        CloseProblemReport();
        _spawnViews.Clear();
        WaterReflection.Clear();
        ForceSightDrawing.Clear();
        PipelineStaticContent.Clear();
        StealthDrawing.ClearTileMeshes();            // its cache holds this area's tile mesh references
        _scene.ReleaseIdleBuffers();
        var oldWorld = _area?.World;                 // the console forgets the area's world
        if (oldWorld != null) _dev.ForgetConsoleWorld(oldWorld);
        _notifications.Reset();
        // each controller bound to the area is stopped and freed
        StopAndQueueFree(_interaction); _interaction = null;
        StopAndQueueFree(_dialogue); _dialogue = null;
        _areaAudio?.StopMiniGameMusic(); SetMiniGamePointer(null);
        StopAndQueueFree(_areaAudio); _areaAudio = null;
        var oldScreens = _screens;
        // The screens call back once their HUD is freed; without screens the previews are released
        // and the bolts freed at once.
        if (oldScreens != null) oldScreens.Free(freeAfterHud);
        else { CharacterPreview.ReleaseAll(); freeAfterHud(); }
        _screens = null;
        // The next area never starts with the tree paused.
        GetTree().Paused = false;
        _mixer?.Modes.Follow(0);
        _mixer?.Modes.Release(_pazaakSoundMode);       // and pazaak's sound mode released
        _cameras.LeaveArea();               // before the nodes they target go
        StopAndQueueFree(_player); _player = null;
        _cameras.DetachOrbit();
        var oldRoot = _area?.Root;
        // Freed right away rather than queued: queue_free's removal is deferred to the idle phase,
        // which would leave the old area's nodes standing while the next one loads.
        if (oldRoot != null && Gdm.GodotObject.IsInstanceValid(oldRoot)) oldRoot.Free();
        // The loader unloads only after the root and the nodes using its content are gone.
        _area?.Loader.Unload();
        _area = null;
        // creatures are per-area - the next load finds them afresh.
        _creatureForArea = null; _creatureFor = null; _windLeader = null; _roomCulling = null;
        _grass = null;
        // These static hooks are cleared so the next area starts with none set.
        AudioListener.MicRange = null;
        AudioListener.AfterFeed = null;
        EmitterNode.Collision = null;
        EmitterNode.Ground = null; EmitterNode.Wind = null;
        EmitterNode.Chunks?.Clear(); EmitterNode.Chunks = null;
        _scene.ApplyFog(AreaFog.None);  // no area, no fog
        ConsoleLog.Print($"instance uniforms after unloading: {InstanceUniformCensus.Take(GetTree()).Describe()}");
    }
    /// <summary>
    /// Launches the background pipeline-warming queue the first time an install is known.
    /// Idempotent; skipped on the Compatibility renderer.
    /// </summary>
    void StartPipelineQueue()
    {
        // Idempotent: a second call, or one before an install is known, does nothing.
        if (_pipelineQueue != null || _install == null) return;
        if (RenderPath.Compatibility) return;   // Vulkan-family pipelines only - a GL Compatibility run has none to warm
        var dir = UserDirectory();
        // each game warms under its own name, with its own journal and seed list
        var game = _install.Game == GameKind.Tsl ? "tsl" : "k1";
        _pipelineJournal = new PipelineJournal(GetTree(), dir, game, PipelineSeedLists.For(game));
        _pipelineJournal.Connect();
        _pipelineQueue = new PipelineQueue(game) { Journal = _pipelineJournal, HoldShaders = () => _logosPlaying || _moviePlayer is { IsPlaying: true },
            MovieFrameRoom = () => _moviePlayer?.MsUntilNextFrame, MovieNextStill = () => _moviePlayer?.NextPictureStill ?? false,
            MoviePictureMs = () => _moviePlayer?.MsPerPicture };
        AddChild(FrameOrder.Place(_pipelineQueue, 297));
        _pipelineQueue.Start();
    }
    /// <summary>
    /// Stops the warm-up queue if it is running, timed under "Load.PipelineQueue".
    /// </summary>
    void FinishPipelineQueue(string why)
    {
        var q = _pipelineQueue;
        // Nothing is timed when there is no running queue.
        if (q is not { Running: true }) return;
        using var _ = Profiler.Scope("Load.PipelineQueue");
        q.Finish(why);
    }
    // Grass: the "grass" argument overrides the option; the reach follows the distance option.
    bool GrassEnabled => _args.TryGetValue("grass", out var g) && int.TryParse(g, out var gi)
        ? gi != 0 : _data?.Options.Graphics.Grass ?? true;
    float GrassReachSquared => Pelbenia.Core.Scene.GrassField.ReachSquared(_data?.Options.Pelbenia.GrassDistanceHigh ?? false);
    /// <summary>Feeds the grass wind with the leader's movement: the distance walked since the last
    /// frame, at the leader's feet. A change of leader restarts cleanly; nothing is added while the
    /// world is paused.</summary>
    void AddPlayerWind(float dt)
    {
        // Any missing piece clears the tracked leader, so the next frame with a leader restarts
        // from its position.
        if (EmitterNode.Wind is not { } field || _area?.World is not { } w || w.Leader is not { } leader) { _windLeader = null; return; }
        var at = leader.Position;
        // A new leader starts from where it stands, so its first frame counts no distance; a
        // switch from a leader at x=0 to one at x=10 would otherwise feed 10 units at once.
        if (leader != _windLeader) { _windLeader = leader; _windFeet = at; }
        // This is distance per frame, not divided by dt; dt is passed on separately.
        var speed = Vector3.Distance(at, _windFeet);   // the distance moved since the last frame;
        _windFeet = at;                                // none standing still
        // The feet are still tracked while paused, so unpausing adds no burst for the movement
        // made during the pause.
        if (!w.IsPaused) field.AddPlayerSource(at, speed, dt);
    }
    /// <summary>Loads a module, then follows a module change that was asked for during the load.</summary>
    internal void LoadModule(string module, Pelbenia.Core.Game.TransitionLink arrival = null, Action<int> progress = null, Action<GameWorld> beforeUnload = null)
    {
        // A change queued before this load is discarded; only one asked for during the load is
        // followed.
        _queuedModuleChange = null;
        _loadingModule = true;
        try
        {
            LoadModuleNow(module, arrival, progress, beforeUnload);
        }
        finally
        {
            _loadingModule = false;
            _transitionPending = false;
        }
        // Reached only when the load returned normally; an exception skips the queued change,
        // though the flags above are still cleared.
        FollowQueuedModuleChange(module);
    }
    void FollowQueuedModuleChange(string module)
    {
        if (_queuedModuleChange is not { } queued) return;
        _queuedModuleChange = null;
        var (world, requested) = queued;
        // The change is followed only if the world that asked is still the loaded one and an
        // arrival exists.
        if (_area?.World != world || _arrival == null)
        {
            ConsoleLog.Print($"module change to {requested.Module} dropped: the load of {module} didn't finish");
            return;
        }
        // the world's latest request wins over the one queued
        var change = world.PendingModuleChange ?? requested;
        if (!_modules.Contains(change.Module, StringComparer.OrdinalIgnoreCase))
        {
            ConsoleLog.Print($"module change to {change.Module} asked for during the load of {module}: no such module, arriving");
            // With the load screen already down, the arrival is completed before the change is
            // raised.
            if (!_arrival.LoadScreenUp)
            {
                _arrival.FinishLoad();
                UpdateArrival();
            }
            OnModuleChangeRequested(world, change);
            return;
        }
        ConsoleLog.Print($"module change to {change.Module} asked for during the load of {module}: follows now, {module} not arrived into");
        // The module just loaded is never arrived into; the change takes over at once.
        _arrival.Supersede();
        OnModuleChangeRequested(world, change);
    }
}
