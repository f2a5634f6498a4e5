using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Updates;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Platform;
using Pelbenia.Game.Workshop;
using Pelbenia.Game.Rendering;
using Godot;
using ConversationBase = Pelbenia.Core.World.Conversation;

namespace Pelbenia.Game
{
    /// <summary>
    /// Boots the game and walks its command line: load a module
    /// (<c>--module=&lt;name&gt;</c>), take a screenshot of it
    /// (<c>--screenshot=&lt;file&gt;</c>) and drive scripted runs.
    /// </summary>
    public partial class Main : Node3D
    {
        /// <summary>
        /// Answers a conversation from <c>--replies</c>, after a control route has
        /// had its turn. False when nothing scripted picks a reply.
        /// </summary>
        internal bool TryScriptedReply(ConversationBase talk)
        {
            // A control route gets the first chance at every conversation; the scripted queue only
            // sees what it declines.
            if (TryControlRoute(talk)) return true;
            if (_scriptedReplies is null)
            {
                // Set to an empty queue before parsing, so a malformed --replies leaves a non-null
                // queue and is reported once rather than on every conversation.
                _scriptedReplies = new ReplyQueue(Array.Empty<ReplySelector>());
                if (_args.TryGetValue("replies", out var replies))
                {
                    try
                    {
                        _scriptedReplies = new ReplyQueue(ReplySelector.ParseList(replies));
                    }
                    catch (FormatException e)
                    {
                        GD.PrintErr("replies: ignored: " + e.Message);
                    }
                }
            }
            var step = _scriptedReplies.Update(talk);
            if (step is null) return false;
            ConsoleLog.Print("replies: " + step.Message);
            // Steps other than Choose are logged but still return false, so the conversation
            // carries on as if nothing were scripted.
            if (step.Kind != ReplyStepKind.Choose) return false;
            talk.Choose(step.Position, null);
            return true;
        }

