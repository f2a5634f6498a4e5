using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>The ground under the grass.
///
/// THE GEOMETRY SET is every rendered mesh in the room MDLs that is not an AABB node, transformed down to the room.
/// Triangles with no extent in XY are dropped. The rest are bucketed by the cells their XY bounds cover.
///
/// THE PROJECTION takes every triangle in the point's cell that holds the point in XY (with a small tolerance on the
/// barycentric weights) and keeps the height closest to the point's own, within reach.</summary>
public sealed class GroundCheck
{
    /// <summary>How far a blade's ground may lie above or below it.</summary>
    public const float SnapReach = 20f;

    /// <summary>The bucket pitch in X and Y.</summary>
    private const float Cell = 4f;

    /// <summary>Geometry from several MDLs (one room model per area room); null when none of them has any.</summary>
    public static GroundCheck Of(IReadOnlyList<(MdlModel Model, Vector3 Position)> rooms)
    {
        var check = new GroundCheck();
        foreach (var (model, position) in rooms)
            if (model is not null) check.Walk(model.Root, Matrix4x4.CreateTranslation(position));
        // Callers get null when no room has renderable ground; the field then carries no ground
        // check.
        return check._triangles.Count > 0 ? check : null!;
    }

    /// <summary>Geometry straight from a list of world-space triangles.</summary>
    public static GroundCheck Of(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles)
    {
        var check = new GroundCheck();
        foreach (var (a, b, c) in triangles) check.Add(a, b, c);
        // This overload keeps the check even when every triangle was dropped; Ground then always
        // returns null.
        return check;
    }

    private readonly List<(Vector3 A, Vector3 B, Vector3 C)> _triangles = new();
    private readonly Dictionary<(int, int), List<int>> _cells = new();

    private void Walk(MdlNode node, Matrix4x4 parent)
    {
        var ctm = Matrix4x4.CreateFromQuaternion(node.Orientation)
            * Matrix4x4.CreateTranslation(node.Position) * parent;
        // AABB nodes are left out, so blades snap to the visible mesh, not to the walk mesh they
        // grew from.
        if (node.Mesh is { } mesh && mesh.Render && !node.Is(MdlNodeFlags.Aabb))
        {
            var positions = mesh.Positions;
            foreach (var face in mesh.Faces)
            {
                if ((uint)face.V0 >= (uint)positions.Length || (uint)face.V1 >= (uint)positions.Length
                    || (uint)face.V2 >= (uint)positions.Length) continue;
                Add(Vector3.Transform(positions[face.V0], ctm), Vector3.Transform(positions[face.V1], ctm),
                    Vector3.Transform(positions[face.V2], ctm));
            }
        }
        foreach (var child in node.Children) Walk(child, ctm);
    }

    private void Add(Vector3 a, Vector3 b, Vector3 c)
    {
        // Twice the signed XY area; a vertical or degenerate face would give a zero determinant in
        // Ground, so it is dropped.
        if (Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) < 1e-6f) return;
        var id = _triangles.Count;
        _triangles.Add((a, b, c));
        var minX = CellOf(MathF.Min(a.X, MathF.Min(b.X, c.X)));
        var maxX = CellOf(MathF.Max(a.X, MathF.Max(b.X, c.X)));
        var minY = CellOf(MathF.Min(a.Y, MathF.Min(b.Y, c.Y)));
        var maxY = CellOf(MathF.Max(a.Y, MathF.Max(b.Y, c.Y)));
        // A triangle is listed in every cell its XY bounds touch, so a lookup needs only the
        // point's own cell.
        for (var x = minX; x <= maxX; x++)
        for (var y = minY; y <= maxY; y++)
        {
            if (!_cells.TryGetValue((x, y), out var cell)) _cells[(x, y)] = cell = [];
            cell.Add(id);
        }
    }

    /// <summary>
    /// Floor, not truncation, so negative coordinates fall in the correct cell: −0.5 maps to cell
    /// −1.
    /// </summary>
    private static int CellOf(float v) => (int)MathF.Floor(v / Cell);

    /// <summary>The height of the ground straight under or over <paramref name="point"/> that lies closest to it,
    /// within <paramref name="reach"/>; null when there is none.</summary>
    public float? Ground(Vector3 point, float reach)
    {
        if (!_cells.TryGetValue((CellOf(point.X), CellOf(point.Y)), out var cell)) return null;
        float? ground = null;
        var best = reach;
        foreach (var id in cell)
        {
            var (a, b, c) = _triangles[id];
            var det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            var wa = ((b.Y - c.Y) * (point.X - c.X) + (c.X - b.X) * (point.Y - c.Y)) / det;
            var wb = ((c.Y - a.Y) * (point.X - c.X) + (a.X - c.X) * (point.Y - c.Y)) / det;
            var wc = 1f - wa - wb;
            // The small tolerance lets points on a shared edge hit one of the two triangles
            // instead of neither.
            if (wa < -0.0001f || wb < -0.0001f || wc < -0.0001f) continue;
            var z = wa * a.Z + wb * b.Z + wc * c.Z;
            // The comparison is inclusive, so a later triangle at equal distance wins; reach
            // itself counts as within.
            if (MathF.Abs(z - point.Z) <= best)
            {
                best = MathF.Abs(z - point.Z);
                ground = z;
            }
        }
        return ground;
    }

    /// <summary>Moves each blade up or down onto the ground under the middle of its base. A blade with no ground
    /// within <see cref="SnapReach"/> collapses to the origin. Returns the largest shift.</summary>
    public float Snap(Span<Vector3> corners, int blades)
    {
        var moved = 0f;
        for (var k = 0; k < blades; k++)
        {
            var i = k * GrassField.Corners;
            // The base midpoint is taken before any shift, and all four corners move by the same
            // amount so the blade keeps its shape.
            var centre = (corners[i] + corners[i + 1]) * 0.5f;
            if (Ground(centre, SnapReach) is not { } ground)
            {
                // Blades without ground collapse to zero-size quads at the origin rather than
                // being removed, so the layout of four per blade holds.
                corners[i] = corners[i + 1] = corners[i + 2] = corners[i + 3] = Vector3.Zero;
                continue;
            }
            var shift = ground - centre.Z;
            if (shift != 0)
            {
                moved = Math.Max(moved, Math.Abs(shift));
                for (var j = 0; j < GrassField.Corners; j++) corners[i + j].Z += shift;
            }
        }
        return moved;
    }
}
