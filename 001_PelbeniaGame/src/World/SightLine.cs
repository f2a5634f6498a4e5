/*
 * Checks whether the segment between two points is free of blocking scene objects. It casts a ray,
 * and on each hit that does not block, excludes that collider and casts again, up to 16 times.
 * TargetingClear works in game space and hands the walkmesh and a blocking callback to
 * Targeting.LineOfSight. Clear works in Godot space, where only doors can block. Both reuse the
 * one static RayCaster.
 */
using System;
using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

/// <summary>
/// Is the straight run between two points free of scene solids?
/// </summary>
public static class SightLine
{
    // Shared scratch state: every query resets it, so queries must not overlap.
    private static readonly RayCaster _ray = new();

    /// <summary>
    /// Context arrives as a tuple argument rather than a capture. Returns true only when a hit maps
    /// to an object that Targeting.BlocksSightLine accepts; a miss, or 16 hits without one, returns
    /// false.
    /// </summary>
    private static readonly Func<(LoadedArea Area, GameObject Target, GameObject Leader), Vector3, Vector3, bool>
        BlockingObjectOnSegment = (state, from, to) =>
        {
            var ray = _ray.Reset();
            var godotFrom = GameSpace.ToGodot(from);
            var godotTo = GameSpace.ToGodot(to);
            for (var cast = 0; cast < 16; cast++)
            {
                if (ray.Cast(state.Area.Root, godotFrom, godotTo, 2u)
                    is not { } hit)
                    return false;
                if (state.Area.ObjectsByCollider.TryGetValue(hit.ColliderId, out var blocker)
                    && Targeting.BlocksSightLine(blocker, state.Target, state.Leader))
                    return true;
                ray.Exclude(hit.Rid);
            }
            return false;
        };

    public static bool TargetingClear(LoadedArea area, Vector3 from, Vector3 to,
                                      GameObject target, GameObject leader)
    {
        using var profile = Profiler.Scope("SightLine");
        return Targeting.LineOfSight(area.World.Walkmesh, from, to,
            (area, target, leader), BlockingObjectOnSegment);
    }

    public static bool Clear(LoadedArea area, Godot.Vector3 from, Godot.Vector3 to,
                             Interactable ignore = null, bool seeThroughDoors = false)
    {
        using var profile = Profiler.Scope("SightLine");
        var ray = _ray.Reset();
        for (var cast = 0; cast < 16; cast++)
        {
            if (ray.Cast(area.Root, from, to, 3u) is not { } hit)
                return true;
            // An unmapped collider is treated like a wall.
            if (!area.ObjectsByCollider.TryGetValue(hit.ColliderId, out var found))
                return false;
            // A door blocks only while it has not settled open, unless it is the ignored object or
            // seeThroughDoors is set and its BlocksSight is false; mapped non-doors are stepped
            // past.
            if (found != ignore?.Core
                && found is DoorObject { SettledOpen: false } door
                && !(seeThroughDoors && !door.BlocksSight))
                return false;
            ray.Exclude(hit.Rid);
        }
        return true;
    }
}
