using Godot;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
}

// Drops pad buttons and sticks from devices that don't count while real pads are ignored.
public partial class PadDeviceFilter : Node
{
	public override void _Input(InputEvent @event)
	{
		// Only pad buttons and sticks are filtered. Keys, mouse and other events always pass
		// through.
		bool padEvent = PadDevices.RealIgnored && (@event is InputEventJoypadButton || @event is InputEventJoypadMotion);
		if (padEvent && !PadDevices.Counts(@event.Device))
			GetViewport().SetInputAsHandled();
	}
}

// The pad devices the game listens to; with real pads ignored only the virtual devices count.
public static class PadDevices
{
	public const int Virtual = 15;
	public const int VirtualReal = 14;

	public static bool RealIgnored { get; set; }

	public static bool Counts(int device)
	{
		// When real pads aren't ignored, every device counts, including the virtual ones.
		return !RealIgnored || device == VirtualReal || device == Virtual;
	}

	public static void Install(Node anyNode, bool ignoreReal)
	{
		RealIgnored = ignoreReal;
		if (!ignoreReal)
			return;
		// Deferred because the root may be busy setting up its children when this runs. Each call
		// with ignoreReal true adds another filter, and one with false adds none.
		anyNode.GetTree().Root.CallDeferred(Node.MethodName.AddChild, new PadDeviceFilter
		{
			Name = "PadDeviceFilter",
			ProcessMode = Node.ProcessModeEnum.Always
		});
	}
}
