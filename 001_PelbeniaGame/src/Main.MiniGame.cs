using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    // While a game runs, watch the workshop items still downloading for it and report
    // their arrival in the world's feedback.
    private void WatchWorkshopDownloads(RunModsRequest request)
    {
        var workshop = request.Workshop;
        // Nothing is watched when there is no workshop data or its pending list is null or empty.
        if (workshop?.Pending is not { Count: > 0 }) return;
        var library = WorkshopLibrary.ForRun(
            request.Game, request.InstallRoot,
            _args.GetValueOrDefault("workshoplibrary"), IsCheckRun);
        if (library is null) return;
        var mods = request.Paths.Sources().List()
            .FirstOrDefault(r => r.Game == request.Game
                                 && GameSources.SameFolder(r.Path, request.InstallRoot))?.Mods
                   ?? new ModSettings();
        var watch = WorkshopDownloadNotice.ToWatch(workshop, mods);
        if (watch.Count == 0) return;
        var record = WorkshopRecord.Load(request.Paths.WorkshopFile);
        AddChild(FrameOrder.Place(new WorkshopDownloadNotice(library, workshop, watch, record,
            text => { _area?.World.Feedback(text); }),
            FrameOrder.Workshop));
        ConsoleLog.Print("workshop: watching " + string.Join(", ", watch)
            + " for downloads during play");
    }

    // The installed TSL game to load alongside, resolved from the store.
    private string? KnownTslInstall(GameKind game)
        => RunMods.KnownTslInstall(game, _args.GetValueOrDefault("tsl-path"), RunPaths);

    // Where this run's user-owned files live: next to the program unless the launcher
    // handed over a folder.
    private bool CustomUserDirectory
        => LauncherPaths.IsCustomUserDirectory(_args.GetValueOrDefault("userdir"));
    private LauncherPaths RunPaths => LauncherPaths.ForRun(_args.GetValueOrDefault("userdir"));

    // True when this instance is the launching selector.
    private bool InLauncher => _launcher != null;

    // Quitting the launcher while a started game is still ending: the window is hidden and
    // the game is given a few seconds to exit before the pipeline cache is settled.
    private void ProtectPipelineCacheAtLauncherQuit()
    {
        var run = _gameRun;
        // A run already in the Done phase needs no wait, and the cache is settled straight away.
        if (run is not null && run.State != GameRun.Phase.Done)
        {
            NativeWindow.Hide();
            ConsoleLog.Print("launcher: quitting with the game still on its way out; "
                             + "window hidden while it ends");
            try
            {
                using var game = Process.GetProcessById(run.ProcessId);
                // If the game has not exited within 5000 ms the cache is left as it is, because
                // settling it while the game may still write could conflict with it.
                if (!game.WaitForExit(5000))
                {
                    ConsoleLog.Print("pipeline cache: the game is still running; left writable");
                    return;
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        PipelineCacheFiles.AtLauncherQuit();
    }

    // Opens the link to the launcher that started this game, and tells it the game has
    // started once the startup window is shown.
    private void OpenLauncherLink()
    {
        if (!_args.TryGetValue("from-launcher", out var text) || text.Length == 0) return;
        _launcherSession = true;
        _link = LauncherLink.Open(text);
        // The local copy is captured by the handler, so it keeps the link opened here even if
        // _link is changed later.
        var link = _link;
        StartupWindow.Shown += () =>
        {
            NativeWindow.Activate();
            link.Signal(LauncherSignal.Shown);
        };
    }

    // The game pinned for this session by the command line, and the install's print;
    // the verification state the launcher passed on is logged.
    private (GameKind? Game, InstallFingerprint? InstallPrint) LauncherGameChoice()
    {
        GameKind? game = null;
        if (_args.TryGetValue("game", out var text)
            && Enum.TryParse(text, true, out GameKind kind)) game = kind;
        if (_args.TryGetValue("unverified", out var bad) && bad.Length > 0)
            ConsoleLog.Print("install: warning: unverified installation, the launcher found "
                             + bad + " changed or missing release files (installer.md \"Verification\")");
        var print = InstallFingerprint.Parse(_args.GetValueOrDefault("installprint"));
        if (_args.TryGetValue("inplace", out var unrecognised) && unrecognised.Length > 0)
            ConsoleLog.Print($"install: {unrecognised}, read as it is"
                             + (print is null ? "" : $" ({print.Describe()})"));
        else if (_args.ContainsKey("from-launcher"))
            ConsoleLog.Print("install: unrecognised release, read as it is"
                             + (print is null ? "" : $" ({print.Describe()})"));
        return (game, print);
    }

    // Back to the launcher: it is signalled, and the process quits with that exit code
    // on the next frame.
    internal void LeaveToLauncher(LauncherLink link, int exitCode = 0)
    {
        // A second call while leaving is ignored so that the launcher is signalled once and only
        // one Finish handler is added.
        if (_leaving) return;
        _leaving = true;
        // The launcher's process may then bring its window to the front.
        if (link.LauncherProcessId is int pid) NativeWindow.AllowForeground(pid);
        var start = Time.GetTicksMsec();
        var told = link.Signal(LauncherSignal.Leaving);
        ConsoleLog.Print(told
            ? "launcher: leaving; the launcher shows itself"
            : "launcher: leaving; the launcher is gone");
        // Quitting is deferred to the next frame so that the handover can be completed and timed
        // after the signal has been sent.
        GetTree().ProcessFrame += Finish;
        void Finish()
        {
            OldLauncherHandover.Complete(link, told,
                (Time.GetTicksMsec() - start) / 1000.0,
                exitCode, NativeWindow.LauncherBroughtToFront());
            GetTree().Quit(exitCode);
        }
    }

    private bool WorldNotStarted => _arrival != null && !_worldStarted;

    internal Texture2D? LoadScreenTexture(string module) => LoadScreenTexture(module, out _);

    // The screen's picture and its name: the 2DA's reference first, the game's standard
    // "load_<module>" when it has none, the 2DA's own default last.
    internal Texture2D? LoadScreenTexture(string module, out string? name)
    {
        name = null;
        if (_data == null) return null;
        // The GUI resources are made once, on the first call that has game data, and reused for
        // every screen after that.
        _loadResources ??= new GuiResources(_data, new UiIcons(_data.Resources));
        var screens = _data.Get2DA("loadscreens");
        string? reference = null, fallback = null;
        for (var r = 0; r < screens.RowCount; r++)
        {
            var label = screens.RowLabels[r];
            // Labels are compared without case; if several rows match, the last one wins.
            if (label.Equals(module, StringComparison.OrdinalIgnoreCase)) reference = screens.GetString(r, "bmpresref");
            else if (label.Equals("default", StringComparison.OrdinalIgnoreCase)) fallback = screens.GetString(r, "bmpresref");
        }
        foreach (var candidate in new[] { reference, "load_" + module, fallback })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            var texture = _loadResources.Texture(candidate!);
            // The found name is lower-cased, so the "load_" form and the 2DA references are
            // reported the same way.
            if (texture != null) { name = candidate!.ToLowerInvariant(); return texture; }
        }
        return null;
    }

    // The load screen's layer, made on its first load
    internal LoadingScreen? EnsureLoadingScreen()
    {
        if (_loadingScreen != null) return _loadingScreen;
        // Without GUI resources, which LoadScreenTexture creates, no screen can be made; the
        // caller then loads behind the clear colour.
        if (_loadResources == null) return null;
        _loadingScreen = new LoadingScreen { Name = "LoadingScreen", ProcessMode = ProcessModeEnum.Always };
        AddChild(FrameOrder.Place(_loadingScreen, FrameOrder.LoadingScreen));
        _loadingScreen.Initialize(_data!, _loadResources);
        // Each option has the form "<frames>,<text>"; only the first comma splits it, so "40,a,b"
        // gives frames 40 and text "a,b". A malformed value is ignored.
        if (_args.TryGetValue("loadshot", out var shot) && shot.Split(',', 2) is { Length: 2 } parts
            && int.TryParse(parts[0], out var frames))
            _loadingScreen.Shot = (frames, parts[1]);
        if (_args.TryGetValue("saveshot", out var savePic) && savePic.Split(',', 2) is { Length: 2 } saveParts
            && int.TryParse(saveParts[0], out var saveFrames))
            _loadingScreen.SaveShot = (saveFrames, saveParts[1]);
        return _loadingScreen;
    }

    // At the logos' end: report what the pipeline queue still has to make, finish the
    // previews' keys unless they wait for a new game, and pause the queue
    private void AfterLogos(Action then)
    {
        var queue = _pipelineQueue;
        if (queue is { Running: true })
        {
            var estimate = queue.EstimateSecondsLeft();
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                $"pipeline queue: after the logos {queue.Total - queue.Made} of {queue.Total} stand-ins left, "
                + $"{(estimate is double seconds ? $"~{seconds:0.0} s at this run's rate" : "no rate measured")}"
                + $"{(queue.Warm ? ", a warm pass" : "")}; the previews' keys "
                + $"{(queue.MenuKeysLeft ? "left" : "made")} (mode {PipelineQueue.MenuKeysMode})"));
            // In the "newgame" mode the previews' keys stay unfinished here and wait for a new
            // game to start.
            if (PipelineQueue.MenuKeysMode != "newgame")
                queue.FinishMenuKeys("the logos' end");
            // The queue is paused only when it was running; the continuation runs in every case.
            queue.Paused = true;
        }
        then();
    }

    private async Task LoadBehindLoadScreen(string module, TransitionLink link,
        AudioStreamPlayer? previousMusic)
    {
        // A save still being written finishes first
        await WaitForSaveWrite();
        var texture = LoadScreenTexture(module, out var textureName);
        var autosave = DecideAutosaveOnEnter(module);
        var screen = EnsureLoadingScreen();
        if (screen == null)  // nothing but the clear colour
        {
            // With no loading screen the previous music has nothing to fade into, so it is freed
            // outright and one frame passes before the blocking load.
            previousMusic?.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            LoadModule(module, link, null,
                autosave ? left => WriteTransitionAutosave(left, module, link, null) : null);
            return;
        }
        var hints = _data!.Get2DA("loadscreenhints");
        var campaign = _pendingCampaign ?? _campaign;
        var storyHints = LoadScreen.TslStoryHints(_data);
        var hint = campaign is null ? null
            : LoadScreen.HintFor(hints, campaign, module, storyHints);
        PlanetSongs.UnlockFor(_data.Options, _data.Install.Game, module);
        screen.PeekStoryHint = campaign is null ? null
            : () => LoadScreen.PeekStoryHint(hints, campaign, storyHints, module);
        screen.TakeStoryHint = campaign is null ? null
            : () => LoadScreen.NextStoryHint(hints, campaign, storyHints, module);
        // A campaign module with a normal save-loading plan brings its own music, so the loading
        // screen plays none; otherwise the 2DA's track for the module is used.
        var music = campaign is not null
            && Pelbenia.Core.World.SaveLoading.NormalPlan(campaign, module) is not null ? null
            : LoadScreen.Music(_data.Get2DA("loadscreens"), module);
        // When the save shows on the loading screen itself, progress starts later, after the save,
        // which is why the 30 below is set only in the other case.
        var savingShown = autosave && !SavesWithSpinner;
        screen.Show(texture, music, hint, _mixer, previousMusic, savingShown, textureName, true);
        ConsoleLog.Print($"loading screen for {module}{(savingShown ? " (saving)" : autosave ? " (autosaving behind it)" : "")}: hint \"{screen.HintText}\"");
        // The screen must be on screen and painted before anything of the load begins
        for (var settle = 0; settle < 2; settle++)
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        if (!savingShown)
            screen.SetProgress(30);

        var stopwatch = Stopwatch.GetTimestamp();
        LoadModule(module, link, screen.SetProgress,
            autosave && !savingShown ? left => WriteTransitionAutosave(left, module, link, null)
                : !autosave ? null
                : left =>
                {
                    WriteTransitionAutosave(left, module, link, screen);
                    screen.Show(texture, music, hint, _mixer, null, false, textureName, null);
                    screen.SetProgress(30);
                });
        ConsoleLog.Print($"loaded {module} behind the loading screen in {System.Diagnostics.Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:0} ms");
        // An optional fixed hold on the loading screen
        var arrival = _arrival;
        var hold = LoadHoldSeconds;
        if (hold > 0)
        {
            ConsoleLog.Print($"loading screen held for {hold:0.##} s");
            await ToSignal(GetTree().CreateTimer(hold, processAlways: true, ignoreTimeScale: true),
                SceneTreeTimer.SignalName.Timeout);
        }
        // The load is finished only by the handoff that started it; if a newer arrival replaced
        // this one during the awaits above, this one leaves it untouched.
        if (arrival == null || arrival != _arrival) return;    // another handoff took over
        arrival.FinishLoad();
        UpdateArrival();
    }

    internal float LoadHoldSeconds
    {
        // The command-line value is read once and cached; a missing, unparsable, zero or negative
        // value gives 0, which means no hold.
        get => _loadHold ??=
            _args.TryGetValue("loadhold", out var s)
            && float.TryParse(s, CultureInfo.InvariantCulture, out var hold)
            && hold > 0
                ? hold
                : 0f;
        // A negative value set later is stored as 0.
        set => _loadHold = Math.Max(0f, value);
    }

    private void UpdateArrival()
    {
        _arrival?.Update(_moviePlayer?.Busy ?? false, _area?.World.DialogState ?? false,
            _area?.World.HoldFade ?? false, _autosave.ScriptPending);
        // The screens the world asked for during the load are released once the module has arrived.
        if (_arrival?.Arrived == true) _uiRequests?.DeliverHeld();
        ShowModsWarning();
    }

    private void OnMovieListStarting() => _arrival?.MovieStarting();

    // A user action refused while the world's fade lock holds: logged, and the caller
    // is told to skip it.
    private bool FadeLocked(string what)
    {
        if (_area?.World is not { FadeLocked: true }) return false;
        ConsoleLog.Print(what + " swallowed by the fade lock");
        return true;
    }

    internal void InjectMiniGamePointer(Vector2 delta) => _miniGameMouse += delta;
    internal bool InMiniGame => _area?.World.InMiniGame ?? false;

    private void StartMiniGame(LoadedArea loaded)
    {
        if (loaded.MiniGame is not MiniGameView view) return;
        var world = loaded.World;
        MiniModelView.Trace = world.Trace ? ConsoleLog.Print : null;
        view.InitializeSound(name => _data!.TryReadSample(name), _mixer);
        world.StartMiniGame();
        view.Activate();
        view.Sync();
        _miniGameCameraMode = world.MiniGameInputMode;
        // Mode 1 uses the view activated above; any other mode brings the orbit camera back.
        if (_miniGameCameraMode != 1) ShowMiniGameCamera(world, view);
        if (view.Game.WorldBoltTests)
        {
            // The area's pick bodies, indexed by their world object as they are first needed
            var bodies = new Dictionary<GameObject, PickBody>();
            var list = loaded.PickBodies;
            var seen = 0;
            view.Game.BodySegmentTest = (obj, from, to) =>
            {
                // New pick bodies are indexed lazily: only entries past the count already seen are
                // read, so each segment test costs nothing once the list is covered and bodies
                // added to the list after the start are still picked up.
                while (seen < list.Count)
                {
                    var core = list[seen].Core;
                    // Bodies without a world object are skipped but still counted as seen; a later
                    // body with the same object replaces the earlier one.
                    if (core != null) bodies[core] = list[seen];
                    seen++;
                }
                // An object with no pick body gives no hit rather than a failure.
                if (!bodies.TryGetValue(obj, out var body)) return null;
                return body.BodyBoxHit(from, to);
            };
        }
        _miniGameMouse = Vector2.Zero;
        world.EndGameRequested += showEndGameGui =>
            ConsoleLog.Print($"mini-game: EndGame({(showEndGameGui ? 1 : 0)})");
        var game = view.Game;
        if (world.Trace && game.CameraModel is { } cameraModel)
        {
            cameraModel.ClipRequested += (_, clip, _, _) =>
            {
                if (clip.Equals("boost", StringComparison.OrdinalIgnoreCase))
                    StartMiniGameCameraLog();
            };
        }
        ConsoleLog.Print($"mini-game: started (type {view.Game.Type}, {view.Game.AllModels.Count} models, camera {view.Game.CameraModel?.Name ?? "none"}, "
                         + $"fov {view.Game.CameraViewAngle}, clip {view.Game.NearClip}..{view.Game.FarClip})");
        WarmMotionBlur(world);
    }

    private void StartMiniGameMusic()
    {
        if (_area?.World.MiniGame?.Data is { Music: { Length: > 0 } music } && _areaAudio != null)
        {
            var played = _areaAudio.PlayMiniGameMusic(music);
            ConsoleLog.Print("mini-game: music " + music + (played ? "" : " (not found)"));
        }
    }

    // Pays the motion blur's shader compiles with one forced draw at the mini-game's start
    // rather than on its first frames.
    private void WarmMotionBlur(GameWorld world)
    {
        // Warming is skipped when glow is off, the speed passes need no motion blur, or the blur
        // is already active and so already compiled.
        if (!_scene!.Glow.Enabled || !SpeedBlur.Passes(world.Data.Options.Graphics.ForceSpeed, true).MotionBlur
            || _scene.MotionBlur.Active) return;
        var stopwatch = Stopwatch.GetTimestamp();
        Profiler.Note("motion blur warm-up");
        _scene.MotionBlur.Warming = true;
        // The forced draw happens while Warming is set so that the blur's shaders compile now,
        // during the start, rather than stalling its first frames.
        RenderingServer.ForceDraw();
        _scene.MotionBlur.Warming = false;
        ConsoleLog.Print($"motion blur: warmed in {Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:0} ms");
    }

    // Keyboard, stick and mouse into the mini-game's input for this frame; no open prompt,
    // tutorial or console may own the keys.
    private void UpdateMiniGameInput(GameWorld world)
    {
        var input = default(MiniGameInput);
        var miniGameKeys = !OpenPrompts.AnyOpen
            && _screens?.Tutorial?.IsShowing != true
            && !_dev.ConsoleFocused;
        var pointer = ReadMiniGamePointer() + _miniGameMouse;
        if (miniGameKeys)
        {
            var keys = _cameras.Orbit?.Keys;
            float Axis(string negative, string positive)
                => (keys!.IsHeld(positive, InputContexts.MiniGame) ? 1f : 0f)
                   - (keys!.IsHeld(negative, InputContexts.MiniGame) ? 1f : 0f);
            if (keys != null)
            {
                // Each source gives -1, 0 or 1, and they are summed and clamped, so holding the MG
                // key and the arrow key for the same direction still gives 1, while opposite keys
                // cancel to 0.
                input.Steer = Math.Clamp(Axis("MGActionLeft", "MGActionRight") + Axis("ArrowLeft", "ArrowRight"), -1f, 1f);
                input.Vertical = Math.Clamp(Axis("MGActionUp", "MGActionDown") + Axis("ArrowUp", "ArrowDown"), -1f, 1f);
                input.Fire = _miniGamePresses.Fire;
                input.Accelerate = _miniGamePresses.Accelerate;
                input.Brake = _miniGamePresses.Brake;
                if (world.MiniGame is { } mini)
                    input = MiniGamePad.AddStick(input, mini.Type, MiniGameStick(mini.Type));
                input.MouseDelta = new System.Numerics.Vector2(pointer.X, pointer.Y);
            }
        }
        // Presses and pointer motion are cleared every frame even when the keys are owned
        // elsewhere, so input gathered while a prompt was open is not replayed afterwards.
        _miniGamePresses = default;
        _miniGameMouse = Vector2.Zero;
        world.SetMiniGameInput(input);
        var miniView = world.MiniGame;
        if (miniView != null)
        {
            var camera = _area?.MiniGame?.Camera;
            if (camera != null && camera.IsInsideTree())
            {
                var size = camera.GetViewport().GetVisibleRect().Size;
                // A zero-sized viewport, as in a minimised window, leaves the previous aspect
                // unchanged instead of dividing by zero.
                if (size.X > 0f && size.Y > 0f) miniView.ViewAspect = size.X / size.Y;
            }
        }
    }

    // The pointer's movement since the last frame while the mini-game holds it confined
    // and the window has focus; the pointer is put back at the window's centre each time.
    private Vector2 ReadMiniGamePointer()
    {
        if (_miniGamePointer != Input.MouseModeEnum.ConfinedHidden || !DisplayServer.WindowIsFocused())
        {
            _turretPointerCentred = false;
            return Vector2.Zero;
        }
        Vector2 centre = DisplayServer.WindowGetSize() / 2;
        Vector2 position = DisplayServer.MouseGetPosition() - DisplayServer.WindowGetPosition();
        // The first reading after a claim reports no movement, because the pointer may still sit
        // anywhere in the window; only once it has been warped to the centre does its offset from
        // the centre count as movement.
        var moved = _turretPointerCentred ? position - centre : Vector2.Zero;
        // Warping back to the centre each frame keeps a confined pointer from reaching the
        // window's edge, so a steady drag keeps producing deltas instead of stopping at the
        // border.
        Input.WarpMouse(centre);
        _turretPointerCentred = true;
        return moved;
    }

    private void UpdateMiniGameView(float delta)
    {
        var world = _area?.World;
        if (world is { MiniGame.Started: true } && _area.MiniGame is MiniGameView { } view)
        {
            // The camera is switched only when the input mode changes.
            if (world.MiniGameInputMode != _miniGameCameraMode)
            {
                _miniGameCameraMode = world.MiniGameInputMode;
                ShowMiniGameCamera(world, view);
            }
            view.Sync();
            UpdateSwoopHud(world, view, delta);
        }
        if (InMiniGame && _area!.World.Time < _cameraLogUntil) LogMiniGameCamera();
        UpdateSpeedBlur(delta);
    }

    // The swoop race's HUD, made on first need under the play UI and shown only while the
    // race is seen from its camera.
    private void UpdateSwoopHud(GameWorld world, MiniGameView view, float dt)
    {
        var shown = view.Game.Type == (int)MiniGameType.Race && world.MiniGameInputMode == 1
            && view.Game.CameraModel != null && PelbeniaUi.Uses(UiScreen.SwoopHud);
        if (shown && _swoopHud == null && _screens?.Hud != null)
        {
            var gui = _screens.Hud.Gui;
            _swoopHud = SwoopHud.Create(new RaceHud(view.Game), gui.Texture, gui.Data);
            _ui.AddChild(_swoopHud);
            // Moving it to index 0 places it behind the other play UI.
            _ui.MoveChild(_swoopHud, 0);
        }
        // The view's own HUD is hidden only while the race HUD exists and is shown, so the two
        // never draw together.
        view.HudHidden = shown && _swoopHud != null;
        if (_swoopHud == null) return;
        if (_swoopHud.Visible != shown) _swoopHud.Visible = shown;
        if (shown) _swoopHud.UpdateView(dt, world.IsPaused);
    }

    internal string? SwoopHudState => _swoopHud is { Visible: true } hud ? hud.Describe() : null;

    private void FreeSwoopHud()
    {
        _swoopHud?.QueueFree();
        _swoopHud = null;
    }

    // First-person from the vehicle's camera when the input mode asks for it; otherwise
    // the orbit camera comes back.
    private void ShowMiniGameCamera(GameWorld world, MiniGameView view)
    {
        if (world.MiniGameInputMode == 1)
        {
            view.Activate();
            view.Sync();
        }
        else if (_player != null && !_cameras.Free.Current)
            _cameras.Orbit!.MakeCurrent();
        ConsoleLog.Print($"mini-game: camera for input mode {world.MiniGameInputMode}");
    }

    // The pointer is hidden while a mini-game runs unpaused with nothing over it, and held
    // confined where the game aims by mouse.
    private void UpdateMiniGamePointer()
    {
        var owned = InMiniGame && !_saving && !_area!.World.IsPaused
            && !OpenPrompts.AnyOpen
            && _screens?.Tutorial?.IsShowing != true && !_showDebug;
        Input.MouseModeEnum? wanted = null;
        if (owned)
        {
            var mini = _area!.World.MiniGame;
            // The pointer is confined for type 2, and for type 1 when firing does not come from
            // the fire input, presumably meaning the mouse aims; otherwise it is only hidden.
            var confined = mini != null
                && (mini.Type == (int)MiniGameType.TSL || (mini.Type == (int)MiniGameType.Race && !mini.FiresOnFireInput));
            wanted = confined ? Input.MouseModeEnum.ConfinedHidden : Input.MouseModeEnum.Hidden;
        }
        SetMiniGamePointer(wanted);
    }

    private void SetMiniGamePointer(Input.MouseModeEnum? mode)
    {
        // Only a change is applied, so the pointer mode is set and logged once per transition
        // rather than every frame.
        if (mode == _miniGamePointer) return;
        _miniGamePointer = mode;
        // A fresh claim: the next reading starts from the centre
        _turretPointerCentred = false;
        Input.MouseMode = mode ?? Input.MouseModeEnum.Visible;
        ConsoleLog.Print($"mini-game: pointer {Input.MouseMode}");
    }

    internal void PointerQuery(List<string> lines)
    {
        lines.Add($"mouse_mode={Input.MouseMode}");
        lines.Add($"minigame_pointer={_miniGamePointer?.ToString() ?? "none"}");
        lines.Add($"cursor_shown={_cursors?.Shown ?? "system"}");
    }
}
