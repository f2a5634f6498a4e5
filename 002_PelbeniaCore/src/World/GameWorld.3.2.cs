namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public int NumRaces => _numRaces ??= Data.Get2DA("racialtypes").RowCount;

    public Effect ImmunityEffect(int immunityType)
    {
        var effect = new Effect((int)EffectType.Immunity);
        // The type is clamped to 0 through 33.
        effect.Ints[0] = Math.Clamp(immunityType, 0, 33);
        // NumRaces in Ints[1] means any race, the value IsImmune treats as matching every source.
        effect.Ints[1] = NumRaces;
        effect.Ints[2] = 0; // alignment group any
        return effect;
    }

    /// <summary>Whether a creature is immune to an immunity type from a source: the immunity's type
    /// is 0 (all) or the given type, and the race and alignment group set on the effect narrow it.</summary>
    public bool IsImmune(CreatureObject creature, int immunityType, CreatureObject? versus)
    {
        if (!creature.Effects.Exists(e => e.Type == (int)EffectType.Immunity))
            return false;
        // Without a source, race-specific immunities never match; only any-race ones do.
        int source = versus?.Race ?? NumRaces;
        // The source's alignment group, or -1 when there is no source.
        int group = versus is { } aligned ? AlignmentRules.AlignmentGroup(aligned) : -1;
        int allTypes = NumRaces;
        foreach (var immunity in creature.Effects)
        {
            if (immunity.Type != (int)EffectType.Immunity)
                continue;
            // Type 0 covers every immunity type.
            if (immunity.Ints[0] != 0 && immunity.Ints[0] != immunityType)
                continue;
            if (immunity.Ints[1] != allTypes && immunity.Ints[1] != source)
                continue;
            if (immunity.Ints[2] != 0 && immunity.Ints[2] != group)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>Immunity against the effect's creator.</summary>
    public bool IsImmune(CreatureObject creature, int immunityType, uint creator)
        => IsImmune(creature, immunityType, Get<CreatureObject>(creator));

    /// <summary>The gameeffects.2da row an effect's immunity is read from, or -1 when none applies.</summary>
    public static int GameEffectsRow(Effect effect, bool tsl) => effect.Type switch
    {
        8 => effect.Ints[0] switch
        {
            8 => WatchmanClass,
            7 => 15,
            5 => FeatsTutorial,
            4 => PowersTutorial,
            3 => 21,
            1 => 22,
            6 => PartyPuppetFaction,
            2 => ItemPropertyImmunity,
            19 when tsl => OnHitCostTable,
            18 when tsl => 26,
            _ => -1
        },
        11 => 4,
        14 => 5,
        17 => 6,
        18 => 1,
        19 => 20,
        27 => 9,
        29 => 8,
        34 => OnHitInstantDeath,
        35 => 2,
        37 => 3,
        49 => 7,
        56 => 11,
        93 => 12,
        94 => WatchmanClass,
        95 => 14,
        97 => 15,
        99 => 16,
        100 => 17,
        _ => -1
    };

    /// <summary>Whether a creature is immune to an effect: any immunity type the effect's
    /// gameeffects row lists that the creature is immune to, recursing through the effect's
    /// children.</summary>
    public bool IsImmuneToEffect(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature || !creature.Effects.Exists(e => e.Type == (int)EffectType.Immunity))
            return false;
        // These two types are not looked up themselves, but their children still are.
        if (effect.Type != TslXpTableMaxRow && effect.Type != 40)
        {
            int row = GameEffectsRow(effect, TslRules.Powers(Data));
            if (row >= 0)
            {
                var immunities = Data.Get2DA("gameeffects");
                int all = immunities.ColumnIndex("all");
                // Immunity types 0 to 32 are read from consecutive columns starting at "all".
                if (all >= 0 && row < immunities.RowCount)
                    for (int type = 0; type <= 32; type++)
                        if ((immunities.GetInt(row, all + type) ?? 0) != 0 && IsImmune(creature, type, (CreatureObject?)null))
                        {
                            // The creator of the effect, not its caster.
                            ImmunityFeedback(ImmunityTypes.Feedback(type), creature, effect.Creator);
                            return true;
                        }
            }
        }
        // The first child or grandchild found immune reports its feedback and ends the search.
        return effect.Child1 is { } first && IsImmuneToEffect(creature, first)
            || effect.Child2 is { } second && IsImmuneToEffect(creature, second);
    }

    internal void ImmunityFeedback(int message, GameObject target, uint creator)
    {
        var caster = Get(creator);
        if (Trace)
            Log($"[trace] immune: {target} refuses an effect from {caster?.ToString() ?? "nobody"}" +
                (message != 0 ? $" (feedback 0x{message:x})" : ""));
        string? feedback = ImmunityTypes.FeedbackLine(Data.Tlk, message, target.Name);
        if (feedback == null)
            return;
        bool combat = ImmunityTypes.IsCombatFeedback(message);
        // Delivered to the creator when it is a creature, and to the target.
        if (caster is CreatureObject creatureCaster)
            SendFeedback(creatureCaster, feedback, handleMessage: combat);
        SendFeedback(target, feedback, handleMessage: combat);
    }

    internal void HitFeedback(int message, CreatureObject attacker, GameObject target)
    {
        string? feedback = ImmunityTypes.FeedbackLine(Data.Tlk, message, target.Name);
        if (feedback == null)
            return;
        bool combat = ImmunityTypes.IsCombatFeedback(message);
        SendFeedback(target, feedback, handleMessage: combat);
        SendFeedback(attacker, feedback, handleMessage: combat);
    }
}
