namespace Pelbenia.Core.World;

/// <summary>One line of a hit's damage feedback; Combat marks a combat line. Text may be null.</summary>
public readonly record struct HitFeedbackLine(string? Text, bool Combat);

/// <summary>One damage cost row: the number of dice, the die size and the rank.</summary>
public readonly record struct DamageCostRow(int NumDice, int Die, int Rank);

/// <summary>The damage type mask bits.</summary>
public static class DamageTypes
{
    public const int Bludgeoning = 1;
    public const int Piercing = 2;
    public const int Slashing = 4;
    public const int Universal = 8;
    public const int Acid = 16;
    public const int Cold = 32;
    public const int LightSide = 64;
    public const int Electrical = 128;
    public const int Fire = 256;
    public const int DarkSide = 512;
    public const int Sonic = 1024;
    public const int Ion = 2048;
    public const int Blaster = 4096;
    public const int Poison = 8192;
    /// <summary>
    /// 16391 is 16384 plus Bludgeoning, Piercing and Slashing (1 + 2 + 4); it lies outside Max, so
    /// Correct turns it into Universal.
    /// </summary>
    public const int Physical = 16391;
    public const int Max = 8192;

    /// <summary>The fifteen type bits, lowest-first.</summary>
    public const int Slots = 15;

    /// <summary>Arguments outside the defined masks become universal damage.</summary>
    public static int Correct(int type) => type is >= 0 and <= Max ? type : Universal;

    /// <summary>
    /// The feedback word for a mask: bludgeoning, piercing or slashing damage words as bludgeoning,
    /// then universal, then each of acid through blaster by its lowest bit, then poison. Any other
    /// mask words as empty.
    /// </summary>
    public static string Word(Pelbenia.Core.Formats.Tlk.TlkFile tlk, int mask)
    {
        uint strref;
        // Physical bits take precedence, so a mask of Slashing | Fire words as bludgeoning.
        if ((mask & (Bludgeoning | Piercing | Slashing)) != 0)
        {
            strref = 1423;
        }
        else if ((mask & Universal) != 0)
        {
            strref = 1422;
        }
        else if ((mask & 0x1FF0) != 0)
        {
            // 0x1FF0 covers Acid (16) through Blaster (4096); the lowest bit picks the word. For
            // example, Cold (bit 5) gives 1440 + 5 - 4 = 1441.
            strref = 1440u + (uint)System.Numerics.BitOperations.TrailingZeroCount(mask & 0x1FF0) - 4;
        }
        else if ((mask & Poison) != 0)
        {
            strref = 41902;
        }
        else
        {
            return "";
        }
        // The <CUSTOM0> token is removed from the text, ordinal-matched.
        return tlk.GetString(strref).Replace("<CUSTOM0>", "", System.StringComparison.Ordinal);
    }
}

/// <summary>
/// Damage bonus helpers: bucket lookup, hand filters, running totals and the damage list.
/// </summary>
public static partial class DamageEffects
{
    /// <summary>The fifteen bonus slots in type-mask order.</summary>
    public const int Buckets = 15;

    public const int MiscSlots = 36;

    public const int MiscSlotsTsl = 108;

    public const int ReturnCap = 36;

    public const int ReturnCapTsl = 108;

    public const int MaxFlat = 5;

    /// <summary>Mode 0, a roll for damage.</summary>
    public const int ModeHit = 0;

    /// <summary>Mode 1, the score.</summary>
    public const int ModeScore = 1;

    /// <summary>A total still at the sentinel.</summary>
    public const int NoTotal = -1;

    public static int MiscSlotsFor(bool tsl) => tsl ? MiscSlotsTsl : MiscSlots;

    /// <summary>The bucket of a mask: its rounded base-2 logarithm, or -1 outside the buckets.</summary>
    public static int Bucket(int mask)
    {
        if (mask <= 0)
        {
            return -1;
        }
        // Masks between powers of two round to the nearer bucket: 3 is log2 1.58, giving 2, and 12
        // gives 4 (log2 3.58). Bucket 15 and above (masks from about 23171) give -1.
        int exponent = (int)System.Math.Round(System.Math.Log2(mask), System.MidpointRounding.ToEven);
        return exponent >= Buckets ? -1 : exponent;
    }

    /// <summary>
    /// Code 0 passes any hand. Hand 6 also accepts codes 1 and 3, and hand 8 accepts code 7.
    /// </summary>
    public static bool HandPasses(int code, int hand) => code == 0 || code == hand || (hand == 6 && code is 1 or 3) || (hand == 8 && code == 7);

    /// <summary>
    /// The hand a sum filters by: no attack type or a simulated one counts as one, or as two with an
    /// off-hand argument.
    /// </summary>
    public static int SumHand(int attackType, bool simulate, bool offHandArgument)
    {
        if (attackType == 0 || simulate)
        {
            return offHandArgument ? 2 : 1;
        }
        return attackType;
    }

    /// <summary>
    /// One source's contribution to the hit's running total: a total not yet above zero is replaced
    /// outright, otherwise the amount is added.
    /// </summary>
    public static int AddToTotal(int total, int amount) => total <= 0 ? amount : total + amount;

    /// <summary>
    /// Adds an amount to a damage list slot: an empty slot takes the amount (not below zero), a filled
    /// slot keeps at least one. A negative slot is ignored.
    /// </summary>
    public static void AddDamage(int[] list, int slot, int amount)
    {
        if (slot < 0)
        {
            return;
        }
        // An empty slot (below 1) takes the amount floored at 0; a filled slot never drops below
        // 1. For example, 5 plus -9 gives 1, and 0 plus -9 gives 0.
        list[slot] = list[slot] < 1 ? System.Math.Max(amount, 0) : System.Math.Max(list[slot] + amount, 1);
    }

    public static int TotalBonus(
        GameWorld world,
        CreatureObject creature,
        int mode,
        bool simulate,
        GameObject? versus,
        int attackType,
        bool offHandArgument,
        bool critical,
        ref int hitTotal,
        out int minAdjust,
        System.Collections.Generic.List<HitFeedbackLine>? hitFeedback = null,
        int[]? damageList = null,
        int specialAttack = -1)
        => TotalBonus(world, creature, mode, simulate, versus, attackType, offHandArgument, critical, ref hitTotal, out minAdjust, out _, hitFeedback, damageList, specialAttack);

    private static int Roll(GameWorld world, int dice, int die, int multiplier)
    {
        int total = 0;
        // A die below 1 rolls nothing; a multiplier or dice count of zero or less also gives 0.
        if (die < 1)
        {
            return 0;
        }
        for (int i = 0; i < multiplier; i++)
        {
            for (int j = 0; j < dice; j++)
            {
                // Random.Next's upper bound is exclusive, so each roll is 1 through die.
                total += world.Random.Next(1, die + 1);
            }
        }
        return total;
    }

    private static DamageCostRow Row(DamageCostRow[] rows, int row)
    {
        if (row < 0 || row >= rows.Length)
        {
            // An out-of-range row gives an all-zero row (no dice), so Roll on it returns 0.
            return default;
        }
        return rows[row];
    }
}
