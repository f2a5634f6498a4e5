using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private bool DrawsBeam(Effect effect)
    {
        if (IsBeam(effect))
            return true;

        if (effect.Type != EffectTypes.Visual)
            return false;

        TwoDATable table = this.Data.Get2DA("visualeffects");
        // FindRow matches the row label, which is the invariant-culture text of the visual id.
        return IsBeamProgFx(table, table.FindRow(effect.Ints[0].ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Whether the effect plays a visual on its object itself rather than along a path or as a beam.</summary>
    private bool IsRowVisual(Effect effect)
    {
        return effect.Type == EffectTypes.Visual && effect.Ints[1] == 0 && !DrawsBeam(effect);
    }

    /// <summary>Whether an earlier row of the list already played this row's visual id.</summary>
    private bool ListedEarlier(GameObject target, int index)
    {
        int row = target.Effects[index].Ints[0];
        // Only rows before index count, so index 0 always gives false.
        for (int i = 0; i < index; i++)
        {
            Effect earlier = target.Effects[i];
            if (earlier.Type == EffectTypes.Visual && earlier.Ints[0] == row && IsRowVisual(earlier))
                return true;
        }
        return false;
    }

    /// <summary>Whether any effect still on the target plays visual row <paramref name="row"/>.</summary>
    private bool ShowsRow(GameObject target, int row, Effect? except)
    {
        foreach (Effect other in target.Effects)
        {
            if (!ReferenceEquals(other, except) && other.Type == EffectTypes.Visual && other.Ints[0] == row && IsRowVisual(other))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Ends an effect's visual from its own id. A visual tied to a duration row ends with the last effect
    /// that plays that row, and the event carries the id the visual was shown under.
    /// </summary>
    private void EndVisual(GameObject target, Effect effect)
    {
        long id = effect.Id;
        if (IsRowVisual(effect))
        {
            int row = effect.Ints[0];
            // Another effect still plays this row, so the visual stays and no end event is raised.
            if (ShowsRow(target, row, effect))
                return;

            Dictionary<int, long>? shown = target.ShownVisuals;
            if (shown != null && shown.Remove(row, out long shownId))
                id = shownId;
        }

        VisualEffectEnded?.Invoke(id, target);
    }

    private static bool IsBeamProgFx(TwoDATable table, int r)
    {
        // A row that was not found is never a beam.
        if (r < 0)
            return false;

        // A ProgFX_Duration of 600..699 marks a beam.
        int? duration = table.GetInt(r, "ProgFX_Duration");
        // A missing column gives null, and both lifted comparisons are then false, so the row is
        // not a beam.
        return duration >= 600 && duration <= 699;
    }

    /// <summary>
    /// Applies an effect at a point: its visuals play there, unless the point is farther than
    /// 250 m from the party leader.
    /// </summary>
    public void ApplyEffectAt(Vector3 position, Effect effect)
    {
        Effect copy = effect.Copy();
        copy.Id = _nextEffectId++;
        CreatureObject? reference = Leader ?? Player;
        // With no leader and no player, every point counts as in range.
        bool inRange = reference is null || Vector3.Distance(reference.Position, position) <= 250f;

        foreach (Effect part in Parts(copy))
        {
            if (part.Type == EffectTypes.Visual & inRange)
                RaiseVisualEffect(new VisualEffectPlayed(copy.Id, part.Ints[0], null, position, false, null, 0, false, null, true, null, null));
            else if (part.Type == 31)
                LogOnce("ApplyEffectAtLocation: area-of-effect objects aren't implemented");
        }

        // A linked effect (type 40) stands for the effects it links.
        static IEnumerable<Effect> Parts(Effect linked)
        {
            if (linked.Type != EffectTypes.Link)
                return [linked];

            // Recursion flattens nested links, and OfType drops missing children. For example,
            // link(A, link(B, null)) yields A and B.
            return new[] { linked.Child1, linked.Child2 }.OfType<Effect>().SelectMany(Parts);
        }
    }

    /// <summary>
    /// Plays a visual from <c>visualeffects.2da</c> at a point, for scripts that play one rather than
    /// apply a durationless effect. A visual farther than 250 m from the party
    /// leader is dropped.
    /// </summary>
    public void PlayVisualAt(Vector3 position, int row)
    {
        CreatureObject? reference = Leader ?? Player;
        if (reference is null || Vector3.Distance(reference.Position, position) > 250f)
            return;

        RaiseVisualEffect(new VisualEffectPlayed(_nextEffectId++, row, null, position, false, null, 0, false, null, true, null, null));
    }

    /// <returns>Whether <paramref name="effect"/> has a duration to wait for.</returns>
    private bool ApplyVisual(GameObject target, Effect effect)
    {
        // Ints[0]=VisualEffectId (row of visualeffects.2da), Ints[1]=Path (on the object itself
        // or the projectile path), Ints[2]=Type (one-off/persistent), Ints[3]=ProjectileHit.
        int row = effect.Ints[0];
        bool oneOff = effect.Ints[2] != 0;
        TwoDATable visualEffects = this.Data.Get2DA("visualeffects");
        int visRow = visualEffects.FindRow(row.ToString(CultureInfo.InvariantCulture));
        bool duration = !oneOff
            && effect.DurationType != EffectDuration.Instant
            && visRow >= 0
            && string.Equals(visualEffects.GetString(visRow, "Type_FD"), "D", StringComparison.OrdinalIgnoreCase);

        // A visual stays while the effect does, so an unknown duration keeps one that has any.
        bool stays = duration || (visRow < 0 && !oneOff && effect.DurationType != EffectDuration.Instant);

        // A creator is looked up only for path or beam visuals. It falls back to the effect's
        // creator when Objects[0] resolves to nothing.
        GameObject? creator = effect.Ints[1] == 0 && !IsBeamProgFx(visualEffects, visRow)
            ? null
            : Get(effect.Objects[0]) ?? Get(effect.Creator);

        // A path visual is only shown on a creature, placeable or door.
        if (effect.Ints[1] != 0 && target is not (CreatureObject or PlaceableObject or DoorObject))
            return stays;

        if (duration && IsRowVisual(effect))
        {
            // Only one effect of a durationed visual is live at a time, so an unchanged one does not
            // start the visual again and does not end it on expiring.
            if (ShowsRow(target, row, null))
                return duration;

            (target.ShownVisuals ??= new Dictionary<int, long>(1))[row] = effect.Id;
        }

        RaiseVisualEffect(new VisualEffectPlayed(
            effect.Id,
            row,
            target,
            target.Position,
            duration,
            creator,
            effect.Ints[3],
            oneOff,
            null,
            false,
            Get(effect.Objects[0]),
            Get(effect.Objects[1])));

        return stays;
    }

    /// <summary>
    /// Applies one percentage of movement speed: the increments stack and the factor is whatever any
    /// stronger or weaker increment sets it to.
    /// </summary>
    private static void ApplySpeedIncrease(GameObject target, Effect effect)
    {
        // The percentage becomes a factor in hundredths and is written back into the effect. For
        // example, 30 becomes 130, which gives a factor of 1.3. A value of 100 or more is left
        // alone, so a second application does not add 100 again.
        if (effect.Ints[0] < 100)
            effect.Ints[0] += 100;

        if (target is CreatureObject creature)
            creature.MovementFactor = creature.MovementFactorClamped * effect.Ints[0] / 100f;
    }

    private bool ApplySpeedDecrease(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
            return true;

        if (Refuses(creature, effect, ImmunityTypes.MovementSpeedDecrease, 0)
            || effect.Ints[0] >= 100
            || creature.Plot)
        {
            return false;
        }

        // For example, 25 gives 0.75 times the clamped factor. Values of 100 or more are refused
        // above, so this factor stays above zero.
        creature.MovementFactor = creature.MovementFactorClamped * (1 - effect.Ints[0] / 100f);
        return true;
    }

    /// <summary>A speed effect has just left: restore the sum of what is left.</summary>
    private static void RemoveSpeedEffect(GameObject target)
    {
        if (target is not CreatureObject creature)
            return;

        // Rebuilds the factor from 1 using every speed effect still on the creature. For example,
        // +50 and -20 give 1.3. The result is assigned unclamped. An increase holds its written-back
        // value (150 for +50), so the 100 comes off.
        float factor = 1;
        foreach (Effect effect in creature.Effects)
        {
            if (effect.Type == EffectTypes.MovementSpeedIncrease)
                factor += (effect.Ints[0] - 100) / 100f;
            else if (effect.Type == EffectTypes.MovementSpeedDecrease)
                factor -= effect.Ints[0] / 100f;
        }

        creature.MovementFactor = factor;
    }

    private void ApplyDeath(GameObject target, Effect effect)
    {
        if (target is CreatureObject creature)
        {
            // A death the creature is immune to is refused.
            if (!creature.Plot
                && !creature.MinOneHP
                && !creature.DeathApplied
                && effect.Subtype == Effect.SubtypeMagical
                && Get(effect.Creator) is not null
                && effect.SpellId != -1
                && Refuses(creature, effect, ImmunityTypes.Death, 127))
            {
                return;
            }

            Kill(creature, Get(effect.Creator), effect.Ints[0] != 0, effect.Ints[2] != 0);
        }
        else if (target is SituatedObject situated)
            KillObject(situated, Get(effect.Creator));
        else
            LogOnce($"EffectDeath on a {target.Kind} isn't implemented");
    }

    private void ApplyDamage(GameObject target, Effect effect)
    {
        if (target is CreatureObject creature)
        {
            if (creature.IsDead)
                return;

            GameObject? attacker = Get(effect.Creator);
            int amount = creature.Plot ? 0 : effect.Ints[0];
            // Ints[6] != 0 skips immunity, resistance and reduction entirely. A plot creature
            // still goes through the checks with an amount of 0.
            if ((amount != 0 || creature.Plot) && effect.Ints[6] == 0)
            {
                amount = DoDamageImmunity(creature, attacker, amount, effect.Ints[1], false, null);
                // Keeps a plot creature's amount from going negative after immunity.
                if (creature.Plot)
                    amount = Math.Max(0, amount);

                amount = DoDamageResistance(creature, attacker, amount, effect.Ints[1], false, null, -1, null);

                // Damage reduction applies only to the damage types of this mask.
                if ((effect.Ints[1] & 16391) != 0)
                    amount = DoDamageReduction(creature, attacker, amount, 0, false, null);
            }

            bool subdual = effect.Ints[7] != 0;
            // The unmitigated Ints[0] is passed alongside the adjusted amount. Subdual damage
            // turns off the two flags that follow the attacker.
            Damage(creature, amount, attacker, true, !subdual, !subdual, effect.Ints[1], null, effect.Ints[0], effect.Ints[6] == 0);
        }
        else if (target is SituatedObject situated)
            DamageObject(situated, effect.Ints[0], effect.Ints[1], Get(effect.Creator), effect.Ints[6] != 0, null);
        else
            LogOnce($"EffectDamage on a {target.Kind} isn't implemented");
    }

    private void ApplyHeal(GameObject target, Effect effect)
    {
        // Ints[1] == 54 restores Force points rather than hit points.
        if (target is CreatureObject focused && !focused.IsDead && effect.Ints[1] == 54)
        {
            int before = focused.CurrentForcePoints;
            // Temporary Force points count toward the sum before the cap. For example, current 4,
            // temporary 2, heal 10, max 12 gives 12.
            focused.CurrentForcePoints = Math.Min(
                focused.CurrentForcePoints + focused.TemporaryForcePoints + effect.Ints[0],
                focused.MaxForcePoints);
            // The cap can lower the value when current was already above max. For example, 14 with
            // max 12 gives a gain of 0 rather than -2.
            int gained = Math.Max(0, focused.CurrentForcePoints - before);
            SendFeedback(focused, HealLine(ForcePointsRegainedStrRef, focused, gained), ImmunityTypes.IsCombatFeedback(ImmunityTypes.ForcePointsRegainedFeedback));
        }
        else if (target is CreatureObject creature && !creature.IsDead)
        {
            int before = creature.CurrentHitPoints;
            creature.CurrentHitPoints = Math.Min(creature.MaxHitPoints, creature.CurrentHitPoints + effect.Ints[0]);
            int healed = creature.CurrentHitPoints - before;
            Healed?.Invoke(creature, healed);
            // The Healed event still fires when Ints[2] suppresses the feedback lines.
            if (effect.Ints[2] != 0)
                return;

            string line = HealLine(HealedFeedbackStrRef, creature, healed);
            SendFeedback(creature, line, false);
            // The healer gets the same line only when it is a different creature from the one
            // healed.
            if (Get(effect.Creator) is CreatureObject healer && !ReferenceEquals(healer, creature))
                SendFeedback(healer, line, false);
        }
    }

    /// <summary>The talk table line <paramref name="strRef"/> with the creature's name and the amount filled in.</summary>
    private string HealLine(uint strRef, CreatureObject creature, int amount)
    {
        return Data.Tlk.GetString(strRef)
            .Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", amount.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    private void ApplyResurrection(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature || !creature.DeathApplied)
            return;

        creature.DeathApplied = false;
        if (creature.CurrentHitPoints < 1)
        {
            // Integer percentage of max hit points, never below 1. For example, max 45 at 10%
            // gives 4, and max 5 at 10% gives 0, which is raised to 1. A creature that already has
            // 1 or more hit points keeps them.
            creature.CurrentHitPoints = effect.Ints[0] <= 0
                ? 1
                : Math.Max(1, creature.MaxHitPoints * effect.Ints[0] / 100);
        }
        ClearAllActions(creature);
        creature.Commandable = true;
        creature.DeathAnimationId = null;
        SetServerIdle(creature, false);
        creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);

        // Temporary death effects end with the resurrection.
        for (int i = 0; i < creature.Effects.Count; i++)
        {
            Effect other = creature.Effects[i];
            if (other.Type == EffectTypes.ResurrectionRemoved && other.DurationType == EffectDuration.Temporary)
            {
                RemoveEffect(creature, other.Id);
                // Setting i to -1 lets the loop's increment restart the scan at 0, because
                // removing an effect changes the list under the index and entries can shift past
                // it.
                i = -1;
            }
        }
    }

    private bool ApplyState(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature || creature.IsDead)
            return true;

        if (StateRefused(creature, effect))
            return false;

        // The derived overlay is applied even when this state does not take over as the highest.
        ApplyCore(creature, DerivedEffect(effect, EffectTypes.AiRestriction, -257, 0));

        int state = effect.Ints[0];

        // Only a state higher than the highest one already in effect takes over.
        if (state > creature.HighestState)
        {
            creature.HighestState = state;
            EnterState(creature, effect);
        }

        if (state == 5 && effect.Ints[1] == 1 && AiIgnoresCutsceneFrozen)
            DropAiPicksOn(creature);

        return true;
    }

    /// <summary>Makes the effect a derived behaviour flag names, from another one's lifetime.</summary>
    internal static Effect DerivedEffect(Effect source, int type, int int0 = 0, int int1 = 0)
    {
        return new Effect(type)
        {
            DurationType = source.DurationType,
            Duration = source.Duration,
            Creator = source.Creator,
            SpellId = source.SpellId,
            Subtype = source.Subtype,
            Id = source.Id,
            Exposed = false,
            ExpiresAt = source.ExpiresAt,
            Ints = { [0] = int0, [1] = int1 },
        };
    }

    /// <summary>
    /// Removes the current state in favour of the new set state and applies the overlays and visuals
    /// that state carries.
    /// </summary>
    private void EnterState(CreatureObject creature, Effect setState)
    {
        // At most one type 9 effect is kept at a time. The old one goes before the new one is
        // added.
        RemoveCurrentStates(creature);

        int state = setState.Ints[0];
        Effect current = new Effect(EffectTypes.CurrentState)
        {
            DurationType = EffectDuration.Innate,
            Creator = setState.Creator,
            SpellId = setState.SpellId,
            Subtype = setState.Subtype,
            Id = _nextEffectId++,
            Exposed = false,
        };
        current.Ints[0] = state;
        ApplyCore(creature, current);

        // The state's parts share its duration and id: an effect of a type with two ints, and a visual.
        Effect Overlay(int type, int int0, int int1) => DerivedEffect(setState, type, int0, int1);
        Effect Visual(int row) => DerivedEffect(setState, EffectTypes.Visual, row);
        // A hold: an AI restriction whose mask is empty, so the creature does nothing at all.
        Effect Hold() => DerivedEffect(setState, EffectTypes.AiRestriction);


        // Stun-like states and case 15 depend on TslRules.Powers, while mandalorianCourage in
        // StateRefused uses IsTsl.
        bool stunLike = state == 4 || (TslRules.Powers(Data) && state is 18 or 19);
        // Stun-like states return here and skip the per-state switch below.
        if (stunLike)
        {
            ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -3, 0));
            ApplyCore(creature, Visual(2002));
            return;
        }

        switch (state)
        {
            case 15:
                if (TslRules.Powers(Data))
                    ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -3, 0));

                break;
            case 2:
                ApplyCore(creature, Hold());
                break;
            case 3:
                ApplyCore(creature, Visual(1007));
                ApplyCore(creature, Hold());
                ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -3, 0));
                break;
            case 5:
                ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -15, 0));
                break;
            case 6:
                ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -351, 0));
                break;
            case 7:
            case 8:
            case 9:
            case 10:
                ApplyCore(creature, Overlay(EffectTypes.AiRestriction, -3, 0));
                break;
        }
    }

    /// <summary>Applies a state's animation loop and its one-shot entry animation.</summary>
    private void ApplyCurrentState(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
            return;

        // Every state but 9 clears the creature's actions and leaves it uncommandable.
        if (effect.Ints[0] != 9)
        {
            creature.Commandable = true;
            // The snapshot is taken before the wipe, so the diagnostic records what was cleared.
            string before = ActionDiagnostics.Snapshot(creature);
            ClearAllActions(creature);
            ActionDiagnostics.NoteStateWipe(this, creature, effect.Ints[0], before);
            creature.ScheduledAttacks.Clear();
            creature.Motion = CreatureMotion.Idle;
            creature.Commandable = false;
        }

        if (Trace)
        {
            string idle = IdleRules.StateIdleId(effect.Ints[0], TslRules.Powers(Data)) is int id ? id.ToString() : "normal";
            Log($"[trace] {creature}: state {effect.Ints[0]} (idle {idle})");
        }

        // A state equal to 13 keeps its current animation.
        if (effect.Ints[0] != 13)
            ResetSetStateAnimation(creature, effect.Ints[0]);
    }

    /// <summary>
    /// Flushes the animation queue down to the state's loop, when the state has one, and resets the
    /// creature's animation state.
    /// </summary>
    private void ResetSetStateAnimation(CreatureObject creature, int state)
    {
        if (IdleRules.StateLoopId(this, creature, state) is int clean)
            FlushAnimationQueue(creature, clean);

        ResetAnimationState(creature);
    }

    /// <summary>
    /// Plays the entry animation for the highest set state the creature has, or, when it has none,
    /// returns the creature to its idle loop.
    /// </summary>
    internal static void ResetAnimationState(CreatureObject creature)
    {
        // Cleared even for a dead creature, which then gets no new animation.
        creature.HeldPoseState = 0;
        if (creature.IsDead)
            return;

        creature.ServerAnimation = ServerIdleId(creature);
        GameWorld? world = creature.World;

        // The state's entry animation, played once on top of the cleaned queue.
        if (world is not null && IdleRules.StateOneShotId(world, creature, creature.HighestState) is int entry)
        {
            world.QueueStateOneShot(creature, entry);
            return;
        }

        // Otherwise the idle state interrupts back to the creature's idle loop.
        creature.PlayAnimation(null, true, false, 1f, null, null, true, true, false);
        creature.IdleState.Interrupt();
        world = creature.World;
        if (world is not null)
            world.LoopRequested(creature, IdleRules.IdleAnimationId(world, creature), false);
    }

    private void RemoveCurrentStates(CreatureObject creature)
    {
        for (int i = 0; i < creature.Effects.Count; i++)
        {
            if (creature.Effects[i].Type == EffectTypes.CurrentState)
            {
                RemoveEffect(creature, creature.Effects[i].Id);
                // Restarts the scan from 0 after each removal, since the list has changed under
                // the index.
                i = -1;
            }
        }
    }

    private void RemoveState(CreatureObject creature)
    {
        creature.Commandable = true;
        // HighestState goes to 0 first, so any remaining set state, however low, can take over.
        creature.HighestState = 0;
        RemoveCurrentStates(creature);

        // The highest of the remaining set states takes over.
        Effect? remainingState = null;
        foreach (Effect setState in creature.Effects)
        {
            // Strict greater-than means that among equal states, the first in the list wins.
            if (setState.Type == EffectTypes.SetState
                && (remainingState is null || setState.Ints[0] > remainingState.Ints[0]))
            {
                remainingState = setState;
            }
        }

        // A creature with death applied keeps HighestState 0, stays commandable and enters no
        // state.
        if (remainingState is not null && !creature.DeathApplied)
        {
            creature.Commandable = false;
            creature.HighestState = remainingState.Ints[0];
            EnterState(creature, remainingState);
        }
    }

    /// <summary>Ends the creature's set states 18 and 19.</summary>
    internal void RemoveSetStates18And19(CreatureObject creature)
    {
        for (int i = 0; i < creature.Effects.Count; i++)
        {
            Effect effect = creature.Effects[i];
            if (effect.Type == EffectTypes.SetState && effect.Ints[0] is 18 or 19)
            {
                if (Trace)
                    Log($"[trace] {creature}: set-state {effect.Ints[0]} ends");

                RemoveEffect(creature, effect.Id);
                // Restarts the scan from 0 after each removal, since the list has changed under
                // the index.
                i = -1;
            }
        }
    }

    private void RemoveCurrentState(CreatureObject creature, Effect effect)
    {
        // A dead creature is not returned to normal.
        if (creature.DeathApplied)
        {
            PerceiveAfterHold(creature);
            return;
        }

        int state = effect.Ints[0];

        bool endRound = EndRunsEndRound(state, TslRules.Powers(Data));
        // The end-of-round script fires before the animation is reset.
        if (endRound)
            FireEvent(creature, "ScriptEndRound", null);

        // States 12 and 13 reset the animation without firing the end-of-round script.
        if (endRound || state is 12 or 13)
            ResetSetStateAnimation(creature, state);

        PerceiveAfterHold(creature);
    }

    /// <summary>
    /// Whether the end of state <paramref name="state"/> fires the end-of-round script: states 1 and 3 to 10,
    /// and under TSL rules also 14 to 19.
    /// </summary>
    internal static bool EndRunsEndRound(int state, bool tsl)
    {
        return ((state >= 3 && state <= 10) || state == 1)
            || (tsl && state is >= 14 and <= 19);
    }

    private bool StateRefused(CreatureObject creature, Effect effect)
    {
        bool ignoreImmunity = effect.Ints[1] != 0;

        // The effect's own immunity check comes first, unless the effect ignores immunity.
        if (!ignoreImmunity && IsImmuneToEffect(creature, effect))
            return true;

        CreatureObject? caster = Get<CreatureObject>(effect.Creator);
        CreatureFeats feats = creature.AllFeats;
        bool mandalorianCourage = IsTsl && feats.Contains(MandalorianCourageFeat);

        var (refused, immunityStrRef) = effect.Ints[0] switch
        {
            6 => (IsImmune(creature, ImmunityTypes.Sleep, caster), 135),
            5 => (
                !ignoreImmunity
                    && (IsImmune(creature, ImmunityTypes.Paralysis, caster) || feats.Contains(100)),
                130),
            4 => (
                !ignoreImmunity
                    && (IsImmune(creature, ImmunityTypes.Stun, caster) || feats.Contains(99)
                        || feats.Contains(100)),
                138),
            1 => (IsImmune(creature, ImmunityTypes.Confused, caster), 137),
            2 => (IsImmune(creature, ImmunityTypes.Fear, caster) | mandalorianCourage, 128),
            8 => (
                !ignoreImmunity
                    && (feats.Contains(98) | mandalorianCourage),
                227),
            18 when TslRules.Powers(Data) => (IsImmune(creature, ImmunityTypes.MindSpells, caster), 132),
            _ => (false, 0),
        };

        // The default arm's string ref of 0 is never sent, because refused is then false.
        if (refused)
            ImmunityFeedback(immunityStrRef, creature, effect.Creator);

        return refused;
    }

    private bool ApplyForcePush(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature || Get(effect.Creator) is not GameObject pusher)
            return true;

        // Ints[0] pushes away from the effect's own position rather than from the pusher.
        Vector3 origin = effect.Ints[0] != 0 ? effect.Position : pusher.Position;
        Vector2 away = new Vector2(creature.Position.X - origin.X, creature.Position.Y - origin.Y);
        // A creature standing on the push origin is neither turned, moved nor put in set state 9.
        if (away.LengthSquared() < 1e-12f)
            return true;

        away = Vector2.Normalize(away);
        // Facing is measured from the negative Y axis. Away (0,-1) gives 0, and away (1,0) gives
        // pi/2.
        creature.Facing = MathF.Atan2(away.X, -away.Y);

        // A dead creature is still turned and given set state 9, but does not move.
        if (!creature.IsDead)
        {
            Vector3 destination = ForcePushDestination(creature, away, effect.Ints[1] != 0);
            if (Trace)
                Log($"[trace] {creature}: force push from ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) to ({destination.X:0.00}, {destination.Y:0.00})");

            creature.ForcedDestination = destination;
            creature.ForcedSince = Time;
            creature.MovementElapsed = 0;
            creature.ForcedAhead = 0;
            creature.ForcedSpeed = ForcePushSpeed;
            creature.ForcedAirborne = false;
            JumpLandings.Release(creature);
        }

        // The pushed creature is held in set state 9 for as long as the push lasts.
        Effect setState = new Effect(EffectTypes.SetState)
        {
            DurationType = EffectDuration.Temporary,
            Duration = effect.DurationType == EffectDuration.Temporary ? effect.Duration : 0,
            Creator = effect.Creator,
            SpellId = effect.SpellId,
            Subtype = effect.Subtype,
            Id = effect.Id,
            Exposed = false,
        };
        setState.Ints[0] = 9;
        ApplyCore(creature, setState);
        return true;
    }

    /// <summary>A push has ended: the creature drops its attack target and is held back from acting for a while.</summary>
    private void RemoveForcePush(CreatureObject pushed)
    {
        pushed.AttackTarget = null;
        Effect restriction = new Effect(EffectTypes.AiRestriction)
        {
            DurationType = EffectDuration.Temporary,
            Duration = ForcePushRestrictionSeconds,
            Id = _nextEffectId++,
        };
        restriction.Ints[0] = -351;
        ApplyCore(pushed, restriction);
    }

    /// <summary>Where a push five metres along <paramref name="away"/> ends, stopped by walls and creatures unless the line is ignored.</summary>
    private Vector3 ForcePushDestination(CreatureObject creature, Vector2 away, bool ignoreLine)
    {
        Vector3 position = creature.Position;
        Vector2 target = new Vector2(position.X, position.Y) + away * ForcePushDistance;
        // Without a walkmesh, or when the line is ignored, the push goes the full five metres at
        // the creature's current height.
        if (ignoreLine || Walkmesh == null)
            return new Vector3(target, position.Z);

        return LineStopPoint(creature, target);
    }

    internal Vector3 LineStopPoint(CreatureObject creature, Vector2 target)
    {
        return LineStopPoint(creature, target, null, false, out _);
    }

    /// <summary>
    /// How far the creature gets along the straight line to <paramref name="target"/> before the walkmesh
    /// or another creature stops it; <paramref name="clear"/> tells whether it got all the way.
    /// </summary>
    internal Vector3 LineStopPoint(CreatureObject creature, Vector2 target, GameObject? skip, bool inclusive, out bool clear)
    {
        Vector3 position = creature.Position;
        Vector2 start = new Vector2(position.X, position.Y);
        clear = false;

        AreaWalkmesh? walkmesh = Walkmesh;
        // A creature not on a room floor stays where it is, and clear stays false.
        if (walkmesh != null && !walkmesh.HasRoomFloor(start, position.Z))
            return position;

        float distance = Vector2.Distance(start, target);
        if (distance < 1e-6f)
        {
            clear = true;
            return position;
        }

        Vector2 end = target;
        float height = position.Z;
        bool reached = true;
        if (walkmesh != null)
        {
            // Step along the line in tenths of a metre while the creature can still stand.
            int steps = Math.Max(1, (int)MathF.Ceiling(distance / 0.1f - 0.001f));
            int standing = 0;
            for (int i = 1; i <= steps; i++)
            {
                if (!walkmesh.CanStand(Vector2.Lerp(start, target, (float)i / steps), height, creature.PersonalSpace, out float stepHeight))
                    break;

                height = stepHeight;
                standing = i;
            }

            // Not even the first step is standable, so the creature stays put.
            if (standing == 0)
                return position;

            reached = standing == steps;
            // A blocked line is backed off from the wall by PushWallBackOff, but never below zero
            // travel.
            float travelled = reached ? distance : MathF.Max(0, standing * distance / steps - PushWallBackOff);
            end = start + (target - start) / distance * travelled;
        }

        CreatureHit? hit = CreatureCollision.Test(
            CreatureCollision.Blockers(this, creature, _forcedBlockers), start, end, creature, skip, null, skip != null, inclusive);
        // Blockers fills the shared list, which is emptied after each use so the next call starts
        // from an empty list.
        _forcedBlockers.Clear();
        if (hit is CreatureHit contact)
        {
            // A creature that starts inside another does not move.
            if (contact.StartInside)
                return position;

            end = contact.Contact;
        }
        else
            clear = reached;

        if (walkmesh == null)
            return new Vector3(end, position.Z);

        // Without ground near the end, the last standable height is kept.
        if (!walkmesh.TryGetHeight(end, height, out float ground, 0.6f))
            return new Vector3(end, height);

        return new Vector3(end, ground);
    }

    private void UpdateForcedMovement(CreatureObject creature)
    {
        if (creature.ForcedDestination is null)
            return;

        // A party member below 1 hit point pauses here but keeps its destination.
        if (creature.IsDead || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)))
            return;

        float elapsed = creature.TakeMovementElapsed(0);

        // The movement starts on the tick after the one it was set on.
        if (creature.ForcedSince == Time)
            elapsed = 0;

        if (creature.ForcedAhead > 0)
        {
            // Time owed ahead is paid first. For example, ForcedAhead 0.2 and elapsed 0.5 leave
            // 0.3 of movement.
            float ahead = MathF.Min(elapsed, creature.ForcedAhead);
            creature.ForcedAhead -= ahead;
            elapsed -= ahead;
        }

        StepForcedMovement(creature, elapsed);
    }

    private void StepForcedMovement(CreatureObject creature, float elapsed)
    {
        if (creature.ForcedDestination is not Vector3 destination)
            return;

        Vector2 from = new Vector2(creature.Position.X, creature.Position.Y);
        Vector2 to = new Vector2(destination.X, destination.Y);
        float distance = Vector2.Distance(from, to);
        // Closer than 0.0001 counts as arrived.
        if (distance < 0.0001f)
        {
            EndForcedMovement(creature);
            return;
        }

        float step = MathF.Min(distance, creature.ForcedSpeed * elapsed);
        // A zero step, such as on the tick the push was set, leaves the destination in place.
        if (step <= 0)
            return;

        bool arrives = step >= distance;
        Vector2 next = arrives ? to : from + (to - from) * (step / distance);
        CreatureHit? hit = null;
        if (creature.ForcedAirborne)
        {
            // An airborne creature comes down at the first free spot short of the destination.
            Vector2 landing = AirborneLanding(creature, creature.ForcedFrom, to) ?? from;
            // The landing's distance along the line toward the destination, measured from the
            // current position.
            float along = Vector2.Dot(landing - from, to - from) / distance;
            // The creature lands on this tick only once the landing is within this tick's step.
            // Landing behind the current position means landing in place.
            if (along <= step)
            {
                next = along > 0 ? landing : from;
                arrives = true;
                if (Trace && next != to)
                    Log($"[trace] {creature}: Force Jump landing taken, comes down {Vector2.Distance(next, to):0.00} m short");
            }
        }
        else
            hit = CreatureCollision.Test(CreatureCollision.Blockers(this, creature, _forcedBlockers), from, next, creature, null, null, false, false);

        // Both branches may have filled the shared blocker list, so it is emptied here.
        _forcedBlockers.Clear();
        if (hit is CreatureHit blocked)
        {
            if (Trace)
                Log($"[trace] {creature}: forced move stopped by {blocked.Blocker}");

            EndForcedMovement(creature);
            return;
        }

        AreaWalkmesh? walkmesh = Walkmesh;
        if (walkmesh != null && PathWalker.ObjectOnPiece(walkmesh, creature, creature.Position, next))
        {
            if (Trace)
                Log($"[trace] {creature}: forced move stopped by an object");

            EndForcedMovement(creature);
            return;
        }

        // The stored destination height is used only on exact arrival. Otherwise the ground near
        // the current height is used, or the current height when none is found.
        bool atDestination = arrives && next == to;
        float height = atDestination ? destination.Z : creature.Position.Z;
        if (!atDestination && walkmesh != null && walkmesh.TryGetHeight(next, creature.Position.Z, out float ground, 0.6f))
            height = ground;

        creature.Position = new Vector3(next, height);
        if (arrives)
            EndForcedMovement(creature);
    }

    /// <summary>
    /// The spot nearest <paramref name="to"/>, walking back toward <paramref name="from"/> in steps of five
    /// centimetres, where the creature touches no other creature; null when there is none.
    /// </summary>
    private Vector2? AirborneLanding(CreatureObject creature, Vector2 from, Vector2 to)
    {
        // Fills the shared blocker list, which the caller empties afterwards.
        List<CreatureObject> blockers = CreatureCollision.Blockers(this, creature, _forcedBlockers);
        float distance = Vector2.Distance(from, to);
        // For example, a distance of 0.12 gives 3 steps, which test the destination, 0.05 and 0.10
        // back, and then from itself.
        int steps = (int)MathF.Ceiling(distance / 0.05f);
        for (int i = 0; i <= steps; i++)
        {
            // The last step uses from exactly. With a distance of 0 there are 0 steps, so only
            // from is tested and nothing is divided by zero.
            Vector2 point = i >= steps ? from : to + (from - to) * (i * 0.05f / distance);
            bool free = true;
            foreach (CreatureObject blocker in blockers)
            {
                float reach = CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, blocker);
                if (Vector2.DistanceSquared(new Vector2(blocker.Position.X, blocker.Position.Y), point) < reach * reach)
                {
                    free = false;
                    break;
                }
            }

            if (free)
                return point;
        }

        return null;
    }
}
