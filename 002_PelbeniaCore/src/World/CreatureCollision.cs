using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>A creature the route struck: the blocker, the contact point on its circle, the outward
/// contact normal from the circle's centre, and whether the start point was already inside.</summary>
public readonly record struct CreatureHit(CreatureObject Blocker, Vector2 Contact, Vector2 Normal,
    bool StartInside)
{
    /// <summary>The contact normal turned a quarter turn.</summary>
    public Vector2 Tangent => new(-Normal.Y, Normal.X);
}

/// <summary>Creature blocking for routes: a horizontal segment tested against the personal-space
/// circles of the creatures near it.</summary>
public static class CreatureCollision
{
    /// <summary>Clearance added to the sum of two personal spaces.</summary>
    public const float Gap = 0.01f;

    /// <summary>How far beyond the route's x range creatures are still considered.</summary>
    public const float SearchMargin = 6f;
    private const float Tolerance = 0.0001f;

    /// <summary>Slack allowed on a step-back from a contact.</summary>
    public const float StepBackContactSlack = 0.01f;

    /// <summary>The centre distance at which the mover and <paramref name="other"/> touch.</summary>
    public static float ContactDistance(float moverSpace, CreatureObject other)
    {
        var self = moverSpace; var blocker = other.CreaturePersonalSpace;
        return self + blocker + Gap;
    }

    /// <summary>Whether <c>creature</c> can block a route at all: not destroyed, not dead, not a
    /// party member below 1 hit point, and not ignoring creature paths.</summary>
    public static bool Blocks(GameWorld world, CreatureObject creature) => !creature.Destroyed && Candidate(world, creature);

    private static bool Candidate(GameWorld world, CreatureObject c)
        => !c.IsDead && !(c.CurrentHitPoints < 1 && world.IsPartyMember(c)) && !c.IgnoreCrePath;

    internal static bool CanBlock(GameWorld world, CreatureObject c) => !c.Destroyed && Candidate(world, c);

    /// <summary>The creatures in the world, other than the mover, that can block its route.</summary>
    public static List<CreatureObject> Blockers(GameWorld world, CreatureObject mover)
    {
        // The capacity hint is a shared static that is written without synchronisation; it only
        // sizes the list.
        var list = new List<CreatureObject>(_blockersHint);
        foreach (var go in world.Objects)
            if (go is CreatureObject c && c != mover && Candidate(world, c)) list.Add(c);
        // The hint never drops below 4.
        _blockersHint = Math.Max(4, list.Count);
        return list;
    }

    /// <summary>Blocker enumeration into a caller-provided list (cleared first).</summary>
    public static List<CreatureObject> Blockers(GameWorld world, CreatureObject mover, List<CreatureObject> into)
    {
        into.Clear();
        foreach (var go in world.Objects)
            if (go is CreatureObject c && c != mover && Candidate(world, c)) into.Add(c);
        return into;
    }

    /// <summary>
    /// Tests the route from <c>start</c> to <c>end</c> against the candidates' circles, taken in
    /// x order, and returns the first one struck.
    /// </summary>
    /// <param name="mover">The travelling creature; its personal space sizes the contact distance.</param>
    /// <param name="target">The move target; never counted as a blocker.</param>
    /// <param name="inclusive">Count the window's edge itself, one <see cref="Gap"/> beyond the
    /// contact distance.</param>
    public static CreatureHit? Test(IEnumerable<CreatureObject> candidates, Vector2 start, Vector2 end, CreatureObject mover,
        GameObject? target = null, GameObject? ignore = null, bool targetCrowd = false, bool inclusive = false)
    {
        Vector2 d = end - start;
        // A zero-length route hits nothing; the checks later divide by the length.
        if (d.LengthSquared() == 0) return null;
        float minX = MathF.Min(start.X, end.X) - SearchMargin, maxX = MathF.Max(start.X, end.X) + SearchMargin;
        // This scratch list is per thread and reused, so Test must not be re-entered on the same
        // thread while it is iterating.
        var near = _near ??= new List<CreatureObject>();
        near.Clear();
        if (candidates is List<CreatureObject> ordered)
            foreach (var c in ordered) InsertNear(near, c, minX, maxX);
        else
            foreach (var c in candidates) InsertNear(near, c, minX, maxX);
        CreatureHit? best = null;
        foreach (var c in near)
        {
            if (c == mover || c == target || c == ignore) continue;
            var p = new Vector2(c.Position.X, c.Position.Y);
            float r = ContactDistance(mover.CreaturePersonalSpace, c);
            bool inside;
            if (inclusive)
            {
                float window = r + Gap;
                // An inclusive test keeps a creature whose segment distance is up to r + Gap, but
                // still drops it if the infinite line passes r or more from the centre.
                if (DistanceToSegment(p, start, end) > window || DistanceToLine(p, start, d) >= r) continue;
                inside = Vector2.DistanceSquared(start, p) <= window * window;
            }
            else
            {
                // Tolerance shrinks the circle so that a mover resting exactly on contact is not
                // counted as struck.
                if (DistanceToSegment(p, start, end) >= r - Tolerance) continue;
                inside = Vector2.DistanceSquared(start, p) < (r - Tolerance) * (r - Tolerance);
            }

            // Crowd test: from outside, a blocker that overlaps the target creature does not block.
            if (targetCrowd && !inside)
                if (target is CreatureObject trg && trg != c
                    && Vector2.Distance(new Vector2(trg.Position.X, trg.Position.Y), p) <= trg.CreaturePersonalSpace + c.CreaturePersonalSpace)
                    continue;
            // near is in x order, so the first match is the lowest-x blocker, not necessarily the
            // nearest along the route.
            best = Contact(c, p, r, start, d, inside);
            break;
        }
        near.Clear();
        return best;
    }
    [ThreadStatic]
    private static List<CreatureObject>? _near;

