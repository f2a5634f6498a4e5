/*
 * Holds a launch behind a modal overlay until the listed workshop items are installed, then raises
 * at most one of Downloaded, LaunchAnyway or Cancelled. The constructor builds one label-and-bar
 * row per waited id and paints it from the given snapshot. After that, _Process starts PollAsync
 * at most once per PollMs, and only while no poll is in flight and the screen is not finished.
 * Each poll may replace the snapshot and feeds the summed bytes into the stall tracker. It then
 * either finishes or repaints the rows. Launch, Cancel and a completed poll each check and set
 * _finished before raising their event, so whichever runs first wins and later ones do nothing.
 */
using System.Globalization;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.Workshop;
using Godot;

namespace Pelbenia.Game.Launcher;

// The interstitial that holds a launch until the workshop items it launches with arrive: it
// sits over the launcher while Steam fetches them, shows how far along each one is, and offers
// to launch anyway with the pending items passed. It polls with HasChanged and rescans only when
// the library actually moved.
//
// Keyboard rule: Escape cancels and routes through the same action as the Cancel button. The
// buttons take no focus. _UnhandledInput acts only when HandlesEscape is set.
public partial class WorkshopWaitScreen : ColorRect
{
    /// <summary>
    /// Milliseconds between polls, measured from when the previous poll completed rather than from
    /// when it started.
    /// </summary>
    public const ulong PollMs = 1000;

    readonly WorkshopLibrary _library;
    readonly WorkshopRecord _record;
    /// <summary>
    /// Only ids are kept. Items are looked up again in whichever snapshot is current, so the rows
    /// follow rescans.
    /// </summary>
    readonly List<string> _waited;
    readonly WorkshopStall _stall = new();
    readonly List<(string Id, Label Line, ProgressBar Bar)> _rows = [];
    /// <summary>
    /// Ids already logged as downloading, so each item's first-bytes message prints once per
    /// screen.
    /// </summary>
    readonly HashSet<string> _started = new(StringComparer.Ordinal);

    readonly bool _checkRun;

    /// <summary>
    /// Replaced only when a rescan returns a result. An unchanged library or a failed read leaves
    /// it in place.
    /// </summary>
    WorkshopSnapshot _snapshot;
    WorkshopStallKind _stallKind;

    Label _title;
    Label _stallLine;
    VBoxContainer _list;

    ulong _nextPoll;
    /// <summary>
    /// True while a poll is awaiting its background work, which stops _Process from starting
    /// overlapping scans.
    /// </summary>
    bool _polling;
    bool _finished;

    // The resolved items this wait holds the launch for, in launch order.
    public IEnumerable<WorkshopItem> Waited => _waited.Select(_snapshot.Find).OfType<WorkshopItem>();

    public event Action<WorkshopSnapshot> Downloaded;
    public event Action LaunchAnyway;
    public event Action Cancelled;

    public WorkshopWaitScreen(WorkshopLibrary library, WorkshopSnapshot snapshot,
                              IReadOnlyList<WorkshopItem> waited, WorkshopRecord record,
                              Func<Control, string, Control> name, bool checkRun)
    {
        _library = library;
        _snapshot = snapshot;
        _record = record;
        // ToList copies the ids, so later changes to the caller's list do not reach this screen.
        _waited = waited.Select(i => i.Id).ToList();
        _checkRun = checkRun;

        Name = "WorkshopWait";
        Color = new Color(0.010f, 0.012f, 0.016f, 0.62f);
        // Stop keeps mouse input from passing through to the launcher underneath.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Build has to run before ShowRows, because ShowRows walks _rows and writes _stallLine,
        // and Build creates both.
        Build(name);
        ShowRows();
    }

    void Build(Func<Control, string, Control> name)
    {
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var card = new PanelContainer { CustomMinimumSize = new Vector2(640, 0) };
        var panel = LauncherTheme.Box(new Color("161920"), LauncherTheme.BorderStrong, radius: 10,
                                      margin: 22, border: 1);
        panel.ShadowColor = new Color(0, 0, 0, 0.6f);
        panel.ShadowSize = 36;
        panel.ShadowOffset = new Vector2(0, 8);
        card.AddThemeStyleboxOverride("panel", panel);
        center.AddChild(card);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        card.AddChild(column);

        _title = LauncherTheme.Label(Strings.N("launcher.workshop.wait.title", _waited.Count), 22, null, false, 600);
        column.AddChild(_title);

        var body = LauncherTheme.Label(Strings.T("launcher.workshop.wait.body"), 15,
                                       LauncherTheme.Muted, wrap: true);
        body.CustomMinimumSize = new Vector2(596, 0);
        column.AddChild(body);

        _list = new VBoxContainer();
        _list.AddThemeConstantOverride("separation", 6);
        column.AddChild(_list);

        foreach (string id in _waited)
        {
            var line = LauncherTheme.Label("", 14);
            line.ClipText = true;
            line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

            var bar = new ProgressBar
            {
                MinValue = 0,
                MaxValue = 100,
                CustomMinimumSize = new Vector2(0, 18),
                ShowPercentage = false,
            };
            // The bar's name is built from the item id through the caller's callback. The
            // callback's return value is not used here.
            name(bar, "Workshop.Bar." + id);

            // Label then bar are added per id, so _list alternates line and bar in _waited order.
            _list.AddChild(line);
            _list.AddChild(bar);
            _rows.Add((id, line, bar));
        }

        _stallLine = LauncherTheme.Label("", 14, LauncherTheme.Warn, wrap: true);
        _stallLine.CustomMinimumSize = new Vector2(596, 0);
        // Stays hidden until ShowRows finds a stall kind that has text.
        _stallLine.Visible = false;
        column.AddChild(_stallLine);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 8);
        column.AddChild(actions);

