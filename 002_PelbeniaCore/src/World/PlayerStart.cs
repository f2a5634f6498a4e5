using System.Numerics;
using Pelbenia.Core.Formats.Layout;

namespace Pelbenia.Core.World;

/// <summary>Where the player stands after a boot, a transition or a save: a point, the way they
/// face, and where that point came from.<br/>
/// — A transition names a waypoint; when the area holds it, its position and facing win and the
/// height is settled onto the walkmesh floor.<br/>
/// — A boot, or a transition whose waypoint is not found, lands on the module start: its entry
/// position and entry direction.<br/>
/// — A save restores the saved position and facing, with the saved height trusted.</summary>
public sealed record PlayerStart(
    Vector3 Position, float? EntryFacing, string? WaypointTag, float? BuildFacing = null,
    bool TrustZ = false)
{
    /// <summary>The module start's way, in our facing convention.</summary>
    public static float EntryDirection(Game.ModuleInfo info)
        => Game.GitFile.FacingFromVector(info.EntryDirection.X, info.EntryDirection.Y);

    /// <summary>A fresh arrival: the (optionally waypoint-named) transition waypoint, or the
    /// module start. An explicitly chosen square OR facing keeps its own; otherwise the start's
    /// facing is used.</summary>
    public static PlayerStart Fresh(Game.ModuleInfo info, string? waypointTag,
                                    Vector2? at = null, float? facing = null)
        => new(at == null ? info.EntryPosition : new Vector3(at.Value, info.EntryPosition.Z),
               facing ?? EntryDirection(info), waypointTag);

    /// <summary>Where the creature was left — the saved position and way. The saved height is
    /// trusted too.</summary>
    public static PlayerStart Saved(CreatureObject player)
    {
        // When the creature has a source struct, the saved fields win over its live position. A
        // missing field reads as 0.
        var src = player.Source;
        var pos = src == null ? player.Position
            : new Vector3(src.GetFloat("XPosition", 0f), src.GetFloat("YPosition", 0f),
                          src.GetFloat("ZPosition", 0f));
        var face = src == null ? player.Facing
            : Game.GitFile.FacingFromVector(
                src.GetFloat("XOrientation", 0f), src.GetFloat("YOrientation", 0f));
        // EntryFacing and WaypointTag are null, so Resolve keeps this point and its Z and takes no
        // waypoint. The saved facing is carried as BuildFacing.
        return new(pos, null, null, face, TrustZ: true);
    }

    /// <summary>Resolve the start for an arrival: the transition's target waypoint if the area
    /// has it, otherwise the module start with its own facing.</summary>
    public static (Vector3 Position, float Facing) Destination(GameWorld world,
        Game.ModuleInfo info, Game.TransitionLink? arrival, CreatureObject player)
    {
        var start = Fresh(info, arrival?.TargetTag);
        // Fresh always fills EntryFacing, with either the given facing or the module start's, so
        // Value cannot throw here. A waypoint found in Resolve still overrides it.
        return start.Resolve(world, player, start.EntryFacing!.Value);
    }

    /// <summary>Resolve the start keeping the player's current facing unless a waypoint
    /// supplies one.</summary>
    public (Vector3 Position, float Facing) Resolve(GameWorld world, CreatureObject player)
        => Resolve(world, player, player.Facing);

    private (Vector3 Position, float Facing) Resolve(GameWorld world,
                                                      CreatureObject player, float facing)
    {
        // These are working copies, so the waypoint and floor settling never alter the record
        // itself.
        var pos = Position;
        var trust = TrustZ;
        if (!string.IsNullOrEmpty(WaypointTag))
        {
            var wp = world.GetWaypointByTag(WaypointTag);
            if (wp != null)
            {
                // A found waypoint replaces position and facing, and its height is always
                // re-settled onto the floor, even for a start that trusted its own Z. A tag with
                // no waypoint keeps the fallback point.
                pos = wp.Position; facing = wp.Facing; trust = false;
            }
        }
        // An untrusted height is settled onto the walkmesh floor below the candidate point
        // before the safe-location search runs.
        if (!trust && world.Walkmesh is { } zw && zw.TryFindFloor(new Vector2(pos.X, pos.Y), pos.Z, out var floorZ))
            pos.Z = floorZ;
        // The point is settled onto the floor before the search, so SafeLocation starts from floor
        // height. The facing is returned unchanged by it.
        return (world.SafeLocation(pos, player.Size, player, 20f, true),
                facing);
    }
}