    private static int _blockersHint = 4;   // initial capacity for the next blocker list
    /// <summary>Adds a creature that lies within the x range to the list, keeping it in x order by
    /// backward insertion.</summary>
    private static void InsertNear(List<CreatureObject> near, CreatureObject c, float minX, float maxX)
    {
        if (c.Position.X < minX || c.Position.X > maxX) return;
        int p = near.Count;
        // Backward insertion is cheap when the input is already close to x order; equal x values
        // keep their arrival order.
        for (; p > 0 && near[p - 1].Position.X > c.Position.X; p--) { }
        near.Insert(p, c);
    }

    /// <summary>The hit on a circle of radius <paramref name="r"/>: the entry point when starting
    /// outside, the exit point when starting inside, and the unit normal from the centre to it.</summary>
    private static CreatureHit Contact(CreatureObject blocker, Vector2 centre, float r, Vector2 start, Vector2 d, bool inside)
    {
        Vector2 e = start - centre;
        float b = Vector2.Dot(d, d), c = 2 * Vector2.Dot(e, d);
        float cc = Vector2.Dot(e, e) - r * r;
        // Clamping the discriminant at 0 turns a tangent that misses through rounding into a
        // touch.
        float disc = MathF.Sqrt(MathF.Max(0f, c * c - 4 * b * cc));
        // b and c here stand for the a and b of the quadratic formula.
        float t = (-c + (inside ? disc : -disc)) / (2 * b);   // the near intersection when starting outside, the far exit otherwise
        Vector2 hit = start + d * t;
        Vector2 n = hit - centre;
        // When the hit is the centre itself, the normal falls back to pointing against the route.
        n = n.LengthSquared() > 1e-12f ? Vector2.Normalize(n) : -Vector2.Normalize(d);
        return new CreatureHit(blocker, hit, n, inside);
    }

    /// <summary>Segment against sphere in 3-D: the clip point and the outward normal there, or null
    /// when the segment misses or the clip point is the centre.</summary>
    public static (Vector3 Clip, Vector3 Normal)? SphereContact(Vector3 centre, float r, Vector3 start, Vector3 end)
    {
        Vector3 d = end - start, e = start - centre;
        float a = Vector3.Dot(d, d);
        float b = 2 * Vector3.Dot(e, d);
        float c = Vector3.Dot(e, e) - r * r;
        float disc = b * b - 4 * a * c;
        if (a < 1e-12f || disc < 0) return null;
        float sqrt = MathF.Sqrt(disc);
        // The start counts as inside only when it is more than Tolerance inside the surface; it
        // then clips at the exit point.
        bool inside = Vector3.Dot(e, e) < (r - Tolerance) * (r - Tolerance);
        float t = ((inside ? sqrt : -sqrt) - b) / (2 * a);
        if (!inside && (t > 1 || (sqrt - b) / (2 * a) < 0)) return null;
        Vector3 clip = start + d * t, normal = clip - centre;
        return normal.LengthSquared() < 1e-12f ? null : (clip, Vector3.Normalize(normal));
    }

    /// <summary>Unsigned distance from a point to the infinite line through <paramref name="a"/>
    /// along <paramref name="d"/> (| cross | / |dir|).</summary>
    private static float DistanceToLine(Vector2 p, Vector2 a, Vector2 d)
    {
        Vector2 e = p - a;
        return MathF.Abs(e.X * d.Y - e.Y * d.X) / d.Length();
    }

    /// <summary>2-D distance from a point to a segment.</summary>
    public static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float lenSq = ab.LengthSquared();
        float t = lenSq < 1e-12f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / lenSq, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }
}