        public override void _Ready()
        {
            // Controls are not snapped to whole pixels.
            GetViewport().GuiSnapControlsToPixels = false;

            // The dictionary from GetVersionInfo is disposed as soon as the banner is printed.
            using (var version = Engine.GetVersionInfo())
                ConsoleLog.Print($"{PelbeniaVersion.Banner}, Godot {version["string"]}");
            ConsoleLog.Print($"renderer: {RenderPath.Describe()}, {RenderingServer.GetVideoAdapterVendor()} {RenderingServer.GetVideoAdapterName()}");

            // Portable mode means the user's own data comes along for the ride, which
            // is the entire point of plugging the drive into another machine. The
            // option is worth naming for the same reason as the path: someone who
            // copied a save across wants to know why that worked.
            if (PortableMode.DataFolder is { } portable)
                ConsoleLog.Print($"portable: user data in {portable}");

            // Keep processing whatever the tree's pause state; the game's own gates
            // decide what holds still.
            ProcessMode = ProcessModeEnum.Always;

            // Capture the quit request and close the game cleanly instead of
            // Godot quitting early: the quit arrives here, runs the game's
            // shutdown, then quits.
            GetTree().AutoAcceptQuit = false;
            QuitSignal.Install(GetTree(), QuitGame);

            // The shader-compilation recorder, or nothing: it is switched on from the
            // environment.
            PipelineRecorder.StartFromEnvironment(GetTree());

            // Added deferred: the scene tree is busy setting up children during _Ready.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, FrameOrder.Place(new ModalPromptInput(), 2000));
            // The one listener for "which controller is the player using", so every
            // prompt in the game matches the device in hand.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, FrameOrder.Place(new InputMode { Name = "InputMode" }, 2010));

            // Godot hands over only the arguments after a bare "--", which is why the message
            // below asks for "-- --game-path=...".
            var argv = OS.GetCmdlineUserArgs();
            foreach (var arg in argv)
            {
                // Any run of leading dashes is stripped, so -x and --x are the same key. Splitting
                // at the first '=' lets a value hold '=': "--a=b=c" gives key "a", value "b=c". A
                // switch with no '=' gets "", and a repeated switch keeps its last value.
                var trimmed = arg.TrimStart('-');
                var parts = trimmed.Split('=', 2);
                _args[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }
            // Not to play the game: hand over to the launcher instead, then leave.
            if (WantsLauncher)
            {
                // Returning here skips all of setup; only the argument table has been filled.
                HandOffToLauncher();
                return;
            }
            // --rendersize=WxH: sizes the render resolution, not the window.
            if (_args.TryGetValue("rendersize", out var rendersize)
                && rendersize.Split('x') is [var w, var h]
                && int.TryParse(w, out int rendersizeW) && int.TryParse(h, out int rendersizeH)
                && rendersizeW > 0 && rendersizeH > 0)
            {
                // Size the *render resolution*, not the window: a headless run ignores the
                // size option, so measuring the screenshot's output needs the fake window
                // left where it is.
                var measure = GetWindow();
                // Viewport mode with aspect Ignore renders at exactly WxH and stretches it to the
                // window: --rendersize=1280x720 renders 1280 by 720 whatever shape the window has.
                // A third "x" part, a zero or a negative value leaves the window settings alone.
                measure.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
                measure.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
                measure.ContentScaleSize = new Vector2I(rendersizeW, rendersizeH);
                ConsoleLog.Print($"render size: {rendersizeW}x{rendersizeH} (window {measure.Size.X}x{measure.Size.Y})");
            }
            if (_args.ContainsKey("steam")) ConsoleLog.Print("launch: started from Steam's Play");
            PipelineCacheFiles.AtGameStart();
            bool cliFullscreen = false;
            StartupWindow.Initialize(cliFullscreen, null,
                IsBackgroundRun, _args.ContainsKey("hidden"));
            NativeWindow.SetIcon("res://icon.ico");
            AudioSessionName.Apply(GetWindow().Title, "res://icon.ico");
            // Put the icon back whenever the window settles at a new size.
            GetWindow().SizeChanged += NativeWindow.ReapplyIcon;
            OpenLauncherLink();
            // Only a kind DebugCrash accepts is kept, lowercased; anything else leaves
            // crash-on-quit unset.
            if (_args.GetValueOrDefault("crashonquit") is { Length: > 0 } crash
                && DebugCrash.IsKind(crash))
                _crashOnQuit = crash.ToLowerInvariant();
            // --crashafter=<seconds>[,<kind>]: crash from a timer, kind defaulting to heap.
            if (_args.GetValueOrDefault("crashafter") is { Length: > 0 } crashAfter)
            {
                // "--crashafter=2.5" crashes after 2.5 s as heap. A second part is used only when
                // DebugCrash.IsKind accepts it, and seconds that do not parse schedule no crash at
                // all. The invariant culture keeps "2.5" meaning the same on every locale.
                var parts = crashAfter.Split(',', 2, StringSplitOptions.TrimEntries);
                string kind = parts.Length > 1 && DebugCrash.IsKind(parts[1]) ? parts[1] : "heap";
                if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) After(seconds, () => DebugCrash.Crash(kind));
            }
            _showDebug = _args.ContainsKey("debug");
            // A check run auto-dismisses unless --noautodismiss is given; --autodialog or
            // --skipdialog turn it on for any run.
            _autoDismissTutorial = _autoDismissSummary =
                (IsCheckRun && !_args.ContainsKey("noautodismiss")) || _args.ContainsKey("autodialog") || _args.ContainsKey("skipdialog");
            PadDevices.Install(this, IsCheckRun && !_args.ContainsKey("realpads"));
            // A check run must not stand still wherever it is left behind, so
            // engine auto-pause is off unless the run is asking for it.
            if (IsCheckRun && !_args.ContainsKey("autopause")) _autoPauseOverrides.SetAll(false);
            // A check run keeps the engine's own rate so frames stay identical run to run.
            if (_args.ContainsKey("noskipthrottle") || (IsCheckRun && !_args.ContainsKey("skipthrottle")))
                _skipThrottleOverride.Enabled = false;
            // && binds tighter than ||: pacing is on for an ordinary visible run, and
            // --framepacing forces it on even in a check run or a hidden one.
            _framePacer = new FramePacer
            {
                Name = "FramePacer",
                Paced = !IsCheckRun && !_args.ContainsKey("hidden") || _args.ContainsKey("framepacing"),
            };
            AddChild(FrameOrder.Place(_framePacer, 290), false, Node.InternalMode.Disabled);
            // The lambdas read the fields when called, so the console follows whatever area and
            // data are loaded later and sees null before StartGame has run.
            _cheatConsole = new CheatConsoleView(CheatConsole.Shared,
                () => _area?.World, () => _data?.Options, () => _data?.Tlk.LanguageId ?? 0, () => _moviePlayer is { IsPlaying: true })
            {
                Enabled = UsePlayerConsole,
            };
            AddChild(FrameOrder.Place(_cheatConsole, 295), false, Node.InternalMode.Disabled);
            CheatConsole.Shared.Log = ConsoleLog.Print;
            // Up before the dev server takes its first request.
            JitWarmup.Start(ConsoleLog.Print, WarmupPlan());
            _dev.StartProfiler();
            _dev.StartControl();
            // Before any sound, so a voice starting on frame zero is held like the rest.
            AddChild(FrameOrder.Place(new SoundModeGate { Name = "SoundModeGate" }, 100), false, Node.InternalMode.Disabled);
            AudioDelivery.BoostAudioThread();
            SurroundRouting.Install();
            MasterLimiter.Install();
            if (AudioLog.Requested)
                AudioLog.Start(this, () => _area?.ModuleName, () => _mixer);
            // A peak-meter run keeps the master bus live so there is something to measure;
            // otherwise --mute, --screenshot and --probe silence bus 0.
            if (AudioPeakMeter.Requested)
                AddChild(FrameOrder.Place(new AudioPeakMeter { Name = "AudioPeakMeter" }, 110), false, Node.InternalMode.Disabled);
            else if (_args.ContainsKey("mute") || _args.ContainsKey("screenshot") || _args.ContainsKey("probe"))
                AudioServer.SetBusMute(0, true);
            // --skipintro wins over --timescale. A timescale that does not parse, or is zero or
            // below, leaves the time scale unchanged.
            if (_args.ContainsKey("skipintro"))
            {
                _skippingIntro = true;
                Engine.TimeScale = 8.0;
            }
            else if (_args.TryGetValue("timescale", out var ts)
                     && double.TryParse(ts, CultureInfo.InvariantCulture, out var scale)
                     && scale > 0)
                Engine.TimeScale = scale; // e.g. --timescale=0.25 to watch animations up close

            BuildScene();
            // Revealed only once the first frames have been presented, which is why
            // the startup windows start out hidden.
            StartupWindow.RevealAfterFrames(2);

            // A bare --game-path with no value gives "" rather than null, so the environment
            // variable is not consulted and the empty-path check below quits instead.
            var path = _args.GetValueOrDefault("game-path")
                ?? System.Environment.GetEnvironmentVariable("PELBENIA_GAME_PATH");
            if (string.IsNullOrEmpty(path))
            {
                ConsoleLog.Print(
                    "No game install configured: run with -- --game-path=<KOTOR or TSL directory>, " +
                    "or set PELBENIA_GAME_PATH.");
                // Nothing loads without an install, whether or not QuitCheckRun ends the run.
                QuitCheckRun("no --game-path or PELBENIA_GAME_PATH");
                return;
            }

            // Game and Workshop decisions, then the game-data session.
            var (game, fingerprint) = LauncherGameChoice();
            // True means the Workshop step has taken over and will call StartGame or QuitGame
            // itself through the callbacks, so starting here as well would open the game twice.
            if (WorkshopStartup.WaitBeforeGame(this, path, game, _args, IsCheckRun,
                    RunPaths, () => StartGame(path, game, fingerprint), QuitGame))
                return;

            StartGame(path, game, fingerprint);
        }

