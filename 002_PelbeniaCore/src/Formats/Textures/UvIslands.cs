using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Groups texture coordinates into islands and reports, for every coordinate, the
/// bounding box of the island it belongs to.
///
/// <para>Two coordinates share an island when a face joins them or when their values are
/// identical. An island wider than one image (plus <see cref="SpanTolerance"/>) on an axis
/// is marked unbounded on that axis with <see cref="Unbounded"/>.</para>
/// </summary>
public static class UvIslands {
    public const float Unbounded = 10000f;

    // Slack allowed above a span of exactly one image before an axis counts as unbounded.
    public const float SpanTolerance = 0.001f;

    public static Vector4[] Boxes(ReadOnlySpan<Vector2> uv,
            IReadOnlyList<MdlFace> faces) {
        int n = uv.Length;
        int[] parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;

        // The corners of one face belong to one island.
        foreach (var f in faces) {
            // The uint casts also reject negative indices; a face with any out-of-range corner
            // joins nothing.
            if ((uint)f.V0 >= n || (uint)f.V1 >= n || (uint)f.V2 >= n) continue;
            // Two unions with V0 are enough to put all three corners under one root.
            Union(parent, f.V0, f.V1);
            Union(parent, f.V0, f.V2);
        }

        // Keys compare exact float bits, so coordinates that differ only by rounding stay in
        // separate islands.
        var seen = new Dictionary<(float, float), int>(n);
        for (int i = 0; i < n; i++) {
            // Identical coordinates also join their islands.
            if (seen.TryGetValue((uv[i].X, uv[i].Y), out int j)) Union(parent, i, j);
            else seen[(uv[i].X, uv[i].Y)] = i;
        }

        var lo = new Dictionary<int, Vector2>();
        var hi = new Dictionary<int, Vector2>();
        for (int i = 0; i < n; i++) {
            int r = Find(parent, i);
            lo[r] = lo.TryGetValue(r, out var a) ? Vector2.Min(a, uv[i]) : uv[i];
            hi[r] = hi.TryGetValue(r, out var b) ? Vector2.Max(b, uv[i]) : uv[i];
        }

        var box = new Vector4[n];
        for (int i = 0; i < n; i++) {
            int r = Find(parent, i);
            var l = lo[r]; var h = hi[r];
            // With SpanTolerance 0.001, a span of 1.0005 still fits while 1.002 becomes unbounded;
            // each axis is judged on its own.
            bool fitsU = h.X - l.X <= 1.0f + SpanTolerance;
            bool fitsV = h.Y - l.Y <= 1.0f + SpanTolerance;
            box[i] = new Vector4(
                fitsU ? l.X : -Unbounded, fitsV ? l.Y : -Unbounded,
                fitsU ? h.X : Unbounded, fitsV ? h.Y : Unbounded);
        }
        return box;
    }

    private static int Find(int[] parent, int i) {
        // Path halving: each step points a node at its grandparent, shortening later lookups.
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }

    // Lower root wins, so island labels are stable across runs.
    private static void Union(int[] parent, int a, int b) {
        int ra = Find(parent, a), rb = Find(parent, b);
        // Keeping the smaller index as root makes the result independent of the order unions
        // happen in.
        if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
    }
}
