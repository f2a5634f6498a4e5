using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

/// <summary>
/// Line-of-sight queries against a loaded area's physics. One shared caster; the targeting predicate is
/// static so the hot path pays no closure allocation.
/// </summary>
public static class SightLine
{
    private static readonly RayCaster _ray = new();

    private static readonly Func<(LoadedArea, GameObject?, GameObject?), Vector3, Vector3, bool>
        BlockingObjectOnSegment = (state, from, to) =>
    {
        // Reset clears the exclusions left by the previous query; the caster is shared, so two of
        // these queries must never overlap.
        var ray = _ray.Reset();
        var origin = GameSpace.ToGodot(from);
        var end = GameSpace.ToGodot(to);
        // At most 16 hits are stepped past. If every one is excluded and none blocks, the segment
        // counts as clear.
        for (var step = 0; step < 16; step++)
        {
            // Only mask 2 is cast here, while Clear below casts mask 3.
            var hit = ray.Cast(state.Item1.Root!, origin, end, 2u);
            if (hit is not { } h) return false;
            if (state.Item1.ObjectsByCollider.TryGetValue(h.ColliderId, out var hitObject) &&
                Targeting.BlocksSightLine(hitObject, state.Item2, state.Item3)) return true;
            // The collider is excluded and the same segment is cast again, so the next hit behind
            // it is found.
            ray.Exclude(h.Rid);
        }
        return false;
    };

    // Game-space LOS for targeting: the walkmesh check goes through Targeting, and the area's raycast
    // decides which objects between from and to block the line.
    public static bool TargetingClear(LoadedArea area, Vector3 from, Vector3 to, GameObject? target, GameObject? leader)
    {
        using var _ = Profiler.Scope("SightLine");
        return Targeting.LineOfSight(area.World.Walkmesh, from, to,
            (area, target, leader), BlockingObjectOnSegment);
    }

    public static bool Clear(LoadedArea area, Godot.Vector3 from, Godot.Vector3 to,
        Interactable? ignore = null, bool seeThroughDoors = false)
    {
        using var _ = Profiler.Scope("SightLine");
        var ray = _ray.Reset();
        for (var step = 0; step < 16; step++)
        {
            // No hit on masks 1 and 2 means nothing stands between from and to.
            if (ray.Cast(area.Root!, from, to, 3u) is not { } hit) return true;
            // A collider not mapped to any game object blocks the line.
            if (!area.ObjectsByCollider.TryGetValue(hit.ColliderId, out var hitObject)) return false;
            var door = hitObject as DoorObject;
            if (ReferenceEquals(hitObject, ignore?.Core)) { ray.Exclude(hit.Rid); continue; }
            // A door that has not settled open blocks the line. With seeThroughDoors set, only a
            // door marked BlocksSight still blocks.
            if (door is { SettledOpen: false } && (!seeThroughDoors || door.BlocksSight)) return false;
            ray.Exclude(hit.Rid);
        }
        return true;
    }
}
