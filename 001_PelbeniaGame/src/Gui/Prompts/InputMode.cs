using System;
using System.Collections.Generic;
using Pelbenia.Core.Input;
using Godot;

namespace Pelbenia.Game.Gui.Prompts;

/// <summary>Tracks whether the player last touched the keyboard/mouse or a pad, for picking prompt glyphs.</summary>
public sealed partial class InputMode : Node
{
    /// <summary>Fires on a change of mode or of pad family.</summary>
    public event Action? Changed;

    /// <summary>Fires when an instance enters the tree.</summary>
    public static event Action? Entered;

    /// <summary>Whether the pointer hides while the tracker says it should. Default true.</summary>
    public bool HidePointer { get; set; } = true;

    private readonly Dictionary<int, PadFamily> _families = new();
    private readonly InputModeTracker _tracker = new(InputModeKind.MouseKeyboard);
    private bool _hidPointer;
    private int _lastDevice = -1;
    private InputModeKind? _pinned;
    /// <summary>Filters switch chatter off pad buttons.</summary>
    private readonly PadPressFilter _presses = new();

    private static readonly bool OnSteamDeck = System.Environment.GetEnvironmentVariable("SteamDeck") == "1";
    private static readonly bool TracePad = System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_PAD") is not null;

    /// <summary>The live node: set in _EnterTree, cleared in _ExitTree if it is still this one.</summary>
    public static InputMode? Instance { get; private set; }

    /// <summary>This frame's mode, for reading anywhere after the input that set it.</summary>
    public InputModeKind Mode => _tracker.Mode;

    /// <summary>True while a pad is the hand on the controls.</summary>
    public static bool PadInUse => Instance?.Mode == InputModeKind.Pad;

    /// <summary>The device the last pad press came from.</summary>
    public int Device => _lastDevice;

    /// <summary>The family of the last pad used, or of the first connected one.</summary>
    public PadFamily Family { get; private set; }

    public override void _EnterTree()
    {
        Instance = this;
        // Input is tracked while the game is paused as well.
        ProcessMode = ProcessModeEnum.Always;
        Entered?.Invoke();
    }

    public override void _Ready()
    {
        _tracker.Changed += OnModeChanged;
        Input.JoyConnectionChanged += OnJoyConnectionChanged;
        PickFirstConnected();
    }

    public override void _ExitTree()
    {
        _tracker.Changed -= OnModeChanged;
        Input.JoyConnectionChanged -= OnJoyConnectionChanged;
        // Leaving the tree must not strand a hidden pointer.
        ShowPointer();
        // A newer instance may already have replaced this one, so only its own reference is
        // cleared.
        if (Instance == this) Instance = null;
    }

    /// <summary>Settle the mode from outside the event stream.</summary>
    public void Force(InputModeKind mode) => _tracker.Set(mode);

    /// <summary>Hold the mode still: while set, no input moves it.</summary>
    public InputModeKind? Pinned
    {
        get => _pinned;
        set
        {
            _pinned = value;
            if (value is { } mode) _tracker.Set(mode);
        }
    }

    private static double Now => Time.GetTicksMsec() / 1000.0;

    public override void _Input(InputEvent e)
    {
        // A gap whose press had already come is this switch's chatter, not a second press: it must not
        // reach a press or release edge, nor the mode, so taking it here covers every listener at once.
        if (e is InputEventJoypadButton pad && !PassPress(pad)) return;
        // While pinned, no event moves the mode or the last-used device.
        if (_pinned is not null) return;

        switch (e)
        {
            case InputEventJoypadButton { Pressed: true } btn:
                UseDevice(btn.Device);
                _tracker.PadButton();
                break;
            // A stick or trigger pushed past the dead zone.
            case InputEventJoypadMotion { AxisValue: var v } motion when MathF.Abs(v) >= 0.25f:
                UseDevice(motion.Device);
                _tracker.PadAxis(v);
                break;
            // Echo repeats are a key held down, not a new press.
            case InputEventKey { Pressed: true, Echo: false }:
                _tracker.Key();
                break;
            case InputEventMouseButton { Pressed: true }:
                _tracker.MouseButton();
                break;
            case InputEventMouseMotion motion:
                // The tracker gets the distance moved and the time, so it can weigh small jitter
                // differently from a real move.
                _tracker.MouseMotion(motion.Relative.Length(), Now);
                // Any mouse motion brings back a pointer this node hid, without waiting for the
                // next frame.
                if (_hidPointer) ShowPointer();
                break;
        }
    }

