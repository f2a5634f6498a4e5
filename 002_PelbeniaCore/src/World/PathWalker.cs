using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed class PathWalker
{
    /// <summary>
    /// A walk aborts on the sixth bump, counting object bumps and creature bumps together.
    /// </summary>
    public const int MaxBumps = 5;
    public const float DetourMargin = 0.2f;
    /// <summary>
    /// This is a squared distance, about 3 mm, used to decide that a creature has not moved since
    /// the last bump.
    /// </summary>
    public const float SameSpotSquared = 1e-5f;
    /// <summary>The script a walker runs when it bumps a hostile creature.</summary>
    public const string PathFailScript = "k_def_pathfail01";
    /// <summary>A reputation below this is hostile.</summary>
    public const int HostileBelow = 11;
    /// <summary>The blocked event is queued this much later, so its script does not run from inside the walk step.</summary>
    public const float BlockedEventDelay = 0.01f;

    /// <summary>A detour hexagon vertex this close to a path point counts as on it.</summary>
    public const float VertexToleranceSquared = 0.001f;
    /// <summary>`cos(30°)`: the ratio of a hexagon's inradius to its circumradius.</summary>
    private const float Cos30 = 0.866025f;

    /// <summary>When set (`PELBENIA_OLD_PLANNER=1`), every path is planned by the walkmesh funnel alone.</summary>
    public static bool UseOldPlanner { get; set; } = Environment.GetEnvironmentVariable("PELBENIA_OLD_PLANNER") == "1";

    private int _index;
    private List<Vector3> _points = [];
    private readonly List<TriggerObject> _detourMines = [];

    public PathWalker(Vector3 start, List<Vector3> path) => SetPath(start, path);

    /// <summary>When set, mines found during the walk do not replan the route.</summary>
    public bool KeepsRoute { get; init; }

    /// <summary>
    /// `GetRange` copies the remaining points on every access.
    /// </summary>
    public IReadOnlyList<Vector3> Path => _points.GetRange(_index, _points.Count - _index);
    /// <remarks>The whole planned route, points already walked through included.</remarks>
    public IReadOnlyList<Vector3> Points => _points;
    public int Index => _index;
    public bool Finished => _index >= _points.Count;
    public DoorObject? BlockingDoor { get; private set; }
    /// <summary>The hostile creature a commandable walker stopped in front of.</summary>
    public CreatureObject? HostileBlocker { get; private set; }
    /// <summary>How many times this walk has bumped into something.</summary>
    public int Bumps { get; private set; }
    /// <summary>The world's mine-find count last seen by this walk; a change plans the rest of the route again round the mines.
    /// Negative until the first step.</summary>
    public int MinesKnown { get; set; } = -1;

    /// <summary>Length left on the path: the distance to the next point, height included, plus the planar length of the rest.</summary>
    public float RemainingLength(Vector3 position)
    {
        if (_index >= _points.Count)
        {
            return 0;
        }
        float dz = _points[_index].Z - position.Z;
        // Height is counted only on the leg to the next point; the rest of the route is measured
        // flat.
        return MathF.Sqrt((GameGeometry.Flat(_points[_index]) - GameGeometry.Flat(position)).LengthSquared() + dz * dz) + RestLength();
    }

    /// <summary>Length left on the path, measured in the plane only.</summary>
    public float PlanarRemainingLength(Vector3 position)
    {
        if (_index >= _points.Count)
        {
            return 0;
        }
        return Vector2.Distance(GameGeometry.Flat(position), GameGeometry.Flat(_points[_index])) + RestLength();
    }

    private float RestLength()
    {
        float rest = 0;
        for (int i = _index + 1; i < _points.Count; i++)
        {
            rest += Vector2.Distance(GameGeometry.Flat(_points[i - 1]), GameGeometry.Flat(_points[i]));
        }
        return rest;
    }

    /// <summary>The distance covered in one frame at `speed`: the mean of the speed factor at the start and at the end of the
    /// frame. The mover's speed factor is updated.</summary>
    public float FrameDistance(CreatureObject mover, Vector3 position, float speed, float dt)
    {
        float before = mover.SpeedFactor;
        float after = SpeedFactor(before, speed, dt, RemainingLength(position));
        mover.SpeedFactor = after;
        // The distance is the trapezoid mean of the factors at the start and end of the frame:
        // factors 0.5 and 0.6 over 0.1 s at speed 4 give 0.22.
        return dt * (before + after) / 2f * speed;
    }

    /// <summary>The distance one reference stride (a thirtieth of a second) covers at `speed` from here, without side effects.</summary>
    public float ReferenceDistance(CreatureObject mover, Vector3 position, float speed)
    {
        float before = mover.SpeedFactor;
        return 1f / 30 * (before + SpeedFactor(before, speed, 1f / 30, RemainingLength(position))) / 2f * speed;
    }

    /// <summary>The distance one reference stride covers starting from full speed.</summary>
    public float UneasedReferenceDistance(Vector3 position, float speed) =>
        1f / 30 * (1 + SpeedFactor(1, speed, 1f / 30, RemainingLength(position))) / 2f * speed;

    /// <summary>Speed factor after a frame of `dt`: it tapers within half a second of the end of the walk and climbs by at most
    /// `dt` a frame; it never falls below `MinSpeedFactor`.</summary>
    public static float SpeedFactor(float previous, float speed, float dt, float remaining)
    {
        float halfSpeed = speed * 0.5f;
        float factor = 1;
        if (remaining < halfSpeed)
        {
            // The taper is the square root of the fraction of half the speed still left: with
            // speed 4 and 1 unit left, sqrt(0.5) minus dt.
            float fraction = remaining / halfSpeed;
            factor = (fraction < 0.01f ? MinSpeedFactor : MathF.Sqrt(fraction)) - dt;
        }
        // Once the factor is below 1 it can rise only by `dt` a frame, even when the taper would
        // allow more.
        if (previous < 1 && previous + dt <= factor)
        {
            // a factor still short of 1 climbs at most `dt` a frame
            factor = previous + dt;
        }
        return MathF.Max(factor, MinSpeedFactor);
    }

    public void SetPath(Vector3 start, List<Vector3> path)
    {
        // The start is stored as point 0 and the index starts at 1, so `Path` never includes the
        // start.
        _points = [start, .. path];
        _index = 1;
        Bumps = 0;
        BlockingDoor = null;
        _holdEnds = null;
    }

    public static List<Vector3> Plan(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector3 to, GameObject? target,
        IEnumerable<int>? passThrough, float range, out bool fallback) =>
        Plan(world, walkmesh, mover, from, to, target, passThrough, range, out fallback, out _);

    /// <summary>Plans a route for `mover`. `target` is never taken as an obstacle. `fallback` is set when the planner fell back
    /// to a route it could not fully clear; `slowStart` when the planner asks the mover to start slowly (`DropForSlowStart`).</summary>
    public static List<Vector3> Plan(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector3 to, GameObject? target,
        IEnumerable<int>? passThrough, float range, out bool fallback, out bool slowStart)
    {
        using var scope = Profiler.Scope("PathPlan");
        fallback = slowStart = false;
        if (UseOldPlanner)
        {
            // The old planner never reports a fallback or a slow start.
            return walkmesh.FindPath(from, to, mover.PersonalSpace, passThrough ?? []);
        }
        var request = new Pathfinding.CreaturePathPlan(world, walkmesh, mover, from, to, target, passThrough, range,
            Pathfinding.PathRequestFlags.None, world.PlansRoundMines(mover), float.MaxValue);
        request.Run();
        fallback = request.Request.Fallback;
        slowStart = request.SlowStart;
        return request.Points;
    }

    /// <summary>Drops the mover's speed factor to `MinSpeedFactor` while a plan is pending, for creatures the client knows.</summary>
    public static void DropForPendingPlan(GameWorld world, CreatureObject mover)
    {
        if (!world.ClientKnows(mover))
        {
            return;
        }
        if (mover.SpeedFactor != MinSpeedFactor)
        {
            string? tag = world.TraceMoveTag;
            if (tag is not null && mover.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                world.Log($"move: {mover} t {world.Time:0.000} plan in progress: speed factor {mover.SpeedFactor:0.000} -> {MinSpeedFactor:0.000}");
            }
        }
        mover.SpeedFactor = MinSpeedFactor;
    }

    /// <summary>Applies `DropForPendingPlan` when the plan asked for a slow start.</summary>
    public static void DropForSlowStart(GameWorld world, CreatureObject mover, bool slowStart) { if (slowStart) DropForPendingPlan(world, mover); }

    public static List<Vector3> Plan(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector3 to,
        GameObject? target = null, IEnumerable<int>? passThrough = null, float range = 0) =>
        Plan(world, walkmesh, mover, from, to, target, passThrough, range, out _);

    /// <summary>Walks one movement step towards the next way point. A door or object on the way stops the walk (a closed door
    /// fires the blocked event later); a creature on the way is pushed, waited for or walked round.</summary>
    public PathStep Step(GameWorld world, CreatureObject mover, Vector3 position, float distance, GameObject? target = null, float referenceStep = 0, bool referencePastPoint = false)
    {
        // Mines found after the route was planned: the remainder is planned again, round the mines now known.
        if (MinesKnown != world.MineFinds)
        {
            // A negative count means this is the first step: the count is only recorded and the
            // route is not planned again.
            bool replan = MinesKnown >= 0;
            MinesKnown = world.MineFinds;
            if (replan)
            {
                RoundFoundMines(world, mover, position, target);
            }
        }
        var walkmesh = world.Walkmesh;
        var blockers = CreatureCollision.Blockers(world, mover);
        Vector2 direction = Vector2.Zero;
        float left = distance;
        float remainingReference = referenceStep;
        while (_index < _points.Count)
        {
            var wayPoint = _points[_index];
            var delta = GameGeometry.Flat(wayPoint) - GameGeometry.Flat(position);
            float pointDistance = delta.Length();
            if (pointDistance < 0.0001f)
            {
                _index++;
                continue;
            }
            // Direction is set before the `left <= 0` check so a step with no distance still
            // reports which way the walker faces.
            direction = delta / pointDistance;
            if (left <= 0)
            {
                // nothing left to walk this frame; the direction is still reported
                break;
            }
            var piece = MathF.Min(left, pointDistance);
            var pieceEnd = GameGeometry.Flat(position) + direction * piece;
            // An object on the piece: tested again at the reference stride's end before it stops the walk.
            if (walkmesh is not null && ObjectOnPiece(walkmesh, mover, position, pieceEnd))
            {
                // Unless the reference stride may run past the way point, the retest stops at the
                // way point: a stride of 0.5 with 0.3 left to the point tests at 0.3, not 0.5.
                var objectTest = ObjectTestEnd(GameGeometry.Flat(position), direction, piece, referencePastPoint ? remainingReference : MathF.Min(remainingReference, pointDistance));
                // When the retest point equals the piece's end there is nothing further to test,
                // so the first hit is taken as it stands.
                if (objectTest == pieceEnd || ObjectOnPiece(walkmesh, mover, position, objectTest))
                {
                    return ObjectBump(world, walkmesh, mover, position, pieceEnd, direction);
                }
            }
            var hit = BlockedAfterPush(world, blockers, mover, position, pieceEnd);
            if (hit is not null)
            {
                if (!HoldsForWalkingMember(world, mover, hit.Value.Blocker))
                {
                    return Bump(world, mover, position, direction, hit.Value, target, blockers);
                }
                // A walker holding for a walking party member stays in place but still reports
                // Moving, so the walk is not aborted or counted as a bump.
                return new PathStep(position, direction, PathStepStatus.Moving);
            }
            // Without a walkmesh the walker lands exactly on the piece's end, at the way point's
            // height.
            var arrived = walkmesh?.Move(position, pieceEnd - GameGeometry.Flat(position), mover.PersonalSpace)
                ?? new Vector3(pieceEnd, wayPoint.Z);
            if (walkmesh is not null
                && Vector2.Dot(GameGeometry.Flat(arrived) - GameGeometry.Flat(position), direction) < piece / 2)
            {
                // The move with the personal space fell short by more than half the piece: a move without it that reaches
                // the piece's end is taken instead.
                var uncorrected = walkmesh.Move(position, pieceEnd - GameGeometry.Flat(position), 0);
                // The move without the personal space is used only when it reaches the piece's end
                // to within 1e-5 units; otherwise the short move stands.
                if (Vector2.DistanceSquared(GameGeometry.Flat(uncorrected), pieceEnd) <= 1e-10f)
                {
                    arrived = uncorrected;
                }
            }
            if (GameGeometry.Flat(arrived) == GameGeometry.Flat(position))
            {
                // stuck: a way point within the personal space is skipped, otherwise the walkmesh blocks the walk
                if (pointDistance <= mover.PersonalSpace + 0.05f && _index < _points.Count - 1)
                {
                    _index++;
                    continue;
                }
                return new PathStep(position, direction, PathStepStatus.WalkmeshBlocked);
            }
            // A landing more than 1e-5 units off the piece's end means the walkmesh moved the
            // walker, so objects and creatures are tested again along the path it actually took.
            bool snapped = walkmesh is not null
                && Vector2.DistanceSquared(GameGeometry.Flat(arrived), pieceEnd) > 1e-10f;
            if (snapped && walkmesh is not null && ObjectOnPiece(walkmesh, mover, position, GameGeometry.Flat(arrived)))
            {
                return ObjectBump(world, walkmesh, mover, position, GameGeometry.Flat(arrived), direction);
            }
            if (snapped)
            {
                hit = BlockedAfterPush(world, blockers, mover, position, GameGeometry.Flat(arrived));
                if (hit is not null)
                {
                    return Bump(world, mover, position, direction, hit.Value, target, blockers);
                }
            }
            position = arrived;
            left -= piece;
            remainingReference -= piece;
            if (snapped)
            {
                // a wall cut the piece short: the step ends where the walker actually got to
                break;
            }
            // Only a piece that reaches the way point advances the index; with a walkmesh the
            // height the walkmesh gave is kept, otherwise the way point's height is used.
            if (piece >= pointDistance)
            {
                position = new Vector3(GameGeometry.Flat(position), walkmesh is null ? wayPoint.Z : position.Z);
                _index++;
            }
        }
        return new PathStep(position, direction, _index >= _points.Count ? PathStepStatus.Arrived : PathStepStatus.Moving);
    }

    /// <summary>Plans the rest of the route again round the mines now known, from where the creature stands, when a mine blocks
    /// it. A walk that keeps its route (`KeepsRoute`) is left as it is.</summary>
    private void RoundFoundMines(GameWorld world, CreatureObject mover, Vector3 position, GameObject? target)
    {
        if (KeepsRoute || Finished || world.Walkmesh is not { } walkmesh || !world.PlansRoundMines(mover))
        {
            return;
        }
        // The new route starts at the current position so the mine test sees the stretch still
        // ahead of the walker.
        var remaining = new List<Vector3>(_points.Count - _index + 1) { position };
        remaining.AddRange(_points.GetRange(_index, _points.Count - _index));
        var mine = MineField.For(world, mover, position, remaining[^1], target);
        if (mine is null || !mine.Blocks(remaining))
        {
            return;
        }
        var detour = Pathfinding.CreaturePathPlan.RoundMinesRoute(world, walkmesh, mover, position, remaining[^1], target, remaining);
        if (detour is not { Count: > 0 })
        {
            return;
        }
        if (world.Trace)
        {
            world.Log($"[trace] {mover}: a mine found on the way, {detour.Count} point(s) round it");
        }
        // The current position becomes point 0 and the index 1, as `SetPath` does, so `Path`
        // starts at the next point of the detour.
        _points = [position, ..detour];
        _index = 1;
    }

    /// <summary>Whether an object or a creature stands on the distance the next step of `seconds` would walk.</summary>
    internal bool BlockerOnStep(AreaWalkmesh? walkmesh, CreatureObject mover, Vector3 position, float speed, float seconds, List<CreatureObject> blockers)
    {
        float before = mover.SpeedFactor;
        // This is the same eased distance as `FrameDistance`, but the mover's speed factor is left
        // unchanged.
        float distance = seconds * (before + SpeedFactor(before, speed, seconds, RemainingLength(position))) / 2 * speed;
        var flat = GameGeometry.Flat(position);
        // Points are walked in order until the step distance is used up; a point already reached
        // (under 1e-4 units away) is skipped without using any distance.
        for (int i = _index; i < _points.Count && distance > 0; i++)
        {
            var delta = GameGeometry.Flat(_points[i]) - flat;
            float distance0 = delta.Length();
            if (distance0 < 0.0001f)
            {
                continue;
            }
            float piece = MathF.Min(distance, distance0);
            var next = flat + delta / distance0 * piece;
            if (walkmesh is not null && ObjectOnPiece(walkmesh, mover, new Vector3(flat, position.Z), next))
            {
                return true;
            }
            if (blockers.Count > 0
                && CreatureCollision.Test(blockers, flat, next, mover, null) is not null)
            {
                return true;
            }
            flat = next;
            distance -= piece;
        }
        return false;
    }

    /// <summary>Whether an object's walkmesh blocks the line at the creature's personal space.</summary>
    internal static bool ObjectOnPiece(AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector2 to) =>
        walkmesh.LineMeetsObject(from, to, mover.PersonalSpace);

    /// <summary>The point an object is tested at: the piece's end or the reference stride's end, whichever is further.</summary>
    private static Vector2 ObjectTestEnd(Vector2 from, Vector2 direction, float piece, float referenceStep) =>
        from + direction * MathF.Max(piece, referenceStep);

    /// <summary>An object stops the walk: the door on the piece, if any, is recorded (a closed one fires `ScriptOnBlocked` later)
    /// and the route is aborted.</summary>
    private PathStep ObjectBump(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 position, Vector2 end,
        Vector2 direction)
    {
        var door = BlockingDoorOnPiece(world, walkmesh, mover, position, end);
        if (door is not null)
        {
            mover.WalkStoppedByDoor = (door, position);
        }
        if (door is not null && !door.IsOpen)
        {
            BlockingDoor = door;
            // The event is queued and not fired here, so its script cannot change the route while
            // `Step` is still walking it.
            world.After(BlockedEventDelay, () =>
            {
                // Creatures destroyed in the meantime and the party leader get no blocked event.
                if (!mover.Destroyed && mover != world.Leader) world.FireEvent(mover, "ScriptOnBlocked", new() { BlockingDoor = door.Id });
            });
        }
        // Object bumps count towards the same `MaxBumps` limit as creature bumps, and the route is
        // aborted either way; the limit only changes the reason logged.
        if (++Bumps > MaxBumps)
        {
            return Abort(world, mover, position, direction, $"Maximum number of bumps happened");
        }
        return Abort(world, mover, position, direction, door is null ? "blocked by an object" : $"blocked by {door}");
    }

    private static DoorObject? BlockingDoorOnPiece(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector2 to) =>
        BlockingDoorOnLine(world, walkmesh, mover, from, to, mover.PersonalSpace);

    /// <summary>The first door in the mover's area, within ten units of `to`, whose enabled walkmesh blocks the line.</summary>
    internal static DoorObject? BlockingDoorOnLine(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector2 to, float radius)
    {
        foreach (var obj in world.Objects)
        {
            if (obj is not DoorObject door
                || door.Footprints is not { } prisms
                || door.AreaId != mover.AreaId
                || Vector2.DistanceSquared(GameGeometry.Flat(door.Position), to) >= 100)
            {
                continue;
            }
            // The first enabled footprint is used, in the order closed, open 1, open 2; a door
            // with none enabled is skipped.
            int own = walkmesh.IsEnabled(prisms.Closed) ? prisms.Closed
                : walkmesh.IsEnabled(prisms.Open1) ? prisms.Open1
                : walkmesh.IsEnabled(prisms.Open2) ? prisms.Open2
                : -1;
            if (own >= 0 && walkmesh.LineBlockedBy(from, to, radius, own))
            {
                return door;
            }
        }
        return null;
    }

    /// <summary>A creature stands in the way: the walk is aborted, or walks round it along a hexagon around its personal space.</summary>
    private PathStep Bump(GameWorld world, CreatureObject mover, Vector3 position, Vector2 direction, CreatureHit hit,
        GameObject? target, List<CreatureObject> blockers)
    {
        var blocker = hit.Blocker;
        if (++Bumps > MaxBumps)
        {
            return Abort(world, mover, position, direction, $"Maximum number of bumps happened");
        }
        if (blocker == target)
        {
            return Abort(world, mover, position, direction, $"bumped into the target");
        }
        // A second bump into the same creature at the same spot (within about 3 mm, since 1e-5 is
        // a squared distance) aborts the walk, so the walker does not loop round a creature that
        // has not moved.
        if (mover.LastBumped is var (lastCreature, at) && lastCreature == blocker && Vector3.DistanceSquared(blocker.Position, at) <= SameSpotSquared)
        {
            return Abort(world, mover, position, direction, $"Bumped into this creature at this position already");
        }
        mover.LastBumped = (blocker, blocker.Position);

        bool hostile = Hostile(world, blocker, mover);
        // A commandable walker that bumps a hostile creature makes no detour: the path-fail script runs and it stops.
        if (hostile)
        {
            PathFail(world, mover, blocker);
            if (mover.Commandable)
            {
                HostileBlocker = blocker;
            }
        }
        // A commandable walker blocked by a hostile creature gets no detour; other walkers run the
        // path-fail script and then still plan one.
        switch (hostile && mover.Commandable ? DetourResult.Impossible : PlanDetour(world, mover, position, blocker, target, blockers))
        {
            case DetourResult.DestinationOccupied:
                // An occupied destination clears the route, so the walker counts as finished.
                _points = [];
                _index = 0;
                return new PathStep(position, direction, PathStepStatus.DestinationOccupied);
            case DetourResult.Impossible:
                // Clearing the last bump means a later walk may bump the same creature at the same
                // spot without aborting at once.
                mover.LastBumped = null;
                if (mover == world.Leader)
                {
                    world.ShowCombatStatus(HudMessageLine.PathFailedStrRef);
                }
                return Abort(world, mover, position, direction, world.Trace ? $"we are totaly blocked (by {blocker})" : "");
            default:
                return new PathStep(position, direction, PathStepStatus.Moving);
        }
    }

    /// <summary>How long a party member waits for another walking party member in its way during a conversation.</summary>
    public const float MemberHoldSeconds = 1;
    private double? _holdEnds;

    /// <summary>The lowest speed factor a creature walks with.</summary>
    public const float MinSpeedFactor = 0.1f;

    private bool HoldsForWalkingMember(GameWorld world, CreatureObject mover, CreatureObject blocker)
    {
        // During a conversation a party member blocked by another walking party member waits, up to `MemberHoldSeconds`.
        if (world.Conversation is not null && blocker.Actions.First?.Value is MoveAction && world.IsPartyMember(mover) && world.IsPartyMember(blocker))
        {
            // The hold deadline is set on the first wait and cleared only by `SetPath`, so one
            // walk waits at most `MemberHoldSeconds` in total, however many times it is blocked.
            _holdEnds ??= world.Time + MemberHoldSeconds;
            return world.Time < _holdEnds;
        }
        return false;
    }

    /// <summary>The creature in the way is asked to move aside once; returns the collision still facing the walk, if any.</summary>
    private static CreatureHit? BlockedAfterPush(GameWorld world, List<CreatureObject> blockers, CreatureObject mover, Vector3 from, Vector2 to)
    {
        var hit = CreatureCollision.Test(blockers, GameGeometry.Flat(from), to, mover);
        // The collision is tested again only when the bumped creature actually moved aside.
        if (hit is not null && world.BumpCreature(mover, hit.Value.Blocker, to, GameGeometry.Flat(from)))
        {
            hit = CreatureCollision.Test(blockers, GameGeometry.Flat(from), to, mover);
        }
        return hit;
    }

    private static bool Hostile(GameWorld world, CreatureObject blocker, CreatureObject mover) =>
        Factions.Reputation(world, blocker, mover) < HostileBelow;

    /// <summary>Records the enemy found (if any) and runs the path-fail script on the walker.</summary>
    private static void PathFail(GameWorld world, CreatureObject mover, CreatureObject? enemy)
    {
        mover.FoundEnemy = enemy;
        world.RunScript(PathFailScript, mover.Id);
    }

    private PathStep Abort(GameWorld world, CreatureObject mover, Vector3 position, Vector2 direction, string why)
    {
        if (world.Trace)
        {
            world.Log($"[trace] {mover}: aborted walking, {why}");
        }
        _points = [];
        _index = 0;
        return new PathStep(position, direction, PathStepStatus.Aborted);
    }

    private enum DetourResult { Planned, DestinationOccupied, Impossible }

    /// <summary>Plans a way round `blocker` on the hexagon around it: both directions are scored (walkmesh, creatures, known
    /// mines) and the better one replaces the route between the crossings.</summary>
    private DetourResult PlanDetour(GameWorld world, CreatureObject mover, Vector3 position, CreatureObject blocker,
        GameObject? target, List<CreatureObject> blockers)
    {
        var walkmesh = world.Walkmesh;
        var centre = GameGeometry.Flat(blocker.Position);
        // The detour keeps both personal spaces apart plus `DetourMargin`: two radii of 0.5 give
        // an inradius of 1.2.
        float r = mover.CreaturePersonalSpace + blocker.CreaturePersonalSpace + DetourMargin;
        var hexagon = Hexagon(centre, r, mover.Facing);
        // A destination inside the hexagon cannot be reached round the blocker, so no detour is
        // planned.
        if (_points.Count == 0 || Inside(hexagon, centre, r, GameGeometry.Flat(_points[^1])))
        {
            return DetourResult.DestinationOccupied;
        }
        var vertices = new Vector3[6];
        for (int i = 0; i < 6; i++)
        {
            vertices[i] = OnFloor(walkmesh, hexagon[i], position.Z);
        }
        if (Crossing(hexagon, vertices) is not { } crossing)
        {
            if (world.Trace)
            {
                world.Log($"[trace] {mover}: detour round {blocker} impossible: the path doesn't cross its hexagon");
            }
            return DetourResult.Impossible;
        }
        // The preferred side flips on every detour, so repeated bumps try alternate sides first.
        bool side = mover.DetourSide;
        var first = Around(vertices, crossing.Entry, crossing.EntryEdge, crossing.Exit, crossing.ExitEdge, side);
        mover.DetourSide = !side;
        var second = Around(vertices, crossing.Entry, crossing.EntryEdge, crossing.Exit, crossing.ExitEdge, !side);
        var (firstScore, firstBlocker) = Score(walkmesh, mover, first, target, blockers);
        var (secondScore, secondBlocker) = Score(walkmesh, mover, second, target, blockers);
        if (world.PlansRoundMines(mover))
        {
            world.CollectMines(mover, _detourMines);
            if (OnMine(_detourMines, first, target))
            {
                // A detour over a known mine scores 0, the same as one blocked by the walkmesh.
                firstScore = 0;
            }
            if (OnMine(_detourMines, second, target))
            {
                secondScore = 0;
            }
            _detourMines.Clear();
        }
        // On equal scores the first detour, on the preferred side, is kept.
        bool useSecond = secondScore > firstScore;
        if (world.Trace)
        {
            world.Log($"[trace] {mover}: detour round {blocker} (r {r:0.00}): scores {firstScore} ({firstBlocker?.ToString() ?? "-"}) / {secondScore} ({secondBlocker?.ToString() ?? "-"})");
        }
        // A score of 0 on both sides means neither way round is walkable; the path-fail script
        // runs with no enemy recorded.
        if (Math.Max(firstScore, secondScore) == 0)
        {
            PathFail(world, mover, null);
            return DetourResult.Impossible;
        }
        var chosenBlocker = useSecond ? secondBlocker : firstBlocker;
        if (chosenBlocker is not null && Hostile(world, chosenBlocker, mover))
        {
            PathFail(world, mover, chosenBlocker);
        }
        // The exit index is clamped to the point count so `Skip` never starts past the end.
        int start = Math.Min(_points.Count, crossing.ExitIndex);
        var replacement = new List<Vector3>(_points.Take(crossing.EntryIndex));
        replacement.AddRange(useSecond ? second : first);
        replacement.AddRange(_points.Skip(start));
        _points = replacement;
        // The index is pulled back to the entry's point so the walker next heads into the detour
        // and not past it.
        _index = Math.Min(_index, Math.Max(0, crossing.EntryIndex));
        // the blocker will take its own way round on its next bump
        blocker.DetourSide = Vector2.Dot(Heading(mover.Facing), Heading(blocker.Facing)) < 0 ? mover.DetourSide : !mover.DetourSide;
        return DetourResult.Planned;
    }

    /// <summary>Whether any segment of `points` passes within three centimetres of a mine other than `target`.</summary>
    private static bool OnMine(List<TriggerObject> mines, List<Vector3> points, GameObject? target)
    {
        foreach (var mine in mines)
        {
            if (mine == target)
            {
                continue;
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (MineGeometry.Distance(mine.Area.Polygon, GameGeometry.Flat(points[i - 1]), GameGeometry.Flat(points[i])) <= 0.03f)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The hexagon round a blocker with inradius `r`, its first vertex against the walker's facing, the others
    /// following clockwise.</summary>
    internal static Vector2[] Hexagon(Vector2 centre, float r, float facing)
    {
        // The hexagon's vertices lie on its circumradius, r / cos 30°: an inradius of 1.2 gives
        // vertices about 1.386 from the centre.
        float circumradius = r / Cos30;
        var forward = -Heading(facing);
        var hexagon = new Vector2[6];
        for (int i = 0; i < 6; i++)
        {
            hexagon[i] = centre + Rotate(forward, -MathF.PI / 3 * i) * circumradius;
        }
        return hexagon;
    }

    /// <summary>Strict containment: the point lies short of every edge's line.</summary>
    internal static bool Inside(Vector2[] hexagon, Vector2 centre, float r, Vector2 point)
    {
        for (int i = 0; i < 6; i++)
        {
            var normal = (hexagon[i] + hexagon[(i + 1) % 6]) / 2 - centre;
            // A point exactly on an edge's line is counted outside.
            if (Vector2.Dot(point - centre, Vector2.Normalize(normal)) >= r)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Where the path enters the hexagon and where it leaves it, each with the edge (or vertex) crossed and the index of
    /// the path point after it. With a single crossing, the hexagon vertex nearest the last point walked is the entry.</summary>
    private (Vector3 Entry, int EntryEdge, int EntryIndex, Vector3 Exit, int ExitEdge, int ExitIndex)? Crossing(Vector2[] hexagon, Vector3[] vertices)
    {
        var crossings = new List<(Vector3 Point, int Edge, int Index)>(2);
        void Add(Vector3 point, int edge, int index)
        {
            // A crossing within 1e-4 units of the previous one, such as a vertex found both as an
            // edge crossing and as a path point, is recorded once.
            if (crossings.Count > 0 && Vector2.DistanceSquared(GameGeometry.Flat(crossings[^1].Point), GameGeometry.Flat(point)) < 1e-8f)
            {
                return;
            }
            crossings.Add((point, edge, index));
        }
        for (int i = 1; i < _points.Count && crossings.Count < 2; i++)
        {
            var a = _points[i - 1];
            var b = _points[i];
            // The path's first point is checked against the vertices only on the first segment;
            // later segments check only their end points, so no shared point is tested twice.
            if (i == 1 && NearVertex(hexagon, GameGeometry.Flat(a)) is { } startIndex)
            {
                Add(vertices[startIndex], startIndex, i);
            }
            foreach (var (t, point, edge) in EdgeCrossings(hexagon, GameGeometry.Flat(a), GameGeometry.Flat(b)))
            {
                // z interpolated along the path segment
                Add(new Vector3(point, a.Z + (b.Z - a.Z) * t), edge, i);
            }
            if (NearVertex(hexagon, GameGeometry.Flat(b)) is { } endIndex)
            {
                Add(vertices[endIndex], endIndex, i);
            }
        }
        if (crossings.Count == 0)
        {
            return null;
        }
        if (crossings.Count >= 2)
        {
            return (crossings[0].Point, crossings[0].Edge, crossings[0].Index,
                crossings[1].Point, crossings[1].Edge, crossings[1].Index);
        }
        // With only one crossing the walker is taken to be inside the hexagon already, so the
        // entry becomes the vertex nearest the last point walked.
        int pointIndex = Math.Max(0, _index - 1);
        var from = _points[Math.Min(pointIndex, _points.Count - 1)];
        int entryVertex = 0;
        for (int v = 1; v < 6; v++)
        {
            if (Vector3.DistanceSquared(vertices[v], from) < Vector3.DistanceSquared(vertices[entryVertex], from))
            {
                entryVertex = v;
            }
        }
        var only = crossings[0];
        return (vertices[entryVertex], entryVertex, pointIndex, only.Point, only.Edge, only.Index);
    }

    /// <summary>The hexagon vertex the point stands on, within `VertexToleranceSquared`; the first match wins.</summary>
    private static int? NearVertex(Vector2[] hexagon, Vector2 point)
    {
        for (int i = 0; i < 6; i++)
        {
            if (Vector2.DistanceSquared(hexagon[i], point) <= VertexToleranceSquared)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>Two-dimensional segment intersections with the hexagon's edges, parameters in path order.</summary>
    private static IEnumerable<(float T, Vector2 Point, int Edge)> EdgeCrossings(Vector2[] hexagon, Vector2 a, Vector2 b)
    {
        var found = new List<(float T, Vector2 Point, int Edge)>();
        var delta = b - a;
        for (int i = 0; i < 6; i++)
        {
            var edgeA = hexagon[i];
            var edge = hexagon[(i + 1) % 6] - edgeA;
            float denominator = Cross(delta, edge);
            // Parallel segments (cross product under 1e-10) are skipped, so a path running along
            // an edge gives no crossing on it.
            if (MathF.Abs(denominator) < 1e-10f)
            {
                continue;
            }
            float t = Cross(edgeA - a, edge) / denominator;
            float u = Cross(edgeA - a, delta) / denominator;
            // A path through a vertex meets two edges at the same parameter; only the first of
            // them is kept.
            if (t < 0 || t > 1 || u < 0 || u > 1 || found.Exists(f => MathF.Abs(f.T - t) < 1e-6f))
            {
                continue;
            }
            found.Add((t, a + delta * t, i));
        }
        return found.OrderBy(f => f.T);
    }

    /// <summary>The walk round the hexagon from the entry to the exit: through increasing vertices, or decreasing ones when
    /// `decreasing` is set. Entry and exit on the same edge need no vertex.</summary>
    internal static List<Vector3> Around(Vector3[] vertices, Vector3 entry, int entryEdge, Vector3 exit, int exitEdge, bool decreasing)
    {
        var points = new List<Vector3> { entry };
        if (entryEdge != exitEdge)
        {
            if (decreasing)
            {
                // Walking downwards, the vertices from the entry edge's start down to the exit
                // edge's end are added, both included.
                for (int edge = entryEdge; ; edge = (edge + 5) % 6)
                {
                    points.Add(vertices[edge]);
                    if (edge == (exitEdge + 1) % 6)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Walking upwards, the vertices from the entry edge's end up to the exit edge's
                // start are added, both included.
                for (int edge = (entryEdge + 1) % 6; ; edge = (edge + 1) % 6)
                {
                    points.Add(vertices[edge]);
                    if (edge == exitEdge)
                    {
                        break;
                    }
                }
            }
        }
        points.Add(exit);
        return points;
    }

    /// <summary>Scores a candidate detour: 2 when every segment is clear, 1 when a creature stops it, 0 when the walkmesh or an
    /// object does. The walkmesh is tested first.</summary>
    private static (int Score, CreatureObject? Blocker) Score(AreaWalkmesh? walkmesh, CreatureObject mover, List<Vector3> points,
        GameObject? target, List<CreatureObject> blockers)
    {
        for (int i = 1; i < points.Count; i++)
        {
            if (walkmesh is not null)
            {
                // Any segment that leaves the walkmesh or meets an object scores 0 at once, before
                // creatures are tested.
                if (!walkmesh.LineWalkable(points[i - 1], GameGeometry.Flat(points[i]), mover.PersonalSpace)
                    || walkmesh.LineMeetsObject(points[i - 1], GameGeometry.Flat(points[i]), mover.PersonalSpace))
                {
                    return (0, null);
                }
            }
            if (CreatureCollision.Test(blockers, GameGeometry.Flat(points[i - 1]), GameGeometry.Flat(points[i]), mover, target) is { } hit)
            {
                return (1, hit.Blocker);
            }
        }
        return (2, null);
    }

    private static Vector3 OnFloor(AreaWalkmesh? walkmesh, Vector2 point, float z)
    {
        // Where no floor is found, the vertex keeps the walker's height.
        return new Vector3(point, walkmesh?.TryFindFloor(point, z, out float floor) == true ? floor : z);
    }

    private static Vector2 Heading(float facing) => new(-MathF.Sin(facing), MathF.Cos(facing));
    private static Vector2 Rotate(Vector2 v, float angle)
    {
        float sin = MathF.Sin(angle);
        float cos = MathF.Cos(angle);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
}
