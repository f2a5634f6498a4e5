namespace Pelbenia.Core.World;

/// <summary>Damage-effect bookkeeping: damage buckets, hand filtering, record totals and the total
/// bonus of a creature's damage effects.</summary>
public static partial class DamageEffects
{
    /// <summary>The number of damage buckets.</summary>
    public const int Buckets = 15;

    /// <summary>Miscellaneous slots (KOTOR).</summary>
    public const int MiscSlots = 36;

    /// <summary>Miscellaneous slots (TSL).</summary>
    public const int MiscSlotsTsl = 108;

    /// <summary>The per-return cap (KOTOR).</summary>
    public const int ReturnCap = 36;

    /// <summary>The per-return cap (TSL).</summary>
    public const int ReturnCapTsl = 108;

    /// <summary>The flat-damage count.</summary>
    public const int MaxFlat = 5;

    /// <summary>Hit mode.</summary>
    public const int ModeHit = 0;

    /// <summary>Score mode.</summary>
    public const int ModeScore = 1;

    /// <summary>No logged total yet.</summary>
    public const int NoTotal = -1;

    /// <summary>Miscellaneous slots for the game (KOTOR or TSL).</summary>
    public static int MiscSlotsFor(bool tsl) => tsl ? MiscSlotsTsl : MiscSlots;

    /// <summary>The bucket of a damage-mask bit: the rounded base-two logarithm of the mask, or -1
    /// for a mask of zero or less and for a result at or past <see cref="Buckets"/>.</summary>
    public static int Bucket(int mask)
    {
        if (mask <= 0)
            return -1;
        // Rounding lets a multi-bit mask map to one bucket. Example: 0x100 gives 8, 3 gives 2
        // (log2 of 3 is about 1.58), and 0x8000 gives 15, which is past the buckets and returns
        // -1.
        var n = (int)Math.Round(Math.Log2(mask), MidpointRounding.ToEven);
        return n < Buckets ? n : -1;
    }

    /// <summary>Whether a hand code applies to a hand: code 0 always, a code equal to the hand,
    /// hand 6 also takes codes 1 and 3, and hand 8 also takes code 7.</summary>
    public static bool HandPasses(int code, int hand) =>
        code == 0 || code == hand || (hand == 6 && (code == 1 || code == 3)) || (hand == 8 && code == 7);

    /// <summary>Whether an effect takes an attack with the hand against the versus creature: its hand
    /// code passes the hand, its race (Ints[2]) is any race or the creature's, and its alignment group
    /// (Ints[4]) is every group or the creature's.</summary>
    public static bool Takes(GameWorld world, Effect effect, int handCode, int hand, GameObject? versus)
    {
        var opponent = versus as CreatureObject;
        int anyRace = world.NumRaces;
        // Without a versus creature the group is -1, so only effects against every group count.
        return HandPasses(handCode, hand)
            && (effect.Ints[2] == anyRace || effect.Ints[2] == (opponent?.Race ?? anyRace))
            && (effect.Ints[4] == 0 || effect.Ints[4] == (opponent is null ? -1 : AlignmentRules.AlignmentGroup(opponent)));
    }

    /// <summary>The hand a damage record is summed for: a set hand outside simulation stays,
    /// otherwise the off-hand argument picks 2 or 1.</summary>
    public static int SumHand(int attackType, bool simulate, bool offHandArgument) =>
        attackType != 0 && !simulate ? attackType : offHandArgument ? 2 : 1;

    /// <summary>A total at or below zero is replaced by the amount, otherwise the amount is added.</summary>
    public static int AddToTotal(int total, int amount) => total <= 0 ? amount : total + amount;

    /// <summary>Adds damage to a slot: a slot below one takes the amount floored at zero, otherwise
    /// the sum floored at one; a negative slot is ignored.</summary>
    public static void AddDamage(int[] list, int slot, int amount)
    {
        // Only negative slots are skipped; a slot at or past the array length throws.
        if (slot < 0)
            return;
        // Example: an empty slot with amount -3 becomes 0; a slot at 5 with amount -10 becomes 1,
        // so a filled slot never drops back to empty.
        list[slot] = list[slot] < 1 ? Math.Max(amount, 0) : Math.Max(list[slot] + amount, 1);
    }

