using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>
/// The visible surface of a part of the level a mark can land on: its renderable, opaque meshes in
/// world space, one part per mesh of each room, against which a ground mark is cut in
/// <see cref="GroundMark"/>.
/// </summary>
public sealed class GroundSurface {
    /// <summary>
    /// One entry per opaque renderable mesh, in walk order; _boxes is built in the same order and
    /// indexed alongside it.
    /// </summary>
    readonly List<Part> _parts = [];
    (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)[]? _boxes;

    /// <summary>
    /// Each room is placed by translation only; a null room is skipped rather than failing the
    /// whole surface.
    /// </summary>
    public GroundSurface(IEnumerable<(MdlModel Room, System.Numerics.Vector3 Position)> rooms) {
        foreach ((MdlModel room, System.Numerics.Vector3 position) in rooms) {
            if (room is not null)
                Walk(room.Root, System.Numerics.Matrix4x4.CreateTranslation(position));
        }
    }

    /// <summary>
    /// Node rotation comes first, then its translation, then the parent's transform, so a child's
    /// points reach area space through every ancestor.
    /// </summary>
    void Walk(MdlNode node, System.Numerics.Matrix4x4 parent) {
        var local = System.Numerics.Matrix4x4.CreateFromQuaternion(node.Orientation)
                  * System.Numerics.Matrix4x4.CreateTranslation(node.Position) * parent;
        MdlMesh? mesh = node.Mesh;

        // Hidden, transparent or empty meshes never join the surface, so a mark is never cut
        // against glass or invisible geometry.
        if (mesh is not null && mesh.Render && mesh.TransparencyHint == 0 && mesh.Positions.Length > 0)
            _parts.Add(new Part(mesh, local));

        foreach (MdlNode child in node.Children) Walk(child, local);
    }

    /// <summary>Adds every triangle of each part whose bounding box meets <paramref name="min"/>..<paramref name="max"/> to <paramref name="into"/>.</summary>
    internal void Collect(
        System.Numerics.Vector3 min,
        System.Numerics.Vector3 max,
        List<(System.Numerics.Vector3 P0, System.Numerics.Vector3 P1, System.Numerics.Vector3 P2)> into) {
        // Each part's box, computed once: the set is walked again for every mark.
        _boxes ??= [.. _parts.Select(Box)];

        for (int i = 0; i < _parts.Count; i++) {
            (System.Numerics.Vector3 pMin, System.Numerics.Vector3 pMax) = _boxes[i];
            // Separating-axis test on the boxes: a part is skipped only when its box lies wholly
            // outside the query box on some axis; touching boxes still count.
            if (pMin.X > max.X || pMax.X < min.X || pMin.Y > max.Y || pMax.Y < min.Y
                || pMin.Z > max.Z || pMax.Z < min.Z)
                continue;

            (MdlMesh mesh, System.Numerics.Matrix4x4 local) = _parts[i];
            foreach (MdlFace face in mesh.Faces) {
                into.Add((
                    System.Numerics.Vector3.Transform(mesh.Positions[face.V0], local),
                    System.Numerics.Vector3.Transform(mesh.Positions[face.V1], local),
                    System.Numerics.Vector3.Transform(mesh.Positions[face.V2], local)));
            }
        }
    }

    /// <summary>
    /// An empty position list would leave lo at float.MaxValue and hi at float.MinValue, a box that
    /// never overlaps; Walk already keeps such meshes out.
    /// </summary>
    static (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) Box(Part part) {
        var lo = new System.Numerics.Vector3(float.MaxValue);
        var hi = new System.Numerics.Vector3(float.MinValue);
        foreach (System.Numerics.Vector3 p in part.Mesh.Positions) {
            System.Numerics.Vector3 w = System.Numerics.Vector3.Transform(p, part.ToArea);
            lo = System.Numerics.Vector3.Min(lo, w);
            hi = System.Numerics.Vector3.Max(hi, w);
        }
        return (lo, hi);
    }

    readonly record struct Part(MdlMesh Mesh, System.Numerics.Matrix4x4 ToArea);
}
