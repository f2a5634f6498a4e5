using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A separator line coloured from a <see cref="UiColorRole"/>.
///
/// A divider inside a <see cref="UiPanel"/> stops at the panel's rounded corner by ending at the panel's
/// width less the corner's sagitta. That keeps the line off the bow of the curved outline, so it neither
/// pokes into the corner nor falls short of it. Horizontal dividers only; a vertical one later would need
/// the same treatment on its ends.
///
/// The inset is computed rather than stored as a flag, so a divider added to a panel that has the
/// capability but is drawn square behaves exactly like any divider in a plain parent.
/// </summary>
[Tool, GlobalClass]
public partial class UiDivider : UiControl
{
    private UiColorRole _role = UiColorRole.Accent;
    private bool _vertical;
    private float _stroke = 2;

    [Export]
    public UiColorRole ColorRole
    {
        get => _role;
        set => Change(ref _role, value);
    }

    [Export]
    public bool Vertical
    {
        get => _vertical;
        set => Change(ref _vertical, value, resize: true);
    }

    [Export(PropertyHint.Range, "0.5,12,0.5")]
    public float Width
    {
        get => _stroke;
        set => Change(ref _stroke, value, resize: true);
    }

    public override Vector2 _GetMinimumSize() => _vertical
        ? new Vector2(_stroke, 0)
        : new Vector2(0, _stroke);

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var rect = draw.Rect(new Rect2(Vector2.Zero, Size));
        var stroke = draw.Stroke(_stroke);
        var color = UiStyle.Color(_role);

        // Horizontal: across the slot, centred on it. Vertical: down the middle.
        if (_vertical)
        {
            // Rounded to a whole pixel so a thin stroke stays sharp rather than blurring across
            // two columns.
            var x = MathF.Round(rect.Position.X + (rect.Size.X - stroke) / 2);
            draw.Line(new Vector2(x, rect.Position.Y), new Vector2(x, rect.End.Y), color, stroke);
            return;
        }

        var y = MathF.Round(rect.Position.Y + (rect.Size.Y - stroke) / 2);

        var startX = rect.Position.X;
        var endX = rect.End.X;

        if (GetParent() is UiPanel panel)
        {
            var inset = CornerInset(panel);
            if (inset > 0)
            {
                // Inset is in the panel's space; subtracting Position.X moves it into this
                // divider's local space.
                startX = MathF.Max(startX, draw.X((float)inset - Position.X));
                endX = MathF.Min(endX, draw.X(panel.Size.X - (float)inset - Position.X));
            }
        }

        // A heavy inset on a short divider can cross the ends over, and then nothing is drawn.
        if (endX > startX)
        {
            draw.Line(new Vector2(startX, y), new Vector2(endX, y), color, stroke);
        }
    }

    /// <summary>
    /// The x outside of which this divider's line would cross a <see cref="UiPanel"/>'s rounded corner, or
    /// 0 when the panel is square where the line runs; or when the panel has no rounding or has a bulge, in
    /// which case indenting would just leave the line short.
    ///
    /// The sagitta is measured from the depth the line sits inside the corner's rounding, so the indent
    /// depends on where the divider sits, not on how deep the corner happens to be in general.
    /// </summary>
    private float CornerInset(UiPanel panel)
    {
        if (panel.Bulge > 0)
        {
            return 0;
        }

        // The radius is capped at half the shorter side, so a small panel with a large radius is
        // treated as fully round.
        var radius = MathF.Min((float)panel.Radius, MathF.Min(panel.Size.X, panel.Size.Y) / 2);
        if (radius <= 0)
        {
            return 0;
        }

        var half = _stroke / 2;
        var y = Position.Y + Size.Y / 2;
        // Depth is how far the stroke's outer edge reaches into the top or bottom corner band;
        // e.g. radius 10, centre y 4, stroke 2 gives depth 10 - 3 = 7.
        var depth = MathF.Max(radius - (y - half), y + half - (panel.Size.Y - radius));
        if (depth <= 0)
        {
            return 0;
        }

        // Clamped so the square root never goes negative when the stroke reaches past the corner's
        // full height.
        depth = MathF.Min(depth, radius);
        // Horizontal distance from the panel edge to the arc at that depth, plus half the border;
        // radius 10, depth 7 gives 10 - √51 ≈ 2.86.
        return radius - MathF.Sqrt(radius * radius - depth * depth)
            + panel.BorderWidth / 2;
    }
}
