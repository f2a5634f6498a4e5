/*
 * Handles status effects for creatures. Each on-apply handler opens with the immunity gate in
 * Refuses, whose feedback reaches only the party leader. The handlers then either refuse the
 * effect by returning false or attach derived child effects and set flags on the creature
 * (Poisoned, Silenced, VisionFlags, the _invisibleCreatures set). Poison ticks once when applied
 * and afterwards through UpdatePoison. Ability effects are summed into creature.AbilityEffects,
 * and any change in maximum hit or Force points is pushed into the creature. Blindness and poison
 * are re-run with _restoring set to the effect, so the handlers can tell a restore from a fresh
 * application. The file also orders effect icons and computes TSL Force regeneration.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    internal void ImmunityFeedback(int message, GameObject target, uint creator)
    {
        // Get may return null for an unknown creator; the trace then prints "nobody" and only the
        // target is offered the line.
        var source = Get(creator);
        // A message of 0 carries no feedback code, so the hex suffix is left off.
        if (Trace) Log($"[trace] immune: {target} refuses an effect from {(source?.ToString() ?? "nobody")}" +
            (message != 0 ? $" (feedback 0x{message:x})" : ""));

        // A null line means the message has no text, and nothing is sent to anyone.
        var line = ImmunityTypes.FeedbackLine(Data.Tlk, message, target.Name!);
        if (line is null) return;
        var combat = ImmunityTypes.IsCombatFeedback(message);

        // Only a creature source is offered the line; any other kind of source gets nothing. Both
        // sends still go through SendFeedback's leader check, so at most the leader sees it.
        if (source is CreatureObject sourceCreature) SendFeedback(sourceCreature, line, combat);
        SendFeedback(target, line, combat);
    }

    /// <summary>
    /// A hit's feedback to the target and the attacker; as everywhere, only the party leader
    /// receives it.
    /// </summary>
    internal void HitFeedback(int message, CreatureObject attacker, GameObject target)
    {
        var line = ImmunityTypes.FeedbackLine(Data.Tlk, message, target.Name!);
        if (line is null) return;
        var combat = ImmunityTypes.IsCombatFeedback(message);
        SendFeedback(target, line, combat);
        SendFeedback(attacker, line, combat);
    }

    /// <summary>
    /// Feedback to one recipient, which reaches only the party leader: a combat log line for
    /// combat messages, floating text and the log otherwise.
    /// </summary>
    internal void SendFeedback(GameObject recipient, string line, bool combat = false)
    {
        // Reference equality with Leader: every other recipient, including other party members, is
        // dropped silently.
        if (!ReferenceEquals(recipient, Leader)) return;
        if (combat) CombatFeedback(line); else Feedback(line);
    }

    /// <summary>Plain text to one recipient, leader-gated.</summary>
    internal void SendFeedbackLine(GameObject recipient, string line) =>
        SendFeedback(recipient, line);

    /// <summary>The immunity gate every on-apply handler opens with.</summary>
    private bool Refuses(GameObject target, Effect effect, int immunityType, int feedback = 0)
    {
        // A non-creature target is never refused. The creator is passed to IsImmune, so the result
        // can depend on who made the effect. A true return means the caller must reject the
        // effect, and the feedback has already been sent.
        if (target is not CreatureObject creature || !IsImmune(creature, immunityType, effect.Creator)) return false;
        ImmunityFeedback(feedback, creature, effect.Creator);
        return true;
    }

    /// <summary>The immunity types an item property suppresses — item_properties.2da mapping.</summary>
    public static IEnumerable<int> ItemPropertyImmunities(ItemProperty property) => property.Property switch
    {
        ItemPropertyImmunity => property.Subtype switch
        {
            0 => [ImmunityTypes.SneakAttack],
            1 => [ImmunityTypes.NegativeLevel, ImmunityTypes.AbilityDecrease],
            2 => [ImmunityTypes.MindSpells],
            3 => [ImmunityTypes.Poison],
            4 => [ImmunityTypes.Disease],
            5 => [ImmunityTypes.Fear],
            6 => [ImmunityTypes.Knockdown],
            7 => [ImmunityTypes.Paralysis],
            8 => [ImmunityTypes.CriticalHit],
            9 => [ImmunityTypes.Death],
            _ => [],
        },
        ItemPropertyFreedomOfMovement => [ImmunityTypes.Paralysis, ImmunityTypes.Slow, ImmunityTypes.Entangle, ImmunityTypes.MovementSpeedDecrease],
        _ => [],
    };

    // --- Application ---------------------------------------------------------------------------

    private bool ApplyEntangle(GameObject target, Effect effect)
    {
        // Non-creatures accept the effect with no change, so it is not reported as refused.
        if (target is not CreatureObject creature) return true;
        // Refuses runs first, so an immune target gets the feedback code 144 line. A plot creature
        // that is not immune is refused silently.
        if (Refuses(creature, effect, ImmunityTypes.Entangle, 144) || creature.Plot) return false;
        ClearAllActions(creature);
        // Ints[2] is set to NumRaces, the value this file also uses as the every-race marker for
        // invisibility.
        var attack = DerivedEffect(effect, EffectTypes.AttackDecrease, 2, 0);
        attack.Ints[2] = NumRaces;
        ApplyCore(creature, attack);
        // From the way PoisonTick calls DerivedEffect, the two numbers become Ints[0] and Ints[1],
        // so this lowers ability 1 by 4 for as long as the entangle lasts.
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.AbilityDecrease, 1, 4));
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.AiRestriction, -3, 0));
        return true;
    }

    private bool ApplyPoison(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // && binds tighter than ||, so the hit-point test applies only to party members at below 1
        // HP (downed). A creature already marked Poisoned also rejects a second poison; only one
        // poison runs at a time.
        if (creature.Plot || creature.IsDead || creature.CurrentHitPoints < 1 && IsPartyMember(creature) || creature.Poisoned)
            return RemovePoisonLink(creature, effect);
        // Immunity is checked only after the plot, dead, downed and already-poisoned cases, so
        // those cases send no immunity feedback.
        if (Refuses(creature, effect, ImmunityTypes.Poison, 62)) return RemovePoisonLink(creature, effect);

        // A restored poison only marks the creature again.
        if (ReferenceEquals(effect, _restoring))
        {
            // On restore there is no save, no combat-log line and no first tick. The creature gets
            // the poison visual again and its Poisoned marker and PoisonEffectId back.
            var restoredVisual = new Effect(EffectTypes.Visual) { Creator = effect.Creator };
            restoredVisual.Ints[0] = PoisonVisual;
            ApplyEffect(creature, restoredVisual, EffectDuration.Instant, 0f, false);
            creature.Poisoned = true;
            creature.PoisonEffectId = effect.Id;
            // Without the feature, K1 clears the row, duration and period in Ints and sets both
            // timestamps to negative infinity. The restored effect then carries none of its
            // running state.
            if (!IsTsl && !Data.Features.PoisonSurvivesReload)
            {
                Array.Clear(effect.Ints);
                effect.AppliedAt = double.NegativeInfinity;
                effect.LastTickAt = double.NegativeInfinity;
            }
            return true;
        }

        // AppliedAt is the start that UpdatePoison measures the total duration from.
        effect.AppliedAt = Time;
        var table = Data.Get2DA("poison");
        int row = effect.Ints[0];
        // A row with no dc_save value gives a DC of 0.
        int dc = table.GetInt(row, "dc_save").GetValueOrDefault();
        int save = SavingThrows.Roll(this, creature, 1, dc, 12, Get<CreatureObject>(effect.Creator), effect.SpellId, ModRuleTerms.SaveSource.Poison);
        // Any nonzero save result ends the poison. Only a result of 1 on one of the two named
        // spells also shows a ForceResisted effect pointing back at the creator.
        if (save != 0)
        {
            if (save == 1 && effect.SpellId is AfflictionSpell or PlagueSpell)
            {
                var resisted = new Effect(EffectTypes.ForceResisted) { Creator = effect.Creator, SpellId = effect.SpellId };
                resisted.Objects[0] = effect.Creator;
                ApplyEffect(creature, resisted, EffectDuration.Instant, 0f, false);
            }
            return RemovePoisonLink(creature, effect);
        }

        var leader = Leader;
        // The combat-log line needs four things: the leader is in the same area, the victim is the
        // leader or a party member, the victim is within range, and the distance is compared
        // squared to avoid a square root.
        if (leader is not null && leader.AreaId == creature.AreaId
            && (ReferenceEquals(leader, creature) || IsPartyMember(creature))
            && Vector3.DistanceSquared(leader.Position, creature.Position) <= CombatLogRangeSquared)
        {
            var nameRef = table.GetInt(row, "name");
            // A row with no name leaves <CUSTOM1> as an empty string in the logged line.
            string name = nameRef.HasValue ? Data.Tlk.GetString((uint)nameRef.Value) : "";
            CombatFeedback(Data.Tlk.GetString(PoisonedStrRef)
                .Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", name, StringComparison.Ordinal), false);
        }
        PlaySoundSet(creature, PoisonedSoundSet, SoundSetSource.Server, null);

        // Duration goes in Ints[5] and period in Ints[6]. UpdatePoison multiplies both by 1000, so
        // the table gives them in seconds.
        effect.Ints[5] = table.GetInt(row, "duration").GetValueOrDefault();
        effect.Ints[6] = table.GetInt(row, "period").GetValueOrDefault();
        // The first tick happens at once on application. If it kills the creature, the effect is
        // reported as not applied.
        PoisonTick(creature, effect);
        if (creature.IsDead) return false;

        // The 30000-second duration only keeps the effect alive. The actual end is the Ints[5]
        // check in UpdatePoison.
        effect.DurationType = EffectDuration.Temporary;
        effect.Duration = 30000f;
        var visual = new Effect(EffectTypes.Visual) { Creator = effect.Creator };
        visual.Ints[0] = PoisonVisual;
        ApplyEffect(creature, visual, EffectDuration.Instant, 0f, false);
        creature.Poisoned = true;
        creature.PoisonEffectId = effect.Id;
        return true;
    }

    private bool RemovePoisonLink(CreatureObject creature, Effect effect)
    {
        // Only the id is captured, so the queued removal looks the effect up again when it runs
        // rather than holding the instance.
        long id = effect.Id;
        _deferred.Enqueue(() => RemoveEffect(creature, id));
        return false;
    }

    private void UpdatePoison(CreatureObject creature)
    {
        Effect? poison = null;
        // Only the effect whose id matches PoisonEffectId counts. If it is gone, the Poisoned
        // marker is cleared.
        foreach (var effect in creature.Effects)
        {
            if (effect.Type == EffectTypes.Poison && effect.Id == creature.PoisonEffectId)
            {
                poison = effect;
                break;
            }
        }
        if (poison is null)
        {
            creature.Poisoned = false;
            return;
        }
        // End check: AppliedAt plus the duration in milliseconds, rounded through
        // ReferenceFrameGrid. For example, a duration of 10 gives 10000 ms after AppliedAt.
        if (ReferenceFrameGrid.Reached(Time, poison.AppliedAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(poison.Ints[5] * 1000L))))
        {
            RemoveEffect(creature, poison.Id);
            return;
        }
        // The next tick is due one period after the last tick, with the same grid rounding as the
        // end check.
        double due = poison.LastTickAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(poison.Ints[6] * 1000L));
        if (ReferenceFrameGrid.Reached(Time, due))
        {
            // CarriedTickTime is computed before the tick because PoisonTick sets LastTickAt to
            // Time. The assignment below then overwrites that with the carried value.
            double carried = CarriedTickTime(due);
            // During dialog no tick is dealt. The duration grows by one period instead, so a
            // 10-second poison with a 2-second period becomes 12 and no tick is lost.
            if (DialogState) poison.Ints[5] += poison.Ints[6];
            else PoisonTick(creature, poison);
            poison.LastTickAt = carried;
        }
    }

    private void PoisonTick(CreatureObject creature, Effect poison)
    {
        poison.LastTickAt = Time;
        var table = Data.Get2DA("poison");
        int row = poison.Ints[0];
        // Position.X holds the tick counter, starting at 1. The first tick reads 1 and leaves 2,
        // the second reads 2 and leaves 3.
        int tick = Math.Max(1, (int)poison.Position.X);
        var position = poison.Position;
        position.X = tick + 1;
        poison.Position = position;

        int hitPoints = table.GetInt(row, "dam_hp").GetValueOrDefault();
        if (hitPoints > 0)
        {
            if (Trace) Log($"[trace] {creature}: poison tick {tick}: {hitPoints}");
            var damage = new Effect(EffectTypes.Damage) { Creator = poison.Creator };
            damage.Ints[0] = hitPoints;
            damage.Ints[1] = PoisonDamageType;
            // Each tick's damage is a separate instant Damage effect from the poison's creator. If
            // it kills the creature, the tick stops before any Force drain or ability loss.
            damage.Ints[7] = 1;
            ApplyEffect(creature, damage, EffectDuration.Instant, 0f, false);
            if (creature.IsDead) return;
        }

        int forcePoints = table.GetInt(row, "dam_fp").GetValueOrDefault();
        if (forcePoints > 0)
        {
            var drain = new Effect(EffectTypes.DamageForcePoints) { Creator = poison.Creator, SpellId = poison.SpellId };
            drain.Ints[0] = forcePoints;
            ApplyEffect(creature, drain, EffectDuration.Instant, 0f, false);
        }

        // Time left in the poison at this tick. For example, duration 20, period 6 and tick 3 give
        // 20 − 2·6 = 8, and no ability loss is applied once this reaches 0 or less.
        int remaining = table.GetInt(row, "duration").GetValueOrDefault() - (tick - 1) * table.GetInt(row, "period").GetValueOrDefault();
        if (remaining <= 0) return;
        for (int ability = 0; ability < PoisonAbilityColumns.Length; ability++)
        {
            int amount = table.GetInt(row, PoisonAbilityColumns[ability]).GetValueOrDefault();
            if (amount <= 0) continue;
            // The ability loss grows with the tick count: an amount of 2 gives 2, then 4, then 6.
            // Each tick replaces the earlier decrease for that ability instead of stacking, and
            // the new one lasts for the remaining time.
            var decrease = DerivedEffect(poison, EffectTypes.AbilityDecrease, ability, amount * tick);
            decrease.DurationType = EffectDuration.Temporary;
            decrease.Duration = remaining;
            // The match is by spell id and ability, so a decrease from another effect with the
            // same SpellId on that ability is removed as well.
            RemoveAbilityDecreases(creature, poison.SpellId, ability);
            ApplyCore(creature, decrease);
        }
    }

    private void RemoveAbilityDecreases(CreatureObject creature, int spell, int ability)
    {
        for (int i = 0; i < creature.Effects.Count; i++)
        {
            var effect = creature.Effects[i];
            // Only AbilityDecrease effects with this spell id and ability index in Ints[0] match.
            if (effect.Type == EffectTypes.AbilityDecrease && effect.SpellId == spell && effect.Ints[0] == ability)
                RemoveEffectCore(creature, effect);
        }
    }

    private void UpdateAbilityEffects(CreatureObject creature, Effect changed)
    {
        // Hit and Force points are not adjusted while CarriedEquipment is set, or during a restore
        // whose points are already included.
        bool counts = (_restoring is null || !_restoringPointsIncluded) && !CarriedEquipment;
        // Ability index 2 drives maximum hit points, and indexes 4 and 5 drive maximum Force
        // points. The maxima are read before and after the re-sum to get the change.
        bool constitution = changed.Ints[0] == 2 && counts;
        bool forceAbility = changed.Ints[0] is 4 or 5 && counts;
        int hitPointsBefore = constitution ? LevelRules.MaxHitPoints(Data, creature) : 0;
        int forcePointsBefore = forceAbility ? LevelRules.MaxForcePoints(Data, creature) : 0;
        bool wasDead = creature.IsDead;
        bool wasDowned = IsDowned(creature);
        // The sums are rebuilt from every effect each time, not adjusted by the changed effect
        // alone.
        SumAbilityEffects(creature.Effects, id => Get(id) is ItemObject, creature.AbilityEffects);

        // Example: a maximum of 50 before and 44 after gives −6, taken from both maximum and
        // current hit points. Current hit points are left alone once DeathApplied is set.
        int hitPoints = constitution ? LevelRules.MaxHitPoints(Data, creature) - hitPointsBefore : 0;
        if (hitPoints != 0)
        {
            creature.MaxHitPoints += hitPoints;
            if (!creature.DeathApplied) creature.CurrentHitPoints += hitPoints;
            if (Trace) Log($"[trace] {creature}: CON change, hit points {hitPoints:+0;-0} ({creature.CurrentHitPoints}/{creature.MaxHitPoints})");
            // A loss that newly kills the creature or newly downs a party member queues a Death
            // effect through Defer. The effect is not applied inline.
            if (!wasDead && creature.IsDead || !wasDowned && IsDowned(creature))
            {
                var death = new Effect(EffectTypes.Death) { Creator = changed.Creator };
                death.Ints[1] = 1;
                Defer(() => ApplyEffect(creature, death, EffectDuration.Instant, 0f, false));
            }
        }

        int forcePoints = forceAbility ? LevelRules.MaxForcePoints(Data, creature) - forcePointsBefore : 0;
        if (forcePoints != 0)
        {
            creature.MaxForcePoints += forcePoints;
            // Current Force points move by the same amount as the maximum.
            creature.CurrentForcePoints += forcePoints;
        }
    }

    /// <summary>
    /// While set, UpdateAbilityEffects leaves maximum and current points alone.
    /// </summary>
    internal bool CarriedEquipment { get; set; }

    /// <summary>
    /// The maximum hit and Force points the creature owes to ability effects that end with the
    /// module; the creature's ability sums are left as they were.
    /// </summary>
    internal (int, int) AbilityPointsNotCarried(CreatureObject creature)
    {
        // Returns (0, 0) without any work unless some effect that ends with the module touches
        // ability 2, 4 or 5.
        if (!creature.Effects.Exists(e => EndsWithTheModule(creature, e) && e.Ints[0] is 2 or 4 or 5)) return default;
        int hitPoints = LevelRules.MaxHitPoints(Data, creature);
        int forcePoints = LevelRules.MaxForcePoints(Data, creature);
        // The live sums are copied before being recomputed from the kept effects only. They are
        // copied back afterwards, so the caller sees no change.
        var saved = (int[])creature.AbilityEffects.Clone();
        SumAbilityEffects(creature.Effects.FindAll(e => !EndsWithTheModule(creature, e)), id => Get(id) is ItemObject, creature.AbilityEffects);
        // The result is the maximum with every effect minus the maximum with only the kept ones. A
        // +2 that ends with the module and is worth 10 hit points gives 10.
        hitPoints -= LevelRules.MaxHitPoints(Data, creature);
        forcePoints -= LevelRules.MaxForcePoints(Data, creature);
        saved.CopyTo(creature.AbilityEffects, 0);
        return (hitPoints, forcePoints);
    }

    private static bool EndsWithTheModule(CreatureObject creature, Effect effect) =>
        (effect.Type == EffectTypes.AbilityIncrease || effect.Type == EffectTypes.AbilityDecrease)
        && !CarriedEffect.Kept(effect) && effect.DurationType != EffectDuration.Equipped
        && !creature.Effects.Exists(e => e.Id == effect.Id
            && (e.Type == EffectTypes.LightSideMastery || e.Type == EffectTypes.DarkSideMastery));

    private bool IsDowned(CreatureObject creature) => creature.CurrentHitPoints < 1 && IsPartyMember(creature);

    /// <summary>
    /// Each ability's net effect bonus: increases capped at 20, decreases at 30.
    /// </summary>
    internal static void SumAbilityEffects(IReadOnlyList<Effect> effects, Func<uint, bool> isItem, int[] into)
    {
        for (int ability = 0; ability < into.Length; ability++)
        {
            // The caps apply per ability after grouping. Increases of 25 and decreases of 10 give
            // 20 − 10 = 10.
            int increase = Math.Min(20, AbilitySide(effects, isItem, EffectTypes.AbilityIncrease, ability));
            int decrease = Math.Min(30, AbilitySide(effects, isItem, EffectTypes.AbilityDecrease, ability));
            into[ability] = increase - decrease;
        }
    }

    /// <summary>
    /// One side of an ability's sum: effects from neither an item nor a spell add up; those of
    /// one item or one spell keep their largest, except decreases, which add up.
    /// </summary>
    private static int AbilitySide(IReadOnlyList<Effect> effects, Func<uint, bool> isItem, int type, int ability)
    {
        int sum = 0;
        Dictionary<(bool, long), int>? stacked = null;
        foreach (var effect in effects)
        {
            if (effect.Type != type || effect.Ints[0] != ability) continue;
            int amount = effect.Ints[1];
            bool item = isItem(effect.Creator);
            // Effects with no item creator and a SpellId of −1 always add up.
            if (!item && effect.SpellId == -1)
            {
                sum += amount;
                continue;
            }
            stacked ??= new();
            // The bool in the key keeps an item's object id from colliding with a spell id that
            // has the same number.
            var key = item ? (true, (long)effect.Creator) : (false, (long)effect.SpellId);
            // Within one item or spell, increases keep the largest value and decreases add up. A
            // spell giving +2 and +4 counts 4, while an item giving −2 and −3 counts 5.
            stacked[key] = !stacked.TryGetValue(key, out var previous) ? amount
                : type == EffectTypes.AbilityDecrease ? previous + amount : Math.Max(previous, amount);
        }
        if (stacked is not null)
            foreach (var value in stacked.Values) sum += value;
        return sum;
    }

    private bool ApplyIcon(GameObject target, Effect effect)
    {
        // Instant effects cannot carry an icon, and non-creatures are refused.
        if (target is not CreatureObject creature || effect.DurationType == EffectDuration.Instant) return false;
        // The icon id is the low 16 bits of Ints[0]. An icon that is already shown is accepted
        // without adding a duplicate.
        int icon = (short)effect.Ints[0];
        if (creature.Presentation.EffectIcons.Contains(icon)) return true;
        var table = Data.Get2DA("effecticon");
        // The row must exist, have an IconResRef and a Priority. If the table has a NameStrRef
        // column, Good and NameStrRef must also be set.
        if (icon < 0 || icon >= table.RowCount || table.GetString(icon, "IconResRef") is null
            || table.GetInt(icon, "Priority") is not int priority) return false;
        if (table.ColumnIndex("NameStrRef") >= 0
            && (table.GetInt(icon, "Good") is null || table.GetInt(icon, "NameStrRef") is null)) return false;
        var icons = creature.Presentation.EffectIcons;
        int index = 0;
        while (index < icons.Count && table.GetInt(icons[index], "Priority").GetValueOrDefault() <= priority) index++;
        icons.Insert(index, icon);
        // The version counter is bumped on every change to the list, here and in RemoveIcon.
        creature.Presentation.EffectIconsVersion++;
        return true;
    }

    private static void RemoveIcon(CreatureObject creature, Effect effect)
    {
        // The icon stays shown while any Icon effect in the list has the same low byte of Ints[0].
        foreach (var other in creature.Effects)
            if (other.Type == EffectTypes.Icon && (byte)other.Ints[0] == (byte)effect.Ints[0]) return;
        if (creature.Presentation.EffectIcons.Remove((short)effect.Ints[0]))
            creature.Presentation.EffectIconsVersion++;
    }

    /// <summary>The Force rating of the room at a position, 0 outside rated rooms.</summary>
    public int RoomForceRating(Vector3 position)
    {
        // Returns 0 when no ratings are loaded, there is no walkmesh, no room lies under the
        // position, or the room has no rating.
        if (RoomForceRatings.Count == 0 || Walkmesh?.RoomAt(position) is not { } room) return 0;
        return RoomForceRatings.TryGetValue(room, out var rating) ? rating : 0;
    }

    // --- Force regeneration --------------------------------------------------------------------

    /// <summary>Whether this build regenerates Force from the TSL table, not the flat K1 default.</summary>
    internal bool UsesTslForceRegen => IsTsl || TslRules.ForceEconomy(Data) && ForceRegenTableTsl() is not null;

    /// <summary>The TSL regeneration table — the build's own for TSL; otherwise the workspace's
    /// or the loaded TSL layer's base 2DA, read once per layer.</summary>
    internal Pelbenia.Core.Formats.TwoDA.TwoDATable? ForceRegenTableTsl()
    {
        // A TSL build uses its own table. Otherwise the result is cached per TSL layer instance,
        // and _tslForceRegenRead lets a null result be cached too.
        if (IsTsl) return RegenerationTable();
        var layer = Data.Resources.TslLayer;
        if (!_tslForceRegenRead || !ReferenceEquals(layer, _tslForceRegenLayer))
        {
            _tslForceRegenRead = true;
            _tslForceRegenLayer = layer;
            _tslForceRegen = TslShapedRegeneration(layer, FpRegenTimeRow);
        }
        return _tslForceRegen;
    }

    private Pelbenia.Core.Formats.TwoDA.TwoDATable? TslShapedRegeneration(Pelbenia.Core.Resources.TslLayer? layer, string row)
    {
        var workspace = RegenerationTable();
        // The workspace table wins whenever it has the regeneration-time row.
        if (workspace is not null && workspace.FindRow(row) >= 0) return workspace;
        var bytes = layer?.BaseData.TryRead(new("regeneration", Pelbenia.Core.Resources.ResourceType.TwoDA));
        if (bytes is null) return null;
        var table = Pelbenia.Core.Formats.TwoDA.TwoDATable.Read(bytes, GameKind.TSL);
        // A base table without that row counts as no TSL table.
        return table.FindRow(row) < 0 ? null : table;
    }

    /// <summary>
    /// The TSL Force regeneration for one frame: a dead or downed creature, one outside the
    /// party, or one without Force points gains nothing.
    /// </summary>
    internal void RegenerateForcePointsTsl(CreatureObject creature, uint elapsedMs)
    {
        // Only a living party member at 1+ HP regenerates.
        if (creature.IsDead || creature.CurrentHitPoints < 1 || !IsPartyMember(creature)) return;
        // A maximum of 0 or less means no regeneration.
        int max = creature.MaxForcePoints;
        if (max <= 0) return;
        // The cap includes temporary Force points, so it can exceed MaxForcePoints.
        int temporary = max + creature.TemporaryForcePoints;
        var table = ForceRegenTableTsl();
        float fpBase = ForceRegenBaseTsl(creature, RoomForceRating(creature.Position));
        float gain = ForceRegenGainTsl(fpBase, (float)Regeneration(table, FpRegenTimeRow), temporary, elapsedMs);
        if (gain == 0f) return;
        // Int16(CurrentFP + CurrentTemp) sums the live components before the add.
        int points = (short)(creature.CurrentForcePoints + creature.TemporaryForcePoints);
        int gained = AccumulateForceRegenTsl(creature, gain);
        int before = creature.CurrentForcePoints;
        // The result is clamped between 0 and the cap. For example, current 30, temporary 0,
        // maximum 40 and a gain of 1 give 31.
        creature.CurrentForcePoints = Math.Min(Math.Max(points + gained, 0), temporary);
        if (Trace && creature.CurrentForcePoints != before)
            Log($"[trace] {creature}: regenerates {before} → {creature.CurrentForcePoints} FP (base {fpBase})");
    }

    /// <summary>
    /// The TSL Force regeneration base: the out-of-combat base, or in combat a reduced one for
    /// the Niman and Force Affinity forms or the in-combat base; the WIS modifier times the
    /// table's bonus, the feat's +0.25, the regeneration effects' percents and Force Focus'
    /// +0.5; then the room's Force rating by alignment.
    /// </summary>
    public float ForceRegenBaseTsl(CreatureObject creature, int roomRating)
    {
        var table = ForceRegenTableTsl();
        int form = Forms.Current(this, creature);
        // Combat state mode 2 counts as out of combat even when InCombat is set.
        bool inCombat = creature.InCombat && creature.CombatStateMode != 2;
        // The ! operators assume the table has these rows. The regeneration-time row is the only
        // one checked when the table is chosen.
        float outCombat = (float)Regeneration(table, "outofcombatfpbase")!;
        float fpBase = !inCombat ? outCombat
            : form == FormSaberNiman && Forms.IsWieldingLightsaber(creature) ? outCombat * 0.3f
            : form == FormForceAffinity ? outCombat * 0.6f
            : (float)Regeneration(table, "incombatfpbase")!;
        fpBase += CharacterRules.Modifier(creature, Ability.Wisdom) * (float)Regeneration(table, "wismodbonus")!;
        if (creature.HasFeat(FeatRegenerateForcePoints))
            fpBase += 0.25f;

        foreach (var effect in creature.Effects)
            if (effect.Type == EffectTypes.ForceRegenModifier) fpBase += effect.Ints[0] / 100f; // raw percents
        if (form == FormForceFocus) fpBase += 0.5f;

        // The room's lift is a percent of the base so far. Base 1.0 in a room rated 20 gives 0.8
        // at GoodEvil 40 or below, 1.2 at 60 or above, and 1.0 in between.
        float roomLift = roomRating * fpBase / 100f;
        if (creature.GoodEvil < 41) fpBase -= roomLift;
        else if (creature.GoodEvil >= 60) fpBase += roomLift;
        return fpBase;
    }

    /// <summary>
    /// The frame's Force gain: the base over the regeneration time (floored), scaled by the
    /// creature's Force cap and the elapsed seconds.
    /// </summary>
    public static float ForceRegenGainTsl(float fpBase, float regenTime, int cap, uint elapsedMs)
    {
        // The regeneration time never drops below ForceRegenFloor.
        float time = Math.Max(regenTime, ForceRegenFloor);
        // Milliseconds are turned into seconds with single-precision 0.001. Base 1.5, time 10, cap
        // 40 and 100 ms give 0.1 · 6 = 0.6.
        return (float)(elapsedMs * 0.0010000000474974513 * (fpBase / time * cap));
    }

    /// <summary>
    /// The creature's accumulator at the gain: the sum truncates toward zero to whole points
    /// and the fraction carries over. Returns the whole-point addition.
    /// </summary>
    public static int AccumulateForceRegenTsl(CreatureObject creature, float gain)
    {
        float sum = creature.ForceRegenAccumulator + gain;
        // The sum is truncated toward zero. An accumulator of 0.6 plus a gain of 0.6 yields 1 and
        // keeps 0.2, while −1.3 yields −1 and keeps −0.3.
        var whole = sum >= 0f ? MathF.Floor(sum) : MathF.Ceiling(sum);
        creature.ForceRegenAccumulator = sum - whole;
        return (int)whole;
    }

    /// <summary>Whether the creature is on the list of creatures carrying invisibility.</summary>
    public bool InInvisibilityList(CreatureObject creature) => _invisibleCreatures.Contains(creature.Id);

    /// <summary>
    /// An invisibility effect of kind 1, 2 or 4, hidden from every race; any other kind yields
    /// an empty effect.
    /// </summary>
    public Effect InvisibilityEffect(int kind, uint creator)
    {
        // Kinds other than 1, 2 and 4 get an Invalid effect rather than an error.
        if (kind is not (1 or 2 or 4)) return new Effect(EffectTypes.Invalid);
        var effect = new Effect(EffectTypes.Invisibility) { Creator = creator };
        effect.Ints[0] = kind;
        // NumRaces in Ints[1] matches every perceiver in IsInvisibleTo.
        effect.Ints[1] = NumRaces;
        return effect;
    }

    private bool ApplyInvisibility(GameObject target)
    {
        // The set only ever grows here. RemovePerceptionEffect takes the id out once no
        // Invisibility or Sanctuary effect remains.
        if (target is CreatureObject creature) _invisibleCreatures.Add(creature.Id);
        return true;
    }

    /// <summary>
    /// The sensing effects: each sets its vision flag, and all but see-invisible lift the
    /// pieces of a darkness blindness.
    /// </summary>
    private bool ApplyVisionFlag(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // Any type other than SeeInvisible and Ultravision sets the true-seeing flag.
        creature.VisionFlags |= effect.Type switch
        {
            EffectTypes.SeeInvisible => VisionSeeInvisible,
            EffectTypes.Ultravision => VisionUltravision,
            _ => VisionTrueSeeing,
        };
        if (effect.Type != EffectTypes.SeeInvisible)
            for (int i = 0; i < creature.Effects.Count; i++)
            {
                var child = creature.Effects[i];
                // Removing the miss chance and visual changes the list, so the scan restarts from
                // the start (i = −1) after each blindness whose pieces were removed.
                if (child.Type == EffectTypes.Blindness && child.Ints[0] == 8
                    && RemoveBlindnessChildren(creature, child)) i = -1;
            }
        return true;
    }

    /// <summary>
    /// Blindness of kind 8 (darkness) or 16: kind 16 is subject to the blindness immunity, kind 8
    /// is ignored by a creature that sees in darkness; otherwise it brings a miss chance, a
    /// second derived effect and its visual, and sets the kind's vision flag.
    /// </summary>
    private bool ApplyBlindness(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        int kind = effect.Ints[0];
        // Kinds other than 8 and 16 are refused.
        if (kind != 8 && kind != 16) return false;
        // && binds before ||, so only kind 16 is checked for immunity, and a plot creature refuses
        // either kind.
        if (kind == 16 && Refuses(creature, effect, ImmunityTypes.Blindness, 139) || creature.Plot) return false;
        // Darkness blindness is accepted but has no effect while either flag bit in 6 is set.
        if (kind == 8 && (creature.VisionFlags & 6) != 0) return true;
        // The miss chance is 50, with a second value of 1 only for darkness.
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.MissChance, 50, kind == 8 ? 1 : 0));
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.Discarded69, 4, 0));
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.Visual, BlindnessVisual, 0));
        // The kind value itself is ORed into VisionFlags. RemovePerceptionEffect rebuilds it from
        // the blindness effects that remain.
        creature.VisionFlags |= kind;
        return true;
    }

    private bool ApplyDarkness(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // Darkness makes the creature invisible (kind 2) to every race and blinds it with kind 8,
        // so its own vision effects can lift the blindness.
        Effect stealth = DerivedEffect(effect, EffectTypes.Invisibility, 2, NumRaces);
        ApplyCore(creature, stealth);
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.Blindness, 8, 0));
        return true;
    }

    private bool ApplySilence(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        if (Refuses(creature, effect, ImmunityTypes.Silence, 145) || creature.Plot) return false;
        // Silenced is cleared again in RemovePerceptionEffect.
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.AiRestriction, -9, 0));
        creature.Silenced = true;
        return true;
    }

    private bool ApplyDeaf(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        if (Refuses(creature, effect, ImmunityTypes.Deafness, 140) || creature.Plot) return false;
        // Deafness adds an AI restriction and a spell failure of 20 as child effects. Unlike
        // silence, it sets no flag on the creature.
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.AiRestriction, -17, 0));
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.SpellFailure, 20, 0));
        return true;
    }

    private void RemovePerceptionEffect(CreatureObject creature, Effect effect)
    {
        switch (effect.Type)
        {
            case EffectTypes.Invisibility: case EffectTypes.Sanctuary:
                // The id leaves the set only when neither an Invisibility nor a Sanctuary effect
                // remains.
                if (!HasEffect(creature, EffectTypes.Invisibility) && !HasEffect(creature, EffectTypes.Sanctuary)) _invisibleCreatures.Remove(creature.Id);
                break;
            case EffectTypes.SeeInvisible:
                if (!HasEffect(creature, EffectTypes.SeeInvisible)) creature.VisionFlags &= ~VisionSeeInvisible;
                break;
            case EffectTypes.Ultravision:
                if (!HasEffect(creature, EffectTypes.Ultravision)) creature.VisionFlags &= ~VisionUltravision;
                // Losing ultravision or true seeing re-runs every blindness, so darkness blindness
                // that was being ignored can take hold again.
                ReapplyBlindness(creature);
                break;
            case EffectTypes.TrueSeeing:
                // True seeing is set or cleared from whatever TrueSeeing effects remain, not just
                // cleared.
                if (HasEffect(creature, EffectTypes.TrueSeeing)) creature.VisionFlags |= VisionTrueSeeing;
                else creature.VisionFlags &= ~VisionTrueSeeing;
                ReapplyBlindness(creature);
                break;
            case EffectTypes.Blindness:
                // The removed kind's bits are cleared, then the kinds of all blindness effects
                // still listed are ORed back in.
                int flags = creature.VisionFlags & ~effect.Ints[0];
                foreach (var other in creature.Effects)
                    if (other.Type == EffectTypes.Blindness) flags |= other.Ints[0];
                creature.VisionFlags = flags;
                break;
            case EffectTypes.Silence: creature.Silenced = false; break;
        }
    }

    private static bool HasEffect(GameObject obj, int type)
    {
        foreach (var effect in obj.Effects) if (effect.Type == type) return true;
        return false;
    }

    private bool RemoveBlindnessChildren(CreatureObject creature, Effect blindness)
    {
        bool any = false;
        // Children share the parent blindness's Id. The list is walked backward, with a bounds
        // check, because a removal can shrink it by more than one.
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
        {
            if (i >= creature.Effects.Count) continue;
            var child = creature.Effects[i];
            if (child.Id != blindness.Id || child.Exposed) continue;
            // Only the miss chance and the blindness visual are removed. Exposed children and the
            // other derived effect stay.
            if (child.Type != EffectTypes.MissChance
                && (child.Type != EffectTypes.Visual || child.Ints[0] != BlindnessVisual)) continue;
            RemoveEffectCore(creature, child);
            any = true;
        }
        return any;
    }

    private void ReapplyBlindness(CreatureObject creature)
    {
        List<Effect>? blindness = null;
        // Matches are collected first, so the list can change while each one is removed and
        // reapplied.
        foreach (var effect in creature.Effects)
            if (effect.Type == EffectTypes.Blindness) (blindness ??= []).Add(effect);
        if (blindness is null) return;
        foreach (var original in blindness)
        {
            RemoveBlindnessChildren(creature, original);
            RemoveEffectCore(creature, original);
            // A copy is reapplied with _restoring pointing at it. The finally block puts back the
            // outer marker even if the apply throws.
            var copy = original.Copy();
            var previous = _restoring;
            _restoring = copy;
            try { ApplyCore(creature, copy); }
            finally { _restoring = previous; }
        }
    }

    /// <summary>Whether the target's hide is against this perceiver — the racial and alignment gates (<c>IsInvisibleToObject</c>).</summary>
    public bool IsInvisibleTo(CreatureObject target, CreatureObject perceiver)
    {
        int racial = NumRaces;
        foreach (var effect in target.Effects)
        {
            if (effect.Type != EffectTypes.Invisibility) continue;
            // Only invisibility aimed at the perceiver's race or at every race counts. An Ints[3]
            // of 0 accepts any alignment; otherwise it must equal the perceiver's GoodEvil.
            if (effect.Ints[1] != perceiver.Race && effect.Ints[1] != racial) continue;
            if (effect.Ints[3] != 0 && effect.Ints[3] != perceiver.GoodEvil) continue;
            // The first matching effect decides. Kind 2 is seen through with any bit in 6 and
            // other kinds with any bit in 5.
            int bit = effect.Ints[0] == 2 ? 6 : 5;
            return (perceiver.VisionFlags & bit) == 0;
        }
        return false;
    }

    /// <summary>
    /// Whether the target reads invisible to the perceiver: any blind perceiver sees nothing,
    /// and a creature with an invisibility effect is hidden from a perceiver whose own flags
    /// miss its kind bits. The scan runs only while some creature carries invisibility.
    /// </summary>
    public bool InvisibleFlag(CreatureObject perceiver, CreatureObject target) =>
        perceiver.Blind || _invisibleCreatures.Count > 0 && IsInvisibleTo(target, perceiver);

    /// <summary>
    /// The break of a creature's own invisibility: its kind-1 invisibility and sanctuary effects
    /// fall away.
    /// </summary>
    internal void RemoveInvisibilityAndSanctuary(CreatureObject creature)
    {
        // Creatures missing from the set are skipped without scanning their effects.
        if (!_invisibleCreatures.Contains(creature.Id)) return;
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
        {
            if (i >= creature.Effects.Count) continue;
            var effect = creature.Effects[i];
            // Only kind-1 invisibility and sanctuary are broken. Kinds 2 and 4, as from darkness,
            // stay.
            if (!(effect.Type == EffectTypes.Invisibility && effect.Ints[0] == 1 || effect.Type == EffectTypes.Sanctuary))
                continue;
            if (Trace) Log($"[trace] {creature} breaks its invisibility ({effect})");
            RemoveEffect(creature, effect.Id);
            // RemoveEffect may remove several linked effects, so the scan restarts from the new
            // end after each removal.
            i = creature.Effects.Count;
        }
    }
}
