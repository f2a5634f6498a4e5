using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Records;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Script.RoundCombat;

namespace Pelbenia.Core.World;

public partial class GameWorld
{
    public void DisableHealthRegen(int flag) => Campaign.Party.DisableHealthRegen = flag != 0;

    /// <summary>Tops up party members' hit points. Nothing restores a body below 1 HP.</summary>
    internal void RegenerateHitPoints(CreatureObject creature, uint elapsedMs)
    {
        // A creature at 0 HP or less never regenerates here.
        if (!UsesTslHealthRegen || creature.IsDead || creature.CurrentHitPoints < 1 || !IsPartyMember(creature))
            return;
        if (creature.CurrentHitPoints >= creature.MaxHitPoints || Campaign.Party.DisableHealthRegen)
            return;

        float gained = HealthRegenGain(HealthRegenPerSecond(creature), elapsedMs);
        if (gained == 0f)
            return;

        int points = AccumulateHealthRegen(creature, gained);
        int before = creature.CurrentHitPoints;
        // Floored at 1 and capped at the maximum. For example, 48 of 50 plus a gain of 5 gives 50.
        creature.CurrentHitPoints = Math.Max(1, Math.Min(before + points, creature.MaxHitPoints));
        if (Trace && creature.CurrentHitPoints != before)
            Log($"[trace] {creature}: regenerates {before} → {creature.CurrentHitPoints} HP");
    }

    /// <summary>The hit points an interval of the given milliseconds restores at a per-second rate.</summary>
    public static float HealthRegenGain(double perSecond, uint elapsedMs)
        => (float)((elapsedMs / 1000.0) * perSecond);

    /// <summary>Banks the fractional gain and hands back the whole part.</summary>
    public static int AccumulateHealthRegen(CreatureObject creature, float gain)
    {
        // For example, a banked 0.7 plus a gain of 0.6 returns 1 and keeps 0.3.
        float total = creature.HealthRegenAccumulator + gain;
        float whole = MathF.Floor(total);
        creature.HealthRegenAccumulator = total - whole;
        return (int)whole;
    }

    /// <summary>The hit points regenerated per second: the in- or out-of-combat base, the
    /// Constitution modifier, a skill rank bonus, the regeneration feat and any doubling effects,
    /// divided by "timeperhp".</summary>
    public double HealthRegenPerSecond(CreatureObject creature)
    {
        var rows = HealthRegenTable();
        bool inCombat = creature.InCombat && creature.CombatStateMode != 2;
        double perSecond = Regeneration(rows, inCombat ? "incombathpbase" : "outofcombathpbase");
        perSecond += CharacterRules.Modifier(creature, Ability.Constitution) * Regeneration(rows, "conmodbonus");
        double skillBonus = Regeneration(rows, "SkillRankBons");
        if (skillBonus != 0)
            perSecond += CharacterRules.SkillRank(this, creature,
                creature.Race == (int)Race.Wookiee ? Skill.DamageControl : Skill.DamageControlUnarmed) * skillBonus;
        if (creature.HasFeat(FeatRegenerateVitalityPoints))
            perSecond += 0.5;
        // Each hit point regeneration rate effect doubles the figure.
        foreach (var effect in creature.Effects)
            if (effect.Type == (int)EffectType.ModifyHPRegenerationRate)
                perSecond *= 2;
        // The floor keeps the division finite when timeperhp is missing or zero. A timeperhp of 2
        // halves the rate.
        double interval = Math.Max(Regeneration(rows, "timeperhp"), 0.0001);
        return Math.Max(1.0 / interval, 0.0001) * perSecond;
    }

    private static double Regeneration(TwoDATable? table, string row)
    {
        if (table == null)
            return 0;
        int r = table.FindRow(row);
        return r < 0 ? 0 : table.GetFloat(r, "value") ?? 0;
    }

    /// <summary>
    /// Read as IsTsl || (HealthRegen &amp;&amp; table present).
    /// </summary>
    internal bool UsesTslHealthRegen => IsTsl || TslRules.HealthRegen(Data) && HealthRegenTable() != null;

    internal TwoDATable? HealthRegenTable()
    {
        if (IsTsl)
            return RegenerationTable();
        // The layer can change during the game, so the table is read again when it does.
        var layer = Data.Resources.TslLayer;
        // The table is read again whenever the layer reference changes. A null result is cached as
        // well.
        if (!_tslHealthRegenRead || !ReferenceEquals(layer, _tslHealthRegenLayer))
        {
            _tslHealthRegenRead = true;
            _tslHealthRegenLayer = layer;
            _tslHealthRegen = TslShapedRegeneration(layer, "timeperhp");
        }
        return _tslHealthRegen;
    }

    private TwoDATable? RegenerationTable()
    {
        if (!_regenerationRead)
        {
            // The flag is set before the read, so a failed read is not retried.
            _regenerationRead = true;
            try { _regeneration = Data.Get2DA("regeneration"); }
            catch (Exception e) when (e is FileNotFoundException or KeyNotFoundException or InvalidDataException)
            { /* no engine tables to read; regeneration stays off */ }
        }
        return _regeneration;
    }
}
