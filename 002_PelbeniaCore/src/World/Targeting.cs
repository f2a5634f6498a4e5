using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>
/// The leader's targeting rules: which objects are candidates for the focus, how far the focus
/// reaches, what blocks the sight line to it, the order the cycle keys walk, and the pass each
/// frame that keeps, re-picks or drops the focus.
/// </summary>
public static class Targeting
{
    /// <summary>How far from the leader, on the ground plane, a hostile focus reaches.</summary>
    public const float Range = 30f;

    /// <summary>The sight line's height above an object's feet, the world's eye height.</summary>
    public const float SightHeight = 1.5f;

    /// <summary>The direction the object faces on the ground plane: facing 0 looks along +Y.</summary>
    public static Vector3 FacingVector(GameObject obj) => new(-MathF.Sin(obj.Facing), MathF.Cos(obj.Facing), 0f);

    /// <summary>The point a sight line to the object aims at.</summary>
    public static Vector3 SightPoint(GameObject obj) => obj.Position + new Vector3(0f, 0f, SightHeight);

    /// <summary>Within range of the leader on the ground plane: <see cref="Range"/> for a hostile, the
    /// Target Range option for the other candidates.</summary>
    public static bool InRange(GameObject obj, GameObject leader)
        => GameGeometry.Distance2D(obj.Position, leader.Position) <= RangeOf(obj, leader);

    private static float RangeOf(GameObject obj, GameObject leader)
        => leader is CreatureObject { World: { } world } creature && !IsHostileTarget(world, obj, creature)
            ? world.Data.Options.Pelbenia.TargetRangeMeters : Range;

    /// <summary>Whether the leader may hold the object as its focus at all: a live object of the
    /// leader's area other than the leader, a creature only while the player perceives it.</summary>
    public static bool CanFocus(GameObject target, CreatureObject leader)
        => !target.Destroyed && target != leader && target.AreaId == leader.AreaId
           && (target is not CreatureObject creature || target.World is not { } world || world.PerceivedByPlayer(creature));

    /// <summary>Whether the object is a candidate for the focus, range aside.</summary>
    public static bool IsCandidate(GameObject obj, CreatureObject leader) => Refusal(obj, leader) is null;

    /// <summary>Why the leader's targeting pass would not keep the object as its focus: null when it
    /// would (a candidate in range), else the first filter's reason.</summary>
    public static string? WhyNotCandidate(GameObject obj, CreatureObject leader)
        => Refusal(obj, leader)
           ?? (InRange(obj, leader) ? null
               : $"out of range ({GameGeometry.Distance2D(obj.Position, leader.Position):0.0} m, range {RangeOf(obj, leader):0} m)");

    private static string? Refusal(GameObject obj, CreatureObject leader)
    {
        if (!CanFocus(obj, leader))
            return obj.Destroyed ? "destroyed" : obj == leader ? "the leader itself"
                : obj.AreaId != leader.AreaId ? "in another area" : "not perceived";
        switch (obj)
        {
            case CreatureObject creature:
                if (creature.World is not { } world) return null;
                if (world.BodyHeld(creature)) return "a held body";
                // A creature the leader only hears is targetable once a spot check finds it.
                return leader.Perception.ContainsKey(creature.Id) && !world.TargetableByLeader(leader, creature)
                    ? "heard, not spotted" : null;
            case DoorObject door:
                return door.OpenState is 1 or 2 ? "an open door" : null;
            case PlaceableObject placeable:
                return placeable.Template is { Useable: true, Static: false } ? null : "not usable";
            case TriggerObject trigger:
                return trigger.IsTrap && trigger.TrapShown ? null : "no trap shown";
            case ItemObject item:
                return item.IsOnFloor ? null : "not on the floor";
            default:
                return "not a target";
        }
    }

    /// <summary>A living creature hostile to the leader.</summary>
    public static bool IsHostileTarget(GameWorld world, GameObject obj, CreatureObject leader)
        => obj is CreatureObject { IsDead: false, Destroyed: false } creature && Factions.IsEnemy(world, creature, leader);

    /// <summary>Whether an object met on the sight line stops it: a door other than the two ends
    /// that isn't settled open and blocks sight.</summary>
    public static bool BlocksSightLine(GameObject blocker, GameObject? target, GameObject? leader)
        => blocker != target && blocker != leader && blocker is DoorObject { SettledOpen: false, BlocksSight: true };

