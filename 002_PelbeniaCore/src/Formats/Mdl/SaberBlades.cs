using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/**
 * Finds the sabers of a model: every saber mesh together with the meshes of
 * the same parent, texture and place, measured as one blade.
 */
public static class SaberBlades {
    private const float SamePlace = 0.01f; //parts drawn in one place — generous, the axes decide what counts
    private const float SameAxis = 0.99f;  //the planes agree on the blade

    /** Every saber of a model, with its parts and its measurements (empty when it has none). */
    public static IReadOnlyList<SaberBlade> Find(MdlModel model) {
        // Stays null until a blade is found, so a model without sabers returns the shared empty
        // array and allocates no list.
        List<SaberBlade> blades = null;
        HashSet<MdlNode> taken = new();
        List<MdlNode> nodes = model.AllNodes.ToList();
        foreach (MdlNode reference in nodes) {
            if (reference.Mesh is not { Saber: true } || taken.Contains(reference)) continue;
            List<MdlNode> planes = new();
            foreach (MdlNode other in nodes)
                if (other.Mesh is { } o
                    && other.Parent == reference.Parent
                    && !taken.Contains(other)
                    && string.Equals(o.Texture0, reference.Mesh.Texture0, StringComparison.OrdinalIgnoreCase)
                    && Vector3.Distance(other.Position, reference.Position) < SamePlace)
                    planes.Add(other);
            // Marking the planes as taken keeps a later saber mesh in the same group from becoming
            // a second blade.
            foreach (MdlNode plane in planes) taken.Add(plane);
            SaberBlade blade = Blade(reference, planes);
            if (blade != null) (blades ??= new List<SaberBlade>()).Add(blade);
        }
        return blades ?? (IReadOnlyList<SaberBlade>)Array.Empty<SaberBlade>();
    }

    /** One blade, or none when the mesh is not a blade's shape. */
    private static SaberBlade Blade(MdlNode reference, List<MdlNode> planes) {
        MdlMesh mesh = reference.Mesh;
        // The blade is read from fixed vertices up to index 95, so any shorter mesh or texture run
        // is no blade.
        if (mesh.Positions.Length < 96 || mesh.Uv0 == null || mesh.Uv0.Length < 96)
            return null;
        Vector3[] p = mesh.Positions;
        Vector3 base1 = p[0], base2 = p[1], tip1 = p[2], tip2 = p[3];
        Vector3 along0 = tip1 - base2;
        float length = along0.Length();
        // Written as a negated comparison so a NaN length is rejected too.
        if (!(length > 1E-3f)) return null;
        Vector3 axis = along0 / length;
        float Along(Vector3 v) => Vector3.Dot(v - base2, axis);
        float Off(Vector3 v) {
            Vector3 w = v - base2;
            return (w - Vector3.Dot(w, axis) * axis).Length();
        }
        //the outer edge runs along the blade too
        if (Vector3.Dot(Vector3.Normalize(tip2 - base1), axis) < SameAxis) return null;
        // Both overhangs must be positive: the outer corners stand past the inner ones at each
        // end, else the layout is not a blade's.
        float overhang1 = Vector3.Dot(base2 - base1, axis);
        float overhang2 = Vector3.Dot(tip2 - tip1, axis);
        if (!(overhang1 > 1E-4f && overhang2 > 1E-4f)) return null;
        //the blade's cross-section, perpendicular to the blade — the corners stand off it, the radius is that off axis
        float radius = (Off(p[5]) + Off(p[6]) + Off(p[93]) + Off(p[94])) / 4f;
        if (!(radius > 1E-3f)) return null;
        //every plane of the blade must lie along the same axis
        Vector3 w0 = Vector3.Transform(axis, reference.Orientation);
        foreach (MdlNode plane in planes) {
            MdlMesh m = plane.Mesh;
            // Only saber planes with a long enough edge give their own direction; the others are
            // checked against the reference axis itself.
            Vector3 fan = m.Saber && m.Positions.Length >= 4 && Vector3.Distance(m.Positions[2], m.Positions[1]) > 1E-3f
                ? Vector3.Normalize(m.Positions[2] - m.Positions[1])
                : axis;
            if (Vector3.Dot(Vector3.Transform(fan, plane.Orientation), w0) < SameAxis) return null;
        }
        //the caps must lie within the overhangs
        float baseCap = -(Along(p[4]) + Along(p[92])) / 2f;
        float tipCap = (Along(p[7]) + Along(p[95])) / 2f - length;
        // The 1E-3 allowance lets a cap sit exactly at its overhang despite rounding.
        if (baseCap > overhang1 + 1E-3f || tipCap > overhang2 + 1E-3f) return null;
        //the texture along the blade, bottom first, and the side's own two runs across it
        Vector2[] u = mesh.Uv0;
        Vector4 centreV = new(u[0].Y, u[1].Y, u[2].Y, u[3].Y);
        // The two sides' rows are averaged, so edgeV is their mean and not either one alone.
        Vector4 edgeV = new Vector4(u[4].Y + u[92].Y, u[5].Y + u[93].Y, u[6].Y + u[94].Y, u[7].Y + u[95].Y) / 2f;
        return new SaberBlade(reference, planes, base2, tip1, radius,
            (Off(p[5]) + Off(p[93])) / 2f, (Off(p[6]) + Off(p[94])) / 2f,
            overhang1, overhang2, baseCap, tipCap,
            u[1].X, u[5].X, u[93].X, centreV, edgeV);
    }
}
