using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// Adapts the frame cap to where the window is, which only it can see.
///
/// Yields the renderer the CPU time a window that does not need it would otherwise
/// burn: a minimised game renders frames into the void, and a defocused one
/// everything but what its speaker playback wants of 100. The cap is a report only
/// while v-sync stands (<see cref="FramePacing.MaxFps"/>).
///
/// Godot exposes neither renderer frame-sync control nor a pace callback
/// (<c>Engine.MaxFps</c> is the one pace control), so the window's state is polled —
/// <c>SizeChanged</c> too, since a minimise resizes to nothing.
/// </summary>
public partial class FramePacer : Node
{
    /// <summary>
    /// Wall milliseconds between polls: the behind-a-window case reacts within a
    /// quarter second, and the per-frame cost is one tick compare.
    /// </summary>
    private const ulong PollMsec = 250;

    /// <summary>The one place the setting is read — keeps Core's settings Godot-free.</summary>
    public Func<int> Limit { get; set; }

    /// <summary>
    /// A fixed cap for a duration — never the saved setting — or null. The run
    /// harness's verification speed-up, the one legitimate force.
    /// </summary>
    public int? Override { get; set; }

    /// <summary>
    /// False turns pacing off; the cap becomes 0, which Engine.MaxFps reads as uncapped.
    /// </summary>
    public bool Paced { get; set; } = true;

    /// <summary>
    /// -1 matches no real cap, so the first Refresh always applies and logs.
    /// </summary>
    public int Applied { get; private set; } = -1;

    public int RefreshRate { get; private set; } = 60;

    public WindowActivity Activity { get; private set; }

    /// <summary>
    /// -1 and the invalid window mode force the first Refresh to read the refresh rate.
    /// </summary>
    private int _screen = -1;
    private DisplayServer.WindowMode _mode = (DisplayServer.WindowMode)(-1);
    private ulong _nextPollMsec;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        // Minimising resizes the window, so SizeChanged catches it before the next poll.
        GetWindow().SizeChanged += Refresh;
        Refresh();
    }

    public override void _Process(double delta)
    {
        // The check costs one compare per frame; Refresh pushes the next poll a full PollMsec
        // ahead, so any earlier trigger delays it.
        if (Time.GetTicksMsec() >= _nextPollMsec)
        {
            Refresh();
        }
    }

    // Focus gained or lost, by the window or by the application; the poll and
    // SizeChanged catch the rest.
    public override void _Notification(int what)
    {
        if (what == (int)Node.NotificationApplicationFocusIn ||
            what == (int)Node.NotificationApplicationFocusOut ||
            what == (int)Node.NotificationWMWindowFocusIn ||
            what == (int)Node.NotificationWMWindowFocusOut)
        {
            Refresh();
        }
    }

    public override void _ExitTree()
    {
        // The window may already be freed during shutdown; unsubscribing from a freed object would
        // fail.
        if (GodotObject.IsInstanceValid(GetWindow()))
        {
            GetWindow().SizeChanged -= Refresh;
        }
    }

    public void Refresh()
    {
        // Every Refresh, whatever started it, resets the poll deadline; for example, at tick 1000
        // the next poll falls at 1250.
        _nextPollMsec = Time.GetTicksMsec() + PollMsec;

        // A move to another screen changes the refresh rate; only then re-ask.
        int screen = DisplayServer.WindowGetCurrentScreen();
        var mode = DisplayServer.WindowGetMode();
        // A change in window mode re-reads the rate too, since a fullscreen switch can move the
        // window to another output.
        if (screen != _screen || mode != _mode)
        {
            _screen = screen;
            _mode = mode;
            RefreshRate = FramePacing.RefreshRate(DisplayServer.ScreenGetRefreshRate(screen));
        }

        // While StartupWindow.Hidden is set the window counts as focused, so it is not throttled.
        Activity = StartupWindow.Hidden
            ? WindowActivity.Focused
            : mode == DisplayServer.WindowMode.Minimized ? WindowActivity.Minimized
            : DisplayServer.WindowIsFocused() ? WindowActivity.Focused
            : WindowActivity.Unfocused;

        int limit = Limit?.Invoke() ?? 0;
        bool vsync = DisplayServer.WindowGetVsyncMode() != DisplayServer.VSyncMode.Disabled;
        // Override wins over both Paced and the setting; a forced cap applies even with pacing
        // off.
        int fps = Override
         ?? (Paced ? FramePacing.MaxFps(limit, RefreshRate, vsync, Activity) : 0);
        // Equal caps skip both the engine write and the log line, so the four-per-second poll logs
        // only changes.
        if (fps == Applied)
        {
            return;
        }

        Applied = fps;
        Engine.MaxFps = fps;
        // The log names the source of the cap: the override, the paced inputs, or off.
        ConsoleLog.Print(Override is not null
         ? $"frame pacing: max fps {fps} (maxfps override)"
         : Paced
         ? $"frame pacing: max fps {(fps == 0 ? "none" : (object)fps)} (limit "
         + $"{FramePacing.Describe(limit, RefreshRate)}, v-sync {(vsync ? "on" : "off")}, "
         + $"window {Activity.ToString().ToLowerInvariant()})"
         : "frame pacing: off (check run)");
    }

    private ulong _frameStartUsec;

    /// <summary>What the last frame's presentation steps took, in milliseconds.</summary>
    public double FrameWorkMsec { get; private set; }

    /// <summary>Starts measuring a frame's presentation steps.</summary>
    public void BeginFrame() => _frameStartUsec = Time.GetTicksUsec();

    /// <summary>Ends the measurement <see cref="BeginFrame"/> started.</summary>
    public void EndFrame() => FrameWorkMsec = (Time.GetTicksUsec() - _frameStartUsec) / 1000.0;

    public IEnumerable<string> Describe()
    {
        yield return $"maxfps={Applied}";
        yield return $"paced={(Paced ? 1 : 0)}";
        yield return $"override={(Override is int o ? o : (object)"none")}";
        // Limit is read fresh here, so the report can differ from what was last applied until the
        // next Refresh.
        yield return "limit=" + FramePacing.Describe(Limit?.Invoke() ?? 0, RefreshRate);
        yield return $"refresh={RefreshRate}";
        yield return "window=" + Activity.ToString().ToLowerInvariant();
        yield return $"framework={FrameWorkMsec:0.##}ms";
    }
}
