using System.Numerics;

namespace Pelbenia.Core.Formats.Walkmesh;

public sealed partial class AreaWalkmesh
{
    /// <summary>Whether the probes are built, so no query has to build them first.</summary>
    public bool ProbesPrepared => _ready;

    /// <summary>
    /// The keyboard walk's line test for a creature of the radius and height: 1 where it walks the
    /// whole line; -2 where a wall, a room face or an object stops it, <paramref name="hit"/> then
    /// holding the edge it meets (the stop point, the edge's normal turned back toward the start)
    /// and, with <paramref name="trim"/>, <paramref name="trimmed"/> the furthest point it reaches;
    /// 0 where the start is off the floor. <paramref name="z"/> is the floor under the end point.
    /// </summary>
    public int KeyboardLine(Vector3 from, Vector2 to, float radius, float height, ref WalkmeshHit hit,
        out float z, out Vector2 trimmed, bool trim = false)
    {
        Prepare();
        Vector2 start = Flat(from);
        trimmed = start;
        z = from.Z;
        if (Floor(start, from.Z, out float floor) < 0) return LineMeshStop;
        var on = new Vector3(start, floor);
        if (Clear(1f))
        {
            trimmed = to;
            z = On(to, floor).Z;
            return LineClear;
        }
        Vector2 reached = start + (to - start) * Furthest(Clear);
        trimmed = trim ? reached : to;
        z = On(trimmed, floor).Z;
        // The stop is reported against the edge nearest the point reached; with none in reach the
        // hit is left unfound.
        if (NearestEdge(reached, floor, radius + 2f * ProbeOut) is { } along)
        {
            var normal = new Vector2(-along.Y, along.X);
            if (Vector2.Dot(normal, to - start) > 0) normal = -normal;
            hit = new WalkmeshHit
            {
                Found = 1,
                Kind = ContactKind.Edge,
                Contact = On(reached, floor),
                Normal = new Vector3(normal, 0f),
                FaceNormal = Vector3.UnitZ,
            };
        }
        return LineObjectStop;

        bool Clear(float part)
        {
            Vector2 end = start + (to - start) * part;
            return LineWalkable(on, end, radius) && !PlannedLineMeetsRoomWall(on, end, radius, height);
        }
    }
}
