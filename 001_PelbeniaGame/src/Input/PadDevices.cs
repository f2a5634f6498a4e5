using Godot;

namespace Pelbenia.Game.Input;

/// <summary>
/// Can leave the real pads out of the game, so that only the virtual devices count. The
/// filter sits on the tree's root, so the game's own input never sees the left-out events.
/// </summary>
public static class PadDevices
{
    // The device indices of the virtual pads.
    public const int Virtual = 0x0F;
    /// <summary>
    /// Both indices count as virtual in Counts; every other device is real.
    /// </summary>
    public const int VirtualReal = 0x0E;

    /// <summary>
    /// Whether the real pads are being left out.
    /// </summary>
    public static bool RealIgnored { get; set; }

    /// <summary>
    /// Whether a pad event's device is one the game counts: every device while the real pads
    /// aren't ignored, and only the virtual ones while they are.
    /// </summary>
    public static bool Counts(int device)
        => !RealIgnored || device is Virtual or VirtualReal;

    /// <summary>
    /// Records the choice and, when the real pads are ignored, adds the filter to the root.
    /// </summary>
    public static void Install(Node anyNode, bool ignoreReal)
    {
        RealIgnored = ignoreReal;
        // Without ignoring, no filter is added and Counts lets every device through.
        if (!ignoreReal) return;
        // The add is deferred to idle time rather than made on a root that may be busy adding
        // children. Always keeps the filter dropping events while the tree is paused.
        anyNode.GetTree().Root.CallDeferred(Node.MethodName.AddChild,
            new PadDeviceFilter { Name = "PadDeviceFilter", ProcessMode = Node.ProcessModeEnum.Always });
    }
}

/// <summary>
/// Keeps the pad events of devices the game doesn't count out of the tree.
/// </summary>
public partial class PadDeviceFilter : Node
{
    /// <summary>
    /// Marks a pad button or motion event as handled when its device doesn't count.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Only pad buttons and motion are filtered; keys and mouse always pass. Handling an event
        // in _Input stops it before the GUI and unhandled-input stages.
        if (PadDevices.RealIgnored && @event is InputEventJoypadButton or InputEventJoypadMotion
            && !PadDevices.Counts(@event.Device))
            GetViewport().SetInputAsHandled();
    }
}