    /// <summary>
    /// The total bonus of the creature's damage effects on one hit: the damage increases and
    /// decreases whose hand code passes the summed hand and whose race and alignment group take
    /// the versus creature. An increase rolls its iprp_damagecost row's dice, times the critical
    /// multiplier on a critical; a decrease takes its amount off. Each part goes to its damage
    /// type's slot of the list and the total to <paramref name="hitTotal"/>; <paramref name="minAdjust"/>
    /// is what the decreases took off, <paramref name="rolled"/> what the increases rolled. Only the
    /// hit mode writes feedback.
    /// </summary>
    public static int TotalBonus(GameWorld world, CreatureObject creature, int mode, bool simulate, GameObject? versus,
        int attackType, bool offHandArgument, bool critical, ref int hitTotal, out int minAdjust, out int rolled,
        List<HitFeedbackLine>? hitFeedback = null, int[]? damageList = null, int specialAttack = -1)
    {
        int hand = SumHand(attackType, simulate, offHandArgument);
        int multiplier = critical ? CombatRules.CriticalMultiplier(world, creature, hand == 2, specialAttack, versus) : 1;
        var rows = world.DamageCostRows;
        minAdjust = rolled = 0;
        bool any = false;
        foreach (var effect in creature.Effects)
        {
            if (effect.Type is not (EffectTypes.DamageIncrease or EffectTypes.DamageDecrease)
                || !Takes(world, effect, effect.Ints[5], hand, versus))
                continue;
            int amount;
            if (effect.Type == EffectTypes.DamageIncrease)
            {
                var row = Row(rows, effect.Ints[0]);
                amount = Roll(world, row.NumDice, row.Die, multiplier);
                rolled += amount;
            }
            else
            {
                // Item penalties store the amount negative, script ones positive.
                amount = -Math.Abs(effect.Ints[0]);
                minAdjust += amount;
            }
            any = true;
            if (damageList is not null)
                AddDamage(damageList, Bucket(DamageTypes.Correct(effect.Ints[1])), amount);
            if (mode == ModeHit)
                hitFeedback?.Add(new HitFeedbackLine($"{(amount < 0 ? "" : "+")}{amount} ({DamageTypes.Word(world.Data.Tlk, effect.Ints[1])})", false));
        }
        int total = rolled + minAdjust;
        if (any)
            hitTotal = AddToTotal(hitTotal, total);
        return total;
    }

    /// <summary>The total bonus without the full overload's extra output value.</summary>
    public static int TotalBonus(GameWorld world, CreatureObject creature, int mode, bool simulate, GameObject? versus,
        int attackType, bool offHandArgument, bool critical, ref int hitTotal, out int minAdjust,
        List<HitFeedbackLine>? hitFeedback = null, int[]? damageList = null, int specialAttack = -1) =>
        TotalBonus(world, creature, mode, simulate, versus, attackType, offHandArgument, critical,
            ref hitTotal, out minAdjust, out _, hitFeedback, damageList, specialAttack);

    private static int Roll(GameWorld world, int dice, int die, int multiplier)
    {
        var result = 0;
        // A die below one gives 0; a dice count or multiplier of zero or less also gives 0 through
        // the empty loops.
        if (die < 1)
            return 0;
        for (var rep = 0; rep < multiplier; rep++)
        {
            for (var i = 0; i < dice; i++)
                result += world.Random.Next(1, die + 1);
        }

        return result;
    }

    private static DamageCostRow Row(DamageCostRow[] rows, int row) =>
        (uint)row < rows.Length ? rows[row] : default;
}

/// <summary>One cost row: a number of dice, the die size and a rank.</summary>
public readonly record struct DamageCostRow(int NumDice, int Die, int Rank);
