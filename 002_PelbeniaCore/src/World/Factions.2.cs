using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Faction reputation: a square matrix seeded from repute.2da or read from a faction file's
/// FactionList and RepList, with every value clamped to 0 through 100.
/// </summary>
public sealed class FactionMatrix
{
    private readonly int[,] _values;

    /// <summary>Seeds from repute.2da, clamped to 0 through 100; missing values are 100.</summary>
    public FactionMatrix(GameData data)
    {
        TwoDATable reputes = data.Get2DA("repute");
        int count = reputes.RowCount;
        _values = new int[count, count];
        for (int i = 0; i < count; i++)
        {
            for (int j = 0; j < count; j++)
            {
                // Column 0 is skipped and read as missing (100), as are columns past the table, so
                // column j lines up with faction j.
                int? value = j >= 1 && j < reputes.Columns.Count ? reputes.GetInt(i, j) : null;
                _values[i, j] = Math.Clamp(value ?? 100, 0, 100);
            }
        }
    }

    public FactionMatrix(int[,] values)
    {
        if (values.GetLength(0) != values.GetLength(1))
        {
            throw new ArgumentException("The faction matrix must be square.", nameof(values));
        }
        // The array is cloned, so later changes to the caller's array do not reach the matrix;
        // values here are not clamped.
        _values = (int[,])values.Clone();
    }

    /// <summary>Builds a matrix from rows; rows shorter than the matrix pad with 100.</summary>
    public static FactionMatrix FromRows(IReadOnlyList<int[]> rows)
    {
        int count = rows.Count;
        int[,] values = new int[count, count];
        for (int i = 0; i < count; i++)
        {
            for (int j = 0; j < count; j++)
            {
                values[i, j] = j < rows[i].Length ? Math.Clamp(rows[i][j], 0, 100) : 100;
            }
        }
        return new FactionMatrix(values);
    }

    public int[][] ToRows()
    {
        int[][] rows = new int[Count][];
        for (int i = 0; i < Count; i++)
        {
            rows[i] = new int[Count];
            for (int j = 0; j < Count; j++)
            {
                rows[i][j] = _values[i, j];
            }
        }
        return rows;
    }

    /// <summary>
    /// Reads a faction file root into a matrix. A root without FactionList gives the seeded matrix
    /// when a table is given; otherwise the faction count is the larger of FactionList's length and
    /// the seeded count. Pairs aimed at faction 0 or out of range are skipped, and an entry missing
    /// one of its fields ends the reputation list.
    /// </summary>
    public static FactionMatrix ReadFac(GffStruct root, TwoDATable? repute = null)
    {
        int seeded = repute?.RowCount ?? 0;
        if (!root.Contains("FactionList") && repute is not null)
        {
            return new FactionMatrix(SeedFromTable(repute, seeded));
        }
        // The count is never below the seeded table's rows, so seeded factions stay addressable
        // even when FactionList is shorter.
        int count = Math.Max(root.GetList("FactionList").Count, seeded);
        int[,] values = repute is not null ? SeedFromTable(repute, count) : Filled(count);
        foreach (GffStruct rep in root.GetList("RepList"))
        {
            // The entry is applied before the completeness check, so the entry that breaks the
            // list still writes its value when its IDs are in range (missing fields read as
            // whatever GetInteger returns).
            bool full = rep.Contains("FactionID1") && rep.Contains("FactionID2") && rep.Contains("FactionRep");
            long from = rep.GetInteger("FactionID1"), to = rep.GetInteger("FactionID2");
            // A target of faction 0 is never set from the file; those cells keep their seeded or
            // 100 values.
            if (from >= 0 && from < count && to >= 1 && to < count)
            {
                values[from, to] = (int)Math.Clamp(rep.GetInteger("FactionRep"), 0, 100);
            }
            if (!full)
            {
                break;
            }
        }
        return new FactionMatrix(values);
    }

    private static int[,] Filled(int count)
    {
        int[,] values = new int[count, count];
        for (int i = 0; i < count; i++)
        {
            for (int j = 0; j < count; j++)
            {
                values[i, j] = 100;
            }
        }
        return values;
    }

