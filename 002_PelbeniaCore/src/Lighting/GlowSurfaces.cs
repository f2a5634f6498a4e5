/*
 * Collects the world-space triangles of rendered mesh nodes that glow, either because their
 * brightest rest self-illumination channel exceeds RoomLamps.GlowSelfIllum or because the optional
 * set names them. Add transforms each face and hands it to AddTriangle, which files the triangle's
 * index under every 2-unit grid cell its X/Y bounds cover. Near then answers whether a point lies
 * within a distance of any stored triangle. Triangles covering more than OversizeCells cells skip
 * the grid and are tested on every query.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The scene's self-illuminated geometry as world-space triangles, bucketed on a grid so that a
/// point can be tested for a nearby glowing surface.
/// </summary>
public sealed class GlowSurfaces
{
    private const float Cell = 2f;
    /// <summary>Triangles spanning more grid cells than this are kept in a separate list.</summary>
    internal const int OversizeCells = 4096;

    private readonly List<(Vector3 A, Vector3 B, Vector3 C)> _triangles = [];
    public int Count => _triangles.Count;
    /// <summary>The collected world-space triangles.</summary>
    public IReadOnlyList<(Vector3 A, Vector3 B, Vector3 C)> Triangles => _triangles;
    private readonly Dictionary<(int X, int Z), List<int>> _grid = [];
    /// <summary>Triangles spanning too many cells to bucket (`OversizeCells`).</summary>
    private readonly List<int> _oversize = [];

    public void Add(MdlModel model, Matrix4x4 world, IReadOnlySet<MdlNode>? glowing = null)
    {
        foreach (var node in model.NodeList)
        {
            // Nodes flagged Aabb and meshes whose Render is false never contribute.
            if (node.Is(MdlNodeFlags.Aabb) || node.Mesh is not { Render: true } mesh) continue;
            var self = ObjectShading.RestSelfIllum(node);
            if (MathF.Max(self.X, MathF.Max(self.Y, self.Z)) <= RoomLamps.GlowSelfIllum
                && (glowing is null || !glowing.Contains(node)))
                continue;
            // The node's rest-to-world matrix.
            var toWorld = LightmapSamples.RestWorld(node) * world;
            foreach (var face in mesh.Faces)
            {
                // Positions are transformed by the node's rest matrix combined with the model's
                // world matrix, so stored triangles are in world space.
                AddTriangle(
                    Vector3.Transform(mesh.Positions[face.V0], toWorld),
                    Vector3.Transform(mesh.Positions[face.V1], toWorld),
                    Vector3.Transform(mesh.Positions[face.V2], toWorld));
            }
        }
    }

    public void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
    {
        // Taken before the add, this equals the new triangle's position in _triangles, which is
        // the value the grid lists store.
        int index = _triangles.Count;
        _triangles.Add((a, b, c));
        var lo = Vector3.Min(a, Vector3.Min(b, c));
        var hi = Vector3.Max(a, Vector3.Max(b, c));
        // Computed in long so the product cannot overflow for huge triangles. Example: X from 0 to
        // 3 and Y from -1 to 1 gives cells 0..1 times -1..0, which is 4 cells.
        long cells = ((long)MathF.Floor(hi.X / Cell) - (long)MathF.Floor(lo.X / Cell) + 1)
                   * ((long)MathF.Floor(hi.Y / Cell) - (long)MathF.Floor(lo.Y / Cell) + 1);
        // Oversize triangles keep no grid entries, so they are found only through the list Near
        // scans first.
        if (cells > OversizeCells) { _oversize.Add(index); return; }
        for (int cx = (int)MathF.Floor(lo.X / Cell); cx <= (int)MathF.Floor(hi.X / Cell); cx++)
            for (int cz = (int)MathF.Floor(lo.Y / Cell); cz <= (int)MathF.Floor(hi.Y / Cell); cz++)
            {
                if (!_grid.TryGetValue((cx, cz), out var list)) _grid[(cx, cz)] = list = [];
                list.Add(index);
            }
    }

    /// <summary>
    /// Compares squared distances and returns at the first hit. A triangle filed in several cells
    /// may be tested more than once. With nothing stored, the result is false.
    /// </summary>
    public bool Near(Vector3 p, float distance)
    {
        float dist2 = distance * distance;
        foreach (int index in _oversize)
        {
            var (a, b, c) = _triangles[index];
            if (Vector3.DistanceSquared(p, ClosestPoint(p, a, b, c)) <= dist2) return true;
        }
        // Visits every cell overlapping the square p ± distance on X and Y. For example, p.X = 3
        // and distance 1 covers X cells 1..2.
        for (int cx = (int)MathF.Floor((p.X - distance) / Cell); cx <= (int)MathF.Floor((p.X + distance) / Cell); cx++)
            for (int cz = (int)MathF.Floor((p.Y - distance) / Cell); cz <= (int)MathF.Floor((p.Y + distance) / Cell); cz++)
            {
                if (_grid.TryGetValue((cx, cz), out var list))
                    foreach (int index in list)
                    {
                        var (a, b, c) = _triangles[index];
                        if (Vector3.DistanceSquared(p, ClosestPoint(p, a, b, c)) <= dist2) return true;
                    }
            }
        return false;
    }

    /// <summary>Ericson, Real-Time Collision Detection 5.1.5.</summary>
    public static Vector3 ClosestPoint(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // The tests run in order through vertex a, vertex b, edge ab, vertex c, edge ac and edge
        // bc. Each returns as soon as p falls in that region.
        if (d1 <= 0f && d2 <= 0f) return a;
        var bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        // p projects inside the triangle, so vb and vc act as barycentric weights along ab and ac.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }
}
