using System.Numerics;
using System.Runtime.InteropServices;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>
/// The live mines one path search has to keep clear of, gathered once up front, each with
/// the margin a path keeps off its footprint.
/// </summary>
public sealed class MineField
{
    private const int RimPoints = 16;
    private const float RimMinimum = 0.06f;

    private readonly List<(TriggerObject Mine, float Keep)> _mines = new();

    private MineField()
    {
    }

    internal static MineField? For(GameWorld world, CreatureObject mover, Vector3 from, Vector3 to,
        GameObject? target)
    {
        // Every mine the mover has to mind, bar the one it is heading for.
        if (world.Traps.Count == 0)
            return null;
        var live = new List<TriggerObject>();
        world.CollectMines(mover, live);
        MineField? field = null;
        var a = new Vector2(from.X, from.Y);
        var b = new Vector2(to.X, to.Y);
        foreach (var mine in live)
        {
            // The mine being approached is left out, or the walk up to it would never be allowed.
            if (mine == target)
                continue;
            var crossed = MineGeometry.Distance(mine.Area.Polygon, a);
            var reached = MineGeometry.Distance(mine.Area.Polygon, b);
            if (crossed <= 0 || reached <= 0)
                continue;   // one end already stands inside it
            // The margin is the mover's personal space, held just below the nearer end's
            // own clearance so that neither end counts as blocked.
            var keep = MathF.Max(0, MathF.Min(mover.PersonalSpace, MathF.Min(crossed, reached) - 0.02f));
            (field ??= new())._mines.Add((mine, keep));
        }
        return field;
    }

    // Steps a start that stands within personal space of a mine straight out from the mine's
    // centre until it is clear, provided that step is walkable and comes into no mine.
    internal Vector3? LeaveRim(GameWorld world, CreatureObject mover, Vector3 start)
    {
        var point = new Vector2(start.X, start.Y);
        foreach (var (mine, keep) in _mines)
        {
            if (mine.Destroyed)
                continue;
            var polygon = mine.Area.Polygon;
            var distance = MineGeometry.Distance(polygon, point);
            if (distance >= mover.PersonalSpace)
                continue;
            var centre = Vector2.Zero;
            foreach (var vertex in polygon)
                centre += vertex;
            // The vertex average serves as the centre; it is only used as the direction to step
            // out along.
            centre /= polygon.Length;
            var outward = point - centre;
            if (outward.LengthSquared() < 1e-8f || world.Walkmesh is not { } walkmesh)
                return null;                    // no direction to step out along
            outward = Vector2.Normalize(outward);
            var stepped = point;
            // Up to four steps, each aiming 0.02 past personal space, since on a non-round
            // footprint one step along the centre line can fall short.
            for (var pass = 0; pass < 4 && distance < mover.PersonalSpace + 0.01f; pass++)
            {
                stepped += outward * (mover.PersonalSpace + 0.02f - distance);
                distance = MineGeometry.Distance(polygon, stepped);
            }
            // Blocks tests the stretch from the original point, so the step must not come within
            // the margin of any kept mine.
            if (!walkmesh.LineWalkable(start, stepped, mover.PersonalSpace) || Blocks(point, stepped))
                return null;
            // Keeps the start's height when no floor is found under the stepped point.
            return walkmesh.TryFindFloor(stepped, start.Z, out var floor)
                ? new(stepped, floor)
                : new Vector3(stepped, start.Z);
        }
        return null;
    }

