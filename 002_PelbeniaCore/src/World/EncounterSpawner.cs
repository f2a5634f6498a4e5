using System;
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// One entry of an encounter's creature table: its resref, challenge rating,
/// single-spawn flag and point cost, plus the flags the spawn passes set.
///
/// A <c>SingleSpawn</c> entry that has already spawned keeps its
/// <c>Points</c>. The split that fills the spawn wave reads those points when
/// it works out the sizes of the entries around it (see
/// <see cref="EncounterRules.BuildSpawnList"/>).
/// </summary>
public sealed class EncounterCreature
{
    public EncounterCreature(string resRef, float cr, bool singleSpawn, float points)
    {
        ResRef = resRef;
        CR = cr;
        SingleSpawn = singleSpawn;
        Points = points;
    }

    public string ResRef { get; }
    public float CR { get; }
    public bool SingleSpawn { get; }
    public float Points { get; }
    public int GuaranteedCount { get; init; }

    /// <summary>Spawned, a SINGLESPAWN entry stays - and keeps its points.</summary>
    public bool Used { get; set; }

    /// <summary>Set by the group rolls once a row has been drawn.</summary>
    public bool Visited { get; set; }

    /// <summary>A SINGLESPAWN entry is spent once spawned; the group picks pass it over.</summary>
    public bool SpentSingle => SingleSpawn && Used;
}

/// <summary>
/// One creature the encounter will spawn. It carries the points the
/// encounter spends on it, so the engine books that pick and nothing else.
/// </summary>
public readonly record struct EncounterPick(string ResRef, float CR, float Points);

/// <summary>
/// The encounter spawn rules: point costs, spawn levels, the spawn list
/// for a point budget and the wave rules. Pure, so the selection loops are
/// testable on their own; the random draws come in through <c>rand</c>.
/// </summary>
public static class EncounterRules
{
    /// <summary>
    /// The CR points table's top whole-number row, <c>CR50</c>. Above it a
    /// creature's own CR, untruncated, is the exponent of its points.
    /// </summary>
    public const int WholeCrTableTop = 50;

    /// <summary>
    /// The cap on every random group roll, so a roll that keeps drawing spent
    /// rows cannot loop forever.
    /// </summary>
    private const int LoopGuard = 10000;

    /// <summary>
    /// The fractional CR breakpoints: a CR at or above the first costs
    /// <c>1.5^0</c>, at or above the second <c>1.5^-1</c>, and so on.
    /// </summary>
    public static readonly float[] VanillaFractionalMins = { 0.4f, 0.3f, 0.2f, 0.15f, -99999f };

    /// <summary>
    /// Converts a table CR to the points it costs: for a CR between 0 and 1,
    /// <c>1.5</c> to the minus index of the first breakpoint it reaches
    /// (<see cref="VanillaFractionalMins"/>); from 0 to 50, <c>1.5</c> to the
    /// truncated CR; else <c>1.5</c> to the CR itself.
    /// </summary>
    public static float PointsFromCR(float cr, IReadOnlyList<float> fractionalMins)
    {
        // The fractional breakpoints apply only strictly between 0 and 1; a CR of exactly 0 or 1
        // falls to the whole-number rule below. Example: CR 0.25 passes 0.4 and 0.3 but reaches
        // 0.2 at index 2, so it costs 1.5^-2, about 0.444.
        if (cr > 0f && cr < 1f)
        {
            for (int i = 0; i < fractionalMins.Count; i++)
                if (cr >= fractionalMins[i])
                    return MathF.Pow(1.5f, -i);
            // Reached only when no breakpoint matches; the vanilla table's last entry, -99999,
            // catches every CR in this range, so with it this line is never hit.
            return MathF.Pow(1.5f, -fractionalMins.Count);
        }

        if (cr >= 0f && cr <= WholeCrTableTop)
            return MathF.Pow(1.5f, (int)cr);   // truncation, never past 50

        // A negative CR lands here as well, giving a cost below 1. Above 50 the CR is not
        // truncated, so CR 50.5 costs 1.5^50.5.
        return MathF.Pow(1.5f, cr);
    }

