/*
 * Runs the launcher's one modal task window: a dimmed overlay holding either a spinner or a panel
 * with a title, body, item list, progress bar, file line and a row of buttons. BuildTaskDialog
 * creates every control once. ShowTask then picks which parts and buttons show for a TaskState and
 * stores that state in _task, which the button handlers and other methods test before they act.
 * Install checks go through RunCheckAsync, which awaits preparation under _cancel and then either
 * launches the game or shows a report. Mod builds, game start and exit, and file comparisons all
 * report through the same window, and CloseTask returns it to TaskState.None.
 */
namespace Pelbenia.Game.Launcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Godot;

/// <summary>Progress, report and setup parts of <see cref="LauncherScreen"/>.</summary>
public sealed partial class LauncherScreen
{
    /// <summary>
    /// TryTake advances _modBuildSeen by reference, so each progress item is drawn once and
    /// repeated polls with nothing new fall into the waiting branch.
    /// </summary>
    private void ShowModBuildProgress(ModBuildAtPlay build)
    {
        if (!build.TryTake(ref _modBuildSeen, out var progress) || progress is null)
        {
            // Another Pelbenia is applying the same folder right now; say so once, do not replace another step's panel.
            if (build.Waiting && _task != TaskState.ApplyingMods)
            {
                ShowTask(TaskState.ApplyingMods, Strings.T("launcher.task.applying_mods"), Strings.T("launcher.task.applying_mods_waiting"));
                _taskFile.Text = "";
                _taskBar.Value = 0;
                _taskProgress.Text = "";
                ConsoleLog.Print("launcher: applying mods: waiting for another Pelbenia's build");
            }
            return;
        }
        // Only a change of state rebuilds the panel and clears the file line. Later items just
        // overwrite the body, bar and step text, so ShowTask's shown-time and visibility are not
        // reset on every item.
        if (_task != TaskState.ApplyingMods)
        {
            ShowTask(TaskState.ApplyingMods, Strings.T("launcher.task.applying_mods"), "");
            _taskFile.Text = "";
        }
        _taskBody.Text = Strings.T("launcher.task.mod_progress", progress.Title, progress.Number, progress.Total);
        _taskBody.Visible = true;
        // Fraction is scaled to the bar's 0–100 range: a Fraction of 0.25 draws 25.
        _taskBar.Value = progress.Fraction * 100;
        _taskProgress.Text = ModBuildAtPlay.StepText(progress.Step);
        // Only items with a negative Step reach the console, so the log gets one line for each
        // such item rather than one for every step update.
        if (progress.Step < 0)
        {
            ConsoleLog.Print($"launcher: applying mods: {progress.ModId} ({progress.Number} of {progress.Total})");
        }
    }

    // The build failed and the player asked to play the mods as they are.
    private void PlayAfterMods()
    {
        // A press that arrives after the state has moved on, or with no pending request, does
        // nothing.
        if (_task != TaskState.ModsStopped || _modsRequest is not { } request)
        {
            return;
        }
        // The request is cleared before the window closes and PlayRequested fires, so a second
        // press finds nothing to play.
        _modsRequest = null;
        ShowTask(TaskState.None, "", "");
        ConsoleLog.Print("launcher: mods: play anyway");
        PlayRequested?.Invoke(request);
    }

    // The build is holding: try it again.
    private void RetryModsPlay()
    {
        // All three must hold: the ModsHeld state, a saved request and a held build. Both fields
        // are cleared before BuildModsThenPlayAsync starts again with the same request and build.
        if (_task != TaskState.ModsHeld
            || _modsRequest is not { } request
            || _modsHeldBuild is not { } build)
        {
            return;
        }
        _modsRequest = null;
        _modsHeldBuild = null;
        ConsoleLog.Print("launcher: mods: retry");
        BuildModsThenPlayAsync(request, build);
    }

    // The build is holding: leave the mods alone and the game as it was.
    private void CancelModsPlay()
    {
        // Unlike the play and retry handlers, this one checks no state. It drops the request and
        // held build, and CloseTask also cancels _cancel.
        _modsRequest = null;
        _modsHeldBuild = null;
        ConsoleLog.Print("launcher: mods: play cancelled");
        CloseTask();
    }

    /// <summary>Says the game is starting until it opens.</summary>
    public void ShowStarting(GameKind game)
    {
        // Clearing the list and _taskRecord keeps an earlier check's items and Play button from
        // coming back. Starting shows only the spinner.
        _taskList.Clear();
        _taskRecord = null;
        ShowTask(TaskState.Starting, Strings.T("launcher.task.starting", GameName(game)), "");
        Status("starting " + GameName(game));
    }

