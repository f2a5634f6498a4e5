/*
 * Draws a triangle turn marker, in the focus border color when lit or the faded one otherwise,
 * pointing left or right.
 */
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Pazaak;

[Tool]
[GlobalClass]
public partial class UiPazaakTurn : UiControl
{
    bool _lit, _left;

    readonly Vector2[] _points = new Vector2[3];   // the triangle itself, no per-frame allocation
    readonly Vector2[] _outline = new Vector2[4];  // closed back to the start; it is an outline, not a fill

    [Export] public bool Lit { get => _lit; set => Change(ref _lit, value); }

    [Export] public bool PointsLeft { get => _left; set => Change(ref _left, value); }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var rect = draw.Rect(new Rect2(Vector2.Zero, Size));
        var color = UiStyle.Color(_lit ? UiColorRole.FocusBorder : UiColorRole.FadedBorder);
        // With PointsLeft the two base corners sit on the right edge and the tip at the middle of
        // the left edge; otherwise the shape is mirrored.
        var apex = _left ? rect.End.X : rect.Position.X;
        var web = _left ? rect.Position.X : rect.End.X;
        _points[0] = new Vector2(apex, _left ? rect.End.Y : rect.Position.Y);
        _points[1] = new Vector2(web, rect.GetCenter().Y);
        _points[2] = new Vector2(apex, _left ? rect.Position.Y : rect.End.Y);
        draw.Polygon(_points, color);
        // Repeating the first corner closes the polyline so all three sides get an outline.
        for (int i = 0; i < 3; i++) _outline[i] = _points[i];
        _outline[3] = _points[0];
        draw.Polyline(_outline, color, 1);
    }
}