        /// <summary>
        /// The classes a run warms up ahead of use: Godot's own marshalling path
        /// and the game's assemblies, by class name so this is one place to update
        /// when a module is added.
        /// </summary>
        static JitWarmupPlan WarmupPlan()
        {
            var godot = typeof(Godot.GodotObject).Assembly;
            var interop = new List<Type>();
            // Looked up by name; a type this Godot build lacks is skipped, and the rest of the
            // plan still runs.
            foreach (var name in new[] { "Godot.NativeCalls", "Godot.NativeInterop.VariantUtils",
                                         "Godot.NativeInterop.NativeFuncs", "Godot.Variant" })
                if (godot.GetType(name) is { } type) interop.Add(type);
            return new JitWarmupPlan(new[] { typeof(Main).Assembly, typeof(Pelbenia.Core.Game.GameData).Assembly })
            {
                First = new[] { "Pelbenia.Game.Ui", "Pelbenia.Game.Gui", "Pelbenia.Game.Audio" },
                Referenced = new[] { godot },
                Extra = interop,
            };
        }

        /// <summary>
        /// Give the game's own window the TSL name and icon when the install is TSL.
        /// </summary>
        static void SetGameIcon(GameKind game)
        {
            // Only TSL changes anything here; any other game keeps the icon set at startup.
            if (game != GameKind.TSL) return;
            NativeWindow.SetIcon("res://icon-tsl.ico");
            NativeWindow.SetAppId("Pelbenia.TSL");
            // A static method has no node of its own, so the window title comes from the main
            // loop's root.
            AudioSessionName.Apply(((SceneTree)Engine.GetMainLoop()).Root.Title, "res://icon-tsl.ico");
        }

