using System.Collections.Immutable;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Game;

/// <summary>
/// A trigger as a footprint on the ground. The geometry points are offsets from the object's
/// own position, and the player walking through <i>that</i> is what performs the crossing.
/// </summary>
public sealed class TriggerArea
{
    /// <summary>
    /// How far above a walkable surface a trigger's footprint is drawn - five centimetres.
    /// </summary>
    public const float ClientOutlineRaise = 0.05f;

    public TriggerArea(GitObject trigger)
    {
        Trigger = trigger;
        // Points are stored relative to the trigger, so each one is moved by the trigger's X and
        // Y; Z is dropped for the plane tests.
        Polygon = [.. trigger.Data.GetList("Geometry")
            .Select(p => new System.Numerics.Vector2(
                trigger.Position.X + p.GetFloat("PointX"),
                trigger.Position.Y + p.GetFloat("PointY")))];
        Link = TransitionLink.Read(trigger.Data);
        Target = TransitionLink.ReadTarget(trigger.Data);
    }

    public GitObject Trigger { get; }
    public System.Numerics.Vector2[] Polygon { get; }
    public TransitionLink? Link { get; }
    /// <summary>The crossing a door trigger leads to - <c>null</c> for a placed one.</summary>
    public TransitionLink? Target { get; }

    public bool Contains(System.Numerics.Vector2 point) => Transitions.PolygonContains(Polygon, point);

    /// <summary>
    /// Where a <i>client</i> draws this trigger's badge - the middle of its footprint's bounding
    /// box, raised just off the floor.
    /// <para>Null for a footprint with no geometry at all.</para>
    /// </summary>
    public System.Numerics.Vector3? ClientPosition()
    {
        // Starting from the extreme values lets the first point set both corners.
        var lo = new System.Numerics.Vector3(float.MaxValue);
        var hi = new System.Numerics.Vector3(float.MinValue);
        var any = false;
        var origin = Trigger.Position;
        foreach (var p in Trigger.Data.GetList("Geometry"))
        {
            var v = origin + new System.Numerics.Vector3(
                p.GetFloat("PointX"), p.GetFloat("PointY"),
                p.GetFloat("PointZ") + ClientOutlineRaise);
            lo = System.Numerics.Vector3.Min(lo, v);
            hi = System.Numerics.Vector3.Max(hi, v);
            any = true;
        }
        // The centre of the bounding box, which need not lie inside a concave footprint.
        return any ? (lo + hi) / 2f : null;
    }
}

/// <summary>Where a crossing drops you in the destination.</summary>
public sealed record ArrivalPoint(System.Numerics.Vector3 Position, float Facing);

/// <summary>
/// The crossing machinery a scene host drives every frame - pure plane geometry, no scene.
/// </summary>
public static class Transitions
{
    /// <summary>
    /// The waypoint a crossing resolves to - the first waypoint in the destination whose tag
    /// matches the link's target tag, ignoring case.
    /// </summary>
    public static ArrivalPoint? FindArrival(GitFile destination, TransitionLink link)
    {
        // An empty tag never matches, so it is rejected before scanning.
        if (link.TargetTag.Length == 0) return null;
        foreach (var waypoint in destination.OfKind(GitObjectKind.Waypoint))
        {
            if (!waypoint.Tag.Equals(link.TargetTag, StringComparison.OrdinalIgnoreCase)) continue;
            return new ArrivalPoint(waypoint.Position, waypoint.Facing);
        }
        return null;
    }

    /// <summary>
    /// The shown name out of an area module's display name - the text starting two characters
    /// past the first hyphen, so <c>"103CTM - Room"</c> is shown as <c>"Room"</c>. A name with
    /// no hyphen comes back unchanged.
    /// </summary>
    public static string PanelText(string destination)
    {
        var at = destination.IndexOf('-');
        // Math.Min keeps the slice in range when the hyphen is the last or next-to-last character,
        // giving an empty string.
        return at >= 0 ? destination[Math.Min(destination.Length, at + 2)..] : destination;
    }

