/*
 * A two-state box control for Godot UI that reports clicks but never flips On itself. Property
 * setters pass through Change, and mouse enter and exit notifications track hover. A left click
 * raises Pressed unless the control is disabled. _Draw centres a square of at most BoxSize, styles
 * its border from the focus, hover and disabled flags, and fills an inset square when on.
 */
using System;
using Pelbenia.Game.Ui;
using Godot;
using Godot.Bridge;
namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Two-state switch rendered as a box outline, filled when on.
/// HoverSelects mode: mouse-over is shown as the hover state instead of focus.
/// </summary>
[Tool, GlobalClass]
public partial class UiToggle : UiControl
{
    private bool _on, _disabled, _focused, _hovered;
    public const float BoxSize = 34f;

    [Export] public bool On { get => _on; set => Change(ref _on, value); }
    [Export] public bool Disabled { get => _disabled; set => Change(ref _disabled, value); }
    [Export] public bool Focused { get => _focused; set => Change(ref _focused, value); }
    [Export] public bool Clickable { get; set; } = true;
    /// <summary>Mouse-over is drawn as hover state rather than as focus.
    /// Click still raises Pressed.</summary>
    public bool HoverSelects { get; set; }

    public event Action<UiToggle>? Pressed;

    public override void _Ready()
    {
        // The mouse filter is set once, at runtime only, so a later change to Clickable does not
        // alter whether clicks arrive.
        if (!Engine.IsEditorHint())
            MouseFilter = Clickable ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseEnter) Change(ref _hovered, true);
        else if (what == NotificationMouseExit) Change(ref _hovered, false);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // The click is consumed even when disabled, so it never reaches controls underneath.
            AcceptEvent();
            if (!_disabled) Pressed?.Invoke(this);
        }
    }

    public override Vector2 _GetMinimumSize() => new(BoxSize, BoxSize);

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        // For example, a size of 100×20 gives a 20-unit box at x=40, y=0.
        float box = Mathf.Min(Mathf.Min(Size.X, Size.Y), BoxSize);
        Rect2 inner = new((Size.X - box) / 2f, (Size.Y - box) / 2f, box, box);
        Rect2 r = d.Rect(inner);
        bool mouseOver = _hovered && Clickable && !_disabled;
        // Without HoverSelects, mouse-over is drawn the same as focus. With it, mouse-over goes to
        // the second state flag instead.
        UiVisualState state = UiStyle.State(
            (_focused || (mouseOver && !HoverSelects)) && !_disabled,
            mouseOver && HoverSelects,
            _disabled);
        d.Box(r, UiStyle.Color(UiColorRole.Panel),
            UiStyle.BorderColor(state),
            d.Stroke(UiStyle.StateStroke(state, 2)), d.Px(8));
        if (_on)
        {
            Color fill = UiStyle.Color(_disabled ? UiColorRole.DisabledText : UiColorRole.Accent);
            // Each side shrinks by 24% of the box, so a 34-unit box gets a fill about 17.7 units
            // wide.
            d.Box(d.Rect(inner.Grow(-box * 0.24f)), fill, default, 0, d.Px(4));
        }
    }
}
