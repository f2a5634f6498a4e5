using Godot;
using System;
using Pelbenia.Core.Ui;
using UiColor = Pelbenia.Core.Ui.UiColor;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The rope between two rope runners. Each corner is rounded off so the line bends instead of snapping, which is
/// how the runners read as a path rather than as a pair of endpoints joined by a crease. The points are in game
/// pixels; the draw pass shrinks them to the visible panel when the frame is scaled down.
/// </summary>
public partial class UiStepRule : UiControl
{
    /// <summary>
    /// The corner radius, in game pixels. The radius is measured along each leg from the corner, so a short leg cannot
    /// be rounded more than half way along itself.
    /// </summary>
    public const float BendRadius = 8f;

    /// <summary>The points added per rounded corner.</summary>
    private const int BendPoints = 6;

    private Vector2[] _points = Array.Empty<Vector2>();

    /// <summary>The polyline that is actually drawn, rebuilt from <see cref="_points"/> when it changes.</summary>
    private Vector2[] _path = Array.Empty<Vector2>();

    /// <summary>
    /// Sets the runner positions as one view-space polyline. Each interior vertex is folded into an arc inside its two
    /// legs; the first and last points stay where they are, so the rope still starts at the heel.
    /// </summary>
    public void SetPoints(ReadOnlySpan<Vector2> points)
    {
        // Unchanged points return before the copy and the redraw, so a caller may push the same
        // positions every frame at no cost.
        if (points.SequenceEqual(_points))
            return;
        // The span is copied because it may view a buffer the caller goes on to reuse.
        _points = points.ToArray();
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Fewer than two points draw nothing. Exactly two skip the bend loop and draw a straight
        // segment.
        if (_points.Length < 2)
            return;
        var draw = UiDraw.Begin(this);
        var stroke = draw.Stroke(2f);
        var radius = draw.Px(BendRadius);
        // Two endpoints plus BendPoints per interior vertex; four runners give 2 + 2 * 6 = 14 path
        // points.
        var count = 2 + (_points.Length - 2) * BendPoints;
        // The path buffer is kept while the point count stays the same.
        if (_path.Length != count)
            _path = new Vector2[count];
        var index = 0;
        _path[index++] = draw.Point(_points[0]);
        for (var point = 1; point < _points.Length - 1; point++)
        {
            var previous = draw.Point(_points[point - 1]);
            var corner = draw.Point(_points[point]);
            var next = draw.Point(_points[point + 1]);
            var towardPrevious = (previous - corner).Normalized();
            var towardNext = (next - corner).Normalized();
            // Half the angle between the two legs; the arc is tangent to both at `offset` along each.
            var half = MathF.Acos(Math.Clamp(towardPrevious.Dot(towardNext), -1f, 1f)) / 2f;
            // A hairpin, where the legs fold back onto each other, leaves the bend at the corner.
            // A right angle gives tan(45°) = 1, so the offset equals the radius.
            var offset = half > 0.001f ? radius / MathF.Tan(half) : 0f;
            // Capping at half the shorter leg keeps two bends sharing a leg from crossing each
            // other.
            offset = MathF.Min(offset, MathF.Min((previous - corner).Length(), (next - corner).Length()) / 2f);
            var start = corner + towardPrevious * offset;
            var end = corner + towardNext * offset;
            for (var i = 0; i < BendPoints; i++)
            {
                // t runs 0 to 1 inclusive, so the first and last bend points land exactly on start
                // and end.
                var t = i / (float)(BendPoints - 1);
                // A quadratic Bezier with the runner as its control point, which is what pulls the arc through the
                // corner instead of across it.
                _path[index++] = (1 - t) * (1 - t) * start + 2 * (1 - t) * t * corner + t * t * end;
            }
        }
        // index is count - 1 here, the one slot the loop leaves.
        _path[index] = draw.Point(_points[^1]);
        draw.Polyline(_path, UiStyle.Color(UiColorRole.Accent), stroke);
    }
}
