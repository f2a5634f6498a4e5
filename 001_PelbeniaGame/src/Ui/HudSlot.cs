using System;
using Godot;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui;

[Tool]
[GlobalClass]
public partial class HudSlot : UiSlot, IUiTooltipParts
{
    private bool _pressed;

    public int Index { get; set; }
    public Func<HudSlotPart, string> Tooltip { get; set; }

    // the part under the cursor; -1 outside or without a tooltip
    public int TooltipPartAt(Vector2 local) => Tooltip != null && _HasPoint(local)
        ? (int)PartAt(local) : -1;

    public string TooltipText(int part) => Tooltip?.Invoke((HudSlotPart)part);

    // above the slot is the up arrow, below it the down arrow, else the slot itself
    private HudSlotPart PartAt(Vector2 local)
    {
        // Points above the slot count as the up arrow only while that arrow is shown; otherwise
        // they fall to the slot.
        if (local.Y < 0 && ArrowUp) return HudSlotPart.Up;
        return local.Y >= Size.Y && ArrowDown ? HudSlotPart.Down : HudSlotPart.Slot;
    }

    public event Action<HudSlot, HudSlotPart> Pressed;
    public event Action<HudSlot, int> Wheel;

    // tracked from the engine's mouse enter/exit notifications
    public bool Hovered { get; private set; }

    /// <summary>
    /// In the editor the slot lets clicks pass so it can still be selected and moved.
    /// </summary>
    public override void _Ready() =>
        MouseFilter = Engine.IsEditorHint() ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Leaving the slot drops a pending press, so releasing outside never fires Pressed.
        if (what == NotificationMouseEnter) Hovered = true;
        else if (what == NotificationMouseExit) { Hovered = false; _pressed = false; }
    }

    // the arrows reach past the slot by their size, plus the room a frame
    // growing outward takes
    private float ArrowReach =>
        ArrowSize + (GrowWhenFocused && GrowOutward
            ? MathF.Min(Size.X, Size.Y) * ShrinkAtRest : 0);

    // extra hit room past each side of the slot
    public float ReachLeft { get; set; }
    public float ReachRight { get; set; }
    public float ReachUp { get; set; }
    public float ReachDown { get; set; }

    public override bool _HasPoint(Vector2 point)
    {
        // The hit area stretches upward by the larger of the set reach and the arrow reach, so the
        // arrows stay clickable outside the slot's rect.
        float up = -MathF.Max(ReachUp, ArrowUp ? ArrowReach : 0);
        float down = Size.Y + MathF.Max(ReachDown, ArrowDown ? ArrowReach : 0);
        return point.X >= -ReachLeft && point.X < Size.X + ReachRight
            && point.Y >= up && point.Y < down;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton b) return;
        switch (b.ButtonIndex)
        {
            case MouseButton.Left:
                if (b.Pressed) _pressed = true;
                else if (_pressed) { _pressed = false; Pressed?.Invoke(this, PartAt(b.Position)); }
                AcceptEvent();
                break;
            case MouseButton.WheelUp:
                // Wheel up steps by -1 and wheel down by +1, once per notch, on the press event
                // only.
                if (b.Pressed) { Wheel?.Invoke(this, -1); AcceptEvent(); }
                break;
            case MouseButton.WheelDown:
                if (b.Pressed) { Wheel?.Invoke(this, 1); AcceptEvent(); }
                break;
        }
    }
}
