using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A ScrollContainer whose wheel moves one step per click (<see cref="WheelStep"/>).
/// </summary>
public partial class UiScrollArea : ScrollContainer
{
    public float WheelStep { get; set; } = 60;

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } wheel
            || (wheel.ButtonIndex != MouseButton.WheelUp && wheel.ButtonIndex != MouseButton.WheelDown))
            return;
        // Precision: a touchpad's delta comes in weak.
        float f = wheel.Factor > 0 ? wheel.Factor : 1f;
        ScrollVertical += (int)Mathf.Round((wheel.ButtonIndex == MouseButton.WheelDown ? WheelStep : -WheelStep) * f);
        // The event is accepted so the base ScrollContainer does not scroll a second time.
        AcceptEvent();
    }
}
