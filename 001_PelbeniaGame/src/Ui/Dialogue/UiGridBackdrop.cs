using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// Opaque panel fill under a 1-px grid every Cell design px in the faded-border colour.
[GlobalClass]
public partial class UiGridBackdrop : UiControl
{
    public const float Cell = 60f;
    public const float Alpha = 0.22f;

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var rect = d.Rect(new Rect2(Vector2.Zero, Size));
        var panel = UiStyle.Color(UiColorRole.Panel);
        // Forced opaque whatever alpha the Panel role carries, so nothing behind shows through.
        panel.A = 1f;
        DrawRect(rect, panel);

        var line = UiStyle.Color(UiColorRole.FadedBorder);
        line.A = Alpha;
        // At least 4 px, so a tiny scale never packs lines into a solid fill.
        var step = MathF.Max(4f, d.Px(Cell));
        // Anchored on the centre lines, so the grid stays centred whatever the screen size.
        var mx = rect.Position.X + rect.Size.X / 2f;
        var my = rect.Position.Y + rect.Size.Y / 2f;
        // Steps back from the centre by whole cells to the first line inside the left edge, so
        // lines fall symmetrically around the centre.
        for (var x = mx - MathF.Floor((mx - rect.Position.X) / step) * step; x <= rect.End.X; x += step)
            DrawRect(new Rect2(MathF.Round(x), rect.Position.Y, 1, rect.Size.Y), line);
        for (var y = my - MathF.Floor((my - rect.Position.Y) / step) * step; y <= rect.End.Y; y += step)
            DrawRect(new Rect2(rect.Position.X, MathF.Round(y), rect.Size.X, 1), line);
    }
}