        void StartGame(string path, GameKind? game, InstallFingerprint fingerprint)
        {
            try
            {
                _install = GameInstall.Open(path, game).WithFingerprint(fingerprint);
                foreach (var patch in KnownPatches.Find(_install.RootPath, _install.Game))
                    ConsoleLog.Print($"install: {Strings.InEnglish(() => KnownPatches.FoundLine(patch.Id))} ({string.Join("; ", patch.Marks)})");
                SetGameIcon(_install.Game);
                _notifications.ForGame = _install.Game;
                {
                    string k1Root = KnownTslInstall(_install.Game);
                    _install = _install.WithTslInstall(k1Root, KnownTslWorkshop(k1Root));
                }
                // The text code page choice lives in the options file's [Pelbenia] section.
                var doc = OpenOptionsFile();
                // 0 when there is no options file.
                _install = _install.WithTextCodePage(doc?.Pelbenia.TextCodePage ?? 0);
                // The interface language is chosen once, read here, and read from the
                // game data ever after, not from the system's current language.
                int interfaceChoice = doc?.Pelbenia.InterfaceLanguageChoice ?? 0;
                InterfaceText.UseForGame(_install, interfaceChoice, UserDirectory());
                // Dialog language and code page as they stood before mods are applied, so the
                // interface text is only picked again when the mods actually moved one of them.
                var legend = (_install.DialogLanguage, _install.TextPage);
                var mods = OpenMods();
                _modSession = new ModSession(mods, _modsLeftOut, ModCapabilities.For(_install.Game,
                    _install.TslInstallPath != null, _install.DialogLanguage));
                // mods is null when no mods are in use; the install then keeps its own folders.
                if (mods != null) _install = _install.WithMods(mods.Folders);
                // Mods may change the dialog language or code page: pick the
                // interface text again when either moved.
                int? cap = _install.DialogLanguage;
                var at = _install.TextPage;
                var (bl, br) = legend;
                // Example: mods switch dialog.tlk to another language while the code page stays
                // the same; the language differs, so the interface text is chosen again.
                if (cap != bl || at != br) InterfaceText.UseForGame(_install, interfaceChoice, UserDirectory());
                ConsoleLog.Print($"text: {_install.TextPage} ({(TextCodePage.Choosable(_install.TextCodePageChoice) ? "chosen" : _install.TextPageDetected ? "detected: dialog.tlk is Cyrillic" : $"dialog.tlk language {_install.DialogLanguage}")}{(_install.TalkTableFromWorkshop ? "; " + _install.DialogTlkPath : "")})");
                _resources = ResourceManager.ForInstall(_install);
                _resources.Log = ConsoleLog.Print;
                _resources.Patcher = mods;
                if (mods != null) ModConflictScan.Run(mods, _install, _resources);
                _data = new GameData(_install, _resources) { Log = ConsoleLog.Print };
                // Every game-string lookup now answers in the chosen dialog.tlk's
                // language, not the locale.
                GameStrings.Use(id => _data.Tlk.GetString(id), _install.Game == GameKind.TSL);
                // A TSL-layer problem is reported instead of the layer summary, never alongside
                // it.
                if (_data.TslLayerProblem is { } problem) ConsoleLog.Print(problem);
                else if (_resources.TslLayer is { } tsl)
                {
                    ConsoleLog.Print($"TSL layer: {tsl.Install.RootPath} (base data; {tsl.ServedScripts.Count} scripts as tsl_*; " +
                        $"strings from {(tsl.TalkTableFromWorkshop ? tsl.DialogTlkPath : "its dialog.tlk")}, {tsl.TextPage})");
                    if (tsl.LanguageMismatch(_install) is { } why) ConsoleLog.Print(why);
                }
                _data.PrepareIndexes();
                OpenOptions(doc);
                ConfigureSpeakers();
                ApplyStartupWindow();
                ApplyTexturePack(false);
                ApplyAntiAliasing();
                ApplyStartupGraphics();
                _cursors = new GameCursors(_install);
                _mixer = LoadMixer();
                var modes = _mixer.Modes;
                modes.Changed += () => ConsoleLog.Print(
                    $"[audio] sound mode {modes.Current} ({string.Join(", ", modes.Stack)})");
                // Order is load-bearing: SoundModeGate's replay of the current mode runs
                // after the logging listener registered above.
                modes.Changed += SoundModeGate.ApplyAll;
                // Any reverb player from an earlier call is freed before a new one is started, so
                // only one stays in the tree.
                _reverb?.QueueFree();
                _reverb = EnvironmentReverbPlayer.Start(this, _mixer);
                // Tracing turns on when PELBENIA_TRACE is set at all, whatever its value.
                if (_reverb is not null && System.Environment.GetEnvironmentVariable("PELBENIA_TRACE") is not null)
                    _reverb.Trace = line => ConsoleLog.Print("[trace] " + line);
                StartGuiSounds();
                _scene.SetFrameBufferEffects(FrameBufferGlowEnabled());
                SceneShadows.Level = ShadowsLevelOption;
            }
            catch (Exception e)
            {
                // Any failure while opening the install ends StartGame here, before the pipeline
                // queue, movies or any module load.
                ConsoleLog.Print($"Failed to open '{path}': {e.Message}");
                GD.PushError(e.ToString());
                QuitCheckRun($"can't open '{path}' (a game path with a space must be one quoted argument): {e.Message}");
                return;
            }
            // The game data is open, so the queue (and its index task) can start now.
            StartPipelineQueue();
            SetUpMovies();
            WatchOptions();

            _modules = _install.ListModules();

            string initialModule = _args.GetValueOrDefault("module")
                ?? (_install.Game == GameKind.K1 ? "end_m01aa" : "001ebo"); // Ebon Hawk bridge
            // Module names are matched without regard to case.
            int idx = _modules.ToList().FindIndex(m => m.Equals(initialModule, StringComparison.OrdinalIgnoreCase));
            // An unknown module quits a check run only when --module named it. Otherwise the run
            // carries on with the first module in the list.
            if (idx < 0)
            {
                if (_args.ContainsKey("module") && QuitCheckRun($"no module '{initialModule}' in the install"))
                    return;
                idx = Math.Max(0, idx);
            }

            // Only one start path runs, checked in this order: prompt check, UI gallery, --load,
            // --scenario, then the normal start.
            if (_args.ContainsKey("promptcheck"))
            {
                _dev.ShowPromptCheck();
            }
            else if (_args.TryGetValue("uigallery", out var gallery))
            {
                _dev.ShowUiGallery(gallery);
            }
            else if (_args.TryGetValue("load", out var loadSlot))
            {
                int first = idx;
                var error = LoadSave(loadSlot, null, () => LoadModule(_modules[first], null, null, null));
                if (error is not null)
                {
                    GD.PushError(error); ConsoleLog.Print(error);
                    // Outside a check run a failed load falls back to the start module.
                    if (QuitCheckRun($"--load={loadSlot}: {error}")) return;
                    LoadModule(_modules[idx], null);
                }
            }
            else if (_args.TryGetValue("scenario", out var scenarioName))
            {
                var error = _dev.StartScenario(scenarioName);
                if (error is not null)
                {
                    GD.PushError(error);
                    if (QuitCheckRun($"--scenario={scenarioName}: {error}")) return;
                    LoadModule(_modules[idx], null);
                }
            }
            else
            {
                // --mainmenu-style runs win over --chargen, and either wins over loading the
                // module directly.
                Action loadGame = WantsMainMenu ? MainMenu : _args.ContainsKey("chargen") ? CharacterCreation : () => LoadModule(_modules[idx], null);
                _logosPlaying = true;
                // False means no startup movie was played, so the game loads at once; otherwise
                // loading is left to the movie callback.
                if (!PlayStartupMovies(loadGame)) loadGame();
            }

            PlayCommandLineMovies();

            var inv = CultureInfo.InvariantCulture;
            string saveAs = null;
            string levelUpSpec = null;
            string hoverTag = null;
            // Every timer below counts from this point in scaled game time, since CreateTimer
            // honours Engine.TimeScale by default: with --skipintro at 8x, "4,..." comes due after
            // half a real second.
            if (_args.TryGetValue("autouse", out var auto))
            {
                // Split at the first comma only, so a tag may itself hold commas. Entries that are
                // not exactly "seconds,tag" are skipped.
                foreach (var spec in auto.Split(';'))  // each "S,tag[;S,tag...]"
                    if (spec.Split(',', 2) is [var secs, var tag])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () =>
                        {
                            var used = _scene.FindByTag(tag);
                            ConsoleLog.Print(used == null ? $"--autouse: no placeable '{tag}'" : "--autouse: " + ActivateControls.LogLine(used, used.Interact()));
                        };
            }
            if (_args.TryGetValue("automove", out var move)) // "S,x,z[;...]" -> motor.MoveTo
            {
                foreach (var spec in move.Split(';'))
                    if (spec.Split(',') is [var secs, var mx, var mz])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout +=
                            () => { _scene.Player?.Motor.MoveTo(new Vector2(float.Parse(mx, inv), float.Parse(mz, inv))); ConsoleLog.Print($"--automove: ({mx},{mz})"); };
            }
            if (_args.TryGetValue("automouse", out var mouse)) // "S,BUTTONS,SECONDS[,X,Y][;...]"
            {
                // Empty entries are dropped, so a trailing ';' is harmless. An entry needs three
                // or five fields.
                foreach (var spec in mouse.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = spec.Split(',');
                    if (p.Length is not (3 or 5)) { GD.PushWarning($"automouse: expected S,BUTTONS,SECONDS[,X,Y], got '{spec}'"); continue; }
                    float hold = float.Parse(p[2], inv);
                    // Without X,Y the press lands wherever the mouse is when the timer fires, not
                    // where it was at startup.
                    Vector2? at = p.Length == 5 ? new Vector2(float.Parse(p[3], inv), float.Parse(p[4], inv)) : null;
                    GetTree().CreateTimer(float.Parse(p[0], inv)).Timeout += () =>
                    {
                        if (_area?.World is not { } w) { ConsoleLog.Print("--automouse: no level"); return; }
                        var port = _scene.Viewport;
                        var where = at ?? port.GetMousePosition();
                        // BUTTONS is a MouseButtonMask value: 1 is left, 2 right, 3 both. Holding
                        // Ctrl when the timer fires turns the press into a double click.
                        var ev = new InputEventMouseButton { Pressed = true, ButtonMask = (MouseButtonMask)int.Parse(p[1]), Position = where, GlobalPosition = where, DoubleClick = Input.IsKeyPressed(Key.Ctrl) };
                        port.PushInput(ev);
                        // The release goes to the same position after HOLD seconds, with an empty
                        // mask.
                        GetTree().CreateTimer(hold, true, false, false).Timeout += () => port.PushInput(new InputEventMouseButton { Pressed = false, ButtonMask = 0, Position = where, GlobalPosition = where, DoubleClick = false });
                        ConsoleLog.Print($"--automouse: {p[1]} at ({where.X:F0},{where.Y:F0})");
                    };
                }
            }
            if (_args.TryGetValue("console", out var console)) // "S,cmds[|S,cmds...]"
            {
                // Entries are split on '|' and only at the first comma, so a command list may
                // itself hold commas.
                foreach (var spec in console.Split('|'))
                    if (spec.Split(',', 2) is [var secs, var commands])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () =>
                            ConsoleLog.Print(CheatConsole.Shared.Run(commands, _area?.World, _data?.Options, _data?.Tlk.LanguageId ?? 0));
            }
            {
            // Only one save is scheduled; its name is kept in saveAs.
            if (_args.TryGetValue("save", out var save)) // "S,slotName" -> write a savegame
            {
                if (save.Split(',', 2) is [var secs, var name])
                {
                    saveAs = name;
                    GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () => SaveGame(saveAs);
                }
            }
            // --levelup=<spec>: drive the level-up modal itself, half a second in.
            if (_args.Remove("levelup", out levelUpSpec))
                GetTree().CreateTimer(0.5).Timeout += () => LevelUpNow(levelUpSpec);
            // --container=Seconds,Tag[,Key...][;...]: open a placeable container and
            // work through the given keys.
            if (_args.TryGetValue("container", out var opened))
            {
                var containerClauses = opened.Split(';');
                // Shared by every clause: a later clause opening another container replaces it, so
                // keys still pending from an earlier clause report "closed".
                object openedContainer = null;
                for (int clause = 0; clause < containerClauses.Length; clause++)
                {
                    bool first = clause == 0;
                    if (containerClauses[clause].Split(',') is [var secs, var tag, .. var keys])
                    {
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () =>
                        {
                            if (_area?.World.GetObject(tag) is not { IsContainer: true } box)
                            {
                                ConsoleLog.Print($"--container: no container '{tag}'");
                                return;
                            }
                            openedContainer = box;
                            ConsoleLog.Print($"--container: {box.Key} \"{box.DisplayName}\"");
                            // "list" is only honoured for the party_storage container, where it
                            // shows the stash view.
                            if (keys is ["list"] && box.ResRef.Equals("party_storage", StringComparison.OrdinalIgnoreCase))
                            {
                                _scene.Hud.SetContainer(_area.World.OpenContainer(box, InventorySlot.LeftHand).StashView());
                                ConsoleLog.Print($"--container: party stash shows {_scene.Hud.ContainerPanel?.Rows.Count ?? 0}");
                                return;
                            }
                            // "set:a+b" puts each named item into the box in turn and takes
                            // nothing.
                            if (keys.Length == 1 && keys[0].StartsWith("set:", StringComparison.Ordinal))
                            {
                                foreach (var item in keys[0][4..].Split('+'))
                                    ConsoleLog.Print($"--container: setfeat {item} {box.PutItem(item)}");
                                return;
                            }
                            foreach (string key in keys)
                            {
                                // Each key gets its own timer started in the same frame, so all
                                // keys of a clause come due together three seconds after the open,
                                // not one after another.
                                GetTree().CreateTimer(3.0, true, false, false).Timeout += delegate
                                {
                                    // The box counts as closed when another clause or an "escape"
                                    // key has replaced or cleared openedContainer, or when no
                                    // container panel is up.
                                    if (!ReferenceEquals(openedContainer, box) || _scene.Hud.ContainerPanel is not { } panel)
                                    {
                                        ConsoleLog.Print($"--container: container '{tag}' closed");
                                        return;
                                    }
                                    if (key == "escape")
                                    {
                                        var overview = box.StashView() is { } stashOverview && _scene.Hud.ContainerPanel is { } open && FindNameOnStage.True(open, nameof(StashOverview)) ? stashOverview : panel.Menu;
                                        overview.SwallowInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                                        openedContainer = null;
                                        ConsoleLog.Print("--container: closed");
                                        return;
                                    }
                                    // i only moves on when nothing was taken: after a take the
                                    // same index is looked at again, since the next row has moved
                                    // into it.
                                    for (int i = 0; i < panel.Rows.Count;)
                                    {
                                        var row = panel.Rows[i];
                                        string match = key == "" || key == "all" || row.ResRef.Equals(key, StringComparison.OrdinalIgnoreCase) || key == $"#{i}"
                                            || (key.StartsWith("stash#", StringComparison.Ordinal) && row.Tag == $"ContainerStashEntry#{row.Source}#{key.AsSpan(6)}")
                                            ? row.InventoryBase == null ? row.Tag : $"ContainerItem#{row.Source}#{key.TrimStart('#')}"
                                            : "";
                                        if (!panel.TakeRow(match)) { i++; continue; }
                                        ConsoleLog.Print($"--container: took {row.ResRef}");
                                        // A named key takes one matching row and stops; "", "all"
                                        // and "#n" keys keep taking every row that matches.
                                        if (key != "" && key != "all" && !key.StartsWith('#')) break;
                                    }
                                    // The "", "all" and "#n" keys never report a miss or schedule
                                    // a retry; only a named key does.
                                    if (key == "" || key == "all" || key.StartsWith('#')) return;
                                    ConsoleLog.Print($"--container: no '{key}' in it yet");
                                    // A named key not found yet is retried once more, 1.5 s later,
                                    // through the scene.
                                    GetTree().CreateTimer(1.5, true, false, false).Timeout += () => _scene.RetryContainerItem(key);
                                };
                            }
                        };
                    }
                }
            }
            // --store=Seconds,TAG[,Bonus...][;...]: open a store and apply the named
            // bonuses, in order. No bonuses, the store just comes up.
            if (_args.TryGetValue("store", out var shop))
            {
                var clauses = shop.Split(';');
                for (int clause = 0; clause < clauses.Length; clause++)
                {
                    bool first = clause == 0;
                    if (clauses[clause].Split(',') is [var secs, var storeTag, .. var bonuses])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () => OpenStore(storeTag, bonuses);
                }
            }
            // --upgrade=Seconds[,Pick][;...]: the upgrade sub-menu, with the named
            // pick (or nothing).
            if (_args.TryGetValue("upgrade", out var upgradeSpec))
            {
                var clauses = upgradeSpec.Split(';');
                for (int clause = 0; clause < clauses.Length; clause++)
                {
                    bool first = clause == 0;
                    // The split keeps at most one extra part, so arg holds the pick or nothing,
                    // and no pick passes "".
                    if (clauses[clause].Split(',', 2) is [var secs, .. var arg])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () => OpenUpgrade(arg is [var pick] ? pick : "");
                }
            }
            if (_args.TryGetValue("hover", out var hover)) // "S,Tag"
            {
                if (hover.Split(',') is [var secs, var tag])
                {
                    hoverTag = tag;
                    GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () =>
                    {
                        var found = _scene.FindSelectable(hoverTag);
                        ConsoleLog.Print(found is GObject target
                            ? $"--hover: '{hoverTag}' = {target.Key} '{target.DisplayName}'"
                            : $"--hover: '{hoverTag}' is {(found is null ? "missing" : found.GetType().Name)}");
                    };
                }
            }
            if (_args.TryGetValue("hudclick", out var hudclick)) // "S,Tag[;S,Tag...]", a real press+release on a HUD tag
            {
                foreach (var spec in hudclick.Split(';'))
                    if (spec.Split(',') is [var secs, var clickTag])
                        GetTree().CreateTimer(float.Parse(secs, inv)).Timeout += () =>
                        {
                            var found = _scene.FindHudTag(clickTag);
                            ConsoleLog.Print(found is null
                                ? $"--hudclick: '{clickTag}' is missing"
                                : "--hudclick: " + ActivateControls.LogLine(found, ActivateControls.Selected(found)));
                        };
            }
            // --summaryok=S[;S...]: dismiss the Status & Summary modal at each given second.
            if (_args.TryGetValue("summaryok", out var summaryok))
                foreach (var spec in summaryok.Split(';'))
                    if (float.TryParse(spec, inv, out var t))
                        GetTree().CreateTimer(t).Timeout += () =>
                        {
                            // The count says how many times the summary has come up so far, which
                            // helps tell "too early" from "already dismissed".
                            if (_scene.StatusSummary is not { } s)
                            {
                                ConsoleLog.Print($"--summaryok: comes up {_statusSummaryCount}x, nothing is on screen now");
                                return;
                            }
                            ConsoleLog.Print($"--summaryok: click on '{GetTree().GetNodesInGroup(SelectionHighlights.OnScreen).OfType<Control>().FirstOrDefault()?.Name}'");
                            StatusSummaryBlock.Dismiss(s.Menu);
                        };
            if (_args.TryGetValue("screenshot", out var shot))
                TakeScreenshotAndQuit(shot);
            }
        }
    }
}
