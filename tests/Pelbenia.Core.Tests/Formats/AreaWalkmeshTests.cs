/*
 * Covers AreaWalkmesh on walkmeshes built in code. It checks floor and room lookup, how far a
 * creature's radius keeps it from mesh edges, straight-line checks, paths and connected parts of
 * the mesh, objects that block only while switched on, and moves that slide along an edge. The
 * Mesh helper turns a character map into squares of two triangles each, and Area lays out a
 * U-shaped room plus a separate one-square island.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class AreaWalkmeshTests
{
    /// <summary>
    /// Every room treats Floor as walkable and Wall as wall material.
    /// </summary>
    private const int Floor = 1, Wall = 2;

    /// <summary>A walkmesh of squares of the size, one for each '#' of the map: row i at y = i, column j at x = j.</summary>
    private static BwmFile Mesh(float z, int material, Vector2 offset, string[] map, float size = 1f)
    {
        var vertices = new List<Vector3>();
        var faces = new List<BwmFace>();
        for (int y = 0; y < map.Length; y++)
            for (int x = 0; x < map[y].Length; x++)
            {
                if (map[y][x] != '#') continue;
                // The first of the four corners about to be added; both triangles index from it.
                int v = vertices.Count;
                foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                    vertices.Add(new Vector3(offset + new Vector2(x + dx, y + dy) * size, z));
                // The two triangles (v,v+1,v+2) and (v,v+2,v+3) split the square along its
                // diagonal; both face straight up.
                faces.Add(new BwmFace(v, v + 1, v + 2, material, Vector3.UnitZ, 0f));
                faces.Add(new BwmFace(v, v + 2, v + 3, material, Vector3.UnitZ, 0f));
            }
        // Only vertices and faces are filled; every lookup in these tests passes with the other
        // tables left empty.
        return new BwmFile
        {
            Type = BwmType.Area, Position = Vector3.Zero, RelativeUsePositions = [], AbsoluteUsePositions = [],
            Vertices = [.. vertices], Faces = [.. faces], Adjacency = [], AabbNodes = [], Edges = [], Perimeters = [],
        };
    }

    /// <summary>A U of floor (its gap at x 1..2, y 1..3) and, apart, a one-square island.</summary>
    private static AreaWalkmesh Area()
    {
        var area = new AreaWalkmesh();
        // Map rows "###", "#.#", "#.#" leave the gap at x 1..2, y 1..3, between two arms joined by
        // the top row.
        area.AddRoom(Mesh(0f, Floor, Vector2.Zero, ["###", "#.#", "#.#"]), m => m == Floor, "m01aa", m => m == Wall, roomIndex: 0);
        // The island lies at x 10..11 and shares no edge with the U.
        area.AddRoom(Mesh(0f, Floor, new Vector2(10, 0), ["#"]), m => m == Floor, "m01ab", m => m == Wall, roomIndex: 1);
        return area;
    }

    /// <summary>A 0.4 m box standing on the top row of the U, at x 1.3..1.7.</summary>
    private static int AddBox(AreaWalkmesh area) =>
        area.AddObject(Mesh(0.5f, Wall, new Vector2(-0.2f), ["#"], 0.4f), new Vector3(1.5f, 0.5f, 0f), 0f, _ => false, true, false);

    [Fact]
    public void FindsTheFloorAndItsRoom()
    {
        var area = Area();

        Assert.True(area.TryFindFloor(new Vector2(0.5f, 2.5f), 3f, out float floor));
        Assert.Equal(0f, floor);
        // (1.5, 1.5) lies in the gap, where there is no face.
        Assert.False(area.TryFindFloor(new Vector2(1.5f, 1.5f), 0f, out _));
        Assert.Equal("m01ab", area.RoomAt(new Vector3(10.5f, 0.5f, 0f)));
        // (1.5, 2) is also in the gap, so no room claims it.
        Assert.Null(area.RoomAt(new Vector3(1.5f, 2f, 0f)));
        // A ray from z 5 down to -5 at a floor point hits the face and reports its material.
        Assert.True(area.TryRayDown(new Vector2(0.5f, 0.5f), 5f, -5f, out _, out int material));
        Assert.Equal(Floor, material);
        Assert.Equal(Vector3.UnitZ, area.GroundNormalAt(new Vector3(0.5f, 0.5f, 0f)));
    }

    [Fact]
    public void AWallKeepsACreatureItsRadiusAway()
    {
        var area = Area();

        // (0.5, 1.5) is 0.5 from the outer edge at x 0 and from the gap edge at x 1, so radius 0.4
        // fits and 0.6 does not.
        Assert.True(area.IsPositionWalkable(new Vector2(0.5f, 1.5f), 0f, 0.4f, 2f, out _));
        Assert.False(area.IsPositionWalkable(new Vector2(0.5f, 1.5f), 0f, 0.6f, 2f, out _));
        // The seam between two squares is no wall.
        Assert.True(area.IsPositionWalkable(new Vector2(1f, 0.5f), 0f, 0.4f, 2f, out _));
    }

    [Fact]
    public void ALineAcrossTheGapStopsAtItsEdge()
    {
        var area = Area();
        var from = new Vector3(0.5f, 2.5f, 0f);

        // At y 2.5 the line from the left arm to the right one crosses the gap at x 1..2.
        Assert.False(area.LineWalkable(from, new Vector2(2.5f, 2.5f), 0.1f));
        Assert.True(area.LineWalkable(from, new Vector2(0.5f, 0.5f), 0.1f));
        // Code 0 means part of the line is walkable. It ends short of the gap edge at x 1 by about
        // the radius 0.1, hence 0.85..0.9.
        Assert.Equal(0, area.CheckPlannedLine(from, new Vector2(2.5f, 2.5f), 0.1f, 2f, out Vector2 partEnd));
        Assert.InRange(partEnd.X, 0.85f, 0.9f);
        // Code -1: the target (5, 5) is off the mesh.
        Assert.Equal(-1, area.CheckPlannedLine(from, new Vector2(5f, 5f), 0.1f, 2f, out _));
        // A line that is clear all the way gives 1.
        Assert.Equal(1, area.CheckWalkableLine(from, new Vector3(0.5f, 0.5f, 0f), 0.1f, 2f));
    }

    [Fact]
    public void APathGoesRoundTheGapAndNotToAnIsland()
    {
        var area = Area();
        var from = new Vector3(0.5f, 2.5f, 0f);
        var to = new Vector3(2.5f, 2.5f, 0f);

        // The straight line crosses the gap, so the path must go up the left arm, along the top
        // row and down the right arm.
        var path = area.FindPath(from, to, 0.1f, []);

        Assert.Equal(to, path[^1]);
        Vector3 at = from;
        // Each leg from the previous point, starting at from, must be walkable, so the path never
        // cuts across the gap.
        foreach (var point in path)
        {
            Assert.True(area.LineWalkable(at, new Vector2(point.X, point.Y), 0.1f));
            at = point;
        }
        Assert.Equal(area.NavComponentAt(from), area.NavComponentAt(to));
        // The island is its own connected part, so no path can reach it.
        Assert.NotEqual(area.NavComponentAt(from), area.NavComponentAt(new Vector3(10.5f, 0.5f, 0f)));
        Assert.Empty(area.FindPath(from, new Vector3(10.5f, 0.5f, 0f), 0.1f, []));
    }

    [Fact]
    public void AnObjectBlocksOnlyWhileItStandsOnTheMesh()
    {
        var area = Area();
        int box = AddBox(area);
        var from = new Vector3(0.5f, 0.5f, 0f);
        var to = new Vector2(2.5f, 0.5f);
        long version = area.ObjectsVersion;

        // The line at y 0.5 along the top row runs through the box at x 1.3..1.7.
        Assert.True(area.LineMeetsObject(from, to, 0.1f));
        Assert.False(area.LineWalkable(from, to, 0.1f));
        Assert.True(area.LineWalkableIgnoringObjects(from, to, 0.1f));
        // Code -2 marks a line that the mesh allows and an object blocks.
        Assert.Equal(-2, area.CheckPlannedLine(from, to, 0.1f, 2f, out _));
        Assert.False(area.DoorOnSegment(new Vector2(0.5f, 0.5f), to, -1f, 2f, 0.1f));
        // The box is hidden only inside the using block; leaving it puts the box back.
        using (area.WithoutObjects([box]))
        {
            Assert.False(area.LineMeetsObject(from, to, 0.1f));
        }
        Assert.True(area.LineMeetsObject(from, to, 0.1f));

        // Switching the box off raises ObjectsVersion and lets the line through.
        area.SetEnabled(box, false);

        Assert.False(area.IsEnabled(box));
        // An unknown handle such as -1 reads as not enabled.
        Assert.False(area.IsEnabled(-1));
        Assert.True(area.ObjectsVersion > version);
        Assert.True(area.LineWalkable(from, to, 0.1f));
        // The planner's connection test sees an object whether it is switched on or not.
        Assert.Equal(box, area.FirstObjectOnSegment(new Vector2(0.5f, 0.5f), to, 0.1f, _ => true));
        Assert.True(area.TryGetObjectBounds(box, out Vector3 min, out _));
        // The bounds remain available while the box is off; min X is 1.5 - 0.2 = 1.3.
        Assert.Equal(1.3f, min.X, 4);
    }

    [Fact]
    public void AMoveIntoAWallSlidesAlongIt()
    {
        var area = Area();

        // Moving left into the outer edge with radius 0.2 stops x at about 0.2, while y keeps most
        // of its +0.5.
        var moved = area.Move(new Vector3(0.5f, 1.5f, 0f), new Vector2(-1f, 0.5f), 0.2f);

        Assert.InRange(moved.X, 0.19f, 0.21f);
        Assert.True(moved.Y > 1.6f);
        // A move straight up the left arm with nothing in the way arrives exactly, z unchanged.
        Assert.Equal(new Vector3(0.5f, 0.5f, 0f), area.Move(new Vector3(0.5f, 1.5f, 0f), new Vector2(0f, -1f), 0.2f));
    }
}
