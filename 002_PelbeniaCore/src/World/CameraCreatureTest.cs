using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// The camera's creature pass: keeps the eye from sitting inside a creature.
/// </summary>
/// <remarks>
/// The candidates are the creatures whose X falls within a 3m window of the eye's
/// or the focus's X, sorted by X, plus the first object past the window's right
/// edge when it is a creature.  Each is a circle around the creature's position.
/// The segment joining the focus to the eye is tested against the circles; a
/// crossed circle moves the eye to just before the entry point, at the height
/// interpolated along the line, and the corrected line is tested again a bounded
/// number of times.
/// </remarks>
public static class CameraCreatureTest
{
    /// <summary>Window on either side of the eye's and the focus's X.</summary>
    public const float Window = 3f;

    /// <summary>How far before the entry point the eye is placed.</summary>
    public const float Inset = 0.001f;

    /// <summary>
    /// How far below the interpolated height the eye is carried.
    /// </summary>
    public const float HeightDrop = 0.01f;

    /// <summary>
    /// Caps the re-tests so the correction loop always ends.
    /// </summary>
    private const int MaxPasses = 64;

    /// <summary>
    /// One list per thread, so concurrent callers never share the scratch list.
    /// </summary>
    [ThreadStatic]
    private static List<GameObject>? _near;

    /// <summary>
    /// The circles the camera test considers, filled into the caller's list
    /// (cleared first): creatures within <see cref="Window"/> of the eye's and
    /// the focus's X, plus the first object in X past the window's right end when
    /// it is a creature, kept when they lie within the window in Y and the focus
    /// is outside their personal space.
    /// </summary>
    public static void Candidates(GameWorld world, Vector3 focus, Vector3 eye, List<Circle> circles)
        => Candidates(world.Objects, world.Area?.Id, focus, eye, circles);

    public static void Candidates(IEnumerable<GameObject> objects, uint? area, Vector3 focus, Vector3 eye,
        List<Circle> circles)
    {
        circles.Clear();
        List<GameObject> near = _near ??= [];
        near.Clear();

        float left = MathF.Min(focus.X, eye.X) - Window;
        float right = MathF.Max(focus.X, eye.X) + Window;
        GameObject? outer = null;
        foreach (var obj in objects)
        {
            if (obj.Destroyed || obj.Kind is ObjectKind.Module or ObjectKind.Area || (area is { } a && obj.AreaId != a))
            {
                continue;
            }

            // An item is skipped unless its possessor equals 0x7f000000.
            if (obj is ItemObject { Possessor: not GameWorld.Invalid })
            {
                continue;
            }

            float x = obj.Position.X;
            if (x < left)
            {
                continue;
            }

            if (x >= right)
            {
                // Only the smallest X at or past the right edge is kept as the outer object.
                if (outer is null || x < outer.Position.X)
                {
                    outer = obj;
                }

                continue;
            }

            // Non-creatures inside the window are dropped, but they still stop the outer search
            // from seeing objects behind them only in X order.
            if (obj is CreatureObject)
            {
                Insert(near, obj);
            }
        }

        // the first in X past the right end is tested too
        if (outer is CreatureObject)
        {
            // Added after sorting, and since its X is past the edge, the list stays sorted by X.
            near.Add(outer);
        }

        float bottom = MathF.Min(focus.Y, eye.Y) - Window;
        float top = MathF.Max(focus.Y, eye.Y) + Window;
        var flat = new Vector2(focus.X, focus.Y);
        foreach (CreatureObject c in near)
        {
            var centre = new Vector2(c.Position.X, c.Position.Y);
            if (c.Position.Y < bottom || c.Position.Y > top
                || c.PersonalSpace * c.PersonalSpace >= Vector2.DistanceSquared(centre, flat))
            {
                continue;
            }

            circles.Add(new Circle(centre, c.Size.CameraSpace));
        }

        // Cleared so the thread-static list holds no references between calls.
        near.Clear();
    }

    // moves the eye out of any circle the line from the focus crosses; true when
    // the eye was moved
    public static bool Clip(Vector3 focus, Vector3 eye, IReadOnlyList<Circle> circles, out Vector3 result)
    {
        result = eye;
        if (circles.Count == 0)
        {
            return false;
        }

        float z1 = focus.Z, z2 = eye.Z;
        var flat = new Vector2(focus.X, focus.Y);
        bool hit = false;
        for (int pass = 0; pass < MaxPasses; pass++)
        {
            bool crossed = false;
            for (int i = 0; i < circles.Count; i++)
            {
                var (centre, radius) = circles[i];
                // Every circle is tested against the segment, so one lying between the focus and an
                // eye outside it is crossed too.
                var end = new Vector2(result.X, result.Y);
                var d = end - flat;
                if (EntryFraction(flat, d, centre, radius) is not { } e)
                {
                    continue;
                }

                // entry point in, then the inset length back out
                var entry = flat + d * e;
                // An entry exactly at the eye would leave it where it is, so the circle is
                // skipped.
                if (entry == end)
                {
                    continue;
                }

                // Stepping back 0.001 along the line puts the eye just outside the circle.
                var a = entry - Vector2.Normalize(d) * Inset;

                // the height along the line, minus the drop
                float zf = d.LengthSquared() == 0f
                    ? result.Z
                    : z1 + (z2 - z1) * (Vector2.Distance(a, flat) / Vector2.Distance(new Vector2(eye.X, eye.Y), flat)) - HeightDrop;
                result = new Vector3(a, zf);
                crossed = true;
                hit = true;
            }

            // the corrected line is tested again on the next pass
            if (!crossed)
            {
                break;
            }
        }

        return hit;
    }

    /// <summary>
    /// The earliest fraction t in [0, 1) at which start+d*t meets the circle;
    /// null when there is none or the line has no length.
    /// </summary>
    private static float? EntryFraction(Vector2 start, Vector2 d, Vector2 centre, float r)
    {
        var w = start - centre;
        float a = Vector2.Dot(d, d), b = 2f * Vector2.Dot(w, d), c = Vector2.Dot(w, w) - r * r;
        float disc = b * b - 4f * a * c;
        if (a == 0f || disc < 0f)
        {
            return null;
        }

        float s = MathF.Sqrt(disc);
        float t1 = (-b - s) / (2f * a), t2 = (-b + s) / (2f * a);
        // The nearer crossing is used when it is on the segment; otherwise the farther one, which
        // covers a start inside the circle.
        if (t1 is >= 0f and < 1f)
        {
            return t1;
        }

        return t2 is >= 0f and < 1f ? t2 : null;
    }

    // keeps the list sorted by X, an equal X after those already there
    private static void Insert(List<GameObject> list, GameObject obj)
    {
        int index = list.Count;
        // Walks back only past strictly larger X, so equal X keeps arrival order.
        while (index > 0 && list[index - 1].Position.X > obj.Position.X)
        {
            index--;
        }

        list.Insert(index, obj);
    }

    /// <param name="Centre">The creature's position, X and Y.</param>
    /// <param name="Radius">Its radius in camera space.</param>
    public readonly record struct Circle(Vector2 Centre, float Radius);
}
