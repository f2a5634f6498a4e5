/*
 * Runs a Linux uninstall dialog as a small state machine kept in _state: confirm, steam, gamemode,
 * busy and done. The constructor builds the plan and the list of Steam config files once, then
 * lays out the prompt, the optional settings-and-saves checkbox with its paths, and a status line,
 * and refuses at once when not on Linux or when the plan carries a refusal. Pressing Uninstall
 * goes straight to Run when no Steam launch option points here, and turns the options off first
 * when Steam is not running. Otherwise it asks to close Steam; the closing and the options change
 * run on a worker thread, and the result comes back through a deferred call. Run removes the menu
 * entries and starts the helper; a caught IO, access or process error there, or a failed Steam
 * step, returns to the confirm view with the reason shown in the status line.
 */
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Removes Pelbenia's taskbar and application-menu entries (<see cref="LinuxUninstall"/>) and starts
/// a helper that removes the folder, its leftovers and, if switched on, settings and saves once
/// Pelbenia exits. Steam launch options that point at Pelbenia are switched off first; a running
/// Steam is asked to close for that.
/// </summary>
public sealed class LinuxUninstallWindow : ActionModal, IStandaloneLauncherWindow
{
    readonly LinuxAppPlaces _places;
    readonly LinuxUninstallPlan _plan;
    readonly IReadOnlyList<string> _steamFiles;
    readonly Label _text;
    readonly Label _status;
    readonly CheckBox _userData;
    readonly VBoxContainer _userDataList;
    /// <summary>
    /// Keyed by the dotted name given to Named, so Find and ShownControls use that key while the
    /// Godot node carries the underscored form.
    /// </summary>
    readonly Dictionary<string, Control> _named = new(StringComparer.Ordinal);
    /// <summary>
    /// One of "confirm", "steam", "gamemode", "busy" or "done"; OnCancel, OnUninstall and Describe
    /// branch on it.
    /// </summary>
    string _state = "confirm";
    /// <summary>
    /// Set only while the worker thread closes Steam; it makes Escape and OnUninstall do nothing
    /// until the deferred callback clears it.
    /// </summary>
    bool _busy;

    public LinuxUninstallWindow(LinuxAppPlaces places, string here, IEnumerable<string> gameFolders)
        : base("LinuxUninstall", 600, "delete")
    {
        _places = places;
        _plan = LinuxUninstall.Plan(places, here, gameFolders);
        // Only the list of files is fixed here; whether a launch option points at Pelbenia is read
        // from them again in ConfirmText, OnUninstall and Describe, so the text follows changes
        // made since.
        _steamFiles = SteamLaunchOptions.ConfigFiles(InstallDetector.DefaultSteamFolders());

        MakeStandalone();
        Title.Text = Strings.T("launcher.uninstall.title");
        _text = Named(LauncherTheme.Label(ConfirmText(), 14, LauncherTheme.Text, true), "LinuxUninstall.Text");
        Content.AddChild(_text);

        _userData = Named(Choice(Strings.T("launcher.uninstall.user_data")), "LinuxUninstall.UserData");
        _userData.Toggled += _ => UpdateList();
        Content.AddChild(_userData);
        _userDataList = new VBoxContainer();
        _userDataList.AddThemeConstantOverride("separation", 0);
        foreach (var path in _plan.UserData)
        {
            var label = LauncherTheme.Label(Shown(path), 13, LauncherTheme.Faint);
            label.TooltipText = path;
            // Godot labels ignore the mouse by default; Pass lets the tooltip with the full path
            // appear while the event still reaches the parent.
            label.MouseFilter = Control.MouseFilterEnum.Pass;
            label.ClipText = true;
            label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            // A small minimum width with clipping lets a long path trim to an ellipsis instead of
            // setting the panel's minimum width.
            label.CustomMinimumSize = new Vector2(40, 0);
            _userDataList.AddChild(label);
        }
        var indent = new MarginContainer();
        indent.AddThemeConstantOverride("margin_left", 30);
        // The negative top margin pulls the path list up under the checkbox it belongs to.
        indent.AddThemeConstantOverride("margin_top", -8);
        indent.AddChild(_userDataList);
        Content.AddChild(indent);
        // With no settings or saves to remove, both the checkbox and its list stay hidden.
        _userData.Visible = indent.Visible = _plan.UserData.Count > 0;
        _status = Named(LauncherTheme.Label("", 13, LauncherTheme.Bad, true), "LinuxUninstall.Status");
        _status.Visible = false;
        Content.AddChild(_status);

        Cancel = Named(AddAction(Strings.T("launcher.common.cancel"), OnCancel), "LinuxUninstall.Cancel");
        Uninstall = Named(AddAction(Strings.T("launcher.uninstall.uninstall"), OnUninstall, primary: true), "LinuxUninstall.Uninstall");

        // Refusing leaves Cancel usable, so the window can still be closed.
        if (!OperatingSystem.IsLinux()) Refuse(Strings.T("launcher.uninstall.linux_only"));
        else if (_plan.Refusal is { } why) Refuse(Strings.T("launcher.uninstall.refused", why));
        // Sets the initial dimming of the paths, since Toggled has not fired yet.
        UpdateList();
    }

