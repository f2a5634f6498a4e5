/*
 * Draws a title centered horizontally in the band, with a line across the top and an optional line
 * across the bottom, both in the color looked up for LineRole. The band asks for zero width and a
 * height derived from the title font at FontSize.
 */
using Godot;
using System;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A horizontal title band. Its height comes from the font.
/// </summary>
[GlobalClass]
[Tool]
public partial class UiHeaderBand : UiControl
{
    private string _title = "";
    [Export] public string Title { get => _title; set => Change(ref _title, value ?? ""); }

    private UiColorRole _lines = UiColorRole.Accent;
    [Export] public UiColorRole LineRole { get => _lines; set => Change(ref _lines, value); }

    private UiColorRole _text = UiColorRole.TitleText;
    [Export] public UiColorRole TextRole { get => _text; set => Change(ref _text, value); }

    private int _size = 30;
    [Export(PropertyHint.Range, "6,96,1")]
    public int FontSize { get => _size; set => Change(ref _size, value, true); }

    private bool _bottomLine = true;
    [Export] public bool BottomLine { get => _bottomLine; set => Change(ref _bottomLine, value); }

    /// <summary>
    /// The height is the font height times 1.4, rounded up: a 30 px font height gives 42.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(0, MathF.Ceiling(UiFonts.Title.GetHeight(_size) * 1.4f));

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        Rect2 r = d.Rect(new Rect2(Vector2.Zero, Size));
        int line = d.Stroke(2f);
        Color color = UiStyle.Color(_lines);

        d.Line(r.Position, new Vector2(r.End.X, r.Position.Y), color, line);
        if (_bottomLine)
        {
            // The bottom line is raised by one stroke width from the lower edge.
            d.Line(new Vector2(r.Position.X, r.End.Y - line), new Vector2(r.End.X, r.End.Y - line), color, line);
        }

        d.Text(r, _title, UiFonts.Title, d.FontPx(_size), UiStyle.Color(_text), HorizontalAlignment.Center);
    }
}
