using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Install;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

public partial class Main
{
    /// Schedules the argument-driven shortcuts on timers.
    /// Timers keep running while paused, unlike process callbacks.
    void ScheduleOptionsShortcuts()
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        /// `--options SCREEN[,ingame]` opens an options screen.

        if (_args.TryGetValue("options", out var optionsScreen))
        {
            var parts = optionsScreen.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var screen = parts.Length == 0 ? "main" : parts[0].ToLowerInvariant();
            // "ingame" given as the screen itself also selects the in-game menu.
            var inGame = screen == "ingame" || parts.Skip(1).Any(p => p.Equals("ingame", StringComparison.OrdinalIgnoreCase));
            // The in-game menu gets a longer head start than the main menu before opening.
            After(inGame ? 1.0 : 0.3, () => OpenOptionsShortcut(screen, inGame));
        }

        /// `--optionsclick TIME,ACTION[;…]` runs each action on the options
        /// screen after its delay.

        if (_args.TryGetValue("optionsclick", out var optionsClick))
        {
            foreach (var step in optionsClick.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = step.Split(',', 2);
                // The split stops at the first comma, so the action itself may contain commas.
                // Steps with an unreadable delay are skipped silently.
                if (parts is not { Length: 2 } || !double.TryParse(parts[0], culture, out var whenOptions)) continue;
                var action = parts[1];
                After(whenOptions, () => OptionsAction(action.Trim()));
            }
        }

        /// `--saveload TIME,COMMAND[;…]` runs each save or load command after
        /// its delay and prints the result.

        if (_args.TryGetValue("saveload", out var saveLoad))
        {
            foreach (var step in saveLoad.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = step.Split(',', 2);
                if (parts is not { Length: 2 } || !double.TryParse(parts[0], culture, out var whenSave)) continue;
                var action = parts[1];
                After(whenSave, () => ConsoleLog.Print(SaveLoadCommand(action.Trim())));
            }
        }

        /// A deadline.

        if (_args.TryGetValue("quitafter", out var quitAfter)
            && double.TryParse(quitAfter, culture, out var after))
        {
            After(after, QuitGame);
        }

        /// `--holdkey TIME,SECONDS,KEY[;…]` holds a key down for the given
        /// time.