        // FocusMode None keeps Escape handling to _UnhandledInput and Escape rather than a focused
        // button.
        var cancel = (Button)name(new Button { Text = Strings.T("launcher.common.cancel"), FocusMode = FocusModeEnum.None },
                                  "Workshop.Cancel");
        cancel.Pressed += Cancel;

        var anyway = (Button)name(LauncherTheme.IconButton(Strings.T("launcher.workshop.wait.launch_anyway"), "play", 16),
                                  "Workshop.LaunchAnyway");
        anyway.FocusMode = FocusModeEnum.None;
        anyway.TooltipText = Strings.T("launcher.workshop.wait.launch_anyway_tooltip");
        LauncherTheme.Primary(anyway);
        anyway.Pressed += Launch;

        foreach (var button in new[] { cancel, anyway })
        {
            button.CustomMinimumSize = new Vector2(104, 38);
            actions.AddChild(button);
        }
    }

    public override void _Ready()
    {
        // The first poll waits a full interval. The constructor has already painted the initial
        // rows.
        _nextPoll = Time.GetTicksMsec() + PollMs;
        ConsoleLog.Print("workshop: waiting for " + string.Join(", ", Waited));
    }

    public override void _Process(double delta)
    {
        if (_finished || _polling || Time.GetTicksMsec() < _nextPoll)
            return;
        // The returned Task is not awaited. _polling is set synchronously at the start of
        // PollAsync, so the next frame's check already sees it.
        PollAsync();
    }

    // When set, this screen takes the escape binding itself and cancels on it.
    public bool HandlesEscape { get; init; }

    // The screen's own window-level route for a cancel.
    public override void _UnhandledInput(InputEvent @event)
    {
        if (!HandlesEscape || !@event.IsActionPressed("ui_cancel"))
            return;
        GetViewport().SetInputAsHandled();
        Cancel();
    }

    // Lands on the same Cancel as the button; `_finished` keeps it to a single run.
    public void Escape() => Cancel();

    // HasChanged here and the Steam probe off the main thread. A failed read keeps the last
    // snapshot and counts Steam as running.
    async Task PollAsync()
    {
        // This is set before the first await, which blocks re-entry from the very next _Process.
        _polling = true;

        // The background lambda compares against the snapshot this poll started from, not whatever
        // _snapshot holds when the lambda runs.
        var since = _snapshot;
        WorkshopSnapshot after;
        bool running;
        try
        {
            (after, running) = await Task.Run(() => (
                _library.HasChanged(since) ? _library.ScanCurrent() : null,
                SteamRunning.Check()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            (after, running) = (null, true);
        }

        _polling = false;
        _nextPoll = Time.GetTicksMsec() + PollMs;
        // The screen may have finished or been freed while the background work ran, so nothing
        // below may touch it then.
        if (_finished || !GodotObject.IsInstanceValid(this))
            return;

        if (after != null)
            _snapshot = after;

        // Waited is re-evaluated against the possibly new snapshot. _started.Add returns true only
        // the first time an id shows bytes.
        foreach (WorkshopItem item in Waited)
            if (item.DownloadedBytes > 0 && _started.Add(item.Id))
                ConsoleLog.Print($"workshop: wait: {item.Id} downloading ({item.DownloadedBytes.ToString(CultureInfo.InvariantCulture)} bytes so far)");

        // Items missing from the snapshot add nothing to the sum.
        long bytes = Waited.Sum(i => i.DownloadedBytes);
        // Ticks are converted to seconds as a double. For example, 12345 ms becomes 12.345.
        WorkshopStallKind stall = _stall.Update(Time.GetTicksMsec() / 1000.0, bytes, running);
        // Only a change of stall kind is logged, not every poll.
        if (stall != _stallKind)
        {
            _stallKind = stall;
            ConsoleLog.Print("workshop: wait: " + StallName(stall));
        }

        // On completion the rows are not repainted, since the listener takes over with the final
        // snapshot.
        if (WorkshopStartWait.Done(_snapshot, _waited))
        {
            _finished = true;
            ConsoleLog.Print("workshop: every item waited for is installed: " + _snapshot.Describe());
            Downloaded?.Invoke(_snapshot);
            return;
        }

        ShowRows();
    }

    // Progress from the last known snapshot, so a failed rescan keeps the last readout on screen.
    public void ShowRows()
    {
        foreach (var (id, line, bar) in _rows)
        {
            WorkshopItem item = _snapshot.Find(id);
            // An item absent from the snapshot shows zero bytes and an unknown total.
            long bytes = item?.DownloadedBytes ?? 0;
            long? total = item == null ? null : _record.FileSizeOf(item);
            string name = _record.DisplayName(id);

            // A missing or pending item shows progress against a known total, bytes alone when the
            // total is unknown but bytes arrived, or just its name when there is nothing yet. An
            // installed item shows the done text.
            string text = item == null || item.IsPending
                ? (total != null
                    ? Strings.T("launcher.workshop.wait.item", name, LauncherScreen.Bytes(bytes), LauncherScreen.Bytes(total.Value))
                    : bytes > 0
                        ? Strings.T("launcher.workshop.wait.item_size_unknown", name, LauncherScreen.Bytes(bytes))
                        : Strings.T("launcher.workshop.wait.item_name", name))
                : Strings.T("launcher.workshop.wait.item_done", name);
            // Text is assigned only when it differs, so unchanged rows are left untouched each
            // poll.
            if (line.Text != text)
                line.Text = text;

            // Installed items read as a full bar. Otherwise Fraction decides, and a null result
            // switches the bar to indeterminate without changing its value.
            double? fraction = item != null && !item.IsPending ? 1.0 : WorkshopStartWait.Fraction(bytes, total);
            bar.Indeterminate = fraction == null;
            if (fraction != null)
                bar.Value = fraction.Value * 100;
        }

        string stall = _stallKind switch
        {
            WorkshopStallKind.SteamNotRunning => Strings.T("launcher.workshop.wait.stall_not_running"),
            WorkshopStallKind.NoProgress => Strings.T("launcher.workshop.wait.stall_no_progress"),
            _ => "",
        };
        if (_stallLine.Text != stall)
            _stallLine.Text = stall;
        // The line shows only when the current stall kind has text.
        _stallLine.Visible = stall.Length > 0;
    }

    void Launch()
    {
        if (_finished)
            return;
        _finished = true;

        // Only items still pending are passed. The record is saved before LaunchAnyway is raised,
        // so the listener acts after the pass is persisted.
        var pending = Waited.Where(i => i.IsPending).ToList();
        _record.Pass(pending);
        _record.Save();
        ConsoleLog.Print("workshop: wait: launch anyway, passed " + string.Join(", ", pending.Select(i => i.Id + "@" + WorkshopRecord.PendingVersion(i))));

        LaunchAnyway?.Invoke();
    }

    void Cancel()
    {
        if (_finished)
            return;
        _finished = true;
        ConsoleLog.Print("workshop: wait: cancelled");
        Cancelled?.Invoke();
    }

    /// <summary>
    /// These English names go to the console log only. ShowRows uses the localized strings.
    /// </summary>
    static string StallName(WorkshopStallKind kind) => kind switch
    {
        WorkshopStallKind.SteamNotRunning => "stalled: Steam isn't running",
        WorkshopStallKind.NoProgress => "stalled: no progress for 30 s",
        _ => "downloading",
    };

    // Test seam: what the screen is showing right now, with the download bars read back as
    // percentages.
    public void Describe(List<string> lines)
    {
        // The polling flag is written as 1 or 0.
        lines.Add($"workshop_wait=open items={string.Join(',', _waited)} stall={_stallKind} polling={(_polling ? 1 : 0)}");
        foreach (var (id, _, bar) in _rows)
        {
            WorkshopItem item = _snapshot.Find(id);
            // An id whose item is absent from the current snapshot reads as gone.
            string state = item == null ? "gone" : WorkshopItem.StateName(item.State);
            string percent = bar.Indeterminate
                ? "indeterminate"
                : bar.Value.ToString("0.0", CultureInfo.InvariantCulture);
            // Size reads unknown when the item is absent or FileSizeOf gives null. The display
            // name is produced in English, so the line does not depend on the active language.
            lines.Add($"workshop_wait.{id}={state} bytes={item?.DownloadedBytes ?? 0} size={(item == null ? null : _record.FileSizeOf(item))?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} bar={percent} \"{Strings.InEnglish(() => _record.DisplayName(id))}\"");
        }
    }
}
