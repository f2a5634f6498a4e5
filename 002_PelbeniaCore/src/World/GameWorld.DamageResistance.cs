using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>Plays the force-block reaction on a creature: ignored for the dead and while the
    /// block is still its server animation, queued while a non-looping clip runs, and played as
    /// an overlay once it can show.</summary>
    internal void RequestForceBlock(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied) return;
        if (creature.ServerAnimation == ForceBlockAnimation)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: fblock not sent, the server animation is still {ForceBlockAnimation}");
            return;
        }
        // The server animation is set before the clip checks. A creature without the clip still
        // counts as blocking, and a repeat request returns early above until something resets the
        // animation.
        creature.ServerAnimation = ForceBlockAnimation;
        string? clip = CombatRules.Clip(this, creature, ForceBlockAnimation);
        if (clip is null || !CreatureHasAnimation!(creature, clip)) return;
        bool? showable = FlinchShowable(creature);            // no flinch either: the block is lost
        // While a non-looping clip or movement is under way, the block waits in the queue.
        if (showable is null) QueueOneShot(creature, clip, ForceBlockAnimation, overlay: true);
        else if ((bool)showable) PlayQueuedOverlay(creature, clip, ForceBlockAnimation);
    }

    /// <summary>The queued reaction's update: the running server state while moving, back to idle
    /// once stopped; a queued flinch is dropped for the dead, and otherwise plays once it can
    /// show, for what is left of its length.</summary>
    private void UpdateQueuedFlinch(CreatureObject creature)
    {
        // Movement holds the server state at 10002, and stopping hands it back to idle. Any other
        // state is left alone.
        if (creature.Moving) creature.ServerAnimation = 10002;
        else if (creature.ServerAnimation == 10002) SetServerIdle(creature, true);
        if (creature.Presentation.QueuedFlinch is not (var queued, var requested)) return;
        if (creature.IsDead || creature.DeathApplied)
        {
            creature.Presentation.QueuedFlinch = null;
            return;
        }
        bool? showable = FlinchShowable(creature);
        if (showable is null) return;              // still mid-swing: keep waiting
        // The queue is cleared before the false case is tested. A queued flinch meets a looping
        // clip and is dropped rather than kept.
        creature.Presentation.QueuedFlinch = null;
        if (!(bool)showable) return;
        // The wait already spent comes off the clip's length. A 1.2 s flinch requested 0.5 s ago
        // plays for 0.7 s.
        float remaining = CreatureAnimationLength!(creature, queued) - (float)(Time - requested);
        // The 0.05 s floor keeps a flinch that waited longer than its own length from getting a
        // zero or negative duration.
        PlayFlinch(creature, queued, Math.Max(remaining, 0.05f));
    }

    /// <summary>Whether a flinch can be shown now: only while the creature stands without a clip;
    /// null while it moves or a non-looping clip still runs.</summary>
    private static bool? FlinchShowable(CreatureObject creature)
    {
        // There are three answers: null means wait, true means show now, false means a looping
        // clip runs and the flinch is not shown.
        if (creature.Moving || (creature.Animation is not null && !creature.AnimationLoops)) return null;
        return creature.Animation is null;
    }

    /// <summary>Plays a flinch-family reaction; where the clip is an overlay row it is cut after
    /// the given duration, or after its own length.</summary>
    private void PlayFlinch(CreatureObject creature, string clip, float? duration)
    {
        creature.PlayAnimation(clip, false, overlay: false, 1, duration, HitVisualRules.DamageFlinch);
        // The cut applies only when the play actually took the clip as the creature's animation.
        float? stop = creature.Animation == clip ? CutFlinchOverlay(creature, clip, duration) : null;
        if (stop is { } capped) creature.CutOverlayAfter(capped);
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature} flinches (script damage): {clip}" +
                (stop is { } cut ? $", overlay cut after {cut * 1000:0} ms" : ""));
    }

    /// <summary>Plays a queued combat clip as an overlay, cut the same way as a flinch.</summary>
    private void PlayQueuedOverlay(CreatureObject creature, string clip, int id, float? duration = null)
    {
        creature.PlayAnimation(clip, false, overlay: true, duration: duration, id: id);
        if (creature.Animation == clip &&
            CutFlinchOverlay(creature, clip, duration) is { } capped) creature.CutOverlayAfter(capped);
    }

    /// <summary>Where a flinch-family clip is an overlay: the duration it is cut after, the clip's
    /// own length when no duration was given; null when the clip is no overlay.</summary>
    internal float? CutFlinchOverlay(CreatureObject creature, string clip, float? duration)
    {
        if (!CombatRules.IsOverlayRow(this, clip)) return null;
        return duration ?? CreatureAnimationLength!(creature, clip);
    }

    /// <summary>The immunity percent an object has against a damage mask: the lowest value of
    /// the covered damage types, clamped to -100..100.</summary>
    public static int DamageImmunityPercent(GameObject obj, int mask)
    {
        int percent = 0;
        // Only the low 15 bits of the mask are damage types; higher bits are ignored.
        for (int bit = 0; bit < 15; bit++)
            if ((mask & (1 << bit)) != 0)
            {
                // The stored byte is read as signed, so values above 127 become negative
                // percentages.
                int value = Math.Clamp((int)obj.DamageImmunity[bit], -100, 100);
                // A running result of 0 counts as unset, so the next covered type replaces it.
                // Covered types at 20 and 50 give 20; a negative value wins over any positive one.
                if (percent == 0 || value < percent) percent = value;
            }
        return Math.Clamp(percent, -100, 100);
    }

    /// <summary>Writes an immunity onto the lowest damage type its mask covers, clamped to
    /// -100..100.</summary>
    public static void SetDamageImmunity(GameObject obj, int mask, int value)
    {
        int single = mask & 0x7fff;
        // A mask with none of the 15 type bits set writes nothing.
        if (single == 0) return;
        // Only the lowest covered type is written. A mask of 0x0c writes type bit 2.
        int bit = System.Numerics.BitOperations.TrailingZeroCount(single);
        obj.DamageImmunity[bit] = (sbyte)Math.Clamp(value, -100, 100);
    }

    /// <summary>Recomputes one damage type's immunity from the object's remaining effects, for
    /// when an effect covering it ends.</summary>
    private static void RecomputeDamageImmunity(GameObject target, Effect removed)
    {
        int damageType = removed.Ints[0];
        int percent = 0;
        foreach (Effect e in target.Effects)
            if (e.Ints[0] == damageType)
            {
                if (e.Type == EffectTypes.DamageImmunityIncrease) percent += e.Ints[1];
                else if (e.Type == EffectTypes.DamageImmunityDecrease) percent -= e.Ints[1];
            }
        SetDamageImmunity(target, damageType, percent);
    }

    /// <summary>Cuts a delivered damage total by the target's immunity to its mask, printing the
    /// immunity line unless feedback is off.</summary>
    internal int DoDamageImmunity(GameObject target, GameObject? attacker, int damage, int mask, bool noFeedback, List<HitFeedbackLine>? hitFeedback = null)
    {
        int percent = DamageImmunityPercent(target, mask);
        // Integer division truncates toward zero. 50% of 7 removes 3 and deals 4. A negative
        // immunity adds damage: -50% of 10 deals 15.
        int reduced = percent * damage / 100;
        // Any positive immunity removes at least 1 point: 10% of 5 truncates to 0 and is raised to
        // 1.
        if (percent > 0 && reduced < 1) reduced = 1;
        // Only positive immunity prints a line; negative immunity changes the damage silently.
        if (!noFeedback && percent > 0)
        {
            if (Trace) Log($"[trace] damage immunity: {target} {percent}% to 0x{mask:x}, {damage} → {damage - reduced}");
            if (ImmunityTypes.FeedbackLine(Data.Tlk, ImmunityTypes.DamageImmunityFeedback, target.Name, DamageTypes.Word(Data.Tlk, mask)) is { } line)
                DamageFeedback(line, target, attacker, hitFeedback, ImmunityTypes.IsCombatFeedback(ImmunityTypes.DamageImmunityFeedback));
        }
        return damage - reduced;
    }

    /// <summary>Cuts the delivered damage against the strongest damage-resistance effect on the
    /// target and spends a limited one, removing it once exhausted; then applies the damage
    /// feats of a creature target. Printed to both participants outside a simulation.</summary>
    internal int DoDamageResistance(GameObject target, GameObject? attacker, int damage, int mask, bool simulate,
        List<HitFeedbackLine>? hitFeedback = null, int specialAttack = -1, DamageBonusParts? record = null)
    {
        Effect? effect = null;
        int hits = 0;
        foreach (Effect e in target.Effects)
            if (e.Type == EffectTypes.DamageResistance)
            {
                if ((e.Ints[0] & mask) != 0 && (effect is null || e.Ints[1] > effect.Ints[1])) effect = e;
                // One matching effect is enough to set this. Several matching effects still add
                // only one extra multiple.
                if ((e.Ints[3] & mask) != 0) hits = 1;
            }
        int amount = effect?.Ints[1] ?? 0;
        if (effect is not null && amount > 0)
        {
            int limit = effect.Ints[2];
            // The spent amount is damage times count. With damage 6 and one matching effect, 12 is
            // charged against the limit.
            int count = hits + 1;
            // In TSL, a creature's power attack adds one more multiple when the effect's fifth
            // value is 1.
            if (effect.Ints[4] == 1 && attacker is CreatureObject
                && IsTsl && SpecialAttacks.PowerAttack.Contains(specialAttack)) count++;
            int wouldDeal = count * damage;
            string? line;
            // A limit of 0 means unlimited: nothing is spent or removed, and the line reports the
            // smaller of the amount and the charged total.
            if (limit == 0) line = ResistanceLine(1454, target, Math.Min(amount, wouldDeal));
            else if (limit - wouldDeal < 1)
            {
                amount = limit;
                line = ResistanceLine(1456, target, limit);
                if (!simulate) RemoveEffect(target, effect.Id);
            }
            else
            {
                int dealt = Math.Min(amount, wouldDeal);
                line = ResistanceLine(1456, target, dealt, limit - dealt);
                // The stored remainder subtracts the charged total, while the printed remainder
                // subtracts only what this hit soaked.
                if (!simulate) effect.Ints[2] = limit - wouldDeal;
            }
            // A simulation neither spends nor removes the effect and prints nothing, but it still
            // returns the soaked result.
            if (!simulate)
            {
                if (Trace) Log($"[trace] damage resistance: {target} {amount} against 0x{mask:x} (limit {limit})");
                DamageFeedback(line, target, attacker, hitFeedback, combat: true);
            }
        }
        if (target is CreatureObject withFeats)  // toughness sits between resistance and reduction
        {
            int toughness, wookiee;
            if (IsTsl) damage = TslFeatResistance(withFeats, damage, out toughness, out wookiee);
            else
            {
                if (TslRules.Feats(Data)) damage = PainFeatResistance(withFeats, damage);
                toughness = withFeats.HasFeat(ImprovedToughnessFeat) ? 2 : 0;
                wookiee = withFeats.HasFeat(WookieeEnduranceFeat) ? 2 : 0;
                // On this path damage can drop below zero. The final Math.Max keeps the return at
                // 0 or above.
                damage -= toughness + wookiee;
            }
            if (record is not null) { record.Toughness = toughness; record.WookieeToughness = wookiee; }
        }
        // The resistance amount comes off after the feats.
        return Math.Max(0, damage - amount);
    }

    /// <summary>The TSL hit-taken feats: the pain line's fraction, then Improved Toughness (10%,
    /// at least 2) and the Wookiee toughness line (8 plus 10% of the rest, 5 plus 5%, or a flat 2).</summary>
    public static int TslFeatResistance(CreatureObject creature, int damage)
        => TslFeatResistance(creature, damage, out _, out _);

    /// <summary>The same, reporting the toughness and Wookiee takes separately.</summary>
    public static int TslFeatResistance(CreatureObject creature, int damage, out int toughness, out int wookiee)
    {
        toughness = wookiee = 0;
        damage = PainFeatResistance(creature, damage);
        if (creature.HasFeat(ImprovedToughnessFeat))
            damage -= toughness = Math.Max(2, (int)(damage * 0.1));
        // Only the highest Wookiee feat applies. Tier III on 28 takes 8 + 20*10/100 = 10. On 5 it
        // still takes 8, leaving -3, which callers must floor.
        if (creature.HasFeat(WookieeToughnessIIIFeat)) wookiee = damage > 8 ? 8 + (damage - 8) * 10 / 100 : 8;
        else if (creature.HasFeat(WookieeToughnessIIFeat)) wookiee = damage > 5 ? 5 + (damage - 5) * 5 / 100 : 5;
        else if (creature.HasFeat(WookieeEnduranceFeat)) wookiee = 2;
        return damage - wookiee;
    }

    /// <summary>The Ignore Pain / Inner Strength fraction of an incoming hit.</summary>
    public static int PainFeatResistance(CreatureObject creature, int damage)
    {
        // Tiers are checked from highest to lowest, so only the best of the two feat lines counts.
        double fraction = creature.HasFeat(IgnorePainIIIFeat) || creature.HasFeat(InnerStrengthIIIFeat) ? 0.15
            : creature.HasFeat(IgnorePainIIFeat) || creature.HasFeat(InnerStrengthIIFeat) ? 0.1
            : creature.HasFeat(IgnorePainFeat) || creature.HasFeat(InnerStrengthFeat) ? 0.05 : 0;
        // The fraction taken truncates. 0.15 of 10 takes 1 and leaves 9.
        return fraction > 0 ? damage - (int)(damage * fraction) : damage;
    }

    /// <summary>Soaks damage against the strongest damage-reduction effect on the target: a
    /// limited one is spent and removed once exhausted, a hit whose power reaches the level
    /// goes through, and a rule hook may change the reduction. Returns the damage after the
    /// soak; the feedback goes to both participants outside a simulation.</summary>
    public int DoDamageReduction(GameObject target, GameObject? attacker, int damage, int power, bool simulate,
        List<HitFeedbackLine>? hitFeedback = null)
    {
        Effect? effect = null;
        foreach (Effect e in target.Effects)
            if (e.Type == EffectTypes.DamageReduction && (effect is null || e.Ints[0] > effect.Ints[0]))
                effect = e;
        if (effect is null)
            return target is CreatureObject ? Math.Max(0, damage) : damage;
        int limit = effect.Ints[2];
        int level = effect.Ints[1];
        int reduction = effect.Ints[0];
        // The limited pool is charged before the power check below, so a hit that bypasses the
        // reduction still spends it. It is charged the full damage, not the amount soaked: a limit
        // of 20 against a 6-point hit leaves 14.
        if (limit != 0)  // an exhausted reduction is removed, outside a simulation
        {
            // The last hit soaks only what is left of the pool, and the effect goes. A limit of 5
            // against 8 damage soaks 5 and removes the effect.
            if (limit - damage <= 0)
            {
                reduction = limit;  // the final hit soaks the remaining amount
                if (!simulate) RemoveEffect(target, effect.Id);
            }
            else if (!simulate) effect.Ints[2] = limit - damage;
        }
        // Only the low byte of power counts. Power 3 against level 2 passes all damage through,
        // with no feedback and no hook.
        if ((power & 0xff) >= level) return damage;
        if (RuleHooked("DamageReduction"))
        {
            // The hook receives the default reduction and may lower or raise it. Its result is
            // floored at 0.
            reduction = Math.Max(0, RunRuleHook("DamageReduction", new RuleInputs()
                .Object("target", target.Id).Object("attacker", attacker?.Id ?? Invalid)
                .Int("damage", damage).Int("power", power & 0xff).Int("level", level).Int("limit", limit)
                .Int("reduction", reduction), reduction));
            // A hook that zeroes the reduction returns the full damage and prints no line.
            if (reduction == 0) return Math.Max(0, damage);  // no feedback
        }
        if (!simulate)
        {
            int reduced = Math.Min(reduction, damage);
            // A limited pool that this hit used up reports the limit itself, matching the soak set
            // above.
            string line = limit == 0 ? ResistanceLine(DamageReductionStrRef, target, reduced)
                : limit <= damage ? ResistanceLine(DamageReductionLimitedStrRef, target, limit)
                : ResistanceLine(DamageReductionLimitedStrRef, target, reduced, limit - reduced);
            if (Trace) Log($"[trace] damage reduction: {target} {reduction} at level {level} against power {power & 0xff} (limit {limit})");
            DamageFeedback(line, target, attacker, hitFeedback, combat: true);
        }
        return Math.Max(0, damage - reduction);
    }

    /// <summary>A resistance or reduction line from the talk table: CUSTOM0 the target's name,
    /// CUSTOM1 the amount, CUSTOM2 the remaining limited amount.</summary>
    private string ResistanceLine(uint strRef, GameObject target, int amount, int remaining = 0)
        => Data.Tlk.GetString(strRef)
                  .Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal)
                  .Replace("<CUSTOM1>", amount.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                  .Replace("<CUSTOM2>", remaining.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>Prints a resistance/reduction line to a creature target and to the attacker, or
    /// collects it into the hit-feedback block while one is being built.</summary>
    private void DamageFeedback(string line, GameObject target, GameObject? attacker, List<HitFeedbackLine>? hitFeedback, bool combat = false)
    {
        // While a hit-feedback block is being built, the line only goes into the block and nothing
        // is sent now.
        if (hitFeedback is not null) { hitFeedback.Add(new HitFeedbackLine(line, combat)); return; }
        // Only creature targets receive the line; the attacker receives it whatever kind of object
        // it is.
        if (target is CreatureObject) SendFeedback(target, line, combat);
        if (attacker is not null) SendFeedback(attacker, line, combat);
    }

    /// <summary>Sets the form a creature shows; false for a form the creature does not know.</summary>
    public bool SetCurrentForm(CreatureObject creature, int row)
    {
        if (!Forms.Knows(creature, row)) return false;
        creature.CurrentForm = row;
        if (Trace) Log($"[trace] {creature}: current form {row}");
        return true;
    }

    /// <summary>Sets the form from the HUD, whose list holds only forms the creature knows.</summary>
    public void SetFormFromHud(CreatureObject creature, int row)
    {
        // No Forms.Knows check is made here; the HUD's list is the only filter.
        creature.CurrentForm = row;
        if (Trace) Log($"[trace] {creature}: form {row} from the HUD");
    }

    /// <summary>Grants the spell at a spells.2da row into the powers of the creature's last class;
    /// false for an unknown row, a creature without classes, a player whose last class is no
    /// Jedi class, or a spell already known.</summary>
    public bool GrantSpell(CreatureObject creature, int row)
    {
        if (row < 0 || row >= Data.Get2DA("spells").RowCount || creature.Classes.Count == 0) return false;
        int lastClass = creature.Classes[^1].Class;
        // Only the player needs a Jedi last class; other creatures may gain powers under any
        // class.
        if (creature.IsPC && !LevelRules.IsJediClass(Data, lastClass)) return false;
        List<int> powers = LevelRules.PowersOf(creature, lastClass);
        // A spell already listed is refused, so the powers list never holds duplicates.
        if (powers.Contains(row)) return false;
        powers.Add(row);
        if (Trace) Log($"[trace] {creature}: granted spell {row}");
        return true;
    }

    /// <summary>Applies a fury effect: the damage bonus restarts at 0, and the fury level is taken
    /// from the effect's spell.</summary>
    internal static void ApplyFury(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature) return;
        // A restart at 0 also switches fury on, since -1 marks a creature without fury.
        creature.FuryDamageBonus = 0;
        int level = FuryLevelOf(effect.SpellId);
        if (level != 0) creature.FuryLevel = level;   // any other spell keeps the level
    }

    /// <summary>The fury level of a spell row, 0 for a spell that is no fury.</summary>
    public static int FuryLevelOf(int spell) => spell switch
    {
        FurySpell or WookieeRage1Spell => 7,
        ImprovedFurySpell or WookieeRage2Spell => 8,
        MasterFurySpell or WookieeRage3Spell => 9,
        _ => 0,
    };

    /// <summary>Clears the fury of a creature whose last rage effect came off.</summary>
    private static void RemoveFury(CreatureObject creature)
    {
        foreach (Effect effect in creature.Effects)
            if (effect.Type == EffectTypes.Fury) return;
        // -1 is the off marker that FuryDamage and CountFuryRound test. Any remaining Rage effect
        // returns above and keeps the fury.
        creature.FuryDamageBonus = -1;
        creature.FuryLevel = 0;
    }

    /// <summary>The fury damage of a rolled hit: the attacker's current bonus, TSL only.</summary>
    internal static int FuryDamage(CreatureObject attacker, bool tsl)
        => tsl && attacker.FuryDamageBonus != -1 ? attacker.FuryDamageBonus : 0;

    /// <summary>At a round's end, raises the attacker's fury bonus (up to 6) when the round's
    /// damage reached the target's hit points.</summary>
    internal void CountFuryRound(CreatureObject attacker, GameObject target, List<AttackOutcome> attacks)
    {
        // The bonus stops growing at 6 and never grows while fury is off.
        if (!TslRules.Powers(Data) || attacker.FuryDamageBonus == -1 || attacker.FuryDamageBonus >= 6) return;
        int hitPoints;
        if (target is CreatureObject creature) hitPoints = creature.HitPointsWithTemporary;
        else if (target is SituatedObject situated) hitPoints = situated.CurrentHitPoints;
        else return;
        int applied = 0;
        foreach (AttackOutcome attack in attacks)
            if (attack.Damage > 0) applied += attack.Damage;
        // Attacks of 7 and 5 against 12 hit points raise the bonus by one. A round raises it by
        // one at most.
        if (applied < hitPoints) return;
        attacker.FuryDamageBonus++;
        if (Trace) Log($"[trace] fury: {attacker}'s round deals {applied} against {target}'s {hitPoints} hit points: bonus {attacker.FuryDamageBonus}");
    }

    /// <summary>The visual effect created at the moment a hit lands, handing the presentation the
    /// resolved impact point.</summary>
    public event Action<HitImpactPlayed>? HitImpact;

    /// <summary>A special attack's own visual on the attacker, at the hook its kind of attack uses.</summary>
    public event Action<SpecialAttackVisualPlayed>? SpecialAttackVisual;

    internal void PlaySpecialAttackVisual(CreatureObject attacker, int feat, int weaponClass, bool ranged)
    {
        // A melee feat is mapped to its clip equivalent before the row lookup.
        if (!ranged) feat = SpecialAttacks.MeleeClipEquivalent(feat);
        int row = HitVisualRules.SpecialAttackRow(feat, weaponClass);
        if (row < 0) return;
        int effectRow = VisualEffectRow(row);
        string? node = effectRow < 0 ? null : Data.Get2DA("visualeffects").GetString(effectRow, "imp_impact_node");
        if (node is null || node.Length == 0) return;            // no node, no effect
        string hook = HitVisualRules.SpecialAttackHook(ranged);
        bool bothHands = HitVisualRules.SpecialAttackBothHands(weaponClass);
        if (Trace) Log($"[trace] {Time:0.00}s special attack visual {row} ({node}) on {attacker} at {hook}{(bothHands ? " (both hands)" : "")}");
        SpecialAttackVisual?.Invoke(new(attacker, row, node, hook, bothHands));
    }

    internal int VisualEffectRow(int id)
    {
        // Lookup results are cached, a row that was not found included, so a miss does not search
        // the table again.
        if (!_visualEffectRows.TryGetValue(id, out int row))
            _visualEffectRows[id] = row = Data.Get2DA("visualeffects").FindRow(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return row;
    }

    internal void PlayHitImpact(CreatureObject target, int row, Vector3 direction, string node)
    {
        int effectRow = VisualEffectRow(row);
        string? model = effectRow < 0 ? null : Data.Get2DA("visualeffects").GetString(effectRow, "imp_impact_node");
        if (model is null || model.Length == 0) return;            // no model, no impact
        // The slot is held for the impact model's own clip length.
        int slot = target.ImpactSlots.Acquire(Time, AnimationLength(model, "impact"));
        if (Trace) Log($"[trace] {Time:0.00}s impact {row} ({model}) on {target} slot {slot}");
        if (slot < 0) return;                                      // all used
        // The direction the target faces, in the presentation's y-forward frame.
        var away = new Vector3(-MathF.Sin(target.Facing), MathF.Cos(target.Facing), 0);
        // An empty node falls back to "impact".
        HitImpact?.Invoke(new(row, model, target, slot, node.Length == 0 ? "impact" : node,
            target.Facing, HitVisualRules.ImpactYaw(direction, away)));
    }

    /// <summary>A one-point visual effect at a node of an object, at the object's position.</summary>
    internal void PlayPointEffectAt(GameObject anchor, int row, string node)
    {
        if (Trace) Log($"[trace] {Time:0.00}s point effect {row} at {node} of {anchor}");
        RaiseVisualEffect(new(0, row, anchor, anchor.Position, false, null, 0, false, Node: node, Point: true));
    }

    /// <summary>A one-point visual effect at a world position, with no anchor object.</summary>
    internal void PlayPointEffectAt(Vector3 position, int row)
    {
        if (Trace) Log($"[trace] {Time:0.00}s point effect {row} at {position}");
        RaiseVisualEffect(new(0, row, null, position, false, null, 0, false, Point: true));
    }

    /// <summary>The victim's side of a hit: a one-shot flinch the same frame the damage lands,
    /// as a side overlay while a non-looping body clip still runs.</summary>
    private void HitFlinch(ClipAttack attack)
    {
        if (attack.Target is not CreatureObject victim
            || !HitVisualRules.FlinchesOnHit(this, victim, attack.SpecialAttack)) return;
        string? clip = CombatRules.Clip(this, victim, HitVisualRules.DamageFlinch);
        if (clip is null) return;
        // A side overlay is used only over a live victim's running non-looping clip that is not
        // itself an overlay. Otherwise the flinch replaces the body clip.
        if (victim is { Animation: not null, AnimationLoops: false, AnimationOverlay: false, IsDead: false })
        {
            victim.PlaySideOverlay(clip);
            if (Trace) Log($"[trace] {Time:0.00}s {victim} flinches: {clip} (over its {victim.Animation})");
        }
        else
        {
            victim.PlayAnimation(clip, false, false, 1, null, HitVisualRules.DamageFlinch);
            if (Trace) Log($"[trace] {Time:0.00}s {victim} flinches: {clip}");
        }
    }

    /// <summary>The target's visual beat of a hit: the impact on a creature facing back to the
    /// attacker, or two point effects on a door.</summary>
    private void HitVisual(CreatureObject attacker, ClipAttack attack)
    {
        switch (attack.Target)
        {
            case CreatureObject victim:
                // The direction runs from the victim toward the attacker.
                PlayHitImpact(victim, HitVisualRules.ImpactRow(false, attack.WeaponAttackType),
                    attacker.Position - victim.Position, "impact");
                break;
            case DoorObject door:
                PlayPointEffectAt(door, 4003, "lookathook");
                PlayPointEffectAt(door, 4011, "lookathook");
                break;
        }
    }

    /// <summary>A parried attacker whose rules say so drops its running clip.</summary>
    private void AbortOnParry(CreatureObject attacker)
    {
        if (!HitVisualRules.AbortsOnParry(this, attacker)) return;
        // A null clip stops whatever is playing.
        attacker.PlayAnimation(null, true);
        if (Trace) Log($"[trace] {Time:0.00}s {attacker} aborts on parry");
    }

    /// <summary>The spark at a creature's lightsaber hook.</summary>
    private void ContactSpark(CreatureObject creature) => PlayPointEffectAt(creature, 4011, "lightsaberhook");

    public event Action<CreatureObject, string>? SoundSetSpoken;

    /// <summary>The party member who went down last (null before any).</summary>
    public CreatureObject? LastPartyMemberDown { get; private set; }

    /// <summary>A party member's death: remembered, auto-pause while others still stand, control
    /// passes on when the leader went down, and the party-member-down tutorial may show.</summary>
    internal void PartyMemberDown(CreatureObject member)
    {
        LastPartyMemberDown = member;
        // Auto-pause fires only while at least one other member still stands.
        if (PartyMembers.Any(m => m != member && !m.IsDead)) TriggerAutoPause(AutoPauseTrigger.PartyKilled);
        if (member == Leader) PassControl(true);
        TryPartyMemberDownTutorial();
    }

    private void TryPartyMemberDownTutorial()
    {
        // A solo party never sees this tutorial, and it is shown at most once per campaign.
        if (!Campaign.TutorialsShown.Contains(PartyMemberDiesTutorial) && PartyMembers.Count > 1)
            ShowTutorial(PartyMemberDiesTutorial);
    }

    /// <summary>Passes control to the next standing member.</summary>
    public bool PassControl(bool playSound) => SwitchToNextStandingMember(1, playSound);

    /// <summary>Passes control `steps` standing members onward, skipping downed ones; up to 3
    /// passes per step, so an all-downed party stays as it is; the select line plays once, at
    /// the end.</summary>
    public bool SwitchToNextStandingMember(int steps, bool playSound)
    {
        CreatureObject? previous = Leader;
        if (previous is null || PartyMembers.Count < 2) return false;
        int passed = 0;
        // The bound of three passes per step keeps the walk finite when no member stands.
        for (int i = 0; i < 3 * steps; i++)
        {
            IReadOnlyList<CreatureObject> members = PartyMembers;
            // PartyMembers is read again on each pass, and the member at index 1 is always the one
            // taken as next. A party that has shrunk below two ends the walk with false.
            int next = members.Count < 2 ? -1 : PartySlotOf(members[1]) ?? -1;
            if (next < 0) return false;
            CreatureObject candidate = members[1];
            SetPartyLeader(next);
            Log($"[party] control passes to {candidate}{(candidate.IsDead ? " (down)" : "")}");
            // A downed member may take the seat on the way past but does not count as a step. Only
            // a standing member ends the walk.
            if (!candidate.IsDead && ++passed >= steps)
            {
                // The select line plays once at the end, and only when the seat changed hands.
                if (playSound && candidate != previous) PlaySelectSound(candidate);
                return true;
            }
        }
        return false;
    }

    /// <summary>The HUD's character-list switch: picked=false advances control that many steps;
    /// picked=true makes the listed member leader, a dead or downed one refused.</summary>
    public bool ChangeLeaderFromMenu(int member, bool picked = false)
    {
        IReadOnlyList<CreatureObject> members = PartyMembers;
        // Index 0 is refused, as are indexes past the end of the list.
        if (member < 1 || member >= members.Count) return false;
        // Unpicked, the index is used as a number of standing members to advance.
        if (!picked) return SwitchToNextStandingMember(member, false);
        CreatureObject candidate = members[member];
        return !candidate.IsDead && !IsDowned(candidate)
               && PartySlotOf(candidate) is int next && SetPartyLeader(next);
    }

    /// <summary>Passes control onward, playing the select line on the change.</summary>
    public bool ChangeCharacter() => PassControl(true);

    /// <summary>The last standing member gets the leader's seat.</summary>
    public bool ChangeCharacterBack()
    {
        IReadOnlyList<CreatureObject> members = PartyMembers;
        if (Leader is null || members.Count < 2) return false;
        // The scan runs from the end of the list and stops before index 0, so the last standing
        // member found is chosen.
        for (int i = members.Count - 1; i >= 1; i--)
            if (!members[i].IsDead)
            {
                Log($"[party] control passes back to {members[i]}");
                return SwitchPartyLeader(i, true);
            }
        return false;
    }

    /// <summary>Makes the member at a party index leader; the select line plays when a different,
    /// standing member took the seat.</summary>
    public bool SwitchPartyLeader(int index, bool playSound)
    {
        IReadOnlyList<CreatureObject> members = PartyMembers;
        if (index < 0 || index >= members.Count || PartySlotOf(members[index]) is not int slot) return false;
        CreatureObject? previous = Leader;
        CreatureObject candidate = members[index];
        if (!SetPartyLeader(slot)) return false;
        // Checking Leader against the candidate confirms the seat was actually taken before the
        // line plays.
        if (playSound && Leader == candidate && candidate != previous && !candidate.IsDead && !IsDowned(candidate))
            PlaySelectSound(candidate);
        return true;
    }

    /// <summary>Plays a randomly picked select line of the creature's soundset.</summary>
    private void PlaySelectSound(CreatureObject creature)
    {
        // Rand(3) yields 0 to 2, so the entry is one of 6, 7 or 8.
        int entry = 6 + Rand(3);
        string? line = SoundSetSound(creature, entry);
        Log($"[party] {creature} select line (soundset {creature.SoundSet} entry {entry}): {line ?? "none"}");
        PlaySoundSet(creature, entry + 1, SoundSetSource.Client, CreatureVocalsGroup(creature));
    }

    /// <summary>The sound behind one soundset entry: the entry's strref looked up in the talk
    /// table, or null where the entry has no sound.</summary>
    public string? SoundSetSound(CreatureObject creature, int entry)
    {
        try
        {
            // Failed loads are cached as null as well, so a soundset with no resref or no readable
            // file is looked up only once.
            if (!_soundSets.TryGetValue(creature.SoundSet, out SsfFile? ssf))
                _soundSets[creature.SoundSet] = ssf = Data.Get2DA("soundset").GetString(creature.SoundSet, "resref") is { Length: > 0 } resref
                    && Data.Resources.TryRead(new ResourceId(resref, ResourceType.Ssf)) is { } bytes ? SsfFile.Read(bytes) : null;
            if (ssf?.StrRef(entry) is not { } strRef) return null;
            TlkEntry? record = Data.Tlk.GetEntry(strRef);
            return record?.SoundResRef is { Length: > 0 } sound ? sound : null;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or KeyNotFoundException)
        {
            _soundSets[creature.SoundSet] = null;  // no line, without retrying
            return null;
        }
    }

    /// <summary>The player while an area load is under way.</summary>
    internal CreatureObject? LoadingPlayer { get; set; }

    /// <summary>Re-awards the alignment mastery: a fully dark creature gets the dark side mastery,
    /// a fully light one the light side mastery, anything between neither.</summary>
    public void UpdateAlignmentMastery(CreatureObject creature)
    {
        switch (creature.GoodEvil)
        {
            case 0:  // fully dark
                RemoveMastery(creature, EffectTypes.LightSideMastery);
                // Re-applying a mastery already held replaces it with a fresh one.
                ApplyMastery(creature, EffectTypes.DarkSideMastery);
                break;
            case 100:  // fully light
                RemoveMastery(creature, EffectTypes.DarkSideMastery);
                ApplyMastery(creature, EffectTypes.LightSideMastery);
                break;
            default:  // the middle keeps no mastery
                RemoveMastery(creature, EffectTypes.LightSideMastery);
                RemoveMastery(creature, EffectTypes.DarkSideMastery);
                break;
        }
    }

    /// <summary>Replaces a mastery with a fresh innate one created by the creature.</summary>
    private void ApplyMastery(CreatureObject creature, int type)
    {
        // Removing first keeps repeated calls from stacking masteries of one type.
        RemoveMastery(creature, type);
        var mastery = new Effect(type) { Subtype = 0, Creator = creature.Id, SpellId = -1, Exposed = true };
        ApplyEffect(creature, mastery, EffectDuration.Innate, 0);
    }

    private void RemoveMastery(CreatureObject creature, int type)
    {
        foreach (Effect effect in creature.Effects)
            if (effect.Type == type)                    // removing the first match
            {
                if (Trace) Log($"[trace] {creature}: remove {(type == EffectTypes.LightSideMastery ? "light" : "dark")} side mastery #{effect.Id}");
                RemoveEffect(creature, effect.Id);
                break;
            }
    }

    /// <summary>Applies a light or dark side mastery: the dark one's force points for a Consular,
    /// the class bonuses for the player, and the ability visual.</summary>
    private bool ApplyMasteryEffect(GameObject target, Effect mastery)
    {
        // A non-creature accepts the effect without any change.
        if (target is not CreatureObject creature) return true;
        bool light = mastery.Type == EffectTypes.LightSideMastery;
        bool restoring = _restoring is not null;
        bool restored = restoring && _restoringPointsIncluded;
        if (!light)
        {
            // These are reset before the Consular check, so any other creature records 0 points
            // added.
            mastery.Ints[0] = 0;
            mastery.MasteryForcePointsAdded = 0;
            if (HasConsularSlot(Data, creature))          // a Consular gains 50 force points
            {
                // A restore that includes points rebuilds the maximum from the level rules plus
                // 50, rather than adding 50 to the loaded maximum.
                creature.MaxForcePoints = restored
                    ? LevelRules.MaxForcePoints(Data, creature) + DarkMasteryForcePoints
                    : creature.MaxForcePoints + DarkMasteryForcePoints;
                mastery.MasteryForcePointsAdded = DarkMasteryForcePoints;
            }
        }
        // while restoring the player or the loading player; live only a leader who is the player
        bool classBonus = restoring ? creature == Player || creature == LoadingPlayer : creature == Leader && creature == Player;
        if (classBonus)
            foreach ((int classId, _) in creature.Classes)
            {
                if (light) ApplyLightMasteryClass(creature, mastery, MasteryGroup(classId));
                else ApplyDarkMasteryClass(creature, mastery, MasteryGroup(classId), addForcePoints: !restored);
            }
        Effect visual = MasteryChild(mastery, EffectTypes.Icon);  // the visual, never classes
        // The visual depends on the side of the mastery and, for the dark side, on whether the
        // game is TSL.
        visual.Ints[0] = light ? LightMasteryIcon : IsTsl ? TslDarkMasteryIcon : DarkMasteryIcon;
        ApplyCore(creature, visual);
        if (Trace) Log($"[trace] {creature}: {(light ? "light" : "dark")} side mastery #{mastery.Id}{(restoring ? " restored" : "")} " +
            $"(GoodEvil {creature.GoodEvil}, {(classBonus ? "class bonuses" : "icon only")}; " +
            $"HP {creature.CurrentHitPoints}/{creature.MaxHitPoints}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints})");
        return true;
    }
}
