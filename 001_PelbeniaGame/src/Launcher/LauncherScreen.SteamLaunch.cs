using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The launcher's window. Holds a game folder and knows how to start it.
/// </summary>
public sealed partial class LauncherScreen : Control
{
    private async Task DownloadModAsync(RecommendedMod mod)
    {
        // Set before the first await: the task overlay, its cancel button and InstallMods follow the
        // download through these fields, and the previous download's last progress is dropped.
        _modDownloading = mod;
        _modDownloadProgress = null!;
        _modDownloadCancel = new CancellationTokenSource();
        ShowTask(TaskState.DownloadingMod, mod.Title, "");
        ConsoleLog.Print($"launcher: mods: downloading {mod.Id} {mod.Version}");
        RecommendedModResult result;
        try
        {
            result = await RecommendedModDownloader.DownloadAndInstallAsync(mod, GameInstall.Open(Chosen(_modsGame)!.Path, _modsGame),
                _paths.ModsDirectory(_modsGame), new LatestProgress(p => _modDownloadProgress = p), _modDownloadCancel.Token);
        }
        finally
        {
            _modDownloading = null!;
            _modDownloadCancel = null;
        }
        // The screen may have been freed while the download ran; nothing is touched then.
        if (!IsInstanceValid(this)) return;
        ConsoleLog.Print("launcher: mods: " + result.LogMessage);
        // A cancel closes the overlay quietly; a failure stays up until OK; an installed mod is
        // listed, switched on when it is new, and told.
        if (result.Cancelled) { ShowTask(TaskState.None, "", ""); return; }
        if (!result.Ok) { ShowTask(TaskState.ModDownloadFailed, mod.Title, result.Message, LauncherTheme.Bad); return; }
        ShowTask(TaskState.None, "", "");
        RefreshCatalog();
        if (_catalog is { } catalog) SaveMods(result.ApplyTo(ModsNow(), catalog));
        Tell(mod.Title, result.Message);
    }

    private void ShowModDownloadProgress()
    {
        // Both fields are read once into locals, so the null check and the uses below see the same
        // values.
        RecommendedModProgress? progress = _modDownloadProgress;
        RecommendedMod? mod = _modDownloading;
        if (progress is null || mod is null) return;

        // Cancelling is offered only while downloading. Once verifying or installing has started,
        // the button is hidden.
        _taskCancel.Visible = progress.Stage == RecommendedModStage.Downloading;
        switch (progress.Stage)
        {
            case RecommendedModStage.Downloading:
            {
                // The size reported by the download comes first, then the mod's approximate size.
                // With neither, total is 0, the bar stays at 0 and the text shows only the bytes
                // received.
                long total = progress.TotalBytes ?? mod.ApproximateBytes ?? 0;
                // The download takes the bar from 0 to 80 and is capped at 0.99 of its share, so
                // it never passes 79.2 before verifying (85) and installing (95) begin. For
                // example, 5 MB of 10 MB gives 0.5 × 80 = 40.
                _taskBar.Value = total > 0 ? Math.Min(0.99, progress.Bytes / (double)total) * 80 : 0;
                // Where the total is only the approximate size, the text says "about", so an
                // estimate is not shown as exact.
                _taskProgress.Text = progress.TotalBytes is not null
                    ? Strings.T("launcher.recommended.downloaded_of", Bytes(progress.Bytes), Bytes(progress.TotalBytes.Value))
                    : total > 0
                        ? Strings.T("launcher.recommended.downloaded_of_about", Bytes(progress.Bytes), Bytes(total))
                        : Strings.T("launcher.recommended.downloaded", Bytes(progress.Bytes));
                break;
            }
            case RecommendedModStage.Verifying:
                _taskBar.Value = 85;
                _taskProgress.Text = Strings.T("launcher.recommended.verifying");
                break;
            case RecommendedModStage.Installing:
                _taskBar.Value = 95;
                _taskProgress.Text = Strings.T("launcher.common.installing");
                break;
        }
    }

