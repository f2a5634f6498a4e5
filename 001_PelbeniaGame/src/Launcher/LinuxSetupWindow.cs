using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Updates;
using Godot;
using static System.StringComparison;
using StringComparer = System.StringComparer;
using Task = System.Threading.Tasks.Task;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Offered on the first run of a packaged copy on Linux: install the game into its home folder with a
/// menu entry and optionally a shortcut on the desktop, or keep it where it is. "Not now" and Escape
/// quit rather than start anyway.
/// </summary>
public sealed partial class LinuxSetupWindow : ActionModal, IStandaloneLauncherWindow
{
    private readonly LinuxAppPlaces _places;
    private readonly string _here;
    private readonly CheckBox _home, _keep, _shortcut;
    private readonly Label _status;
    private readonly Dictionary<string, Control> _named = new(StringComparer.Ordinal);
    private bool _busy;

    /// <summary>Raised when the player quits, and when the copy is kept where it is.</summary>
    public event Action QuitRequested, KeptHere;

    public LinuxSetupWindow(LinuxAppPlaces places, string here)
        : base("LinuxSetup", 600, "arrow_download")
    {
        _places = places;
        _here = here;
        MakeStandalone();
        Title.Text = Strings.T("launcher.linux_setup.title");

        var choice = new ButtonGroup();
        _home = Named(Choice(Strings.T("launcher.linux_setup.home"), choice), "LinuxSetup.Home");
        _keep = Named(Choice(Strings.T("launcher.linux_setup.keep"), choice), "LinuxSetup.Keep");
        // The home folder is chosen unless this copy already runs from it.
        var inPlace = Same(here, places.DefaultTarget);
        _home.ButtonPressed = !inPlace;
        _keep.ButtonPressed = inPlace;

        // When the menu entry already points at the home folder, installing there updates that copy.
        var installedHere = LinuxAppInstall.EntryFolder(places.MenuEntry);
        // When already running in place the home row is hidden, so its label is left as is.
        if (installedHere != null && Same(installedHere, places.DefaultTarget) && !inPlace)
            _home.Text = Strings.T("launcher.linux_setup.update_home");
        // A copy already running from the home folder has only the one choice to show.
        var homeRow = ChoiceRow(_home, places.DefaultTarget);
        homeRow.Visible = !inPlace;
        Content.AddChild(homeRow);
        Content.AddChild(ChoiceRow(_keep, here));

        _shortcut = Named(Choice(Strings.T("launcher.linux_setup.shortcut"), null), "LinuxSetup.Shortcut");
        _shortcut.ButtonPressed = LinuxAppInstall.HasShortcut(places);
        Content.AddChild(_shortcut);

        _status = LauncherTheme.Label("", 13, LauncherTheme.Bad, true, 0);
        _status.Visible = false;
        Content.AddChild(_status);

        // NotNow is assigned before Install, yet Dismiss reads Install.Visible, which only runs
        // after a click, by when both are set.
        NotNow = Named(AddAction(Strings.T("launcher.linux_setup.not_now"), Dismiss, false), "LinuxSetup.NotNow");
        Install = Named(AddAction(Strings.T("launcher.common.install"), DoInstall, true), "LinuxSetup.Install");
    }

    public Button Install { get; }
    public Button NotNow { get; }

    /// <summary>
    /// Whether to ask: always when forced, otherwise on Linux for a packaged copy that is not only
    /// checking a run and is not installed where it runs.
    /// </summary>
    public static bool Wanted(LinuxAppPlaces places, string here, bool force, bool checkRun) =>
        force || OperatingSystem.IsLinux() && PelbeniaVersion.IsPackaged && !checkRun && !LinuxAppInstall.IsInstalledAt(places, here);

    public Control Find(string name) => _named.GetValueOrDefault(name);

    /// <summary>The names of the controls that are shown now.</summary>
    public IEnumerable<string> ShownControls() => _named.Where(n => n.Value.IsVisibleInTree()).Select(n => n.Key);

    /// <summary>The state of the prompt: what is chosen, where it installs, and the shown controls.</summary>
    public void Describe(List<string> lines)
    {
        lines.Add($"linux_setup={(Visible ? "open" : "closed")}"
            + $" target={(_keep.ButtonPressed ? _here : _places.DefaultTarget)}"
            + $" shortcut={(_shortcut.ButtonPressed ? 1 : 0)}"
            + $" menu={_places.MenuEntry} desktop={_places.DesktopShortcut}"
            + $" installed={(LinuxAppInstall.IsInstalledAt(_places, _here) ? 1 : 0)}");
        lines.Add("controls=" + string.Join(',', ShownControls()));
        if (_status.Visible) lines.Add("linux_setup_status=" + _status.Text);
    }

    public void Escape()
    {
        if (!_busy) Dismiss();
    }

    /// <summary>"Not now" and Escape both: the copy quits.</summary>
    private void Dismiss()
    {
        // The log says "closed" when the Install button is hidden.
        ConsoleLog.Print($"launcher: Linux setup: {(Install.Visible ? "not now" : "closed")}; quitting (running from {_here})");
        QuitRequested?.Invoke();
    }

