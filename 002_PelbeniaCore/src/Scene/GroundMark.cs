using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>
/// Ground marks — the scorch or crater an explosion leaves on the floor, cut to the surface it
/// falls on rather than left a billboard floating off it.
/// </summary>
public static class GroundMark {
    /// <summary>The mark's lift off the surface, along its normal: enough to lose z-fighting with
    /// the geometry under it, little enough to read as lying on the floor rather than near it.</summary>
    public const float Lift = 0.05f;

    /// <summary>
    /// Cosine floor: a triangle must face the plane's normal within 60 degrees.
    /// </summary>
    const float MinFacing = 0.5f;
    /// <summary>
    /// The centre's footprint may sit up to a metre below the centre and half a metre above it.
    /// </summary>
    const float CentreBelow = 1.0f;
    const float CentreAbove = 0.5f;
    /// <summary>
    /// Allowed height difference from the footprint grows with distance: 0.25 plus 0.75 per metre,
    /// so a piece 2 m out may differ by 1.75.
    /// </summary>
    const float ReachBase = 0.25f;
    const float ReachPerMetre = 0.75f;

    /// <summary>
    /// Whether this node's emitter is a grounded scorch/crater mark: a single static explosion
    /// sprite on a quad billboarded to local Z, with no chunk of its own.
    /// </summary>
    public static bool Applies(MdlNode node) {
        // Only the first controller of a type is read, and only its first row; absent or empty
        // reads as zero.
        float Rest(uint type) {
            MdlController? c = node.Controllers.FirstOrDefault(c => (uint)c.Type == type);
            return c is not null && c.RowCount > 0 ? c.Values[0] : 0;
        }

        MdlEmitter? e = node.Emitter;
        return e is not null && EmitterQuad.Parse(e.Render) == EmitterRender.BillboardToLocalZ
            && e.Update.StartsWith("Explosion", StringComparison.OrdinalIgnoreCase)
            && e.ChunkName.Length == 0
            // birth rate 1, a negative life, no velocity or random velocity, and controllers
            // 136 and 124 at zero: one static sprite.
            && Rest(88) == 1f
            && Rest(120) < 0
            && Rest(168) == 0
            && Rest(140) == 0
            && Rest(136) == 0
            && Rest(124) == 0;
    }

    /// <summary>
    /// Centre <paramref name="centre"/>, the frame given by the mark's right (x / u) and up
    /// (y / v) in area space. The mark is the part of <paramref name="surface"/> within reach of
    /// the centre that faces the mark's plane, each piece a triangle clipped to the sheet, in
    /// plane position over the sheet's size so the model's UVs carry the whole texture; pieces
    /// too far off the height under the centre are dropped; then the lift along the plane's
    /// normal. Null when nothing is found.
    /// </summary>
    public static GroundMarkMesh? Build(
        GroundSurface surface,
        System.Numerics.Vector3 centre,
        System.Numerics.Vector3 right,
        System.Numerics.Vector3 up,
        float width,
        float height) {
        // Right cross up gives the plane's normal; its length is only 1 when right and up are unit
        // and perpendicular.
        var normal = System.Numerics.Vector3.Cross(right, up);

        // Projects onto right, up and normal, so X and Y are plane coordinates and Z the height
        // above the plane.
        System.Numerics.Vector3 Local(System.Numerics.Vector3 point) {
            System.Numerics.Vector3 rel = point - centre;
            return new System.Numerics.Vector3(
                System.Numerics.Vector3.Dot(rel, right),
                System.Numerics.Vector3.Dot(rel, up),
                System.Numerics.Vector3.Dot(rel, normal));
        }

        // The surface around the centre: triangles within the sheet's mean side plus a metre of
        // it, facing the plane's normal by half or more and overlapping the sheet.
        float extent = (width + height) / 2;
        var triangles = new List<(System.Numerics.Vector3 P0, System.Numerics.Vector3 P1, System.Numerics.Vector3 P2)>();
        // A cube of half-side extent plus one around the centre; for a 2 by 4 sheet that reaches 4
        // units each way.
        surface.Collect(centre - new System.Numerics.Vector3(extent + 1), centre + new System.Numerics.Vector3(extent + 1), triangles);

        float halfW = width / 2, halfH = height / 2;
        var local = new List<(System.Numerics.Vector3 P0, System.Numerics.Vector3 P1, System.Numerics.Vector3 P2)>(
            triangles.Count);
        float? heightAt = null;
        foreach ((System.Numerics.Vector3 p0, System.Numerics.Vector3 p1, System.Numerics.Vector3 p2) in triangles) {
            System.Numerics.Vector3 a = Local(p0), b = Local(p1), c = Local(p2);
            System.Numerics.Vector3 areaNormal = System.Numerics.Vector3.Cross(b - a, c - a);
            // Rejects back faces and faces steeper than MinFacing; the Length() scale keeps the
            // test independent of triangle size.
            if (areaNormal.Z <= 0 || areaNormal.Z < MinFacing * areaNormal.Length())
                continue;

            // Quick rejection by the triangle's plane bounds against the sheet rectangle, before
            // any clipping.
            if (MathF.Max(a.X, MathF.Max(b.X, c.X)) < -halfW || MathF.Min(a.X, MathF.Min(b.X, c.X)) > halfW
                || MathF.Max(a.Y, MathF.Max(b.Y, c.Y)) < -halfH || MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) > halfH)
                continue;

            local.Add((a, b, c));

            // The highest footprint under the centre within reach below and above it.
            if (HeightAtOrigin(a, b, c) is float z && z >= -CentreBelow && z <= CentreAbove
                && (heightAt is null || z > heightAt))
                heightAt = z;
        }

