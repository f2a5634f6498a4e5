/*
 * Merges the stick input of connected joypads and registered virtual devices into one left and one
 * right vector per process frame. Reading Left or Right runs Update. Update recomputes at most
 * once per frame and first calls Initialize, which lists the pads and tracks connects and
 * disconnects. Each device adds its dead-zoned axes through StickMath.Sum. The right stick counts
 * only when Latch accepts it, and both sticks read zero while a modal prompt is open.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.World;

public static class PadSticks
{
    private static readonly List<int> Devices = new();
    private static readonly List<int> Virtual = new();
    private static readonly StickLatch Latch = new();
    private static bool _initialized;
    /// <summary>
    /// Starting at the maximum keeps the first Update from matching a real frame count, so it
    /// always computes.
    /// </summary>
    private static ulong _frame = ulong.MaxValue;
    private static Vector2 _left;
    private static Vector2 _right;

    public static GameOptions Options { get; set; }

    public static Vector2 Left                 { get { Update(); return _left; } }
    public static Vector2 Right                { get { Update(); return _right; } }
    /// <summary>
    /// Converts the percent option to a factor: 150 gives 1.5, and no options gives 100, so 1.0.
    /// </summary>
    public static float CameraSpeed => (Options?.Pelbenia.PadCameraSpeedPercent ?? 100) * 0.01f;
    public static float TiltInput => StickMath.PadTiltUp(
        StickMath.TiltAxis(Right.Y, StickMath.DeadZoneOf(Options)),
        Options?.Pelbenia.PadInvertCameraY == true) * CameraSpeed;

    public static void AddVirtual(int device)
    {
        Initialize();
        if (!Virtual.Contains(device))
            Virtual.Add(device);
        Latch.Release(device);
    }

    private static void Initialize()
    {
        if (_initialized)
            return;
        // Set before subscribing so the connection handler is attached only once.
        _initialized = true;
        foreach (var device in Godot.Input.GetConnectedJoypads())
            Devices.Add(device);
        Godot.Input.Singleton.JoyConnectionChanged += (device, connected) =>
        {
            var id = (int)device;
            if (connected && !Devices.Contains(id))
                Devices.Add(id);
            else if (!connected)
            {
                Devices.Remove(id);
                Latch.Forget(id);
            }
        };
    }

    private static void Update()
    {
        var frame = Engine.GetProcessFrames();
        if (frame == _frame)
            return;
        _frame = frame;
        Initialize();
        // Cleared before the prompt check, so an open prompt yields zero sticks rather than the
        // previous frame's values.
        _left = _right = Vector2.Zero;
        if (ModalPrompts.Top != null)
            return;
        var dead = StickMath.DeadZoneOf(Options);
        for (var i = 0; i < Devices.Count; i++)
            if (PadDevices.Counts(Devices[i]))
                Read(Devices[i], dead);
        // A virtual id that is also a connected pad is skipped, so that device is not summed
        // twice.
        for (var i = 0; i < Virtual.Count; i++)
            if (!Devices.Contains(Virtual[i]))
                Read(Virtual[i], dead);
    }

    private static void Read(int device, float deadZone)
    {
        _left.X = StickMath.Sum(_left.X, StickMath.Axis(Godot.Input.GetJoyAxis(device, JoyAxis.LeftX), deadZone));
        _left.Y = StickMath.Sum(_left.Y, StickMath.Axis(Godot.Input.GetJoyAxis(device, JoyAxis.LeftY), deadZone));
        var rx = StickMath.Axis(Godot.Input.GetJoyAxis(device, JoyAxis.RightX), deadZone);
        var ry = StickMath.Axis(Godot.Input.GetJoyAxis(device, JoyAxis.RightY), deadZone);
        // A refused right stick still leaves this device's left stick counted.
        if (!Latch.Counts(device, rx, ry))
            return;
        _right.X = StickMath.Sum(_right.X, rx);
        _right.Y = StickMath.Sum(_right.Y, ry);
    }

    public static string Describe()
        => FormattableString.Invariant($"left={Left.X:0.###},{Left.Y:0.###} right={Right.X:0.###},{Right.Y:0.###} pads={Devices.Count} virtual={Virtual.Count}");
}
