/*
 * Draws wrapped monospace text shifted up by a scroll offset kept in device pixels. Mouse-wheel
 * input and a bound indicator both change that offset, and each draw reports content height, box
 * height and offset back to the indicator in reference pixels. Setting new text resets the offset
 * to zero.
 */
using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// Possibly-overflowing mono text: clipped to its box, mouse-wheel-scrolled, with an
/// optional UiScrollIndicator bound to it.
[GlobalClass]
public partial class UiTerminalText : UiControl
{
    private string _text = "";
    private int _size = 26;
    private UiColorRole _color = UiColorRole.Accent;
    private float _scroll;
    private UiScrollIndicator? _indicator;

    public UiTerminalText()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Pass;
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null counts as empty, and assigning identical text returns early so the scroll
            // position is kept.
            if (_text == (value ?? "")) return;
            _text = value ?? "";
            _scroll = 0f;
            QueueRedraw();
        }
    }

    public int FontSize
    {
        get => _size;
        set => Change(ref _size, value, false);
    }

    public UiColorRole ColorRole
    {
        get => _color;
        set => Change(ref _color, value, false);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } mb) return;
        // The global transform's X basis length is the device scale, kept above zero.
        var max = MathF.Max(0.0001f, GetGlobalTransformWithCanvas().X.Length());
        var font = UiFonts.Mono;
        var px = Math.Max(1, (int)MathF.Round(_size * max));
        var width = MathF.Max(1f, MathF.Floor(Size.X * max));
        // For example, 500 device px of wrapped text in a 300 px box gives 200, so scrolling
        // clamps to 0–200. When the text fits, the event is left unaccepted for parents.
        var overflow = UiText.WrappedHeight(font, _text, width, px) - Size.Y * max;
        if (overflow <= 0f) return;
        var line = font.GetHeight(px);
        // Each wheel notch moves exactly one font line height.
        _scroll = Math.Clamp(_scroll + (mb.ButtonIndex == MouseButton.WheelDown ? line : -line), 0f, overflow);
        QueueRedraw();
        AcceptEvent();
    }

    public override void _Draw()
    {
        if (_text.Length == 0)
        {
            _indicator?.Set(0f, Size.Y, 0f);
            return;
        }

        var d = UiDraw.Begin(this);
        var font = UiFonts.Mono;
        var px = d.FontPx(_size);
        var rect = d.Rect(new Rect2(Vector2.Zero, Size));
        var width = MathF.Max(1f, MathF.Floor(Size.X * d.Scale));

        // The baseline sits one ascent below the top, lifted by the scroll offset.
        DrawMultilineString(font, new Vector2(MathF.Round(rect.Position.X), MathF.Round(rect.Position.Y - _scroll + font.GetAscent(px))),
            _text, HorizontalAlignment.Left, width, px, -1, UiStyle.Color(_color));

        if (_indicator != null)
        {
            _indicator.WheelStep = font.GetHeight(px) / d.Scale;
            // Heights and offset are divided by the scale to give the indicator reference pixels.
            _indicator.Set(UiText.WrappedHeight(font, _text, width, px) / d.Scale, Size.Y, _scroll / d.Scale);
        }
    }

    public UiScrollIndicator? Indicator
    {
        get => _indicator;
        set
        {
            // The handler is detached from the previous indicator so it stops driving this text.
            if (_indicator != null) _indicator.ScrollRequested -= ScrollTo;
            _indicator = value;
            if (value != null) value.ScrollRequested += ScrollTo;
            QueueRedraw();
        }
    }

    /// Indicator pushed a new position in reference pixels, converted to device pixels by the world scale.
    private void ScrollTo(float referencePixels)
    {
        var scroll = MathF.Max(0f, referencePixels * MathF.Max(0.0001f, GetGlobalTransformWithCanvas().X.Length()));
        if (scroll == _scroll) return;
        _scroll = scroll;
        QueueRedraw();
    }
}
