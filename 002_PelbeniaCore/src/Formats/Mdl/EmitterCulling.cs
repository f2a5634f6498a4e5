using System;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Culling and draw order for the separated particle passes.
///
/// A component batch with particles, a two-sided texture and a quad mode
/// opens a leak; a motion-blur batch with particles closes it.
/// </summary>
public static partial class EmitterCulling
{
    /// <summary>True for the flat six-corner loaders rather than chunk or mesh draws.</summary>
    public static bool IsQuadMode(EmitterRender mode) =>
        mode is not (EmitterRender.Linked or EmitterRender.MotionBlur);

    /// <summary>
    /// Whether a body component draws one-sided: linked families always,
    /// quad modes unless the texture is two-sided.
    /// </summary>
    public static bool OneSided(EmitterRender mode, bool twoSidedTexture)
        => mode == EmitterRender.Linked || (IsQuadMode(mode) && !twoSidedTexture);

    /// <summary>Open: a stay-alive component batch begins.</summary>
    public static bool StartsLeak(in EmitterDrawEntry e)
        => !e.Chunk && e.HasParticles && e.TwoSidedTexture && IsQuadMode(e.Mode);

    /// <summary>Close: a component-id batch finishes.</summary>
    public static bool EndsLeak(in EmitterDrawEntry e)
        => !e.Chunk && e.HasParticles && e.Mode == EmitterRender.MotionBlur;

    /// <summary>
    /// Walks the entries in draw order and marks those drawn while a leak is
    /// open: culling stays off from the batch that opens it until the batch
    /// that closes it has drawn. Marks are by entry index.
    /// </summary>
    public static void Resolve(ReadOnlySpan<EmitterDrawEntry> entries, ReadOnlySpan<int> order, Span<bool> twoSided)
    {
        bool leak = false;
        foreach (int index in order)
        {
            if (StartsLeak(entries[index]))
                leak = true;
            twoSided[index] = leak;
            if (EndsLeak(entries[index]))
                leak = false;
        }
    }

    /// <summary>
    /// Draw order: same-owner components keep their render order; otherwise
    /// lighten entries come last, then far before near (0.01 tolerance), then
    /// the higher id first.
    /// </summary>
    public static int Compare(in EmitterDrawEntry a, in EmitterDrawEntry b)
    {
        // Owner 0 means no owner, so such entries never group by render order.
        if (a.Owner != 0 && a.Owner == b.Owner)
            return a.RenderOrder.CompareTo(b.RenderOrder);
        if (a.Lighten != b.Lighten)
        {
            return a.Lighten ? 1 : -1;
        }

        if (MathF.Abs(a.Distance - b.Distance) >= 0.01f)
            return b.Distance.CompareTo(a.Distance);
        return b.Id.CompareTo(a.Id);
    }

    /// <summary>
    /// Groups the entries by scene, in order of first appearance, and sorts
    /// each group with the C runtime's qsort so equal keys fall the same way.
    /// </summary>
    public static void Sort(ReadOnlySpan<EmitterDrawEntry> entries, Span<int> order, Span<int> scratch)
    {
        int n = order.Length;
        var active = scratch[..n];
        // Entries are consumed by setting them to -1 in the scratch copy, so each index is written
        // once.
        order.CopyTo(active);
        int written = 0;
        for (int i = 0; i < n; i++)
        {
            int pivot = active[i];
            if (pivot < 0)
                continue;
            ulong scene = entries[pivot].Scene;
            int start = written;
            for (int j = i; j < n; j++)
                if (active[j] >= 0 && entries[active[j]].Scene == scene)
                {
                    order[written++] = active[j];
                    active[j] = -1;
                }

            // Each scene group is sorted in place right after it is gathered.
            CrtQsort(entries, order.Slice(start, written - start));
        }
    }

    /// <summary>
    /// C runtime qsort: median-of-three partitioning with a selection sort
    /// for eight entries or fewer, so the order of equal keys matches it.
    /// </summary>
    private static void CrtQsort(ReadOnlySpan<EmitterDrawEntry> entries, Span<int> a)
    {
        if (a.Length < 2)
            return;

        // Always pushing the larger part and looping on the smaller keeps the stack depth
        // logarithmic, within 30.
        Span<int> stkLo = stackalloc int[30];
        Span<int> stkHi = stackalloc int[30];
        int sp = 0;
        int lo = 0;
        int hi = a.Length - 1;
        while (true)
        {
            int n = hi - lo + 1;
            if (n <= 8)
                ShortSort(entries, a, lo, hi);
            else
            {
                int mid = lo + (n >> 1);
                // Median of three leaves the middle value at mid as pivot.
                if (Cmp(entries, a, lo, mid) > 0) Swap(a, lo, mid);
                if (Cmp(entries, a, lo, hi) > 0) Swap(a, lo, hi);
                if (Cmp(entries, a, mid, hi) > 0) Swap(a, mid, hi);
                int i = lo;
                int j = hi;
                while (true)
                {
                    if (mid > i)
                        do ++i; while (i < mid && Cmp(entries, a, i, mid) <= 0);
                    if (mid <= i)
                        do ++i; while (i <= hi && Cmp(entries, a, i, mid) <= 0);
                    do --j; while (j > mid && Cmp(entries, a, j, mid) > 0);
                    if (j < i) break;
                    Swap(a, i, j);
                    // A swap that moves the pivot itself makes mid follow it.
                    if (mid == j) mid = i;
                }

                ++j;
                if (mid < j)
                    do --j; while (j > mid && Cmp(entries, a, j, mid) == 0);
                if (mid >= j)
                    do --j; while (j > lo && Cmp(entries, a, j, mid) == 0);
                if (j - lo >= hi - i)
                {
                    if (lo < j)
                    {
                        stkLo[sp] = lo;
                        stkHi[sp] = j;
                        ++sp;
                    }

                    if (i < hi)
                    {
                        lo = i;
                        continue;
                    }
                }
                else
                {
                    if (i < hi)
                    {
                        stkLo[sp] = i;
                        stkHi[sp] = hi;
                        ++sp;
                    }

                    if (lo < j)
                    {
                        hi = j;
                        continue;
                    }
                }
            }

            if (--sp < 0) return;
            lo = stkLo[sp];
            hi = stkHi[sp];
        }
    }

    private static void ShortSort(ReadOnlySpan<EmitterDrawEntry> entries, Span<int> a, int lo, int hi)
    {
        // Moves the largest remaining entry to the end each pass, a selection sort.
        for (; hi > lo; --hi)
        {
            int max = lo;
            for (int i = lo + 1; i <= hi; ++i)
                if (Cmp(entries, a, i, max) > 0)
                    max = i;
            Swap(a, max, hi);
        }
    }

    private static void Swap(Span<int> a, int i, int j) => (a[i], a[j]) = (a[j], a[i]);

    private static int Cmp(ReadOnlySpan<EmitterDrawEntry> entries, Span<int> a, int i, int j) => Compare(entries[a[i]], entries[a[j]]);
}
