/*
 * Brings the game node from process start to a running game. `_Ready` sets up the window, logging,
 * quit handling, input, frame pacing, the cheat console and audio nodes, and parses the
 * command-line user arguments into `_args`, which nearly every later step reads. It then shows the
 * launcher, or finds a game path and calls `StartGame`, possibly after `WorkshopStartup` has
 * waited. `StartGame` opens the install and builds up `_install`, resources, game data, options,
 * graphics and audio in a fixed order. It then picks exactly one first activity and schedules the
 * timed automation given on the command line, using scene-tree timers that are all counted from
 * that moment.
 */
using System.Collections.Generic;
using Godot;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Game.Audio;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Updates;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.World;

namespace Pelbenia.Game
{
    public partial class Main : Node3D
    {
        public override void _Ready()
        {
            GetViewport().GuiSnapControlsToPixels = false;
            // The `using` disposes the engine's version dictionary as soon as the banner line has
            // been printed.
            using (var version = Godot.Engine.GetVersionInfo())
                ConsoleLog.Print($"{PelbeniaVersion.Banner}, Godot {version["string"]}");
            ConsoleLog.Print($"renderer: {RenderPath.Describe()}, {RenderingServer.GetVideoAdapterVendor()} {RenderingServer.GetVideoAdapterName()}");
            // `DataFolder` is null outside portable mode, so the line is printed only when user
            // data lives in a portable folder.
            var usbKeySave = PortableMode.DataFolder;
            if (usbKeySave is not null) ConsoleLog.Print("portable: user data in " + usbKeySave);
            ProcessMode = ProcessModeEnum.Always; // keep ticking (and quit cleanly) even while a run is paused
            GetTree().AutoAcceptQuit = false;     // ask the user first, and show the dialog their way through one
            QuitSignal.Install(GetTree(), QuitGame);
            PipelineRecorder.StartFromEnvironment(GetTree());
            // Engine-level prompt input + input-mode switching.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, FrameOrder.Place(new ModalPromptInput(), FrameOrder.ModalPromptInput));
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, FrameOrder.Place(new Pelbenia.Game.Gui.Prompts.InputMode { Name = "InputMode" }, FrameOrder.InputMode));
            foreach (var raw in OS.GetCmdlineUserArgs())
            {
                // `TrimStart` strips any number of leading dashes, and splitting into at most two
                // parts keeps later '=' signs in the value: "--module=a=b" gives key "module" and
                // value "a=b", and "--debug" gives key "debug" and value "". A repeated key
                // overwrites the earlier one.
                var arg = raw.TrimStart('-').Split('=', 2);
                _args[arg[0]] = arg.Length > 1 ? arg[1] : "";
            }
            // The value must be exactly WIDTHxHEIGHT with two positive integers, for example
            // "1280x720". Input such as "1280x720x2" or "0x720" is ignored without any message.
            if (_args.TryGetValue("rendersize", out var renderSize)
                && renderSize.Split('x') is { Length: 2 } rs
                && int.TryParse(rs[0], out var rw) && int.TryParse(rs[1], out var rh)
                && rw > 0 && rh > 0)
            {
                var win = GetWindow();
                // Viewport mode with the aspect ignored renders at exactly the requested size and
                // stretches the result over the window, whatever the window's shape.
                win.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
                win.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
                win.ContentScaleSize = new Vector2I(rw, rh);
                ConsoleLog.Print($"render size: {rw}x{rh} (window {win.Size.X}x{win.Size.Y})");
            }
            if (_args.ContainsKey("steam")) ConsoleLog.Print("launch: started from Steam's Play");
            if (!WantsLauncher) PipelineCacheFiles.AtGameStart();
            // A launcher window size is passed only when the launcher is wanted and
            // `EngineWindowFlags()` returns false; otherwise the size is null.
            StartupWindow.Initialize(WantsLauncher, WantsLauncher && !EngineWindowFlags() ? LauncherWindowSize : null, IsBackgroundRun, _args.ContainsKey("hidden"));
            NativeWindow.SetIcon("res://icon.ico");
            Pelbenia.Game.Audio.AudioSessionName.Apply(GetWindow().Title, "res://icon.ico");
            GetWindow().SizeChanged += NativeWindow.ReapplyIcon; // Godot can redraw the icon away after we set it
            OpenLauncherLink();
            // Only a kind that `DebugCrash.IsKind` accepts is stored, lowercased; an unknown kind
            // leaves `_crashOnQuit` as it was. The whole check is skipped when the launcher is
            // wanted.
            if (!WantsLauncher && _args.GetValueOrDefault("crashonquit") is string crashKind && crashKind.Length > 0 && Pelbenia.Game.Launcher.DebugCrash.IsKind(crashKind))
                _crashOnQuit = crashKind.ToLowerInvariant();
            // `--crashafter=SECONDS[,kind]` crashes `kind` (`DebugCrash`'s name for it, same as `--crashonquit=`;
            // "heap" if absent or unknown) the given number of seconds into the run.
            if (!WantsLauncher && _args.GetValueOrDefault("crashafter") is string crashAfter && crashAfter.Length > 0)
            {
                // The value is split once and each part is trimmed, so "12.5, stack" gives "12.5"
                // and "stack". A decimal comma misreads: "1,5" becomes 1 second with kind "5",
                // which falls back to the default. If the seconds part does not parse, nothing is
                // scheduled at all.
                var crashParts = crashAfter.Split(',', 2, System.StringSplitOptions.TrimEntries);
                var kind = crashParts.Length > 1 && Pelbenia.Game.Launcher.DebugCrash.IsKind(crashParts[1]) ? crashParts[1] : "heap";
                if (double.TryParse(crashParts[0], System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var crashWhen))
                    After(crashWhen, () => Pelbenia.Game.Launcher.DebugCrash.Crash(kind));
            }