    /// <summary>
    /// Installs on a worker thread; both buttons stay disabled meanwhile, so a second answer cannot follow.
    /// </summary>
    private void DoInstall()
    {
        if (_busy) return;
        // The target is read before the controls are disabled, so it reflects the choice as it was
        // at the click.
        var target = _keep.ButtonPressed ? _here : _places.DefaultTarget;
        _busy = true;
        // Both are disabled together so Escape, Not now and a second Install cannot act during the
        // worker run; _busy guards Escape.
        Install.Disabled = NotNow.Disabled = true;
        Install.Text = Strings.T("launcher.common.installing");
        _status.Visible = false;
        var shortcut = _shortcut.ButtonPressed;
        ConsoleLog.Print($"launcher: Linux setup: installing to {target} (desktop shortcut {(shortcut ? "on" : "off")})");
        // The continuation runs off the main thread, so Finished is deferred to the main thread
        // before it touches any control.
        Task.Run(() => LinuxAppInstall.Install(_places, _here, target, shortcut))
            .ContinueWith(task => Callable.From(() => Finished(task, target, shortcut)).CallDeferred());
    }

    /// <summary>
    /// Back on the main thread: a failed install says why and gives the buttons back; a copy kept
    /// where it is goes on here, and one installed elsewhere is started there while this one quits.
    /// </summary>
    private void Finished(System.Threading.Tasks.Task<string> task, string target, bool shortcut)
    {
        // The window may have been freed while the worker ran.
        if (!GodotObject.IsInstanceValid(Root)) return;
        _busy = false;
        var error = task.Exception?.GetBaseException();
        if (error is null)
        {
            if (shortcut) TrustShortcut(_places.DesktopShortcut);
            ConsoleLog.Print($"launcher: Linux setup: installed to {target} ({task.Result})");
            if (Same(target, _here))
            {
                KeptHere?.Invoke();
                return;
            }
            try
            {
                using var started = Process.Start(new ProcessStartInfo(task.Result, LinuxLauncher.In(target).Arguments)
                    { UseShellExecute = false, WorkingDirectory = target });
                QuitRequested?.Invoke();
                return;
            }
            catch (Exception e) when (e is Win32Exception or IOException)
            {
                error = e;
            }
        }
        ConsoleLog.Print("launcher: Linux setup failed: " + error.Message);
        Install.Disabled = NotNow.Disabled = false;
        Install.Text = Strings.T("launcher.common.install");
        _status.Text = Strings.T("launcher.linux_setup.failed", error.Message);
        _status.Visible = true;
    }

    /// <summary>Registers a control under the name <see cref="Find"/> knows it by.</summary>
    private T Named<T>(T control, string name) where T : Control
    {
        // The dotted name stays the key for Find; only the node name has its dots replaced.
        control.Name = name.Replace('.', '_');    // node names cannot hold dots
        _named[name] = control;
        return control;
    }

    /// <summary>
    /// Marks a desktop file as trusted so the desktop will launch it. A missing or failing gio is
    /// passed over.
    /// </summary>
    private static void TrustShortcut(string file)
    {
        try
        {
            using var gio = Process.Start(new ProcessStartInfo("gio",
                ["set", file, "metadata::trusted", "true"]){ UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // The wait is bounded at 3 s so a hung gio cannot hold setup; gio itself is not
            // killed.
            gio?.WaitForExit(3000);
        }
        catch (Exception e) when (e is Win32Exception or IOException)
        { }
    }

    /// <summary>A choice with the folder it stands for beside it.</summary>
    private static HBoxContainer ChoiceRow(CheckBox choice, string folder)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 0);
        // Applied to the text already set, so the choice must be given its label before its row is
        // built.
        choice.Text = Strings.T("launcher.linux_setup.choice_colon", choice.Text);
        row.AddChild(choice);
        var shown = LauncherTheme.Label(" " + Shown(folder), 14, LauncherTheme.Faint, false, 0);
        shown.TooltipText = folder;
        shown.MouseFilter = Control.MouseFilterEnum.Pass;
        shown.ClipText = true;
        shown.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        shown.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        shown.CustomMinimumSize = new Vector2(40, 0);
        row.AddChild(shown);
        return row;
    }

    /// <summary>A radio button without a group is a check box: the shortcut is not one of the two.</summary>
    private static CheckBox Choice(string text, ButtonGroup group)
    {
        var option = new CheckBox { Text = text, ButtonGroup = group, FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };    // the boxes sit together, not at opposite sides
        option.AddThemeFontSizeOverride("font_size", 14);
        foreach (var s in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            option.AddThemeStyleboxOverride(s, new StyleBoxEmpty { ContentMarginTop = 3f, ContentMarginBottom = 3f });
        var radio = group != null;
        option.AddThemeIconOverride(radio ? "radio_checked" : "checked", LauncherAssets.Mark(radio, true));
        option.AddThemeIconOverride(radio ? "radio_unchecked" : "unchecked", LauncherAssets.Mark(radio, false));
        option.AddThemeConstantOverride("h_separation", 8);
        return option;
    }

    /// <summary>The path with a leading home folder shown as ~.</summary>
    private static string Shown(string path)
    {
        var home = System.Environment.GetEnvironmentVariable("HOME") ?? "";
        // A HOME of "/" or empty is ignored, or every path would become "~..."; the added "/"
        // keeps /home/al from matching /home/alex.
        return home.Length > 1 && path.StartsWith(home + "/", Ordinal) ? "~" + path[home.Length..] : path;
    }

    private static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), Ordinal);
}
