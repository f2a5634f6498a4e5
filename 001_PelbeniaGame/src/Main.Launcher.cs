using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Install;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.World;
using Godot;
using Vector3 = System.Numerics.Vector3;
using Pelbenia.Core.Updates;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    /// <summary>Spawns the player character at the module's entry point, or at the arrival point of the transition that led here.</summary>
    /// <param name="arrival">
    /// The transition whose arrival point the player spawns at. <see langword="null"/> uses the
    /// module's own entry point.
    /// </param>
    private void SpawnPlayer(LoadedArea area, TransitionLink? arrival, Scenario? scenario = null, SaveLoadPlan? savePlan = null)
    {
        // A scenario's class, or without a scenario --player-class=; the class picks the player's default appearance.
        int? playerClass = scenario is not null
            ? scenario.PlayerClass
            : _args.GetValueOrDefault("player-class")?.ToLowerInvariant() switch
            {
                "scout" => 1, "scoundrel" => 2, "soldier" => 0, "guardian" => 3,
                "consular" => 4, "sentinel" => 5, _ => null,
            };
        // A scenario's portrait, then --player-portrait=, then the default.
        int portrait = scenario?.Player.Portrait ?? (int.TryParse(_args.GetValueOrDefault("player-portrait"), out int p) ? p : DefaultPlayerPortrait);
        // A scenario's appearance, then --player-appearance=, then the one for the portrait and class.
        int appearance = scenario?.Player.Appearance ?? (int.TryParse(_args.GetValueOrDefault("player-appearance"), out int a) ? a
            : ObjectAppearance.PlayerAppearance(area.World.Data, portrait, playerClass ?? 0));
        // A stored campaign player is restored as saved, so the scenario, portrait and appearance
        // picks above only shape a new player.
        CreatureObject player = area.World.Campaign.Player is { } stored
            ? AreaPopulator.RestorePlayer(area.World, stored)
            : AreaPopulator.Player(area.World, appearance, "Player", playerClass);
        scenario?.ApplyToPlayer(area.World, player);
        if (int.TryParse(_args.GetValueOrDefault("player-alignment"), out int alignment)) player.GoodEvil = Math.Clamp(alignment, 0, 100);

        Creature? creature = area.Loader.CreateCreature(player);
        if (creature is null) { GD.PushWarning($"Player appearance {appearance} has no model."); return; }
        creature.Visual.Name = "Player";
        // His first animation clip starts from rest.
        creature.Visual.FirstClipFromRest = true;
        area.Root.AddChild(FrameOrder.Place(area.Loader.WrapForCulling(player, creature.Visual, null), FrameOrder.PlayerModel));
        var arrivalPoint = arrival is null ? null : Transitions.FindArrival(area.Git, arrival);
        System.Numerics.Vector3 entry = arrivalPoint?.Position ?? area.Module.EntryPosition;
        var direction = area.Module.EntryDirection;
        float facing = arrivalPoint?.Facing ?? GitFile.FacingFromVector(direction.X, direction.Y);

        // --spawn=x,y[,degrees] applies only to a fresh entry, not a transition arrival; Z stays
        // the entry's and is snapped to the floor below. A non-number throws FormatException here.
        if (arrival is null && _args.Remove("spawn", out string? spawn) && spawn.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray() is { Length: >= 2 } at)
        {
            entry = new System.Numerics.Vector3(at[0], at[1], entry.Z);
            if (at.Length >= 3) facing = Mathf.DegToRad(at[2]);
        }

        // A save load takes the saved spot as it is, skipping both the floor snap and the
        // safe-location nudge.
        if (savePlan is not null)
        {
            (entry, facing) = SaveLoading.PlayerSpot(area.World, player);
        }
        else
        {
            // The floor is searched from the entry's height, so a spawn given as x,y keeps the
            // module's Z as the starting guess.
            if (area.Walkmesh.TryFindFloor(new System.Numerics.Vector2(entry.X, entry.Y), entry.Z, out float floor)) entry.Z = floor;
            entry = area.World.SafeLocation(entry, player.Size, player);
        }
        _player = new PlayerController { Name = "PlayerController", ProcessMode = ProcessModeEnum.Pausable };
        AddChild(FrameOrder.Place(_player, FrameOrder.PlayerController));

        // The camera style comes from the area.
        CameraStyle style = CameraStyle.Load(area.World.Data, area.Area.CameraStyle);
        _cameras.AttachArea(area, style, _inputGates);
        _player.Keys = _cameras.Orbit.Keys;
        _player.Style = style;
        // Keys and Style are set before Initialize, and the camera rig is attached first so the
        // orbit camera exists.
        _player.Initialize(creature, player, area.Walkmesh, _cameras.Orbit, entry, facing);
        // Runs after Initialize so the saved placement overrides what Initialize set up from entry
        // and facing.
        if (savePlan is not null) SaveLoading.PlacePlayer(area.World, player, savePlan, entry, facing);
        // --autorun=seconds,x,y[;…]: scripted walking, with the drive traced.
        if (_args.Remove("autorun", out string? autorun))
        {
            foreach (string segment in autorun.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                float[] step = segment.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // Each segment is seconds,x,y; with only one value the drive is straight ahead (0,
                // 1) for that many seconds. For example "2,1,0;1.5" drives right for 2 s, then
                // forward for 1.5 s.
                _player.ScriptedInput.Add((step.Length >= 3 ? new Godot.Vector2(step[1], step[2]) : new Godot.Vector2(0, 1), step[0]));
            }
            _player.TraceDrive = true;
        }

        ConsoleLog.Print($"spawned in {area.ModuleName} at {entry}" + (arrival is null ? "" : $" via {arrival.TargetTag}" + (arrivalPoint is null ? " (fallback: entry)" : "")));
    }

    /// <summary>Whether the frame buffer effects are on: --framebuffer= overrides the saved graphics options.</summary>
    private bool FrameBufferGlowEnabled() =>
        _args.TryGetValue("framebuffer", out var raw) && int.TryParse(raw, out int on)
            ? on != 0
            : GraphicsOptions.Load(_data!.Options).FrameBuffer;

    /// <summary>
    /// The shadow level to render: the saved one once the shadow arguments are dropped, else --shadowquality=,
    /// else --shadows=, --softshadows= and --shadowstyle= over the saved settings.
    /// </summary>
    private ShadowsLevel ShadowsLevelOption
    {
        get
        {
            // Once the shadow arguments are dropped, later reads follow only the saved level, so a
            // change in the options takes effect.
            if (_shadowArgsDropped) return _data!.Options.Graphics.ShadowsLevel;
            if (_args.TryGetValue("shadowquality", out string? named) && ShadowsLevels.Parse(named) is { } level) return level;
            GraphicsSettings graphics = _data!.Options.Graphics;
            bool shadows = _args.TryGetValue("shadows", out string? s) && int.TryParse(s, out int on) ? on != 0 : graphics.Shadows;
            bool soft = _args.TryGetValue("softshadows", out string? soft_) && int.TryParse(soft_, out int on_) ? on_ != 0 : graphics.SoftShadows;
            if (_args.TryGetValue("shadowstyle", out string? style))
            {
                bool styleRequested = style.Equals("pelbenia", StringComparison.OrdinalIgnoreCase);
                // With --shadowstyle= given, the saved style is ignored: only "pelbenia" picks
                // volumetric, any other value picks blobs, soft or sharp by --softshadows=.
                if (shadows) return styleRequested ? ShadowsLevel.High : soft ? ShadowsLevel.Medium : ShadowsLevel.Low;
                return ShadowsLevel.Off;
            }
            return ShadowsLevels.From(shadows, soft, _data.Options.Pelbenia.ShadowStyle);
        }
    }

    internal static string DescribeTarget(Interactable? target) => target is null ? "none" : $"{target.Tag} ({target.Name})";

    private async Task TakeScreenshotAndQuit(string path)
    {
        Vector3? start = _player?.Position;
        // Ten drawn frames let the area settle before anything is logged or captured.
        for (int i = 0; i < 10; i++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // --delay=seconds: an extra wait before capturing.
        if (_args.TryGetValue("delay", out string? delay) && float.TryParse(delay, CultureInfo.InvariantCulture, out float seconds) && seconds > 0)
        {
            await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
            // One more drawn frame after the timer so the capture shows the state at the end of
            // the delay.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
        if (_player != null)
            ConsoleLog.Print($"player: start {start} now {_player.Position} facing {Mathf.RadToDeg(_player.Facing):0.0} anim {_player.CurrentAnimation}");
        if (_interaction != null)
            ConsoleLog.Print($"target: {DescribeTarget(_interaction.Focused)}; hovered {DescribeTarget(_interaction.Hovered)} ({_interaction.HoverLayer}), hover reticle {DescribeTarget(_interaction.ShownHoverReticle)}{(_interaction.ShownHoverReticle is not null && _screens?.Hud is { HoverReticleDrawn: false } ? " (not drawn)" : "")}, mouse at {_interaction.MousePosition}, cursor {_interaction.Cursor}");
        if (_area is not null)
            ConsoleLog.Print($"party: {string.Join(", ", _area.World.PartyMembers.Select(m => $"{m.Tag}#{m.Id:X} at {m.Position}"))}; leader {_area.World.Leader?.Id:X}; conversation {_area.World.Conversation?.ResRef}:{_area.World.Conversation?.Entry?.Index}; world time {_area.World.Time:0.00} s");
        if (_area is not null) ConsoleLog.Print($"shadow: {SceneShadows.Level} {_area.Lighting.ShadowStatus}");
        if (_area is not null)
            ConsoleLog.Print($"transition panel: {(_screens?.TransitionPanel?.Shown is { } panel ? $"{panel.Tag} \"{GameWorld.TransitionPanelText(panel)}\" gathered {_area.World.IsPartyGathered()}" : "hidden")}; pending {_area.World.TransitionPending}");
        SaveScreenshot(path);
        ConsoleLog.Flush();
        // Flushed before quitting so the log lines above aren't lost with the process.
        GetTree().Quit();
    }

    /// <summary>Saves the rendered frame as a PNG, or only the given region of it.</summary>
    /// <remarks>
    /// A path with a scheme (such as user://) is used as it is; a file path is made absolute and its folder
    /// is created first. A region that doesn't overlap the frame gives <see cref="Error.ParameterRangeError"/>.
    /// </remarks>
    internal Error SaveScreenshot(string path, Rect2I? region = null)
    {
        // Paths with a scheme go to Godot untouched; only plain file paths are made absolute and
        // get their folder created.
        string target = path.Contains("://", StringComparison.Ordinal) ? path : Path.GetFullPath(path);
        if (!target.Contains("://", StringComparison.Ordinal) && Path.GetDirectoryName(target) is { Length: > 0 } directory) Directory.CreateDirectory(directory);
        using Godot.Image image = GetViewport().GetTexture().GetImage();
        if (region is not { } bounds) return image.SavePng(target);
        // The region is clipped to the frame first; for a 1920x1080 frame, a region at (1800,
        // 1000) sized 400x400 saves only 120x80.
        Rect2I clipped = bounds.Intersection(new Rect2I(Vector2I.Zero, image.GetSize()));
        if (clipped.Size.X <= 0 || clipped.Size.Y <= 0) return Error.ParameterRangeError;
        Godot.Image toSave = image.GetRegion(clipped);
        try { return toSave.SavePng(target); }
        finally { toSave?.Dispose(); }
    }

    /// <summary>A check run: one that takes a screenshot, probes, is controlled, or quits on its own.</summary>
    private bool IsCheckRun => _args.ContainsKey("screenshot") || _args.ContainsKey("probe")
        || _args.ContainsKey("control") || _args.ContainsKey("quitafter");

    /// <summary>Whether to use the player console: a release build's plain launch, without --debug, --console or a check run.</summary>
    private bool UsePlayerConsole => !OS.IsDebugBuild() && !_args.ContainsKey("debug") && !IsCheckRun
        && !_args.ContainsKey("console");

    /// <summary>A check run without --foreground.</summary>
    private bool IsBackgroundRun => IsCheckRun && !_args.ContainsKey("foreground");

    /// <summary>
    /// A check run hit a failure that leaves it meaningless: quit with exit code 2, printing and flushing the log first
    /// so the reason isn't lost. Returns whether this was a check run, so the caller can leave the window up for a real player.
    /// </summary>
    private bool QuitCheckRun(string error)
    {
        if (!IsCheckRun) return false;
        GD.PushError($"check run: {error}");
        ConsoleLog.Print($"check run: quitting (exit 2): {error}");
        ConsoleLog.Flush();
        // Exit code 2 lets the caller tell a meaningless check run from a normal quit.
        GetTree().Quit(2);
        return true;
    }

    /// <summary>The launcher window's area.</summary>
    public static Vector2I LauncherSize => LauncherWindowSize;

    /// <summary>A screen's scale: its DPI over 96 on Windows, the reported scale elsewhere, held between 1 and 8.</summary>
    public static float ScreenScale(int screen)
    {
        // Windows reports DPI, so 144 DPI gives a scale of 1.5; other systems report the scale
        // itself.
        float dpi = OperatingSystem.IsWindows() ? DisplayServer.ScreenGetDpi(screen) / 96f : DisplayServer.ScreenGetScale(screen);
        // A non-finite reading, such as from a zero DPI, falls back to 1 rather than being
        // clamped.
        return float.IsFinite(dpi) ? Math.Clamp(dpi, 1f, 8f) : 1f;
    }

    /// <summary>
    /// Holds the launcher window to its screen's scale unless --launcherscale fixed it, so moving the window
    /// to another display rescales it.
    /// </summary>
    internal static void FollowScreenScale(Window window)
    {
        // A scale fixed by --launcherscale is never changed by moving screens.
        if (_fixedLauncherScale) return;
        int screen = DisplayServer.WindowGetCurrentScreen(0);
        float current = ScreenScale(screen);
        // Exact comparison is enough: an unchanged screen gives back the same computed value, and
        // only a change is logged and applied.
        if (current == LauncherScale) return;
        ConsoleLog.Print($"launcher: scale {LauncherScale} -> {current} (screen {screen})");
        LauncherScale = current;
        window.ContentScaleFactor = current;
        // The minimum size scales with the content so the chrome still fits at the new scale.
        DisplayServer.WindowSetMinSize((Vector2I)((Vector2)WindowChrome.MinimumSize * current), 0);
    }

    /// <summary>Whether to show the launcher: --launcher or --uninstall, or a launch without PELBENIA_GAME_PATH and without any dev-run option.</summary>
    private bool WantsLauncher
    {
        // The launcher: the default, the dev flag, or --uninstall's confirmation (only the launcher shows that).
        get => _args.ContainsKey("launcher") || _args.ContainsKey("uninstall")
            || (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PELBENIA_GAME_PATH"))
                && !DevRunOptions.Any(_args.ContainsKey));
    }

    /// <summary>Whether a window-size flag is among the engine arguments (such as Godot's <c>--resolution=…</c>),
    /// which the launcher window then leaves alone.</summary>
    private static bool EngineWindowFlags() => EngineArguments().Any(a => WindowSizeFlags.Contains(a.Split('=', 2)[0]));

    /// <summary>The raw engine arguments (everything before an early <c>--</c>).</summary>
    private static IEnumerable<string> EngineArguments() =>
        System.Environment.GetCommandLineArgs().Skip(1).TakeWhile(a => a != "--");

    private void ShowLauncher()
    {
        _launcherSession = true;
        WindowPreload.Enabled = false;
        // --launcherscale= fixes the scale; otherwise it follows the screen.
        if (_args.TryGetValue("launcherscale", out string? fixedScale) && float.TryParse(fixedScale, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedScale) && parsedScale >= 1f)
        {
            _fixedLauncherScale = true;
            LauncherScale = Math.Min(parsedScale, 8f);
        }
        else LauncherScale = ScreenScale(StartupWindow.Screen);
        GetWindow().ContentScaleFactor = LauncherScale;
        ConsoleLog.Print($"launcher: scale {LauncherScale}{(_fixedLauncherScale ? " (--launcherscale)" : "")}");
        // Controls snap to whole pixels.
        GetWindow().GuiSnapControlsToPixels = true;
        // The idle launcher doesn't pin a CPU core.
        OS.LowProcessorUsageMode = true;
        // No 3-D world is drawn behind the launcher.
        GetViewport().Disable3D = true;
        // The camera rig has nothing to follow here.
        _cameras.Orbit.ProcessMode = _cameras.Free.ProcessMode = _cameras.FreeLook.ProcessMode = ProcessModeEnum.Disabled;
        // --launcherfont / --launchericons: design probes.
        if (LauncherAssets.ParseFamily(_args.GetValueOrDefault("launcherfont")) is { } fontFamily)
            LauncherAssets.Family = fontFamily;
        LauncherAssets.FilledIcons = !string.Equals(_args.GetValueOrDefault("launchericons"), "regular", StringComparison.OrdinalIgnoreCase);
        _launcherLayer = new CanvasLayer { Name = "LauncherLayer", Layer = 50 };
        AddChild(FrameOrder.Place(_launcherLayer, 200));
        GameRun.HookCloseGuard();
        LinuxAppPlaces places = LinuxAppPlaces.FromEnvironment();
        string here = Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
        // --uninstall wins over the Linux setup screen, which wins over the plain launcher.
        if (_args.ContainsKey("uninstall"))
            ShowLinuxUninstall(places, here);
        else if (LinuxSetupWindow.Wanted(places, here, _args.ContainsKey("linuxsetup"), IsCheckRun))
            ShowLinuxSetup(places, here);
        else OpenLauncher();
        // The launcher screenshot isn't awaited; the capture runs on later frames while startup
        // continues.
        if (_args.TryGetValue("screenshot", out string? shotPath)) TakeScreenshotAndQuit(shotPath);
    }

    private void ShowLinuxSetup(LinuxAppPlaces places, string here)
    {
        LinuxSetupScreen setup = new(places, here);
        ShowStandalone(setup, setup.Window, setup.Window.Panel, () => setup.WindowSize);
        setup.Window.QuitRequested += () => Callable.From(QuitGame).CallDeferred();
        // "Run from here" hands back to the launcher window.
        setup.Window.KeptHere += () => Callable.From(() => { _standaloneWindow = null; setup.QueueFree(); OpenLauncher(); }).CallDeferred();
        ConsoleLog.Print($"launcher: Linux setup offered ({here} isn't installed; menu entry {places.MenuEntry})");
    }

    private void ShowLinuxUninstall(LinuxAppPlaces places, string here)
    {
        List<string> folders = [];
        // The listed games' folders go to the uninstall screen; an unreadable list leaves them out.
        try { folders.AddRange(RunPaths.Sources().List().Select(r => r.Path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { ConsoleLog.Print($"launcher: uninstall: the games list couldn't be read: {ex.Message}"); }
        LinuxUninstallScreen screen = new(places, here, folders);
        ShowStandalone(screen, screen.Window, screen.Window.Panel, () => screen.WindowSize);
        screen.Window.QuitRequested += () => Callable.From(QuitGame).CallDeferred();
        LinuxUninstallPlan plan = screen.Window.Plan;
        ConsoleLog.Print($"launcher: uninstall offered for {plan.Install}{(plan.RefusalLog is null ? "" : " (refused: " + plan.RefusalLog + ")")}; entries {(plan.Entries.Count == 0 ? "none" : string.Join(", ", plan.Entries))}; user data {(plan.UserData.Count == 0 ? "none" : string.Join(", ", plan.UserData))}");
    }

    private void ShowStandalone(Control screen, IStandaloneLauncherWindow window, Control panel, Func<Vector2I> windowSize)
    {
        _standaloneWindow = window;
        _launcherLayer!.AddChild(screen);
        // The window follows the panel's minimum size, scaled by the launcher scale, each time
        // that changes.
        void Fit() => DisplayServer.WindowSetSize((Vector2I)((Vector2)windowSize() * LauncherScale));
        Fit();
        panel.MinimumSizeChanged += Fit;
    }

    private void OpenLauncher()
    {
        if (!EngineWindowFlags())
        {
            // Without a window-size flag, the launcher sizes and places its own window.
            Vector2I usable = StartupWindow.UsableRect(StartupWindow.Screen).Size;
            Vector2I size = (Vector2I)((Vector2)LauncherWindowSize * LauncherScale);
            // Clamped per axis, so a launcher wider than the screen is cut to the usable width
            // while its height is kept.
            size = new Vector2I(Math.Min(size.X, usable.X), Math.Min(size.Y, usable.Y)); // Never larger than the screen's usable area.
            StartupWindow.Place(size);
            Window window = GetWindow();
            // The position is read back after resizing so the window's stored position matches
            // where the display server put it.
            if (window.Size != size) { window.Size = size; window.Position = DisplayServer.WindowGetPosition(); }
            Callable.From(() => ConsoleLog.Print($"launcher: window {DisplayServer.WindowGetSize()}, viewport {GetViewport().GetVisibleRect().Size}")).CallDeferred();
        }
        LauncherWatchdog.Start();
        // A packaged build's menu entry goes stale when its folder moves; each start rewrites this install's entries.
        if (OperatingSystem.IsLinux() && PelbeniaVersion.IsPackaged)
        {
            string here = Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
            foreach (string rewritten in LinuxAppInstall.RefreshEntries(LinuxAppPlaces.FromEnvironment(), here))
                ConsoleLog.Print($"launcher: rewrote {rewritten} (this version's entry)");
        }

        LauncherPaths paths = RunPaths;
        InterfaceText.UseForLauncher(paths);
        _launcher = new LauncherScreen();
        _launcher.Initialize(paths, PelbeniaVersion.IsPackaged || _args.ContainsKey("updatecheck"), !_args.ContainsKey("nodetect"));
        // Mods are built when Play launches the game, unless --nomods or --contentmod.
        _launcher.BuildModsAtPlay = !_args.ContainsKey("nomods") && !_args.ContainsKey("contentmod");
        _launcher.PlayRequested += request => Callable.From(() => PlayFromLauncher(request)).CallDeferred(); // Deferred: don't free the launcher mid-event.
        _launcher.QuitRequested += () => { ConsoleLog.Print("launcher: quitting (its close button, or an update's setup starting)"); QuitGame(); };
        _launcher.RestartRequested += RestartForLanguage;
        _launcherLayer!.AddChild(_launcher);
        ConsoleLog.Print($"launcher: shown (sources {paths.SourcesFile})");
    }

    /// <summary>Play: the chosen game starts in its own process, linked to this launcher, which hides once the
    /// game's window is up and comes back when the game ends (<see cref="GameRun"/>). The game logs beside the
    /// launcher's log, as x-game.log.</summary>
    private void PlayFromLauncher(LauncherScreen.LaunchRequest request)
    {
        var engine = EngineArguments().ToList();
        string engineLog = ProjectSettings.GlobalizePath((string)ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log"));
        string logFile = GameLaunch.LogFile(engine, Path.ChangeExtension(engineLog, null) + "-game.log");
        var link = LauncherLink.Create(OS.GetProcessId());
        var record = request.Record;
        var arguments = GameLaunch.Arguments(engine, _args, request.Game, request.Path, record.ReleaseId, record.Fingerprint,
            record.Differing.Count + record.Missing.Count, link.Directory, logFile,
            CustomUserDirectory ? _args.GetValueOrDefault("userdir") : null);
        // A check run ends the game it started when it quits itself.
        _gameRun = GameRun.Start(OS.GetExecutablePath(), arguments, link, logFile, IsCheckRun);
        // The launcher says the game is starting (the run hides it once the game's window is up), takes
        // the run's end (a failed start or a crash shows its report and log; the lists are rebuilt
        // either way), and shows a crash on the way out once the process has exited.
        var launcher = _launcher!;
        launcher.ShowStarting(request.Game);
        _gameRun.Ended += launcher.GameEnded;
        _gameRun.Exited += (_, crash) => { if (crash is not null) launcher.GameEnded(crash); };
        AddChild(_gameRun);
    }

    private void RestartForLanguage()
    {
        // A check run never restarts, so its exit code and output stay those of the single run.
        if (IsCheckRun) { ConsoleLog.Print("launcher: restart for the language skipped (a check run)"); return; }
        string[] cmdline = OS.GetCmdlineArgs(), user = OS.GetCmdlineUserArgs();
        // The same command line again, the user arguments after the separator.
        string[] restart = user.Length == 0 ? cmdline : [.. cmdline, "--", .. user];
        OS.SetRestartOnExit(true, restart);
        ConsoleLog.Print($"launcher: restarting ({string.Join(' ', restart)})");
        QuitGame();
    }

    private ModPatcher? OpenMods()
    {
        string[] checkedRoots = [ProjectSettings.GlobalizePath("res://"), AppContext.BaseDirectory];
        RunModsRequest request = RunMods.Request(_install!.Game, _install.RootPath, checkedRoots, _args, IsCheckRun);
        RunModsList resolution = RunMods.Resolve(request, ConsoleLog.Print);
        ConsoleLog.Print(RunMods.Describe(resolution));
        WatchWorkshopDownloads(request);
        string fingerprint = TslPatchCache.InstallFingerprint(
            _install, resolution.Release(_args.GetValueOrDefault("inplace")), _args.ContainsKey("installoverride"));
        RunModsStart start = RunMods.Start(_install, resolution, fingerprint, ConsoleLog.Print, null, RunModLocks);
        _modsLeftOut = start.LeftOut;
        _modRequires = start.Requires;
        return start.Patcher;
    }
}
