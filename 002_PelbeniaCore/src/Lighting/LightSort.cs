using System;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The scene lights' order, and a sort for it.
///
/// <see cref="Compare"/> orders lights without colour last, then by effective
/// priority, dynamic type, score and scene identifier. It never reports two
/// candidates as equal.
///
/// The sort is a quicksort with a median-of-three pivot and an explicit stack
/// of pending parts, finishing parts of at most <see cref="Cutoff"/> elements
/// with a selection sort.
/// </summary>
public static class LightSort
{
    /// <summary>
    /// Parts of at most this many elements are finished with a selection sort.
    /// </summary>
    public const int Cutoff = 8;

    /// <summary>
    /// Orders two candidates: lights without colour last, then effective
    /// priority, dynamic type, score, and scene identifier.
    /// </summary>
    public static int Compare(in LightCandidate a, in LightCandidate b)
    {
        var la = a.Light;
        var lb = b.Light;

        // When neither light has colour this returns 1 both ways round, so such pairs are not
        // antisymmetric and their relative order depends on how the sort meets them.
        if (!la.HasColor) return 1;
        if (!lb.HasColor) return -1;

        // Authored priority first: no amount of score outweighs it.
        int pa = la.EffectivePriority, pb = lb.EffectivePriority;
        if (pa < pb) return -1;
        if (pa > pb) return 1;

        // Then the dynamic types: type 1 first, then type 2, then the rest.
        int ta = la.DynamicType, tb = lb.DynamicType;
        // Type 0 goes after every type of 1 or above, including types above 2; types above 2 and
        // type 2 against each other fall through to the score.
        if (ta == 0 && tb >= 1) return 1;
        if (ta == 1 && tb != 1) return -1;
        if (ta >= 1 && tb == 0) return -1;
        // Types other than 0, 1 and 2 go after type 1 here; against type 0 they were already
        // placed ahead by the rules above.
        if (ta is not 1 and not 2 && tb == 1) return 1;

        if (a.Score < b.Score) return -1;
        if (a.Score > b.Score) return 1;

        // With the score equal, the scene identifier decides.
        return lb.Id >= la.Id ? -1 : 1;
    }

    /// <summary>Sort <paramref name="items"/> into <see cref="Compare"/> order, up to <paramref name="count"/> of them.</summary>
    public static void Sort(LightCandidate[] items, int count)
    {
        // Zero or one candidate is already in order, and skipping also keeps hi from becoming -1.
        if (count < 2)
            return;

        // The two stacks the pending parts of the array wait on. The larger
        // part of each partition waits and the smaller is worked at, so the
        // stacks stay within the base-2 log of the length. Stack-allocated;
        // this sort runs per actor.
        const int extent = 64;
        // Sixty-four levels suffice because only the larger part is pushed: each push at least
        // halves what is being worked at, and an int count has at most 31 halvings.
        Span<int> lows = stackalloc int[extent];
        Span<int> highs = stackalloc int[extent];
        int sp = 0;

        int lo = 0;
        int hi = count - 1;

        while (true)
        {
            int span = hi - lo + 1;

            // Parts of eight or fewer skip the median-of-three and partition, which need at least
            // three distinct positions to be worthwhile.
            if (span <= Cutoff)
            {
                ShortSort(items, lo, hi);
            }
            else
            {
                // Median of three: afterwards what lands in <c>hi</c> is the
                // greatest of the three, and the middle is the median.
                int mid = lo + span / 2;

                // After these three steps items[lo] <= items[mid] <= items[hi], so items[hi]
                // bounds the right scan and items[lo] bounds the left one.
                if (Compare(in items[lo], in items[mid]) > 0) Swap(items, lo, mid);
                if (Compare(in items[lo], in items[hi]) > 0) Swap(items, lo, hi);
                if (Compare(in items[mid], in items[hi]) > 0) Swap(items, mid, hi);

                int left = lo;
                int right = hi;

                // Hoare partition against the value at the pivot's position,
                // which follows that value when a swap moves it.
                while (true)
                {
                    // The left scan stops short of mid while it is to the left of it, then carries
                    // on up to hi once it has passed, so it never runs off the part.
                    if (mid > left)
                    {
                        do left++;
                        while (left < mid && Compare(in items[left], in items[mid]) <= 0);
                    }
                    if (mid <= left)
                    {
                        do left++;
                        while (left <= hi && Compare(in items[left], in items[mid]) <= 0);
                    }

                    do right--;
                    while (right > mid && Compare(in items[right], in items[mid]) > 0);

                    // The scans have met.
                    if (right < left) break;

                    Swap(items, left, right);

                    // Where the pivot's value was moved, follow it.
                    if (mid == right)
                        mid = left;
                }

                right++;

                // Steps back over elements equal to the pivot so the left part pushed or worked on
                // does not include them again.
                if (mid < right)
                    do right--;
                    while (right > mid && Compare(in items[right], in items[mid]) == 0);

                if (mid >= right)
                    do right--;
                    while (right > lo && Compare(in items[right], in items[mid]) == 0);

                // The larger part is pushed to wait and the smaller worked at.
                if (right - lo >= hi - left)
                {
                    if (lo < right)
                    {
                        lows[sp] = lo;
                        highs[sp] = right;
                        sp++;
                    }

                    if (left < hi)
                    {
                        lo = left;
                        continue;
                    }
                }
                else
                {
                    if (left < hi)
                    {
                        lows[sp] = left;
                        highs[sp] = hi;
                        sp++;
                    }

                    if (lo < right)
                    {
                        hi = right;
                        continue;
                    }
                }
            }

            // Once the stack is empty every part has been sorted and the whole range is in order.
            if (--sp < 0)
                return;

            lo = lows[sp];
            hi = highs[sp];
        }
    }

    /// <summary>A selection sort, for the parts at most <see cref="Cutoff"/> long.</summary>
    private static void ShortSort(LightCandidate[] items, int lo, int hi)
    {
        // Each pass fixes the greatest remaining element at hi, so a part of n takes n - 1 passes
        // with n - 1, n - 2, ... comparisons.
        while (hi > lo)
        {
            // The greatest of the part, moved to its end.
            int max = lo;
            for (int i = lo + 1; i <= hi; i++)
            {
                if (Compare(in items[i], in items[max]) > 0) max = i;
            }

            Swap(items, max, hi);
            hi--;
        }
    }

    /// <summary>Exchange two candidates.</summary>
    private static void Swap(LightCandidate[] items, int a, int b)
    {
        // Skipping equal indices avoids needless copies when the maximum is already at the end.
        if (a == b) return;

        ref var first = ref items[a];
        ref var second = ref items[b];
        // Both values are copied out before either reference is written, so neither is lost to the
        // first write.
        var first0 = items[b];
        var second0 = items[a];

        first = first0;
        second = second0;
    }
}
