/*
 * A horizontal stepper control that shows a text value between a left and a right chevron and
 * reports clicks as steps. A left click in the left half raises Stepped with -1, and one in the
 * right half raises it with +1, unless the control is disabled or that direction is blocked. Each
 * exported setter goes through the base Change helper, so any change triggers a redraw. Mouse
 * enter and exit notifications track the hover state, which _Draw uses with focus, HoverSelects
 * and Disabled to pick the arrow and text colours.
 */
using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

[GlobalClass, Tool]
public partial class UiChoice : UiControl
{
    string _text = "";
    bool _canLeft = true;
    bool _canRight = true;
    bool _disabled;
    bool _focused;
    bool _hovered;
    UiColorRole _textRole = UiColorRole.TitleText;
    const float ArrowLength = 11;
    const float ArrowWidth = 20;
    public const float ArrowArea = 40;

    [Export] public string Text { get => _text; set => Change(ref _text, value ?? ""); }
    [Export] public bool CanLeft { get => _canLeft; set => Change(ref _canLeft, value); }
    [Export] public bool CanRight { get => _canRight; set => Change(ref _canRight, value); }
    [Export] public bool Disabled { get => _disabled; set => Change(ref _disabled, value); }
    [Export] public bool Focused { get => _focused; set => Change(ref _focused, value); }
    public bool HoverSelects { get; set; }
    [Export] public UiColorRole TextRole { get => _textRole; set => Change(ref _textRole, value); }
    public event Action<UiChoice, int> Stepped;

    public override void _Ready()
    {
        if (Engine.IsEditorHint())
        {
            // In the editor an empty text becomes a placeholder so the control is visible while
            // designing.
            if (_text.Length == 0) _text = "Value";
        }
        else MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Notification(int what)
    {
        // Calling the base first keeps UiControl's theme and redraw handling.
        base._Notification(what);
        if (what == NotificationMouseEnter) Change(ref _hovered, true);
        else if (what == NotificationMouseExit) Change(ref _hovered, false);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton button || !button.Pressed || button.ButtonIndex != MouseButton.Left)
            return;
        // The click is consumed before the disabled check, so even a disabled control stops it
        // from reaching controls behind.
        AcceptEvent();
        if (_disabled) return;
        // With a width of 200, a click at x=80 gives -1 and a click at x=100 gives +1.
        var step = button.Position.X < Size.X / 2 ? -1 : 1;
        if (step < 0 ? _canLeft : _canRight)
            Stepped?.Invoke(this, step);
    }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        float height = Size.Y;
        float mid = height / 2;
        // Focus, or hover when HoverSelects is off, sets the first state flag. Hover with
        // HoverSelects on sets the second.
        var active = UiStyle.State(
            (_focused || (_hovered && !HoverSelects)) && !_disabled,
            _hovered && HoverSelects && !_disabled, false, false);
        var strong = UiStyle.BorderColor(active, UiColorRole.Accent, UiColorRole.FadedBorder);
        var faint = UiStyle.Color(UiColorRole.FadedBorder);
        float reach = 14.5f;
        d.Chevron(d.Point(new Vector2(reach, mid)), UiArrowDirection.Left,
            d.Px(ArrowWidth), d.Px(ArrowLength), !_disabled && _canLeft ? strong : faint, 0.42f);
        d.Chevron(d.Point(new Vector2(Size.X - reach, mid)), UiArrowDirection.Right,
            d.Px(ArrowWidth), d.Px(ArrowLength), !_disabled && _canRight ? strong : faint, 0.42f);
        // A width of 300 leaves 220 for the text. The floor of 1 keeps the width positive on very
        // narrow controls.
        float width = MathF.Max(1, Size.X - ArrowArea * 2);
        var rect = d.Rect(new Rect2(ArrowArea, 0, width, height));
        d.Text(rect, _text, UiFonts.Title, d.FitFontPx(UiFonts.Title, _text, 24, width),
            UiStyle.Color(_disabled ? UiColorRole.DisabledText : _textRole),
            HorizontalAlignment.Center);
    }
}