    // Goes round the first mine the leg (or the bent stretch it stands for) comes near: walks
    // a ring of points round the mine, clockwise and then counterclockwise, until the goal is
    // in clear sight, keeping the cheaper of the two. When neither way gets there the kept
    // margin is halved down to the minimum and the rings are tried again.
    internal unsafe List<Vector3>? RimRoute(GameWorld world, CreatureObject mover, Vector3 from,
        Vector3 to, ReadOnlySpan<Vector3> bent = default)
    {
        if (world.Walkmesh is not { } walkmesh)
            return null;
        var a = new Vector2(from.X, from.Y);
        var b = new Vector2(to.X, to.Y);
        // The direct test passes float.MaxValue, so each mine's full margin applies.
        if (Clear(walkmesh, mover, from, b, float.MaxValue))
            return new() { to };   // nothing crossing to go round in the first place
        foreach (var (mine, keep) in _mines)
        {
            var polygon = mine.Area.Polygon;
            // A mine is gone round when the direct leg comes within its margin, or when any leg of
            // the bent stretch it replaces does.
            if (mine.Destroyed ||
                MineGeometry.Distance(polygon, a, b) > keep &&
                !OnStretch(polygon, keep, bent))
                continue;
            var centre = Vector2.Zero;
            foreach (var vertex in polygon)
                centre += vertex;
            centre /= polygon.Length;
            var radius = 0f;
            foreach (var vertex in polygon)
                radius = MathF.Max(radius, Vector2.Distance(centre, vertex));
            var home = MathF.Atan2(a.Y - centre.Y, a.X - centre.X);
            List<Vector3>? best = null;
            var bestCost = float.MaxValue;
            // The loop stops on the first margin that gives a route. It halves down to RimMinimum,
            // then sets 0, which fails the loop test and ends it.
            for (var retreat = MathF.Max(keep, RimMinimum);
                 best is null && retreat >= RimMinimum - 0.0001f;
                 retreat = retreat > RimMinimum ? MathF.Max(RimMinimum, retreat / 2) : 0)
            {
                // Clockwise first, then counterclockwise.
                Span<int> turns = [1, -1];
                foreach (var turn in turns)
                {
                    // The ring sits 0.05 beyond the farthest vertex plus the margin, so ring
                    // points are clear of the footprint on every side.
                    var ringRadius = radius + retreat + 0.05f;
                    var route = new List<Vector3>();
                    var standing = from;
                    var ran = 0f;
                    for (var step = 1; step <= RimPoints; step++)
                    {
                        var before = new Vector2(standing.X, standing.Y);
                        if (Clear(walkmesh, mover, standing, b, retreat))
                        {
                            route.Add(to);
                            ran += Vector2.Distance(before, b);
                            if (ran < bestCost)
                                (best, bestCost) = (route, ran);
                            break;
                        }
                        // The ring starts at the angle of the start point and moves one sixteenth
                        // of a turn per step, so one side gets at most a full circle.
                        var angle = home + turn * step * (MathF.PI * 2 / RimPoints);
                        var ring = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * ringRadius;
                        // A ring step that is blocked ends this direction; the other direction is
                        // still tried.
                        if (!Clear(walkmesh, mover, standing, ring, retreat))
                            break;
                        standing = walkmesh.TryFindFloor(ring, standing.Z, out var floor)
                            ? new(ring, floor)
                            : new Vector3(ring, standing.Z);
                        route.Add(standing);
                        ran += Vector2.Distance(before, ring);
                    }
                }
            }
            // Only the first mine that needs going round is handled; the result can be null when
            // neither direction reaches the goal.
            return best;
        }
        return null;
    }

    // Whether any leg of the stretch comes within the margin of the footprint.
    private static bool OnStretch(ReadOnlySpan<Vector2> polygon, float margin, ReadOnlySpan<Vector3> stretch)
    {
        for (var i = 1; i < stretch.Length; i++)
        {
            if (MineGeometry.Distance(polygon, GameGeometry.Flat(stretch[i - 1]), GameGeometry.Flat(stretch[i])) <= margin)
                return true;
        }
        return false;
    }

    // The route with every run of legs that comes into a mine replaced by a route round it;
    // legs that come into none are kept whole. Null when a run cannot be gone round.
    internal List<Vector3>? RimAlong(GameWorld world, CreatureObject mover, List<Vector3> route)
    {
        var whole = new List<Vector3>();
        var walked = 1;
        while (walked < route.Count)
        {
            if (!Blocks(GameGeometry.Flat(route[walked - 1]), GameGeometry.Flat(route[walked])))
            {
                whole.Add(route[walked++]);
                continue;
            }
            var to = walked;
            // Takes in every following leg that is also blocked, so one rim route replaces the
            // whole run, start to end.
            while (to + 1 < route.Count && Blocks(GameGeometry.Flat(route[to]), GameGeometry.Flat(route[to + 1])))
                to++;
            var rim = RimRoute(world, mover, route[walked - 1], route[to],
                CollectionsMarshal.AsSpan(route).Slice(walked - 1, to + 1 - (walked - 1)));
            if (rim is null)
                return null;
            whole.AddRange(rim);
            walked = to + 1;
        }
        return whole;
    }

    // Whether a straight step stays farther than each mine's margin, capped at the given
    // keep, from every live mine and is walkable for the mover.
    private bool Clear(AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector2 to, float keep)
    {
        var a = new Vector2(from.X, from.Y);
        foreach (var (mine, margin) in _mines)
        {
            if (mine.Destroyed)
                continue;
            // The smaller of the mine's own margin and the allowed keep applies, so a retreat can
            // be shrunk below a mine's full margin.
            if (MineGeometry.Distance(mine.Area.Polygon, a, to) <= MathF.Min(margin, keep))
                return false;
        }
        return walkmesh.LineWalkable(from, to, mover.PersonalSpace);
    }

    // The spot pushed off the live mines.
    internal Vector3? SpotOff(GameWorld world, CreatureObject mover, Vector3 spot) =>
        world.SpotOffMines(mover, spot, _mines.Where(m => !m.Mine.Destroyed).Select(m => m.Mine).ToList());

    /// <summary>
    /// A segment that comes within its margin of any live mine's flat footprint.
    /// </summary>
    public bool Blocks(Vector2 from, Vector2 to)
    {
        foreach (var (mine, keep) in _mines)
        {
            if (!mine.Destroyed && MineGeometry.Distance(mine.Area.Polygon, from, to) <= keep)
                return true;
        }
        return false;
    }

    /// <summary>Whether any of a route's walked steps comes into any of the mines.</summary>
    public bool Blocks(IReadOnlyList<Vector3> path)
    {
        for (var i = 1; i < path.Count; i++)
        {
            if (Blocks(new(path[i - 1].X, path[i - 1].Y), new(path[i].X, path[i].Y)))
                return true;
        }
        return false;
    }
}
