using System;
using Pelbenia.Core.Input;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Input;

/// <summary>
/// Drives the pad's vibration motors from a <see cref="Rumble"/>'s per-frame motor levels.
/// A held level is the same vibration sent again, refreshed before the previous one would
/// end; an idle pad's motors are stopped.
/// </summary>
public sealed partial class PadRumble : Node
{
    /// <summary>
    /// One vibration's length, enough to span a refresh.
    /// </summary>
    private const float DurationSeconds = 0.25f;
    /// <summary>
    /// The refresh interval for a held level.
    /// </summary>
    private const double RefreshSeconds = 0.1;
    /// <summary>
    /// Level changes under 0.005 on both motors count as the same level and aren't resent before
    /// the refresh.
    /// </summary>
    private const float Epsilon = 0.005f;

    /// <summary>
    /// The driver, updated each frame.
    /// </summary>
    public Rumble? Rumble { get; set; }
    /// <summary>
    /// Whether the vibration is held back outright.
    /// </summary>
    public Func<bool>? Blocked { get; set; }
    /// <summary>
    /// The player's switch.
    /// </summary>
    public Func<bool>? Enabled { get; set; }
    /// <summary>
    /// Why the pad doesn't get vibration right now.
    /// </summary>
    public string WhyNot { get; private set; } = "silent";
    public bool Sending => _sentDevice >= 0;
    public int Device => InputMode.Instance?.Device ?? -1;
    private bool _focused = true;
    private ulong _lastTicks;
    /// <summary>
    /// What was last handed over: a device of -1 is nothing going.
    /// </summary>
    private int _sentDevice = -1;
    private float _sentStrong;
    private float _sentWeak;
    private double _sentAt;

    /// <summary>
    /// Always keeps the motors updated, and stopped, while the tree is paused.
    /// </summary>
    public override void _EnterTree() => ProcessMode = ProcessModeEnum.Always;
    public override void _ExitTree() => StopMotors();

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut)
        {
            _focused = false;
            // Send refuses while unfocused, so nothing restarts the motors until focus returns.
            StopMotors();
        }
        else if (what == NotificationApplicationFocusIn) _focused = true;
    }

    public override void _Process(double delta)
    {
        ulong now = Time.GetTicksUsec();
        // Real ticks, not delta, time the rumble. The first frame has no previous tick and counts
        // as 0 s.
        double elapsed = _lastTicks == 0 ? 0 : (now - _lastTicks) / 1e6;
        _lastTicks = now;
        Rumble? rumble = Rumble;
        if (rumble == null) { StopMotors(); return; }
        // The listener is the audio listener's position; a frame without one keeps the last.
        if (AudioListener.TryGet(this, out _, out Vector3 listener))
            rumble.Listener = GameSpace.ToGame(listener);
        rumble.Update(elapsed, Blocked?.Invoke() == true);
        Send(rumble.Left, rumble.Right);
    }

    /// <summary>
    /// Hands a per-frame level over, refreshed before the device's last vibration would end;
    /// a level that can't be sent (the switch off, no pad, an ignored device) and a silent one
    /// stop the motors. Godot's arguments read weak-first, so the weak motor's level comes first.
    /// </summary>
    private void Send(float left, float right)
    {
        int device = Device;
        // The first failing check names the reason, so a switched-off player reads "off" even with
        // no pad.
        string? why = !(Enabled?.Invoke() == true) ? "off"
            : InputMode.Instance?.Mode != InputModeKind.Controller ? "mouse-keyboard"
            : !_focused ? "unfocused"
            : device < 0 ? "no-pad"
            : !PadDevices.Counts(device) ? "ignored"
            : left <= 0 && right <= 0 ? "silent"
            : null;
        if (why != null) { WhyNot = why; StopMotors(); return; }
        // Changing pads stops the old one first, so it doesn't run on for up to 0.25 s.
        if (_sentDevice != device) StopMotors();
        double now = Time.GetTicksMsec() / 1000.0;
        // Each vibration lasts 0.25 s and a held level is resent after 0.1 s. A send at 1.00 s
        // would end at 1.25 s, and the next goes out at 1.10 s or later, so it never lapses.
        if (_sentDevice == device
            && Math.Abs(left - _sentStrong) < Epsilon
            && Math.Abs(right - _sentWeak) < Epsilon
            && now - _sentAt < RefreshSeconds)
            return;
        // Levels are clamped to 0..1 for Godot but stored unclamped for the comparison above.
        Godot.Input.StartJoyVibration(device,
            Math.Clamp(right, 0f, 1f), Math.Clamp(left, 0f, 1f), DurationSeconds);
        _sentDevice = device;
        _sentStrong = left;
        _sentWeak = right;
        _sentAt = now;
    }

    private void StopMotors()
    {
        if (_sentDevice < 0) return;
        Godot.Input.StopJoyVibration(_sentDevice);
        _sentDevice = -1;
    }
}
