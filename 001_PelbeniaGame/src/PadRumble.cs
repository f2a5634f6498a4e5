using System;
using Pelbenia.Core.Input;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game;

/// <summary>Vibrates the controller by the listener's distance to the map's rumble sources.</summary>
/// <remarks>
/// An autoload: rumble is a presentation concern, so it belongs here in the game, never in
/// <see cref="Pelbenia.Core"/>. <see cref="Rumble"/> is the pure core rumble; the listener
/// and the map's sources come from the editor and the running map, and the motors run on
/// Godot's gamepad vibration (which Steam Input passes through to the pad). It vibrates only
/// the active gamepad and only while the game is focused.
/// </remarks>
public sealed partial class PadRumble : Node
{
    /// <summary>
    /// Each send keeps the motors on for a quarter second, and the refresh resends every 0.1 s, so
    /// a steady strength never lapses between frames.
    /// </summary>
    private const float DurationSeconds = 0.25f;
    private const double RefreshSeconds = 0.1;
    private const float Epsilon = 0.005f;

    private bool _focused = true;
    private int _sentDevice = -1;
    private ulong _lastTicks;
    private float _sentStrong, _sentWeak;
    private double _sentAt;

    /// <summary>The core rumble itself; fed in by the runtime and the settings panel.</summary>
    public Rumble? Rumble { get; set; }

    /// <summary>The game is in a state where input is not routed (a menu or the editor has focus).</summary>
    public Func<bool>? Blocked { get; set; }

    /// <summary>The Controls setting Rumble, live; off ends all vibration.</summary>
    public Func<bool>? Enabled { get; set; }

    /// <summary>True while a vibration is going out; the smoke's reach.</summary>
    public bool Sending => _sentDevice >= 0;

    /// <summary>The active gamepad id; -1 when no gamepad drives the game.</summary>
    public int Device => InputMode.Instance?.Device ?? -1;

    /// <summary>Why the pad is not vibrating: silent, off, mouse-keyboard, unfocused, no-pad, ignored.</summary>
    public string WhyNot { get; private set; } = "silent";

    public override void _EnterTree()
    {
        // Always, so focus and the motors keep being handled while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _ExitTree()
    {
        StopMotors();
    }

    public override void _Notification(int what)
    {
        // Focus leaving stops the motors at once; focus returning only re-arms the send, since the
        // next _Process computes the source again, live to how the hand has moved by then.
        if (what == NotificationApplicationFocusOut)
        {
            _focused = false;
            StopMotors();
        }

        else if (what == NotificationApplicationFocusIn)
        {
            _focused = true;
        }
    }

    public override void _Process(double delta)
    {
        ulong ticks = Time.GetTicksUsec();
        // Wall time from the tick counter, not delta, so the rumble keeps its own pace under time
        // scale and pause; the first frame counts as zero seconds.
        double wall = _lastTicks == 0 ? 0 : (ticks - _lastTicks) / 1e6;
        _lastTicks = ticks;
        if (Rumble == null)
        {
            StopMotors();
            return;
        }

        if (AudioListener.TryGet(this, out _, out var world))
        {
            Rumble.Listener = GameSpace.ToGame(world);
        }

        // Blocked reaches the core rumble as a flag rather than silencing the pad here, so the
        // core decides how a menu changes the strength.
        Rumble.Update(wall, Blocked?.Invoke() == true);
        Send(Rumble.Left, Rumble.Right);
    }

    /// <summary>Sends the two motors to the focused gamepad, refreshing before the pulse lapses.</summary>
    /// <remarks>
    /// The context that withholds the vibration is named in <see cref="WhyNot"/>; none of those
    /// reads the map, only the window, the mode, and the hand, so a map without a rumble source
    /// is silent. A second gamepad holding the active device gets nothing: one source, one pad.
    /// </remarks>
    private void Send(float left, float right)
    {
        int device = Device;
        // Checked in this order, so the first reason that holds is the one WhyNot reports; a pad
        // with both strengths at zero is "silent".
        string? why =
            Enabled?.Invoke() != true ? "off" :
            InputMode.Instance?.Mode != InputModeKind.Pad ? "mouse-keyboard" :
            !_focused ? "unfocused" :
            device < 0 ? "no-pad" :
            !PadDevices.Counts(device) ? "ignored" :
            left <= 0f && right <= 0f ? "silent" :
            null;
        if (why != null)
        {
            WhyNot = why;
            StopMotors();
            return;
        }

        // A change of active pad stops the old one first, so two pads never vibrate at once.
        if (_sentDevice != device)
        {
            StopMotors();
        }

        double now = Time.GetTicksMsec() / 1000.0;
        // An unchanged strength on the same pad is resent only once the refresh interval has
        // passed, which keeps the vibration calls to about ten a second.
        if (_sentDevice == device &&
            Math.Abs(left - _sentStrong) < Epsilon && Math.Abs(right - _sentWeak) < Epsilon &&
            now - _sentAt < RefreshSeconds)
        {
            return;
        }

        // Godot takes the weak motor before the strong one, so right goes first; the sent values
        // are kept unclamped for the change test.
        Input.StartJoyVibration(device, Math.Clamp(right, 0f, 1f), Math.Clamp(left, 0f, 1f), DurationSeconds);
        _sentDevice = device;
        _sentStrong = left;
        _sentWeak = right;
        _sentAt = now;
    }

    private void StopMotors()
    {
        // Nothing was sent, so there is no motor to stop; this lets every path call it freely.
        if (_sentDevice < 0)
        {
            return;
        }

        Input.StopJoyVibration(_sentDevice);
        _sentDevice = -1;
    }
}