    /// <summary>The game's config, where its Pelbenia's saves folder is at. The file may not exist.</summary>
    private GameOptions OpenOptions(GameKind game, string installFolder) =>
        GameOptions.Open(_paths.UserDirectory, game, PathUtil.ResolveCaseInsensitive(installFolder, GameOptions.FileName(game)));

    private SavesLocation SavesLocationOf(GameKind game, string installFolder)
    {
        // Without a config file the default is Pelbenia's folder, and reading the options is not
        // attempted at all.
        if (!File.Exists(GameOptions.FilePath(_paths.UserDirectory, game))) return SavesLocation.Pelbenia;
        try { return OpenOptions(game, installFolder).Pelbenia.SavesFolder; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return SavesLocation.Pelbenia; }
    }

    /// <summary>Pelbenia's saves folder against the install's.</summary>
    private Control SavesFolderChoice(GameSourceRecord record)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var label = LauncherTheme.Label(Strings.T("launcher.saves.label"), 14, LauncherTheme.Muted);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);

        SavesLocation location = SavesLocationOf(record.Game, record.Path);
        bool writable = SaveFolders.CanWrite(SaveFolders.InstallSaves(record.Path));
        var group = new ButtonGroup();
        Choice("Pelbenia", SavesLocation.Pelbenia, "Chosen.SavesPelbenia", Strings.T("launcher.saves.pelbenia_tooltip"));
        CheckBox original = Choice(Strings.T("launcher.saves.original"), SavesLocation.Original, "Chosen.SavesOriginal",
            writable ? Strings.T("launcher.saves.original_tooltip") : Strings.T("launcher.saves.original_unwritable"));
        // The original folder is disabled only where it is not the current choice. If saves
        // already live there, the option stays usable even when the folder can't be written.
        if (!writable && location != SavesLocation.Original) original.Disabled = true;
        return row;

        // One choice of the pair, ticked where the saves are now; picking it sets the folder.
        CheckBox Choice(string text, SavesLocation value, string name, string tooltip)
        {
            var box = this.Named(new CheckBox
            {
                Text = text,
                ButtonGroup = group,
                ButtonPressed = location == value,
                FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                TooltipText = tooltip,
            }, name);
            box.AddThemeFontSizeOverride("font_size", 14);
            // The group unticks the other box too, so only the box that became ticked acts.
            box.Toggled += on => { if (on) SetSavesFolder(record, value); };
            row.AddChild(box);
            return box;
        }
    }

    /// <summary>Moves Pelbenia's saves into the install's folder.</summary>
    private void SetSavesFolder(GameSourceRecord record, SavesLocation value)
    {
        try
        {
            GameOptions options = OpenOptions(record.Game, record.Path);
            // Choosing the current location again writes nothing and asks no question about moving
            // saves.
            if (options.Pelbenia.SavesFolder == value) return;
            if (!options.WriteNow(OptionsSchema.SavesFolder, (int)value))
                throw new IOException(Strings.T("launcher.config.cant_write", GameOptions.FilePath(_paths.UserDirectory, record.Game)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.saves.change_failed"), ex.Message, LauncherTheme.Bad);
            ConsoleLog.Print("launcher: save folder change failed: " + ex.Message);
            // The lists are rebuilt so the choice shown goes back to what the config still holds.
            RebuildLists();
            return;
        }
        Status($"save folder for {record.Game}: {value}");
        // Saves are offered a move only toward the install's folder. Switching back to Pelbenia
        // leaves existing saves where they are.
        if (value != SavesLocation.Original) return;

        string from = GameOptions.SavesFolder(_paths.UserDirectory, record.Game);
        // With no saves in Pelbenia's folder, nothing is asked.
        if (!SaveMigration.HasSaves(from)) return;
        string to = SaveFolders.InstallSaves(record.Path);
        ConsoleLog.Print($"launcher: save folder: asks to move Pelbenia's saves ({from} -> {to})");
        _confirm.Ask(Strings.T("launcher.saves.migrate_question"), Strings.T("launcher.saves.migrate"), () => _ = MoveSavesAsync(record.Game, from, to));
    }

    /// <summary>Copies, verifies and removes; an unmoved world stays where it is.</summary>
    private async Task MoveSavesAsync(GameKind game, string from, string to)
    {
        // The flag is set before the rebuild, so the lists are drawn in their busy state during
        // the move. The finally clause clears it even when the move throws.
        _movingSaves = true;
        RebuildLists();
        List<SaveMigration.Moved> moved;
        try
        {
            moved = await Task.Run(() => SaveMigration.Move(from, to));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure of the whole move becomes one unmoved entry with no destination, so the
            // count below reads "0 of 1".
            moved = new List<SaveMigration.Moved> { new(from, null, ex.Message) };
        }
        finally { _movingSaves = false; }

        // The screen may have been freed while the move ran in the background; nothing is touched
        // then.
        if (!GodotObject.IsInstanceValid(this)) return;
        foreach (SaveMigration.Moved one in moved)
            ConsoleLog.Print(one.Error is null ? $"launcher: save moved: {one.From} -> {one.To}" : $"launcher: save not moved: {one.From}: {one.Error}");
        List<SaveMigration.Moved> notMoved = moved.Where(m => m.Error != null).ToList();
        Status($"moved {moved.Count - notMoved.Count} of {moved.Count} {game} saves to {to}");
        // Only the first error is shown, with counts. For example, 2 of 5 moved leaves notMoved at
        // 3, and the message says 3 of 5 are still in Pelbenia's folder.
        if (notMoved.Count > 0)
            ShowTask(TaskState.CheckFailed, notMoved.Count == moved.Count ? Strings.T("launcher.saves.not_moved") : Strings.T("launcher.saves.some_not_moved"), Strings.T("launcher.saves.still_in_pelbenia", notMoved.Count, moved.Count, notMoved[0].Error!), LauncherTheme.Bad);
        RebuildLists();
    }

    /// <summary>On Linux Steam is switched through the accounts' launch options; elsewhere through
    /// a version.dll proxy in the game's folder.</summary>
    private static bool SteamLaunchByOptions => OperatingSystem.IsLinux();

    /// <summary>The shipped version.dll: beside the executable when the launcher is exported with it,
    /// the project's bin folder when it runs from source.</summary>
    private static string? ShippedSteamDll() => new[]
    {
        Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "steam-launch", "version.dll"),
        Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "Pelbenia.SteamLaunch", "bin", "version.dll"),
    }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

    /// <summary>The shipped launch script: beside the executable when exported, the tools folder when
    /// it runs from source.</summary>
    private static string? ShippedSteamScript() => new[]
    {
        Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "pelbenia-steam.sh"),
        Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "..", "tools", "linux", "pelbenia-steam.sh"),
    }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

    /// <summary>What's run instead of the game on Steam: this executable, with the project folder when
    /// it isn't an exported build.</summary>
    private static string ThisPelbeniaCommand() =>
        SteamLaunch.Command(OS.GetExecutablePath(), OS.HasFeature("template") ? null : ProjectSettings.GlobalizePath("res://"));

    /// <summary>Whether the switch is offered at all: a Steam install and a shipped launch file.</summary>
    private static bool OffersSteamLaunch(InstallSource source) => source == InstallSource.Steam && (SteamLaunchByOptions ? ShippedSteamScript() : ShippedSteamDll()) != null;

    /// <summary>Whether the Steam option belongs on this record: also where it is already on, so
    /// there is always a way back out of it.</summary>
    private static bool ShowsSteamLaunch(GameSourceRecord record) => OffersSteamLaunch(record.SourceKind)
        || (record.SourceKind == InstallSource.Steam || !SteamLaunchByOptions) && IsSteamLaunchOn(record.Game, record.Path);

    /// <summary>The config files of the Steam accounts that can be configured.</summary>
    private static IReadOnlyList<string> SteamConfigFiles() => SteamLaunchOptions.ConfigFiles(InstallDetector.DefaultSteamFolders());

    /// <summary>Whether Steam starts this Pelbenia instead of the game.</summary>
    private static bool IsSteamLaunchOn(GameKind game, string folder) => SteamLaunchByOptions
        ? SteamLaunchOptions.IsOn(SteamConfigFiles(), InstallDetector.SteamAppId(game))
        : SteamLaunch.IsOn(folder);

    /// <summary>Whether the switch can be set: an account that has the game's options, or no foreign
    /// version.dll in the game's folder.</summary>
    private static bool SteamLaunchPossible(GameKind game, string folder) => SteamLaunchByOptions
        ? SteamConfigFiles().Any(f => SteamLaunchOptions.StateOf(f, InstallDetector.SteamAppId(game)) is
            SteamLaunchOptions.State.On or SteamLaunchOptions.State.Off)
        : !SteamLaunch.ForeignDll(folder);

    /// <summary>The line written to Steam's launch options, naming the user folder where it's a custom one.</summary>
    private string SteamLaunchLine(string script) => SteamLaunchOptions.Line(script, _paths.CustomUserDirectory ? _paths.UserDirectory : null);

    /// <summary>Keeps every game's Steam launch pointing at this build.</summary>
    private void RefreshSteamLaunch()
    {
        if (SteamLaunchByOptions) { RefreshSteamLaunchOptions(); return; }
        string? shipped = ShippedSteamDll();
        if (shipped == null) return;   // built from source without the proxy: what it points at stays put
        string command = ThisPelbeniaCommand();
        foreach (GameSourceRecord other in _paths.Sources().List())
            if (Directory.Exists(other.Path) && SteamLaunch.Refresh(other.Path, shipped, _paths.UserDirectory, command))
                ConsoleLog.Print($"launcher: Steam launch on for {other.Game} ({other.Path})");
    }

    private void RefreshSteamLaunchOptions()
    {
        string? script = ShippedSteamScript();
        if (script == null) return;
        try
        {
            IReadOnlyList<string> files = SteamConfigFiles();
            bool running = SteamClient.IsRunning();
            string line = SteamLaunchLine(script);
            // Only these two games are refreshed through the launch options.
            foreach (GameKind game in new[] { GameKind.K1, GameKind.TSL })
            {
                string app = InstallDetector.SteamAppId(game);
                // Refreshing never turns the switch on. Only apps whose launch options already
                // point at Pelbenia are rewritten.
                if (!SteamLaunchOptions.IsOn(files, app)) continue;
                // The line names this build's script, so the script is made ready first.
                PrepareSteamScript(script, ThisPelbeniaCommand());
                // With Steam running, nothing is written, because Steam would overwrite the file.
                if (!running && SteamLaunchOptions.Refresh(files, app, line))
                    ConsoleLog.Print($"launcher: Steam launch options refreshed for {game}: {line}");
                // A running Steam overwrites the file on every change it saves, so the line written
                // earlier is the one Steam has; the next refresh, with Steam closed, rewrites it.
                else ConsoleLog.Print($"launcher: Steam launch on for {game}{(running ? " (Steam running: launch options not refreshed)" : "")}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print("launcher: Steam launch refresh failed: " + ex.Message);
        }
    }

    private void PrepareSteamScript(string script, string command)
    {
        SteamLaunch.WriteCommand(_paths.UserDirectory, command);
        // Unix file modes don't exist on Windows, so the script's mode is read and set only
        // elsewhere.
        if (OperatingSystem.IsWindows()) return;
        UnixFileMode mode = File.GetUnixFileMode(script);
        // Execute permission is added for user, group and others only when the user bit is
        // missing; other bits are kept.
        if ((mode & UnixFileMode.UserExecute) == 0)
            File.SetUnixFileMode(script, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>Reports through <paramref name="done"/> whether it came out as asked.</summary>
    private void SetSteamLaunch(GameKind game, string folder, bool on, Action<bool> done)
    {
        if (SteamLaunchByOptions) { SetSteamLaunchOptions(game, on, done); return; }
        // The proxy path finishes synchronously, so done is called before this returns.
        done(SetSteamLaunchDll(game, folder, on));
    }

    private bool SetSteamLaunchDll(GameKind game, string folder, bool on)
    {
        SteamLaunch.Result result;
        string? detail;
        if (on)
        {
            string? shipped = ShippedSteamDll();
            if (shipped == null)
            {
                ShowTask(TaskState.CheckFailed, Strings.T("launcher.steam.cant_launch"), Strings.T("launcher.steam.no_launch_file"), LauncherTheme.Bad);
                ConsoleLog.Print("launcher: Steam launch: no shipped version.dll");
                return false;
            }
            result = SteamLaunch.TurnOn(folder, shipped, _paths.UserDirectory, ThisPelbeniaCommand(), out detail);
        }
        else result = SteamLaunch.TurnOff(folder, out detail);
        ConsoleLog.Print($"launcher: Steam launch {(on ? "on" : "off")} for {game} ({folder}): {result}{(detail == null ? "" : " (" + detail + ")")}");
        switch (result)
        {
            case SteamLaunch.Result.Done: return true;
            case SteamLaunch.Result.ForeignDll:
                ShowTask(TaskState.CheckFailed, Strings.T("launcher.steam.cant_launch"), Strings.T("launcher.steam.foreign_dll", "version.dll"), LauncherTheme.Bad);
                return false;
            default:
                ShowTask(TaskState.CheckFailed, on ? Strings.T("launcher.steam.cant_launch") : Strings.T("launcher.steam.cant_turn_off"), detail ?? "", LauncherTheme.Bad);
                return false;
        }
    }

    /// <summary>The switch lives in the Steam accounts' launch options, which are only written while
    /// Steam is closed.</summary>
    private void SetSteamLaunchOptions(GameKind game, bool on, Action<bool> done)
    {
        string? script = ShippedSteamScript();
        if (on && script == null)
        {
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.steam.cant_launch"), Strings.T("launcher.steam.no_launch_file"), LauncherTheme.Bad);
            ConsoleLog.Print("launcher: Steam launch: no pelbenia-steam.sh");
            done(false);
            return;
        }
        // Turning off needs no script, so a missing script leaves the line empty instead of
        // failing.
        string line = script == null ? "" : SteamLaunchLine(script);
        // Steam is closed, so the file is written at once. With restarted null, success opens no
        // window.
        if (!SteamClient.IsRunning()) { done(ShowSteamLaunchResult(game, on, WriteSteamLaunchOptions(game, on, script, line, ThisPelbeniaCommand()), null)); return; }
        // In Game Mode Steam isn't closed for a restart; the line is shown to paste instead.
        if (SteamClient.IsGameMode())
        {
            if (on && script != null) PrepareSteamScript(script, ThisPelbeniaCommand());
            ConsoleLog.Print($"launcher: Steam launch {(on ? "on" : "off")} for {game}: Game Mode, the line shown");
            ShowSteamWindow(Strings.T(on ? "launcher.steam.game_mode_on" : "launcher.steam.game_mode_off", GameName(game)), on ? line : null);
            // Nothing was written, so false sends the switch back to what is actually set.
            done(false);
            return;
        }
        ConsoleLog.Print($"launcher: Steam launch {(on ? "on" : "off")} for {game}: asks to close Steam");
        _steamConfirm.Ask(Strings.T("launcher.steam.close_question"), Strings.T("launcher.steam.close_steam"),
            () => RestartSteamAndWrite(game, on, script, line, done),
            () => done(false));
    }

    private SteamWrite WriteSteamLaunchOptions(GameKind game, bool on, string? script, string line, string command)
    {
        string app = InstallDetector.SteamAppId(game);
        IReadOnlyList<string> files = SteamConfigFiles();
        string? detail;
        SteamLaunchOptions.Result result;
        try
        {
            if (on) PrepareSteamScript(script!, command);
            result = on ? SteamLaunchOptions.TurnOn(files, app, line, out detail) : SteamLaunchOptions.TurnOff(files, app, out detail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { detail = ex.Message; result = SteamLaunchOptions.Result.Failed; }
        ConsoleLog.Print($"launcher: Steam launch options {(on ? "on" : "off")} for {game} ({files.Count} account(s)): {result}{(detail == null ? "" : " (" + detail + ")")}");
        return new SteamWrite(result, detail);
    }

    private void RestartSteamAndWrite(GameKind game, bool on, string? script, string line, Action<bool> done)
    {
        ShowSteamWindow(Strings.T("launcher.steam.closing"), null, true);
        // The command is worked out here on the main thread, before the work moves to a background
        // task.
        string command = ThisPelbeniaCommand();
        // Closing Steam is waited for off the main thread; a Steam that doesn't close gets nothing written.
        Task.Run(() =>
        {
            // Steam gets up to 60 seconds to close. The write runs only while it is closed, and
            // Steam is started again afterwards.
            SteamClient.ClosedWrite<SteamWrite> closed = SteamClient.WhileClosed(() => WriteSteamLaunchOptions(game, on, script, line, command), TimeSpan.FromSeconds(60));
            ConsoleLog.Print("launcher: Steam " + (closed.Closed ? "closed" : "didn't close"));
            SteamWrite? write = closed.Closed ? closed.Result : null;
            bool started = closed.Started;
            ConsoleLog.Print("launcher: Steam " + (started ? "started again" : "couldn't be started"));
            // The result is handed back to the main thread for the UI, and only if the screen
            // still exists.
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                // When Steam didn't close, nothing was written and the switch reverts.
                if (write is not { } written) { ShowSteamWindow(Strings.T("launcher.steam.didnt_close"), null); done(false); return; }
                done(ShowSteamLaunchResult(game, on, written, started));
            }).CallDeferred();
        });
    }

    private bool ShowSteamLaunchResult(GameKind game, bool on, SteamWrite write, bool? restarted)
    {
        // The message notes that Steam wasn't started again only when the restart failed. A null
        // restart (Steam was never closed) and a successful one leave the message as it is.
        string Again(string message) => restarted == false ? Strings.T("launcher.steam.not_restarted", message) : message;
        switch (write.Result)
        {
            case SteamLaunchOptions.Result.Done:
                // With Steam closed from the start, success needs no window.
                if (restarted == null) return true;
                ShowSteamWindow(Again(on ? Strings.T("launcher.steam.now_pelbenia") : Strings.T("launcher.steam.now_original")), null);
                return true;
            case SteamLaunchOptions.Result.NoAccount:
                ShowSteamWindow(Again(Strings.T("launcher.steam.no_account", GameName(game))), null);
                return false;
            case SteamLaunchOptions.Result.OtherOptions:
                ShowSteamWindow(Again(Strings.T("launcher.steam.other_options", GameName(game))), null);
                // Other launch options were found, so the switch reports what is actually set
                // rather than what was asked. The folder is not used in launch-options mode, hence
                // the empty string.
                return IsSteamLaunchOn(game, "");
            default:
                ShowSteamWindow(Again(on
                    ? Strings.T("launcher.steam.write_failed_on", write.Error ?? "")
                    : Strings.T("launcher.steam.write_failed_off", write.Error ?? "")), null);
                return false;
        }
    }

    /// <summary>The window's text, with the line to paste where Steam can't be written for it.</summary>
    private void ShowSteamWindow(string text, string? line, bool busy = false)
    {
        _steamText.Text = text;
        // The line and its copy button appear only when there is a line to paste.
        _steamLine.Visible = _steamCopy.Visible = line != null;
        _steamLine.Text = line ?? "";
        // While busy, the OK button is hidden, so the window can't be dismissed by it or by Escape
        // until Steam has closed.
        _steamOk.Visible = !busy;
        if (!_steamWindow.Visible) _steamWindow.Open();
    }

    private void BuildSteamLaunchModals()
    {
        _steamConfirm = new ConfirmationModal("SteamConfirm", 520);
        AddChild(_steamConfirm.Root);
        this.Named(_steamConfirm.No, "SteamConfirm.No");
        this.Named(_steamConfirm.Yes, "SteamConfirm.Yes");

        _steamWindow = new ActionModal("SteamWindow", 560);
        AddChild(_steamWindow.Root);
        _steamText = LauncherTheme.Label("", 14, LauncherTheme.Text, wrap: true);
        _steamWindow.Content.AddChild(_steamText);
        _steamLine = this.Named(new LineEdit { Editable = false, SelectAllOnFocus = true, Visible = false }, "SteamWindow.Line");
        _steamLine.AddThemeFontSizeOverride("font_size", 13);
        _steamWindow.Content.AddChild(_steamLine);
        _steamCopy = this.Named(_steamWindow.AddAction(Strings.T("launcher.steam.copy"), () => DisplayServer.ClipboardSet(_steamLine.Text), false), "SteamWindow.Copy");
        _steamOk = this.Named(_steamWindow.AddAction(Strings.T("launcher.common.ok"), CloseSteamWindow, true), "SteamWindow.OK");
    }

    private void CloseSteamWindow()
    {
        if (_steamWindow.Visible) _steamWindow.Close();
        RebuildLists();
    }

    /// <summary>Escape goes to the Steam windows before the screen's own.</summary>
    private bool SteamLaunchEscape()
    {
        // The confirmation is answered "no", which runs its decline action and reverts the switch.
        if (_steamConfirm.Visible) { _steamConfirm.Answer(false); return true; }
        if (_steamWindow.Visible && _steamOk.Visible) { CloseSteamWindow(); return true; }
        // A busy window still takes Escape, so the screen behind it doesn't act on it.
        return _steamWindow.Visible;
    }

    /// <summary>true where an open Steam window keeps <paramref name="control"/> not clickable.</summary>
    private bool? SteamLaunchCovers(Control control)
    {
        foreach (Control window in new Control[] { _steamConfirm.Root, _steamWindow.Root })
        {
            if (!window.Visible) continue;
            // Only the first visible window decides, with the confirmation checked before the
            // message window. The window's own controls and the chrome stay clickable.
            return !window.IsAncestorOf(control) && !_chrome.IsAncestorOf(control);
        }

        // Null means no Steam window is open, and the caller decides for itself.
        return null;
    }

    /// <summary>The Steam switch: whether it launches from Steam, and a way back out of that.</summary>
    private Control SteamLaunchSwitch(GameSourceRecord record)
    {
        var toggle = this.Named(new CheckButton
        {
            Text = Strings.T("launcher.steam.enable"),
            ButtonPressed = IsSteamLaunchOn(record.Game, record.Path),
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            TooltipText = Strings.T("launcher.steam.switch_tooltip"),
        }, "Chosen.SteamLaunch");
        toggle.AddThemeFontSizeOverride("font_size", 14);
        toggle.Toggled += on => SetSteamLaunch(record.Game, record.Path, on, ok =>
        {
            // Refused, the switch goes back to what is actually set.
            if (!ok && GodotObject.IsInstanceValid(toggle)) toggle.SetPressedNoSignal(IsSteamLaunchOn(record.Game, record.Path));
            // The rebuild is deferred, so the lists aren't rebuilt while this toggle's own signal
            // is still running.
            Callable.From(RebuildLists).CallDeferred();
        });
        return toggle;
    }

    /// <summary>The way to start the original game where it won't start under Steam; on the install's own row.</summary>
    private Button LaunchOriginalButton(GameSourceRecord record)
    {
        var button = this.Named(LauncherTheme.IconButton(Strings.T("launcher.steam.launch_original"), "play", 16), "Chosen.LaunchOriginal");
        button.TooltipText = Strings.T("launcher.steam.launch_original_tooltip");
        button.Pressed += () => LaunchOriginal(record.Game, record.Path);
        return button;
    }
}
