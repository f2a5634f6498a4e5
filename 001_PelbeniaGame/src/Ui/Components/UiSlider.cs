using System;
using System.Globalization;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Rounded two-segment bar. The current value is encoded by the accent portion;
/// richer controls such as pip rows do not mix their completion into the track.
/// Pointer motion maps to the 0..<see cref="Max"/> segment under the cursor, and
/// a click on either side of the thumb steps by one segment.
/// </summary>
[Tool, Godot.GlobalClass]
public partial class UiSlider : UiControl
{
    private int _value;
    private int _max = 100;
    private bool _disabled, _focused, _hovered, _dragging;
    private bool _showValue = true;

    public const float NumberWidth = 64f;

    private const float ThumbWidth = 18f;
    private const float ThumbHalfGap = ThumbWidth / 2f;

    /// <summary>Raised after any value change caused by a click/drag or by Step().</summary>
    public event Action<UiSlider, int, bool>? ValueChanged;

    /// <summary>
    /// Setting Value clamps into 0..Max and raises no ValueChanged; only Step and dragging report
    /// changes.
    /// </summary>
    [Export] public int Value { get => _value; set => Change(ref _value, Math.Clamp(value, 0, _max), resize: false); }
    [Export] public int Max
    {
        get => _max;
        set
        {
            // Max is at least 1, so ThumbCentre never divides by zero. The current value is
            // re-clamped directly without a change notification.
            Change(ref _max, Math.Max(1, value), resize: false);
            _value = Math.Clamp(_value, 0, _max);
        }
    }
    [Export] public bool Disabled { get => _disabled; set => Change(ref _disabled, value, resize: false); }

    /// <summary>Keyboard outline, driven by the owning form, like every focusable control.</summary>
    [Export] public bool Focused { get => _focused; set => Change(ref _focused, value, resize: false); }

    public bool HoverSelects { get; set; }

    [Export] public bool ShowValue { get => _showValue; set => Change(ref _showValue, value, resize: false); }

    public override void _Ready()
    {
        // A slider belongs to the screen that shows it; stray editor-tree copies stay inert.
        if (!Engine.IsEditorHint()) MouseFilter = MouseFilterEnum.Stop;
    }

    /// <summary>Button/keyboard stepping; clamps at the extremes and reports whether it moved.</summary>
    public bool Step(int delta)
    {
        int next = SliderRules.Step(_value, delta, _max);
        // A step that is clamped to no movement raises no event and returns false.
        if (next == _value) return false;
        Value = next;
        ValueChanged?.Invoke(this, next, false);
        return true;
    }

    private float TrackLeft => ThumbHalfGap;
    /// <summary>
    /// Space is reserved for half a thumb at each end plus the number column when shown. The track
    /// is never narrower than 1.
    /// </summary>
    private float TrackWidth => MathF.Max(1f, base.Size.X - (_showValue ? NumberWidth : 0f) - ThumbWidth);
    /// <summary>
    /// With the default track width 100 and Max 100, value 25 puts the thumb centre at 9 + 25 = 34.
    /// </summary>
    private float ThumbCentre => TrackLeft + TrackWidth * _value / _max;

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseEnter) Change(ref _hovered, true, resize: false);
        else if (what == NotificationMouseExit) Change(ref _hovered, false, resize: false);
    }

    public override void _GuiInput(InputEvent e)
    {
        // While disabled, clicks are not accepted, so they propagate to the parent.
        if (_disabled) return;
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            AcceptEvent();
            // Release ends a drag wherever the pointer is; it only arrives if the press was
            // accepted here.
            if (!mb.Pressed) _dragging = false;
            else
            {
                float x = mb.Position.X;
                float thumbMidpoint = ThumbCentre;
                // Outside the thumb's 18px width a press steps one unit toward the pointer. Only a
                // press on the thumb starts a drag.
                if (x < thumbMidpoint - ThumbHalfGap) Step(-1);
                else if (x > thumbMidpoint + ThumbHalfGap) Step(1);
                else _dragging = true;
            }
        }
        else if (e is InputEventMouseMotion mm && _dragging)
        {
            AcceptEvent();
            // The last argument to ValueChanged is true for drag changes and false for steps.
            int next = SliderRules.DragValue(mm.Position.X, TrackLeft, TrackWidth, _max);
            if (next != _value) { Value = next; ValueChanged?.Invoke(this, next, true); }
        }
    }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        float height = base.Size.Y;

        const float barHeight = 10f;
        var tint = new Color(1f, 1f, 1f, _disabled ? 0.45f : 1f);

        var barRect = new Rect2(TrackLeft, (height - barHeight) / 2f, TrackWidth, barHeight);
        draw.Box(draw.Rect(barRect), UiStyle.Color(UiColorRole.BarTrack) * tint,
            UiStyle.Color(UiColorRole.FadedBorder), draw.Stroke(1f), draw.Px(barHeight / 2f));

        float thumbX = ThumbCentre;
        // At value 0 the accent segment is skipped, since it would have zero or negative width.
        if (thumbX > TrackLeft)
        {
            var filled = draw.Rect(new Rect2(TrackLeft, barRect.Position.Y, thumbX - TrackLeft, barHeight));
            draw.Box(filled, UiStyle.Color(UiColorRole.Accent) * tint, default, 0, draw.Px(barHeight / 2f));
        }

        // The aim outline shows while hovered only when hovering does not itself select, so the
        // two hover looks never both apply.
        bool aim = (_focused || (_hovered && !HoverSelects) || _dragging) && !_disabled;
        // The thumb stays inside the track height and straddles the two ends.
        float thumbHeight = MathF.Min(height - 4f, 32f);
        var thumb = new Rect2(thumbX - ThumbHalfGap, (height - thumbHeight) / 2f, ThumbWidth, thumbHeight);
        // A white keycap in every state, exactly as in pip sliders. Focus/hover are
        // carried by the accent border rather than an accent fill.
        var thumbState = UiStyle.State(aim, _hovered && HoverSelects && !_disabled, _disabled);
        var thumbRect = draw.Rect(thumb);
        var thumbFill = UiStyle.Color(UiColorRole.Panel);
        // Forced opaque so the track never shows through the thumb, even with a translucent panel
        // colour.
        thumbFill.A = 1f;
        draw.Box(thumbRect, thumbFill,
            UiStyle.BorderColor(thumbState, UiColorRole.Accent, UiColorRole.FadedBorder),
            draw.Stroke(UiStyle.StateStroke(thumbState, 2f)), draw.Px(6f));

        if (_showValue)
        {
            // Wide enough for every three-digit task priority, which keeps the
            // task-editor's value column aligned with the pip columns above it.
            var numRect = draw.Rect(new Rect2(base.Size.X - NumberWidth, 0, NumberWidth, height));
            draw.Text(numRect, _value.ToString(CultureInfo.InvariantCulture), UiFonts.Title,
                draw.FontPx(24f), UiStyle.Color(!_disabled ? UiColorRole.BodyText : UiColorRole.DisabledText),
                HorizontalAlignment.Right);
        }
    }
}
