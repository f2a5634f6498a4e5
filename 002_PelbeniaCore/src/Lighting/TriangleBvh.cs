/*
 * Answers whether any triangle of a model blocks a straight segment. The constructor copies
 * triangle corners into parallel arrays and builds a binary tree of axis-aligned boxes over an
 * index permutation, splitting each range at the median centroid along its widest axis until four
 * or fewer triangles remain. AnyHit walks that tree with an explicit stack, skips boxes the
 * segment misses, tests leaf triangles exactly and returns on the first crossing. Nothing is
 * changed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Lighting
{
    /// <summary>
    /// A bounding volume hierarchy over a model's triangles, used to ask whether a segment is occluded.
    /// </summary>
    /// <remarks>
    /// Immutable once built; a query stops at the first crossing triangle.
    /// </remarks>
    internal sealed class TriangleBvh
    {
        private readonly Vector3[] _a;
        private readonly Vector3[] _b;
        private readonly Vector3[] _c;
        private readonly int[] _order;

        // <min, max, left, right, start, count>; left < 0 means a leaf holding [start, start + count) in
        // _order
        private readonly List<(Vector3 Min, Vector3 Max, int Left, int Right, int Start, int Count)> _nodes = [];

        private const int LeafSize = 4;

        public TriangleBvh(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles)
        {
            List<(Vector3 A, Vector3 B, Vector3 C)> all = triangles.ToList();
            _a = all.Select(t => t.A).ToArray();
            _b = all.Select(t => t.B).ToArray();
            _c = all.Select(t => t.C).ToArray();
            // Build reorders only this permutation, so the corner arrays keep input order and
            // leaves refer to triangles through it.
            _order = Enumerable.Range(0, all.Count).ToArray();

            // With no triangles no node is made, and AnyHit then returns false straight away.
            if (all.Count > 0)
                Build(0, all.Count);
        }

        public int Count => _order.Length;

        private int Build(int start, int count)
        {
            Vector3 min = new(float.MaxValue);
            Vector3 max = new(float.MinValue);
            Vector3 centLo = new(float.MaxValue);
            Vector3 centHi = new(float.MinValue);

            for (int i = start; i < start + count; i++)
            {
                int t = _order[i];
                min = Vector3.Min(min, Vector3.Min(_a[t], Vector3.Min(_b[t], _c[t])));
                max = Vector3.Max(max, Vector3.Max(_a[t], Vector3.Max(_b[t], _c[t])));
                Vector3 centre = (_a[t] + _b[t] + _c[t]) / 3f;
                centLo = Vector3.Min(centLo, centre);
                centHi = Vector3.Max(centHi, centre);
            }

            int node = _nodes.Count;
            // The node is added before its children so the root is always index 0, which is where
            // AnyHit starts. It is stored as a leaf first and overwritten once the children exist.
            _nodes.Add((min, max, -1, -1, start, count));
            if (count <= LeafSize)
                return node;

            // widest axis of the *centroids* and a split at the median of them
            Vector3 extent = centHi - centLo;
            // Ties favour the earlier axis. For example, an extent of (2, 5, 5) picks Y, because X
            // loses to Y and Y ties Z.
            int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;

            // Sorting by the corner sum rather than the centroid gives the same order, since
            // dividing by three does not change comparisons.
            Array.Sort(_order, start, count, Comparer<int>.Create((x, y) =>
                Axis(_a[x] + _b[x] + _c[x], axis).CompareTo(Axis(_a[y] + _b[y] + _c[y], axis))));

            // For example, 9 triangles split into 4 and 5. The 4 become a leaf, and the 5 split
            // again into 2 and 3.
            int half = count / 2;
            int left = Build(start, half);
            int right = Build(start + half, count - half);
            _nodes[node] = (min, max, left, right, start, count);
            return node;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

        /// <summary>
        /// Any triangle crossing the segment from <paramref name="from"/> to <paramref name="to"/>,
        /// ignoring the last <paramref name="clearance"/> of it.
        /// </summary>
        public bool AnyHit(Vector3 from, Vector3 to, float clearance)
        {
            if (_nodes.Count == 0)
                return false;

            Vector3 d = to - from;
            float length = d.Length();
            // A segment no longer than the clearance, including a zero-length one, counts as
            // unblocked.
            if (length <= clearance)
                return false;

            // Hit positions are fractions of d. For example, length 10 and clearance 0.5 give tMax
            // = 0.95, so crossings within the last 0.5 units are ignored.
            float tMax = (length - clearance) / length;
            // A zero component of d gives an infinite reciprocal, which the slab test tolerates.
            Vector3 inv = new(1f / d.X, 1f / d.Y, 1f / d.Z);

            Span<int> stack = stackalloc int[64];
            int top = 0;
            stack[top++] = 0;

            while (top > 0)
            {
                (Vector3 min, Vector3 max, int left, int right, int start, int count) = _nodes[stack[--top]];
                if (!Slab(from, inv, min, max, tMax))
                    continue;

                if (left < 0)
                {
                    for (int i = start; i < start + count; i++)
                    {
                        int t = _order[i];
                        if (Hit(from, d, _a[t], _b[t], _c[t], tMax))
                            return true;
                    }
                }
                else if (top + 2 <= stack.Length)
                {
                    stack[top++] = left;
                    stack[top++] = right;
                }
            }

            return false;
        }

        private static bool Slab(Vector3 o, Vector3 inv, Vector3 min, Vector3 max, float tMax)
        {
            Vector3 t1 = (min - o) * inv;
            Vector3 t2 = (max - o) * inv;
            Vector3 lo = Vector3.Min(t1, t2);
            Vector3 hi = Vector3.Max(t1, t2);

            // Clamping near to 0 and far to tMax keeps only the part of each box between the start
            // and the cut-off point.
            float near = MathF.Max(MathF.Max(lo.X, lo.Y), MathF.Max(lo.Z, 0f));
            float far = MathF.Min(MathF.Min(hi.X, hi.Y), MathF.Min(hi.Z, tMax));
            // NaN comes from 0 times infinity when the segment is parallel to a box face and
            // starts on its plane. Such a box is kept rather than culled.
            return float.IsNaN(near) || float.IsNaN(far) || near <= far;
        }

        /// <summary>
        /// Moller–Trumbore. <paramref name="tMax"/> is a fraction of the segment <paramref name="d"/>.
        /// </summary>
        private static bool Hit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, float tMax)
        {
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            if (MathF.Abs(det) < 1e-10f)
                return false;

            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, h) * inv;
            if (u < 0 || u > 1)
                return false;

            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1)
                return false;

            float t = Vector3.Dot(e2, q) * inv;
            // The lower bound skips surfaces lying at the start point itself, such as the one the
            // segment leaves from.
            return t > 1e-4f && t < tMax;
        }
    }
}