            _showDebug = _args.ContainsKey("debug");
            // Both flags get one shared value. It is true in a check run unless "noautodismiss" is
            // given, and true in any run that gives "autodialog" or "skipdialog".
            _autoDismissSummary = _autoDismissTutorial = (IsCheckRun && !_args.ContainsKey("noautodismiss")) || _args.ContainsKey("autodialog")
                                                                  || _args.ContainsKey("skipdialog");
            PadDevices.Install(this, IsCheckRun && !_args.ContainsKey("realpads"));
            // In a check run, every auto-pause override is switched off unless "autopause" is
            // passed.
            if (IsCheckRun && !_args.ContainsKey("autopause")) _autoPauseOverrides.SetAll(false);
            // Skip throttling is disabled by "noskipthrottle" in any run, and in a check run
            // unless "skipthrottle" asks for it.
            if (_args.ContainsKey("noskipthrottle") || (IsCheckRun && !_args.ContainsKey("skipthrottle")))
                _skipThrottleOverride.Enabled = false;
            // Pacing is on for a normal visible run. A check run or a hidden run turns it off,
            // unless "framepacing" forces it back on.
            _framePacer = new Pelbenia.Game.Gui.Options.FramePacer { Name = "FramePacer", Paced = (!IsCheckRun && !_args.ContainsKey("hidden")) || _args.ContainsKey("framepacing") };
            AddChild(FrameOrder.Place(_framePacer, FrameOrder.FramePacer));
            // The console gets getters instead of values, because `_area`, `_data` and
            // `_moviePlayer` are not set yet. Each lambda reads its field when called and yields
            // null, or 0 for the language, until `StartGame` or a loaded area fills it in.
            var console = new Pelbenia.Game.Gui.CheatConsoleView(CheatConsole.Shared, () => _area?.World, () => _data?.Options, () => _data?.Tlk.LanguageId ?? 0,
                () => _moviePlayer is { IsPlaying: true }) { Enabled = UsePlayerConsole };
            _cheatConsole = console;
            AddChild(FrameOrder.Place(console, FrameOrder.CheatConsole));
            CheatConsole.Shared.Log = ConsoleLog.Print;
            // The JIT warm-up runs only on the way into a game, never for the launcher.
            if (!WantsLauncher) Pelbenia.Core.Diagnostics.JitWarmup.Start(ConsoleLog.Print, WarmupPlan());
            _dev.StartProfiler();
            _dev.StartControl();
            AddChild(FrameOrder.Place(new SoundModeGate { Name = "SoundModeGate" }, FrameOrder.SoundModeGate));
            AudioDelivery.BoostAudioThread();                                         // the mix callback on a realtime thread; no-op elsewhere
            SurroundRouting.Install();
            MasterLimiter.Install();
            if (AudioLog.Requested) AudioLog.Start(this, () => _area?.ModuleName, () => _mixer);
            // When the peak meter is requested it takes precedence. Only without it do "mute",
            // "screenshot" or "probe" mute the master bus, bus 0.
            if (AudioPeakMeter.Requested) AddChild(FrameOrder.Place(new AudioPeakMeter { Name = "AudioPeakMeter" }, FrameOrder.AudioPeakMeter));
            else if (_args.ContainsKey("mute") || _args.ContainsKey("screenshot") || _args.ContainsKey("probe")) AudioServer.SetBusMute(0, true);
            // "skipintro" runs the engine at eight times speed and wins over "timescale". A
            // timescale counts only if it parses in the invariant culture and is above zero;
            // otherwise the speed is left alone.
            if (_args.ContainsKey("skipintro")) { _skippingIntro = true; Engine.TimeScale = 8.0; }
            else if (_args.TryGetValue("timescale", out var ts) && double.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture, out var tsv) && tsv > 0.0) Engine.TimeScale = tsv;
            BuildScene();
            // The window is revealed after two frames, once the scene built just above has had a
            // chance to draw.
            StartupWindow.RevealAfterFrames(2);
            if (WantsLauncher) { ShowLauncher(); return; } // nothing resolved — let the user say where it is
            // The "game-path" argument wins over the environment variable, and an empty value
            // counts as missing. Because "" is not null, "--game-path=" with nothing after it
            // hides the environment variable instead of falling back to it.
            var gamePathArg = (_args.GetValueOrDefault("game-path") ?? System.Environment.GetEnvironmentVariable("PELBENIA_GAME_PATH")) is { Length: > 0 } p ? p : null;
            if (gamePathArg is null) { ConsoleLog.Print("No game install configured: run with -- --game-path=<KOTOR or TSL directory>, or set PELBENIA_GAME_PATH."); QuitCheckRun("no --game-path or PELBENIA_GAME_PATH"); return; }
            var (gameChoice, fingerprint) = LauncherGameChoice();
            // When `WaitBeforeGame` returns true, it takes over: `_Ready` returns here and the
            // given callbacks are left to start the game or quit. When it returns false, the game
            // starts at once below.
            if (WorkshopStartup.WaitBeforeGame(this, gamePathArg, gameChoice, _args, IsCheckRun, RunPaths,
                () => StartGame(gamePathArg, gameChoice, fingerprint), QuitGame)) return;
            StartGame(gamePathArg, gameChoice, fingerprint);
        }

        /// What to compile before the first frame: the game's own assemblies, the engine assembly
        /// they reference, and a few of the engine's internal types.
        private static Pelbenia.Core.Diagnostics.JitWarmupPlan WarmupPlan()
        {
            // The engine assembly is found through a known engine type, so no assembly name is
            // hard-coded.
            var engine = typeof(GodotObject).Assembly;
            var extra = new List<System.Type>();
            // Each type is looked up by name, and any name for which `GetType` returns null is
            // skipped rather than failing the plan.
            foreach (var name in new[]          // internal plumbing: no public surface to walk from
                     { "Godot.NativeCalls", "Godot.NativeInterop.VariantUtils", "Godot.NativeInterop.NativeFuncs", "Godot.Variant" })
                if (engine.GetType(name) is { } type) extra.Add(type);
            return new(new[] { typeof(Main).Assembly, typeof(GameData).Assembly })
                { First = new[] { "Pelbenia.Game.Ui", "Pelbenia.Game.Gui", "Pelbenia.Game.Audio" }, Referenced = new[] { engine }, Extra = extra };
        }

        /// `--levelup=N`: opens the level-up for the Nth party member that may level up now
        /// (LevelRules.CanLevelUp), counting from 1.
        private void StartLevelUp(int nth)
        {
            // A missing area yields a null world, so `eligible` is null and the failure line is
            // printed.
            var world = _area?.World;
            // Counting starts at 1: with eligible members [A, B, C], nth 2 picks B. An nth of 0, a
            // negative nth or one past the end yields null.
            var eligible = world?.PartyMembers.Where(m => LevelRules.CanLevelUp(world, m)).ElementAtOrDefault(nth - 1);
            // Success also needs `OpenLevelUp` to return true; if `_screens` or its menu is null,
            // the failure message is printed.
            ConsoleLog.Print(eligible != null && _screens?.Menu?.OpenLevelUp(eligible) == true
                ? $"levelup: {eligible}" : $"levelup: no party member {nth} may level up");
        }

        /// `--summaryok`: answers the status summary with its OK, as a click does.
        private void DismissAutoplayModal()
        {
            // The result of `DismissTop` is printed. An `InvalidOperationException` prints its
            // message instead, and any other exception propagates.
            try { ConsoleLog.Print("summaryok: " + OpenPrompts.DismissTop("summary", null)); }
            catch (System.InvalidOperationException e) { ConsoleLog.Print("summaryok: " + e.Message); }
        }

        /// Only TSL gets its own icon; any other game keeps the one set at startup.
        private static void SetGameIcon(GameKind game)
        {
            if (game != GameKind.TSL) return;
            NativeWindow.SetIcon("res://icon-tsl.ico");
            // The TSL build carries its own application identity, which stops the two games
            // sharing a taskbar button.
            NativeWindow.SetAppId("Pelbenia.TSL");
            // The method is static and has no node of its own, so it reaches the window title
            // through the main loop's root.
            Pelbenia.Game.Audio.AudioSessionName.Apply(((SceneTree)Engine.GetMainLoop()).Root.Title, "res://icon-tsl.ico");
        }

        /// <summary>
        /// Everything up to applying the shadow level runs inside one try. Any exception there logs
        /// the error, reports it, calls `QuitCheckRun` and returns, so no movies, module or
        /// automation follow.
        /// </summary>
        private void StartGame(string path, GameKind? game, InstallFingerprint? fingerprint)
        {
            try
            {
                // Each `With…` call's result is assigned back to `_install`, so every later step
                // sees the fingerprint, TSL install, code page and mods added before it.
                _install = Pelbenia.Core.Game.GameInstall.Open(path, game).WithFingerprint(fingerprint);
                foreach (var patch in Pelbenia.Core.Install.KnownPatches.Find(_install.RootPath, _install.Game))
                    ConsoleLog.Print($"install: {Strings.InEnglish(() => Pelbenia.Core.Install.KnownPatches.FoundLine(patch.Id))} ({string.Join("; ", patch.Marks)})");
                SetGameIcon(_install.Game);
                _install = _install.WithTslInstall(KnownTslInstall(_install.Game));
                // Before the game's own files are read: the font page decides which of their strings are legible.
                var opts = OpenOptionsFile();
                // With no options file, or no setting in it, the code page passed is 0.
                _install = _install.WithTextCodePage(opts?.Pelbenia.TextCodePage ?? 0);
                InterfaceText.UseForGame(_install, opts?.Pelbenia.InterfaceLanguageChoice ?? 0, UserDirectory());
                // The source is reported as "chosen" when the choice is choosable, otherwise as
                // "detected" when detection found it, otherwise as the dialog language.
                ConsoleLog.Print($"text: {_install.TextPage} ({(TextCodePage.Choosable(_install.TextCodePageChoice) ? "chosen" : _install.TextPageDetected ? "detected: dialog.tlk is Cyrillic" : $"dialog.tlk language {_install.DialogLanguage}")})");
                var modPatcher = OpenMods();
                // The mod session is built even when `OpenMods` returns null; only the mod folders
                // below depend on a patcher.
                _modSession = new ModSession(modPatcher, _modsLeftOut, ModCapabilities.For(_install.Game, _install.TslInstallPath is not null, _install.DialogLanguage));
                if (modPatcher is not null) _install = _install.WithMods(modPatcher.Folders);
                // Resources are opened from an install that already includes the mod folders.
                // Their log and patcher are set before the conflict scan and `GameData` read
                // through them.
                _resources = Pelbenia.Core.Resources.ResourceManager.ForInstall(_install);
                _resources.Log = ConsoleLog.Print;
                _resources.Patcher = modPatcher;
                if (modPatcher is not null) Pelbenia.Core.Mods.ModConflictScan.Run(modPatcher, _install, _resources);
                _data = new GameData(_install, _resources) { Log = ConsoleLog.Print };
                // Game strings are looked up by id in the talk table; the id is cast to uint for
                // `GetString`.
                Pelbenia.Core.Localization.GameStrings.Use(id => _data.Tlk.GetString((uint)id), _install.Game == GameKind.TSL);
                if (_data.TslLayerProblem is { } tslWarning) ConsoleLog.Print(tslWarning);
                else if (_resources.TslLayer is { } layer) ConsoleLog.Print($"TSL layer: {layer.Install.RootPath} (base data; {layer.ServedScripts.Count} scripts as tsl_*)");
                _data.PrepareIndexes(); // off the intro's first frames, not charging them the read
                OpenOptions(opts); // the saved overrides, then their re-apply handler from here on
                ConfigureSpeakers();
                ApplyStartupWindow();
                ApplyTexturePack(false);
                ApplyAntiAliasing();
                ApplyStartupGraphics();
                _cursors = new Pelbenia.Game.Rendering.GameCursors(_install);
                // The mixer must exist before the sound-mode handlers, the reverb and the GUI
                // sounds, which all hang off it.
                _mixer = LoadMixer();
                var modes = _mixer.Modes;
                // Two handlers are attached to `Changed`, in this order: a log line, then
                // `SoundModeGate.ApplyAll`.
                modes.Changed += () =>
                    ConsoleLog.Print($"[audio] sound mode {modes.Current} ({string.Join(", ", modes.Stack)})");
                modes.Changed += SoundModeGate.ApplyAll;
                // Any previous reverb player is freed before a new one starts; on the first start
                // `_reverb` is null and the call does nothing.
                _reverb?.QueueFree();
                _reverb = Pelbenia.Game.Audio.EnvironmentReverbPlayer.Start(this, _mixer);
                // Tracing turns on whenever the environment variable exists, with any value,
                // including an empty one.
                if (_reverb is not null && System.Environment.GetEnvironmentVariable("PELBENIA_TRACE") is not null)
                    _reverb.Trace = line => ConsoleLog.Print("[trace] " + line);
                StartGuiSounds();
                _scene.SetFrameBufferEffects(FrameBufferGlowEnabled());
                SceneShadows.Level = ShadowsLevelOption;
            }
            catch (System.Exception e)
            {
                ConsoleLog.Print($"Failed to open '{path}': {e.Message}");
                GD.PushError(e.ToString());
                QuitCheckRun($"can't open '{path}' (a game path with a space must be one quoted argument): {e.Message}");
                return;
            }
            StartPipelineQueue();
            SetUpMovies();
            WatchOptions();
            // These steps run only when the try block finished without throwing.
            _modules = _install.ListModules();
            // With no "module" argument, K1 starts in "end_m01aa" and any other game in "001ebo".
            var initial = _args.GetValueOrDefault("module") ?? (_install.Game == GameKind.K1 ? "end_m01aa" : "001ebo");
            // The match ignores case, and `found` is -1 when no module matches.
            int found = System.Linq.Enumerable.ToList(_modules).FindIndex(s => s.Equals(initial, System.StringComparison.OrdinalIgnoreCase));
            // A module that was named explicitly but is missing ends a check run when
            // `QuitCheckRun` returns true. Otherwise, and also for a missing default module,
            // `index` falls to 0, the first listed module.
            if (found < 0 && _args.ContainsKey("module") && QuitCheckRun($"no module '{initial}' in the install")) return;
            int index = System.Math.Max(0, found);
            // Only one first activity runs, in this priority: prompt check, UI gallery, "load",
            // "scenario", then the normal start.
            if (_args.ContainsKey("promptcheck")) _dev.ShowPromptCheck();
            else if (_args.TryGetValue("uigallery", out var uiGallery)) _dev.ShowUiGallery(uiGallery);
            else if (_args.TryGetValue("load", out var loadSave))
            {
                // `LoadSave` returns an error string or null, and it is also given a fallback that
                // loads the chosen module.
                var loadError = LoadSave(loadSave, null, () => LoadModule(_modules[index]));
                if (loadError is not null)
                {
                    GD.PushError(loadError);
                    ConsoleLog.Print(loadError);
                    if (QuitCheckRun($"--load={loadSave}: {loadError}")) return;
                    LoadModule(_modules[index]); // fall back to a fresh run
                }
            }
            else if (_args.TryGetValue("scenario", out var scenarioId))
            {
                // A failing scenario is reported, ends a check run when `QuitCheckRun` allows it,
                // and otherwise falls back to a fresh module load.
                var scenarioError = _dev.StartScenario(scenarioId);
                if (scenarioError is not null)
                {
                    GD.PushError(scenarioError);
                    if (QuitCheckRun($"--scenario={scenarioId}: {scenarioError}")) return;
                    LoadModule(_modules[index]);
                }
            }
            else if (scenarioId is null)
            {
                // The main menu wins over "chargen", and with neither the chosen module loads
                // behind a load screen.
                System.Action firstRun = WantsMainMenu ? ShowMainMenu // -- --mainmenu / brotkor.ini MainMenu=1
                         : _args.ContainsKey("chargen") ? StartCharacterCreationDirect
                         : () => LoadBehindLoadScreen(_modules[index], null, null);
                // The logos flag clears before the first run starts. When no startup movie plays,
                // the first run starts at once; after played logos, AfterLogos sees to the pipeline
                // queue first.
                System.Action afterLogos = () => { _logosPlaying = false; firstRun(); };
                _logosPlaying = true;
                if (!PlayStartupMovies(() => AfterLogos(afterLogos)))
                    afterLogos();
            }
            // Command-line movies are played whichever first activity was chosen.
            PlayCommandLineMovies();
            // The invariant culture makes "1.5" parse the same in every locale for all the timings
            // below.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Each entry is "SECONDS,OBJECT", separated by ';'. Every timer counts from now rather
            // than from the previous entry: "2,door;5,chest" uses the door at 2 s and the chest at
            // 5 s.
            if (_args.TryGetValue("autouse", out var autoUse))
                foreach (var spec in autoUse.Split(';'))
                {
                    var parts = spec.Split(',', 2);
                    if (parts.Length == 2)
                        GetTree().CreateTimer(float.Parse(parts[0], inv)).Timeout += () => { if (_dev.UseObject(parts[1]) is { } refused) ConsoleLog.Print(refused); };
                }
            if (_args.TryGetValue("automove", out var autoMove)) // "SECONDS,X,Y;..." — drive the player
                foreach (var spec in autoMove.Split(';'))
                {
                    // Entries without exactly three fields are skipped silently. The coordinates
                    // are parsed only when the timer fires.
                    var parts = spec.Split(',');
                    if (parts.Length == 3)
                    {
                        var when = parts[0]; var mx = parts[1]; var my = parts[2];
                        GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () =>
                        {
                            if (_dev.MoveLeaderTo(float.Parse(mx, inv), float.Parse(my, inv)) is { } refused) ConsoleLog.Print(refused);
                        };
                    }
                }
            if (_args.TryGetValue("automouse", out var autoMouse))
                foreach (var spec in autoMouse.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = spec.Split(',');
                    // An entry needs three fields, or five with an end point; anything else warns
                    // and is skipped. Empty entries are dropped first, so a trailing ';' is
                    // harmless. For example, "1,l,0.2,400,300" fires at 1 s with hold 0.2 and end
                    // point (400, 300).
                    if (parts.Length is not (3 or 5))
                    {
                        GD.PushWarning($"automouse: expected S,BUTTONS,SECONDS[,X,Y], got '{spec}'");
                        continue;
                    }
                    float hold = float.Parse(parts[2], inv);
                    System.Nullable<Vector2> end = parts.Length == 5
                        ? new Vector2(float.Parse(parts[3], inv), float.Parse(parts[4], inv)) : null;
                    GetTree().CreateTimer(float.Parse(parts[0], inv)).Timeout +=
                        () => _dev.PressMouse(parts[1], hold, end);
                }
            // Entries are split on '|' and then at the first comma only, so a command may itself
            // contain commas or semicolons.
            if (_args.TryGetValue("console", out var consoleCmds)) // "SECONDS,CMD|SECONDS,CMD" — drive the dev console
                foreach (var spec in consoleCmds.Split('|'))
                {
                    var parts = spec.Split(',', 2);
                    if (parts.Length == 2)
                    {
                        var when = parts[0]; var line = parts[1];
                        GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () => _dev.RunConsole(line);
                    }
                }
            // Only one save is scheduled, and the line `WriteSave` returns is printed.
            if (_args.TryGetValue("save", out var saveAt))   // "SECONDS,SLOT"
            {
                var parts = saveAt.Split(',', 2);
                if (parts.Length == 2)
                {
                    var when = parts[0]; var slot = parts[1];
                    GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () => ConsoleLog.Print(WriteSave(slot));
                }
            }
            // `Remove` takes the value out of `_args` while reading it. An empty or non-integer
            // value means 1, and the level-up opens 0.5 s after startup.
            if (_args.Remove("levelup", out var levelUpSpec)) // "1" = the first eligible — see StartLevelUp for what makes one eligible
                GetTree().CreateTimer(0.5).Timeout += () => StartLevelUp(levelUpSpec.Length > 0 && int.TryParse(levelUpSpec, out var n) ? n : 1);
            if (_args.TryGetValue("container", out var contArg))
            {
                GameObject? openedContainer = null;
                var specs = contArg.Split(';');
                // An index loop is used so that each timer can capture whether it belongs to the
                // first entry.
                for (int i = 0; i < specs.Length; i++)
                {
                    var parts = specs[i].Split(',');
                    if (parts.Length < 2) continue;
                    var when = parts[0]; var what = parts[1]; var options = parts[2..];
                    var first = i == 0;
                    GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () =>
                    {
                        // Later steps run only while no container is open; the first step always runs.
                        if (first || openedContainer == null)
                        {
                            if (_dev.UseObject(what) is { } refused) ConsoleLog.Print(refused);
                        }
                    };
                }
            }
            // Each entry "SECONDS,NAME[,…]" runs the console command "NAME.open" at its time;
            // entries with fewer than two fields are skipped.
            if (_args.TryGetValue("store", out var storeArg))
            {
                var specs = storeArg.Split(';');
                for (int i = 0; i < specs.Length; i++)
                {
                    var parts = specs[i].Split(',');
                    if (parts.Length < 2) continue;
                    var when = parts[0]; var what = parts[1]; var bonuses = parts[2..]; var first = i == 0;
                    GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () =>
                    {
                        _dev.RunConsole($"{what}.open");
                    };
                }
            }
            // Each entry is split at its first comma only, so `what` is the whole rest: "3,item,x"
            // runs "world.upgrade item,x" at 3 s, and "3" alone runs it with an empty argument.
            if (_args.TryGetValue("upgrade", out var upgArg))
            {
                var specs = upgArg.Split(';');
                for (int i = 0; i < specs.Length; i++)
                {
                    var u = specs[i].Split(',', 2);
                    if (u.Length >= 1)
                    {
                        var when = u[0]; var rest = u.Length > 1 ? u[1..] : System.Array.Empty<string>(); var what = rest.Length > 0 ? rest[0] : ""; var first = i == 0;
                        GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () =>
                        {
                            _dev.RunConsole($"world.upgrade {what}");
                        };
                    }
                }
            }
            // Hover takes a single "SECONDS,TAG" with exactly two fields.
            if (_args.TryGetValue("hover", out var hoverAt))
                if (hoverAt.Split(',') is { Length: 2 } parts)
                {
                    var when = parts[0]; var hoverTag = parts[1];
                    GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () => _dev.PointAtControl("--hover", hoverTag, "-", 0.1f);
                }
            // Each "SECONDS,NAME" entry points at the named HUD control with a left click; entries
            // without exactly two fields are skipped.
            if (_args.TryGetValue("hudclick", out var hudClicks))
                foreach (var spec in hudClicks.Split(';'))
                {
                    var p = spec.Split(',');
                    if (p.Length == 2)
                    {
                        var when = p[0]; var n = p[1];
                        GetTree().CreateTimer(float.Parse(when, inv)).Timeout += () =>
                        {
                            _dev.PointAtControl("--hudclick", n, "l", 0.05f);
                        };
                    }
                }
            // Each ';'-separated value is a delay in seconds; values that fail to parse are
            // skipped silently.
            if (_args.TryGetValue("summaryok", out var summaryAt))
                foreach (var spec in summaryAt.Split(';'))
                    if (float.TryParse(spec, inv, out var when))
                        GetTree().CreateTimer(when).Timeout += DismissAutoplayModal;
            // The screenshot is requested last, after every timer above has been scheduled.
            if (_args.TryGetValue("screenshot", out var shotPath)) TakeScreenshotAndQuit(shotPath);
        }
    }
}
