using Pelbenia.Core.Script.RoundCombat;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Empties the object's action queue and undoes the side state of each cleared action. Started
    /// item casts and spell casts that are not clearable are put back in their original order. An
    /// uncommandable object keeps its whole queue.
    /// </summary>
    public void ClearAllActions(GameObject obj)
    {
        // Stalls is told before the commandable check, so a refused clear is recorded as well.
        Stalls.Cleared(obj, obj.Actions.Count, !obj.Commandable);
        if (!obj.Commandable)
        {
            if (Trace && (obj.Actions.Count > 0 || obj is CreatureObject { ForcedDestination: not null }))
                Log($"[trace] {Time:0.000}s {obj}: ClearAllActions refused (uncommandable)");
            return;
        }

        // After the first conversation action, the rest of that batch are state no-ops.
        bool conversationCleared = false;
        bool combatCleared = false;
        List<ObjectAction>? castsKept = null;
        // Read before the loop because the queue is emptied afterwards. Only a play-animation
        // action at the head of the queue counts.
        bool shouldStayCrouched = obj is CreatureObject creature
            && creature.Actions.First?.Value is PlayAnimationAction starter
            && starter.ShowsItsLoop(creature);

        // The queue is only read here. Kept actions collect in castsKept, and the queue is changed
        // only after the loop ends.
        foreach (var action in obj.Actions)
        {
            // An item cast that has begun (ElapsedMs is no longer negative) is kept in the queue.
            if (action is ItemCastAction { ElapsedMs: >= 0 } wrapUp)
            {
                (castsKept ??= []).Add(wrapUp);
                if (Trace)
                    Log($"[trace] {Time:0.000}s {obj}: item cast of {wrapUp.Use.Item.TemplateResRef} at {wrapUp.ElapsedMs:0} ms" +
                        $" isn't clearable: kept");
                continue;
            }
            // Started item casts were skipped above, so only item casts that had not begun mark
            // combat as cleared. That flag later flushes the scheduled equips.
            if (action is AttackAction or ItemCastAction)
                combatCleared = true;
            // Security and lock actions whose clip has started must give up the server idle state.
            if (action is SecurityAction { ClipStarted: true } or LockAction { ClipStarted: true })
                if (obj is CreatureObject interrupted)
                    SetServerIdle(interrupted, false);
                // A cleared demolitions action pushes the pose back out of it.
                if (action is MineAction or SetMineAction)
                    if (obj is CreatureObject miner)
                    {
                        if (Trace)
                            Log($"[trace] {Time:0.000}s {miner}: Demolitions action 0x{action.ActionId:x2} cleared" +
                                (action is MineAction { ClipStarted: true } || action is SetMineAction { ClipStarted: true }
                                    ? " during its clip" : " before its clip"));
                        // Reset even for a dead miner; only the pose change below needs a living
                        // one.
                        miner.SetMineFaced = false;
                        // A dead creature, or one whose death is applied, keeps its pose.
                        if (!miner.IsDead && !miner.DeathApplied)
                        {
                            SetServerIdle(miner, false);
                            miner.PlayAnimation(null, interpolate: true);
                            miner.IdleState.Interrupt();
                        }
                    }
                // An action with ID 40 whose target placeable still has an open pending gets that
                // open cancelled, so it does not complete once its action is gone.
                if (action.ActionId == 40 && Get(action.TargetObject) is PlaceableObject pending
                    && pending.PendingOpen)
                    CancelContainerOpen(pending);
                if (action is AttackAction)
                    if (obj is CreatureObject creatureAttacker)
                    {
                        if (Trace && (creatureAttacker.AttackTarget != null || creatureAttacker.AttemptedAttackTarget != null))
                            Log($"[trace] {Time:0.000}s {creatureAttacker}: queued attack cleared, attack target" +
                                $" {creatureAttacker.AttackTarget?.ToString() ?? "none"} and attempted" +
                                $" {creatureAttacker.AttemptedAttackTarget?.ToString() ?? "none"} dropped");
                        // Both targets are dropped so the round does not pick the attack up again.
                        creatureAttacker.AttackTarget = null;
                        creatureAttacker.AttemptedAttackTarget = null;
                        RequestIdle(creatureAttacker, force: false);
                    }
                // Clearing the conversation actions lowers the dialog state once; a cleared resume
                // releases the paused conversation.
                if (action is StartConversationAction && !conversationCleared)
                {
                    // Several queued StartConversationAction entries lower the dialog state only
                    // once.
                    SetDialogState(false);
                    conversationCleared = true;
                }
                else if (action is ResumeConversationAction && obj.ConversationPaused)
                {
                    if (Trace)
                        Log($"[trace] {Time:0.000}s {obj}: queued resume cleared, conversation released");
                    SetConversationPaused(obj, paused: false);
                }
                else if (action is ItemCastAction itemCast
                    && obj is CreatureObject itemCaster)
                {
                    // The cast had not begun yet.
                    if (Trace)
                        Log($"[trace] {Time:0.000}s {itemCaster}: item cast of {itemCast.Use.Item.TemplateResRef}" +
                            " cleared before it began");
                    itemCaster.AttemptedSpellTarget = null;
                    itemCaster.SpellTarget = null;
                    RequestIdle(itemCaster, force: false);
                }
                else if (action is CastSpellAction castCleared && obj is CreatureObject caster)
                {
                    // A cast that may not be cleared stays queued.
                    if (!castCleared.Clearable)
                    {
                        (castsKept ??= []).Add(castCleared);
                        if (Trace)
                            Log($"[trace] {caster}: cast of spell {castCleared.Cast.Spell} at" +
                                $" {castCleared.ElapsedMs:0} ms isn't clearable: kept");
                        // A kept spell cast skips the clearing of its targets, its force point
                        // payment and its pose.
                        continue;
                    }
                    Log($"[combat] {caster}: cast of spell {castCleared.Cast.Spell} cleared" +
                        (castCleared.Started ? $" at {castCleared.ElapsedMs:0} ms" : " before it began"));
                    // A cleared spell cast also counts as combat for the equip flush.
                    combatCleared = true;
                    caster.AttemptedSpellTarget = null;
                    caster.SpellTarget = null;
                    // Cleared together with the targets, so the flag does not carry over to a
                    // later cast.
                    caster.ForcePointsPaid = false;
                    // A living caster goes back to its idle pose.
                    if (!caster.IsDead && !caster.DeathApplied)
                    {
                        SetServerIdle(caster, false);
                        caster.PlayAnimation(null, interpolate: true);
                        caster.IdleState.Interrupt();
                    }
                }
        }
        // The kept casts are appended to the now empty queue, so they end up at its front in their
        // old relative order.
        obj.Actions.Clear();
        // Casts that may not be cleared go back into the queue.
        if (castsKept != null)
            foreach (var action in castsKept)
                obj.Actions.AddLast(action);
        if (obj is CreatureObject cleaned)
        {
            // Uses the head action seen before the queue was emptied.
            if (shouldStayCrouched)
                KeepClearedLoop(cleaned);
            cleaned.ForcedDestination = null;
            cleaned.ForcedAirborne = false;
            JumpLandings.Release(cleaned);
            EndJumpKeyHold(cleaned);
            cleaned.ResetPathRequest();
            cleaned.LastBumped = null;
            // Only when an attack, an unstarted item cast or a clearable spell cast was dropped.
            if (combatCleared)
                FlushScheduledEquips(cleaned);
            // Runs for every creature, even when no attack was queued.
            ClearAllAttacks(cleaned);
        }
    }

    // Drops the hits not yet sent, the current result and the attack record of the creature's round.
    internal void ClearAllAttacks(CreatureObject creature)
    {
        var round = creature.Round;
        if (Trace && round.PendingHits.Count > 0)
            Log($"[trace] {Time:0.000}s {creature}: {round.PendingHits.Count} unsent hit(s) of the swing" +
                " under way dropped by ClearAllActions");
        round.PendingHits.Clear();
        round.CurrentResult = null;
        round.AttackRecord = null;
    }

    // Equip changes still scheduled in the round are flushed into the action queue.
    internal void FlushScheduledEquips(CreatureObject creature)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited. As a result, the
        // last scheduled equip is queued first.
        for (int i = creature.ScheduledAttacks.Count - 1; i >= 0; i--)
            if (creature.ScheduledAttacks[i].Equip is { } equip)
            {
                creature.ScheduledAttacks.RemoveAt(i);
                if (Trace)
                    Log($"[trace] {creature}: round {(equip.Unequip ? "unequip" : "equip")} of {equip.Item.TemplateResRef}" +
                        " flushed into the queue");
                if (equip.Unequip)
                    AddUnequipItemAction(creature, equip.Item, true, update: true, instant: equip.Instant);
                else
                    AddEquipItemAction(creature, equip.Item, equip.Slot, true, update: true, instant: equip.Instant);
            }
    }

    /// <summary>Applies a force power effect whose shape differs from a common one: the defense drain
    /// and restore, the mirrored and fizzled power, the resistance increase and penalty, the body fuel
    /// and the extra attacks.
    /// Returns false to suppress applying the effect's own stat modifier.</summary>
    private bool ApplyForceEffect(GameObject target, Effect effect)
    {
        // Null for non-creatures; most branches then change nothing but still decide the return
        // value.
        var creature = target as CreatureObject;
        switch (effect.Type)
        {
            // Temporary points are folded into the current pool before the drain, with a floor of
            // 0. For example, current 10, temporary 3 and a drain of 20 give 0.
            case 95: // EffectDrainForceDefense
                if (creature != null)
                    creature.CurrentForcePoints = Math.Max(0, creature.CurrentForcePoints +
                        creature.TemporaryForcePoints - effect.Ints[0]);
                return false;
            case 96: // EffectHealForceDefense
                if (creature != null)
                {
                    // Capped at the maximum. For example, max 20, current 15, temporary 2 and a
                    // heal of 5 give 20.
                    creature.CurrentForcePoints = Math.Min(creature.MaxForcePoints,
                        creature.CurrentForcePoints + creature.TemporaryForcePoints + effect.Ints[0]);
                    SendFeedback(creature, HealLine(ForcePointsRegainedStrRef, creature, effect.Ints[0]),
                        ImmunityTypes.IsCombatFeedback(AssassinProtocolFeat));
                }
                return false;
            case 105: // the power is shown as resisted on the target
                // The new instant effect is created by the target itself, keeps the original ID
                // and carries the original's first object.
                var mirrored = new Effect(TslXpTableMaxRow)
                {
                    DurationType = EffectDuration.Instant,
                    Creator = target.Id,
                    Id = effect.Id
                };
                mirrored.Ints[0] = ForceResistedVisual;
                mirrored.Objects[0] = effect.Objects[0];
                ApplyCore(target, mirrored);
                if (creature != null)
                    RequestForceBlock(creature);
                return false;
            case 106: // the power fizzles
                var fizzle = new Effect(TslXpTableMaxRow)
                {
                    DurationType = EffectDuration.Instant,
                    Creator = effect.Creator,
                    Id = effect.Id
                };
                fizzle.Ints[0] = ForceFizzleVisual;
                ApplyCore(target, fizzle);
                return false;
            case 33: // EffectForceResistanceIncrease
                if (creature == null)
                    return true;
                // A negative amount is refused, and the effect's own stat modifier is suppressed
                // with it.
                if (effect.Ints[0] < 0)
                    return false;
                // The resistance does not stack; the higher one counts.
                creature.ForceResistance = Math.Max(creature.ForceResistance, Math.Min(effect.Ints[0], 128));
                return true;
            case 34: // EffectNaturalForceResistancePenalty
                if (creature == null)
                    return true;
                // A refusal, a negative amount or a plot creature suppresses the penalty entirely.
                if (Refuses(creature, effect, 26, 0)
                    || effect.Ints[0] < 0 || creature.Plot)
                    return false;
                creature.ForceResistancePenalty = Math.Max(creature.ForceResistancePenalty, Math.Min(effect.Ints[0], 128));
                return true;
            case 98: // EffectBodyFuel
                if (creature != null)
                    creature.BodyFuel = true;
                return true;
            case 44: // extra attacks
                if (creature != null)
                    creature.EffectAttacks += effect.Ints[0];
                return true;
            default:
                return true;
        }
    }

    private void RemoveForceEffect(CreatureObject creature, Effect effect)
    {
        switch (effect.Type)
        {
            case 33: // EffectForceResistanceIncrease
                // Recomputed from the effects still listed rather than by undoing the single
                // value.
                creature.ForceResistance = LargestForceResistanceIncrease(creature);
                break;
            case 34: // EffectNaturalForceResistancePenalty
                creature.ForceResistancePenalty = LargestForceResistancePenalty(creature);
                break;
            case 98: // EffectBodyFuel
                creature.BodyFuel = false;
                break;
            case 44: // removing it takes the extra attacks away again
                // The total may go below zero; EffectAttacksForRound clamps it when it is used.
                creature.EffectAttacks -= effect.Ints[0];
                break;
        }
    }

    /// <summary>The extra attacks effects add to a round, clamped to between zero and two.</summary>
    internal static int EffectAttacksForRound(CreatureObject creature)
        => Math.Clamp(creature.EffectAttacks, 0, 2);

    /// <summary>The largest EffectForceResistanceIncrease on a creature — the resistance is not stackable.</summary>
    private static int LargestForceResistanceIncrease(CreatureObject creature)
    {
        int result = 0;
        foreach (var effect in creature.Effects)
            if (effect.Type == (int)EffectType.ForceResistanceIncrease)
                result = Math.Max(result, Math.Min(effect.Ints[0], 128));
        return result;
    }

    /// <summary>The largest EffectNaturalForceResistancePenalty on a creature — the penalty is not stackable.</summary>
    private static int LargestForceResistancePenalty(CreatureObject creature)
    {
        int result = 0;
        foreach (var effect in creature.Effects)
            if (effect.Type == 34)
                result = Math.Max(result, Math.Min(effect.Ints[0], 128));
        return result;
    }

    /// <summary>The value of the most recent decrease effect in effect order.</summary>
    private static int LastForceResistanceDecrease(CreatureObject creature)
    {
        // Scans from the end, so the latest matching effect wins.
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
            if (creature.Effects[i].Type == AttackTutorial)
                return Math.Min(creature.Effects[i].Ints[0], 128);
        return 0;
    }

    /// <summary>Refills the force points while body fuel holds, at the round's end.</summary>
    internal void RefillBodyFuel(CreatureObject creature)
    {
        if (!creature.BodyFuel)
            return;
        if (Trace && creature.CurrentForcePoints != creature.MaxForcePoints)
            Log($"[trace] {creature}: body fuel refills {creature.CurrentForcePoints} → {creature.MaxForcePoints} FP" +
                " at the round's end");
        creature.CurrentForcePoints = creature.MaxForcePoints;
    }

    /// <summary>The save difficulty class of a force power cast: 5 plus the caster's level, the
    /// Wisdom and Charisma modifiers and the focus feats.</summary>
    public int SpellSaveDC(CreatureObject caster)
    {
        // The focus feats do not stack: only the highest owned one counts, as 4, 2 or 1.
        int focus = caster.HasFeat(MasterForceFocusFeat) ? 4 : caster.HasFeat(ImprovedForceFocusFeat) ? 2
            : caster.HasFeat(ForceFocusFeat) ? 1 : 0;
        // For example, level 8, Wisdom +2, Charisma +1 and Improved Force Focus give 5+8+2+1+2 =
        // 18.
        return 5 + LevelRules.Level(Data, caster) + CharacterRules.Modifier(caster, Ability.Wisdom)
            + CharacterRules.Modifier(caster, Ability.Charisma) + focus;
    }

    /// <summary>Resisted force: 1 when a d20 plus the caster's level stays below the target's force
    /// resistance, 0 otherwise. Only spells with usertype 1 against creatures are rolled.</summary>
    public int ResistForce(GameObject caller, GameObject source, GameObject target)
    {
        // A null target, or a source without a spell, is never resisted.
        if (source is not { Spell: { } cast } || target == null)
            return 0;
        var spells = Data.Get2DA("spells");
        int row = cast.Spell;
        // The unsigned compare also rejects negative rows.
        if ((uint)row >= (uint)spells.RowCount)
            return 0;
        if (target is not CreatureObject creature || spells.GetInt(row, "usertype") != 1)
            return 0;
        int resistance = creature.TotalForceResistance;
        if (resistance <= 0)
            return 0;
        int level = CasterLevel(source, row, spells);
        // Next(20) yields 0 to 19, so the roll is 1 to 20.
        int roll = Random.Next(20) + 1;
        // Strictly less: a total equal to the resistance is not resisted. With FR 20 and level 8,
        // a roll of 11 (19) is resisted, but a roll of 12 (20) is not.
        bool resisted = roll + level < resistance;
        if (Trace)
            Log($"[trace] resist force: {creature} FR {resistance} vs {source} spell {row}: d20 {roll} + level {level}" +
                $" → {(resisted ? "resisted" : "not resisted")}");
        if (resisted)
            ResistFeedback(source, creature, roll, level, resistance);
        return resisted ? 1 : 0;
    }

    // Both the caster and the target are told that the force was resisted, and how the roll went.
    private void ResistFeedback(GameObject source, CreatureObject target, int roll, int level, int resistance)
    {
        string resisted = Data.Tlk.GetString(ForceResistedStrRef).Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal);
        SendFeedback(source, resisted, handleMessage: true);
        SendFeedback(target, resisted, handleMessage: true);
        if (resistance == 0)
            return;
        // Numbers are formatted without regional digits or separators.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        string line = Data.Tlk.GetString(ForceResistRollStrRef)
            .Replace("<CUSTOM0>", source.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", roll.ToString(culture), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", level.ToString(culture), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", target.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM4>", resistance.ToString(culture), StringComparison.Ordinal);
        SendFeedback(source, line, handleMessage: true);
        SendFeedback(target, line, handleMessage: true);
    }

    /// <summary>The caster level drawn against force resistance. An item cast uses the level of the
    /// creature's last class; otherwise a creature uses its total level unless its spell class slot
    /// rules that out, and anything else uses the spell's innate level.</summary>
    private static int CasterLevel(GameObject source, int spell, Formats.TwoDA.TwoDATable spells)
    {
        if (source is CreatureObject creature)
        {
            // Item2 of the last class entry is that class's level.
            if (creature.Spell?.Item != null && creature.Classes.Count > 0)
                return creature.Classes[^1].Item2;
            int slot = creature.SpellClassSlot;
            if (slot is -1 ? creature.Classes.Count > 0
                : slot is not (254 or 255))
                return LevelRules.TotalLevel(creature);
        }
        // A missing innate value counts as 0 and gives -1. For example, innate 3 gives 5.
        return spells.GetInt(spell, "innate").GetValueOrDefault() * 2 - 1;
    }

    /// <summary>Regenerates force points for a party member from the "forceregen" column of the
    /// "regeneration" table, banking the fractional part between updates.</summary>
    internal void RegenerateForcePoints(CreatureObject creature, uint elapsedMs)
    {
        if (UsesTslForceRegen)
        {
            RegenerateForcePointsTsl(creature, elapsedMs);
            return;
        }
        // Non-party members, dead or downed creatures and creatures with no force point maximum
        // regenerate nothing.
        if (creature.MaxForcePoints <= 0 || creature.IsDead || IsDowned(creature) || !IsPartyMember(creature))
            return;
        // Combat state mode 2 does not count as combat.
        bool inCombat = creature.InCombat && creature.CombatStateMode != 2;
        int row = inCombat ? 0 : 1;
        float rate = Math.Max(ForceRegenRate(row) * CastApproachBand
            * (creature.MaxForcePoints + creature.TemporaryForcePoints), ForceRegenFloor);
        // The fraction is banked between updates. For example, a banked 0.4 plus a gain of 0.8
        // yields 1 point and keeps 0.2.
        float gained = creature.ForceRegenAccumulator + rate * elapsedMs * MinimumDuration;
        float whole = MathF.Floor(gained);
        creature.ForceRegenAccumulator = gained - whole;
        int temporary = creature.TemporaryForcePoints;
        int before = creature.CurrentForcePoints;
        // Temporary points are added to both the value and its cap.
        creature.CurrentForcePoints = Math.Min((int)whole + creature.CurrentForcePoints + temporary,
            creature.MaxForcePoints + temporary);
        if (Trace && creature.CurrentForcePoints != before)
            Log($"[trace] {creature}: regenerates {before} → {creature.CurrentForcePoints} FP" +
                $" ({(inCombat ? "in" : "out of")} combat)");
    }

    /// <summary>The "forceregen" figure of a "regeneration" row, zero when the row is absent.
    /// Rows: 0 = in combat, 1 = out of combat.</summary>
    private float ForceRegenRate(int row)
    {
        // Read once. A missing or unreadable table leaves both rates at zero for good.
        if (_forceRegen == null)
        {
            _forceRegen = new float[2];
            try
            {
                var regeneration = Data.Get2DA("regeneration");
                for (int i = 0; i < 2 && i < regeneration.RowCount; i++)
                    _forceRegen[i] = regeneration.GetFloat(i, "forceregen") ?? 0f;
            }
            catch (Exception e) when (e is FileNotFoundException or KeyNotFoundException or InvalidDataException)
            {
                // No engine tables to read; regeneration stays off.
            }
        }
        // The row must be 0 or 1.
        return _forceRegen[row];
    }

    /// <summary>The force shield row a creature's force shield effect carries, 0 for none.</summary>
    public static int ForceShieldRow(GameObject obj)
    {
        foreach (var effect in obj.Effects)
            if (effect.Type == (int)EffectType.ForceShield)
                return effect.Ints[0];
        return 0;
    }

    /// <summary>Applies a force shield as two parts sharing the shield's ID: the visual, then the
    /// damage resistance read from the "forceshields" row. An existing shield with a row is
    /// replaced.</summary>
    private bool ApplyForceShield(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
            return true;
        // Only the first force shield is examined. One with row 0 is left in place.
        foreach (var existing in creature.Effects)
            if (existing.Type == (int)EffectType.ForceShield)
            {
                if (existing.Ints[0] == 0)
                    break;
                if (Trace)
                    Log($"[trace] force shield row {effect.Ints[0]} on {creature} replaces row {existing.Ints[0]} (#{existing.Id})");
                // Removal goes by ID, so every part sharing that ID goes with it.
                RemoveEffect(creature, existing.Id);
                break;
            }
        int row = effect.Ints[0];
        var table = Data.Get2DA("forceshields");
        bool inRange = row >= 0 && row < table.RowCount;
        // An out-of-range row makes every cell read 0.
        int Cell(string column) => inRange ? table.GetInt(row, column) ?? 0 : 0;
        int visual = Cell("visualeffectdef");
        // The appearance_01 to appearance_04 columns override the visual. The first one matching
        // the creature's appearance wins.
        for (int slot = 1; slot <= 4; slot++)
            if (inRange && table.GetInt(row, $"appearance_0{slot}") is { } appearance
                && appearance == creature.AppearanceType)
            {
                visual = Cell($"visualeffect_0{slot}");
                break;
            }
        // Both parts carry the shield's ID, so removing by that ID removes them together.
        var visualPart = ShieldPart(effect, creature, TslXpTableMaxRow);
        visualPart.Ints[0] = visual;
        ApplyCore(creature, visualPart);
        var resistance = ShieldPart(effect, creature, (int)EffectType.DamageResistance);
        resistance.Subtype = 8;
        resistance.Ints[0] = Cell("damageflags");
        resistance.Ints[1] = Cell("resistance");
        resistance.Ints[2] = Cell("amount");
        resistance.Ints[3] = Cell("vulnerflags");
        if (IsTsl)
            resistance.Ints[4] = 1;
        ApplyCore(creature, resistance);
        if (Trace)
            Log($"[trace] force shield row {row} on {creature}: visual {visual}, resistance {resistance.Ints[1]} to 0x{resistance.Ints[0]:x} " +
                $"up to {resistance.Ints[2]}, ion-like 0x{resistance.Ints[3]:x}");
        return true;
    }

    /// <summary>A part of a force shield, copying the shield's ID, duration and spell.</summary>
    private static Effect ShieldPart(Effect shield, CreatureObject creature, int type) => new(type)
    {
        Id = shield.Id, DurationType = shield.DurationType, Duration = shield.Duration,
        ExpiresAt = shield.ExpiresAt, Subtype = shield.Subtype, SpellId = shield.SpellId,
        Creator = creature.Id, Exposed = false
    };

    /// <summary>Whether an attack hits the target's force shield: the target must carry a shield
    /// and the shooter's ammunition type must have "shieldhit" 1.</summary>
    internal bool ShieldHits(CreatureObject shooter, GameObject target, bool leftHand)
    {
        if (target is not CreatureObject creature || ForceShieldRow(creature) == 0)
            return false;
        if (CombatRules.AmmunitionType(this, shooter, leftHand) is not { } attacktype)
            return false;
        // A missing shieldhit value is not 1, so the attack does not hit the shield.
        return Data.Get2DA("ammunitiontypes").GetInt(attacktype, "shieldhit") == 1;
    }

    /// <summary>A one-line account of a creature's force shields: the shield row, and its
    /// resistance part's remaining amount against the row's "amount".</summary>
    public string ShieldSummary(GameObject obj)
    {
        var summary = new List<string>();
        foreach (var part in obj.Effects)
        {
            if (part.Type != (int)EffectType.ForceShield)
                continue;
            // The resistance part is found by the ID it shares with the shield part.
            var resistance = obj.Effects.Find(e => e.Id == part.Id && e.Type == (int)EffectType.DamageResistance);
            int row = part.Ints[0];
            var table = Data.Get2DA("forceshields");
            int ceiling = row >= 0 && row < table.RowCount ? table.GetInt(row, "amount") ?? 0 : 0;
            summary.Add(resistance == null ? $"shield row {part.Ints[0]}: no resistance part"
                : $"shield row {part.Ints[0]}: {resistance.Ints[2]}/{ceiling} left");
        }
        return string.Join("; ", summary);
    }
}
