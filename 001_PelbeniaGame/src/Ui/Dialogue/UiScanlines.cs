using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// Scanlines across the panel every Pitch px, each line shortened to the rounded corner's
/// chord so it ends inside the border.
[GlobalClass]
public partial class UiScanlines : UiControl
{
    public float Radius { get; set; } = 22f;
    public const int Pitch = 3;
    public const float Alpha = 0.10f;

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var panel = d.Rect(new Rect2(Vector2.Zero, Size));
        // Stroke is in device pixels; the extra pixel keeps lines off the border's antialiased
        // edge.
        var thick = d.Stroke(2f) + 1;        // + clear the 1 logical px panel border
        panel = panel.Grow(-thick);
        var rim = MathF.Max(0f, d.Px(Radius) - thick); // inner corner radius — the border's, so lines end before it.
        var color = UiStyle.Color(UiColorRole.Accent);
        color.A = Alpha;

        // Distance of y into the top or bottom corner band; zero along the straight sides.
        float Inset(float y) => y < panel.Position.Y + rim ? panel.Position.Y + rim - y
                              : y > panel.End.Y - rim ? y - (panel.End.Y - rim) : 0f;
        for (float y = panel.Position.Y + 1, e = panel.End.Y; y < e; y += Pitch)
        {
            var i = Inset(y);
            // Circle chord: with rim 20 and i 12, inset is 20 - sqrt(400 - 144) = 4 px per side.
            var inset = i > 0 ? rim - MathF.Sqrt(MathF.Max(0, rim * rim - i * i)) : 0f; // chord
            DrawRect(new Rect2(panel.Position.X + inset, y, panel.Size.X - 2 * inset, 1), color);
        }
    }
}