    /// <summary>
    /// Whether the line between the points is clear: no room face of the walkmesh crosses it and
    /// <paramref name="objectOnSegment"/> finds no blocking object on it. Without a walkmesh only
    /// the objects are asked.
    /// </summary>
    public static bool LineOfSight<TState>(AreaWalkmesh? walkmesh, Vector3 from, Vector3 to, TState state,
        Func<TState, Vector3, Vector3, bool> objectOnSegment)
    {
        if (walkmesh is not null && walkmesh.TraceRoomWall(from, to, _ => true, out _)) return false;
        return !objectOnSegment(state, from, to);
    }

    /// <summary>
    /// The candidates in range, in the order the cycle keys walk them: by their bearing from the
    /// leader's facing, right to left, the nearer first on the same bearing.
    /// </summary>
    public static List<T> ByAngle<T>(IEnumerable<T> items, Func<T, GameObject> core, CreatureObject leader)
    {
        var list = items.Where(i => IsCandidate(core(i), leader) && InRange(core(i), leader)).ToList();
        float Bearing(T item)
        {
            float turn = GameGeometry.FacingOf(core(item).Position - leader.Position) - leader.Facing;
            // Wrapped into -PI..PI, so straight ahead is 0.
            return MathF.IEEERemainder(turn, 2f * MathF.PI);
        }
        return list.OrderBy(Bearing)
            .ThenBy(i => GameGeometry.Distance2D(core(i).Position, leader.Position)).ToList();
    }

    /// <summary>
    /// The next (or previous) candidate after the current one that is in sight, wrapping round;
    /// null when none is.
    /// </summary>
    public static T? Cycle<T>(List<T> candidates, T? current, bool next, Func<T, bool> inSight) where T : class
    {
        int count = candidates.Count;
        int at = current is null ? -1 : candidates.IndexOf(current);
        // Without a current candidate the walk starts before the first, or after the last.
        if (at < 0 && !next) at = count;
        for (int step = 1; step <= count; step++)
        {
            var candidate = candidates[((at + (next ? step : -step)) % count + count) % count];
            if (inSight(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>What a targeting pass decided, and the focus it re-picked.</summary>
    public readonly record struct PassResult<T>(TargetPassOutcome Outcome, T? Focus, bool HostileCandidate);

    /// <summary>
    /// One frame's targeting pass. A focus that is still a candidate in range is kept while it is in
    /// sight or within its grace (<paramref name="sightGrace"/>), unless in combat it is no
    /// hostile and a hostile candidate is in sight. Otherwise the pick goes to the candidate in
    /// range and in sight nearest the leader, in combat a hostile one first, unless a just-downed focus
    /// is held (<see cref="GameWorld.HoldDeadTarget"/>); with none the focus is dropped.
    /// </summary>
    public static PassResult<T> Pass<T>(GameWorld world, T? current, IReadOnlyList<T> items, Func<T, GameObject> core,
        CreatureObject leader, bool combat, Func<T, bool> hostile, Func<T, bool> inSight, Func<T, bool> sightGrace)
        where T : class
    {
        bool kept = current is not null && IsCandidate(core(current), leader) && InRange(core(current), leader)
            && sightGrace(current);
        bool hostileWanted = combat && !(kept && hostile(current!));
        if (kept && !hostileWanted)
            return new(TargetPassOutcome.Keep, current, false);
        // The cheap tests first; the sight line, the costly one, runs on the sorted list.
        var candidates = items.Where(i => core(i).World == world && i != current
                && IsCandidate(core(i), leader) && InRange(core(i), leader))
            .OrderBy(i => hostileWanted && hostile(i) ? 0 : 1)
            .ThenBy(i => GameGeometry.Distance2D(core(i).Position, leader.Position));
        foreach (var candidate in candidates)
        {
            bool hostileCandidate = hostileWanted && hostile(candidate);
            // A kept focus gives way to a hostile one only.
            if (kept && !hostileCandidate) break;
            if (inSight(candidate))
                return world.HoldDeadTarget(current is null ? null : core(current), false, hostileCandidate)
                    ? new(TargetPassOutcome.Hold, current, false)
                    : new(TargetPassOutcome.Repick, candidate, hostileCandidate);
        }
        if (kept)
            return new(TargetPassOutcome.Keep, current, false);
        return current is null ? new(TargetPassOutcome.None, null, false) : new(TargetPassOutcome.Clear, null, false);
    }
}