        if (_args.TryGetValue("holdkey", out var holdkey))
        {
            foreach (var step in holdkey.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Exactly three fields are needed. A step with a missing or extra comma, a bad
                // number or an unknown key name is skipped.
                var parts = step.Split(',');
                if (parts is not { Length: 3 } || !double.TryParse(parts[0], culture, out var al)
                    || !double.TryParse(parts[1], culture, out var hold)
                    || !Enum.TryParse<Key>(parts[2].Trim(), ignoreCase: true, out var heldKey)) continue;
                After(al, () => HoldKey(heldKey, true));
                // The release is scheduled from the same start time, so a step "2,1.5,W" presses W
                // at 2 s and lets it go at 3.5 s. Two overlapping steps for one key each release
                // it on their own timer.
                After(al + hold, () => HoldKey(heldKey, false));
            }
        }
    }

    /// Presses or releases a key through the input system, optionally with
    /// Alt, and logs it with the player's position.
    internal void HoldKey(Key keycode, bool pressed, bool alt = false)
    {
        // Keycode and PhysicalKeycode are both set, so actions bound by either form of the key see
        // the event.
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = keycode,
            PhysicalKeycode = keycode,
            Pressed = pressed,
            AltPressed = alt,
        });
        ConsoleLog.Print($"holdkey: {(alt ? "Alt+" : "")}{keycode} {(pressed ? "down" : "up")}"
                         + (_player is null ? "" : $", player at {_player.Position}"));
    }

    /// `SceneTree.CreateTimer` for the deferred work of the argument-driven
    /// shortcuts, so callers don't repeat the two flags.
    internal void After(double seconds, System.Action action)
        => GetTree().CreateTimer(seconds, processAlways: true, ignoreTimeScale: true).Timeout += action;

    /// The options screens open right now: the main menu's while it shows,
    /// else a gameplay session's own menu.

    Pelbenia.Game.Gui.Options.OptionsHost? ActiveOptions =>
        (_mainMenu?.OptionsHost?.Count > 0 ? _mainMenu.OptionsHost : _screens?.Menu?.OptionsHost);

    /// `--options`: opens Pelbenia's own options pages without clicking
    /// through the menu.

    void OpenOptionsShortcut(string screen, bool inGame)
    {
        Pelbenia.Game.Gui.Options.OptionsHost? host;
        if (inGame)
        {
            if (_screens?.Menu is null) { GD.PushWarning("--options: no in-game menu (no module loaded)"); return; }
            _screens.Menu.Open(Array.FindIndex(Pelbenia.Game.Gui.GameMenu.Tabs, t => t.Id == "OPT"));
            host = _screens.Menu.OptionsHost;
        }
        else
        {
            if (_mainMenu is null)
            { GD.PushWarning("--options: no main menu (K1 only; it opens with --options unless ',ingame')"); return; }
            // The main menu may not take the options yet; try again shortly.
            if (!_mainMenu.OpenOptions()) { After(0.10, () => OpenOptionsShortcut(screen, inGame)); return; }
            host = _mainMenu.OptionsHost;
        }
        // "main" and "ingame" mean the top options page, which is already showing, so no
        // sub-screen is pushed.
        if (host is null || screen is "main" or "ingame") return;
        // Pelbenia's own main-menu options have no sub-screens by these names, so the request is
        // only warned about.
        if (!inGame && _mainMenu?.PelbeniaOptionsOpen == true)
        { GD.PushWarning($"--options: Pelbenia's main-menu options opened on its first category ('{screen}' is an original screen)"); return; }
        var screenPanel = Pelbenia.Game.Gui.Options.OptionsHost.CreateSubScreen(screen);
        if (screenPanel is not null) host.Push(screenPanel);
        else GD.PushWarning($"--options: unknown screen '{screen}' (main, ingame, gameplay, mouse, feedback, autopause, pelbenia, graphics, graphicsadv, resolution, sound, keymap)");
    }

    /// `--optionsclick ACTION[;…]`: `key:NAME` presses a key; `back`,
    /// `row:N` or a control name's own click on the panel showing;
    /// `NAME=N` sets a slider to a slot.

    void OptionsAction(string action)
    {
        if (action.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
        {
            var keyName = action[4..];
            if (Enum.TryParse<Key>(keyName, ignoreCase: true, out var key))
            {
                // Press and release go in back to back, making a single tap in one frame.
                Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
            }
            ConsoleLog.Print($"options: {action}");
            return;
        }
        // The top panel of whichever options host is active gets the action.
        var panel = ActiveOptions?.Top;
        if (panel is null) { GD.PushWarning($"--optionsclick: no options screen open for '{action}'"); return; }
        ConsoleLog.Print($"options: {action} on {panel.GetType().Name}");
        if (action.Equals("back", StringComparison.OrdinalIgnoreCase)) { panel.Back(); return; }
        // "row:N" means something different on each panel type: a checklist row click, a
        // resolution mode, or a key-mapping row to capture. The first type that matches wins.
        if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase) && int.TryParse(action[4..], out var row)
            && panel is CheckListPanel checkList) { checkList.ClickRow(row); return; }
        if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase) && int.TryParse(action[4..], out var mode)
            && panel is ResolutionOptionsPanel resolutionList) { resolutionList.Apply(mode); return; }
        if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase) && int.TryParse(action[4..], out var mapRow)
            && panel is KeyMappingOptionsPanel mapping) { mapping.StartCapture(mapRow); return; }
        var parts = action.Split('=', 2);
        // "NAME=N" moves a slider when NAME is a control. Otherwise the whole text falls through
        // and is tried as a control name to click.
        if (parts is [var name, var value] && int.TryParse(value, out var slot))
        {
            var control = panel.View.Find(name);
            if (control is not null) { control.MoveSlider(slot); return; }
        }
        var click = panel.View.Find(action);
        if (click is not null) { click.Click(); return; }
        GD.PushWarning($"--optionsclick: no control '{action}' on {panel.GetType().Name}");
    }

    /// The user directory `--userdir` names, else the default one.
    string UserDirectory() => LauncherPaths.UserDirectoryFor(_args.GetValueOrDefault("userdir"));

    /// Sizes the window from the options unless the command line sets its
    /// size; an unknown mode keeps the current size.
    void ApplyStartupWindow()
    {
        // Only arguments before "--" count. Anything after it is left for the game's own options,
        // so a size flag there doesn't stop sizing from the options.
        var sizeFromCommandLine = System.Environment.GetCommandLineArgs().Skip(1).TakeWhile(a => a != "--")
            .Any(a => WindowSizeFlags.Contains(a.Split('=', 2)[0]));
        // The preload is turned off for check runs, custom user directories, command-line sizes
        // and the launcher, so none of these changes the stored window size.
        WindowPreload.Enabled = !IsCheckRun && !CustomUserDirectory && !sizeFromCommandLine && !InLauncher;
        if (sizeFromCommandLine)
        {
            ConsoleLog.Print("options: window size from the command line");
            return;
        }
        // Screenshot runs keep the current window size.
        if (_args.ContainsKey("screenshot")) return;
        var graphics = _data!.Options.Graphics;
        if (graphics.StartsFullScreen(OS.IsDebugBuild()))
        {
            StartupWindow.FullScreen();
            ConsoleLog.Print("options: window full screen");
            // The windowed size is kept while full screen, so going back to windowed can restore
            // it. Null means there is no saved size.
            WindowPreload.Save(graphics.WindowSize is { } saved ? new Vector2I(saved.Item1, saved.Item2) : null);
            return;
        }
        if (graphics.WindowSize is not { } windowSize)
        {
            WindowPreload.Forget();
            if (_launcherSession) ResolutionOptionsPanel.SetWindow(DefaultWindowSize());
            return;
        }
        var (width, height) = windowSize;
        var screenSize = DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen());
        var modes = ResolutionList.Build(DisplayModes.List(), (screenSize.X, screenSize.Y));
        // A negative index means the saved size matches none of the monitor's modes, so it is
        // dropped instead of applied.
        if (ResolutionList.Current(modes, width, height) < 0)
        {
            WindowPreload.Forget();
            if (_launcherSession) ResolutionOptionsPanel.SetWindow(DefaultWindowSize());
            var kept = DisplayServer.WindowGetSize();
            ConsoleLog.Print($"options: window {width}x{height} isn't one of the monitor's modes; keeping {kept.X}x{kept.Y}");
            return;
        }
        // Leaves full screen or maximized first, since a window size set in those modes would not
        // stick.
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        var size = new Vector2I(width, height);
        // Skips the resize when the window already has this size.
        if (DisplayServer.WindowGetSize() != size) ResolutionOptionsPanel.SetWindow(size);
        WindowPreload.Save(null);
        ConsoleLog.Print($"options: window {width}x{height}");
    }

    /// The project's viewport size.
    static Vector2I DefaultWindowSize() => new(
        ProjectSettings.GetSetting("display/window/size/viewport_width").AsInt32(),
        ProjectSettings.GetSetting("display/window/size/viewport_height").AsInt32());

    /// Pelbenia's options file in the user directory, or null when it can't
    /// be opened.
    GameOptions? OpenOptionsFile()
    {
        try
        {
            var options = GameOptions.Open(UserDirectory(), _install);
            ConsoleLog.Print(options.Created ? "options: created " + options.Path : "options: " + options.Path);
            return options;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The game goes on with the options null, and the caller keeps its current options.
            GD.PushError("options: can't open Pelbenia's options file (" + e.Message + "); using the install's ini read only");
            return null;
        }
    }

    /// Takes the options in, applies `--ui` and hooks the world's main-menu
    /// state into the save.
    void OpenOptions(GameOptions? options)
    {
        if (options is not null) _data!.Options = options;
        // Check runs default to the Pelbenia UI when --ui isn't given.
        var ui = _args.GetValueOrDefault("ui") ?? (IsCheckRun ? "pelbenia" : null);
        if (ui is not null && _data!.Options is { } current)
        {
            // Interface is 1 for pelbenia and 0 for original. Any other value leaves the option
            // unchanged.
            if (ui.ToLowerInvariant() is "original" or "pelbenia")
                current.Set(OptionsSchema.Interface, ui.Equals("pelbenia", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            else
                GD.PushWarning($"--ui={ui}: expected original or pelbenia");
        }
        var tslOptions = _data!.Options;
        if (tslOptions is not null && tslOptions.GameKind == GameKind.TSL)
        {
            // The capture runs on every save and reads whichever world is current at that moment,
            // not the one present when the hook was added.
            tslOptions.Saving += () =>
            {
                if (_area?.World is { } world) MainMenuOptions.Capture(tslOptions, world);
            };
        }
        PelbeniaUi.Options = _data.Options;
        UiStyle.Use(_install!.Game);
    }

    /// The options' anti-aliasing, with `--aa` and `--smaa` on top.
    AntiAliasing AntiAliasingSettings()
    {
        var settings = AntiAliasing.Load(_data!.Options);
        // The --aa value replaces the stored sample count as given. Mapping it to what Godot
        // supports happens further on.
        if (_args.TryGetValue("aa", out var aa) && int.TryParse(aa, out var samples))
            settings = settings with { Samples = samples };
        // Any nonzero --smaa value turns SMAA on, and 0 turns it off.
        if (_args.TryGetValue("smaa", out var smaa) && int.TryParse(smaa, out var smaaOn))
            settings = settings with { Smaa = smaaOn != 0 };
        return settings;
    }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    internal RootView3D RootView => _rootView ??= new RootView3D(GetViewport(), _scene);

    void ApplyAntiAliasing()
    {
        var settings = AntiAliasingSettings();
        // Compared before Current is replaced. After the assignment the old MSAA value is gone.
        var multisampleChanged = settings.Msaa != ViewportAntiAliasing.Current.Msaa;
        ViewportAntiAliasing.Current = settings;
        // A root MSAA change alters the sample count the queued pipelines were built for.
        if (multisampleChanged) _pipelineQueue?.RootSamplesChanged();
        ViewportAntiAliasing.AnisotropyLevel = AnisotropyPicker.GodotLevel(_data!.Options.Graphics.Anisotropy);
        RootView.Apply(settings);
        // Samples is what was asked for and Msaa is what Godot supports. When they differ, the
        // request was mapped to a supported count.
        if (settings.Msaa != settings.Samples && settings.Samples > 0)
            ConsoleLog.Print($"anti-aliasing: {settings.Samples} samples asked for, using {settings.Msaa} (Godot offers 2, 4 and 8)");
        ConsoleLog.Print($"anti-aliasing: MSAA {(settings.Msaa == 0 ? "off" : settings.Msaa + "x")}, "
                         + $"SMAA {(settings.Smaa ? "on" : "off")}, "
                         + $"anisotropy level {ViewportAntiAliasing.AnisotropyLevel}");
        // A changed root setting needs its pipelines warmed again.
        if (_area is not null && RootView.InUse)
            Callable.From(WarmAfterAntiAliasing).CallDeferred();
    }

    /// Warms the pipelines again after an anti-aliasing change, unless the
    /// area went away meanwhile.

    void WarmAfterAntiAliasing()
    {
        // The area, its root, or the root view may be gone by the time the deferred call runs.
        if (_area is not { Root: var root } area || !GodotObject.IsInstanceValid(root)
            || !root.IsInsideTree() || !RootView.InUse) return;   // scene change queued behind us
        FinishPipelineQueue("an anti-aliasing change");
        _pipelineWarmup.AfterAntiAliasing(area, _grass, GetViewport().GetCamera3D());
    }

    /// R3 enters free look.

    bool PadFreeLookInput(InputEvent @event)
    {
        if (@event is InputEventJoypadButton { ButtonIndex: JoyButton.RightStick, Pressed: true })
            return _cameras.EnterFreeLook("R3");
        return false;
    }

    /// Feeds a virtual stick on the remote pad device: X, then Y negated.

    internal static void SendVirtualStick(bool left, float x, float y)
    {
        // Device 15 is the remote pad's virtual device. It is registered before any motion is sent
        // on it.
        PadSticks.AddVirtual(15);
        Input.ParseInputEvent(new InputEventJoypadMotion { Device = 15, Axis = left ? JoyAxis.LeftX : JoyAxis.RightX, AxisValue = x });
        // Godot's Y axis points down, so y is negated so that a positive y means up.
        Input.ParseInputEvent(new InputEventJoypadMotion { Device = 15, Axis = left ? JoyAxis.LeftY : JoyAxis.RightY, AxisValue = -y });
    }

    /// A gamepad button or trigger standing in for a world action, through
    /// the controller scheme from the options (or the default pad map
    /// without game data); ignored while input is blocked, a prompt shows
    /// or the tutorial is up.

    bool PadWorldInput(InputEvent e)
    {
        // A button counts only on its press. A trigger counts only on the motion event where it
        // first crosses half way, through the edge state kept in _padLeftTrigger and
        // _padRightTrigger.
        var button = e is InputEventJoypadButton pressed && pressed.Pressed
            ? PadButtonOf(pressed.ButtonIndex)
            : e is InputEventJoypadMotion motion && motion.Axis == JoyAxis.TriggerLeft
                ? Trigger(ref _padLeftTrigger, motion.AxisValue) ? PadButton.LeftTrigger : null
            : e is InputEventJoypadMotion right && right.Axis == JoyAxis.TriggerRight
                ? Trigger(ref _padRightTrigger, right.AxisValue) ? PadButton.RightTrigger : null : null;
        if (button is not { } pressedButton) return false;
        var action = _data is { } dataState
            ? PadSchemes.For(dataState.Options.Pelbenia.ControllerScheme, pressedButton)
            : WorldPad.For(pressedButton);
        if (action == WorldPadAction.None || _area?.World is not { } world)
            return false;
        // After game over, only the menu action gets through, and then only if the game-over menu
        // takes the key. The blocking checks below don't apply.
        if (world.GameOver) return action == WorldPadAction.Menu && world.GameOverMenuKey();
        if (InputBlockReason() is not null || ModalPrompts.Top is not null
            || _screens?.Tutorial?.IsShowing == true) return false;
        var handled = PadWorldAction(world, action);
        if (handled && world.Trace) world.Log($"[trace] pad: {pressedButton} → {action}");
        return handled;
    }

    bool PadWorldAction(GameWorld world, WorldPadAction action)
    {
        // The null-forgiving operator only quiets the compiler; interaction can still be null,
        // which is why every case that uses it carries a `when interaction is not null` guard.
        var interaction = (_interaction is { TakesInput: true } ? _interaction : null)!;
        switch (action)
        {
            case WorldPadAction.Use when interaction is not null && _screens?.Hud is { } hud:
                {
                    var used = hud.PadUse(false) switch
                    {
                        HudPadUse.Entry or HudPadUse.Stealth or HudPadUse.SwitchWeapons => true,
                        HudPadUse.DefaultAction => interaction.DefaultActionKey(false),
                        _ => false,
                    };
                    // A successful primary use closes an auto-pause.
                    if (used && (world.PausedBy & PauseSource.AutoPause) != 0)
                        world.Unpause(PauseSource.AutoPause);
                    return used;
                }
            case WorldPadAction.Queue when interaction is not null:
                return _screens?.Hud?.PadUse(true) is HudPadUse.Entry or HudPadUse.Stealth or HudPadUse.SwitchWeapons;
            case WorldPadAction.FlourishOrUnqueue when interaction is not null:
                return world.InCombatMode ? interaction.ClearOneKey() : interaction.FlourishKey();
            case WorldPadAction.Cancel when interaction is not null:
                // Cancels both pending orders and combat, and always counts as handled.
                interaction.CancelOrders(); interaction.CancelCombatKey(); return true;
            case WorldPadAction.PrevTarget when interaction is not null:
                interaction.CycleTarget(false); return true;
            case WorldPadAction.NextTarget when interaction is not null:
                interaction.CycleTarget(true); return true;
            case WorldPadAction.Pause:
                return PauseKey("pad LB");
            case WorldPadAction.PrevLeader:
                return ChangeCharKey(back: true);
            case WorldPadAction.ChangeLeader:
                return ChangeCharKey();
            case WorldPadAction.Solo:
                return PartyActiveKey();
            case WorldPadAction.Menu:
                return OpenMenuFromPad();
            case WorldPadAction.BarUp when interaction is not null:
            case WorldPadAction.BarDown when interaction is not null:
            case WorldPadAction.BarLeft when interaction is not null:
            case WorldPadAction.BarRight when interaction is not null:
                return (_screens?.Hud?.PadStep(action) ?? false);
            default:
                return false;
        }
    }

    /// Toggles the player's pause unless a conversation runs, a menu, a
    /// transition or a script holds the game, or the devices are inactive.

    bool PauseKey(string source)
    {
        var world = _area?.World;
        if (world is null || world.Conversation is { Ended: false }
            || (world.PausedBy & (PauseSource.Menu | PauseSource.Movie | PauseSource.Script)) != 0
            || world.TransitionPending || !world.DevicesActive)
            return false;
        PauseScreen.TogglePlayerPause(world, source);
        return true;
    }

    /// Shows the query over the party unless the game menu or the level-up
    /// is open.

    bool PartyActiveKey()
    {
        if (_area is null || _screens?.SoloQuery is not { } query) return false;
        // Both patterns must hold: the query shows only when the menu is neither open nor on the
        // level-up. The press is still consumed either way.
        if (_screens?.Menu is not { IsOpen: true } and not { LevelUpOpen: true })
            query.Show(fromStealth: false);
        return true;
    }

    /// Switches to the next or previous character while no conversation,
    /// menu, transition or script holds the game.

    bool ChangeCharKey(bool back = false)
    {
        var world = _area?.World;
        if (world is null) return false;
        if (world.Conversation is not { Ended: false }
            && _screens?.Menu is not { IsOpen: true } and not { LevelUpOpen: true }
            && (world.PausedBy & (PauseSource.Menu | PauseSource.Movie | PauseSource.Script)) == 0
            && !world.TransitionPending && world.DevicesActive)
        {
            if (back) world.ChangeCharacterBack();
            else world.ChangeCharacter();
        }
        // Returns true even when nothing changed, so the press is consumed rather than passed on
        // to other handlers.
        return true;
    }

    /// Opens the game menu from the pad, on Pelbenia's default page or through
    /// the original GUI's key.

    bool OpenMenuFromPad()
    {
        if (_screens?.Menu is not { } menu || menu.IsOpen || menu.Blocked?.Invoke() == true) return false;
        if (PelbeniaUi.Uses(UiScreen.GameMenu)) menu.OpenDefault();
        else menu.OpenFromGuiKey();
        // Reports whether the menu actually opened. A refused open lets the event go on to other
        // handlers.
        return menu.IsOpen;
    }

    /// The pad's buttons as the tables above name them; the right stick
    /// press, the sticks and the triggers own other actions.

    static PadButton? PadButtonOf(JoyButton button) => button switch
    {
        JoyButton.A => PadButton.South,
        JoyButton.B => PadButton.East,
        JoyButton.X => PadButton.West,
        JoyButton.Y => PadButton.North,
        JoyButton.Back => PadButton.Select,
        JoyButton.Start => PadButton.Start,
        JoyButton.LeftStick => PadButton.LeftStick,
        JoyButton.LeftShoulder => PadButton.LeftBumper,
        JoyButton.RightShoulder => PadButton.RightBumper,
        JoyButton.DpadUp => PadButton.DpadUp,
        JoyButton.DpadDown => PadButton.DpadDown,
        JoyButton.DpadLeft => PadButton.DpadLeft,
        JoyButton.DpadRight => PadButton.DpadRight,
        _ => null,
    };

    /// A trigger counts as pressed once past half way, and is ready again
    /// after falling below the release point.

    static bool Trigger(ref bool down, float value)
    {
        if (!down && value >= 0.5f)
        {
            down = true;
            return true;
        }
        // Hysteresis: once pressed, the trigger stays down until it falls below PadTriggerRelease,
        // so jitter around 0.5 fires only once. With values 0.3, 0.6, 0.7, 0.6, only the 0.6 after
        // 0.3 returns true.
        if (down && value < PadTriggerRelease) down = false;
        return false;
    }
}
