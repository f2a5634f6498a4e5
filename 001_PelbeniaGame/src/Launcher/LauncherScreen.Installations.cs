/*
 * Finds game installations, checks each candidate folder, draws the setup cards, and starts a game
 * once any mods are built. RefreshAsync scans on a background task and fills the shared _detected
 * and _checks. RebuildLists then redraws the card for the installation in use and the list of
 * others, using ChosenRow and InstallRow, which are laid out by Card, StatusLine and TitlePath.
 * UseFolder adds a hand-picked folder to _picked and checks it right away. Launch saves the last
 * game and closes the panels, then BuildThenPlay either raises PlayRequested or runs the mod build
 * first, with BuildModsThenPlayAsync reporting failures, renumbering or a hold in the task lane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.TslPatcher;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    /// Looks the computer over and checks each install against its release
    /// fingerprint. The work sits in Task.Run so the banner is there right
    /// away.
    async Task RefreshAsync()
    {
        // A second call while a scan runs returns at once. The flag is cleared in finally, so a
        // failed scan doesn't block later ones.
        if (_detecting)
        {
            return;
        }
        _detecting = true;
        // Rebuilding now, with _detecting set, shows the looking note in an empty list while the
        // scan runs.
        RebuildLists();
        try
        {
            // Gathered before Task.Run from the hand-picked folders plus saved sources whose
            // folder still exists.
            var folders = _picked
                .Concat(_paths.Sources().List().Select(record => record.Path)
                    .Where(Directory.Exists))
                .ToList();
            // Copied to a local so the background lambda reads the value as it was when the scan
            // started.
            var detect = _detect;
            var (detected, checks) = await Task.Run(() =>
            {
                var detected = detect ? new InstallDetector().Detect() : [];
                // Keys ignore case, and Distinct uses the same comparer, so a folder found by
                // detection and also picked by hand is checked once.
                var checks = new Dictionary<string, InstallCheck>(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in detected.Select(d => d.Path).Concat(folders).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    checks[folder] = InstallCheck.Run(folder);
                }
                return (detected, checks);
            });
            // The fields change only after the whole scan returns, so a scan that throws leaves
            // the earlier results in place.
            _detected = detected;
            // Cleared and refilled, so a check for any folder this scan didn't cover is dropped,
            // including one written by UseFolder.
            _checks.Clear();
            foreach (var (folder, check) in checks)
            {
                _checks[folder] = check;
            }
            // With two installs the text reads "found 2 installations: " followed by each game,
            // source and path, joined with commas. With none it ends after "installations".
            Status($"found {detected.Count} installation{(detected.Count == 1 ? "" : "s")}"
                + (detected.Count == 0
                    ? ""
                    : ": " + string.Join(", ", detected.Select(d => $"{d.Game} ({d.Source}) {d.Path}"))), true);
        }
        catch (Exception e)
        {
            Status("couldn't look for installations: " + e.Message, true);
        }
        finally
        {
            _detecting = false;
            // Set even when the scan failed.
            _detectedOnce = true;
            // The screen can be freed during the await, and its nodes must not be touched after
            // that.
            if (IsInstanceValid(this))
            {
                RebuildLists();
                foreach (var kind in _panels.Keys)
                {
                    // Not awaited, so each panel's art updates on its own.
                    UpdateArtAsync(kind);
                }
            }
        }
    }

    /// The installation in use and the others found, built again.
    void RebuildLists()
    {
        // Drops the lookup names that ChosenRow and InstallRow register, so none of them points at
        // a row about to be freed. ToList copies the keys first, because removing while
        // enumerating the dictionary would throw.
        foreach (var name in _named.Keys
                     .Where(k => k.StartsWith("Chosen", StringComparison.Ordinal)
                         || k.StartsWith("Install", StringComparison.Ordinal))
                     .ToList())
        {
            _named.Remove(name);
        }
        foreach (var list in new Container[] { _chosenList, _installList })
        {
            foreach (var child in list.GetChildren())
            {
                // Removed before QueueFree so the lists lay out without the old rows at once,
                // since freeing waits for the end of the frame.
                list.RemoveChild(child);
                child.QueueFree();
            }
        }

        _shownChosen = Chosen(_game);
        if (_shownChosen != null)
        {
            _chosenList.AddChild(ChosenRow(_shownChosen));
        }
        _chosenSection.Visible = _shownChosen != null;
        RebuildConfig(_shownChosen);
        // The current game's detected installs, plus any hand-picked folder whose check names this
        // game and that isn't listed yet. A picked folder with no check, or checked as another
        // game, is left out.
        var installs = _detected.Where(d => d.Game == _game).ToList();
        foreach (var folder in _picked)
        {
            if (!installs.Any(d => SamePath(d.Path, folder))
                && _checks.GetValueOrDefault(folder)?.Game == _game)
            {
                installs.Add(new DetectedInstall(_game, InstallSource.Folder, folder));
            }
        }
        var inUse = _shownChosen;
        if (inUse != null)
        {
            // The install in use has its own card, so it's taken out of the others by path.
            installs.RemoveAll(d => SamePath(d.Path, inUse.Path));
        }
        // The check is null for a folder that has no entry. InstallRow shows such a row as still
        // checking.
        _shownInstalls = installs.Select(d => (d, _checks.GetValueOrDefault(d.Path))).ToList();
        _installHeading.Text = (_shownChosen == null
            ? Strings.T("launcher.setup.detected")
            : Strings.T("launcher.setup.others")).ToUpperInvariant();
        // Hidden only when an install is in use and there are no others. With none in use it stays
        // up, to show the empty note.
        _installSection.Visible = _shownChosen == null || _shownInstalls.Count > 0;
        if (_shownInstalls.Count == 0)
        {
            _installList.AddChild(EmptyNote(_detecting
                ? Strings.T("launcher.setup.looking")
                : Strings.T("launcher.setup.none_found")));
        }
        for (var i = 0; i < _shownInstalls.Count; i++)
        {
            _installList.AddChild(InstallRow(_shownInstalls[i].Install, _shownInstalls[i].Check, i));
        }
        UpdatePanels();
        _fitFrames = 2;
    }

    /// The installation in use is taller when it has something to settle.
    Control ChosenRow(GameSourceRecord record)
    {
        var (row, body, actions) = Card("folder");
        body.AddChild(TitlePath(record.Path));
        // Null when this path has no check in _checks.
        var check = _checks.GetValueOrDefault(record.Path);
        // Unrecognised takes precedence over Modified, so the card shows one status line.
        if (record.Unrecognised)
        {
            body.AddChild(StatusLine(InstallStatus.UnrecognisedSummary, LauncherTheme.Warn, "warning"));
        }
        else if (record.Modified)
        {
            // For example, 3 differing files, 2 added and 1 missing pass Modified(5, 1).
            body.AddChild(StatusLine(InstallStatus.Modified(
                record.Differing.Count + record.Added, record.Missing.Count), LauncherTheme.Warn, "warning"));
        }
        else
        {
            body.AddChild(StatusLine(Strings.T("launcher.setup.validated"), LauncherTheme.Good, "checkmark_circle"));
        }
        // Each patch in the fingerprint gets its own info line. A record with no fingerprint gets
        // none.
        foreach (var patch in record.Fingerprint?.Patches ?? [])
        {
            body.AddChild(StatusLine(KnownPatches.FoundLine(patch), LauncherTheme.Warn, "info"));
        }
        // Saying the same patch in two places sounds like a bug, not safety:
        // whichever lane names a patch this install already has says so.
        foreach (var overlap in KnownPatches.Duplicates(record.Fingerprint?.Patches ?? [], record.Mods))
        {
            body.AddChild(Named(StatusLine(overlap, LauncherTheme.Warn, "warning"), "Chosen.Duplicate"));
        }
        if (record.Modified)
        {
            body.AddChild(LauncherTheme.Label(
                $"{InstallStatus.PlayedAsItIs} {InstallStatus.RepairHint(record.SourceKind, record.Game)}",
                13, LauncherTheme.Muted, wrap: true));
        }
        // The files button shows for a modified record, or when the check found a closest release
        // and any file doesn't match it.
        if (record.Modified || (check?.Closest != null && check.Files.Any(f => f.Status != FileStatus.Match)))
        {
            var files = Named(LauncherTheme.IconButton(Strings.T("launcher.setup.files"), "document", 16),
                "Chosen.Files");
            files.TooltipText = Strings.T("launcher.setup.files_tooltip_chosen");
            // Looks the check up at press time rather than using the one above, so the button sees
            // the results of a later scan.
            files.Pressed += () => OpenFiles(_checks.GetValueOrDefault(record.Path), record);
            actions.AddChild(files);
        }
        var steamLaunchOn = ShowsSteamLaunch(record) && IsSteamLaunchOn(record.Game, record.Path);
        var forget = Named(LauncherTheme.IconButton(Strings.T("launcher.setup.forget"), "delete", 16),
            "Chosen.Forget");
        forget.TooltipText = Strings.T("launcher.setup.forget_tooltip");
        forget.Pressed += () => Forget(record.Path);
        actions.AddChild(forget);
        return row;
    }

    /// <summary>
    /// Falls back to Godot's OS.ShellOpen when the portable open returns false, and logs the folder
    /// either way.
    /// </summary>
    void OpenInstallFolder(string folder)
    {
        // A portable setup opens the folder its own way first.
        if (!PortableMode.TryShellOpen(folder))
        {
            OS.ShellOpen(folder);
        }
        ConsoleLog.Print("launcher: opened " + folder);
    }

    /// <summary>
    /// The index keeps node names apart: the third row's button is named "Install2.Use".
    /// </summary>
    Control InstallRow(DetectedInstall install, InstallCheck check, int index)
    {
        var (row, body, actions) = Card("folder");
        body.AddChild(TitlePath(install.Path));
        // A null check means the folder hasn't been checked yet, and the row says so in muted
        // text.
        var status = check == null ? null : InstallStatus.Of(check);
        var summary = status == null
            ? Strings.T("launcher.setup.checking")
            : status.Summary;
        // Every state not listed here, including any added later, shows as bad.
        var color = status == null ? LauncherTheme.Muted : status.State switch
        {
            InstallState.Vanilla => LauncherTheme.Good,
            InstallState.Changed or InstallState.Modded => LauncherTheme.Warn,
            InstallState.Unknown => LauncherTheme.Warn,
            _ => LauncherTheme.Bad
        };
        // The icon follows the colour. Unknown is drawn with the warn colour, so it gets the
        // warning icon.
        var icon = status == null ? "arrow_sync" : color == LauncherTheme.Good
            ? "checkmark_circle"
            : color == LauncherTheme.Bad ? "error_circle" : "warning";
        body.AddChild(StatusLine(summary, color, icon));
        foreach (var patch in status?.PatchLines ?? [])
        {
            body.AddChild(StatusLine(patch, LauncherTheme.Warn, "info"));
        }
        if (status?.State is InstallState.Changed or InstallState.Modded)
        {
            body.AddChild(LauncherTheme.Label(
                $"{InstallStatus.PlayedAsItIs} {InstallStatus.RepairHint(install.Source, install.Game)}",
                13, LauncherTheme.Muted, wrap: true));
        }
        var use = Named(LauncherTheme.IconButton(Strings.T("launcher.setup.use"), "checkmark", 16), $"Install{index}.Use");
        // Use stays disabled until a check exists and says the folder is a game.
        use.Disabled = check == null || !check.IsGame;
        use.Pressed += () => ChooseInstallation(install.Path, install.Source);
        actions.AddChild(use);
        // The files button shows when any of the three counts is above zero, for example 0 extras,
        // 2 differing and 0 missing.
        if (status != null && (status.Extras + status.Differing + status.Missing) > 0)
        {
            var files = Named(LauncherTheme.IconButton(Strings.T("launcher.setup.files"), "document", 16), $"Install{index}.Files");
            files.TooltipText = Strings.T("launcher.setup.files_tooltip");
            files.Pressed += () => OpenFiles(check, null);
            actions.AddChild(files);
        }
        return row;
    }

    /// A lane: an icon, what it says, and where its buttons go.
    static (PanelContainer Row, VBoxContainer Body, HBoxContainer Actions) Card(string icon)
    {
        var row = new PanelContainer();
        var inner = new HBoxContainer();
        // The row is an icon column, a body that takes the spare width, and an actions box at the
        // right.
        inner.AddThemeConstantOverride("separation", 14);
        row.AddChild(inner);
        var mark = new TextureRect
        {
            Texture = LauncherAssets.Icon(icon, 24),
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            Modulate = new Color(LauncherTheme.Text, 0.5f),
            CustomMinimumSize = new Vector2(24, 28)
        };
        inner.AddChild(mark);
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 2);
        inner.AddChild(body);
        var actions = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        actions.AddThemeConstantOverride("separation", 8);
        inner.AddChild(actions);
        return (row, body, actions);
    }

    static Control StatusLine(string text, Color color, string icon)
    {
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 6);
        line.AddChild(new TextureRect
        {
            Texture = LauncherAssets.Icon(icon, 16),
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            Modulate = color,
            CustomMinimumSize = new Vector2(16, 20)
        });
        var label = LauncherTheme.Label(text, 14, color, wrap: true);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        line.AddChild(label);
        return line;
    }

    /// A path stays one line: what doesn't fit clips and is there on hover,
    /// and the card holds still while the window gets small.
    static Label TitlePath(string path)
    {
        // Shows the path on one line, trimmed with an ellipsis.
        var title = LauncherTheme.Label(path, 14, null, false, 600);
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.ClipText = true;
        title.TooltipText = path;
        title.MouseFilter = Control.MouseFilterEnum.Pass;
        // The label can shrink to 120 wide, and Pass lets the tooltip show while clicks still
        // reach the card.
        title.CustomMinimumSize = new Vector2(120, 0);
        return title;
    }

    static Control EmptyNote(string text)
    {
        var label = LauncherTheme.Label(text, 14, LauncherTheme.Muted, wrap: true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // Gives the empty list a fixed height, so the section doesn't collapse.
        label.CustomMinimumSize = new Vector2(0, 96);
        return label;
    }

    /// A note set apart from the cards around it.
    static Control Note(string text)
    {
        var box = new PanelContainer();
        box.AddChild(LauncherTheme.Label(text, 14, LauncherTheme.Muted, wrap: true));
        return box;
    }

    /// Takes a folder picked by hand, checks it and opens its setup.
    public bool UseFolder(string folder)
    {
        // The picked path is turned into a game folder first, and that folder is what gets stored
        // and checked.
        folder = InstallDetector.GameFolder(folder);
        // When no game is found, nothing is stored and the caller gets false.
        if (InstallDetector.IdentifyGame(folder) is not GameKind game)
        {
            Status(folder + " isn't a KOTOR or TSL installation (no chitin.key there)", true);
            return false;
        }
        // SamePath keeps the same folder from being added twice.
        if (!_picked.Any(p => SamePath(p, folder)))
        {
            _picked.Add(folder);
        }
        // Checked on the calling thread, unlike RefreshAsync. The result lasts until the next
        // refresh clears _checks.
        _checks[folder] = InstallCheck.Run(folder);
        Status($"picked {folder} ({game}: {Strings.InEnglish(() => InstallStatus.Of(_checks[folder]).Summary)})", true);
        OpenSetup(game);
        UpdateArtAsync(game);
        return true;
    }

    void PlaySource(GameSourceRecord record)
    {
        // The check runs in the task lane, with the launch after it.
        RunCheckAsync(record.Path, record.SourceKind, play: true);
    }

    void Launch(LaunchRequest request)
    {
        // Saved first, so closing the window here still opens on the game
        // just played.
        _settings = _settings with { LastGame = request.Game };
        try
        {
            // A save that fails with an IO or access error is logged, and the launch goes on.
            _settings.Save(_paths.SettingsFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print("launcher: couldn't save " + _paths.SettingsFile + ": " + e.Message);
        }
        // A record with no release id is logged as unrecognised.
        ConsoleLog.Print($"launcher: play {request.Game} {request.Path} " +
            $"release={request.Record.ReleaseId ?? "unrecognised"} changed={request.Record.Changed} added={request.Record.Added}");
        if (_setup.Visible)
        {
            HideNow(_setup);
        }
        if (_config.Visible)
        {
            HideNow(_config);
        }
        UpdatePanels();
        UpdateArtAsync(request.Game);
        // When this returns true, BuildThenPlay is left to the callback handed to WaitForWorkshop.
        if (WaitForWorkshop(request, () => BuildThenPlay(request)))
        {
            return;
        }
        BuildThenPlay(request);
    }

    /// Builds the mods with the patcher first, or plays straight on when
    /// there's nothing to build.
    void BuildThenPlay(LaunchRequest request)
    {
        // A K1 build is also given the chosen TSL install's path, and a TSL build gets null. A
        // null result from For means nothing to build, so the game plays straight on.
        if (BuildModsAtPlay
            && ModBuildAtPlay.For(request.Record, LoadCatalog(request.Game),
                    _paths.Sources().List(),
                    request.Game == GameKind.K1 ? Chosen(GameKind.TSL)?.Path : null,
                    GameWorkshopLibrary(request)) is { } build)
        {
            // Not awaited. The async method reports its own outcome in the task lane.
            _ = BuildModsThenPlayAsync(request, build);
            return;
        }
        PlayRequested?.Invoke(request);
    }

    async Task BuildModsThenPlayAsync(LaunchRequest request, ModBuildAtPlay build)
    {
        // Starts the task lane fresh before the build.
        _taskList.Clear();
        _taskRecord = null;
        ShowTask(TaskState.Starting,
            Strings.T("launcher.task.starting", GameName(request.Game)), "");
        // _modBuild holds the build only while it runs, and it is cleared on the failure path and
        // the success path.
        _modBuild = build;
        _modBuildSeen = 0;
        TslCacheResult result;
        try
        {
            result = await build.RunAsync(ConsoleLog.Print);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _modBuild = null;
            if (!IsInstanceValid(this))
            {
                return;
            }
            ConsoleLog.Print("launcher: mods: the build failed: " + e.Message);
            ShowTask(TaskState.CheckFailed,
                Strings.T("launcher.task.mods_failed"), e.Message, LauncherTheme.Bad);
            return;
        }
        _modBuild = null;
        // The screen may be gone once the build returns.
        if (!IsInstanceValid(this))
        {
            return;
        }
        // The request and build are kept in _modsRequest and _modsHeldBuild, and the game doesn't
        // start.
        if (result.Stopped)
        {
            // Another game holds the build; the task lane says why and the
            // request is kept for later.
            _modsRequest = request;
            _modsHeldBuild = build;
            ShowTask(TaskState.ModsHeld,
                Strings.T("launcher.task.mods_held"),
                Strings.T("launcher.task.mods_held_body"),
                LauncherTheme.Warn);
            ConsoleLog.Print("launcher: shows \"" + _taskTitle.Text + "\": held by another game: " +
                string.Join(", ", result.Held));
            return;
        }
        // Mods rebuilt this time that also have a broken entry. Rebuilt a, b, c with b broken
        // gives [b].
        var failed = result.Rebuilt.Where(result.Broken.ContainsKey).ToList();
        if (result.Rebuilt.Count > 0)
        {
            ConsoleLog.Print("launcher: mods applied: " + string.Join(", ", result.Rebuilt) +
                (failed.Count > 0 ? "; failed: " + string.Join(", ", failed) : ""));
        }
        // The game starts at once only when nothing failed and nothing was renumbered. Otherwise
        // the lane waits with the request kept.
        if (failed.Count == 0 && result.Moved.Count == 0)
        {
            ShowTask(TaskState.None, "", "");
            PlayRequested?.Invoke(request);
            return;
        }
        // The lane lists the mods that failed or were renumbered.
        var lines = failed
            .Select(id => Strings.T("launcher.task.mod_failed_line", build.TitleOf(id), result.Broken[id]))
            .ToList();
        foreach (var (id, paths) in result.Moved)
        {
            lines.Add(Strings.N("launcher.task.mod_renumbered", paths.Count, build.TitleOf(id)));
        }
        _modsRequest = request;
        // The button reads plain play, or play without the failed count when any mods failed.
        _taskModsPlay.Text = failed.Count == 0
            ? Strings.T("launcher.common.play")
            : Strings.N("launcher.task.play_without", failed.Count);
        ShowTask(TaskState.ModsStopped,
            failed.Count > 0 ? Strings.T("launcher.task.mod_failed") : Strings.T("launcher.task.mods_applied"),
            string.Join("\n", lines), failed.Count > 0 ? LauncherTheme.Warn : LauncherTheme.Text);
        ConsoleLog.Print("launcher: shows \"" + _taskTitle.Text + "\": " + string.Join(" | ", lines));
    }
}
