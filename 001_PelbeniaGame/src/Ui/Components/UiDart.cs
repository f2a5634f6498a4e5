using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A filled, rounded, resolution-independent dart mark, shared by menus and both
/// guided-wire ends (spec §7.3.4).
/// </summary>
public static class UiDart
{
    /// <summary>The mark's proportions relative to its size.</summary>
    public const float Length = 1.4f;
    public const float HalfHeight = 0.72f;
    public const float Notch = 0.38f;
    public const float Rounding = 0.1f;

    private const int CornerSteps = 4;
    /// <summary>
    /// The buffers are shared and static, so Draw is not reentrant and must be called from one
    /// thread at a time.
    /// </summary>
    private static readonly Vector2[] Corners = new Vector2[4];
    private static readonly Vector2[] Points = new Vector2[4 * (CornerSteps + 1)];
    /// <summary>
    /// There is one more slot than Points so the first point can be repeated and close the outline.
    /// </summary>
    private static readonly Vector2[] Outline = new Vector2[4 * (CornerSteps + 1) + 1];

    /// <summary>
    /// Draws the filled, rounded dart pointing along <paramref name="direction"/>:
    /// tip at <paramref name="tip"/>, body receding along -direction, corners rounded
    /// by <paramref name="radius"/>.
    /// </summary>
    public static void Draw(
        CanvasItem item,
        Vector2 tip,
        Vector2 direction,
        float length,
        float halfHeight,
        float radius,
        Color fill,
        Color outline,
        float outlineWidth)
    {
        var back = -direction;
        var side = new Vector2(-direction.Y, direction.X);
        Corners[0] = tip;
        Corners[1] = tip + back * length + side * halfHeight;
        // The notch vertex sits at 62% of the length, not at Notch, which Draw does not read.
        Corners[2] = tip + back * (length * 0.62f);
        Corners[3] = tip + back * length - side * halfHeight;
        // Each of the 4 corners becomes CornerSteps + 1 = 5 points, which fills all 20 slots of
        // Points exactly.
        Rounded(Corners, radius, Points);
        item.DrawColoredPolygon(Points, fill);
        if (outlineWidth > 0f)
        {
            Points.CopyTo(Outline, 0);
            Outline[^1] = Points[0];
            item.DrawPolyline(Outline, outline, outlineWidth, true);
        }
    }

    /// <summary>The same mark centred on a guided wire endpoint or a menu glyph cell.</summary>
    public static void DrawCentred(
        CanvasItem item,
        Vector2 centre,
        Vector2 direction,
        float size,
        Color fill,
        Color outline,
        float outlineWidth)
    {
        var length = size * Length;
        Draw(
            item,
            centre + direction * (length / 2f),
            direction,
            length,
            size * HalfHeight,
            Mathf.Max(0.5f, size * Rounding),
            fill,
            outline,
            outlineWidth);
    }

    /// <summary>
    /// Rounds each corner with a circular arc of the given radius, shrunk where a side is
    /// too short to hold it.
    /// </summary>
    private static void Rounded(Vector2[] corners, float radius, Vector2[] output)
    {
        var count = corners.Length;
        var used = 0;
        for (var index = 0; index < count; index++)
        {
            var vertex = corners[index];
            var from = corners[(index + count - 1) % count] - vertex;
            var to = corners[(index + 1) % count] - vertex;
            var from_length = from.Length();
            var to_length = to.Length();
            var from_unit = from / from_length;
            var to_unit = to / to_length;
            var alpha = Mathf.Acos(Mathf.Clamp(from_unit.Dot(to_unit), -1f, 1f));
            var half = alpha / 2f;
            // A corner that is nearly straight or folds back has no usable arc, so its slots are
            // filled with the bare vertex. This keeps the output count fixed and avoids a division
            // by a near-zero tangent.
            if (half < 0.001f || Mathf.Pi - alpha < 0.001f)
            {
                for (var arc = 0; arc <= CornerSteps; arc++)
                {
                    output[used++] = vertex;
                }
                continue;
            }

            // The tangent point stays within 40% of the shorter side, so neighbouring arcs never
            // overlap. When that limit applies, the radius shrinks to match.
            var offset = Mathf.Min(radius / Mathf.Tan(half), 0.4f * Mathf.Min(from_length, to_length));
            var mark_radius = offset * Mathf.Tan(half);
            var bisector = (from_unit + to_unit).Normalized();
            var centre = vertex + bisector * (mark_radius / Mathf.Sin(half));
            var a = vertex + from_unit * offset - centre;
            var b = vertex + to_unit * offset - centre;
            var start_angle = Mathf.Atan2(a.Y, a.X);
            // The sweep is wrapped so each arc takes the short way round the corner.
            var sweep = Mathf.Wrap(Mathf.Atan2(b.Y, b.X) - start_angle, -Mathf.Pi, Mathf.Pi);
            for (var arc = 0; arc <= CornerSteps; arc++)
            {
                var angle = start_angle + sweep * arc / CornerSteps;
                output[used++] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * mark_radius;
            }
        }
    }
}