    public override void _Process(double delta)
    {
        // Turning the option off also restores a pointer already hidden.
        if (!HidePointer)
        {
            if (_hidPointer) ShowPointer();
            return;
        }

        var hidden = _tracker.PointerHidden(Now);
        // Hides only a pointer that is plainly visible, so a captured or confined mouse mode set
        // elsewhere is left alone.
        if (hidden && !_hidPointer && Input.MouseMode == Input.MouseModeEnum.Visible)
        {
            Input.MouseMode = Input.MouseModeEnum.Hidden;
            _hidPointer = true;
        }
        else if (!hidden && _hidPointer)
        {
            ShowPointer();
        }
    }

    /// <summary>Whether a pad button event is a real press or release rather than switch chatter.</summary>
    private bool PassPress(InputEventJoypadButton e)
    {
        var now = Time.GetTicksUsec() / 1e6;
        if (TracePad)
            ConsoleLog.Print($"[trace] pad {e.Device} {e.ButtonIndex} {(e.Pressed ? "down" : "up")} at {now * 1e3:0.0} ms (frame {Engine.GetProcessFrames()})");

        // Device 15 always passes unfiltered.
        if (e.Device == 15 || _presses.Pass(e.Device, (int)e.ButtonIndex, e.Pressed, now)) return true;

        // Chatter is swallowed before any listener hears it.
        GetViewport().SetInputAsHandled();
        if (e.Pressed)
            ConsoleLog.Print($"[input] pad {e.Device} {e.ButtonIndex} pressed again {_presses.LastGap * 1e3:0} ms after its release: the same press, ignored");
        return false;
    }

    /// <summary>Brings back a pointer this node hid.</summary>
    private void ShowPointer()
    {
        // Only undoes this node's own hiding; a mode set by other code stays as it is.
        if (_hidPointer && Input.MouseMode == Input.MouseModeEnum.Hidden)
            Input.MouseMode = Input.MouseModeEnum.Visible;
        _hidPointer = false;
    }

    private void OnModeChanged(InputModeKind mode)
    {
        if (mode == InputModeKind.MouseKeyboard) ShowPointer();
        Changed?.Invoke();
    }

    private void UseDevice(int device)
    {
        // The family is re-evaluated only when the device changes.
        if (device == _lastDevice) return;
        _lastDevice = device;
        SetFamily(FamilyOf(device));
    }

    /// <summary>Classifies a device once, by its name and GUID, and keeps the answer.</summary>
    private PadFamily FamilyOf(int device)
    {
        if (!_families.TryGetValue(device, out var family))
        {
            // Classification runs once per device; the result is kept until that device connects
            // or disconnects.
            family = PadFamilies.Classify(Input.GetJoyName(device), Input.GetJoyGuid(device), OnSteamDeck);
            _families[device] = family;
            ConsoleLog.Print($"[input] pad {device} \"{Input.GetJoyName(device)}\" ({Input.GetJoyGuid(device)}): {family}");
        }
        return family;
    }

    private void SetFamily(PadFamily family)
    {
        if (family == Family) return;
        Family = family;
        Changed?.Invoke();
    }

    private void OnJoyConnectionChanged(long device, bool connected)
    {
        // A device index can be reused by a different pad, so its cached family and press state
        // are dropped on either change.
        _families.Remove((int)device);
        _presses.Forget((int)device);
        if (_lastDevice == device) _lastDevice = -1;
        // With no current device, the first connected pad stands in for the glyphs.
        if (_lastDevice < 0) PickFirstConnected();
    }

    private void PickFirstConnected()
    {
        var pads = Input.GetConnectedJoypads();
        // The first pad is skipped if it does not count as a real pad, leaving the family as it
        // was.
        if (pads.Count == 0 || !PadDevices.Counts(pads[0])) return;
        _lastDevice = pads[0];
        SetFamily(FamilyOf(pads[0]));
    }
}
