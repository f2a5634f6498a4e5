using System.Numerics;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// A creature found on a connection: its centre and personal space.
/// </summary>
public readonly record struct ConnectionBlocker(Vector2 Centre, float PersonalSpace);

/// <summary>
/// The seam between the portable pathfinder and the runtime scene: line
/// tests, floor heights, blockers, timing and logging.
/// </summary>
public interface IPathPlanningHost
{
    /// <summary>
    /// Line test from <paramref name="from"/> to <paramref name="to"/>
    /// with the given <paramref name="radius"/>; 1 means clear.
    /// </summary>
    int LineTest(Vector3 from, Vector2 to, float radius, bool ignoreCreatures);

    /// <summary>
    /// Only a result of exactly 1 counts as clear; any other value is blocked.
    /// </summary>
    bool LineClear(Vector3 from, Vector2 to, float radius, bool ignoreCreatures) => LineTest(from, to, radius, ignoreCreatures) == 1;
    /// <summary>
    /// The closest-point lookup always ignores creatures, so a creature standing near a point does
    /// not hide it.
    /// </summary>
    bool NearestPointLineClear(Vector3 from, Vector2 to, float radius) => LineClear(from, to, radius, ignoreCreatures: true);

    /// <summary>
    /// Defaults to false, so a host that does not override it reports no position as standable.
    /// </summary>
    bool StandableAt(Vector3 position) => false;

    /// <summary>
    /// The floor height under a point, resolved near
    /// <paramref name="referenceZ"/>.
    /// </summary>
    float Floor(Vector2 point, float referenceZ);

    /// <summary>A creature blocking the connection, if any.</summary>
    ConnectionBlocker? CreatureOnConnection(Vector2 from, Vector2 to);

    /// <summary>Whether a placed object blocks the connection.</summary>
    bool ConnectionBlockedByObject(Vector2 from, Vector2 to, float radius);

    /// <summary>A nearby walkable spot within <paramref name="range"/>.</summary>
    Vector3 SafeSpot(Vector3 position, float range);

    /// <summary>Moves the actor to the position.</summary>
    void MoveMover(Vector3 position);

    /// <summary>64-bit tick counter for the time-sliced queries (microseconds unless noted).</summary>
    long Microseconds { get; }
    void Log(string message);
}
