using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Game.Launcher;
using Godot;

namespace Pelbenia.Game;

/// <summary>While play runs, speaks up once each start a Workshop addon it queued has finished.</summary>
/// <remarks>
/// The wait pass can give a start up before the download lands, so its downloads keep watch for
/// the rest of the session: every few seconds a background scan checks the folder, and a watched
/// id that comes complete draws a toast. A delisted or withdrawn download is let go quietly, as
/// is one that finished in an earlier session, since the next start uses it then.
/// </remarks>
public partial class WorkshopDownloadNotice : Node
{
    public const ulong PollMs = 5_000;
    public const double ShownSeconds = 6.0;

    private readonly WorkshopLibrary _library;
    private readonly WorkshopRecord _record;
    private readonly HashSet<string> _watched;
    private readonly Action<string>? _feedback;

    private WorkshopSnapshot _snapshot;
    private CanvasLayer? _layer;
    private VBoxContainer? _lines;
    private ulong _nextPoll;
    private bool _polling;
    private int _showing;

    public WorkshopDownloadNotice(WorkshopLibrary library, WorkshopSnapshot snapshot,
        IEnumerable<string> watched, WorkshopRecord record, Action<string>? feedback)
    {
        _library = library;
        _snapshot = snapshot;
        _record = record;
        // Ordinal, so ids match exactly as the snapshot reports them.
        _watched = new HashSet<string>(watched, StringComparer.Ordinal);
        _feedback = feedback;
        Name = "WorkshopDownloadNotice";
        // The toasts ride gameplay pauses, so the poll and the fade must run through them.
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>Which queued ids are worth watching: only the ones start-with-wait could not ship yet.</summary>
    public static IReadOnlyList<string> ToWatch(WorkshopSnapshot snapshot, ModSettings settings) =>
        snapshot.Pending.Where(i => WorkshopStartWait.IsOn(settings, i.Id)).Select(i => i.Id).ToList();

    /// <summary>Toasts currently on screen; the tests' reach.</summary>
    public int Showing => _showing;

    public override void _Ready()
    {
        _nextPoll = Time.GetTicksMsec() + PollMs;
    }

    public override void _Process(double delta)
    {
        // Only one scan runs at a time, and an empty watch list never polls.
        if (_polling || _watched.Count == 0 || Time.GetTicksMsec() < _nextPoll)
        {
            return;
        }

        // Fire-and-forget: PollAsync catches its expected IO failures, and the await resumes on
        // the main thread.
        _ = PollAsync();
    }

    private async Task PollAsync()
    {
        _polling = true;
        var since = _snapshot;
        WorkshopSnapshot? next;
        try
        {
            // The manifest checks read every folder's size, and a HasChanged that misses withholds a
            // finished download's toast until the menu next opens the library; the scan is where the
            // cost lives, and both run off the main thread.
            next = await Task.Run(() => _library.HasChanged(since) ? _library.ScanCurrent() : null);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // A folder mid-landing fails one scan; the next poll reads it again.
            next = null;
        }

        _polling = false;
        _nextPoll = Time.GetTicksMsec() + PollMs;
        // The node may have been freed while the scan ran, so its fields are left untouched then.
        if (next == null || !IsInstanceValid(this))
        {
            return;
        }

        _snapshot = next;
        // Copied to a list because ids are removed while looping.
        foreach (var id in _watched.ToList())
        {
            var item = next.Find(id);
            // An id missing from the scan is dropped without a toast; only one that is present and
            // no longer pending counts as finished.
            if (item == null || !item.IsPending)
            {
                _watched.Remove(id);
                if (item != null)
                {
                    ConsoleLog.Print($"workshop: {item} finished downloading during play (used at the next start)");
                    var text = Strings.T("hud.workshop.downloaded", _record.DisplayName(id));
                    Show(text);
                    _feedback?.Invoke(text);
                }
            }
        }

        // Frees the node once nothing is watched and no toast is left on screen.
        FreeWhenDone();
    }

    /// <summary>Beside the launcher's feedback line, but speaking up while play runs.</summary>
    private void Show(string text)
    {
        if (_lines == null)
        {
            // Layer 90 keeps the toasts above the game's lower canvas layers.
            _layer = new CanvasLayer { Name = "WorkshopNoticeLayer", Layer = 90 };
            AddChild(_layer);

            // A full-screen Control so the free layout anchors resolve: the panel grows up from the
            // bottom edge, and the screen-space CanvasLayer leaves it the whole viewport to land in.
            var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
            root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _layer.AddChild(root);

            _lines = new VBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                GrowHorizontal = Control.GrowDirection.Both,
                GrowVertical = Control.GrowDirection.Begin
            };
            _lines.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
            // Raises the stack 72 px off the bottom edge; grow-begin makes new toasts push the
            // column upward.
            _lines.OffsetBottom = -72.0f;
            _lines.AddThemeConstantOverride("separation", 6);
            root.AddChild(_lines);
        }

        var panel = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter
        };
        panel.AddThemeStyleboxOverride("panel", LauncherTheme.Box(
            new Color(0.04f, 0.05f, 0.07f, 0.82f), LauncherTheme.Border, radius: 8, margin: 12, border: 1));
        Label label = LauncherTheme.Label(text, 15, LauncherTheme.Text);
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        panel.AddChild(label);
        _lines.AddChild(panel);
        _showing++;

        // Ignoring time scale and processing while paused keeps the six second hold and 0.6 s fade
        // running during a pause.
        Tween tween = panel.CreateTween().SetIgnoreTimeScale().SetPauseMode(Tween.TweenPauseMode.Process);
        tween.TweenInterval(ShownSeconds);
        tween.TweenProperty(panel, "modulate:a", 0.0, 0.6);
        tween.TweenCallback(Callable.From(() =>
        {
            panel.QueueFree();
            // Counted down only after the fade, so FreeWhenDone never removes a toast still
            // showing.
            _showing--;
            FreeWhenDone();
        }));
    }

    private void FreeWhenDone()
    {
        if (_watched.Count == 0 && _showing == 0)
        {
            QueueFree();
        }
    }
}