    /// <summary>
    /// The spawn level for an area's points: the base-1.5 logarithm of a
    /// quarter of them, rounded half up, plus the difficulty.
    /// </summary>
    public static int SpawnLevel(float areaPoints, int difficulty)
        => (int)(MathF.Log(areaPoints / 4f) / MathF.Log(1.5f) + 0.5f) + difficulty;

    /// <summary>
    /// Picks creatures from the list until the room left or the budget
    /// (<paramref name="pool"/> minus <paramref name="poolActive"/>, with 10%
    /// headroom) runs out. Unspent single-spawn entries are taken as met;
    /// entries that share a CR form a group rolled at random; any other
    /// entry is taken again and again while it fits.
    /// </summary>
    public static List<EncounterPick> MakeSpawnList(
        IReadOnlyList<EncounterCreature> list, float pool, float poolActive,
        int maxCreatures, int numberSpawned, Func<int> rand)
    {
        var result = new List<EncounterPick>();
        // Room can be zero or negative once enough have spawned; the loop test below then stops
        // before the first pick.
        int room = maxCreatures - numberSpawned;
        float budget = pool - poolActive;
        // Headroom lets an entry cost up to 10% more than what is left. With a budget of 20, an
        // entry of 22 still fits but one of 22.5 does not.
        float headroom = 0.1f * budget;

        int i = 0;
        while (i < list.Count)
        {
            if (result.Count >= room || budget <= 0f)
                break;

            var entry = list[i];
            // An unspent single-spawn entry is taken without any budget or CR check, and its
            // points are not taken off the budget.
            if (entry.SingleSpawn && !entry.Used)
            {
                result.Add(Pick(entry));
                entry.Used = true;
                i++;
                continue;
            }

            // A CR of 0 is skipped entirely, even though PointsFromCR would give it a cost of 1.
            if (entry.CR == 0f || entry.Points > budget + headroom)
            {
                i++;
                continue;
            }

            // The entries that follow with the same CR form a group.
            int count = 1;
            // Grouping needs equal CRs to sit next to each other in the list; equal CRs that are
            // split apart form separate groups.
            while (i + count < list.Count && list[i + count].CR == entry.CR)
                count++;

            if (count > 1)
            {
                // The singles count starts at 1 whatever the first row is. The early stop in the
                // roll below can fire only when count equals singles.
                int singles = 1;
                for (int j = i + 1; j < i + count; j++)
                {
                    if (list[j].SingleSpawn)
                        singles++;            // every SINGLESPAWN row counts, spent or not
                    // Only the rows after the first are reset, because the first is marked visited
                    // on the very next lines.
                    list[j].Visited = false;  // reset before anything is probed or spawned
                }

                entry.Visited = true;
                int visited = 1;
                for (int k = 0; result.Count < room && k < LoopGuard; k++)
                {
                    // Rand must return a value that is not negative, or the index falls below the
                    // group. The draw is uniform over the group's rows, spent ones included.
                    var candidate = list[rand() % count + i];

                    if (!candidate.SpentSingle)
                    {
                        result.Add(Pick(candidate));
                        candidate.Used = true;
                        budget -= candidate.Points;
                    }

                    // A SINGLESPAWN row spent on an earlier probe counts as visited.
                    if (!candidate.Visited)
                    {
                        candidate.Visited = true;
                        visited++;
                    }

                    // Without this check, a group whose rows are all spent would spin until the
                    // loop guard runs out.
                    if (count == singles && visited >= count)
                        break;   // the whole group rolled, all of it already spent
                    // This tests the row just drawn, not the cheapest row in the group, so one
                    // expensive draw ends the whole group.
                    if (candidate.Points > budget + headroom)
                        break;   // the budget is spent
                }

                // Whatever the outcome, the whole group is consumed, so none of its rows is looked
                // at again in this pass.
                i += count;
                continue;
            }

            // Repeated picks of one CR, each one checked against the budget.
            while (!entry.SpentSingle && result.Count < room && entry.Points <= budget + headroom)
            {
                result.Add(Pick(entry));
                budget -= entry.Points;
            }

            i++;
        }

        return result;
    }

