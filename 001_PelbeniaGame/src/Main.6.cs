using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Data;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Saves;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.World;
namespace Pelbenia.Game;

public partial class Main : Node3D
{
    /// <summary>
    /// Loads a module behind the loading screen: waits out a save still being written, shows the screen with
    /// its hint and music, runs the load feeding the progress fill, then holds the screen for the load hold
    /// before the arrival finishes. Without a loading screen the module loads on the next frame.
    /// </summary>
    async Task LoadBehindLoadScreen(string module, TransitionLink link, AudioStreamPlayer previousMusic)
    {
        await WaitForSaveWrite();
        var texture = LoadScreenTexture(module, out string textureName);
        // Read before the load clears the transition flag it carries
        bool autosave = DecideAutosaveOnEnter(module);
        var screen = EnsureLoadingScreen();
        if (screen == null)
        {
            previousMusic?.QueueFree();
            // Without a screen, the old music is freed at once and the load waits one frame
            // instead of two drawn frames.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            LoadModule(module, link, null, autosave ? left =>
            {
                WriteTransitionAutosave(left, module, link, null);
            } : null);
            return;
        }
        var hints = _data.Get2DA("loadscreenhints");
        var campaign = _pendingCampaign ?? _campaign;
        TwoDATable storyHints = LoadScreen.TslStoryHints(_data);
        int? hint = campaign == null ? null : LoadScreen.HintFor(hints, campaign, module, storyHints);
        PlanetSongs.UnlockFor(_data.Options, _data.Install.Game, module);
        screen.PeekStoryHint = campaign == null ? null : () => LoadScreen.PeekStoryHint(hints, campaign, storyHints, module);
        screen.TakeStoryHint = campaign == null ? null : () => LoadScreen.NextStoryHint(hints, campaign, storyHints, module);
        // A campaign with a normal plan for this module gets no loading screen music.
        string music = campaign != null && SaveLoading.NormalPlan(campaign, module) != null ? null
            : LoadScreen.Music(_data.Get2DA("loadscreens"), module);
        // Unless saves show their own spinner, the screen carries the saving note from the start
        bool savingShown = autosave && !SavesWithSpinner;
        screen.Show(texture, music, hint, _mixer, previousMusic,
            savingShown, textureName, true);
        ConsoleLog.Print($"loading screen for {module}{(savingShown ? " (saving)" : autosave ? " (autosaving behind it)" : "")}: hint \"{screen.HintText}\"");
        // Two frames must be drawn outside any load before LoadModule runs, so the loading screen
        // is really on screen before the load blocks the main thread.
        for (int frames = 0; frames < 2; frames++) await FrameDrawnOutsideLoad();
        if (!savingShown)
        {
            // The fill starts at 30 only when no saving note is up; with the note up, the reset
            // waits for the save callback.
            screen.SetProgress(30);
        }

        long mark = System.Diagnostics.Stopwatch.GetTimestamp();
        // Three cases: no autosave passes no callback; an autosave without the saving note writes
        // plainly; with the note shown, the save gets the screen, then the screen is shown again
        // with the note off and its fill reset to 30.
        LoadModule(module, link, screen.SetProgress, autosave && !savingShown
            ? left => WriteTransitionAutosave(left, module, link, null)
            : !autosave ? (Action<GameWorld>)null : left =>
            {
                WriteTransitionAutosave(left, module, link, screen);
                // Passing no previous music here keeps the first Show from handing the old track
                // over a second time.
                screen.Show(texture, music, hint, _mixer, null, false, textureName);
                screen.SetProgress(30);
            });
        ConsoleLog.Print($"loaded {module} behind the loading screen in {System.Diagnostics.Stopwatch.GetElapsedTime(mark).TotalMilliseconds:0} ms");
        // A newer load that came in across the build supersedes this one; its own arrival sits out the hold
        var loadCancelled = _arrival;
        // A superseded arrival returns before the hold, so the newer load is not delayed by this
        // one's timer.
        if (loadCancelled != null && loadCancelled.Superseded) return;
        float loadHoldMinimum = LoadHoldSeconds;
        if (loadHoldMinimum > 0f)
        {
            ConsoleLog.Print($"loading screen held for {loadHoldMinimum:0.##} s");
            await ToSignal(GetTree().CreateTimer(loadHoldMinimum, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
        }
        // If another arrival replaced this one during the hold, it is left alone; only the arrival
        // read before the hold is finished.
        if (loadCancelled == null || loadCancelled != _arrival) return;
        loadCancelled.FinishLoad();
        UpdateArrival();
    }

    /// <summary>
    /// Waits for a frame drawn outside a module load; frames drawn while a load runs are passed without
    /// counting.
    /// </summary>
    internal async Task FrameDrawnOutsideLoad()
    {
        // The do-while always waits for at least one frame, even when no load is running.
        do { await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw); }
        while (_loadingModule);
    }