        // No triangle under the centre within reach means no floor to lie on, so there is no mark.
        if (heightAt is not float h)
            return null;

        var vertices = new List<System.Numerics.Vector3>();
        var indices = new List<int>();
        // Reused for every triangle's clipping.
        var polygon = new List<System.Numerics.Vector3>(8);
        var scratch = new List<System.Numerics.Vector3>(8);

        foreach ((System.Numerics.Vector3 p0, System.Numerics.Vector3 p1, System.Numerics.Vector3 p2) in local) {
            polygon.Clear();
            polygon.Add(p0);
            polygon.Add(p1);
            polygon.Add(p2);
            // Four half-plane clips in turn cut the triangle to the rectangle -halfW..halfW by
            // -halfH..halfH; each pass can add a corner, so up to seven points.
            Clip(polygon, scratch, 0, -1, halfW);
            Clip(polygon, scratch, 0,  1, halfW);
            Clip(polygon, scratch, 1, -1, halfH);
            Clip(polygon, scratch, 1,  1, halfH);
            if (polygon.Count < 3)
                continue;

            // A piece whose height is further off the centre's footprint than the reach at its
            // distance from the centre is not the floor the mark stands on — tested at the
            // piece's centroid, not at each corner.
            var cc = System.Numerics.Vector3.Zero;
            foreach (System.Numerics.Vector3 v in polygon) cc += v;
            cc /= polygon.Count;

            // Drops ledges or lower floors whose centroid height strays beyond the reach at the
            // centroid's distance from the centre.
            if (MathF.Abs(cc.Z - h) > ReachBase + ReachPerMetre * MathF.Sqrt(cc.X * cc.X + cc.Y * cc.Y))
                continue;

            int first = vertices.Count;
            // Dividing by the sheet size maps the rectangle to -0.5..0.5; width or height of zero
            // would give infinities.
            foreach (System.Numerics.Vector3 v in polygon)
                vertices.Add(new System.Numerics.Vector3(v.X / width, v.Y / height, v.Z + Lift));

            // Fan triangulation from the first point; correct because clipping a triangle against
            // half-planes leaves a convex polygon.
            for (int i = 1; i + 1 < polygon.Count; i++) {
                indices.Add(first);
                indices.Add(first + i);
                indices.Add(first + i + 1);
            }
        }

        return indices.Count > 0 ? new GroundMarkMesh(vertices.ToArray(), indices.ToArray()) : null;
    }

    /// <summary>The triangle's z over the point (0,0); null where the point lies outside it or the
    /// triangle stands upright there.</summary>
    static float? HeightAtOrigin(System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c) {
        // Twice the signed area of the triangle in XY; near zero means it is edge-on from above.
        float denom = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
        if (MathF.Abs(denom) < 1e-9f)
            return null;

        // Barycentric weights of (0,0) relative to a, b and c in the XY plane.
        float u = (-a.X * (c.Y - a.Y) + a.Y * (c.X - a.X)) / denom;
        float v = ((b.X - a.X) * -a.Y + (b.Y - a.Y) * a.X) / denom;
        if (u < 0 || v < 0 || u + v > 1)
            return null;

        return a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z);
    }

    /// <summary>Clips the polygon to one side of a line: keeps where sign times x or y is at most <paramref name="limit"/>.</summary>
    static void Clip(
        List<System.Numerics.Vector3> polygon, List<System.Numerics.Vector3> scratch, int axis, int sign, float limit) {
        scratch.Clear();
        for (int i = 0; i < polygon.Count; i++) {
            System.Numerics.Vector3 p0 = polygon[i];
            System.Numerics.Vector3 p1 = polygon[(i + 1) % polygon.Count];
            // Signed distance past the limit: zero or below is kept.
            float d0 = sign * (axis == 0 ? p0.X : p0.Y) - limit;
            float d1 = sign * (axis == 0 ? p1.X : p1.Y) - limit;

            if (d0 <= 0)
                scratch.Add(p0);

            // An edge that crosses the line adds the crossing point; an endpoint lying exactly on
            // it is kept once, through d0 alone.
            if (d0 * d1 < 0)
                scratch.Add(System.Numerics.Vector3.Lerp(p0, p1, d0 / (d0 - d1)));
        }

        polygon.Clear();
        polygon.AddRange(scratch);
    }
}
