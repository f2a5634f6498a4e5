/*
 * Applies and removes the creature-side state of several effect kinds in the game world: poison
 * and its periodic ticks, ability increases and decreases with their hit-point and force-point
 * follow-up, effect icons, invisibility, blindness, silence and deafness. It also covers TSL-style
 * force-point regeneration and delayed destroy events. Apply methods return false to refuse an
 * effect, and many stack derived effects onto the creature through ApplyCore, with the
 * immunity-gated ones opening on Refuses. Shared state includes the _invisibleCreatures set, the
 * _restoring marker for effects re-entering through a save-game or reapplication round trip, the
 * deferred-work queue, and a regeneration-table cache keyed by the current TSL resource layer.
 * Poison runs on the heartbeat: UpdatePoison calls PoisonTick each time a period elapses.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Combat;
using Pelbenia.Core.Factions;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Nss;
using Pelbenia.Core.Formats.Script;
using Pelbenia.Core.Packets;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Rules;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    internal void SendFeedback(GameObject recipient, string line, bool combat = false)
    {
        // Only the party leader receives feedback text; lines addressed to any other object are
        // dropped silently.
        if (!ReferenceEquals(recipient, Leader)) return;
        if (combat) CombatFeedback(line);
        else Feedback(line);
    }

    /// <summary>
    /// Plain non-combat form of SendFeedback, with the combat flag left at its false default.
    /// </summary>
    internal void SendFeedbackLine(GameObject recipient, string line) => SendFeedback(recipient, line);

    /// <summary>
    /// The shared opening of the immunity check in the immunity-gated effect appliers: a living creature
    /// that is immune refuses the effect with its feedback. False to continue with the effect.
    /// </summary>
    private bool Refuses(GameObject target, Effect effect, int immunityType, int feedback = 0)
    {
        // Objects that are not creatures never refuse here, so the caller decides separately what
        // a non-creature target means.
        if (target is not CreatureObject creature || !IsImmune(creature, immunityType, effect.Creator))
            return false;
        // The feedback number chosen by the caller is passed on, so each effect kind reports its
        // own refusal message; 0 is the default when none is given.
        ImmunityFeedback(feedback, creature, effect.Creator);
        return true;
    }

    /// <summary>
    /// The immunities an item property contributes, in addition to those of its cost table.
    /// </summary>
    public static IEnumerable<int> ItemPropertyImmunities(ItemProperty property) => property.Property switch
    {
        // Bonus immunity: the granted immunity is the subtype (v3.0).
        24 => property.Subtype switch
        {
            0 => new[] { TslXpTableMaxRow },         // mind-affecting
            1 => new[] { 29, PowersTutorial },       // poison
            2 => new[] { 1 },     // disease
            3 => new[] { 2 },     // fear
            4 => new[] { 3 },     // knockdown
            5 => new[] { 4 },     // paralyze
            6 => new[] { PoisonedSoundSet },         // critical hits
            7 => new[] { 6 },     // death magic
            8 => new[] { 31 },    // acid
            9 => new[] { 32 },    // cold
            _ => Array.Empty<int>()
        },
        50 => new[] { 6, 9, OnHitInstantDeath, ItemPropertyImmunity },
        _ => Array.Empty<int>()
    };

    // ------------------------------------------------------- entangle (type 11)

    private bool ApplyEntangle(GameObject target, Effect effect)
    {
        // A non-creature target accepts the effect without any change, while an immune or plot
        // creature refuses it outright.
        if (target is not CreatureObject creature) return true;
        if (Refuses(creature, effect, OnHitInstantDeath, 144) || creature.Plot) return false;
        // The entangled creature's queued actions are cleared before the derived penalties go on.
        ClearAllActions(creature);
        Effect movementReduction = DerivedEffect(effect, 11, 2, 0);
        // Ints[2] is set to NumRaces, the same value IsInvisibleTo treats as matching any race.
        movementReduction.Ints[2] = NumRaces;
        ApplyCore(creature, movementReduction);
        ApplyCore(creature, DerivedEffect(effect, 37, 1, 4));         // DEX -4
        ApplyCore(creature, DerivedEffect(effect, PartyPuppetFaction, -3, 0));
        return true;
    }

    // ------------------------------------------------------- poison (type 35)

    private bool ApplyPoison(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // Plot, dead or already-poisoned creatures, and downed party members, cannot take a new
        // poison; the effect is refused and its link removed.
        if (creature.Plot || creature.IsDead || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)) || creature.Poisoned)
            return RemovePoisonLink(creature, effect);      // def_s_poisondel.nss
        if (Refuses(creature, effect, 2, 62)) return RemovePoisonLink(creature, effect);

        // A restored poison skips the save and the first tick and only rebuilds the creature's
        // poisoned state and visual.
        if (ReferenceEquals(effect, _restoring))            // a save-game round trip, not a fresh application
        {
            // PoisonOnEnter
            Effect enter = new(TslXpTableMaxRow) { Creator = effect.Creator };
            enter.Ints[0] = PoisonVisual;
            ApplyEffect(creature, enter, EffectDuration.Instant, 0f);
            creature.Poisoned = true;
            creature.PoisonEffectId = effect.Id;
            // Outside TSL, unless the feature flag keeps poison across a reload, the restored
            // effect's table row, duration, period and timestamps are wiped.
            if (!IsTsl && !Data.Features.PoisonSurvivesReload) { Array.Clear(effect.Ints); effect.AppliedAt = double.NegativeInfinity; effect.LastTickAt = double.NegativeInfinity; }
            return true;
        }

        // AppliedAt is the starting point from which UpdatePoison measures the total duration held
        // in Ints[5].
        effect.AppliedAt = Time;
        var table = Data.Get2DA("poison");
        int row = effect.Ints[0];
        int dc = table.GetInt(row, "dc_save") ?? 0;
        // A Fortitude save against the row's dc_save, which falls back to 0 when the cell is
        // empty; any non-zero result counts as resisting the poison.
        int save = SavingThrows.Roll(this, creature, (int)SavingThrow.Fortitude, dc, 12,
            Get<CreatureObject>(effect.Creator), effect.SpellId, ModRuleTerms.SaveSource.Poison);

        if (save != 0)
        {
            // Only a result of 1 on spell 7 or PlagueSpell still deals the initial damage, applied
            // as an instant effect of type 105 with the creator as its object.
            if (save == 1 && effect.SpellId is 7 or PlagueSpell)
            {
                var initialDamage = new Effect(105) { Creator = effect.Creator, SpellId = effect.SpellId };
                initialDamage.Objects[0] = effect.Creator;
                ApplyEffect(creature, initialDamage, EffectDuration.Instant, 0f);
            }
            return RemovePoisonLink(creature, effect);
        }

        // The combat-log line appears only for the leader or a party member in the leader's area,
        // within CombatLogRangeSquared of the leader.
        if (Leader is { } leader2 && leader2.AreaId == creature.AreaId
            && (ReferenceEquals(leader2, creature) || IsPartyMember(creature))
            && Vector3.DistanceSquared(leader2.Position, creature.Position)
                <= CombatLogRangeSquared)
        {
            var nameRef = table.GetInt(row, "name");
            // A missing name cell gives an empty poison name, so the <CUSTOM1> token in the
            // message becomes empty.
            string poisonName = nameRef is int nr ? Data.Tlk.GetString((uint)nr) : "";
            CombatFeedback(Data.Tlk.GetString(PoisonedStrRef)
                .Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", poisonName, StringComparison.Ordinal));
        }

        PlaySoundSet(creature, PoisonedSoundSet, SoundSetSource.Server);
        // Ints[5] holds the duration and Ints[6] the period, copied from the table; UpdatePoison
        // reads both on each heartbeat.
        effect.Ints[5] = table.GetInt(row, "duration") ?? 0;
        effect.Ints[6] = table.GetInt(row, "period") ?? 0;
        PoisonTick(creature, effect);                       // the first damage and ability decreases
        // If the first tick kills the creature, the effect is refused so it is not added to a dead
        // creature.
        if (creature.IsDead) return false;

        effect.DurationType = EffectDuration.Temporary;
        // The large fixed duration only keeps the effect alive; the real end comes from
        // UpdatePoison comparing AppliedAt with Ints[5].
        effect.Duration = 30000f;
        var onEnter = new Effect(TslXpTableMaxRow) { Creator = effect.Creator };
        onEnter.Ints[0] = PoisonVisual;
        ApplyEffect(creature, onEnter, EffectDuration.Instant, 0f);
        creature.Poisoned = true;                           // PoisonOnEnter
        creature.PoisonEffectId = effect.Id;
        return true;
    }

    private bool RemovePoisonLink(CreatureObject creature, Effect effect)
    {
        long id = effect.Id;
        // The removal is queued on _deferred rather than done inline, so it runs after the current
        // application returns; the false return refuses the effect itself.
        _deferred.Enqueue(() => RemoveEffect(creature, id));
        return false;
    }

    /// <summary>def_p_poison.nss on the poisoned creature's heartbeat.</summary>
    private void UpdatePoison(CreatureObject creature)
    {
        Effect? poison = null;
        // The poison is found by the id stored at application; only a type-35 effect carrying that
        // id counts.
        foreach (Effect e in creature.Effects)
            if (e.Type == 35 && e.Id == creature.PoisonEffectId) { poison = e; break; }
        // The effect is already gone, so the poisoned flag is cleared to match.
        if (poison is null) { creature.Poisoned = false; return; }

        // The duration in Ints[5] is scaled by 1000 before ReferenceFrameGrid measures it from
        // AppliedAt; once it is reached, the effect is removed and no final tick runs.
        if (ReferenceFrameGrid.Reached(Time, poison.AppliedAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(poison.Ints[5] * 1000L))))
        {
            RemoveEffect(creature, poison.Id);
            return;
        }
        if (ReferenceFrameGrid.Reached(Time, poison.LastTickAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(poison.Ints[6] * 1000L))))
        {
            double tickTime = CarriedTickTime(poison.LastTickAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(poison.Ints[6] * 1000L)));
            // During a conversation the tick is skipped; for example, a 30-second duration with a
            // 6-second period grows to 36.
            if (DialogState)
            {
                // While in conversation the tick is skipped and the remaining duration
                // is extended by one period.
                poison.Ints[5] += poison.Ints[6];
            }
            else
            {
                PoisonTick(creature, poison);
            }
            // This overrides the Time that PoisonTick stored, so the next period counts from the
            // scheduled moment given by CarriedTickTime rather than from now.
            poison.LastTickAt = tickTime;
        }
    }

    private void PoisonTick(CreatureObject creature, Effect poison)
    {
        poison.LastTickAt = Time;
        var table = Data.Get2DA("poison");
        int row = poison.Ints[0];
        // Position.X serves as the round counter; a value below 1 is read as round 1, and X is
        // then advanced, so the first tick is round 1 and leaves X at 2.
        int roundNumber = Math.Max(1, (int)poison.Position.X);
        poison.Position = poison.Position with { X = roundNumber + 1 };

        int damage = table.GetInt(row, "dam_hp") ?? 0;
        if (damage > 0)
        {
            if (Trace) Log($"[trace] {creature}: poison tick {roundNumber}: {damage}");
            var hit = new Effect(PlagueSpell) { Creator = poison.Creator };
            hit.Ints[0] = damage;
            hit.Ints[1] = PoisonDamageType;
            hit.Ints[7] = 1;
            ApplyEffect(creature, hit, EffectDuration.Instant, 0f);
            // A killing hit stops the tick before the force-point and ability parts are applied.
            if (creature.IsDead) return;
        }
        int fortitudeDamage = table.GetInt(row, "dam_fp") ?? 0;
        if (fortitudeDamage > 0)
        {
            var fp = new Effect(WookieeEnduranceFeat) { Creator = poison.Creator, SpellId = poison.SpellId };
            fp.Ints[0] = fortitudeDamage;
            ApplyEffect(creature, fp, EffectDuration.Instant, 0f);
        }

        // Remaining time is the duration less the periods already passed; with duration 30, period
        // 6 and round 3, 30 − 2×6 = 18.
        int remainingDuration = (table.GetInt(row, "duration") ?? 0) - (roundNumber - 1) * (table.GetInt(row, "period") ?? 0);
        // Once no time remains, ability decreases are no longer refreshed, though damage still
        // applies.
        if (remainingDuration <= 0) return;
        for (int i = 0; i < PoisonAbilityColumns.Length; i++)
        {
            int decrease = table.GetInt(row, PoisonAbilityColumns[i]) ?? 0;
            if (decrease <= 0) continue;
            // The decrease grows with the round; a cell of 2 gives 2, 4, 6 on rounds 1 to 3. The
            // index i into PoisonAbilityColumns is used as the ability number.
            Effect ability = DerivedEffect(poison, 37, i, decrease * roundNumber);   // def_s_poison.nss
            ability.DurationType = EffectDuration.Temporary;
            ability.Duration = remainingDuration;
            // The previous decrease from the same spell on that ability is removed first, so the
            // larger value replaces it instead of stacking.
            RemoveAbilityDecreases(creature, poison.SpellId, i);
            ApplyCore(creature, ability);
        }
    }

    /// <summary>def_s_abilityon.nss first removes a running effect from the same spell.</summary>
    private void RemoveAbilityDecreases(CreatureObject creature, int spell, int ability)
    {
        for (int i = 0; i < creature.Effects.Count; i++)
        {
            Effect e = creature.Effects[i];
            // An effect is matched when its type is 37, it comes from the same spell, and Ints[0]
            // holds the same ability.
            if (e.Type == 37 && e.SpellId == spell && e.Ints[0] == ability)
                RemoveEffectCore(creature, e);
        }
    }

    /// <summary>
    /// Applying an effect recomputes the ability cache from scratch; then the hit points
    /// follow the constitution and the force points follow wisdom and charisma, maximum
    /// and current alike (current hit points only while no death is applied).
    /// </summary>
    private void UpdateAbilityEffects(CreatureObject creature, Effect changed)
    {
        // Point totals are adjusted only when they are not already stored: not while a restore
        // includes its points, and not while carried equipment is re-derived.
        bool ownModule = (_restoring == null || !_restoringPointsIncluded) && !CarriedEquipment;
        // Ability 2 drives hit points and abilities 4 and 5 drive force points; for any other
        // ability, the before values stay 0 and no delta arises.
        bool constitutionChanged = changed.Ints[0] == 2 && ownModule;
        bool defencesChanged = changed.Ints[0] is 4 or 5 && ownModule;
        int hitPointsBefore = constitutionChanged ? LevelRules.MaxHitPoints(Data, creature) : 0;
        int forcePointsBefore = defencesChanged ? LevelRules.MaxForcePoints(Data, creature) : 0;
        bool wasDead = creature.IsDead;
        bool wasDowned = IsDowned(creature);

        // The cache is rebuilt from the full effect list; the deltas below are the differences in
        // the LevelRules maxima across this rebuild.
        SumAbilityEffects(creature.Effects, id => Get(id) is ItemObject, creature.AbilityEffects);
        int constitutionDelta = constitutionChanged
            ? LevelRules.MaxHitPoints(Data, creature) - hitPointsBefore : 0;
        if (constitutionDelta != 0)
        {
            creature.MaxHitPoints += constitutionDelta;
            // Current hit points follow the maximum unless a death is already applied, so a dead
            // creature is not revived by a constitution gain.
            if (!creature.DeathApplied) creature.CurrentHitPoints += constitutionDelta;
            // A loss can carry the creature down; the death is deferred so a batch of
            // constant effects settles first.
            if (Trace) Log($"[trace] {creature}: CON change, hit points {constitutionDelta:+0;-0} ({creature.CurrentHitPoints}/{creature.MaxHitPoints})");
            // Only a fresh transition counts, meaning newly dead or newly downed; a creature
            // already in that state triggers nothing more.
            if (!wasDead && creature.IsDead
                || !wasDowned && IsDowned(creature))
            {
                var fresh = new Effect(PowersTutorial) { Creator = changed.Creator };
                fresh.Ints[1] = 1;
                // The instant effect of type PowersTutorial, with Ints[1] set to 1, is deferred
                // until the rest of the batch settles.
                Defer(() => ApplyEffect(creature, fresh, EffectDuration.Instant, 0f));
            }
        }
        int defenceDelta = defencesChanged
            ? LevelRules.MaxForcePoints(Data, creature) - forcePointsBefore : 0;
        if (defenceDelta != 0)
        {
            creature.MaxForcePoints += defenceDelta;
            // Current force points move by the same amount as the maximum, with no death condition
            // like the one on hit points.
            creature.CurrentForcePoints += defenceDelta;
        }
    }

    /// <summary>True while a carried effect list is in place, so the persisting effects of the
    /// equipment carried from the previous module are re-derived behind the scenes.</summary>
    internal bool CarriedEquipment { get; set; }

    /// <summary>How many maximum hit points and force points the creature's module-bound
    /// ability effects contribute, computed on a copy of the cache.</summary>
    internal (int HitPoints, int ForcePoints) AbilityPointsNotCarried(CreatureObject creature)
    {
        bool hasModuleBound = creature.Effects.Exists(e =>
            EndsWithTheModule(creature, e)
            && e.Ints[0] is 2 or 4 or 5);
        // Without module-bound increases or decreases to constitution, wisdom or charisma, nothing
        // changes and the cache is left untouched.
        if (!hasModuleBound) return (0, 0);

        int hitPointsBefore = LevelRules.MaxHitPoints(Data, creature);
        int forcePointsBefore = LevelRules.MaxForcePoints(Data, creature);
        var saved = (int[])creature.AbilityEffects.Clone();
        var persisting = creature.Effects.FindAll(e => !EndsWithTheModule(creature, e));
        // The cache is rebuilt temporarily from only the persisting effects, so the LevelRules
        // maxima now leave out the module-bound ones.
        SumAbilityEffects(persisting, id => Get(id) is ItemObject, creature.AbilityEffects);
        // The module-bound share is the drop in maxima; 50 hit points with everything and 46
        // without gives 4.
        int hitPointsGained = hitPointsBefore - LevelRules.MaxHitPoints(Data, creature);
        int forcePointsGained = forcePointsBefore - LevelRules.MaxForcePoints(Data, creature);
        // The saved cache is copied back in place, so the creature's ability values are unchanged
        // after the call.
        saved.CopyTo(creature.AbilityEffects, 0);
        return (hitPointsGained, forcePointsGained);
    }

    /// <summary>
    /// Only increase (36) or decrease (37) effects qualify, and only those not kept by
    /// CarriedEffect, not tied to equipment, and not sharing an id with a type 108 or 109 effect.
    /// </summary>
    private static bool EndsWithTheModule(CreatureObject creature, Effect effect) =>
        (effect.Type is 36 or 37)
        && !CarriedEffect.Kept(effect)
        && effect.DurationType != EffectDuration.Equipped
        && !creature.Effects.Exists(e => e.Id == effect.Id && e.Type is 108 or 109);

    /// <summary>
    /// True while the creature is a party member at zero hit points or below.
    /// </summary>
    private bool IsDowned(CreatureObject creature) =>
        creature.CurrentHitPoints < 1 && IsPartyMember(creature);

    /// <summary>
    /// Sums the deltas of the Ability-Increase and Ability-Decrease effects into one value per
    /// ability: effects without an item or spell source add up; per item or spell source, the
    /// increases count the greatest and the decreases add up. The increase total and the
    /// decrease total are capped independently.
    /// </summary>
    internal static void SumAbilityEffects(IReadOnlyList<Effect> effects, Func<uint, bool> isItem, int[] into)
    {
        for (int ability = 0; ability < into.Length; ability++)
        {
            // Increases are capped at 20 and decreases at TslXpTableMaxRow, each separately,
            // before the difference is stored; +25 and −3 give 20 − 3 = 17.
            int up = Math.Min(20, AbilitySide(effects, isItem, 36, ability));
            int down = Math.Min(TslXpTableMaxRow, AbilitySide(effects, isItem, 37, ability));
            into[ability] = up - down;
        }
    }

    private static int AbilitySide(
        IReadOnlyList<Effect> effects, Func<uint, bool> isItem, int type, int ability)
    {
        int total = 0;
        Dictionary<(bool Item, long Source), int>? bySource = null;
        foreach (var e in effects)
        {
            // Ints[0] selects the ability and Ints[1] carries the delta.
            if (e.Type != type || e.Ints[0] != ability) continue;
            int delta = e.Ints[1];
            bool item = isItem(e.Creator);
            // Effects with no item creator and SpellId −1 always add straight to the total.
            if (!item && e.SpellId == -1) { total += delta; continue; }
            bySource ??= [];
            // The source key is the creator id for items and the spell id otherwise, with the bool
            // keeping the two id spaces apart.
            var source = item ? (true, (long)e.Creator) : (false, (long)e.SpellId);
            // Within one source, decreases add up and increases keep the largest; +2 and +4 from
            // one item count 4, while −2 and −2 from one spell count 4.
            bySource[source] = !bySource.TryGetValue(source, out int best)
                ? delta : type == 37 ? best + delta : Math.Max(best, delta);
        }
        if (bySource != null) foreach (int best in bySource.Values) total += best;
        return total;
    }

    // --------------------------------------------------------------- icons

    private bool ApplyIcon(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature || effect.DurationType == EffectDuration.Instant)
            return false;
        // The icon number is read as a 16-bit value, the same cast RemoveIcon uses when taking it
        // off the list.
        int icon = (short)effect.Ints[0];
        // An icon already shown is accepted without a second copy.
        if (creature.Presentation.EffectIcons.Contains(icon)) return true;   // one at a time (v3.0)
        var iconTable = Data.Get2DA("effecticon");
        // Rows out of range, or lacking a resref or a priority, refuse the effect.
        if (icon < 0 || icon >= iconTable.RowCount || iconTable.GetString(icon, "IconResRef") is null
            || iconTable.GetInt(icon, "Priority") is not int priority) return false;
        if (iconTable.ColumnIndex("NameStrRef") >= 0 && (iconTable.GetInt(icon, "Good") is null
            || iconTable.GetInt(icon, "NameStrRef") is null)) return false;   // not the TSL table's shape
        var icons = creature.Presentation.EffectIcons;
        int position = 0;
        // The list stays sorted by priority, and a new icon goes after those of equal priority;
        // with priorities [1,3,3,5], a new 3 goes in at position 3.
        while (position < icons.Count && (iconTable.GetInt(icons[position], "Priority") ?? 0) <= priority)
            position++;
        icons.Insert(position, icon);
        // The version counter changes whenever the list does.
        creature.Presentation.EffectIconsVersion++;
        return true;
    }

    private static void RemoveIcon(CreatureObject creature, Effect effect)
    {
        // The icon stays while any type-67 effect in the list has the same low byte.
        foreach (var other in creature.Effects)
            if (other.Type == 67 && (byte)other.Ints[0] == (byte)effect.Ints[0]) return;
        if (creature.Presentation.EffectIcons.Remove((short)effect.Ints[0]))
            creature.Presentation.EffectIconsVersion++;
    }

    // --------------------------------------------------------------- force

    /// <summary>The force rating of the room a position stands in, 0 when unrated.</summary>
    public int RoomForceRating(Vector3 position)
    {
        // When no room ratings are known, the walkmesh lookup is skipped; a room without a rating
        // gives 0 through GetValueOrDefault.
        string? room = RoomForceRatings.Count == 0 ? null : Walkmesh?.RoomAt(position);
        return room is null ? 0 : RoomForceRatings.GetValueOrDefault(room);
    }

    // ------------------------------------------------------------------ tsl regeneration
    internal bool UsesTslForceRegen => IsTsl || TslRules.ForceEconomy(Data) && ForceRegenTableTsl() is not null;
    internal TwoDATable? ForceRegenTableTsl()
    {
        // In TSL the regular regeneration table is used directly.
        if (IsTsl) return RegenerationTable();
        var layer = Data.Resources.TslLayer;
        // The lookup is cached until the TSL layer object changes, and a null result is cached as
        // well, because the read flag is set either way.
        if (!_tslForceRegenRead || !ReferenceEquals(layer, _tslForceRegenLayer))
        {
            _tslForceRegenRead = true;
            _tslForceRegenLayer = layer;
            _tslForceRegen = TslShapedRegeneration(layer, FpRegenTimeRow);
        }
        return _tslForceRegen;
    }

    private TwoDATable? TslShapedRegeneration(Pelbenia.Core.Resources.TslLayer? layer, string row)
    {
        var table = RegenerationTable();
        // The active table wins if it has the row; otherwise the layer's base-data regeneration
        // table is read as TSL, and null results when neither has the row.
        if (table is not null && table.FindRow(row) >= 0) return table;
        var bytes =
            layer?.BaseData.TryRead(new ResourceId("regeneration", ResourceType.TwoDA));
        if (bytes is null) return null;
        var tslTable = TwoDATable.Read(bytes, GameKind.TSL, null);
        return tslTable.FindRow(row) >= 0 ? tslTable : null;
    }

    internal void RegenerateForcePointsTsl(CreatureObject creature, uint elapsedMs)
    {
        // Only living party members above 0 hit points regenerate, and only those with a positive
        // maximum.
        if (creature.IsDead || creature.CurrentHitPoints < 1 || !IsPartyMember(creature)) return;
        int max = creature.MaxForcePoints;
        if (max <= 0) return;
        // The cap counts temporary force points on top of the maximum.
        int cap = max + creature.TemporaryForcePoints;

        var table = ForceRegenTableTsl();
        float fpBase = ForceRegenBaseTsl(creature, RoomForceRating(creature.Position));
        float gain = ForceRegenGainTsl(fpBase, (float)Regeneration(table, FpRegenTimeRow),
            cap, elapsedMs);
        if (gain == 0f) return;

        // Current force points plus temporary ones, cast to a 16-bit value, form the starting
        // point for the gain.
        int current = (short)(creature.CurrentForcePoints + creature.TemporaryForcePoints);
        // Whole points are taken from the accumulator, so fractional gains add up across ticks.
        int whole = AccumulateForceRegenTsl(creature, gain);
        int before = creature.CurrentForcePoints;
        // The result is clamped between 0 and the cap.
        creature.CurrentForcePoints = Math.Min(Math.Max(current + whole, 0), cap);
        if (Trace && creature.CurrentForcePoints != before)
            Log($"[trace] {creature}: regenerates {before} → {creature.CurrentForcePoints} FP (base {fpBase})");
    }

    /// <summary>
    /// The force-point regeneration base of a creature in a room, shared by the tick and the
    /// combat-round decay estimate.
    /// </summary>
    public float ForceRegenBaseTsl(CreatureObject creature, int roomRating)
    {
        var table = ForceRegenTableTsl();
        int form = Forms.Current(this, creature);
        // The out-of-combat base stays in effect unless the creature is in combat with a
        // CombatStateMode other than 2; the empty branch keeps it as read.
        bool normalMode = creature.InCombat && creature.CombatStateMode != 2;
        float fpBase = (float)Regeneration(table, "outofcombatfpbase");
        if (!normalMode)
        {
        }
        else if (form == FormSaberNiman && Forms.IsWieldingLightsaber(creature))
            fpBase *= 0.3f;
        else if (form == FormForceAffinity)
            fpBase *= 0.6f;
        else
            fpBase = (float)Regeneration(table, "incombatfpbase");
        // The wisdom modifier is multiplied by the table's wismodbonus and added to the base.
        fpBase += CharacterRules.Modifier(creature, Ability.Wisdom) * (float)Regeneration(table, "wismodbonus");
        if (creature.HasFeat(FeatRegenerateForcePoints)) fpBase += ClosingDistanceSquared;
        foreach (var effect in creature.Effects)
            if (effect.Type == 112) fpBase += effect.Ints[0] / 100f;
        if (form == FormForceFocus) fpBase += 0.5f;
        // The room bonus is a percentage of the base; rating 20 on base 2 gives 0.4, subtracted
        // below GoodEvil 41, added from 60 up, and ignored in between.
        float roomBonus = roomRating * fpBase / 100f;
        if (creature.GoodEvil < 41) fpBase -= roomBonus;
        else if (creature.GoodEvil >= 60) fpBase += roomBonus;
        return fpBase;
    }

    public static float ForceRegenGainTsl(float fpBase, float regenTime, int cap, uint elapsedMs)
    {
        float interval = Math.Max(regenTime, ForceRegenFloor);   // the shipped table's 0.001 cells regenerate at once
        // With base 1, interval 10 and cap 40, the gain is 4 points per second; 500 ms then yields
        // 2.
        float gain = fpBase / interval * cap;
        return (float)(elapsedMs * (double)0.001f * gain);   // the gain is per second
    }

    public static int AccumulateForceRegenTsl(CreatureObject creature, float gain)
    {
        float total = creature.ForceRegenAccumulator + gain;
        // Truncation is toward zero, so the remainder keeps its sign; 1.3 returns 1 and leaves
        // 0.3, and −1.3 returns −1 and leaves −0.3.
        float whole = total >= 0f ? (float)Math.Floor(total) : (float)Math.Ceiling(total);
        creature.ForceRegenAccumulator = total - whole;
        return (int)whole;
    }

    // --------------------------------------------------------------- invisibility

    /// <summary>
    /// True when a creature is in the list of creatures hidden by an invisibility effect.
    /// </summary>
    public bool InInvisibilityList(CreatureObject creature) => _invisibleCreatures.Contains(creature.Id);

    /// <summary>
    /// An Invisibility effect of one of the model's kinds (1 invisibility, 2 improved,
    /// 4 imperceptibility); any other kind gives an invalid effect.
    /// </summary>
    public Effect InvisibilityEffect(int kind, uint creator)
    {
        // Any other kind returns an effect of type 0.
        if (kind is not (1 or 2 or 4)) return new Effect(0);
        var invisibility = new Effect(47) { Creator = creator };
        invisibility.Ints[0] = kind;
        // Ints[1] holds NumRaces, the value IsInvisibleTo matches against every perceiver race.
        invisibility.Ints[1] = NumRaces;
        return invisibility;
    }

    private bool ApplyInvisibility(GameObject target)
    {
        // Membership in this set lets InvisibleFlag skip its effect scan when no creature is
        // hidden.
        if (target is CreatureObject creature) _invisibleCreatures.Add(creature.Id);
        return true;
    }

    // --------------------------------------------------------------- blindness

    private bool ApplyVisionFlag(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // Type 70 sets vision bit 1, type 71 sets bit 2, and any other type sets bit 4; blindness
        // uses bits 8 and 16.
        creature.VisionFlags |= effect.Type switch
        {
            70 => 1,
            71 => 2,
            _ => 4
        };
        // Gaining bit 2 or 4 removes the children of flag-8 blindness, matching ApplyBlindness,
        // which skips flag 8 while either bit is set.
        if (effect.Type != 70)
        {
            for (int i = 0; i < creature.Effects.Count; i++)
            {
                Effect e = creature.Effects[i];
                // After a removal the scan restarts from index 0, because the list has changed.
                if (e.Type == 73 && e.Ints[0] == 8
                    && RemoveBlindnessChildren(creature, e))
                    i = -1;
            }
        }
        return true;
    }

    private bool ApplyBlindness(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        int flag = effect.Ints[0];
        // Only flags 8 and 16 are valid; only flag 16 is immunity-gated, and plot creatures refuse
        // both.
        if (flag != 8 && flag != 16) return false;
        if ((flag == 16 && Refuses(creature, effect, 7, 139)) || creature.Plot) return false;
        if (flag == 8 && (creature.VisionFlags & 6) != 0) return true;
        // The derived children share the blindness's id, which is how RemoveBlindnessChildren
        // finds them later.
        ApplyCore(creature, DerivedEffect(effect, 75, 50, flag == 8 ? 1 : 0));
        ApplyCore(creature, DerivedEffect(effect, 69, 4, 0));
        ApplyCore(creature, DerivedEffect(effect, TslXpTableMaxRow, BlindnessVisual, 0));
        creature.VisionFlags |= flag;
        return true;
    }

    private bool ApplyDarkness(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        // Darkness is the improved kind (2) of invisibility against every race, plus a flag-8
        // blindness.
        Effect invisibility = DerivedEffect(effect, 47, 2, NumRaces);
        ApplyCore(creature, invisibility);
        ApplyCore(creature, DerivedEffect(effect, 73, 8, 0));
        return true;
    }

    private bool ApplySilence(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        if (Refuses(creature, effect, 11, 145) || creature.Plot) return false;
        ApplyCore(creature, DerivedEffect(effect, PartyPuppetFaction, -9, 0));
        // The flag is cleared again when a type-46 effect is removed in RemovePerceptionEffect.
        creature.Silenced = true;
        return true;
    }

    private bool ApplyDeaf(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return true;
        if (Refuses(creature, effect, 8, 140) || creature.Plot) return false;
        ApplyCore(creature, DerivedEffect(effect, PartyPuppetFaction, -17, 0));
        ApplyCore(creature, DerivedEffect(effect, OnHitCostTable, 20, 0));
        return true;
    }

    private void RemovePerceptionEffect(CreatureObject creature, Effect effect)
    {
        switch (effect.Type)
        {
            case 47 or 63:
                // another remaining effect keeps the creature hidden
                if (!HasEffect(creature, 47) && !HasEffect(creature, DamageResistedFeedback))
                    _invisibleCreatures.Remove(creature.Id);
                break;
            case 70:
                // A bit is cleared only when no other effect of that type remains on the creature.
                if (!HasEffect(creature, 70)) creature.VisionFlags &= ~1;
                break;
            case 71:
                if (!HasEffect(creature, 71)) creature.VisionFlags &= ~2;
                // Blindness is rebuilt so that flag-8 children can come back once the suppressing
                // bit is gone.
                ReapplyBlindness(creature);
                break;
            case 72:
                if (HasEffect(creature, 72)) creature.VisionFlags |= 2;
                else creature.VisionFlags &= ~4;
                ReapplyBlindness(creature);
                break;
            case 73:
                // The removed effect's bits are cleared and then restored from every type-73
                // effect still present; removing 8 while another 8 remains leaves 8 set.
                int flags = creature.VisionFlags & ~effect.Ints[0];
                foreach (Effect other in creature.Effects)
                    if (other.Type == 73) flags |= other.Ints[0];
                creature.VisionFlags = flags;
                break;
            case 46:
                creature.Silenced = false;
                break;
        }
    }

    private static bool HasEffect(GameObject obj, int type)
    {
        foreach (Effect effect in obj.Effects)
            if (effect.Type == type) return true;
        return false;
    }

    /// <summary>
    /// The distance-miss and remote-visual effects of a blindness are its children.
    /// Returns true if any were found.
    /// </summary>
    private bool RemoveBlindnessChildren(CreatureObject creature, Effect blindness)
    {
        bool any = false;
        // The list is walked backward with a bounds guard, because one removal can shrink it by
        // more than one.
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
        {
            if (i >= creature.Effects.Count) continue;
            Effect effect = creature.Effects[i];
            // Only non-exposed effects with the blindness's id are removed, and only the
            // distance-miss type 75 and the blindness visual.
            if (effect.Id != blindness.Id || effect.Exposed) continue;
            if (effect.Type == 75 || (effect.Type == TslXpTableMaxRow && effect.Ints[0] == BlindnessVisual))
            {
                RemoveEffectCore(creature, effect);
                any = true;
            }
        }
        return any;
    }

    private void ReapplyBlindness(CreatureObject creature)
    {
        List<Effect>? blindnesses = null;
        foreach (Effect effect in creature.Effects)
            if (effect.Type == 73) (blindnesses ??= []).Add(effect);
        if (blindnesses == null) return;
        foreach (Effect original in blindnesses)
        {
            RemoveBlindnessChildren(creature, original);
            RemoveEffectCore(creature, original);
            Effect again = original.Copy();
            Effect? previous = _restoring;
            // Marking the copy as _restoring lets ApplyCore treat it as a round trip; the finally
            // block restores the previous marker even if applying throws.
            _restoring = again;
            try { ApplyCore(creature, again); }
            finally { _restoring = previous; }
        }
    }

    /// <summary>
    /// True when the target counts as invisible to the perceiver by one of the target's
    /// invisibility effects.
    /// </summary>
    public bool IsInvisibleTo(CreatureObject target, CreatureObject perceiver)
    {
        int anyRace = NumRaces;
        foreach (Effect effect in target.Effects)
        {
            if (effect.Type != 47) continue;
            // Only effects aimed at the perceiver's race or at every race, and whose Ints[3] is 0
            // or equal to the perceiver's GoodEvil, count.
            if (effect.Ints[1] != perceiver.Race && effect.Ints[1] != anyRace) continue;
            if (effect.Ints[3] != 0 && effect.Ints[3] != perceiver.GoodEvil) continue;
            // the improved kind hides from perceivers that see neither hidden nor imperceptible;
            // the others from those that see neither invisible nor imperceptible
            int required = effect.Ints[0] == 2 ? 6 : 5;
            // The first matching effect decides the result; a perceiver with vision flags 2 sees
            // through the improved kind, and one with flags 1 sees the other kinds.
            return (perceiver.VisionFlags & required) == 0;
        }
        return false;
    }

    /// <summary>
    /// The engine's fast flag for feedback filtering: true when the perceiver is blind or
    /// the target is invisible to it.
    /// </summary>
    public bool InvisibleFlag(CreatureObject perceiver, CreatureObject target) =>
        perceiver.Blind || (_invisibleCreatures.Count > 0 && IsInvisibleTo(target, perceiver));

    /// <summary>
    /// Breaking invisibility: normal invisibility and sanctuary are removed from the creature.
    /// </summary>
    internal void RemoveInvisibilityAndSanctuary(CreatureObject creature)
    {
        // A creature not in the invisibility set is skipped without scanning its effects.
        if (!_invisibleCreatures.Contains(creature.Id)) return;
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
        {
            if (i >= creature.Effects.Count) continue;
            Effect effect = creature.Effects[i];
            // Only kind-1 invisibility and DamageResistedFeedback effects break; improved
            // invisibility and imperceptibility stay.
            if ((effect.Type == 47 && effect.Ints[0] == 1)
                || effect.Type == DamageResistedFeedback)
            {
                if (Trace) Log($"[trace] {creature} breaks its invisibility ({effect})");
                RemoveEffect(creature, effect.Id);
                i = creature.Effects.Count;   // rescan from the end after a removal
            }
        }
    }

    internal int RemoveActionsTargeting(CreatureObject creature, GameObject? target)
    {
        ActionQueue queue = creature.Actions;
        int removed = 0;
        for (int runs = queue.GroupRuns(), run = 0; run < runs; run++)
        {
            LinkedListNode<ObjectAction>? first = queue.GroupRun(run);
            // Only groups whose last visible action has ActionId 12, 15 or 46 are candidates; a
            // null target matches every such group.
            if (first == null || ActionQueue.LastVisibleOfRun(first) is not
                    { ActionId: 12 or 15 or 46 } last) continue;
            if (target != null && last.TargetObject != target.Id) continue;
            if (Trace) Log($"[trace] {Time:0.000}s {creature} drops the group of its {last.GetType().Name} aimed at {Describe(last.TargetObject)}");
            queue.RemoveGroup(first.Value.GroupId);
            removed++;
            run = 0;
        }
        // The count of groups dropped.
        return removed;
    }

    // --------------------------------------------------------------- events

    internal long NextEventSeq() => _eventSeq++;
    /// <summary>
    /// Delayed destroys wait here, each with its due time and a sequence number from NextEventSeq.
    /// </summary>
    internal IReadOnlyList<PendingDestroy> PendingDestroys => _destroys;

    /// <summary>def_s_destroyobj.nss: delay, optional fade, then destroy.</summary>
    public void PostDestroyEvent(GameObject obj, float delay, uint caller, ScriptedDestroy? fade = null, bool onlyIfDead = false)
    {
        // The delay is truncated to whole milliseconds before the zero check, so a delay below a
        // millisecond runs deferred at once.
        float seconds = TruncateToMilliseconds(delay);
        if (seconds <= 0f)
        {
            if (Trace) Log($"[trace] destroy event for {obj} posted (no delay)");
            // A destroy without delay is deferred, so the code currently being
            // executed finishes first.
            Defer(() => RunDestroy(new PendingDestroy(Time, obj.Id, caller, fade, onlyIfDead, 0L)));
            return;
        }
        // The due time is the current time plus the delay; immediate destroys use sequence 0
        // instead of drawing a number.
        _destroys.Add(new PendingDestroy(Time + seconds, obj.Id, caller, fade, onlyIfDead, NextEventSeq()));
    }
}