    /// <summary>The loading screen's hold in seconds: the --loadhold value until one is set; 0 off.</summary>
    internal float LoadHoldSeconds
    {
        get
        {
            // The value is cached on first read, so the argument is parsed only once. A missing,
            // unparsable, zero or negative value gives 0, which turns the hold off.
            return _loadHold ??= _args.TryGetValue("loadhold", out string v)
                && float.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out float s) && s > 0
                ? s : 0f;
        }
        // Negative values are stored as 0. Any set value replaces the argument for good.
        set => _loadHold = Math.Max(0f, value);
    }

    void UpdateArrival()
    {
        _arrival?.Update(_moviePlayer?.Busy ?? false, (_area?.World.DialogState ?? false) || (_area?.World.HoldFade ?? false),
            _autosave.ScriptPending);
        if (_arrival?.Arrived == true) _uiRequests?.DeliverHeld();
        // Once arrived, any leftover Loading or LoadSettling flag is cleared so the world stops
        // treating itself as mid-load.
        if (_arrival?.Arrived == true && _area?.World is { } hb
            && (hb.Loading || hb.LoadSettling)) { hb.Loading = false; hb.LoadSettling = false; }
        ShowModsWarning();
    }

    /// <summary>Tells the arrival that the movie list is starting.</summary>
    void OnMovieListStarting() => _arrival?.MovieStarting();

    /// <summary>
    /// True while the world's fade lock swallows input, with a trace line per refused input.
    /// </summary>
    bool FadeLocked(string what)
    {
        var world = _area?.World;
        if (world?.FadeLocked != true) return false;
        ConsoleLog.Print($"{what} swallowed by the fade lock");
        return true;
    }

    internal void InjectMiniGamePointer(Vector2 delta) => _miniGameMouse += delta;

    /// <summary>True while a mini-game is running.</summary>
    internal bool InMiniGame => _area?.World.InMiniGame == true;

    void StartMiniGame(LoadedArea loaded)
    {
        var miniGame = loaded.MiniGame;
        if (miniGame == null) return;
        var world = loaded.World;
        MiniModelView.Trace = world.Trace ? ConsoleLog.Print : null;
        miniGame.InitializeSound(name => _data.TryReadSample(name), _mixer);
        world.StartMiniGame();
        miniGame.Activate();
        miniGame.Sync();
        _miniGameCameraMode = world.MiniGameInputMode;
        // Input mode 1 keeps the view activated above; other modes hand the screen to the orbit
        // camera.
        if (_miniGameCameraMode != 1) ShowMiniGameCamera(world, miniGame);
        if (miniGame.Game.WorldBoltTests)
        {
            // --world-bolt-tests: the segment test looks up each object's pick body, indexing the bodies
            // added since the last call
            var trackPenBodyCore = new Dictionary<GameObject, PickBody>();
            // Bodies are indexed lazily: each test scans only the bodies added since the last
            // call. Bodies without a core are skipped, and a later body with the same core
            // replaces the earlier one.
            var penBodies = loaded.PickBodies;
            int trackPenScanned = 0;
            miniGame.Game.BodySegmentTest = (core, a, b) =>
            {
                while (trackPenScanned < penBodies.Count)
                {
                    var c = penBodies[trackPenScanned].Core;
                    if (c != null) trackPenBodyCore[c] = penBodies[trackPenScanned];
                    trackPenScanned++;
                }
                // An object with no pick body gives null rather than a hit.
                return trackPenBodyCore.TryGetValue(core, out var body) ? body.BodyBoxHit(a, b) : null;
            };
        }
        // Pointer moves gathered before the start are dropped so the first frame does not jump.
        _miniGameMouse = Vector2.Zero;
        world.EndGameRequested += m => ConsoleLog.Print($"mini-game: EndGame({(m ? 1 : 0)})");
        if (world.Trace && miniGame.Game.CameraModel is { } cameraModel)
            cameraModel.ClipRequested += (_, clip, _, _) =>
            {
                // Arming happens on every boost clip, so each boost extends or restarts the camera
                // trace.
                if (clip.Equals("boost", StringComparison.OrdinalIgnoreCase)) StartMiniGameCameraLog();
            };
        ConsoleLog.Print($"mini-game: started (type {miniGame.Game.Type}, {miniGame.Game.AllModels.Count} models, camera {miniGame.Game.CameraModel?.Name ?? "none"}, " +
            $"fov {miniGame.Game.CameraViewAngle}, clip {miniGame.Game.NearClip}..{miniGame.Game.FarClip})");
        WarmMotionBlur(world);
    }

    /// <summary>
    /// The mini-game's own music, played through the area's audio player.
    /// </summary>
    void StartMiniGameMusic()
    {
        if (_area?.World.MiniGame?.Data is not { Music: { Length: > 0 } song }) return;
        if (_areaAudio is { } player)
        {
            bool playing = player.PlayMiniGameMusic(song);
            ConsoleLog.Print($"mini-game: music {song}{(playing ? "" : " (not found)")}");
        }
    }

    /// <summary>
    /// Forces one draw with the motion blur warming up before the race's first blurred frame, and logs what
    /// the warm-up cost.
    /// </summary>
    void WarmMotionBlur(GameWorld world)
    {
        // The warm-up is skipped when glow is off, when the blur passes do not ask for motion
        // blur, or when motion blur is already running.
        if (!_scene.Glow.Enabled || !SpeedBlur.Passes(world.Data.Options.Graphics.ForceSpeed, true).MotionBlur
            || _scene.MotionBlur.Active) return;
        long warmStart = System.Diagnostics.Stopwatch.GetTimestamp();
        Profiler.Note("motion blur warm-up");
        // Warming is set only for this one forced draw.
        _scene.MotionBlur.Warming = true;
        RenderingServer.ForceDraw();
        _scene.MotionBlur.Warming = false;
        ConsoleLog.Print($"motion blur: warmed in {System.Diagnostics.Stopwatch.GetElapsedTime(warmStart).TotalMilliseconds:0} ms");
    }

    void UpdateMiniGameInput(GameWorld world)
    {
        MiniGameInput input = default;
        // Keyboard and stick only while no prompt or tutorial holds the screen and the console has no focus
        bool playing = !OpenPrompts.AnyOpen && _screens?.Tutorial?.IsShowing != true && !_dev.ConsoleFocused;
        Vector2 pointerDelta = ReadMiniGamePointer() + _miniGameMouse;
        if (playing && _cameras.Orbit?.Keys is { } keys)
        {
            // The result is +1 when k is held, -1 when a is held, and 0 when both or neither are
            // held.
            float Axis(string a, string k) => (keys.IsHeld(k, InputContexts.MiniGame) ? 1f : 0f)
                - (keys.IsHeld(a, InputContexts.MiniGame) ? 1f : 0f);
            // Both key sets add up before the clamp, so holding MGActionRight and ArrowRight gives
            // 2, which is clamped to 1.
            input.Steer = Math.Clamp(Axis("MGActionLeft", "MGActionRight")
                + Axis("ArrowLeft", "ArrowRight"), -1f, 1f);
            input.Vertical = Math.Clamp(Axis("MGActionUp", "MGActionDown")
                + Axis("ArrowUp", "ArrowDown"), -1f, 1f);
            input.Fire = _miniGamePresses.Fire;
            input.Accelerate = _miniGamePresses.Accelerate;
            input.Brake = _miniGamePresses.Brake;
            if (world.MiniGame is { } game)
                input = MiniGamePad.AddStick(input, game.Type, MiniGameStick(game.Type));
            input.MouseDelta = new System.Numerics.Vector2(pointerDelta.X, pointerDelta.Y);
        }
        // Presses and injected pointer moves are cleared every frame, even when not playing, so
        // input taken under a prompt never fires once it closes.
        _miniGamePresses = default;
        _miniGameMouse = Vector2.Zero;
        world.SetMiniGameInput(input);
        if (world.MiniGame is { } miniGameWorld
            && _area?.MiniGame?.Camera is { } camera && camera.IsInsideTree())
        {
            // The aspect follows the view the mini-game's camera draws into
            Vector2 size = camera.GetViewport().GetVisibleRect().Size;
            // A zero-sized view is skipped so the aspect is never divided by zero.
            if (size.X > 0f && size.Y > 0f) miniGameWorld.ViewAspect = size.X / size.Y;
        }
    }

    /// <summary>
    /// The pointer's move since the last frame while a race holds it hidden and confined, warping it back to
    /// the window centre; zero otherwise, and on the first frame of a hold.
    /// </summary>
    Vector2 ReadMiniGamePointer()
    {
        // Losing focus or the capture resets the centred flag, so the first read after regaining
        // it returns zero instead of the jump from wherever the pointer sat.
        if (_miniGamePointer != Input.MouseModeEnum.ConfinedHidden || !DisplayServer.WindowIsFocused())
        {
            _turretPointerCentred = false;
            return Vector2.Zero;
        }
        Vector2 centre = DisplayServer.WindowGetSize() / 2;
        Vector2 cursor = DisplayServer.MouseGetPosition() - DisplayServer.WindowGetPosition();
        // With a 1280x720 window the centre is (640,360), so a cursor at (650,355) gives a delta
        // of (10,-5).
        Vector2 delta = _turretPointerCentred ? cursor - centre : Vector2.Zero;
        Input.WarpMouse(centre);
        _turretPointerCentred = true;
        return delta;
    }

    void UpdateMiniGameView(float delta)
    {
        if (_area?.World is { } world && world.MiniGame is { Started: true } miniGameState && _area.MiniGame is { } miniGameView)
        {
            // A change of input mode during the race switches the camera again.
            if (world.MiniGameInputMode != _miniGameCameraMode)
            {
                _miniGameCameraMode = world.MiniGameInputMode;
                ShowMiniGameCamera(world, miniGameView);
            }
            miniGameView.Sync();
            UpdateSwoopHud(world, miniGameView, delta);
        }
        if (InMiniGame && _area.World.Time < _cameraLogUntil) LogMiniGameCamera();
        UpdateSpeedBlur(delta);
    }

    /// <summary>
    /// The swoop race's cockpit HUD: created on first use from the HUD's GUI resources and shown only while
    /// a swoop race with a camera model leads the screen.
    /// </summary>
    void UpdateSwoopHud(GameWorld world, MiniGameView miniGameView, float delta)
    {
        bool leads = miniGameView.Game.Type == 1 && world.MiniGameInputMode == 1
            && miniGameView.Game.CameraModel != null && Ui.PelbeniaUi.Uses(UiScreen.SwoopHud);
        if (leads && _swoopHud == null && _screens?.Hud != null)
        {
            var gui = _screens.Hud.Gui;
            _swoopHud = SwoopHud.Create(new RaceHud(miniGameView.Game), gui.Texture, gui.Data);
            _ui.AddChild(_swoopHud);
            _ui.MoveChild(_swoopHud, 0); // under the mouse pointer, which stays as the front layer
        }
        // The view's own HUD is hidden only once the cockpit exists, so a race never loses both.
        miniGameView.HudHidden = leads && _swoopHud != null;
        if (_swoopHud == null) return;
        // Visible is assigned only when it changes.
        if (_swoopHud.Visible != leads) _swoopHud.Visible = leads;
        if (leads) _swoopHud.UpdateView(delta, world.IsPaused);
    }

    /// <summary>
    /// The cockpit's state for the console; null while it is hidden.
    /// </summary>
    internal string SwoopHudState => _swoopHud is { } h && h.Visible ? h.Describe() : null;

    void FreeSwoopHud()
    {
        _swoopHud?.QueueFree();
        _swoopHud = null;
    }

    /// <summary>
    /// Brings up the camera for the mini-game's input mode: the race's own view for swoop input, else the
    /// orbit camera unless the free camera is up.
    /// </summary>
    void ShowMiniGameCamera(GameWorld world, MiniGameView miniGameView)
    {
        if (world.MiniGameInputMode == 1)
        {
            miniGameView.Activate();
            miniGameView.Sync();
        }
        else
        {
            // The orbit camera is taken only when there is a player and the free camera is not
            // current.
            if (_player != null && !_cameras.Free.Current) _cameras.Orbit.MakeCurrent();
        }
        ConsoleLog.Print($"mini-game: camera for input mode {world.MiniGameInputMode}");
    }

    void UpdateMiniGamePointer()
    {
        // The mini-game owns the pointer only while all of these hold; otherwise the mode is null
        // and the pointer is shown again.
        bool cursorShown = InMiniGame && !_saving && !_area.World.IsPaused && !OpenPrompts.AnyOpen
                           && _screens?.Tutorial?.IsShowing != true && !_showDebug;
        // Held at the window centre while a swoop or turret race runs; every other mini-game only hides it
        bool cursorCaptured = cursorShown && _area.World.MiniGame is { Type: 1 or 2 };
        SetMiniGamePointer(cursorShown
            ? cursorCaptured ? Input.MouseModeEnum.ConfinedHidden : Input.MouseModeEnum.Hidden
            : null);
    }

    /// <summary>Applies the mini-game's pointer mode; none gives the pointer back as visible.</summary>
    void SetMiniGamePointer(Input.MouseModeEnum? mode)
    {
        // Setting the same mode again keeps the centred flag. A real change clears it, so the next
        // read starts from the centre.
        if (mode == _miniGamePointer) return;
        _miniGamePointer = mode;
        _turretPointerCentred = false;
        Input.MouseMode = mode ?? Input.MouseModeEnum.Visible;
        ConsoleLog.Print($"mini-game: pointer {Input.MouseMode}");
    }

    /// <summary>The pointer's state for the console.</summary>
    internal void PointerQuery(List<string> lines)
    {
        lines.Add($"mouse_mode={Input.MouseMode}");
        lines.Add("minigame_pointer=" + (_miniGamePointer?.ToString() ?? "none"));
        lines.Add("cursor_shown=" + (_cursors?.Shown ?? "system"));
    }

    void UpdateSpeedBlur(float delta)
    {
        var world = _area?.World;
        float ratio = 0f;
        bool gun = false;
        // With no world or with glow off, all passes stay at their defaults, so every blur is
        // turned off.
        SpeedBlurPasses swoopBlur = world == null || !_scene.Glow.Enabled ? default
            : world.SpeedBlurThisFrame(true, ref ratio, ref gun);
        bool onScreen = swoopBlur.Feedback;
        if (onScreen && (!_speedBlurOn || _scene.SpeedBlur.ScaledHistory != swoopBlur.ScaledHistory))
            _scene.SpeedBlur.Restart(); // first frame of the blur, or the history width changed
        _speedBlurOn = onScreen;
        _scene.SpeedBlur.Enabled = onScreen;
        if (onScreen)
        {
            _scene.SpeedBlur.ScaledHistory = swoopBlur.ScaledHistory;
            _scene.SpeedBlur.Ratio = ratio;
            _scene.SpeedBlur.FrameTime = delta;
        }
        bool motionBlur = swoopBlur.MotionBlur;
        if (_scene.MotionBlur.Active != motionBlur) _scene.MotionBlur.Active = motionBlur;
        _scene.SetBlurActive(onScreen || motionBlur);
        // Outside a mini-game, TrimIdle is called every frame.
        if (world?.MiniGame == null) _scene.MotionBlur.TrimIdle(false);
        if (motionBlur)
        {
            _scene.MotionBlur.Ratio = ratio;
            // The 1e-6 floor keeps a zero time scale from dividing by zero. For example, 0.008 s
            // at time scale 0.5 gives 0.016 s.
            _scene.MotionBlur.FrameTime = (float)(delta / Math.Max(Engine.TimeScale, 1e-6)); // real frame time, not scaled
            // Outside a mini-game the player keeps a sharp field around them
            if (world?.MiniGame == null
                && _player is { } rider && GodotObject.IsInstanceValid(rider))
            {
                var trackHead = rider.Visual.Visual.GlobalPosition;
                // The sharp field is centred 1 unit above the rider's visual position.
                _scene.MotionBlur.Sharp = (trackHead + new Vector3(0f, 1f, 0f), SharpRadius);
                _scene.MotionBlur.SharpFloor = trackHead.Y + SharpFloorHeight;
            } else _scene.MotionBlur.Sharp = (Vector3.Zero, 0f);
        }
    }

    /// <summary>
    /// Arms the detailed camera trace for the next 1.5 seconds of world time.
    /// </summary>
    internal void StartMiniGameCameraLog()
    {
        var world = _area?.World;
        if (world == null) return;
        // A fresh run counts its frames from zero
        if (world.Time >= _cameraLogUntil) _cameraLogFrame = 0;
        // Each call pushes the end to 1.5 s from now; a run still in progress keeps its frame
        // count.
        _cameraLogUntil = world.Time + 1.5;
    }

    // The rider's posed frame, plus the camera's hook, pitch and layers, once a frame while the trace is armed
    void LogMiniGameCamera()
    {
        // The frame counter advances even when the hook is unavailable and nothing is printed.
        _cameraLogFrame++;
        var miniGame = _area?.MiniGame;
        if (miniGame?.CameraHookLocal() is not (var hook, var forward)) return; // hook, pitch
        var mini = miniGame.Game;
        var mc = mini.CameraModel;
        string mcLayer = mc != null ? ControlQueries.Layers(mc, true) : "";
        var rider = mini.Player;
        // The rider's model is the first one that is not the camera model, falling back to
        // FirstModel.
        if (rider != null && (rider.Models.FirstOrDefault(m => m != mini.CameraModel) ?? ((TrackFollower)rider).FirstModel) is { } m2)
            ConsoleLog.Print(FormattableString.Invariant($"minigame bike: f{_cameraLogFrame} frame={Engine.GetProcessFrames()} t={_area.World.Time:0.000} dummy01={(miniGame.PartOffset(m2, "Dummy01") is { } p ? FormattableString.Invariant($"{p.X:0.000},{p.Y:0.000},{p.Z:0.000}") : "none")} layers={ControlQueries.Layers(m2, false)}"));
        // forward.Z is clamped before Asin, so rounding past ±1 cannot produce NaN.
        ConsoleLog.Print(FormattableString.Invariant($"minigame camera: f{_cameraLogFrame} frame={Engine.GetProcessFrames()} t={_area.World.Time:0.000} speed={((TrackFollower)mini.Player)?.Speed ?? 0:0.0} y={((TrackFollower)mini.Player)?.Position.Y ?? 0:0.0} hook={hook.X:0.000},{hook.Y:0.000},{hook.Z:0.000} " +
            $"pitch={Mathf.RadToDeg(Mathf.Asin(Math.Clamp(forward.Z, -1f, 1f))):0.00} layers={mcLayer}"));
    }

    void TrackMiniGamePad(InputEvent @event)
    {
        // Slots are 0 up, 1 down, 2 left and 3 right, which MiniGameStick reads back.
        if (@event is InputEventJoypadButton { ButtonIndex: JoyButton.DpadDown or JoyButton.DpadRight or JoyButton.DpadLeft or JoyButton.DpadUp } dpad)
            _padDpad[dpad.ButtonIndex switch { JoyButton.DpadUp => 0, JoyButton.DpadDown => 1, JoyButton.DpadLeft => 2, _ => 3 }] = dpad.Pressed;
    }

    System.Numerics.Vector2 MiniGameStick(int type)
    {
        Vector2 s = PadSticks.Left;
        float x = s.X;
        float y = s.Y;
        if (type == 2) // turret: the right stick and the d-pad drive the cannon as well
        {
            Vector2 t = PadSticks.Right;
            // Each axis is clamped only after summing, so a right stick at 0.4 plus d-pad right
            // gives 1.4, which is clamped to 1.
            x += t.X + (_padDpad[3] ? 1 : 0) - (_padDpad[2] ? 1 : 0);
            y += t.Y + (_padDpad[1] ? 1 : 0) - (_padDpad[0] ? 1 : 0);
        }
        return new System.Numerics.Vector2(Math.Clamp(x, -1, 1), Math.Clamp(y, -1, 1));
    }

    void MiniGamePress(GameWorld world, MiniGameButton button)
    {
        if (world.MiniGame is not { } g) return;
        MiniGameButtons.Press(ref _miniGamePresses, MiniGameButtons.ActionOf(world.Data.Install.Game, g.Type, button, g.Options.FireButtons));
    }

    void MiniGamePadEvent(InputEvent @event, GameWorld world)
    {
        switch (@event)
        {
            case InputEventJoypadButton { Pressed: true } button:
                switch (button.ButtonIndex)
                {
                    case JoyButton.A: MiniGamePress(world, MiniGameButton.Action1); break;
                    case JoyButton.B: MiniGamePress(world, MiniGameButton.Action2); break;
                    case JoyButton.X: MiniGamePress(world, MiniGameButton.Action3); break;
                    // Back and Guide both pause.
                    case JoyButton.Back: case JoyButton.Guide: world.MiniGamePause(); break;
                    case JoyButton.Y: QuitSwoopRace(world); break;
                }
                break;
            case InputEventJoypadMotion { Axis: JoyAxis.TriggerLeft or JoyAxis.TriggerRight } motion:
            {
                // A trigger presses when it crosses 0.5 and lets go only below PadTriggerRelease
                int i = motion.Axis == JoyAxis.TriggerRight ? 1 : 0;
                // Slot 1 is the right trigger and slot 0 the left. Fire is sent only on the rising
                // edge, so holding a trigger never repeats it.
                bool was = _padTriggerDown[i], now = was ? motion.AxisValue >= PadTriggerRelease : motion.AxisValue >= 0.5f;
                _padTriggerDown[i] = now;
                if (now && !was) MiniGamePress(world, MiniGameButton.Fire);
                break;
            }
        }
    }

    static void QuitSwoopRace(GameWorld world)
    {
        // The line is logged only when the quit takes effect.
        if (world.MiniGameQuitSwoop()) ConsoleLog.Print("mini-game: quit (GBL_QUIT_SWOOP set)");
    }
}
