/*
 * Sets up the game window, the options file and anti-aliasing at startup, and routes gamepad
 * presses into world actions. It also drives the region mask console command and the problem
 * report window. For the pad, PadWorldInput turns a button press or a trigger edge into a
 * PadButton, maps it through the controller scheme to a WorldPadAction, checks what blocks input,
 * then passes it to PadWorldAction, which calls the interaction controller, HUD, pause, character
 * or menu helpers. Most methods read the shared _area, _data and _args fields and do nothing or
 * return false while no area is loaded. The report console commands share one lazily created
 * window and an optional stub server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Container;
using Pelbenia.Core.Input;
using Pelbenia.Core.Nwscript;
using Pelbenia.Core.World.Commands;
using Godot;
using Pelbenia.Core.Api;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Gff;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Mdl;
using Pelbenia.Core.Script;
using Pelbenia.Core.Audio.Music;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Parties;
using Pelbenia.Core.World.Scripting;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Combat;
using Pelbenia.Game.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Report;
using Pelbenia.Game.Ui.Widgets;
using FileAccess = Godot.FileAccess;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    // The pause sources that keep the pad's pause and character keys from acting.
    private const PauseSource PadPauseBlockers =
        PauseSource.Menu | PauseSource.Script | PauseSource.Cutscene | PauseSource.Transition;

    /// <summary>
    /// Sets the starting window from the options: full screen, a windowed size
    /// the monitor lists, or the project's default. Window flags on the command
    /// line win over all of these.
    /// </summary>
    private void ApplyStartupWindow()
    {
        bool engineFlags = EngineWindowFlags();
        // The preload is only kept on an ordinary start: a check run, a custom user directory or
        // window flags on the command line each turn it off.
        WindowPreload.Enabled =
            !IsCheckRun && !CustomUserDirectory && !engineFlags;
        // With command-line flags the options are never read, so nothing is saved or forgotten for
        // the next start.
        if (engineFlags)
        {
            ConsoleLog.Print("options: window size from the command line");
            return;
        }

        // A screenshot run keeps its window size so the shots stay comparable.
        if (_args.ContainsKey("screenshot"))
            return;

        GraphicsSettings graphics = _data.Options.Graphics;
        // GraphicsSettings decides whether to start full screen and is told whether this is a
        // debug build.
        if (graphics.StartsFullScreen(OS.IsDebugBuild()))
        {
            StartupWindow.FullScreen();
            ConsoleLog.Print("options: window full screen");
            // Remember the chosen mode as the next start's preload.
            (int, int)? native = graphics.WindowSize;
            // The preload records the configured windowed size, or null when the options hold no
            // size.
            WindowPreload.Save(native is { } mode ? new Vector2I(mode.Item1, mode.Item2) : null);
            return;
        }

        (int, int)? window = graphics.WindowSize;
        if (window is not { } size)
        {
            // No size set: a windowed start at the project's default size.
            WindowPreload.Forget();
            // Only a launcher session resets the window to the project default; otherwise the
            // current window is left alone.
            if (_launcherSession)
                ResolutionOptionsPanel.SetWindow(DefaultWindowSize());
            return;
        }

        // A size the monitor doesn't offer keeps the starting size instead, and
        // says so.
        Vector2I screen = DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen());
        // The list is built from the monitor's display modes and the current screen's size, and
        // Current gives a negative index when the size isn't in it. For example, options asking
        // for 1366x768 on a monitor that doesn't list it give -1, so the preload is forgotten and
        // the window keeps its size.
        int matchIndex = ResolutionList.Current(
            ResolutionList.Build(DisplayModes.List(), (screen.X, screen.Y)), size.Item1, size.Item2);
        if (matchIndex < 0)
        {
            WindowPreload.Forget();
            if (_launcherSession)
                ResolutionOptionsPanel.SetWindow(DefaultWindowSize());
            Vector2I kept = DisplayServer.WindowGetSize();
            ConsoleLog.Print($"options: window {size.Item1}x{size.Item2} isn't one of the monitor's modes; keeping {kept.X}x{kept.Y}");
            return;
        }

        // The window leaves any other mode first so the size set next applies to a plain window.
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        // The window is resized only when its size differs, so a window that already matches isn't
        // touched.
        if (DisplayServer.WindowGetSize() != new Vector2I(size.Item1, size.Item2))
            ResolutionOptionsPanel.SetWindow(new Vector2I(size.Item1, size.Item2));
        WindowPreload.Save(null);
        ConsoleLog.Print($"options: window {size.Item1}x{size.Item2}");
    }

    // The window size the project starts at.
    private static Vector2I DefaultWindowSize() => new(
        (int)ProjectSettings.GetSetting("display/window/size/viewport_width"),
        (int)ProjectSettings.GetSetting("display/window/size/viewport_height"));

    // Pelbenia's own options file in the user directory: a read failure just
    // leaves the install's ini to be the whole story.
    private GameOptions OpenOptionsFile()
    {
        // Only IO and access errors are caught here; any other exception still propagates to the
        // caller.
        try
        {
            GameOptions options = GameOptions.Open(UserDirectory(), _install);
            ConsoleLog.Print(options.Created ? "options: created " + options.Path : "options: " + options.Path);
            return options;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GD.PushError("options: can't open Pelbenia's options file (" + ex.Message + "); using the install's ini read only");
            return null;
        }
    }

    // --ui pins the menu look (original, or pelbenia for the new UI); the flag
    // wins over the options.
    private void OpenOptions(GameOptions options)
    {
        // A null result from OpenOptionsFile leaves whatever _data.Options already held.
        if (options != null)
            _data.Options = options;

        // A check run pins the menu look to pelbenia unless --ui says otherwise.
        string ui = _args.GetValueOrDefault("ui") ?? (IsCheckRun ? "pelbenia" : null);
        if (ui != null)
        {
            GameOptions config = _data.Options;
            // Without an options object the --ui value is ignored with no message.
            if (config != null)
            {
                switch (ui.ToLowerInvariant())
                {
                    case "original":
                    case "pelbenia":
                        // The switch lower-cases the value and the comparison ignores case, so
                        // "Pelbenia" stores 1.0 and "ORIGINAL" stores 0.0.
                        config.Set(OptionsSchema.Interface, ui.Equals("pelbenia", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0);
                        break;
                    default:
                        // An unknown value only warns, and the stored interface setting stays as
                        // it was.
                        GD.PushWarning("--ui=" + ui + ": expected original or pelbenia");
                        break;
                }
            }
        }

        // TSL options capture the main menu's values from the running world at
        // each save.
        GameOptions tslOptions = _data.Options;
        if (tslOptions is { GameKind: GameKind.Tsl })
        {
            // The handler reads _area each time a save happens, so it uses whichever world is
            // loaded then, and it skips the capture while none is.
            tslOptions.Saving += () =>
            {
                GameWorld world = _area?.World;
                if (world != null)
                    MainMenuOptions.Capture(tslOptions, world);
            };
        }

        PelbeniaUi.Options = _data.Options;
        UiStyle.Use(_install.Game);
    }

    // --aa overrides the options' sample count and --smaa their SMAA flag.
    private AntiAliasing AntiAliasingSettings()
    {
        // The command-line values replace the loaded ones only when they parse as integers. For
        // example, --aa=4 --smaa=0 gives 4 samples with SMAA off, while --aa=abc keeps the
        // options' count.
        AntiAliasing antiAliasing = AntiAliasing.Load(_data.Options);
        if (_args.TryGetValue("aa", out string samples) && int.TryParse(samples, out int count))
            antiAliasing = antiAliasing with { Samples = count };
        if (_args.TryGetValue("smaa", out string flag) && int.TryParse(flag, out int on))
            antiAliasing = antiAliasing with { Smaa = on != 0 };
        return antiAliasing;
    }

    /// <summary>
    /// The view is created on first use from the current viewport and _scene, and every later call
    /// reuses that one instance.
    /// </summary>
    internal RootView3D RootView =>
        _rootView ??= new RootView3D(GetViewport(), _scene);

    // Puts the anti-aliasing settings and the anisotropic filtering level on the
    // root view, and re-warms a loaded area's pipelines for them.
    private void ApplyAntiAliasing()
    {
        AntiAliasing antiAliasing = AntiAliasingSettings();
        // The comparison has to run before Current is replaced, or the old and new MSAA counts
        // would always be equal.
        bool samplesChanged = antiAliasing.Msaa != ViewportAntiAliasing.Current.Msaa;
        ViewportAntiAliasing.Current = antiAliasing;
        // A new MSAA count tells the pipeline queue the root's samples moved.
        if (samplesChanged)
            _pipelineQueue?.RootSamplesChanged();
        ViewportAntiAliasing.AnisotropyLevel =
            AnisotropyPicker.GodotLevel(_data.Options.Graphics.Anisotropy);
        RootView.Apply(antiAliasing);
        // Godot offers only 2, 4 and 8 samples.
        if (antiAliasing.Msaa != antiAliasing.Samples && antiAliasing.Samples > 0)
            ConsoleLog.Print($"anti-aliasing: {antiAliasing.Samples} samples asked for, using {antiAliasing.Msaa} (Godot offers 2, 4 and 8)");
        ConsoleLog.Print($"anti-aliasing: MSAA {(antiAliasing.Msaa == 0 ? "off" : antiAliasing.Msaa + "x")}, SMAA {(antiAliasing.Smaa ? "on" : "off")}, anisotropy level {ViewportAntiAliasing.AnisotropyLevel}");
        // Warming is deferred to the next idle step, after the root view has taken the new
        // settings, and only happens when an area is loaded and the root view is in use.
        if (_area != null && RootView.InUse)
            Callable.From(WarmAfterAntiAliasing).CallDeferred();
    }

    // ApplyAntiAliasing's second half, deferred one idle step: finishes the
    // pipeline queue and warms the loaded area again under the new settings.
    private void WarmAfterAntiAliasing()
    {
        LoadedArea area = _area;
        // The area may have been unloaded or its root freed between the deferral and this call, so
        // everything is checked again.
        if (area == null || !GodotObject.IsInstanceValid(area.Root) || !area.Root.IsInsideTree()
                || !RootView.InUse)
            return;
        // The pipeline queue is finished before the warmup so the area isn't warmed while older
        // pipeline work is still queued.
        FinishPipelineQueue("an anti-aliasing change");
        _pipelineWarmup.AfterAntiAliasing(area, _grass, GetViewport().GetCamera3D());
    }

    // R3 enters the camera's free look.
    private bool PadFreeLookInput(InputEvent @event)
    {
        // Only the press is taken; a release, or any other button, returns false and passes on to
        // other handlers.
        if (@event is not InputEventJoypadButton button || button.ButtonIndex != JoyButton.RightStick || !button.Pressed)
            return false;
        return _cameras.EnterFreeLook("R3");
    }

    // Moves a stick of a virtual pad through Godot's input, as if a real pad
    // had; y points up.
    internal static void SendVirtualStick(bool left, float x, float y)
    {
        // All virtual stick input uses one fixed device id, registered with PadSticks before any
        // event is sent.
        const int device = 15;
        PadSticks.AddVirtual(device);
        InputEventJoypadMotion horizontal = new InputEventJoypadMotion
        {
            Device = device,
            Axis = left ? JoyAxis.LeftX : JoyAxis.RightX,
            AxisValue = x,
        };
        Input.ParseInputEvent(horizontal);
        // Godot's stick Y axis grows downward, so y is negated: a full push up (y = 1) sends -1.
        InputEventJoypadMotion vertical = new InputEventJoypadMotion
        {
            Device = device,
            Axis = left ? JoyAxis.LeftY : JoyAxis.RightY,
            AxisValue = -y,
        };
        Input.ParseInputEvent(vertical);
    }

    // A pad button or trigger press, turned into a world action by the chosen
    // controller scheme.
    private bool PadWorldInput(InputEvent e)
    {
        // Buttons count only on press, while each trigger goes through Trigger with its own stored
        // state, so holding a trigger yields a single press.
        PadButton? pressed = e switch
        {
            InputEventJoypadButton joyButton => joyButton.Pressed ? PadButtonOf(joyButton.ButtonIndex) : null,
            InputEventJoypadMotion { Axis: JoyAxis.TriggerLeft } motion =>
                Trigger(ref _padLeftTrigger, motion.AxisValue) ? PadButton.LeftTrigger : null,
            InputEventJoypadMotion { Axis: JoyAxis.TriggerRight } motion =>
                Trigger(ref _padRightTrigger, motion.AxisValue) ? PadButton.RightTrigger : null,
            _ => null,
        };
        if (pressed is not { } button)
            return false;

        // Without game data the fixed WorldPad mapping is used in place of the chosen controller
        // scheme.
        WorldPadAction action = _data != null
            ? PadSchemes.For(_data.Options.Pelbenia.ControllerScheme, button)
            : WorldPad.For(button);
        LoadedArea area = _area;
        if (action == WorldPadAction.None || area == null)
            return false;
        GameWorld world = area.World;

        // After game over only the Menu action can act, through GameOverMenuKey; every other
        // action goes unhandled.
        if (world.GameOver)
            return action == WorldPadAction.Menu && world.GameOverMenuKey();
        // An input block, a modal prompt or a showing tutorial leaves the press unhandled so those
        // can take it.
        if (InputBlockReason() != null || ModalPrompts.Top != null || (_screens?.Tutorial?.IsShowing ?? false))
            return false;

        bool handled = PadWorldAction(world, action);
        // Only handled actions are traced.
        if (handled && world.Trace)
            world.Log($"[trace] pad: {button} → {action}");
        return handled;
    }

    private bool PadWorldAction(GameWorld world, WorldPadAction action)
    {
        // The interaction controller counts only while it takes input; the actions that need it
        // return false otherwise.
        InteractionController interaction = _interaction is { TakesInput: true } taking ? taking : null;
        switch (action)
        {
            case WorldPadAction.Use:
            {
                if (interaction == null || _screens?.Hud is not { } hud)
                    return false;
                // Used, Moved and Opened mean the HUD handled the press itself. World hands it to
                // the interaction's default action, and any other result leaves it unhandled.
                bool used = hud.PadUse(false) switch
                {
                    HudPadUse.Used or HudPadUse.Moved or HudPadUse.Opened => true,
                    HudPadUse.World => interaction.DefaultActionKey(false),
                    _ => false,
                };
                // A successful use lifts only an automatic pause; pauses from other sources stay.
                if (used && (world.PausedBy & PauseSource.Auto) != 0)
                    world.Unpause(PauseSource.Auto);
                return used;
            }
            case WorldPadAction.UseAlternate:
                // For the alternate use only Used and Opened count; Moved and World results are
                // not handled here.
                return interaction != null
                    && (_screens?.Hud?.PadUse(true) is HudPadUse.Used or HudPadUse.Opened);
            case WorldPadAction.Flourish:
                if (interaction == null)
                    return false;
                // In combat mode the same button calls ClearOneKey instead of FlourishKey.
                return world.InCombatMode ? interaction.ClearOneKey() : interaction.FlourishKey();
            case WorldPadAction.Cancel:
                if (interaction == null)
                    return false;
                // Cancel clears orders and then cancels combat, and counts as handled even if
                // neither had anything to cancel.
                interaction.CancelOrders();
                interaction.CancelCombatKey();
                return true;
            case WorldPadAction.PreviousTarget:
            case WorldPadAction.NextTarget:
                if (interaction == null)
                    return false;
                // The flag is true only for NextTarget, so PreviousTarget cycles the other way.
                interaction.CycleTarget(action == WorldPadAction.NextTarget);
                return true;
            case WorldPadAction.Pause:
                return PauseKey("pad LB");
            case WorldPadAction.NextCharacter:
                return ChangeCharKey(false);
            case WorldPadAction.PreviousCharacter:
                return ChangeCharKey(true);
            case WorldPadAction.SoloMode:
                return PartyActiveKey();
            case WorldPadAction.Menu:
                return OpenMenuFromPad();
            case WorldPadAction.HudUp:
            case WorldPadAction.HudDown:
            case WorldPadAction.HudLeft:
            case WorldPadAction.HudRight:
                return interaction != null && (_screens?.Hud?.PadStep(action) ?? false);
            default:
                return false;
        }
    }

    private bool PauseKey(string source)
    {
        LoadedArea area = _area;
        if (area == null)
            return false;
        GameWorld world = area.World;
        // Pausing is refused during an unfinished conversation, any blocking pause, a pending
        // transition or while devices are inactive. Pause sources outside PadPauseBlockers, such
        // as Auto, don't stop the toggle.
        if (world.Conversation is { Ended: false } || (world.PausedBy & PadPauseBlockers) != 0
                || world.TransitionPending || !world.DevicesActive)
            return false;
        PauseScreen.TogglePlayerPause(world, source);
        return true;
    }

    private bool PartyActiveKey()
    {
        if (_area == null || _screens?.SoloQuery is not { } query)
            return false;
        GameMenu menu = _screens?.Menu;
        // && binds tighter than ||, so the query shows when there is no menu, or when neither the
        // menu nor level-up is open.
        if (menu == null || !menu.IsOpen && !menu.LevelUpOpen)
            query.Show(false);
        // True is returned even when the query stays hidden, so the press is consumed either way.
        return true;
    }

    private bool ChangeCharKey(bool back = false)
    {
        LoadedArea area = _area;
        if (area == null)
            return false;
        GameWorld world = area.World;
        // A conversation that has ended, or no conversation at all, leaves the player free to
        // switch.
        bool free = world.Conversation is not { Ended: false };
        if (free)
        {
            GameMenu menu = _screens?.Menu;
            free = menu == null || !menu.IsOpen && !menu.LevelUpOpen;
        }
        if (free && (world.PausedBy & PadPauseBlockers) == 0 && !world.TransitionPending && world.DevicesActive)
        {
            if (back)
                world.ChangeCharacterBack();
            else
                world.ChangeCharacter();
        }
        // The press is consumed even when the switch was refused, so it doesn't reach other
        // handlers.
        return true;
    }

    private bool OpenMenuFromPad()
    {
        GameMenu menu = _screens?.Menu;
        // A Blocked delegate can veto the opening; without one the menu isn't blocked.
        if (menu == null || menu.IsOpen || (menu.Blocked?.Invoke() ?? false))
            return false;
        // Which opening call runs depends on whether the new UI handles the game menu.
        if (PelbeniaUi.Uses(UiScreen.GameMenu))
            menu.OpenDefault();
        else
            menu.OpenFromGuiKey();
        // The result is whether the menu really ended up open, not just whether an opening was
        // tried.
        return menu.IsOpen;
    }

    /// <summary>
    /// The right stick has no entry here because PadFreeLookInput takes it; unlisted buttons give
    /// null and go unhandled.
    /// </summary>
    private static PadButton? PadButtonOf(JoyButton button) => button switch
    {
        JoyButton.A => PadButton.A,
        JoyButton.B => PadButton.B,
        JoyButton.X => PadButton.X,
        JoyButton.Y => PadButton.Y,
        JoyButton.LeftShoulder => PadButton.LeftBumper,
        JoyButton.RightShoulder => PadButton.RightBumper,
        JoyButton.Back => PadButton.Back,
        JoyButton.Start => PadButton.Start,
        JoyButton.DpadUp => PadButton.DpadUp,
        JoyButton.DpadDown => PadButton.DpadDown,
        JoyButton.DpadLeft => PadButton.DpadLeft,
        JoyButton.DpadRight => PadButton.DpadRight,
        JoyButton.LeftStick => PadButton.LeftStick,
        _ => null,
    };

    // A trigger counts as pressed once it passes half travel, and can press
    // again only after it has come back below the release point.
    private static bool Trigger(ref bool down, float value)
    {
        // The press and release points differ, so small wobbles near half travel can't press
        // again. For example, values 0.3, 0.6 and 0.7 press once at 0.6, and a second press needs
        // the value to drop below PadTriggerRelease first.
        if (!down && value >= 0.5f)
        {
            down = true;
            return true;
        }
        if (down && value < PadTriggerRelease)
            down = false;
        return false;
    }

    internal string RegionMaskCommand(string mode, string path)
    {
        switch (mode)
        {
            // No mode only reports the current state.
            case null:
                break;
            case "on":
            {
                if (_area == null)
                    throw new ConsoleException("regionmask: no area loaded");
                // The scene is held before the mask is enabled, and RegionMaskOff releases it in
                // the opposite order.
                _scene.HoldForRegionMask();
                GameWorld world = _area.World;
                Dictionary<Node, GameObject> creatures = new Dictionary<Node, GameObject>();
                // Each creature whose visual node is still valid maps that node to its core
                // object; freed visuals are skipped.
                foreach (CreatureView creature in _area.Creatures)
                {
                    if (GodotObject.IsInstanceValid(creature.Visual.Visual))
                        creatures[creature.Visual.Visual] = creature.Core;
                }
                // Objects are looked up by id in the live world when the mask needs them.
                _regionMask.Enable(GetViewport(), _area.Root, id => world.Get(id), creatures);
                break;
            }
            case "off":
                RegionMaskOff();
                break;
            case "legend":
                if (string.IsNullOrWhiteSpace(path))
                    throw new ConsoleException("usage: view.regionmask legend PATH");
                _regionMask.WriteLegend(path, RegionMaskHeader());
                // The legend reports its full path and the object count.
                return $"region legend {Path.GetFullPath(path)} objects={_regionMask.Objects.Count}";
            default:
                throw new ConsoleException("usage: view.regionmask [on|off|legend PATH]");
        }
        // The on, off and no-mode cases all end with this status line.
        return $"region mask {(_regionMask.On ? "on" : "off")} meshes={_regionMask.Replaced} objects={_regionMask.Objects.Count}";
    }

    private void RegionMaskOff()
    {
        _regionMask.Disable();
        _scene.ReleaseRegionMaskHold();
    }

    // The legend's first line: the module and area the colours hold for, the
    // leader's position, the camera's heading and pitch, and the viewport size a
    // picked coordinate is measured in.
    private string RegionMaskHeader()
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        // The qualified type keeps it apart from Godot's Vector3; it is null when there is no
        // player.
        System.Numerics.Vector3? leader = _player?.Core.Position;
        // The invariant culture keeps dots as decimal marks on any locale. The heading is wrapped
        // into 0 to 360, so -90 degrees prints as 270.0, while the pitch is printed as stored.
        string line = string.Format(invariant,
            "module={0} area={1} leader={2} heading={3:0.0} pitch={4:0.00} viewport={5}x{6}",
            _area?.ModuleName ?? "none", _area?.AreaName ?? "none",
            leader == null ? "none" : string.Format(invariant, "{0:0.00},{1:0.00},{2:0.00}",
                leader.Value.X, leader.Value.Y, leader.Value.Z),
            Mathf.PosMod(Mathf.RadToDeg(_cameras.Orbit.ViewHeading), 360.0f),
            _cameras.Orbit.ViewPitch,
            GetViewport().GetVisibleRect().Size.X,
            GetViewport().GetVisibleRect().Size.Y);
        return line;
    }

    // Opens the problem report window over the live game; it needs a loaded
    // module. Returns null when the window opened, else the reason it didn't.
    private string OpenProblemReport()
    {
        // A world, game data and an install must all be present before a report can open.
        if (_area?.World == null || _data == null || _install == null)
            return "no module loaded";
        // The window is built once, placed at frame order 1500, initialised with _ui and reused
        // for every later opening.
        if (_report == null)
        {
            _report = new ProblemReportWindow();
            AddChild(FrameOrder.Place(_report, 1500));
            _report.Initialize(_ui);
        }
        // Each opening gets a new ReportHost over this node.
        return _report.Open(new ReportHost(this));
    }

    // A world close takes an open report window down with it.
    private void CloseProblemReport() => _report?.ForceClose();

    // Where reports go: the stub's address while it runs, else the configured
    // base (--reporturl).
    private string ReportBase => _reportStub?.BaseAddress
        ?? ReportUploader.ConfiguredBase(_args.TryGetValue("reporturl", out string url) ? url : null);

    internal void BindReportConsole(ConsoleRegistry r)
    {
        // Reading the state works even before any window exists, and then reports shown=0.
        r.BindRead("report.window", _ => _report?.Describe() ?? "report: shown=0");
        r.Bind("report.open", _ => OpenProblemReport() is { } err
            ? throw new ConsoleException("report: " + err)
            : _report.Describe());
        // Report() throws when the window isn't open; otherwise SetNote returns null on success or
        // an error string.
        r.Bind("report.note", c => Report().SetNote(c.Rest) is { } err
            ? throw new ConsoleException("report: " + err)
            : $"report: note {c.Rest.Length} characters");
        r.Bind("report.save", c =>
        {
            // Any argument other than on or off throws the usage error.
            if (!c.Is(0, "on") && !c.Is(0, "off"))
                throw c.Usage();
            bool enable = c.Is(0, "on");
            return Report().SetSave(enable) is { } saveError
                ? throw new ConsoleException("report: " + saveError)
                : "report: save " + (enable ? "on" : "off");
        });
        r.Bind("report.submit", _ => Report().Submit() is { } err
            ? throw new ConsoleException("report: " + err)
            : "report: preparing");
        // Errors that already start with "report:" don't throw; the window's description is
        // returned instead.
        r.Bind("report.send", _ => Report().Send() is { } err && !err.StartsWith("report:", StringComparison.Ordinal)
            ? throw new ConsoleException("report: " + err)
            : _report.Describe());
        r.Bind("report.back", _ => Report().Back() is { } err
            ? throw new ConsoleException("report: " + err)
            : "report: back");
        // Closing can fail while a send is in progress, and it is an error when the window isn't
        // open.
        r.Bind("report.close", _ => _report is { IsOpen: true }
            ? _report.Close() ? "report: closed" : throw new ConsoleException("report: can't close while sending")
            : throw new ConsoleException("report: not open"));
        r.Bind("report.stub", c => ReportStubCommand(c));
    }

    private ProblemReportWindow Report()
    {
        // Every command that acts on the window goes through this guard, so none of them runs
        // against a closed or missing window.
        return _report is { IsOpen: true } p ? p : throw new ConsoleException("report: the window isn't open");
    }

    private string ReportStubCommand(ConsoleCall c)
    {
        // on starts a stub if there is none and off disposes and drops it. fail and slow start one
        // on demand and then set its failure value or delay in seconds. With no argument only the
        // status is reported, and anything else is a usage error.
        if (c.Is(0, "on"))
            _reportStub ??= new ReportStubServer();
        else if (c.Is(0, "off"))
        {
            _reportStub?.Dispose();
            _reportStub = null;
        }
        else if (c.Is(0, "fail"))
            (_reportStub ??= new ReportStubServer()).FailWith = c.Int(1);
        else if (c.Is(0, "slow"))
            (_reportStub ??= new ReportStubServer()).Delay = TimeSpan.FromSeconds(c.Float(1));
        else if (c.Has(0))
            throw c.Usage();
        return _reportStub is { } s
            ? $"report: stub on {s.BaseAddress} received={s.Received.Count}"
            : "report: stub off";
    }
}