    /// <summary>The game has closed. Null says nothing went wrong; otherwise it shows the report for the crash it wrote.</summary>
    public void GameEnded(GameExitReport? failure)
    {
        if (failure is null)
        {
            // Leave a report still up alone.
            if (_task == TaskState.Starting)
            {
                ShowTask(TaskState.None, "", "");
            }
            Status("back from the game");
            // Lists are rebuilt on both the clean and the failed path, so they match whatever the
            // game changed while it ran.
            RebuildLists();
            return;
        }
        _taskList.Clear();
        // The log, for whichever log button the player clicks.
        _taskLog = failure.LogFile;
        // ShowTask reads _taskLog, so it is set first. GameFailed shows the log line and both log
        // buttons only when the log path is non-null.
        ShowTask(TaskState.GameFailed, failure.Title, failure.Body);
        Status($"{failure.LogTitle}: {failure.LogBody}");
        ConsoleLog.Print("launcher: shows \"" + failure.LogTitle + "\"");
        RebuildLists();
    }

    /// <summary>Opens the game's most recent log: straight into it, or its folder for the logs around it.</summary>
    private void OpenGameLog(bool folder)
    {
        if (_taskLog is not { } log)
        {
            return;
        }
        // The folder is used when it is asked for or when the log file is gone. If
        // GetDirectoryName gives null, as for a root path, the log path itself is used.
        var target = folder || !File.Exists(log) ? Path.GetDirectoryName(log) ?? log : log;
        // PortableMode.TryShellOpen is tried on the target first. Only if it returns false does
        // the code fall back to Godot: ShellShowInFileManager on the log path for the folder case,
        // ShellOpen on the file otherwise.
        var result = PortableMode.TryShellOpen(target) ? Error.Ok
            : folder || !File.Exists(log) ? OS.ShellShowInFileManager(log) : OS.ShellOpen(log);
        // The error code is appended only when the result is not Error.Ok.
        ConsoleLog.Print($"launcher: {(folder ? "show log folder" : "open log")} {log}{(result == Error.Ok ? "" : $" failed: {result}")}");
    }

    // ---------- notices ----------

