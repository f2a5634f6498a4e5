/*
 * Provides the console commands and helpers behind the region-mask view, the problem-report window
 * and its stub server, controller rumble, switching the session's mod plan, and saving and
 * loading. The commands share Main's state: `_area`, `_data`, `_install`, `_modSession`, the save
 * flags `_saving` and `_saveWrite`, and the open screens. A save goes through `WriteSave`, which
 * asks `SaveRefusal` first and then hands a picture to `SaveBehindSavingScreen`. That picture is
 * either the shot `UpdateMenuSaveShot` took when the menu opened or one requested on the spot.
 * `SwitchSessionMods` replaces `_data` and rebinds every holder of it. `SaveLoadServicesFor`
 * bundles folders and load/save callbacks for the save screens, and `SaveLoadCommand` drives
 * whichever of those screens is open from the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Report;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

public partial class Main
{
    /// <summary>view.regionmask [on|off|legend PATH]: paints every object in its own colour, or writes the legend.</summary>
    internal string RegionMaskCommand(string mode, string path)
    {
        switch (mode)
        {
            // With no mode the mask is left as it is and only the status line at the end is
            // returned.
            case null:
                break;

            case "on":
            {
                // "on" walks the area's creatures and world, so it needs a loaded area.
                if (_area == null)
                {
                    throw new ConsoleException("regionmask: no area loaded");
                }

                // The scene hold is taken before the mask is enabled; `RegionMaskOff` releases it
                // after `Disable`, so the two stay paired.
                _scene.HoldForRegionMask();
                var world = _area.World;
                // Maps each creature's visual node to its core object; nodes already freed fail
                // `IsInstanceValid` and are left out, so no disposed node becomes a key.
                var visuals = new Dictionary<Node, GameObject>();
                foreach (CreatureView creature in _area.Creatures)
                {
                    if (GodotObject.IsInstanceValid(creature.Visual.Visual))
                    {
                        // Indexer assignment rather than `Add`: if two creatures share a visual
                        // node, the later one wins instead of throwing.
                        visuals[creature.Visual.Visual] = creature.Core;
                    }
                }

                // The lookup captures the `world` local taken above, so ids are resolved against
                // the world that was loaded when the mask was enabled.
                _regionMask.Enable(GetViewport(), _area.Root, id => world.Get(id), visuals);
                break;
            }

            case "off":
                RegionMaskOff();
                break;

            // "legend" returns its own message early and skips the status line.
            case "legend":
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ConsoleException("usage: view.regionmask legend PATH");
                }

                // The header from `RegionMaskHeader` is passed in for the legend's first line.
                _regionMask.WriteLegend(path, RegionMaskHeader());
                return $"region legend {Path.GetFullPath(path)} objects={_regionMask.Objects.Count}";

            default:
                throw new ConsoleException("usage: view.regionmask [on|off|legend PATH]");
        }

        // Status, e.g. "region mask on meshes=12 objects=5".
        return $"region mask {(_regionMask.On ? "on" : "off")} meshes={_regionMask.Replaced} objects={_regionMask.Objects.Count}";
    }

    private void RegionMaskOff()
    {
        _regionMask.Disable();
        _scene.ReleaseRegionMaskHold();
    }

    /// <summary>The legend's first line: module, area, leader position, camera and viewport size.</summary>
    private string RegionMaskHeader()
    {
        // Invariant culture keeps the decimal point a dot in every locale, so the header reads the
        // same on any machine.
        var invariant = CultureInfo.InvariantCulture;
        // Null when no player is set; the leader field then prints "none".
        var leader = _player?.Core.Position;
        // The heading is converted from radians to degrees and wrapped with `PosMod` into 0–360,
        // e.g. -90° prints as 270.0. Pitch is printed as stored, with two decimals.
        return string.Format(invariant, "module={0} area={1} leader={2} heading={3:0.0} pitch={4:0.00} viewport={5}x{6}",
            _area?.ModuleName ?? "none",
            _area?.AreaName ?? "none",
            leader is { } p ? string.Format(invariant, "{0:0.00},{1:0.00},{2:0.00}", p.X, p.Y, p.Z) : "none",
            Mathf.PosMod(Mathf.RadToDeg(_cameras.Orbit.ViewHeading), 360f),
            _cameras.Orbit.ViewPitch,
            GetViewport().GetVisibleRect().Size.X,
            GetViewport().GetVisibleRect().Size.Y);
    }

    /// <summary>Opens the report window, creating it the first time.</summary>
    private string OpenProblemReport()
    {
        // report.open treats any non-null result as a failure message. So this returns text when
        // the window can't open, and otherwise whatever `Open` returns.
        if (_area?.World == null || _data == null || _install == null)
        {
            return "no module loaded";
        }

        if (_report == null)
        {
            _report = new ProblemReportWindow();
            // The window is placed at its frame order slot and initialised once; later opens reuse it.
            AddChild(FrameOrder.Place(_report, FrameOrder.ProblemReport));
            _report.Initialize(_ui);
        }

        return _report.Open(new ReportHost(this));
    }

    /// <summary>
    /// Uses `ForceClose`, unlike report.close, which goes through `Close` and can be refused.
    /// </summary>
    private void CloseProblemReport() => _report?.ForceClose();

    /// <summary>
    /// A running report stub's address takes precedence over the base configured from the
    /// "reporturl" argument.
    /// </summary>
    private string ReportBase =>
        _reportStub?.BaseAddress
        ?? ReportUploader.ConfiguredBase(_args.TryGetValue("reporturl", out var b) ? b : null);

    /// <summary>The report.* console commands: opening, filling in, sending and closing the window.</summary>
    internal void BindReportConsole(ConsoleRegistry r)
    {
        // Works even before the window exists, falling back to "report: shown=0".
        r.BindRead("report.window", _ => _report?.Describe() ?? "report: shown=0");

        // After a successful `OpenProblemReport`, `_report` has been created, so `Describe` is
        // safe to call here.
        r.Bind("report.open", _ =>
            OpenProblemReport() is { } failure ? throw new ConsoleException("report: " + failure)
            : _report.Describe());

        // `Report()` throws unless the window is open, so note, save, submit, send and back all
        // require it; the reply counts the characters of the rest of the line.
        r.Bind("report.note", c =>
            Report().SetNote(c.Rest) is { } failure ? throw new ConsoleException("report: " + failure)
            : $"report: note {c.Rest.Length} characters");

        r.Bind("report.save", c =>
        {
            // Only "on" or "off" are accepted; any other first word throws the usage error.
            var on = c.Is(0, "on") ? true : c.Is(0, "off") ? false : throw c.Usage();
            var failure = Report().SetSave(on);
            return failure == null ? "report: save " + (on ? "on" : "off")
                : throw new ConsoleException("report: " + failure);
        });

        r.Bind("report.submit", _ =>
            Report().Submit() is { } failure ? throw new ConsoleException("report: " + failure)
            : "report: preparing");

        // A failure string that already begins with "report:" is not an error; it falls through to
        // the window's description, and only other failures are thrown.
        r.Bind("report.send", _ =>
            Report().Send() is { } failure && !failure.StartsWith("report:", StringComparison.Ordinal)
                ? throw new ConsoleException("report: " + failure)
                : _report.Describe());

        r.Bind("report.back", _ =>
            Report().Back() is { } failure ? throw new ConsoleException("report: " + failure)
            : "report: back");

        r.Bind("report.close", _ =>
        {
            // Checked before `Close`, whose false result is reported as refusing to close while
            // sending.
            if (_report == null || !_report.IsOpen)
            {
                throw new ConsoleException("report: not open");
            }

            return _report.Close() ? "report: closed"
                : throw new ConsoleException("report: can't close while sending");
        });

        r.Bind("report.stub", c => ReportStubCommand(c));
    }

    /// <summary>
    /// The gate for commands that need an open window; an existing but closed window also throws.
    /// </summary>
    private ProblemReportWindow Report() =>
        _report is { IsOpen: true } r ? r
        : throw new ConsoleException("report: the window isn't open");

    /// <summary>on|off, or fail NN and slow SECS to change what the stub answers.</summary>
    private string ReportStubCommand(ConsoleCall c)
    {
        // "on" creates the stub only if none runs. "fail" and "slow" also create one when needed;
        // "report.stub slow 2.5" sets a 2.5-second `Delay`. With no word, only the status is
        // returned.
        if (c.Is(0, "on"))
        {
            _reportStub ??= new ReportStubServer();
        }
        else if (c.Is(0, "off"))
        {
            // "off" disposes the stub and clears the field, so `ReportBase` falls back to the
            // configured address.
            _reportStub?.Dispose();
            _reportStub = null;
        }
        else if (c.Is(0, "fail"))
        {
            (_reportStub ??= new ReportStubServer()).FailWith = c.Int(1);
        }
        else if (c.Is(0, "slow"))
        {
            (_reportStub ??= new ReportStubServer()).Delay = TimeSpan.FromSeconds(c.Float(1));
        }
        else if (c.Has(0))
        {
            // Only an unknown first word is a usage error.
            throw c.Usage();
        }

        // Status includes the stub's address and how many requests it has received.
        return _reportStub is { } s ? $"report: stub on {s.BaseAddress} received={s.Received.Count}" : "report: stub off";
    }

    private Rumble SessionRumble(bool trace)
    {
        // The pad node is created once. `Blocked` and `Enabled` are delegates read on demand, so
        // they follow later changes to `_data` and the block flags.
        if (_padRumble == null)
        {
            _padRumble = new PadRumble { Name = "PadRumble" };
            _padRumble.Blocked = () => RumbleBlocked;
            _padRumble.Enabled = () => _data?.Options.Pelbenia.ControllerVibration == true;
            AddChild(FrameOrder.Place(_padRumble, FrameOrder.PadRumble));
        }

        // The `Rumble` is rebuilt when there is none or when `_data` has been replaced since the
        // last build, e.g. by a mod switch. It needs `_data` to be set.
        if (_padRumble.Rumble == null || _rumbleData != _data)
        {
            _rumbleData = _data;
            _padRumble.Rumble = new Rumble(RumblePatterns.Load(_data.TryGet2DA("rumble")));
        }

        // The environment variable turns tracing on whenever it exists, whatever its value;
        // otherwise each call resets `Trace` to null.
        var tracing = trace || System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_RUMBLE") != null;
        _padRumble.Rumble.Trace = tracing ? ConsoleLog.Print : null;
        return _padRumble.Rumble;
    }

    /// <summary>Rumble is held during module transitions, loading, saving and fades.</summary>
    private bool RumbleBlocked =>
        _transitionPending
        || _arrival is { Arrived: false }
        || _loadingScreen?.Showing == true
        || _saving
        || _fade.Item4 > 0f
        || _fadeRect.Color.A > 0f;

    /// <summary>rumble play N|stop N|clear</summary>
    internal string RumbleCommand(string verb, string arg)
    {
        // Parsed only when play or stop call it, so clear and a bare status ignore `arg`.
        int Pattern() =>
            int.TryParse(arg, out var n) ? n : throw new ConsoleException("rumble: play|stop takes a rumble.2da row");

        // The rumble exists only after `SessionRumble` has run.
        if (_padRumble?.Rumble is not { } rumble)
        {
            throw new ConsoleException("rumble: no game loaded yet");
        }

        // Verbs are matched case-insensitively; null only reports the status.
        switch (verb?.ToLowerInvariant())
        {
            case null: break;
            case "play": rumble.Queue(Pattern(), "the console"); break;
            case "stop": rumble.Stop(Pattern()); break;
            case "clear": rumble.Clear(); break;
            default: throw new ConsoleException("usage: ui.rumble [play N|stop N|clear]");
        }

        // The status entries from `RumbleLines`, joined by spaces.
        return "rumble: " + string.Join(' ', RumbleLines());
    }

    /// <summary>What is playing and whether it reaches the pad, one key=value entry each.</summary>
    internal System.Collections.Generic.List<string> RumbleLines()
    {
        if (_padRumble?.Rumble is not { } rumble)
        {
            // Fixed entries for when no rumble exists yet, in the same key=value form.
            return ["active=none", "sending=0", "why=no-game"];
        }

        // Motor levels print with three decimals in invariant culture, e.g. 0.5 as "0.500".
        const string F = "0.000";
        var lines = new System.Collections.Generic.List<string>
        {
            "left=" + rumble.Left.ToString(F, System.Globalization.CultureInfo.InvariantCulture),
            "right=" + rumble.Right.ToString(F, System.Globalization.CultureInfo.InvariantCulture),
            "active=" + rumble.DescribeActive(),
            $"blocked={(rumble.Blocked ? 1 : 0)}",
            $"sending={(_padRumble.Sending ? 1 : 0)}",
            "why=" + (_padRumble.Sending ? "" : _padRumble.WhyNot),
            $"device={_padRumble.Device}",
            $"enabled={(_padRumble.Enabled?.Invoke() == true ? 1 : 0)}",
        };
        return lines;
    }

    /// <summary>Switches the session to another mod plan and rebinds everything that holds the game data.</summary>
    private void SwitchSessionMods(ModLoadPlan plan)
    {
        // No-op without a mod session or game data, or when the plan matches the current one.
        if (_modSession == null || _data == null || !_modSession.Differs(plan))
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        // `Switch` returns new game data; the install is taken from it so the two stay consistent.
        _data = _modSession.Switch(_data, plan, ConsoleLog.Print);
        _install = _data.Install;
        if (_data.TslLayerProblem is { } problem)
        {
            ConsoleLog.Print(problem);
        }

        // The indexes are prepared first, then shared GUI resources and UI sounds are dropped and
        // each holder is rebound to the new `_data`, so no holder keeps the old data.
        _data.PrepareIndexes();
        GuiResources.ForgetShared();
        _uiSounds.Clear();
        _guiSounds?.Rebind(_data);
        _menuMusic?.Rebind(_data);
        _moviePlayer?.Rebind(_data);
        _tooltips?.Rebind(_data, new GuiResources(_data, new UiIcons(_data.Resources)));
        // The loading screen's resources are rebuilt only if they were built before.
        if (_loadResources != null)
        {
            _loadResources = new GuiResources(_data, new UiIcons(_data.Resources));
            _loadingScreen?.Rebind(_data, _loadResources);
        }

        // Logs e.g. "mods: the session plays A, B, without X (42 ms)".
        var mods = _modSession.Current is { } current ? string.Join(", ", current.Mods.Select(m => m.RecordName)) : "none";
        var leftOut = _modSession.LeftOut.Count > 0
            ? ", without " + string.Join(", ", _modSession.LeftOut.Select(p => p.Part))
            : "";
        ConsoleLog.Print($"mods: the session plays {mods}{leftOut} ({Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms)");
    }

    private void PlayRunMods()
    {
        // Switches to the session's new-game plan; the pending warning is cleared whether or not a
        // session exists.
        if (_modSession != null)
        {
            SwitchSessionMods(_modSession.NewGame);
        }

        _modsWarning = null;
    }

    /// <summary>Reads the save again under the switched mods; keeps the first read when that fails.</summary>
    private Campaign CampaignForSwitchedMods(SaveGame save, Campaign first)
    {
        try
        {
            // Reads the save again against the current `_data` and carries over the first read's
            // session start.
            var campaign = Campaign.FromSave(_data, save);
            campaign.PlayedSessionStart = first.PlayedSessionStart;
            return campaign;
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            ConsoleLog.Print("saveload: the save read again for the session's mods failed, kept as first read: " + e.Message);
            return first;
        }
    }

    /// <summary>Shows the pending mods warning once the module has arrived and the screen is clear.</summary>
    private void ShowModsWarning()
    {
        // When anything is missing, the arrival time is reset, so the wait starts counting again
        // on the next arrival.
        if (_modsWarning is not { } warning || _arrival is not { Arrived: true } arrival || _screens?.Confirm is not { } confirm)
        {
            _modsWarningArrivedMs = null;
            return;
        }

        var now = Time.GetTicksMsec();
        // The wait is measured from the first call after the module has arrived.
        _modsWarningArrivedMs ??= now;
        // && binds tighter than ||: the warning waits while the world is held, or while the fade
        // cover's alpha is above 0.001 and the fade is owned by the arrival or still running, but
        // never longer than ModsWarningWaitMs after arrival.
        if ((arrival.HoldsWorld || _fadeRect.Color.A > 0.001f && (arrival.OwnsFade || _fade.Item4 > 0f))
            && now - _modsWarningArrivedMs.Value < ModsWarningWaitMs)
        {
            return;
        }

        // Cleared before `Show`, so the warning is shown only once.
        _modsWarning = null;
        _modsWarningArrivedMs = null;
        ConsoleLog.Print("mods: warning shown: " + warning.Replace("\n", " / "));
        confirm.Show(warning, false, null, null, null, null, "mods-left-out");
    }

    /// <summary>A folder path as given, or a save's name looked up in the current save folders.</summary>
    internal string? ResolveSaveFolder(string name)
    {
        // An existing directory wins over a save name; a relative path resolves against the
        // current directory.
        if (Directory.Exists(name))
        {
            return Path.GetFullPath(name);
        }

        return _install != null ? CurrentSaveFolders().Find(name) : null;
    }

    /// <summary>Writes the loaded area into a save behind the saving screen.</summary>
    internal string WriteSave(string name, bool quick = false, int? slot = null)
    {
        // Any refusal returns before `_area` is touched.
        var refusal = SaveRefusal();
        if (refusal != null)
        {
            return "can't save: " + refusal;
        }

        // `SaveRefusal` returned null, so `_area` and its world exist.
        var world = _area!.World;
        // Quick saves always use slot 0 and are reported under the name QUICKSAVE.
        SaveBehindSavingScreen(world, _area.ModuleName, name, quick, PictureForSave(), quick ? 0 : slot, false);
        return "saving '" + (quick ? "QUICKSAVE" : name) + "'";
    }

    /// <summary>True while a save is being taken or its write is still running.</summary>
    internal bool SaveBusy => _saving || _saveWrite is { IsCompleted: false };

    /// <summary>Waits for a save write still in flight, ignoring its failure.</summary>
    private async System.Threading.Tasks.Task WaitForSaveWrite()
    {
        // Waits only for an unfinished write; its exception is swallowed so callers can continue.
        if (_saveWrite is { IsCompleted: false } w)
        {
            ConsoleLog.Print("waiting for the save being written");
            try
            {
                await w;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Takes the menu's shot once when it opens, and lets it go when it closes.</summary>
    private void UpdateMenuSaveShot()
    {
        // The menu only counts as open while an area is loaded; the code acts only when that state
        // changes.
        var open = _screens?.Menu?.IsOpen == true && _area != null;
        if (open == _menuWasOpen)
        {
            return;
        }

        _menuWasOpen = open;
        // A shot is requested as the menu opens and dropped when it closes.
        _menuShot = open ? RequestSaveShot() : null;
    }

    /// <summary>The save's picture: the one the menu took when it opened, or one taken now.</summary>
    private Task<byte[]?> PictureForSave() =>
        _screens?.Menu?.IsOpen == true && _menuShot is { } shot ? shot : RequestSaveShot();

    private Task<byte[]?> RequestSaveShot()
    {
        // Without a save-shot pass, or with one marked unavailable, an already completed null task
        // is returned; `AwaitPicture` then captures the screen.
        if (_scene?.SaveShot is not { } pass || pass.Unavailable)
        {
            return Task.FromResult<byte[]?>(null);
        }

        return pass.Request();
    }

    /// <summary>Waits up to a second for the requested picture, then captures the screen directly.</summary>
    private async Task<byte[]?> AwaitPicture(Task<byte[]?> picture)
    {
        // `WhenAny` returns the picture task only if it finished within 1000 ms. A timeout or a
        // null picture leads to the direct capture.
        if (await Task.WhenAny(picture, Task.Delay(1000)) == picture && picture.Result is { } png)
        {
            return png;
        }

        ConsoleLog.Print("save: no picture from the frame; captured directly");
        return CaptureSaveScreen();
    }

    private string? SaveRefusal()
    {
        // Checks run in order and the first one that applies is reported: no module, a save
        // running, a module loading, then the writer's own reason.
        if (_area?.World is not { } world || _install == null)
        {
            return "no module loaded";
        }

        if (SaveBusy)
        {
            return "a save is running";
        }

        if (_transitionPending || _arrival is { Arrived: false } || _loadingScreen?.Showing == true)
        {
            return "a module is loading";
        }

        return SaveGameWriter.RefuseReason(world, _area.ModuleName, false);
    }

    /// <summary>The install's saves folder; null without an install or under -noinstallsaves.</summary>
    private string? InstallSavesFolder() =>
        _install != null && !_args.ContainsKey("noinstallsaves")
            ? SaveFolders.InstallSaves(_install.RootPath)
            : null;

    /// <summary>The folders the save menus list: the user's, the install's and every running mod's.</summary>
    internal SaveFolders CurrentSaveFolders() =>
        SaveFolders.For(GameOptions.SavesFolder(UserDirectory(), _install!.Game), InstallSavesFolder(),
            _data?.Options.Pelbenia.SavesFolder ?? SavesLocation.Original,
            SaveFolders.ModSavesOf(_modSession?.RunMods ?? []));

    /// <summary>The live services the screen's list, I/O and folder names come from; null without a game.</summary>
    private SaveLoadServices? SaveLoadServicesFor(bool inGame)
    {
        // Without an install there are no save folders, so callers get null.
        if (_install == null)
        {
            return null;
        }

        // The folders are read once here and shared by the whole service set.
        var folders = CurrentSaveFolders();
        return new SaveLoadServices
        {
            Folders = folders,
            NameIndex = SaveNameIndex.PathFor(UserDirectory(), _install.Game),
            Game = _install.Game,
            InGame = inGame,
            Load = folder => ShortLoadError(folder, LoadSave(folder, inGame ? CloseMenuForLoad : null)),
            SaveRefusal = SaveRefusal,
            // Only a refusal is reported back, without its prefix.
            Save = (name, slot) =>
            {
                // A refusal comes back stripped of its prefix, e.g. "can't save: a save is
                // running" becomes "a save is running"; a started save gives null.
                var said = WriteSave(name, slot: slot);
                return said != null && said.StartsWith("can't save: ", StringComparison.Ordinal)
                    ? said["can't save: ".Length..]
                    : null;
            },
            OptionsFileMissing = () => _data?.Options.Path is not { } p || !File.Exists(p) || new FileInfo(p).Length == 0,
            CurrentCharacter = () => inGame && _area?.World is { } w ? SaveGroup.ForWorld(w) : null,
        };
    }

    /// <summary>Fills in the save names in the background and decodes their screenshots ahead.</summary>
    private void StartSaveNameFill()
    {
        // Starts only once, since `_saveNameFill` stays set. The screenshots of existing,
        // non-corrupt rows are decoded ahead, with duplicates removed case-insensitively.
        if (_saveNameFill == null && _data != null && SaveLoadServicesFor(false) is { } svc)
        {
            var resources = _data.Resources;
            _saveNameFill = SaveNameFill.Start(svc.Folders, _data.Tlk, svc.Game, svc.NameIndex,
                rows => UiIcons.DecodeAhead(resources, rows.Where(r => r.Exists && !r.Corrupt)
                    .Select(r => SaveList.Side(r, SaveLoadMode.Load, _ => "", null).ScreenTexture)
                    .Distinct(StringComparer.OrdinalIgnoreCase)), ConsoleLog.Print);
        }
    }

    /// <summary>Backs out to the main menu and says so on the console.</summary>
    internal string GoToMainMenu()
    {
        // Returns a fixed confirmation once `ReturnToMainMenu` has run.
        ReturnToMainMenu();
        return "to the main menu";
    }

    /// <summary>saveload load|save [menu] opens a Save/Load screen; any other word is handed to the
    /// open message box, name box or Save/Load screen.</summary>
    internal string SaveLoadCommand(string command)
    {
        // Splits on spaces and commas and drops empty pieces, so "load, menu" gives ["load",
        // "menu"].
        var parts = command.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return "saveload: usage: saveload load|save [menu] | ACTION";
        }

        switch (parts[0].ToLowerInvariant())
        {
            case ("load" or "save") and var verb:
            {
                // "menu" may appear anywhere after the verb. The main menu offers only Load.
                if (parts.Skip(1).Any(p => p.Equals("menu", StringComparison.OrdinalIgnoreCase)))
                {
                    if (verb == "save" || _mainMenu == null)
                    {
                        return "saveload: the main menu offers only the Load screen, and it isn't up";
                    }

                    // Queued to run 0.1 later rather than opened at once.
                    After(0.1, () => OpenMainMenuLoadWhenReady(0));
                    return "saveload: main menu Load Game queued";
                }

                if (_screens?.Menu == null || _area == null)
                {
                    return "saveload: no game running";
                }

                // Opens the menu at the Options tab's row; `FindIndex` gives -1 if no tab has the
                // id "OPT".
                var topRow = Array.FindIndex(GameMenu.Tabs, t => t.Id == "OPT");
                _screens.Menu.Open(topRow);
                // When the Pelbenia options tab is showing, it handles the request; otherwise the
                // Options tab's own load or save button is clicked.
                if (_screens.Menu.Pelbenia is { Visible: true, Tab: MenuTabId.Options })
                {
                    _screens.Menu.PelbeniaOptionsSaveLoad(verb == "load" ? SaveLoadMode.Load : SaveLoadMode.Save);
                    return "saveload: Options tab " + verb;
                }

                var top = _screens.Menu.OptionsHost?.Top;
                var handle = top?.View.Find(verb == "load" ? "BTN_LOADGAME" : "BTN_SAVEGAME");
                if (handle == null)
                {
                    return "saveload: no Options tab";
                }

                handle.Click();
                return "saveload: Options tab " + verb;
            }

            // Takes the first open message box among the three option hosts. Only yes, no, ok and
            // cancel answer it, with yes and ok counting as agreement; other words fall through to
            // the later cases.
            case var w when new[] { ActiveOptions, _mainMenu?.OptionsHost, _screens?.Menu?.OptionsHost }
                    .FirstOrDefault(o => o?.Confirm?.IsOpen == true)?.Confirm is { IsOpen: true } confirm
                && w is "yes" or "no" or "ok" or "cancel":
                confirm.Answer(w == "yes" || w == "ok");
                return "saveload: message box " + w;

            // The in-game Pelbenia Save/Load screen is checked before the main menu's load screen,
            // and both come before the plain Options panels below.
            case var w when (_screens?.Menu?.Pelbenia?.SaveLoad ?? _mainMenu?.PelbeniaLoadScreen) is { } library:
                // While a name is being typed, only name=, ok, cancel and back are accepted.
                if (library.Naming)
                {
                    if (command.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The name is cut from the raw command rather than `parts`, so it keeps
                        // its case, spaces and commas.
                        library.TypeName(command[5..]);
                        return "saveload: name '" + library.Session?.Name + "'";
                    }

                    if (w is "ok" or "cancel" or "back")
                    {
                        library.AnswerName(w == "ok");
                        return "saveload: name box " + w;
                    }

                    return "saveload: the name box takes name=, ok, cancel (not '" + command + "')";
                }

                // Otherwise the first word is handed to the screen's `Automate`; a null result
                // means it didn't recognise the action.
                return library.Automate(parts[0]) is { } libraryAction
                    ? "saveload: " + libraryAction
                    : "saveload: unknown action '" + command + "'";

            // The plain Options save/load panel gets the first word the same way.
            case var w when ActiveOptions?.Top is SaveLoadPanel panel:
                return panel.Automate(parts[0]) is { } action ? "saveload: " + action : "saveload: unknown action '" + command + "'";

            case var w when ActiveOptions?.Top is SaveNameDialog box:
                // The name is typed into the dialog one character at a time.
                if (command.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var c in command[5..])
                    {
                        box.Type(c);
                    }

                    return "saveload: name '" + box.Text + "'";
                }

                // Only ok, cancel and back act; other words get the usage reply.
                if (w == "ok")
                {
                    box.Ok();
                }
                else if (w is "cancel" or "back")
                {
                    box.Cancel();
                }
                else
                {
                    return "saveload: the name box takes name=, ok, cancel (not '" + command + "')";
                }

                return "saveload: name box " + w;

            // Reached when no screen or box matched the first word.
            default:
                return "saveload: no Save/Load screen open for '" + command + "'";
        }
    }
}