    /// <summary>
    /// Replaces the pick at <paramref name="k"/> with cheaper entries whose
    /// points add up to no more than its own, unless it already costs the
    /// minimum.
    /// </summary>
    private static void Split(
        List<EncounterPick> picks, int k, IReadOnlyList<EncounterCreature> list,
        float minPoints, int maxCreatures, int target, IReadOnlyList<float> fractionalMins)
    {
        var pick = picks[k];
        float points = PointsFromCR(pick.CR, fractionalMins);
        // Exact float equality: a pick whose table cost equals minPoints cannot be split any
        // further.
        if (points == minPoints)
            return;

        // The replacements are appended at the end, so the caller's backward index k never lands
        // on a replacement pick.
        picks.RemoveAt(k);
        float left = points;
        foreach (var entry in list)
        {
            if (picks.Count > target || picks.Count >= maxCreatures)
                return;

            // The 0.001 margin keeps an entry that costs the same as the split pick from replacing
            // it one for one.
            while (!entry.SpentSingle && entry.Points <= points - 0.001f && entry.Points <= left
                   && picks.Count < maxCreatures && picks.Count <= target)
            {
                picks.Add(Pick(entry));
                entry.Used = true;
                left -= entry.Points;
            }
        }
    }

    /// <summary>
    /// Fills the list up to <paramref name="target"/>, rolling each group of
    /// one CR at random, from the end of the list backward.
    /// </summary>
    private static void PadOut(
        List<EncounterPick> picks, IReadOnlyList<EncounterCreature> list, int target, Func<int> rand)
    {
        int end = list.Count;
        while (picks.Count < target && end > 0)
        {
            int first = end - 1;
            // Walks back over the rows next to each other that share the last row's CR, forming a
            // group from first to end.
            while (first > 0 && list[first - 1].CR == list[end - 1].CR)
                first--;

            int count = end - first;
            bool allSpent = true;
            bool allSingles = true;
            for (int j = first; j < end; j++)
            {
                allSpent &= list[j].SpentSingle;
                allSingles &= list[j].SingleSpawn;
                list[j].Visited = false;
            }

            if (!allSpent)
            {
                for (int k = 0; picks.Count < target && k < LoopGuard; k++)
                {
                    var candidate = list[rand() % count + first];
                    if (!candidate.SpentSingle)
                    {
                        picks.Add(Pick(candidate));
                        candidate.Used = true;
                    }

                    candidate.Visited = true;
                    // This early stop applies only to groups made entirely of single-spawn rows. A
                    // mixed group runs until the target is reached or the loop guard runs out.
                    if (allSingles && AllVisited(list, first, end))
                        break;   // every single-spawn row of the group drawn
                }
            }

            end = first;
        }
    }

    private static bool AllVisited(IReadOnlyList<EncounterCreature> list, int first, int end)
    {
        for (int i = first; i < end; i++)
            if (!list[i].Visited)
                return false;
        return true;
    }