    private static int[,] SeedFromTable(TwoDATable table, int count)
    {
        int[,] values = Filled(count);
        int upper = Math.Min(count, table.RowCount), columns = Math.Min(count, table.Columns.Count);
        for (int i = 0; i < upper; i++)
        {
            for (int j = 1; j < columns; j++)
            {
                if (table.GetInt(i, j) is not int value)
                {
                    // The first blank value stops all seeding, so every later cell, in this row
                    // and the rows below, stays at 100.
                    return values; // the reader stops at a blank value
                }
                values[i, j] = Math.Clamp(value, 0, 100);
            }
        }
        return values;
    }

    public int Count => _values.GetLength(0);

    /// <summary>Out-of-range lookups give 50 rather than hostility.</summary>
    public int Get(int from, int to) => (uint)from < (uint)Count && (uint)to < (uint)Count ? _values[from, to] : 50;

    /// <summary>Adds an amount to a reputation score, clamped 0..100.</summary>
    public void Adjust(int target, int source, int amount)
    {
        if (source < 1 || source >= Count || target < 0 || target >= Count || target == source)
        {
            return;
        }
        // With target 0, the new value is based on [0, source] but written to the same cell;
        // otherwise it reads [source, target] and writes the mirrored cell [target, source].
        int current = target == 0 ? _values[target, source] : _values[source, target];
        _values[target, source] = Math.Clamp(current + amount, 0, 100);
    }
}

public static class Factions
{
    /// <summary>
    /// Neutral is a faction index, while Friend and Enemy are reputation thresholds; Hostile1 is
    /// the fallback faction for creatures out of range.
    /// </summary>
    public const int Player = 0, Neutral = 5, Friend = 90, Enemy = 10, Hostile1 = 1;

    /// <summary>Party members share full reputation; otherwise the objects' factions index the matrix.</summary>
    public static int Reputation(GameWorld world, GameObject source, GameObject target)
    {
        if (source == target)
        {
            return 100;
        }
        if (world.IsPartyMember(source) && world.IsPartyMember(target))
        {
            return 100;
        }
        int from = FactionOf(world, source), to = FactionOf(world, target);
        // Two distinct player-faction objects outside the shared party score 50, neutral.
        if (from == Player && to == Player)
        {
            return 50;
        }
        // The player faction as the target reads the player row instead.
        return to == Player ? world.FactionMatrix.Get(Player, from) : world.FactionMatrix.Get(from, to);
    }

    /// <summary>Scores up to Enemy are enemies, from Friend up friends.</summary>
    public static bool IsEnemy(GameWorld world, GameObject source, GameObject target) => Reputation(world, source, target) <= Enemy;

    public static bool IsFriend(GameWorld world, GameObject source, GameObject target) => Reputation(world, source, target) >= Friend;

    public static bool IsNeutral(GameWorld world, GameObject source, GameObject target)
    {
        int score = Reputation(world, source, target);
        return score > Enemy && score < Friend;
    }

    /// <summary>
    /// Faction index for the reputation matrix: the player, the leader and party members are faction 0;
    /// other creatures use their faction, or Hostile1 when it is out of range; doors, placeables,
    /// triggers and encounters use their own faction; anything else is -1.
    /// </summary>
    public static int FactionOf(GameWorld world, GameObject? obj)
    {
        switch (obj)
        {
            case CreatureObject creature:
                if (creature.IsPC)
                {
                    return 0;
                }
                if (ReferenceEquals(creature, world.Leader) || ReferenceEquals(creature, world.Player) || world.IsPartyMember(creature))
                {
                    return 0;
                }
                int faction = creature.Faction;
                // Creature factions outside the matrix become Hostile1, while other object kinds
                // return their faction unchecked, which Get maps to 50 when out of range.
                return (uint)faction < (uint)world.FactionMatrix.Count ? faction : Hostile1;
            case DoorObject door:
                return door.Faction;
            case PlaceableObject placeable:
                return placeable.Faction;
            case TriggerObject trigger:
                return trigger.Faction;
            case EncounterObject encounter:
                return encounter.Faction;
            default:
                return -1;
        }
    }
}