    public LinuxUninstallPlan Plan => _plan;
    public event Action QuitRequested;
    public Button Uninstall { get; }
    public Button Cancel { get; }

    public Control Find(string name) => _named.GetValueOrDefault(name);
    public IEnumerable<string> ShownControls() => _named.Where(n => n.Value.IsVisibleInTree()).Select(n => n.Key);

    public void Describe(List<string> lines)
    {
        // user_data and refused are written as 1 or 0; steam_launch is read from the files again
        // on each call.
        lines.Add($"linux_uninstall={_state} install={_plan.Install} user_data={(_userData.ButtonPressed ? 1 : 0)} steam_launch={string.Join(',', LinuxUninstall.SteamLaunchOn(_steamFiles))} refused={(_plan.Refusal is null ? 0 : 1)}");
        lines.Add("entries=" + string.Join(',', _plan.Entries));
        lines.Add("user_data_places=" + string.Join(',', _plan.UserData));
        lines.Add("leftovers=" + string.Join(',', _plan.Leftovers));
        lines.Add("text=" + _text.Text);
        if (_status.Visible) lines.Add("linux_uninstall_status=" + _status.Text);
        lines.Add("controls=" + string.Join(',', ShownControls()));
    }

    public void Escape()
    {
        if (!_busy) OnCancel();
    }

    string ConfirmText()
    {
        var on = LinuxUninstall.SteamLaunchOn(_steamFiles);
        return on.Count == 0
            ? Strings.T("launcher.uninstall.confirm", Shown(_plan.Install))
            : Strings.T("launcher.uninstall.confirm_steam", Shown(_plan.Install), on.Select(LauncherScreen.GameName).Aggregate((a, b) => Strings.T("launcher.common.list_and", a, b)));
    }

    void UpdateList()
    {
        // Every child was added as a Label in the constructor, so the cast holds.
        foreach (Label label in _userDataList.GetChildren(false))
            label.Modulate = _userData.ButtonPressed ? Colors.White : new Color(1, 1, 1, 0.6f);
    }

    void Refuse(string why)
    {
        ShowStatus(why, LauncherTheme.Bad);
        Uninstall.Disabled = _userData.Disabled = true;
        ConsoleLog.Print("launcher: uninstall refused: " + why);
    }