    /// <summary>
    /// The full spawn list: <see cref="MakeSpawnList"/>, then, while the
    /// list is short of the recommended count, picks split into cheaper
    /// ones and the rest padded out. A pool below the minimum is emptied.
    /// </summary>
    public static List<EncounterPick> BuildSpawnList(
        IReadOnlyList<EncounterCreature> list, ref float pool, float poolActive,
        int maxCreatures, int recCreatures, int numberSpawned, float minPoints,
        Func<int> rand, IReadOnlyList<float> fractionalMins)
    {
        var result = MakeSpawnList(list, pool, poolActive, maxCreatures, numberSpawned, rand);
        int target = recCreatures - numberSpawned;

        // Splitting is tried only when the pool is above the minimum.
        if (result.Count < target && pool > minPoints)
        {
            // Walks from the end backward, and each Split removes one pick and appends others. The
            // k < Count check skips indexes that have moved past the end of the shrinking list.
            for (int k = result.Count - 1; k >= 0 && result.Count < target; k--)
            {
                if (k < result.Count)
                    Split(result, k, list, minPoints, maxCreatures, target, fractionalMins);
            }
        }

        if (result.Count < target)
            PadOut(result, list, target, rand);

        // Only the pool is cleared; the picks built above are returned all the same.
        if (pool < minPoints)
            pool = 0f;

        return result;
    }

    /// <summary>
    /// TSL's spawn list: a wave size drawn by <see cref="TslWaveSize"/>, the
    /// single-spawn entries first, then each grouped entry's guaranteed
    /// count, then random grouped entries until the wave is full.
    /// </summary>
    public static List<EncounterPick> MakeTslSpawnList(
        IReadOnlyList<EncounterCreature> list, int maxCreatures, int recCreatures,
        Func<int> rand)
    {
        var result = new List<EncounterPick>();

        // The wave size is drawn once, before anything else below.
        int remaining = TslWaveSize(maxCreatures, recCreatures, rand);
        if (remaining <= 0)
            return result;

        // The first pass takes the SINGLESPAWN entries and notes whether any
        // grouped entry exists.
        bool allSingles = true;
        foreach (var entry in list)
        {
            if (!entry.SingleSpawn)
            {
                allSingles = false;
                continue;
            }

            result.Add(Pick(entry));
            // Single-spawn entries here ignore Used, unlike the pass in MakeSpawnList.
            if (--remaining == 0)
                return result;
        }

        // A list of nothing but single spawns ends the wave here.
        if (allSingles)
            return result;

        // The grouped entries, up front.
        var grouped = new List<EncounterCreature>();
        foreach (var entry in list)
        {
            if (!entry.SingleSpawn)
                grouped.Add(entry);
        }

        foreach (var entry in grouped)
        {
            for (int k = 0; k < entry.GuaranteedCount; k++)
            {
                result.Add(Pick(entry));
                if (--remaining == 0)
                    return result;
            }
        }

        // The rest are random draws over the grouped rows only.
        while (remaining > 0)
        {
            // The grouped list holds at least one row, because allSingles was false above.
            result.Add(Pick(grouped[rand() % grouped.Count]));
            remaining--;
        }

        return result;
    }

    /// <summary>
    /// TSL's wave size draw:
    /// <c>[RecCreatures, MaxCreatures]</c>, <c>GetRandomNumber(width) + rec</c>.
    /// </summary>
    public static int TslWaveSize(int maxCreatures, int recCreatures, Func<int> rand)
    {
        int width = maxCreatures - recCreatures + 1;
        // A width of 0 means max is one below rec. If max is further below rec, the width goes
        // negative and the modulo can give a size under rec.
        return width == 0 ? recCreatures : rand() % width + recCreatures;
    }

    /// <summary>
    /// Which spawn point the next creature of a wave uses: each point takes
    /// its quota of the pending creatures in turn, wrapping round to the
    /// first.
    /// </summary>
    public static int NextTslSpawnPoint(
        ref int counter, ref int quota, ref int index, int pending, int pointCount)
    {
        // A quota of 0 is taken as not yet set. When pending is below the point count, the quota
        // stays 0 and is worked out again on every call.
        if (quota == 0)
            quota = pending / pointCount;
        // Once a point has used up its quota, the turn passes to the next point, wrapping back to
        // the first after the last.
        if (counter == quota)
        {
            index++;
            counter = 0;
            if (index >= pointCount)
                index = 0;
        }
        counter++;
        return index;
    }

    private static EncounterPick Pick(EncounterCreature entry)
        => new(entry.ResRef, entry.CR, entry.Points);
}