    private void BuildTaskDialog()
    {
        // ShowTask reuses every control stored here, so this must run before any ShowTask call.
        // The overlay stays hidden until a state other than None is shown.
        _overlay = new ColorRect
        {
            Name = "Task",
            // Faint enough that this window stays readable next to whatever it reports on.
            Color = new Color(0.01f, 0.012f, 0.016f, 0.62f),
            Visible = false,
            // The dim catches clicks meant for what it covers.
            MouseFilter = MouseFilterEnum.Stop,
        };
        _overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_overlay);
        var anchor = new CenterContainer();
        anchor.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _overlay.AddChild(anchor);
        // The spinner and the panel are siblings in one CenterContainer, and ShowTask makes
        // exactly one of them visible.
        _taskSpinner = new LauncherSpinner { Name = "Task.Spinner", Visible = false };
        anchor.AddChild(_taskSpinner);
        _taskPanel = new PanelContainer { CustomMinimumSize = new Vector2(720, 0) };
        var card = LauncherTheme.Box(new Color("161920"), LauncherTheme.BorderStrong, 10, 22);
        card.ShadowColor = new Color(0, 0, 0, 0.6f);
        card.ShadowSize = 36;
        card.ShadowOffset = new Vector2(0, 8);
        _taskPanel.AddThemeStyleboxOverride("panel", card);
        anchor.AddChild(_taskPanel);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        _taskPanel.AddChild(box);
        _taskTitle = LauncherTheme.Label("", 22, null, false, 600);
        box.AddChild(_taskTitle);
        _taskBody = LauncherTheme.Label("", 15, LauncherTheme.Text, wrap: true);
        // A fixed minimum width gives the wrapping body label room to lay out lines inside the
        // 720-wide panel.
        _taskBody.CustomMinimumSize = new Vector2(676, 0);
        box.AddChild(_taskBody);
        _taskList = new ItemList { CustomMinimumSize = new Vector2(0, 220), SelectMode = ItemList.SelectModeEnum.Single };
        _taskList.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(_taskList);
        _taskBar = new ProgressBar { MinValue = 0, MaxValue = 100, CustomMinimumSize = new Vector2(0, 26) };
        box.AddChild(_taskBar);
        _taskProgress = LauncherTheme.Label("", 14);
        box.AddChild(_taskProgress);
        _taskFile = LauncherTheme.Label("", 12, LauncherTheme.Muted);
        // Long file paths are cut with an ellipsis. For a game log, ShowTask puts the full path in
        // the tooltip.
        _taskFile.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _taskFile.ClipText = true;
        box.AddChild(_taskFile);
        _taskButtons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _taskButtons.AddThemeConstantOverride("separation", 8);
        box.AddChild(_taskButtons);
        _taskCancel = this.Named(new Button { Text = Strings.T("launcher.common.cancel") }, "Task.Cancel");
        // One Cancel button serves two jobs: during DownloadingMod it cancels _modDownloadCancel,
        // and otherwise it cancels _cancel, the source RunCheckAsync made for the current check.
        _taskCancel.Pressed += () => { if (_task == TaskState.DownloadingMod) _modDownloadCancel?.Cancel(); else _cancel?.Cancel(); };
        _taskClose = this.Named(new Button { Text = Strings.T("launcher.common.close") }, "Task.Close");
        _taskClose.Pressed += CloseTask;
        _taskPlay = this.Named(LauncherTheme.IconButton(Strings.T("launcher.common.play"), "play", 16), "Task.Play");
        LauncherTheme.Primary(_taskPlay);
        // Play does nothing without a record. CloseTask runs first and clears the window and
        // _cancel before PlaySource starts the game.
        _taskPlay.Pressed += () => { if (_taskRecord is { } record) { CloseTask(); PlaySource(record); } };
        _taskShowLog = this.Named(new Button { Text = Strings.T("launcher.task.show_log_folder") }, "Task.ShowLog");
        _taskShowLog.Pressed += () => OpenGameLog(true);
        _taskOpenLog = this.Named(new Button { Text = Strings.T("launcher.task.open_log") }, "Task.OpenLog");
        _taskOpenLog.Pressed += () => OpenGameLog(false);
        _taskModsCancel = this.Named(new Button { Text = Strings.T("launcher.common.cancel") }, "Task.ModsCancel");
        _taskModsCancel.Pressed += CancelModsPlay;
        _taskModsPlay = this.Named(LauncherTheme.IconButton(Strings.T("launcher.common.play"), "play", 16), "Task.ModsPlay");
        LauncherTheme.Primary(_taskModsPlay);
        _taskModsPlay.Pressed += PlayAfterMods;
        _taskModsRetry = this.Named(new Button { Text = Strings.T("launcher.task.retry") }, "Task.ModsRetry");
        LauncherTheme.Primary(_taskModsRetry);
        _taskModsRetry.Pressed += RetryModsPlay;
        _taskConfigure = this.Named(new Button { Text = Strings.T("launcher.task.configure_mods") }, "Task.ConfigureMods");
        LauncherTheme.Primary(_taskConfigure);
        _taskConfigure.Pressed += () =>
        {
            CloseTask();
            // Open the setup, where the mods are, not the manual editor it is sometimes standing over.
            if (_config.Visible) HideNow(_config);
            _configFromMods = false;
            OpenMods(_taskGame);
        };
        BuildTaskSteamButton();
        // The add order is the left-to-right order in the end-aligned row. All buttons share one
        // minimum size, and ShowTask decides which are visible.
        foreach (var button in new[] { _taskShowLog, _taskOpenLog, _taskCancel, _taskClose, _taskPlay, _taskModsCancel, _taskModsPlay, _taskModsRetry, _taskSteam, _taskConfigure })
        {
            button.CustomMinimumSize = new Vector2(104, 38);
            _taskButtons.AddChild(button);
        }
    }

    private void ShowTask(
        TaskState state, string title, string body, Color? bodyColor = null)
    {
        // The time is reset only when the state changes, so a play check's quiet period counts
        // from when Verifying first appeared, not from the latest redraw.
        if (state != _task) _taskShownMsec = Time.GetTicksMsec();
        _task = state;
        _overlay.Visible = state != TaskState.None;
        // Starting, and a play check in its first moments, show only the spinner.
        var spinner = state == TaskState.Starting
            || (state == TaskState.Verifying && _taskPlayCheck && Time.GetTicksMsec() - _taskShownMsec < PlayCheckQuietMs);
        _taskSpinner.Visible = spinner;
        _taskPanel.Visible = !spinner;
        _taskTitle.Text = title;
        _taskBody.Text = body;
        _taskBody.Visible = body.Length > 0;
        _taskBody.AddThemeColorOverride("font_color", bodyColor ?? LauncherTheme.Text);
        // Initialized keeps the bar showing so a finished check can display it full.
        _taskProgress.Visible = _taskBar.Visible = state == TaskState.Verifying
            || state == TaskState.ApplyingMods || state == TaskState.DownloadingMod || state == TaskState.Initialized;
        _taskFile.Visible = state == TaskState.Verifying
            || (state == TaskState.GameFailed && _taskLog != null);
        if (state == TaskState.GameFailed && _taskLog != null)
        {
            _taskFile.Text = Strings.T("launcher.task.log_file", _taskLog);
            _taskFile.TooltipText = _taskLog;
        }
        else if (state != TaskState.Verifying)
        {
            _taskFile.TooltipText = "";
        }
        _taskShowLog.Visible = _taskOpenLog.Visible = state == TaskState.GameFailed && _taskLog != null;
        // The list needs both items and one of three states, so items left over in other states
        // stay hidden.
        _taskList.Visible = _taskList.ItemCount > 0
            && state is TaskState.CheckFailed or TaskState.Files or TaskState.Checked;
        _taskCancel.Visible = state == TaskState.Verifying || state == TaskState.DownloadingMod;
        // Close is hidden while work runs or a mods decision is pending, which leaves the player
        // with the dedicated buttons for those states.
        _taskClose.Visible = state is not (TaskState.Verifying or TaskState.ApplyingMods or TaskState.ModsStopped or TaskState.ModsHeld or TaskState.Starting)
            && state != TaskState.DownloadingMod;
        _taskClose.Text = state == TaskState.ModDownloadFailed ? Strings.T("launcher.common.ok")
            : state == TaskState.Initialized ? Strings.T("launcher.task.got_it")
            : Strings.T("launcher.common.close");
        _taskConfigure.Visible = state == TaskState.Initialized;
        _taskSteam.Visible = TaskOffersSteamLaunch(state);
        // Play needs both the Checked state and a record, since its handler plays _taskRecord.
        _taskPlay.Visible = state == TaskState.Checked && _taskRecord is not null;
        _taskModsPlay.Visible = state == TaskState.ModsStopped;
        _taskModsCancel.Visible = state is TaskState.ModsStopped or TaskState.ModsHeld;
        _taskModsRetry.Visible = state == TaskState.ModsHeld;
    }

    private void CloseTask()
    {
        // Each close cancels the current check source, so a check still being prepared is told to
        // stop when its window goes.
        _cancel?.Cancel();
        _taskList.Clear();
        ShowTask(TaskState.None, "", "");
        RebuildLists();
    }

    /// <summary>
    /// Called with check progress. When CurrentFile is null, the last file name stays on screen.
    /// </summary>
    private void ShowProgress(VerifyProgress progress)
    {
        _taskBar.Value = progress.Fraction * 100;
        _taskProgress.Text = Strings.T("launcher.task.bytes_of", Bytes(progress.BytesDone), Bytes(progress.BytesTotal));
        if (progress.CurrentFile is { } file)
        {
            _taskFile.Text = file;
        }
    }

    // ---------- setup ----------

    private void ChooseInstallation(string folder, InstallSource source)
    {
        // A check made only to use the folder: it ends in the Initialized report and does not
        // launch.
        RunCheckAsync(folder, source, play: false);
    }

    private async Task RunCheckAsync(string folder, InstallSource source, bool play)
    {
        // Only one check runs at a time; a second request during Verifying returns without notice.
        if (_task == TaskState.Verifying)
        {
            return;
        }
        // If the folder cannot be identified, the launcher's current game is assumed.
        var game = InstallDetector.IdentifyGame(folder) ?? _game;
        _taskList.Clear();
        _taskRecord = null;
        _progressSeen = -1;
        _taskBar.Value = 0;
        _taskProgress.Text = Strings.T("launcher.task.starting_check");
        _taskFile.Text = "";
        // Lets ShowTask show a spinner for a check made to play.
        _taskPlayCheck = play;
        IReadOnlyList<RecognisedPatch> found;
        if (play)
        {
            ShowTask(TaskState.Verifying, Strings.T("launcher.task.starting", GameName(game)), folder);
        }
        else
        {
            // Patches come from the cached check for this exact folder string, or from a fresh
            // InstallCheck.Run. Each found patch gets a line in warning colour; with none, the
            // body shows the folder.
            found = (_checks.GetValueOrDefault(folder) ?? InstallCheck.Run(folder)).Patches;
            ShowTask(TaskState.Verifying, Strings.T("launcher.task.initializing"),
                found.Count <= 0 ? folder : string.Join("\n", found.Select(p => KnownPatches.FoundLine(p.Id))),
                found.Count <= 0 ? null : LauncherTheme.Warn);
        }
        ConsoleLog.Print("launcher: check " + folder + (play ? " (play)" : " (use)"));
        // Each check gets a new source in _cancel, which the Cancel button and CloseTask cancel.
        _cancel = new CancellationTokenSource();
        InstallChoiceResult choice;
        try
        {
            choice = await InstallChoice.PrepareAsync(folder, source, _paths, _progress, _cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // The await can resume after this node is freed, so every path touches the window only
            // while IsInstanceValid holds.
            if (IsInstanceValid(this)) CloseTask();
            ConsoleLog.Print("launcher: check cancelled");
            return;
        }
        catch (Exception error)
        {
            if (!IsInstanceValid(this))
            {
                return;
            }
            ShowTask(TaskState.CheckFailed, GameName(game),
                Strings.T("launcher.task.check_failed", error.Message), LauncherTheme.Bad);
            ConsoleLog.Print($"launcher: check failed: {error}");
            return;
        }
        // A launcher closed mid-check must not turn out a window after it.
        if (!IsInstanceValid(this))
        {
            return;
        }
        if (!choice.Ok || choice.Record is not { } record)
        {
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.task.cant_play", GameName(game)),
                choice.Error ?? "", LauncherTheme.Bad);
            /// <summary>
            /// The window shows choice.Error as given, while the console line is built through
            /// Strings.InEnglish.
            /// </summary>
            ConsoleLog.Print($"launcher: check refused {folder}: {Strings.InEnglish(() => choice.Error)}");
            return;
        }
        // Kept for every other screen here and the next play of this folder.
        _checks[choice.Check.Path] = choice.Check;
        var verify = choice.Verify;
        // Unrecognised is tested before Verified. A record with both false gives "unverified, "
        // followed by InstallStatus.Changed of its changed count.
        var status = record.Unrecognised ? "unrecognised release"
            : record.Verified ? "verified"
            : "unverified, " + Strings.InEnglish(() => InstallStatus.Changed(record.Changed));
        ConsoleLog.Print($"launcher: {(play ? "checked" : "using")} {record.Path}: "
            + $"{(record.ReleaseId is not null ? record.ReleaseId + " " : "")}{status}"
            + $"{(record.Fingerprint is { } print ? " (" + print.Describe() + ")" : "")}"
            + (verify is null ? "" : $" (hashed {verify.FilesHashed}, cached {verify.FilesFromCache}, {verify.Elapsed.TotalSeconds:0.0} s)"));
        if (Strings.InEnglish(() => choice.Warning) is { } warning)
        {
            ConsoleLog.Print("launcher: warning: " + warning.Replace("\n", " | "));
        }
        foreach (var note in Strings.InEnglish(() => choice.Duplicates))
        {
            ConsoleLog.Print("launcher: warning: " + note);
        }
        UpdateArtAsync(game);
        // A play check closes the window and launches with the checked record; no report is shown.
        if (play)
        {
            ShowTask(TaskState.None, "", "");
            Launch(new LauncherScreen.LaunchRequest(game, record.Path, record));
            return;
        }
        // A use check stores mod defaults, closes the setup, then reports the findings and
        // duplicates in warning colour, or just the folder when there are none.
        AcceptModDefaults(record);
        Status($"using {record.Path} ({status})");
        RebuildLists();
        CloseSetup();
        var lines = new List<string>();
        lines.AddRange(choice.Findings);
        lines.AddRange(choice.Duplicates);
        // _taskGame is what the Configure button later passes to OpenMods.
        _taskGame = game;
        _taskFolder = record.Path;
        _taskSource = source;
        // Initialized keeps the bar visible, so it is set to full here.
        _taskBar.Value = 100;
        _taskProgress.Text = Strings.T("launcher.task.success");
        ShowTask(TaskState.Initialized, Strings.T("launcher.task.initializing"),
            lines.Count > 0 ? string.Join("\n", lines) : folder, lines.Count > 0 ? LauncherTheme.Warn : null);
        ConsoleLog.Print($"launcher: initialized {game}");
    }

    /// <summary>The launcher's short name for a game.</summary>
    public static string ShortName(GameKind game) => game == GameKind.TSL ? "KOTOR II" : "KOTOR";

    // ---------- files ----------

    private void OpenFiles(InstallCheck? check, GameSourceRecord? record)
    {
        // With no check given, one is run for the record's path and cached. With neither a check
        // nor a record, nothing is shown.
        if (check is null && record is not null)
        {
            _checks[record.Path] = check = InstallCheck.Run(record.Path);
        }
        if (check is null)
        {
            return;
        }
        _taskList.Clear();
        _taskRecord = null;

        // Every file that is not what the release shipped, whether a patch wrote it or the player edited it.
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (record is not null)
        {
            // Record entries go in first, so their wording wins. The case-insensitive set stops a
            // path listed again by check.Files from showing twice: "Data/A.bin" from the record
            // hides "data/a.BIN" from the check.
            foreach (var path in record.Differing)
            {
                if (shown.Add(path)) _taskList.AddItem(Strings.T("launcher.files.changed_item", path));
            }
            foreach (var path in record.Missing)
            {
                if (shown.Add(path)) _taskList.AddItem(Strings.T("launcher.files.missing_item", path));
            }
        }
        foreach (var file in check.Files)
        {
            // Statuses other than these three map to null and are left out.
            var key = file.Status switch
            {
                FileStatus.Differs => "launcher.files.changed_item",
                FileStatus.Missing => "launcher.files.missing_item",
                FileStatus.Extra => "launcher.files.added_item",
                _ => null,
            };
            if (key is not null && shown.Add(file.Path))
            {
                _taskList.AddItem(Strings.T(key, file.Path));
            }
        }
        var status = InstallStatus.Of(check);
        // The record's own count is preferred; without a record, the count is Differing plus
        // Missing from the check.
        var changed = record?.Changed ?? status.Differing + status.Missing;
        // Patch lines come after the file lines and are not deduplicated.
        foreach (var patch in check.Patches)
        {
            _taskList.AddItem(Strings.T("launcher.files.found_item", KnownPatches.NameOf(patch.Id), string.Join("; ", patch.Marks)));
        }
        // The name falls back from the exact release to the closest one, then to a generic label.
        // With neither release, the unknown-release text is used.
        var releaseName = check.Release?.Name ?? check.Closest?.Name ?? Strings.T("launcher.files.known_releases");
        var report = check.Release is null && check.Closest is null
            ? Strings.T("launcher.files.unknown_release", check.Path)
            : Strings.T("launcher.files.compared", check.Path, releaseName,
                InstallStatus.Changed(changed), status.Extras, InstallStatus.PlayedAsItIs);
        ShowTask(TaskState.Files, Strings.T("launcher.files.title"), report);
        ConsoleLog.Print($"launcher: files {check.Path}: {changed} changed or missing, {status.Extras} added, "
            + $"patches [{string.Join(", ", check.Patches.Select(p => p.Id))}]");
    }

    /// <summary>A game's full name as the launcher writes it.</summary>
    public static string GameName(GameKind game) => game == GameKind.TSL
        ? "KOTOR II: The Sith Lords" : "Knights of the Old Republic";


    /// <summary>
    /// Thresholds are binary. For example, 1,572,864 bytes is at least 1024×1024, so 1.5 is passed
    /// to the MB string. Smaller units divide as double, so fractions survive.
    /// </summary>
    internal static string Bytes(long bytes) => bytes switch
    {
        >= 1024 * 1024 * 1024L => Strings.T("launcher.units.gb", bytes / (double)(1024 * 1024 * 1024)),
        >= 1024 * 1024L => Strings.T("launcher.units.mb", bytes / (double)(1024 * 1024)),
        >= 1024L => Strings.T("launcher.units.kb", bytes / 1024.0),
        _ => Strings.T("launcher.units.bytes", bytes),
    };

    /// <summary>
    /// Both paths are made absolute, trailing separators are trimmed, and case is ignored, so
    /// "dir/" and "DIR" match. Relative paths resolve against the current directory.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    public event Action? RestartRequested;

    /// <summary>
    /// Translations live in a "lang" folder under the user directory.
    /// </summary>
    private string TranslationFolder => Path.Combine(_paths.UserDirectory, "lang");
}