    /// <summary>The ray-crossing point-in-polygon test over a footprint's points (not shut).</summary>
    public static bool PolygonContains(ReadOnlySpan<System.Numerics.Vector2> polygon, System.Numerics.Vector2 point)
    {
        bool inside = false;
        // j trails i, so the pair (i, j) walks every edge including the one from the last point
        // back to the first.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i, i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // Only edges that straddle the point's Y are tested, so b.Y - a.Y is never zero in the
            // division.
            if (a.Y > point.Y != b.Y > point.Y
                && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Where segments <c>p + r·t</c> and <c>q + s·u</c> cross, as the fraction <c>t ∈ [0,1]</c>
    /// along the first - or <c>null</c> if they don't cross.
    /// </summary>
    public static float? SegmentCrossing(System.Numerics.Vector2 p, System.Numerics.Vector2 r,
        System.Numerics.Vector2 q, System.Numerics.Vector2 s)
    {
        var rxs = Cross(r, s);
        // Parallel or collinear segments give no single crossing and count as none.
        if (MathF.Abs(rxs) < 1e-9f) return null; // parallel
        var d = q - p;
        // With d = q - p, t is the fraction along the first segment and u along the second; both
        // must lie in [0, 1].
        var t = Cross(d, s) / rxs;
        var u = Cross(d, r) / rxs;
        return t is >= 0f and <= 1f && u is >= 0f and <= 1f ? t : null;
    }

    private static float Cross(System.Numerics.Vector2 a, System.Numerics.Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// The closest point on the footprint's <i>edge</i> to <paramref name="point"/>.
    /// </summary>
    public static System.Numerics.Vector2 NearestPerimeterPoint(System.ReadOnlySpan<System.Numerics.Vector2> polygon,
        System.Numerics.Vector2 point)
    {
        // With no points the point itself is returned unchanged.
        if (polygon.Length == 0) return point; // a bodyless trigger - nothing to pin against
        System.Numerics.Vector2 best = polygon[0];
        var bestDist = float.MaxValue;
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            // The modulo closes the footprint by joining the last point to the first.
            var edge = polygon[(i + 1) % polygon.Length] - a;
            var length = edge.LengthSquared();
            // A zero-length edge would divide by zero, so its start point stands for it.
            var t = length < 1e-12f ? 0f : Math.Clamp(System.Numerics.Vector2.Dot(point - a, edge) / length, 0f, 1f);
            var onEdge = a + edge * t;
            var dist = System.Numerics.Vector2.DistanceSquared(onEdge, point);
            // Strictly less keeps the earliest edge when two are equally close.
            if (dist < bestDist) { bestDist = dist; best = onEdge; }
        }
        return best;
    }

    /// <summary>
    /// The first crossing, edge by edge, of the footprint's <i>edge</i> with the ray from
    /// <paramref name="from"/> to the new position - the point the player walked <i>into</i>
    /// the trigger at. Null if the ray doesn't cross it.
    /// </summary>
    public static System.Numerics.Vector2? TriggerHit(System.ReadOnlySpan<System.Numerics.Vector2> polygon,
        System.Numerics.Vector2 from, System.Numerics.Vector2 ray)
    {
        // Returns the hit on the first edge in point order, not the one nearest to from.
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Length];
            // ray runs from the old position to the new one, so t in [0, 1] lies on this step's
            // movement.
            if (SegmentCrossing(from, ray, a, b - a) is { } t) return from + ray * t;
        }
        return null;
    }

    /// <summary>Whether the segment from <paramref name="from"/> to <paramref name="to"/> crosses the footprint's edge.</summary>
    public static bool SegmentCrossesPolygon(System.ReadOnlySpan<System.Numerics.Vector2> polygon,
        System.Numerics.Vector2 from, System.Numerics.Vector2 to) => TriggerHit(polygon, from, to - from) is not null;
}