    void ShowStatus(string text, Color? color = null)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", color ?? LauncherTheme.Bad);
        // An empty text hides the status line, which is how Confirming clears it.
        _status.Visible = text.Length > 0;
    }

    void OnCancel()
    {
        // From the Steam question, Cancel returns to the confirm view instead of quitting.
        if (_state == "steam")
        {
            ConsoleLog.Print("launcher: uninstall: Steam not closed; nothing changed");
            Confirming();
            return;
        }
        // In every other state, including gamemode, where Cancel reads Close, Cancel quits.
        ConsoleLog.Print($"launcher: uninstall: {(_state == "done" ? "closed after uninstalling" : "cancelled, nothing changed")}; quitting");
        QuitRequested?.Invoke();
    }

    void Confirming()
    {
        _state = "confirm";
        _text.Text = ConfirmText();
        _userData.Visible = _plan.UserData.Count > 0;
        ((Control)_userDataList.GetParent()).Visible = _plan.UserData.Count > 0;
        Uninstall.Text = Strings.T("launcher.uninstall.uninstall");
        Cancel.Text = Strings.T("launcher.common.cancel");
        Uninstall.Visible = true;
        // Callers that need a message call ShowStatus after Confirming, since this line would
        // clear it.
        ShowStatus("");
    }

    void OnUninstall()
    {
        // The Disabled check also blocks refused windows, whose Uninstall button Refuse disabled.
        if (_busy || Uninstall.Disabled) return;
        if (_state == "steam")
        {
            CloseSteamAndUninstall();
            return;
        }
        if (_plan.Refusal is not null || !OperatingSystem.IsLinux()) return;

        ShowStatus("");
        var on = LinuxUninstall.SteamLaunchOn(_steamFiles);
        ConsoleLog.Print($"launcher: uninstall: {_plan.Install} (settings and saves {(_userData.ButtonPressed ? "too" : "kept")}; Steam launch on: {(on.Count == 0 ? "none" : string.Join(",", on))})");
        if (on.Count == 0)
        {
            Run(steamChanged: false);
            return;
        }
        // With Steam closed, the options can be changed directly and the uninstall follows in the
        // same call.
        if (!SteamClient.IsRunning())
        {
            var why = TurnOffSteam();
            if (why is not null) ShowStatus(why);
            else Run(steamChanged: true);
            return;
        }
        // Steam is running: it is asked to close, and nothing is done until it has.
        if (SteamClient.IsGameMode()) // it can't be said to be closed
        {
            // Only Close remains, so the user has to leave Game Mode and start over.
            ConsoleLog.Print("launcher: uninstall: Game Mode with Steam launch on; nothing changed");
            _state = "gamemode";
            _text.Text = Strings.T("launcher.uninstall.game_mode");
            HideChoices();
            Uninstall.Visible = false;
            Cancel.Text = Strings.T("launcher.common.close");
            return;
        }
        ConsoleLog.Print("launcher: uninstall: asks to close Steam");
        _state = "steam";
        _text.Text = Strings.T("launcher.uninstall.close_steam_question");
        HideChoices();
        // The next press of this button reaches CloseSteamAndUninstall through the "steam" branch
        // above.
        Uninstall.Text = Strings.T("launcher.steam.close_steam");
    }

    void HideChoices() => _userData.Visible = ((Control)_userDataList.GetParent()).Visible = false;

    /// <summary>
    /// Turns the Steam launch options off in the account files; null when that worked, else why not.
    /// </summary>
    string TurnOffSteam()
    {
        var turned = LinuxUninstall.TurnOffSteamLaunch(_steamFiles, out var why);
        ConsoleLog.Print($"launcher: uninstall: Steam launch options off ({_steamFiles.Count} account(s)): {turned}{(why is null ? "" : " (" + why + ")")}");
        // Any result other than Failed counts as success.
        return turned == SteamLaunchOptions.Result.Failed ? Strings.T("launcher.uninstall.steam_failed", why) : null;
    }

    /// <summary>
    /// Off the main thread: Steam is closed, the options turned off and Steam started again;
    /// the uninstall then goes on back on the main thread.
    /// </summary>
    void CloseSteamAndUninstall()
    {
        _busy = true;
        _state = "busy";
        _text.Text = Strings.T("launcher.steam.closing");
        // Both buttons stay disabled until the deferred callback re-enables them.
        Uninstall.Disabled = Cancel.Disabled = true;
        Task.Run(() =>
        {
            // TurnOffSteam runs inside WhileClosed, so around.Result holds its error text or null.
            var around = SteamClient.WhileClosed(TurnOffSteam, TimeSpan.FromSeconds(60));
            ConsoleLog.Print($"launcher: uninstall: Steam {(around.Closed ? "closed" : "didn't close")}; {(around.Started ? "running" : "couldn't be started again")}");
            Callable.From(() =>
            {
                // The window may have been freed while Steam was closing; the callback then does
                // nothing.
                if (!GodotObject.IsInstanceValid(Root)) return;
                _busy = false;
                Uninstall.Disabled = Cancel.Disabled = false;
                // Either Steam did not close, or it closed but turning the options off failed; in
                // both cases nothing was uninstalled.
                if (!around.Closed || around.Result is not null)
                {
                    Confirming(); // nothing taken - asked again, not sent home
                    ShowStatus(around.Closed ? around.Result : Strings.T("launcher.uninstall.steam_didnt_close"));
                    return;
                }
                // around.Started is passed on so the done text can say that Steam was not started
                // again.
                Run(steamChanged: true, around.Started);
            }).CallDeferred();
        });
    }

    void Run(bool steamChanged, bool steamStarted = true)
    {
        // Read once so that the helper and both log lines use the same choice.
        var userData = _userData.ButtonPressed;
        try
        {
            // The entries are removed before the helper starts; the helper deletes the folder only
            // after Pelbenia exits.
            var removed = LinuxUninstall.RemoveEntries(_plan);
            ConsoleLog.Print("launcher: uninstall: entries removed: " + (removed.Count == 0 ? "none" : string.Join(", ", removed)));
            var helper = LinuxUninstall.StartHelper(_places, _plan, userData);
            ConsoleLog.Print($"launcher: uninstall: helper {helper} started; it removes {_plan.Install}{(_plan.Leftovers.Count > 0 ? ", " + string.Join(", ", _plan.Leftovers) : "")}{(userData && _plan.UserData.Count > 0 ? ", " + string.Join(", ", _plan.UserData) : "")} when Pelbenia exits");
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ConsoleLog.Print("launcher: uninstall failed: " + e.Message);
            Confirming(); // still here; asked again, not sent home
            ShowStatus(Strings.T("launcher.uninstall.failed", e.Message));
            return;
        }
        _state = "done";
        // steamStarted defaults to true, so only a Steam restart that failed after Steam was
        // closed picks the other text.
        _text.Text = steamChanged && !steamStarted ? Strings.T("launcher.uninstall.done_steam_not_restarted") : Strings.T("launcher.uninstall.done");
        HideChoices();
        Uninstall.Visible = false;
        Cancel.Text = Strings.T("launcher.common.close");
        ShowStatus("");
        ConsoleLog.Print($"launcher: uninstall: done (settings and saves {(userData ? "removed" : "kept")}); the folder goes when Pelbenia closes");
    }

    T Named<T>(T control, string name) where T : Control
    {
        // Godot node names cannot contain '.', so the dots become underscores only on the node.
        control.Name = name.Replace('.', '_');
        _named[name] = control;
        return control;
    }

    static CheckBox Choice(string text)
    {
        var box = new CheckBox { Text = text, FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = 0, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        box.AddThemeFontSizeOverride("font_size", 14);
        foreach (var name in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            box.AddThemeStyleboxOverride(name, new StyleBoxEmpty { ContentMarginTop = 3, ContentMarginBottom = 3 });
        box.AddThemeIconOverride("checked", LauncherAssets.Mark(false, true));
        box.AddThemeIconOverride("unchecked", LauncherAssets.Mark(false, false));
        box.AddThemeConstantOverride("h_separation", 8);
        return box;
    }

    string Shown(string path) => LinuxUninstall.Shown(_places, path);
}
