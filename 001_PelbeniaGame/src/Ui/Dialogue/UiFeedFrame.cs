using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// Accent-coloured corner brackets inset from the control's edges; each corner draws a
/// horizontal and a vertical arm of the same length and stroke.
[GlobalClass]
public partial class UiFeedFrame : UiControl
{
    private const float Inset = 48f;
    private const float Length = 72f;
    private const float Stroke = 3f;

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var color = UiStyle.Color(UiColorRole.Accent);
        color.A = 0.85f;
        var w = d.Stroke(Stroke);
        var length = MathF.Round(d.Px(Length));
        // Inset is in design units; d.Rect scales the whole inset rectangle.
        var rect = d.Rect(new Rect2(Inset, Inset, Size.X - Inset * 2, Size.Y - Inset * 2));
        void Corner(float x, float y, int sx, int sy)
        {
            // Negative signs extend arms leftward or upward, so every bracket sits inside the
            // inset rectangle.
            DrawRect(new Rect2(sx > 0 ? x : x - length, sy > 0 ? y : y - w, length, w), color);
            // The vertical arm shares its corner square with the horizontal arm, so both meet
            // without a gap.
            DrawRect(new Rect2(sx > 0 ? x : x - w, sy > 0 ? y : y - length, w, length), color);
        }

        var (left, top, right, bottom) = (rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y);
        Corner(left, top, 1, 1);
        Corner(right, top, -1, 1);
        Corner(left, bottom, 1, -1);
        Corner(right, bottom, -1, -1);
    }
}
