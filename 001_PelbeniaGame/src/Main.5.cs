using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Pelbenia.Core;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Platform;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Pelbenia.Game;

/// <summary>
/// Loads game data from a user-selected install folder, builds the placeholder
/// scene, and spawns the player with the movement controls overlay.
/// </summary>
public partial class Main : Node3D
{
    private void SpawnPlayer(LoadedArea area, TransitionLink? arrival, Scenario? scenario = null,
        SaveLoadPlan? savePlan = null)
    {
        // An unknown or missing class name gives null: appearance falls back to class 0, while the
        // creature is built with null.
        var playerClass = scenario != null
            ? scenario.PlayerClass
            : _args.GetValueOrDefault("player-class")?.ToLowerInvariant() switch
            {
                "soldier" => 0,
                "scout" => 1,
                "scoundrel" => 2,
                "guardian" => 3,
                "consular" => 4,
                "sentinel" => 5,
                _ => (int?)null
            };
        // A portrait argument that does not parse falls back to DefaultPlayerPortrait. A
        // scenario's portrait wins over the argument.
        var portrait = scenario?.Player.Portrait
            ?? (int.TryParse(_args.GetValueOrDefault("player-portrait"), out var requested)
                ? requested : DefaultPlayerPortrait);
        var appearance = scenario?.Player.Appearance
            ?? (int.TryParse(_args.GetValueOrDefault("player-appearance"), out var override_) ? override_
                : ObjectAppearance.PlayerAppearance(area.World.Data, portrait, playerClass ?? 0));

        // The player is an ordinary creature on the area's walkmesh.
        // Restored players keep their own stats, inventory and progression.
        var state = area.World.Campaign.Player;
        // A restored player is rebuilt from its saved state, so the appearance worked out above is
        // used only for a new player and the warning.
        var player = state != null
            ? AreaPopulator.RestorePlayer(area.World, state)
            : AreaPopulator.Player(area.World, appearance, "Player", playerClass);
        scenario?.ApplyToPlayer(area.World, player);
        // Runs after the scenario is applied, so the argument wins over the scenario. The value is
        // clamped: 150 becomes 100, and -5 becomes 0.
        if (int.TryParse(_args.GetValueOrDefault("player-alignment"), out var alignment))
            player.GoodEvil = Math.Clamp(alignment, 0, 100);
        var creature = area.Loader.CreateCreature(player);
        // Without a model the player gets no controller, camera or placement, and the rest of the
        // spawn is skipped.
        if (creature == null)
        {
            GD.PushWarning($"Player appearance {appearance} has no model.");
            return;
        }

        creature.Visual.Name = "Player";
        creature.Visual.FirstClipFromRest = true;
        area.Root.AddChild(FrameOrder.Place(area.Loader.WrapForCulling(player, creature.Visual), 1090));

        // A module transition or the requested command-line spawn places the player.
        System.Numerics.Vector2? spawn = null;
        float? spawnFacing = null;
        // Remove consumes the argument, so the spawn places only the first area entered without a
        // transition. With an arrival, the argument stays for later.
        if (arrival == null && _args.Remove("spawn", out var position))
        {
            // float.Parse throws on a part that is not a number. For "12.5,-3,90" the spawn is
            // (12.5, -3), facing 90° or π/2 radians. A single value sets nothing.
            var parts = position.Split(',').Select(s =>
                    float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (parts is [_, _, ..])
            {
                spawn = new System.Numerics.Vector2(parts[0], parts[1]);
                if (parts.Length >= 3)
                    spawnFacing = Mathf.DegToRad(parts[2]);
            }
        }

        // A save's player keeps the position and orientation the save recorded.
        var start = savePlan != null
            ? PlayerStart.Saved(player)
            : PlayerStart.Fresh(area.Module, arrival?.TargetTag, spawn, spawnFacing);
        // Resolve sees the entry facing, then the build facing is put back. The player is placed
        // as it enters but keeps the facing it was built with.
        var buildFacing = start.BuildFacing ?? player.Facing;
        player.Facing = start.EntryFacing ?? buildFacing;
        var (placed, feetY) = start.Resolve(area.World, player);
        player.Facing = buildFacing;

        // Pausable, so the controller stops while the tree is paused.
        _player = new PlayerController { Name = "PlayerController", ProcessMode = ProcessModeEnum.Pausable };
        AddChild(FrameOrder.Place(_player, 1310));

        // The camera follows the area's camera style.
        var cameraStyle = CameraStyle.Load(area.World.Data, area.Area.CameraStyle);
        _cameras.AttachArea(area, cameraStyle, _inputGates);
        // Keys and style are set before Initialize.
        _player.Keys = _cameras.Orbit.Keys;
        _player.Style = cameraStyle;
        _player.Initialize(creature, player, area.Walkmesh, _cameras.Orbit, placed, feetY);
        // A saved game's world state lands on the rebuilt scene.
        if (savePlan != null)
            SaveLoading.BuildPlayer(area.World, player, savePlan);
        else
            area.World.BuildArrivingPlayer(player, start);

        // Remove consumes autorun, so the steps are queued for the first spawn only.
        if (_args.Remove("autorun", out var autorun))
        {
            // Each step is "value,x,y". With fewer than three values the direction is (0, 1). For
            // example, "2,1,0;1.5" queues ((1,0), 2) and then ((0,1), 1.5). Empty steps are
            // dropped, and a part that is not a number throws.
            foreach (var step in autorun.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var values = step.Split(',').Select(s =>
                    float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                _player.ScriptedInput.Add((
                    values.Length >= 3 ? new Vector2(values[1], values[2]) : new Vector2(0, 1),
                    values[0]));
            }

            _player.TraceDrive = true;
        }

        // The log says "fallback: entry" when the arrival's target tag is empty or names no
        // waypoint in the area.
        var tpl = arrival != null && arrival.TargetTag.Length > 0
                  && area.World.GetWaypointByTag(arrival.TargetTag) != null;
        ConsoleLog.Print($"spawned in {area.ModuleName} at {placed}"
                         + (arrival == null ? "" : $" via {arrival.TargetTag}"
                                                   + (tpl ? "" : " (fallback: entry)")));
    }

    /// <summary>The frame-buffer glow switch: the explicit <c>framebuffer</c> argument or the install's setting.</summary>
    private bool FrameBufferGlowEnabled() =>
        _args.TryGetValue("framebuffer", out var requested) && int.TryParse(requested, out var step)
            ? step != 0
            : GraphicsOptions.Load(_data.Options).FrameBuffer;

    /// <summary>The effective shadow level for this run: the raw <c>shadowquality</c> level, else the
    /// <c>shadows</c>/<c>softshadows</c> steps over the game's settings, with the <c>shadowstyle</c>
    /// selector choosing the style.</summary>
    private ShadowsLevel ShadowsLevelOption
    {
        get
        {
            // once the run's fallback dropped the shadow arguments, the settings rule.
            if (_shadowArgsDropped)
                return _data!.Options.Graphics.ShadowsLevel;
            if (_args.TryGetValue("shadowquality", out var quality) && ShadowsLevels.Parse(quality) is { } level)
                return level;
            var graphic = _data!.Options.Graphics;
            // A non-integer value falls back to the setting, the same as a missing one.
            var shadows = _args.TryGetValue("shadows", out var shadowsRaw) && int.TryParse(shadowsRaw, out var a)
                ? a != 0
                : graphic.Shadows;
            var soft = _args.TryGetValue("softshadows", out var softRaw) && int.TryParse(softRaw, out var s)
                ? s != 0
                : graphic.SoftShadows;
            if (!_args.TryGetValue("shadowstyle", out var styleRaw))
                return ShadowsLevels.From(shadows, soft, _data.Options.Pelbenia.ShadowStyle);
            // With shadowstyle given, any value other than "pelbenia" (any case) picks soft or hard.
            // Shadows off wins over every style.
            var pelbeniaStyle = styleRaw.Equals("pelbenia", StringComparison.OrdinalIgnoreCase);
            return !shadows ? ShadowsLevel.Off
                : pelbeniaStyle ? ShadowsLevel.Pelbenia
                : soft ? ShadowsLevel.Soft
                : ShadowsLevel.Hard;
        }
    }

    /// <summary>The dev-strip label for the interaction target: its tag and name, or "none".</summary>
    internal static string DescribeTarget(Interactable? target) =>
        target == null ? "none"
        : target.Tag + " (" + target.Name + ")";

    private async Task TakeScreenshotAndQuit(string path)
    {
        // Let the scene settle before capturing the frame; when a command list drives a check run,
        // wait for it to finish first.
        var waitsLeft = 0;
        // Waits while there is no player controller, scripted input is left, a passive dialogue
        // runs, or a launcher arrival has not settled. With waitsLeft at zero the first test of
        // the counter is always true, so only these four conditions end the wait.
        while ((_player == null
                || _player.ScriptedInput is { Count: > 0 }
                || _player.PassiveDialogueActive
                || this.ScreenshotWaitsForArrival())
               && (waitsLeft == 0 || waitsLeft-- > 0))
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (path != "")
        {
            R.CheckFrame.Screenshot(_area?.World.Camera, Pelbenia.Game.Platform.NativeWindow.Size(),
                new Pelbenia.Core.Platform.NativePath(path));
            // Frame buffers and particle systems may ask to stay live until a given tick. This
            // holds for at most 40 frames, so a value that keeps moving cannot stall the capture.
            int holdsLeft = 40;
            while ((FrameBuffers.LiveUntil > Time.GetTicksMsec() || ParticleSystems.LiveUntil > Time.GetTicksMsec())
                   && holdsLeft-- > 0)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The capture waits past two frame starts and one finished draw, so the grabbed
            // texture holds a frame drawn after the holds above.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePreDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePreDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = GetViewport().GetTexture().GetImage();
            var error = img.SavePng(path);
            ConsoleLog.Print(error == Error.Ok ? $"screenshot: saved {path}" : $"screenshot: save failed ({error})");
        }

        var profile = (_data?.UsesInstallSaves == true) ? _data.InputProfile : null;
        if (profile != null && profile.Paths.Count > 0 && profile.Bindings.Count > 0 && profile.Touched())
            ConsoleLog.Print($"keymap: unsaved edits on the input profile ({profile.Length} bytes): written back");
        // The exit code is 0 whether or not the PNG was saved; a failed save shows only in the
        // log.
        GetTree().Quit(0);
    }

    /// <summary>True while a launcher arrival has not settled: not yet arrived or started, the world still
    /// loading, a fade set, or a conversation fade running. The screenshot and the quit wait for it.</summary>
    private bool ScreenshotWaitsForArrival() =>
        _arrival is { } arrival && (!arrival.Arrived || !_worldStarted
                                               || _area?.World.Loading == true || _fade.Duration > 0f
                                               || _area?.World.Conversation is { } conversation
                                               && conversation.Fade.IsRunning(conversation.FadeElapsed));

    /// <summary>Captures the window's rendered frame to a PNG. A Godot path stays as it is; any other path
    /// is made absolute and its folder created.</summary>
    internal Error SaveScreenshot(string path, Rect2I? region = null)
    {
        var resolved = path.Contains("://", StringComparison.Ordinal) ? path : Path.GetFullPath(path);
        // a plain capture may target a folder of its own: create the parent up front.
        if (!resolved.Contains("://", StringComparison.Ordinal)
            && Path.GetDirectoryName(resolved) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        using var image = GetViewport().GetTexture().GetImage();
        if (region is not { } area)
            return image.SavePng(resolved);
        // The region is clipped to the image. On 1920×1080, (1800,1000,300,200) becomes
        // (1800,1000,120,80). An empty result writes nothing, though the folder may already exist.
        var clipped = area.Intersection(new Rect2I(Vector2I.Zero, image.GetSize()));
        if (clipped.Size.X <= 0 || clipped.Size.Y <= 0)
            return Error.ParameterRangeError;
        using var cropped = image.GetRegion(clipped);
        return cropped.SavePng(resolved);
    }

    // ---------------- launcher sessions ----------------

    /// <summary>True for a check run: a screenshot, a probe, a command list or a timed quit.</summary>
    internal bool IsCheckRun => _args.ContainsKey("screenshot")
                                || _args.ContainsKey("probe") || _args.ContainsKey("control")
                                || _args.ContainsKey("quitafter");

    /// <summary>True for a player's run: a release build that is neither a debug, a check nor a console run.</summary>
    private bool UsePlayerConsole =>
        !OS.IsDebugBuild() && !_args.ContainsKey("debug") && !IsCheckRun && !_args.ContainsKey("console");

    /// <summary>True for a check run that was not asked to keep its window in front (<c>foreground</c>).</summary>
    private bool IsBackgroundRun => IsCheckRun && !_args.ContainsKey("foreground");

    /// <summary>Quits a check run with exit code 2, naming what failed. Anything but a check run
    /// returns false.</summary>
    private bool QuitCheckRun(string error)
    {
        if (!IsCheckRun)
            return false;
        GD.PushError("check run: " + error);
        ConsoleLog.Print("check run: quitting (exit 2): " + error);
        // The flush waits up to 2000 ms so the error reaches the log before the process ends.
        ConsoleLog.Flush(2000);
        // Godot quits at the end of the current frame, so a caller seeing true should stop its own
        // work.
        GetTree().Quit(2);
        return true;
    }

    /// <summary>True when a Pelbenia launcher should start this run instead: always for
    /// <c>uninstall</c>, otherwise unless the game path is in the environment or the run names its content
    /// by a dev switch of its own.</summary>
    private bool WantsLauncher => _args.ContainsKey("uninstall") ||
                                  string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELBENIA_GAME_PATH")) &&
                                  !DevRunOptions.Any(_args.ContainsKey);

    /// <summary>Ends a run that has no launcher to hand off to: a check, hidden or headless run just quits;
    /// any other run shows the reason in a message box first, in the launcher's language.</summary>
    private void NoLauncher(Func<string> reasonText)
    {
        // The log gets the English text. The message box gets the launcher's language, set up just
        // before reasonText is called again.
        ConsoleLog.Print("launcher: none to hand off to, quitting: " + Strings.InEnglish(reasonText));
        if (IsCheckRun || _args.ContainsKey("hidden")
            || DisplayServer.GetName() == "headless")
        {
            ConsoleLog.Print("launcher: no message box (a check, hidden or headless run)");
            EndWithoutGame(1);
            return;
        }
        InterfaceText.UseForLauncher(RunPaths);
        var text = reasonText();
        // Only builds without the "template" feature, meaning runs outside an exported game, add
        // the dev hint.
        OS.Alert(OS.HasFeature("template")
            ? text
            : text + "\n\nA dev run: pass -- --game-path=<install dir>, or start the launcher with "
              + "dotnet run --project src/Pelbenia.Launcher.", "Pelbenia");
        EndWithoutGame(1);
    }

    /// <summary>Ends the run without starting the game: the window preload stops, the run counts as handed
    /// off, processing stops and the tree quits with the given code.</summary>
    private void EndWithoutGame(int exitCode)
    {
        WindowPreload.Enabled = false;
        _handedOff = true;
        // Processing and input stop so nothing runs between the quit request and the end of the
        // frame.
        SetProcess(false);
        SetProcessInput(false);
        SetProcessUnhandledInput(false);
        GetTree().Quit(exitCode);
    }

    /// <summary>True when the engine's arguments name the window's size themselves.</summary>
    private static bool EngineWindowFlags()
    {
        // Only the part before the first '=' is compared, so "--flag=value" matches by its name.
        return EngineArguments().Any(a => WindowSizeFlags.Contains(a.Split('=', 2)[0]));
    }

    /// <summary>The engine's own command-line arguments.</summary>
    private static IEnumerable<string> EngineArguments() => ProcessArguments.Engine();

    /// <summary>Resolves and starts this run's mods: the request, the resolved list (described in the log),
    /// the Workshop watch and the patcher, keeping what was left out and what is required.</summary>
    private ModPatcher OpenMods()
    {
        var request = RunMods.Request(_install!.Game, _install.RootPath, ModSearchFrom, _args, IsCheckRun);
        var list = RunMods.Resolve(request, ConsoleLog.Print);
        ConsoleLog.Print(RunMods.Describe(list));
        WatchWorkshopDownloads(request);
        // The fingerprint changes with the in-place release and with installoverride.
        var fingerprint = Pelbenia.Core.Mods.TslPatcher.TslPatchCache.InstallFingerprint(_install,
            list.Release(_args.GetValueOrDefault("inplace")), _args.ContainsKey("installoverride"));
        var started = RunMods.Start(_install, list, fingerprint, ConsoleLog.Print, null, RunModLocks);
        _modsLeftOut = started.LeftOut;
        _modRequires = started.Requires;
        return started.Patcher;
    }

    /// <summary>A Workshop pass during play: the mods the run found mid-download are watched for, each
    /// complete one reported through the area's feedback.</summary>
    private void WatchWorkshopDownloads(RunModsRequest request)
    {
        var snapshot = request.Workshop;
        // Nothing is watched unless the Workshop snapshot has pending downloads.
        if (snapshot?.Pending is not { Count: > 0 } pending)
            return;
        var library = WorkshopLibrary.ForRun(request.Game, request.InstallRoot, _args.GetValueOrDefault("workshoplibrary"), IsCheckRun);
        if (library == null)
            return;
        // An install not listed among the sources uses fresh mod settings.
        var cache = request.Paths.Sources().List().FirstOrDefault(r => r.Game == request.Game && GameSources.SameFolder(r.Path, request.InstallRoot))?.Mods ?? new ModSettings();
        var names = Pelbenia.Game.Workshop.WorkshopDownloadNotice.ToWatch(snapshot, cache);
        if (names.Count == 0)
            return;
        var record = WorkshopRecord.Load(request.Paths.WorkshopFile);
        AddChild(FrameOrder.Place(new Pelbenia.Game.Workshop.WorkshopDownloadNotice(library, snapshot, names, record,
            text => _area?.World.Feedback(text, false)), 298));
        ConsoleLog.Print("workshop: watching " + string.Join(", ", names) + " for downloads during play");
    }

    /// <summary>The known install of the second game, from the run's <c>tsl-path</c> argument.</summary>
    private string? KnownTslInstall(GameKind game) => RunMods.KnownTslInstall(game, _args.GetValueOrDefault("tsl-path"), RunPaths);

    private IReadOnlyList<string> KnownTslWorkshop(string tslPath) =>
        RunMods.KnownTslWorkshop(tslPath, ModSearchFrom, _args, IsCheckRun);

    /// <summary>The folders searched for mods: the project root and the application's base directory.</summary>
    private static string[] ModSearchFrom =>
        [ProjectSettings.GlobalizePath("res://"), AppContext.BaseDirectory];

    /// <summary>True when <c>userdir</c> names a custom user directory.</summary>
    private bool CustomUserDirectory =>
        LauncherPaths.IsCustomUserDirectory(_args.GetValueOrDefault("userdir"));

    /// <summary>Where this run's save and preference files lie, following <c>userdir</c>.</summary>
    private LauncherPaths RunPaths => LauncherPaths.ForRun(_args.GetValueOrDefault("userdir"));

    /// <summary>Opens the launcher link named by <c>from-launcher</c> and signals the launcher once the
    /// startup window shows.</summary>
    private void OpenLauncherLink()
    {
        // An empty from-launcher value counts as absent.
        if (!_args.TryGetValue("from-launcher", out var path) || path.Length == 0)
            return;
        _launcherSession = true;
        _link = LauncherLink.Open(path);
        // The handler captures this link, so it signals this link even if _link is replaced later.
        // Each call adds one more handler.
        var link = _link;
        StartupWindow.Shown += () =>
        {
            NativeWindow.Activate();
            link.Signal(LauncherSignal.AtOptions);
        };
    }

    /// <summary>The game the launcher picked (<c>game</c>) and the install's fingerprint
    /// (<c>installprint</c>), logging the launcher's verification and release notices.</summary>
    private (GameKind? Game, InstallFingerprint? Fingerprint) LauncherGameChoice()
    {
        // Matched ignoring case; an unknown name gives null.
        GameKind? game = _args.TryGetValue("game", out var requested) && Enum.TryParse<GameKind>(requested, true, out var picked)
            ? picked : null;
        if (_args.TryGetValue("unverified", out var unverified) && unverified.Length > 0)
            ConsoleLog.Print("install: warning: unverified installation, the launcher found " + unverified +
                             " changed or missing release files (installer.md \"Verification\")");
        var fingerprint = InstallFingerprint.Parse(_args.GetValueOrDefault("installprint"));
        // An inplace notice takes the place of the from-launcher one.
        if (_args.TryGetValue("inplace", out var inPlace) && inPlace.Length > 0)
            ConsoleLog.Print("install: " + inPlace + ", read as it is" + (fingerprint is null ? "" : " (" + fingerprint.Describe() + ")"));
        else if (_args.ContainsKey("from-launcher"))
            ConsoleLog.Print("install: unrecognised release, read as it is" + (fingerprint is null ? "" : " (" + fingerprint.Describe() + ")"));
        return (game, fingerprint);
    }

    /// <summary>Hands the run back to the launcher: lets it come to the foreground, signals that the game is
    /// done and quits with the given code once the launcher answered.</summary>
    internal void LeaveToLauncher(LauncherLink link, int exitCode = 0)
    {
        // A second call returns at once, so only one frame handler is added and GameDone is
        // signalled only once.
        if (_leaving)
            return;
        _leaving = true;
        // let the launcher show itself in front
        if (link.LauncherProcessId is { } launcher)
            NativeWindow.AllowForeground(launcher);
        var start = Time.GetTicksMsec();
        var told = link.Signal(LauncherSignal.GameDone);
        ConsoleLog.Print(told ? "launcher: leaving; the launcher shows itself" : "launcher: leaving; the launcher is gone");
        // This handler runs every frame until one rule holds, timed from the GameDone signal: the
        // launcher answered Height and 500 ms passed, a quitafter run reached 30 s, the launcher
        // is Gone after 9 s, or there is still no answer after 1 s.
        GetTree().ProcessFrame += () =>
        {
            bool done = (link.ReadProceed() == LauncherProceed.Height && Time.GetTicksMsec() - start > 500)
                        || (_args.ContainsKey("quitafter") && Time.GetTicksMsec() - start > 30000)
                        || (link.ReadProceed() == LauncherProceed.Gone && Time.GetTicksMsec() - start > 9000)
                        || (link.ReadProceed() == LauncherProceed.None && Time.GetTicksMsec() - start > 1000);
            if (!done)
                return;
            // The link is disposed before the quit request, once one of the rules above has held.
            link.Dispose();
            GetTree().Quit(exitCode);
        };
    }

    // ---------------- arrival loading ----------------

    /// <summary>True while the launcher's prepared arrival has not yet started the world.</summary>
    private bool WorldNotStarted => _arrival != null && !_worldStarted;

    // ---------------- loading screen ----------------

    /// <summary>The module's load-screen texture: its 2DA row's <c>bmpresref</c>, the conventional
    /// <c>load_&lt;module&gt;</c> and then the table's <c>default</c> row.</summary>
    internal Texture2D? LoadScreenTexture(string module) => LoadScreenTexture(module, out _);

    /// <summary>As above, also giving back the lower-case name of the texture found, or null.</summary>
    internal Texture2D? LoadScreenTexture(string module, out string? name)
    {
        name = null;
        if (_data == null)
            return null;
        _loadResources ??= new GuiResources(_data, new UiIcons(_data.Resources));
        var table = _data.Get2DA("loadscreens");
        string? rowReference = null, defaultReference = null;
        // Labels match ignoring case. If several rows match, the last one wins.
        for (var row = 0; row < table.RowCount; row++)
        {
            var label = table.RowLabels[row];
            if (label.Equals(module, StringComparison.OrdinalIgnoreCase))
                rowReference = table.GetString(row, "bmpresref");
            else if (label.Equals("default", StringComparison.OrdinalIgnoreCase))
                defaultReference = table.GetString(row, "bmpresref");
        }
        // Tried in this order: the module's row, load_<module>, then the default row. Empty
        // references are skipped.
        foreach (var reference in new[] { rowReference, "load_" + module, defaultReference })
        {
            if (reference is not { Length: > 0 })
                continue;
            if (_loadResources.Texture(reference) is { } texture)
            {
                name = reference.ToLowerInvariant();
                return texture;
            }
        }
        return null;
    }

    /// <summary>Creates the loading screen on first use, with <c>-- --loadshot=idx,name</c> and
    /// <c>-- --saveshot=idx,name</c> captures.</summary>
    internal LoadingScreen EnsureLoadingScreen()
    {
        // Created once, and only after _data is set; until then the field is returned as it is.
        if (_loadingScreen == null && _data != null)
        {
            _loadResources ??= new GuiResources(_data, new UiIcons(_data.Resources));
            // Always, so the screen keeps running while the tree is paused.
            _loadingScreen = new LoadingScreen { Name = "LoadingScreen", ProcessMode = ProcessModeEnum.Always };
            AddChild(FrameOrder.Place(_loadingScreen, 270));
            _loadingScreen.Initialize(_data, _loadResources);
            _loadingScreen.ParseTokens = text => _area?.World.SubstituteTokens(text);
            // Split into two parts, so "3,intro,b" gives row 3 and the name "intro,b". A spec with
            // no comma or a non-integer row is ignored.
            if (_args.TryGetValue("loadshot", out var spec) && spec.Split(',', 2) is [var rowText, var nameText]
                && int.TryParse(rowText, out var row))
                _loadingScreen.Shot = (row, nameText);
            if (_args.TryGetValue("saveshot", out var saveSpec) && saveSpec.Split(',', 2) is [var saveRowText, var saveName]
                && int.TryParse(saveRowText, out var saveRow))
                _loadingScreen.SaveShot = (saveRow, saveName);
        }
        return _loadingScreen;
    }

    /// <summary>Runs the action once the opening logos are gone; a running pipeline queue reports its
    /// progress, finishes the menu keys unless the mode is <c>newgame</c>, and pauses.</summary>
    private void AfterLogos(Action then)
    {
        if (_pipelineQueue is { Running: true } queue)
        {
            var wait = queue.EstimateSecondsLeft();
            ConsoleLog.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"pipeline queue: after the logos {queue.Total - queue.Made} of {queue.Total} "
                + $"stand-ins left, {(wait is { } run ? $"~{run:0.0} s at this run's rate" : "no rate measured")}"
                + $"{(queue.Warm ? ", a warm pass" : "")}; the previews' keys {(queue.MenuKeysLeft ? "left" : "made")} "
                + $"(mode {PipelineQueue.MenuKeysMode})"));
            // In newgame mode the menu keys are left to finish later.
            if (PipelineQueue.MenuKeysMode != "newgame")
                queue.FinishMenuKeys("the logos' end");
            queue.Paused = true;
        }
        then();
    }

    /// <summary>Hands the music to the loading screen to hold while it waits; returns the music.</summary>
    private AudioStreamPlayer? HoldForLoad(AudioStreamPlayer? music)
    {
        // No music is held while no loading screen exists, that is, before _data is set.
        if (music != null)
            EnsureLoadingScreen()?.HoldMusic(music, false);
        return music;
    }
}
