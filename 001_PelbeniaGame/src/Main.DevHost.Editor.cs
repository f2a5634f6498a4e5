/*
 * Routes developer input and console commands to debug tools on the shared `_main` host. Key and
 * mouse events go through ConsoleInput, which toggles the debug panel and drives the console
 * line's history. ToggleDebugPanel and UpdateDebugPanel keep the panel's visibility, console focus
 * and the `ConsoleCommands.Session` in step with the loaded area. Other commands change display
 * state (HUD, FPS read-out, viewport draw mode, walkmesh), queue a scenario load, inject synthetic
 * mouse or joypad events, build inspection sheets for HUD pips and input prompt glyphs, or operate
 * the in-game cheat console. Shared fields such as `_consoleHistory`, `_consoleHistoryIndex`,
 * `_consoleByKey`, `_fpsLabel` and `_wireframesGenerated` carry state between calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Godot;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
        /// <summary>
        /// Handles input in layers. A mouse press outside the debug panel only drops console focus.
        /// Non-key and released-key events are ignored. The tilde key toggles the panel. The
        /// remaining keys are acted on only while the console line has focus. Any path that returns
        /// before SetInputAsHandled lets the event continue to other handlers.
        /// </summary>
        internal void ConsoleInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton mb && mb.Pressed
                && mb.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                && ConsoleFocused && !_main._debugPanel.GetGlobalRect().HasPoint(mb.Position))
            {
                // The click is not marked handled, so it still reaches the game or UI under the
                // cursor after the console line lets go of focus.
                _console.ReleaseFocus();
                return;
            }
            if (@event is not InputEventKey key || !key.Pressed)
            {
                return;
            }
            // The tilde toggles the panel, also from the console line itself, but while another
            // text field has focus it is just a character typed into it.
            if (key.Keycode is Key.Quoteleft or Key.Asciitilde
                && (ConsoleFocused || !(_main.GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit)))
            {
                // Key repeats (Echo) do not toggle again, so holding the tilde flips the panel
                // once, but every repeat is still consumed below.
                if (!key.Echo)
                {
                    ToggleDebugPanel();
                }
                _main.GetViewport().SetInputAsHandled();
                return;
            }
            if (!ConsoleFocused)
            {
                return;
            }
            switch (key.Keycode)
            {
                // Escape only leaves the line; Tab is kept from moving the focus.
                case Key.Escape:
                    _console.ReleaseFocus();
                    break;
                case Key.Tab:
                    break;
                case Key.Up or Key.Down:
                    // An empty history returns unhandled. Otherwise the index moves within
                    // 0..Count, where Count means a blank new line. Example: with history
                    // ["a","b"] and index 2, Up shows "b", Up again shows "a", a third Up stays on
                    // "a", and two Downs return to "".
                    if (_consoleHistory.Count == 0) { return; }
                    _consoleHistoryIndex = Math.Clamp(
                        _consoleHistoryIndex + (key.Keycode == Key.Up ? -1 : 1),
                        0, _consoleHistory.Count);
                    _console.Text = _consoleHistoryIndex < _consoleHistory.Count
                        ? _consoleHistory[_consoleHistoryIndex] : "";
                    // Puts the caret after the recalled text so typing continues at its end.
                    _console.CaretColumn = _console.Text.Length;
                    break;
                // Ordinary keys return unhandled so the LineEdit receives and types them.
                default:
                    return;
            }
            _main.GetViewport().SetInputAsHandled();
        }

        /// <summary>Toggles the debug panel and focuses the console line when it opens outside a
        /// mini-game.</summary>
        private void ToggleDebugPanel()
        {
            _main._showDebug = !_main._showDebug;
            // Records that the panel was opened by key; UpdateDebugPanel only keeps a console
            // session while this is set.
            _consoleByKey = _main._showDebug;
            UpdateDebugPanel();
            // Checks Visible rather than `_showDebug`, because UpdateDebugPanel keeps the panel
            // hidden during dialogue.
            if (_main._debugPanel.Visible && !_main.InMiniGame)
            {
                _console.GrabFocus();
            }
        }

        /// <summary>Shows the panel unless dialogue is active; hiding it releases the console's focus,
        /// and the console session is kept open only while the panel was opened by key over a
        /// loaded area.</summary>
        internal void UpdateDebugPanel()
        {
            // `!= true` treats a missing dialogue the same as an inactive one, so the panel can
            // show when no dialogue exists.
            _main._debugPanel.Visible = _main._showDebug && _main._dialogue?.IsActive != true;
            if (!_main._debugPanel.Visible && ConsoleFocused)
            {
                _console.ReleaseFocus();
            }
            var session = ConsoleCommands.Session;
            var wanted = _consoleByKey && _main._debugPanel.Visible && _main._area != null;
            // An open session is closed when it is no longer wanted, or when it belongs to a
            // different world than the current area, for example after a module change. The check
            // below then reopens it for the new world. The order matters: closing first lets the
            // same call replace a stale session.
            if (session.IsOpen && (!wanted || session.World != _main._area?.World))
            {
                CloseConsoleSession();
            }
            if (wanted && !session.IsOpen)
            {
                OpenConsoleSession();
            }
        }

        /// <summary>
        /// Skips empty lines and exact repeats of the last entry. It always resets the index to
        /// Count, so the next Up recalls the newest line.
        /// </summary>
        private void RememberConsoleLine(string line)
        {
            if (line.Length > 0 && (_consoleHistory.Count == 0 || _consoleHistory[^1] != line))
            {
                _consoleHistory.Add(line);
            }
            _consoleHistoryIndex = _consoleHistory.Count;
        }

        /// <summary>Whether the whole HUD is hidden.</summary>
        internal bool HudHidden { get; private set; }

        /// <summary>
        /// Assigns HudHidden inside the expression. "on" shows the HUD and "off" hides it,
        /// case-insensitively; null or any other argument toggles it. Example: "OFF" sets HudHidden
        /// true and returns "hud: off".
        /// </summary>
        private string HudDisplay(string arg) => "hud: " + ((HudHidden = arg?.ToLowerInvariant() switch
        {
            "on" => false,
            "off" => true,
            _ => !HudHidden,
        }) ? "off" : "on");

        // ---- Display tools (console-only) ----------------------------------------------------

        private string FpsDisplay(string arg)
        {
            // A top-right read-out, moved below the debug panel while that shows.
            if (_fpsLabel == null)
            {
                // Created once on first use and anchored to the right edge. Offsets of -220 and
                // -12 give a 208-pixel-wide box starting 52 pixels from the top. It starts hidden;
                // the switch below sets its visibility.
                _fpsLabel = new Label
                {
                    AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -220, OffsetRight = -12,
                    OffsetTop = 52, HorizontalAlignment = HorizontalAlignment.Right,
                    MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false,
                };
                _fpsLabel.AddThemeColorOverride("font_shadow_color", Colors.Black);
                _main._ui.AddChild(_fpsLabel);
            }
            _fpsLabel.Visible = arg?.ToLowerInvariant() switch { "on" => true, "off" => false, _ => !_fpsLabel.Visible };
            return "fps: " + (_fpsLabel.Visible ? "on" : "off");
        }

    internal void UpdateFpsDisplay(double delta)
        {
            var label = _fpsLabel;
            // Uses the same `label is not { Visible: true }` pattern for a null or hidden label,
            // in which case the countdown is not decremented. Otherwise `_fpsRefresh` counts down
            // by frame time and the text refreshes only once it drops to zero or below, about four
            // times a second.
            if (label is not { Visible: true } || (_fpsRefresh -= delta) > 0)
            {
                return;
            }
            _fpsRefresh = 0.25;
            // While the panel shows, the label sits 4 pixels below it but never above 52. For
            // example, a 300-pixel-tall panel puts it at 304.
            _fpsLabel.OffsetTop = _main._debugPanel.Visible ? Mathf.Max(52f, _main._debugPanel.Size.Y + 4f) : 52f;
            // The TimeProcess monitor reports seconds, so it is multiplied by 1000 for
            // milliseconds.
            _fpsLabel.Text = $"{Engine.GetFramesPerSecond()} fps  {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0} ms";
        }

        /// <summary>
        /// With no argument, reports the current mode and the accepted names without changing
        /// anything. "off" is an alias for "normal". An unknown name throws, so the draw mode is
        /// left unchanged.
        /// </summary>
        private string DrawMode(string mode)
        {
            var viewport = _main.GetViewport();
            if (mode == null)
            {
                return $"draw: {viewport.DebugDraw} (normal|wireframe|overdraw|unshaded|lighting)";
            }
            var target = mode.ToLowerInvariant() switch
            {
                "normal" or "off" => Viewport.DebugDrawEnum.Disabled,
                "wireframe" => Viewport.DebugDrawEnum.Wireframe,
                "overdraw" => Viewport.DebugDrawEnum.Overdraw,
                "unshaded" => Viewport.DebugDrawEnum.Unshaded,
                "lighting" => Viewport.DebugDrawEnum.Lighting,
                _ => throw new ConsoleException("draw: unknown mode '" + mode
                    + "' (normal|wireframe|overdraw|unshaded|lighting)"),
            };
            viewport.DebugDraw = target;
            // Godot drops the triangle index data after upload unless wireframes are being generated, so
            // wireframe has nothing to draw from until they are (once, before the next rooms build).
            if (target == Viewport.DebugDrawEnum.Wireframe && !_wireframesGenerated)
            {
                RenderingServer.SetDebugGenerateWireframes(true);
                // The flag keeps this message to the first switch to wireframe; later switches
                // only report the mode.
                _wireframesGenerated = true;
                return "draw: Wireframe (meshes built from now on; reload the module to see this one's)";
            }
            return $"draw: {target}";
        }

        private string WalkmeshOverlay(string arg)
        {
            // Throwing ConsoleException returns the error to the console instead of a status
            // string.
            if (_main._area == null)
            {
                throw new ConsoleException("walkmesh: no module loaded");
            }
            // Follows the same on/off/toggle rule as the HUD and FPS commands.
            _main._area.WalkmeshDebug.Visible = arg?.ToLowerInvariant() switch
            {
                "on" => true, "off" => false, _ => !_main._area.WalkmeshDebug.Visible,
            };
            return "walkmesh: " + (_main._area.WalkmeshDebug.Visible ? "on" : "off");
        }

    private string ScenarioDirectory() => Path.GetFullPath(Path.Combine(
            ProjectSettings.GlobalizePath("res://"), "..", "..", "scenarios",
            _main._install?.Game == GameKind.TSL ? "tsl" : "k1"));

        /// <summary>
        /// A name that is already an existing file is used as given. Otherwise it tries the name
        /// with `.jsonc`, then `.json`, then bare, in the scenario directory, and returns the first
        /// that exists or null. Example: "cantina" becomes `scenarios/k1/cantina.jsonc` if that
        /// file exists.
        /// </summary>
        private string ScenarioPath(string name) => File.Exists(name)
            ? name
            : new[] { ".jsonc", ".json", "" }
                .Select(extension => Path.Combine(ScenarioDirectory(), name + extension))
                .FirstOrDefault(File.Exists);

        /// <summary>Loads a scenario by file path or by name from the game's scenario folder, or
        /// converts an original save folder into one, then enters its module (at its spawn when it
        /// names one). Returns an error message, or null once the load is queued.</summary>
        internal string StartScenario(string name)
        {
            Scenario scenario;
            // A directory is treated as a save folder only when it contains `savenfo.res`;
            // anything else goes through the scenario file lookup.
            if (Directory.Exists(name) && File.Exists(Path.Combine(name, "savenfo.res")))
            {
                ConsoleLog.Print(
                    $"scenario {name}: a save folder converted to a scenario (objects by tag, fresh templates); --load={name} loads it as a real game");
                var templateData = _main._data;
                // The party template callback is null without game data. On its first call it
                // builds the engine function table from the `nwscript` source and caches it on
                // `_main` through `??=`, so later slots reuse it.
                Func<int, string> partyTemplate = templateData is null
                    ? null
                    : slot =>
                      {
                          _main._functionTable ??= EngineFunctionTable.ForGame(
                              templateData.Resources.Read("nwscript", ResourceType.Nss));
                          return WorldConsole.UsualPartyTemplate(templateData, _main._functionTable, slot);
                      };
                // Item templates are indexed only when both the install and its resources are
                // known; otherwise the conversion gets null.
                var itemTemplates = _main._install is not null && _main._resources is not null
                    ? ItemTemplateIndex.ForInstall(_main._install, _main._resources)
                    : null;
                scenario = OriginalSave.ToScenario(name,
                    _main._install?.Game == GameKind.TSL ? "TSL" : "K1", partyTemplate, itemTemplates,
                    message => ConsoleLog.Print(message), _main._resources?.TextPage);
            }
            else
            {
                var path = ScenarioPath(name);
                if (path == null)
                {
                    return "no scenario '" + name + "' in " + ScenarioDirectory();
                }
                scenario = Scenario.Load(path);
            }
            // Case-insensitive: a scenario may spell the module either way.
            var module = _main._modules.FirstOrDefault(
                m => m.Equals(scenario.Module, StringComparison.OrdinalIgnoreCase));
            if (module == null)
            {
                return $"scenario '{name}': no module '{scenario.Module}'";
            }
            var position = scenario.Position;
            // Only positions with at least two components become the `spawn` argument. They are
            // joined with invariant culture so decimals use points and cannot clash with the comma
            // separator. Example: [12.5, -3] becomes "12.5,-3".
            if (position is { Length: >= 2 })
            {
                _main._args["spawn"] = string.Join(',', position.Select(
                    v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            // Set before the deferred load runs, so the scenario is already pending when the
            // module starts loading.
            PendingScenario = scenario;
            ConsoleLog.Print($"scenario {name}: {scenario.Description}");
            // Deferred until the console command has returned.
            Callable.From(() =>
            {
                // Runs on a later idle step. It closes the front end first, then loads the module,
                // entering through a TransitionLink at the named spawn when the scenario has one,
                // or by the module's default entry when it does not.
                _main.CloseFrontEnd();
                _main.LoadModule(module, scenario.Spawn is { Length: > 0 }
                    ? new TransitionLink(module, scenario.Spawn, 0)
                    : null);
            }).CallDeferred();
            // Null signals success to the caller; any returned string is an error message.
            return null;
        }

        /// <summary>
        /// Maps a point in root-viewport coordinates to window coordinates through the root's final
        /// transform, which includes any stretch scaling. Without a SceneTree main loop the point
        /// is returned unchanged.
        /// </summary>
        internal static Vector2 ToWindow(Vector2 viewportPoint)
        {
            var root = Engine.GetMainLoop() as SceneTree;
            if (root == null)
            {
                return viewportPoint;
            }
            return root.Root.GetFinalTransform() * viewportPoint;
        }

        /// <summary>
        /// Injects a mouse button event at a viewport point converted to window space. The mask
        /// follows the live held buttons: a press ORs in this button's bit and a release clears it.
        /// Buttons other than left, right or middle contribute no bit. DoubleClick applies only to
        /// presses.
        /// </summary>
        private static void SendMouseButton(MouseButton button, bool pressed, Vector2 at,
            bool doubleClick = false)
        {
            var currentMask = Godot.Input.GetMouseButtonMask();
            MouseButtonMask buttonMask = button switch
            {
                MouseButton.Left => MouseButtonMask.Left,
                MouseButton.Right => MouseButtonMask.Right,
                MouseButton.Middle => MouseButtonMask.Middle,
                _ => 0,
            };
            Godot.Input.ParseInputEvent(new InputEventMouseButton
            {
                ButtonIndex = button,
                Pressed = pressed,
                Position = ToWindow(at),
                GlobalPosition = ToWindow(at),
                ButtonMask = pressed ? currentMask | buttonMask : currentMask & ~buttonMask,
                DoubleClick = pressed && doubleClick,
            });
        }


        /// <summary>Renders the party pips and portrait frames at each pip sheet scale into an
        /// overlay sheet for inspection.</summary>
        private void ShowPipSheet(UiIcons icons)
        {
            // Uses the first of the listed portrait textures that FirstTexture finds. Each scale's
            // column is ceil(176 × scale) wide plus a 12-pixel gap, after a 12-pixel margin.
            // Example: scales 1 and 1.5 give 12 + (176 + 12) + (264 + 12) = 476. The sheet height
            // comes only from the last entry in PipSheetScales.
            var portrait = FirstTexture(icons, new[] { "po_pbastila", "po_pkreia" });
            var scaleSizes = new int[PipSheetScales.Length];
            int sheetWidth = 12;
            foreach (var (scale, index) in PipSheetScales.Select((scale, index) => (scale, index)))
            {
                scaleSizes[index] = (int)MathF.Ceiling(176 * scale);
                sheetWidth += scaleSizes[index] + 12;
            }
            var sheetHeight = (int)MathF.Ceiling(304 * PipSheetScales[^1]) + 24;
            // Renders every frame into its own target with 3D off; the TextureRect below shows
            // that texture with nearest filtering so scaled pixels stay sharp.
            var viewport = new SubViewport { Size = new Vector2I(sheetWidth, sheetHeight),
                TransparentBg = false, Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            var stage = new ColorRect { Color = new Color(0.22f, 0.26f, 0.28f, 1), Size = new Vector2(sheetWidth, sheetHeight) };
            viewport.AddChild(stage);
            var left = 12f;
            for (int n = 0; n < PipSheetScales.Length; n++)
            {
                var scale = PipSheetScales[n];
                // Each host is scaled, so the child rectangles below use unscaled coordinates. The
                // content reaches y = 292, inside the 304 used for the height.
                var host = new Control { Position = new Vector2(left, 12), Scale = new Vector2(scale, scale),
                    MouseFilter = Control.MouseFilterEnum.Ignore };
                viewport.AddChild(host);
                // A plate behind the pips.
                Place(host, new ColorRect { Color = new Color(0.05f, 0.07f, 0.09f, 1) }, 0, 0, 164, 40);
                // The pips, then two portrait frames at different bar widths, the second with
                // rounded corners.
                Place(host, new HudPips { PipSize = 14f }, 4, 8, 156, 20).Set(3, 3);
                Place(host, new HudPortrait { Slot = 1, BarWidth = 16f, BorderRole = UiColorRole.FadedBorder,
                    Portrait = portrait, Health = 0.7f, Force = 0.5f }, 0, 52, 164, 132).SetStatus(0, 4, 9);
                Place(host, new HudPortrait { Slot = 2, BarWidth = 12f, BorderRole = UiColorRole.FadedBorder,
                    Radius = 12f, Portrait = portrait, Health = 0.7f, Force = 0.5f }, 0, 196, 120, 96).SetStatus(0, 2, 5);
                left += scaleSizes[n] + 12;
            }
            // The full-rect holder parents both the SubViewport and the displayed sheet, and is
            // added to the UI here without being removed by this method.
            var holder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
            holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            holder.AddChild(viewport);
            var sheet = new TextureRect { Texture = viewport.GetTexture(), Position = new Vector2(8, 8),
                Size = new Vector2(sheetWidth, sheetHeight), TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore };
            holder.AddChild(sheet);
            _main._ui.AddChild(holder);
            ConsoleLog.Print($"uigallery: pip sheet at 8,8 {sheetWidth}x{sheetHeight}, scales {string.Join(" ", PipSheetScales.Select(v => v.ToString("0.###")))}");
        }


        /// <summary>
        /// Builds a full-screen backdrop and a row of columns, one for keyboard and mouse and one
        /// per pad family. Each column lists every CheckPrompts entry with its 40-pixel glyph, or
        /// its bracketed text when no texture exists. Disabled prompts are drawn at 40% alpha, and
        /// prompts that resolve to nothing are tagged "(none)". A final column shows sample glyph
        /// files at four sizes, then the method logs how many glyph files are missing.
        /// </summary>
        internal void ShowPromptCheck()
        {
            var font = LauncherAssets.Font(500);
            var glyphs = new PromptGlyphs(_main._data);
            var row = new HBoxContainer { Position = new Vector2(16, 16) };
            row.AddThemeConstantOverride("separation", 24);
            var backdrop = new ColorRect { Color = new Color(0.12f, 0.13f, 0.15f, 1) };
            backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _main._ui.AddChild(backdrop);
            _main._ui.AddChild(row);
            // Keyboard and mouse, then each pad family, one column each.
            foreach (var (caption, mode, family) in new[]
            {
                ("Keyboard & mouse", InputModeKind.MouseKeyboard, default(PadFamily)),
                ("Xbox", InputModeKind.Pad, PadFamily.Xbox),
                ("PlayStation", InputModeKind.Pad, PadFamily.PlayStation),
                ("Nintendo", InputModeKind.Pad, PadFamily.Nintendo),
                ("Steam Deck", InputModeKind.Pad, PadFamily.SteamDeck),
            })
            {
                // One PromptGlyphs instance is reused with overrides. Each column resolves all its
                // prompts inside this iteration, before the next pass changes the mode and family.
                glyphs.ModeOverride = mode;
                glyphs.FamilyOverride = family;
                var column = new VBoxContainer();
                column.AddChild(CheckLabel(caption, font, 22));
                foreach (var prompt in CheckPrompts)
                {
                    var resolved = glyphs.Resolve(prompt);
                    var entry = new HBoxContainer();
                    entry.AddThemeConstantOverride("separation", 4);
                    var texture = glyphs.Texture(prompt, 40);
                    if (texture != null)
                    {
                        entry.AddChild(new TextureRect { Texture = texture, StretchMode = TextureRect.StretchModeEnum.KeepCentered });
                    }
                    else if (resolved.Text != null)
                    {
                        entry.AddChild(CheckLabel("[" + resolved.Text + "]", font, 18));
                    }
                    var text = CheckLabel(prompt.Label, font, 18);
                    if (prompt.Disabled)
                    {
                        entry.Modulate = new Color(1, 1, 1, 0.4f);
                    }
                    entry.AddChild(text);
                    if (resolved.IsEmpty)
                    {
                        // No glyph resolves for this prompt.
                        text.Text += " (none)";
                    }
                    column.AddChild(entry);
                }
                row.AddChild(column);
            }
            // Sample glyph files at each size.
            var set = new VBoxContainer();
            set.AddChild(CheckLabel("Sizes 24/32/48/96", font, 22));
            foreach (var name in new[]
            {
                "xbox/xbox_button_color_a.svg", "playstation/playstation_button_color_triangle.svg",
                "switch/switch_button_zr.svg", "steamdeck/steamdeck_dpad_up.svg",
                "keyboard/keyboard_w.svg", "keyboard/mouse_left.svg",
            })
            {
                var entry = new HBoxContainer();
                foreach (var size in new[] { 24, 32, 48, 96 })
                {
                    var texture = GlyphTextures.Get(name, size);
                    if (texture != null)
                    {
                        entry.AddChild(new TextureRect { Texture = texture,
                            StretchMode = TextureRect.StretchModeEnum.KeepCentered });
                    }
                    else
                    {
                        entry.AddChild(CheckLabel("missing " + name, font, 14));
                    }
                }
                set.AddChild(entry);
            }
            row.AddChild(set);
            // Counts the files listed by Glyphs.All that GlyphTextures cannot find; the log line
            // below also reports the live input mode and pad family, or empty values when there is
            // no InputMode instance.
            var missing = Glyphs.All().Count(file => !GlyphTextures.Exists(file));
            ConsoleLog.Print($"promptcheck: {Glyphs.All().Count()} glyph files, {missing} missing; live mode {InputMode.Instance?.Mode}, pad {InputMode.Instance?.Family}");
            // Disposed once every column and size row has been built.
            glyphs.Dispose();
        }


        /// <summary>
        /// Builds a vertically centred label with the given font and font size overrides, used for
        /// every caption and entry in the prompt check.
        /// </summary>
        private static Label CheckLabel(string text, Font font, int size)
        {
            var label = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
            label.AddThemeFontOverride("font", font);
            label.AddThemeFontSizeOverride("font_size", size);
            return label;
        }

        // ---- Virtual gamepad (console) -------------------------------------------------------
        internal static JoyButton? VirtualPadButton(string name) => name.ToLowerInvariant() switch
        {
            "a" => JoyButton.A, "b" => JoyButton.B, "x" => JoyButton.X, "y" => JoyButton.Y,
            "lb" => JoyButton.LeftShoulder, "rb" => JoyButton.RightShoulder,
            "start" => JoyButton.Start, "back" => JoyButton.Back,
            "up" => JoyButton.DpadUp, "down" => JoyButton.DpadDown,
            "left" => JoyButton.DpadLeft, "right" => JoyButton.DpadRight,
            "l3" => JoyButton.LeftStick, "r3" => JoyButton.RightStick,
            _ => null,
        };

        /// <summary>
        /// Parses a joypad button event into the input system as if it came from the given device
        /// index. Button names reach this method through VirtualPadButton, which returns null for
        /// unknown names, so callers must handle that case.
        /// </summary>
        internal static void SendVirtualPadButton(JoyButton button, bool pressed, int device = 15)
        {
            Godot.Input.ParseInputEvent(new InputEventJoypadButton
            {
                ButtonIndex = button, Pressed = pressed, Device = device,
            });
        }

        // ---- Cheat console (console) ----------------------------------------------------------
        private string CheatConsoleMember(ConsoleCall c)
        {
            // Words on the command line, optionally "quoted" from one space onwards.
            string Rest(int words)
            {
                // Skips `words` words from the trimmed command text, each by cutting through its
                // first space; when spaces run out the result is empty. A result wrapped in double
                // quotes loses them. Example: with rest `type "say hi"` and one word skipped, the
                // result is `say hi`.
                var text = c.Rest.TrimStart();
                for (var i = 0; i < words; i++)
                {
                    var space = text.IndexOf(' ');
                    text = space < 0 ? "" : text[(space + 1)..];
                }
                return text.Length >= 2 && text[0] == '"' && text[^1] == '"'
                    ? text[1..^1]
                    : text;
            }

            // Throws before any subcommand runs when the cheat console has not been created.
            var player = _main._cheatConsole
                         ?? throw new ConsoleException("cheatconsole: not built");
            var console = player.Console;
            // The game options hold the EnableCheats switch.
            var options = _main._data?.Options;
            var suffix = "";
            // With no subcommand it only reports the player's description.
            switch ((c.Has(0) ? c.Arg(0).ToLowerInvariant() : ""))
            {
                case "":
                    break;
                case "open":
                    // Opening goes through the console key, which checks the EnableCheats switch.
                    if (!console.IsOpen && !console.ConsoleKey(options))
                    {
                        throw new ConsoleException(
                            "cheatconsole: EnableCheats isn't 1 (ui.cheatconsole cheats 1)");
                    }
                    break;
                case "type":
                    console.Type(Rest(1));
                    break;
                case "press":
                    // Maps key names to console actions. Up and down walk the history by -1 and
                    // +1. "console" presses the console key without the error check that "open"
                    // makes.
                    switch (c.Arg(1).ToLowerInvariant())
                    {
                        case "enter":
                            console.Enter();
                            break;
                        case "escape" or "esc":
                            console.Escape();
                            break;
                        case "tab":
                            console.Tab();
                            break;
                        case "backspace":
                            console.Backspace();
                            break;
                        case "left":
                            console.MoveCursor(-1);
                            break;
                        case "right":
                            console.MoveCursor(1);
                            break;
                        case "up":
                            console.WalkHistory(-1);
                            break;
                        case "down":
                            console.WalkHistory(1);
                            break;
                        case "console":
                            console.ConsoleKey(options);
                            break;
                        default:
                            throw c.Usage();
                    }
                    break;
                case "run":
                    // The rest of the line, quoted or not, as one console submission.
                    suffix = " result=\"" + console.Submit(Rest(1), _main._area?.World, options) + "\"";
                    break;
                case "player":
                    // Only "on" or "off" are accepted; anything else, including a missing
                    // argument, throws the usage message.
                    player.Enabled = c.Arg(1).ToLowerInvariant() switch
                    {
                        "on" => true, "off" => false, _ => throw c.Usage(),
                    };
                    break;
                case "cheats":
                    // Writes the EnableCheats option (`ui.cheatconsole cheats 0|1`).
                    if (options == null)
                    {
                        throw new ConsoleException("cheatconsole: no options open");
                    }
                    // Any invariant-culture integer is accepted and written immediately as the
                    // EnableCheats level.
                    if (!int.TryParse(c.Arg(1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var level))
                    {
                        throw c.Usage();
                    }
                    options.WriteNow(OptionsSchema.EnableCheats, level);
                    break;
                default:
                    throw c.Usage();
            }
            // Every successful subcommand returns the player's description; only "run" adds its
            // result suffix.
            return player.Describe() + suffix;
        }
}
