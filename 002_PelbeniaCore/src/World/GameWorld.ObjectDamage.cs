using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// The light-side mastery bonus of a prestige class group: an ability raised by three, and the
    /// force points or hit points that raise adds to the current pool.
    /// </summary>
    private void ApplyLightMasteryClass(CreatureObject creature, Effect mastery, int group)
    {
        Ability? ability = group switch
        {
            GuardianClass => Ability.Strength,
            ConsularClass => IsTsl ? Ability.Wisdom : Ability.Charisma,
            SentinelClass => Ability.Constitution,
            _ => null
        };
        if (ability is not { } raised)
        {
            return;
        }
        var increase = MasteryChild(mastery, EffectTypes.AbilityIncrease);
        increase.Ints[0] = (int)raised;
        increase.Ints[1] = 3;
        // Both maxima are read before the raise so that the gain can be added to the current pool.
        // For example, a raise that lifts the force point maximum from 40 to 52 adds 12 to the
        // current force points.
        int forcePointsBefore = LevelRules.MaxForcePoints(Data, creature);
        int hitPointsBefore = LevelRules.MaxHitPoints(Data, creature);
        ApplyCore(creature, increase);
        // Group 4 raises force points and group 5 raises hit points. In the Charisma case the
        // force point gain may be zero. Group 3 adds nothing to either pool.
        if (group == ConsularClass)
        {
            creature.CurrentForcePoints += LevelRules.MaxForcePoints(Data, creature) - forcePointsBefore;
            return;
        }
        if (group == SentinelClass)
        {
            creature.CurrentHitPoints += LevelRules.MaxHitPoints(Data, creature) - hitPointsBefore;
        }
    }

    /// <summary>
    /// The dark-side mastery bonus of a prestige class group.
    /// </summary>
    private void ApplyDarkMasteryClass(CreatureObject creature, Effect mastery, int group, bool addForcePoints)
    {
        switch (group)
        {
            case GuardianClass:
                // There is one attack effect per hand, marked 1 and 2 in Ints[5].
                for (int hand = 0; hand < 2; hand++)
                {
                    Effect attack = MasteryChild(mastery, EffectTypes.DamageIncrease);
                    attack.Ints[0] = 8;
                    attack.Ints[1] = 3;
                    attack.Ints[2] = NumRaces;
                    attack.Ints[5] = hand + 1;
                    ApplyCore(creature, attack);
                }
                break;
            case ConsularClass:
                if (addForcePoints)
                {
                    creature.CurrentForcePoints += DarkMasteryForcePoints;
                }
                break;
            case SentinelClass:
                if (IsTsl)
                {
                    Effect increase = MasteryChild(mastery, EffectTypes.AbilityIncrease);
                    increase.Ints[0] = 1;
                    increase.Ints[1] = 3;
                    ApplyCore(creature, increase);
                }
                else
                {
                    Effect bonus = MasteryChild(mastery, EffectTypes.Immunity);
                    bonus.Ints[0] = 2;
                    bonus.Ints[1] = NumRaces;
                    ApplyCore(creature, bonus);
                }
                break;
        }
    }

    /// <summary>
    /// This overload reads whether prestige classes are in play from the loaded data.
    /// </summary>
    internal int MasteryGroup(int classId) => MasteryGroup(TslRules.PrestigeClasses(Data), classId);

    /// <summary>
    /// The mastery group of a class: the base classes 3 to 5 are their own group, and with prestige
    /// classes each prestige class joins the group of its base class. -1 for any other class.
    /// </summary>
    internal static int MasteryGroup(bool tsl, int classId) => classId switch
    {
        GuardianClass or ConsularClass or SentinelClass => classId,
        WeaponMasterClass or MarauderClass when tsl => GuardianClass,
        JediMasterClass or SithLordClass when tsl => ConsularClass,
        WatchmanClass or AssassinClass when tsl => SentinelClass,
        _ => -1
    };

    /// <summary>
    /// The child copies the mastery's id, duration, expiry, creator and spell, so it lasts as long
    /// as the mastery. It is never exposed.
    /// </summary>
    private static Effect MasteryChild(Effect mastery, int type) =>
        new Effect(type)
        {
            Id = mastery.Id,
            DurationType = mastery.DurationType,
            Subtype = mastery.Subtype,
            Duration = mastery.Duration,
            ExpiresAt = mastery.ExpiresAt,
            Creator = mastery.Creator,
            SpellId = mastery.SpellId,
            Exposed = false
        };

    private static void RemoveMasteryEffect(CreatureObject creature, Effect mastery)
    {
        // Only a type 109 effect that recorded added force points lowers the maximum, and only by
        // that recorded amount.
        if (mastery.Type == EffectTypes.DarkSideMastery && mastery.MasteryForcePointsAdded != 0)
        {
            creature.MaxForcePoints -= mastery.MasteryForcePointsAdded;
        }
    }

    internal static bool HasConsularSlot(GameData data, CreatureObject creature)
    {
        bool tsl = TslRules.PrestigeClasses(data);
        foreach (var (classId, _) in creature.Classes)
        {
            if (MasteryGroup(tsl, classId) == 4)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gives a door or placeable its hardness as a permanent damage reduction.
    /// </summary>
    public void ApplyHardness(SituatedObject obj)
    {
        // Zero hardness applies nothing. Otherwise the reduction is permanent and covers the
        // HardnessMask types.
        if (obj.Hardness == 0)
        {
            return;
        }
        var hardness = new Effect(EffectTypes.DamageResistance) { Exposed = false };
        hardness.Ints[0] = HardnessMask;
        hardness.Ints[1] = obj.Hardness;
        ApplyEffect(obj, hardness, EffectDuration.Permanent, 0);
    }

    /// <summary>
    /// Current and maximum hit points of an object; a trigger counts as one of one, anything else
    /// has none.
    /// </summary>
    public static (int, int)? HitPointsOf(GameObject obj) => obj switch
    {
        CreatureObject creature => (creature.HitPointsWithTemporary, creature.MaxHitPoints),
        SituatedObject situated => (situated.CurrentHitPoints, situated.HitPoints),
        TriggerObject => (1, 1),
        _ => null
    };

    public static bool IsDeadObject(GameObject obj) => obj switch
    {
        CreatureObject creature => creature.IsDead,
        SituatedObject situated => situated.IsDead,
        _ => false
    };

    public static bool IsPlot(GameObject obj) => obj switch
    {
        CreatureObject creature => creature.Plot,
        SituatedObject situated => situated.Plot,
        ItemObject item => item.Plot,
        _ => false
    };

    /// <summary>
    /// Fires when damage is dealt to a door or placeable.
    /// </summary>
    public event Action<SituatedObject, GameObject?, int>? ObjectDamaged;

    /// <summary>
    /// Fires per placeable whose container windows are to close.
    /// </summary>
    public event Action<PlaceableObject>? ContainerWindowsClosed;

    /// <summary>
    /// Fires for a destroyed placeable that is to fade out.
    /// </summary>
    public event Action<PlaceableFade>? PlaceableFading;

    /// <summary>
    /// Deals damage to a door or placeable: immunity, resistance and reduction apply unless the
    /// amount was reduced already, OnDamaged fires, and an object left without hit points breaks.
    /// </summary>
    /// <param name="alreadyReduced">The amount was reduced already; the immunity, resistance and
    /// reduction steps and the damage clip are skipped.</param>
    /// <param name="loggedAmount">What the feedback line names, when it should differ from the
    /// amount.</param>
    internal void DamageObject(SituatedObject target, int amount, int damageType,
        GameObject? creator, bool alreadyReduced, int? loggedAmount = null)
    {
        if (target.Destroyed || target.IsDead)
        {
            return;
        }
        // A plot structure cannot be hurt, and its hit points are never read down.
        bool plot = target.Plot;
        // Only a non-negative amount is zeroed here. A negative amount on a plot object goes
        // through the immunity step and is clamped to zero after it.
        if (plot && amount >= 0)
        {
            amount = 0;
        }
        // A plot object passes even at zero, so it still raises ObjectDamaged and fires OnDamaged
        // with no hit point loss.
        if (amount == 0 && !plot)
        {
            return;
        }
        // The feedback amount is taken before immunity, resistance and reduction, so a hit of 10
        // reduced to 4 is still reported as 10. A plot object always reports 0.
        int lost = plot ? 0 : loggedAmount ?? amount;
        var creatorCreature = creator as CreatureObject;
        if (!alreadyReduced)
        {
            amount = DoDamageImmunity(target, creatorCreature, amount, damageType, false);
            if (plot)
            {
                // Immunity can turn the zeroed plot amount negative, so it is clamped back to zero
                // before resistance.
                amount = Math.Max(0, amount);
            }
            amount = DoDamageResistance(target, creatorCreature, amount, damageType, false);
            // Reduction applies only to damage types that share a bit with 0x4007. Other types
            // skip it.
            if ((damageType & DamageTypes.Physical) != 0)
            {
                amount = DoDamageReduction(target, creatorCreature, amount, 0, false);
            }
            // The clip plays only on the reducing path, so damage passed in already reduced plays
            // none.
            PlayDamageClip(target);
        }
        if (creator is not null && ReferenceEquals(creator, Leader))
        {
            RaiseFloatingText(target, FloatingTextKind.Damage, amount);
        }
        if (!plot)
        {
            target.CurrentHitPoints -= amount;
            // MinOneHP floors the result at one hit point.
            if (target.MinOneHP && target.CurrentHitPoints < 1)
            {
                target.CurrentHitPoints = 1;
            }
        }
        // Handlers and the log get the amount after reductions, unlike the feedback line.
        ObjectDamaged?.Invoke(target, creator, amount);
        Log($"[combat] {creator?.ToString() ?? "nothing"} damages {target} for {amount} ({target.CurrentHitPoints}/{target.HitPoints} left)");
        var damaged = target;
        int damage = amount;
        // OnDamaged runs deferred, after Break below has already run for this hit. Destroyed is
        // checked again because the object may be gone by then.
        Defer(() =>
        {
            if (!damaged.Destroyed)
            {
                damaged.LastDamager = creator;
                SetHostileActor(damaged, creator);
                if (Trace)
                {
                    Log($"[trace] {damaged} OnDamaged ({damage} from {creator})");
                }
                FireEvent(damaged, "OnDamaged",
                    new EventContext { LastDamager = creator?.Id ?? Invalid });
            }
        });
        if (creatorCreature is not null && CombatLogReaches(creatorCreature))
        {
            CombatFeedback($"{creatorCreature.Name} damages {target.Name} for {lost} damage");
        }
        // IsDead is read after the hit points have dropped. The early return at the top stops a
        // dead object from breaking twice.
        if (target.IsDead)
        {
            Break(target, creator, creatorCreature);
        }
    }

    /// <summary>
    /// The damaged clip of a struck object: a closed door that is not moving requests it, and a
    /// placeable plays it when it is in its shake animation.
    /// </summary>
    private void PlayDamageClip(SituatedObject target)
    {
        if (target is DoorObject door)
        {
            if (door.OpenState is 0 && !door.Moving)
            {
                door.RequestAnimation(10014);
            }
        }
        else if (target is PlaceableObject placeable)
        {
            if (placeable.ServerAnimation == 10076)
            {
                placeable.SetAnimation(10014, placeable.AnimationSpeed);
                // The shake animation is restored only if the damage clip is still playing, so an
                // animation set in the meantime is not overwritten.
                Defer(() => { if (placeable.ServerAnimation == 10014) { placeable.ServerAnimation = 10076; } });
            }
        }
    }

    /// <summary>
    /// A door or placeable whose hit points ran out: a door breaks open, a container breaks open and
    /// its window opens for a leader within reach, and any other placeable dies. The attacker's
    /// actions are cleared afterwards.
    /// </summary>
    private void Break(SituatedObject target, GameObject? creator, CreatureObject? creatorCreature)
    {
        if (target is DoorObject door)
        {
            // The broken door becomes plot and unlocked, so later hits deal nothing and it stays
            // open.
            door.Plot = true;
            door.Locked = false;
            // With no creator, the door itself serves as the breaker and picks the side it opens
            // to.
            var breaker = creator ?? door;
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {door} breaks open for {breaker}");
            }
            OpenDoor(door, breaker, door.OpenSideFor(breaker.Position));
        }
        else if (target is PlaceableObject placeableWithInventory && placeableWithInventory.Template is { HasInventory: true })
        {
            placeableWithInventory.Plot = true;
            placeableWithInventory.Locked = false;
            // The window opens only for a leader within three metres.
            var breakerCharacter = Leader;
            // The squared distance is compared with 9, which is three metres squared. A missing
            // leader also takes this branch, but then nothing is scheduled to open.
            if (breakerCharacter is null
                || System.Numerics.Vector3.DistanceSquared(breakerCharacter.Position, placeableWithInventory.Position) <= 9f)
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.00}s {placeableWithInventory} breaks open; its window opens for {breakerCharacter} in 1 s");
                }
                Defer(() =>
                {
                    if (Trace)
                    {
                        Log($"[trace] {Time:0.00}s {placeableWithInventory} animates broken; window opens in 1 s");
                    }
                });
                if (breakerCharacter is not null)
                {
                    // The opening waits one second. OpenBrokenContainer checks the container again
                    // when the wait ends.
                    After(BrokenContainerWindowDelay, () => OpenBrokenContainer(placeableWithInventory, breakerCharacter));
                }
            }
            else if (Trace)
            {
                Log($"[trace] {Time:0.00}s {placeableWithInventory} breaks open; {breakerCharacter} is beyond 3 m, so it stays shut");
            }
        }
        else if (target is PlaceableObject placeable)
        {
            // A placeable with no inventory dies instead of opening.
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {placeable} breaks: it dies");
            }
            var death = new Effect(EffectTypes.Death) { Creator = creator?.Id ?? Invalid };
            death.Ints[1] = 1;
            ApplyEffect(placeable, death, EffectDuration.Instant, 0);
        }
        // The attacker stops its actions, such as further attacks on the broken object.
        if (creatorCreature is not null && !creatorCreature.Destroyed)
        {
            ClearAllActions(creatorCreature);
        }
    }

    /// <summary>
    /// The timed opening of a broken container: opens it, fires OnOpen and raises ContainerOpened.
    /// During a conversation it only plays its clip.
    /// </summary>
    private void OpenBrokenContainer(PlaceableObject container, CreatureObject character)
    {
        // These checks are repeated because a second has passed since the break.
        if (container.Destroyed || container.IsOpen || !container.Template.HasInventory)
        {
            return;
        }
        // During a running conversation the container only animates and stays closed.
        if (Conversation is { Ended: false })
        {
            container.SetAnimation(10076, container.AnimationSpeed);
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s broken {container} opens for {character}");
        }
        Defer(() =>
        {
            if (!container.Destroyed)
            {
                FireEvent(container, "OnOpen", new EventContext { LastOpenedBy = character.Id });
            }
        });
        // IsOpen is set and ContainerOpened is raised before the deferred OnOpen runs.
        container.IsOpen = true;
        ContainerOpened?.Invoke(container, character);
    }

    /// <summary>
    /// Kills a door or placeable: a plot object is spared and a MinOneHP one keeps one hit point;
    /// otherwise its actions clear, its death clip plays, OnDeath fires and its destroy is posted.
    /// </summary>
    private void KillObject(SituatedObject target, GameObject? creator)
    {
        // A plot object is spared entirely, with no clip, event or destroy.
        if (target.Plot)
        {
            return;
        }
        if (target.MinOneHP)
        {
            target.CurrentHitPoints = 1;
            return;
        }
        ClearAllActions(target);
        // DeathApplied is read by DestroyEvent: a dead placeable fades, and a dead transition door
        // is kept in its destroyed state.
        target.DeathApplied = true;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {target} dies (killer {creator})");
        }
        if (target is PlaceableObject collapsing)
        {
            ContainerWindowsClosed?.Invoke(collapsing);
            collapsing.SetAnimation(10072, collapsing.AnimationSpeed);
        }
        else if (target is DoorObject dying)
        {
            // A dying door takes the door on the other side of its transition with it.
            dying.EnterDestroyedState();
            dying.RequestAnimation(10072);
            // The linked door is skipped when it is already destroyed or is this door itself, so
            // two doors cannot kill each other in a loop.
            if (TransitionTarget(dying) is DoorObject other
                && !other.IsDestroyedState && !ReferenceEquals(other, dying))
            {
                var chained = new Effect(EffectTypes.Death) { Creator = creator?.Id ?? Invalid };
                ApplyEffect(other, chained, EffectDuration.Instant, 0);
            }
        }
        var killer = creator?.Id ?? Invalid;
        Defer(() =>
        {
            if (target.Destroyed)
            {
                return;
            }
            target.LastKiller = creator;
            if (target is PlaceableObject placeable)
            {
                // The death animation is set again when the deferred step runs, unless the object
                // is destroyed by then.
                placeable.SetAnimation(10072, placeable.AnimationSpeed);
            }
            FireEvent(target, "OnDeath", new EventContext { LastKiller = killer });
        });
        // The destroy is posted two seconds on, which leaves time for the death clip and OnDeath.
        PostDestroyEvent(target, ObjectDestroyDelay, killer);
    }

    /// <summary>
    /// Remembers a damager that is still around to act: the hit's creator, when it is a creature
    /// that is not dead and is not a downed party member.
    /// </summary>
    internal void SetHostileActor(SituatedObject victim, GameObject? actor)
    {
        // A plot object has no hostility memory at all.
        if (victim.Plot)
        {
            victim.LastHostileActor = null;
            return;
        }
        // A missing or destroyed actor leaves the existing memory unchanged. A dead creature, a
        // non-creature or a party member below one hit point clears it.
        if (actor is null || actor.Destroyed)
        {
            return;
        }
        if (actor is not CreatureObject creature || creature.IsDead
            || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)))
        {
            victim.LastHostileActor = null;
            return;
        }
        victim.LastHostileActor = creature;
    }

    /// <summary>The same memory on a creature victim.</summary>
    internal void SetHostileActor(CreatureObject victim, GameObject? actor)
    {
        if (victim.Plot)
        {
            victim.LastHostileActor = null;
            return;
        }
        if (actor is null || actor.Destroyed)
        {
            return;
        }
        victim.LastHostileActor = actor is CreatureObject creature && !creature.IsDead
            && !(creature.CurrentHitPoints < 1 && IsPartyMember(creature)) ? creature : null;
    }


    /// <summary>
    /// The attacker's on-hit properties for one hit on target: every installed on-hit property of the
    /// weapon that passes its chance and the target's save adds its effects. Returns null when
    /// nothing applied.
    /// </summary>
    private List<Effect>? OnHitProperties(CreatureObject attacker, CreatureObject target, bool offHand,
        List<HitFeedbackLine> lines, ref int lastSave)
    {
        ItemObject? weapon = CombatRules.OnHitWeapon(this, attacker, offHand);
        if (weapon is null)
        {
            return null;
        }
        List<Effect>? applied = null;
        // Chance and rounds are declared outside the loop, so a property that sets neither keeps
        // the values the previous property left.
        int chance = 0;
        int rounds = 0;
        // In TSL, subtypes up to 11 are read. Otherwise they stop at OnHitInstantDeath.
        int tslLastSubtype = IsTsl ? OnHitKnockdown : OnHitInstantDeath;
        foreach (var property in weapon.Properties)
        {
            if (property.Property != ItemPropertyRows.OnHit || !weapon.IsInstalled(property)
                || property.Subtype < 0 || property.Subtype > tslLastSubtype)
            {
                continue;
            }
            int subtype = property.Subtype;
            OnHitRow row = OnHitRows[subtype];
            // These subtypes start at a certain chance, which the duration table below can still
            // override.
            if (subtype is OnHitAbilityDrain or OnHitItemPoison or OnHitInstantDeath or OnHitKnockdown)
            {
                chance = 100;
            }
            // The duration table applies only when the row's param1resref is 1. A missing cell
            // keeps the earlier value.
            if (TryGet2DA("iprp_onhit")?.GetInt(subtype, "param1resref") == 1
                && TryGet2DA("iprp_onhitdur") is { } onHitDur)
            {
                chance = onHitDur.GetInt(property.Param1Value, "effectchance") ?? chance;
                rounds = onHitDur.GetInt(property.Param1Value, "durationrounds") ?? rounds;
            }
            int rolled = RuleHooked("OnHitChance")
                ? RunRuleHook("OnHitChance", OnHitInputs(attacker, target, weapon, property, offHand).Int("chance", chance), chance)
                : chance;
            // A timed property applies nothing without rounds.
            if (row.Timed ? rolled <= 0 || rounds <= 0 || !(Random.Next(100) < rolled)
                          : rolled != 100 && !(Random.Next(100) < rolled))
            {
                continue;
            }
            if (row.SaveKind != 0)
            {
                int dc = OnHitDc(property);
                if (RuleHooked("OnHitSaveDc"))
                {
                    // A hooked DC is clamped at zero. Hooked durations below are clamped the same
                    // way.
                    dc = Math.Max(0, RunRuleHook("OnHitSaveDc",
                        OnHitInputs(attacker, target, weapon, property, offHand).Int("dc", dc).Int("saveKind", row.SaveKind).Int("saveType", row.SaveType), dc));
                }
                lastSave = SavingThrows.Roll(this, target, row.SaveKind, dc, row.SaveType, attacker, source: ModRuleTerms.SaveSource.OnHit);
                // Any non-zero save result skips the property. lastSave keeps the last roll made
                // for the caller.
                if (lastSave != 0)
                {
                    continue;
                }
            }
            float seconds = OnHitSeconds(subtype, rounds);
            if (seconds > 0f && RuleHooked("OnHitDuration"))
            {
                seconds = Math.Max(0f, RunRuleHook("OnHitDuration",
                    OnHitInputs(attacker, target, weapon, property, offHand).Int("rounds", rounds).Float("seconds", seconds), seconds));
            }
            if (Trace)
            {
                Log($"[trace] on-hit row {subtype} of {weapon.Tag} fires on {target}: chance {rolled}, rounds {rounds}, {seconds} s");
            }
            // The list is created only once a property fires.
            OnHitEffects(attacker, target, property, seconds, lines, applied ??= new List<Effect>());
        }
        return applied is not null && applied.Count > 0 ? applied : null;
    }

    /// <summary>
    /// Rounds to seconds per subtype: three seconds a round for subtypes 0 to 5, a fixed length for
    /// 6 and 11, none otherwise.
    /// </summary>
    private static float OnHitSeconds(int subtype, int rounds) => subtype switch
    {
        >= 0 and <= 5 => rounds * OnHitRoundSeconds,
        OnHitAbilityDrain => OnHitDrainSeconds,
        OnHitKnockdown => OnHitKnockdownSeconds,
        _ => 0f
    };

    private static RuleInputs OnHitInputs(CreatureObject attacker, CreatureObject target,
        ItemObject item, ItemProperty property, bool offHand) =>
        new RuleInputs().Object("attacker", attacker.Id).Object("target", target.Id)
            .Object("item", item.Id).Int("subtype", property.Subtype)
            .Int("costValue", property.CostValue).Int("param1Value", property.Param1Value)
            .Int("offHand", offHand ? 1 : 0);

    /// <summary>
    /// The on-hit save DC: the cost table file named in iprp_costtable.2da, read at the property's
    /// cost value. 20 on any missing link.
    /// </summary>
    private int OnHitDc(ItemProperty property)
    {
        string? file = TryGet2DA("iprp_costtable")?.GetString(OnHitCostTable, "name");
        if (!string.IsNullOrEmpty(file))
        {
            // The file name is lowercased before lookup.
            int? value = TryGet2DA(file!.ToLowerInvariant())?.GetInt(property.CostValue, "value");
            if (value is not null)
            {
                return value.Value;
            }
        }
        // This default is used when the cost table name, its file or the value at the cost value
        // is missing.
        return OnHitDefaultDc;
    }

    /// <summary>
    /// Adds the effects of one on-hit property to list, by its subtype; the ability drain also adds
    /// the player's feedback line.
    /// </summary>
    private void OnHitEffects(CreatureObject attacker, CreatureObject target, ItemProperty property,
        float seconds, List<HitFeedbackLine> lines, List<Effect> list)
    {
        switch (property.Subtype)
        {
            case OnHitSleep:
                list.Add(OnHitInstantVisual(attacker, 94));
                list.Add(OnHitState(attacker, seconds, 6, 27, 7, 207));
                break;
            case OnHitStun:
                list.Add(OnHitState(attacker, seconds, 4, 29, 208, 207));
                break;
            case OnHitParalyze:
                list.Add(OnHitState(attacker, seconds, 5, 15, 232, 82, 207));
                break;
            case OnHitConfusion:
                list.Add(OnHitState(attacker, seconds, 1, 17, 208, 207));
                break;
            case OnHitFear:
                list.Add(OnHitState(attacker, seconds, 2, 6, 218, 207));
                break;
            case OnHitSlow:
                list.Add(OnHitInstantVisual(attacker, 95));
                list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, Effect.SubtypeMagical,
                    OnHitPart(EffectTypes.Slow, 0), OnHitPart(EffectTypes.Visual, 207), OnHitPart(EffectTypes.Icon, 28)));
                break;
            case OnHitAbilityDrain:
                list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, 0, OnHitPart(EffectTypes.Visual, 91)));
                list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, Effect.SubtypeExtraordinary,
                    OnHitPart(EffectTypes.AbilityDecrease, property.Param1Value, 1), OnHitPart(EffectTypes.Icon, 28)));
                lines.Add(new HitFeedbackLine(OnHitDrainLine(target, property.Param1Value, seconds), false));
                break;
            case OnHitItemPoison:
                {
                    list.Add(OnHitBundle(attacker, EffectDuration.Permanent, 0, Effect.SubtypeMagical,
                        OnHitPart(EffectTypes.Poison, property.Param1Value),
                        OnHitPart(EffectTypes.Icon, 23)));
                    break;
                }
            case OnHitSlayRace:
                // A racial touch: a target of the property's race dies.
                if (target.Race == property.Param1Value)
                {
                    list.Add(OnHitInstantVisual(attacker, 50));
                    list.Add(OnHitDeath(attacker));
                }
                break;
            case OnHitInstantDeath:
                list.Add(OnHitDeath(attacker));
                break;
            case OnHitKnockdown:
                {
                    list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, 0, OnHitPart(EffectTypes.ForcePush)));
                    break;
                }
        }
    }

    /// <summary>
    /// The on-hit instant death.
    /// </summary>
    private static Effect OnHitDeath(CreatureObject attacker)
    {
        var death = new Effect(EffectTypes.Death) { Creator = attacker.Id, Subtype = 0 };
        death.Ints[1] = 1;
        return death;
    }

    /// <summary>
    /// A state effect, its visuals and its icon in one temporary bundle.
    /// </summary>
    private static Effect OnHitState(CreatureObject attacker, float seconds, int state, int icon, params int[] visuals)
    {
        // The layout is the state first, then one part per visual, then the icon last.
        var parts = new Effect[visuals.Length + 2];
        parts[0] = OnHitPart(EffectTypes.SetState, state);
        for (int i = 0; i < visuals.Length; i++)
        {
            parts[i + 1] = OnHitPart(EffectTypes.Visual, visuals[i]);
        }
        parts[^1] = OnHitPart(EffectTypes.Icon, icon);
        return OnHitBundle(attacker, EffectDuration.Temporary, seconds, Effect.SubtypeMagical, parts);
    }

    /// <summary>
    /// An instant visual bundle.
    /// </summary>
    private static Effect OnHitInstantVisual(CreatureObject attacker, int row) =>
        OnHitBundle(attacker, EffectDuration.Instant, 0, 0, OnHitPart(EffectTypes.Visual, row));

    private static Effect OnHitPart(int type, int int0 = 0, int int1 = 0)
    {
        var part = new Effect(type);
        part.Ints[0] = int0;
        part.Ints[1] = int1;
        return part;
    }

    /// <summary>
    /// Links the parts into one effect chain and stamps the creator, spell, duration and subtype on it.
    /// </summary>
    private static Effect OnHitBundle(CreatureObject attacker, EffectDuration duration, float seconds, int subtype, params Effect[] parts)
    {
        // At least one part is required. With more than one, the parts nest to the left in type 40
        // links: a, b, c becomes 40(40(a, b), c). Only the outermost effect is stamped, and
        // Propagate spreads the stamps inward.
        Effect chain = parts[0];
        for (int i = 1; i < parts.Length; i++)
        {
            chain = new Effect(EffectTypes.Link) { Child1 = chain, Child2 = parts[i] };
        }
        chain.Creator = attacker.Id;
        chain.SpellId = attacker.Spell?.Spell ?? -1;
        chain.DurationType = duration;
        chain.Duration = seconds;
        chain.Subtype = subtype;
        chain.Propagate();
        return chain;
    }

    /// <summary>
    /// The player's feedback line for an on-hit ability drain: the stock string with the target,
    /// the ability's name, the amount and the seconds filled in.
    /// </summary>
    private string OnHitDrainLine(CreatureObject target, int ability, float seconds)
    {
        // An unknown ability leaves the name slot empty.
        uint? name = ability switch
        {
            0 => 211, 1 => 212, 2 => 213, 3 => 215, 4 => 214, 5 => 216, _ => null
        };
        // The amount slot is always "1". The seconds are truncated, so 9.7 shows as "9", and are
        // written in the invariant culture.
        return Data.Tlk.GetString(OnHitDrainStrRef)
            .Replace("<CUSTOM0>", target.Name)
            .Replace("<CUSTOM1>", name is { } n ? Data.Tlk.GetString(n) : "")
            .Replace("<CUSTOM2>", "1")
            .Replace("<CUSTOM3>", ((int)seconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public event Action<CorpseFade>? CorpseFading;

    /// <summary>
    /// Whether the scene is hidden; scripted destroys then skip their fade.
    /// </summary>
    public bool SceneHidden { get; set; }

    /// <summary>
    /// A creature's body bag while it is still placed in an area, else null.
    /// </summary>
    public PlaceableObject? BodyBagOf(CreatureObject corpse)
    {
        if (corpse.BodyBag == Invalid)
        {
            return null;
        }
        var bag = Get<PlaceableObject>(corpse.BodyBag);
        // A bag that is no longer placed in an area counts as none.
        return bag is { AreaId: not Invalid } ? bag : null;
    }

    /// <summary>
    /// Destroys an object: a dead creature outside the party leaves a body bag and its corpse, a
    /// creature destroyed alive fades, a placeable closes its windows and fades, a dying transition
    /// door stays in its destroyed state, a spent trap plays its explosion sound and an item is taken
    /// off its possessor. The player and party members are never destroyed here.
    /// </summary>
    public void DestroyEvent(GameObject obj, ScriptedDestroy? scripted = null)
    {
        // A second destroy of the same object does nothing.
        if (obj.Destroyed)
        {
            return;
        }
        // A hidden scene forces a scripted destroy to skip its fade. An unscripted destroy is
        // unchanged.
        if (SceneHidden && scripted is { NoFade: false } s)
        {
            scripted = s with { NoFade = true };
        }
        switch (obj)
        {
            case CreatureObject creature:
                // These creatures return before Destroy, so they stay in the world.
                if (creature.IsPC || !creature.Destroyable || creature.PartyMemberFlag)
                {
                    return;
                }
                // A dead party member without the flag goes to the branch below instead, and fades
                // only when scripted.
                if (!IsPartyMember(creature) && creature.IsDead)
                {
                    creature.BodyBag = SpawnBodyBag(creature)?.Id ?? Invalid;
                    KeepCorpse(creature, scripted);
                }
                else if (scripted is { NoFade: false } sc)
                {
                    if (Trace)
                    {
                        Log($"[trace] {Time:0.00}s {creature} destroyed alive: fades after {sc.DelayUntilFade:0.##}s over 2s");
                    }
                    CorpseFading?.Invoke(new CorpseFade(creature, Math.Max(0, sc.DelayUntilFade), CorpseFadeSeconds));
                }
                break;
            case PlaceableObject placeable:
                if (placeable.IsOpen)
                {
                    ContainerWindowsClosed?.Invoke(placeable);
                }
                // A bag is spawned only if an item survives in the inventory.
                if (placeable.Inventory.Exists(i => !i.Destroyed))
                {
                    SpawnBodyBag(placeable);
                }
                FadeCorpseOfBag(placeable);
                if (scripted is { NoFade: false } placedFade)
                {
                    RaisePlaceableFading(placeable, Math.Max(0, placedFade.DelayUntilFade));
                }
                else if (placeable.DeathApplied && scripted is null)
                {
                    RaisePlaceableFading(placeable, 0);
                }
                break;
            // A dying transition door returns before Destroy and stays in the world.
            case DoorObject { DeathApplied: true, IsAreaTransition: true } dyingTransition:
                if (Trace)
                {
                    Log($"[trace] {Time:0.00}s destroyed transition door {dyingTransition} leaves the obstacles and stays");
                }
                dyingTransition.RemoveFromObstacles();
                dyingTransition.EnterDestroyedState();
                return;
            case TriggerObject { IsTrap: true, DeleteStyle: 1 } trap:
                string trapSound = Data.Get2DA("traps").GetString(trap.TrapType, "explosionsound");
                PlaySoundAt(trapSound, trap.Area?.ClientPosition() ?? trap.Position, SoundGroup.SingleShotPositional, trap, "trap explosion", false);
                break;
            case ItemObject item:
                RemoveDestroyedItem(item, scripted is not null);
                break;
        }
        Destroy(obj);
    }

    private void RemoveDestroyedItem(ItemObject item, bool lostNotice)
    {
        // The destroying scope lasts until the item is detached.
        using var destroyingItem = DestroyingItem(item);
        if (Get(item.Possessor) is CreatureObject equipped
            && equipped.Equipment.ContainsValue(item))
        {
            RunUnequip(equipped, item);
        }
        ItemLostFeedback(item);
        // The lost notice is shown only for a scripted destroy of an item held by the party.
        if (lostNotice && IsPartyCreature(Get(item.Possessor)))
        {
            Notify(NotificationType.ItemLost, 0);
        }
        ItemRules.Detach(item, this);
    }

    /// <summary>
    /// A destroyed body bag fades out the corpse it belongs to.
    /// </summary>
    private void FadeCorpseOfBag(PlaceableObject bag)
    {
        // The corpse fades only while it still points back at this bag.
        if (bag.IsCorpse && _objects.TryGetValue(bag.Corpse, out var body)
            && body is CreatureObject corpse && corpse.BodyBag == bag.Id)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {bag} destroyed: its corpse {corpse} fades over 2s");
            }
            CorpseFading?.Invoke(new CorpseFade(corpse, 0f, CorpseFadeSeconds));
        }
    }

    private void RaisePlaceableFading(PlaceableObject placeable, float delay)
    {
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {placeable} destroyed: fades after {delay:0.##}s over 2s");
        }
        PlaceableFading?.Invoke(new PlaceableFade(placeable, delay, 2f));
    }

    /// <summary>
    /// A corpse's fate: a scripted destroy fades it as scripted; else the appearance's fade delay
    /// fades it; else, unless the body is its own bag, it joins the corpse ring, whose oldest body
    /// leaves when the ring is full.
    /// </summary>
    private void KeepCorpse(CreatureObject corpse, ScriptedDestroy? scripted)
    {
        if (scripted is { } s)
        {
            // NoFade removes the corpse at once, with no delay and no fade time.
            CorpseFading?.Invoke(s.NoFade ? new CorpseFade(corpse, 0, 0) : new CorpseFade(corpse, Math.Max(0, s.DelayUntilFade), CorpseFadeSeconds));
            return;
        }
        var rows = Data.Get2DA("appearance")!;
        if (rows.GetFloat(corpse.AppearanceType, "fadedelayondeath") is { } fadeDelay)
        {
            // The table holds milliseconds, so 5000 means a five-second delay.
            CorpseFading?.Invoke(new CorpseFade(corpse, Math.Max(0, fadeDelay) / 1000f, CorpseFadeSeconds));
            return;
        }
        if (IsCorpseRow(rows.GetInt(corpse.AppearanceType, "body_bag") ?? 0))
        {
            return;   // the body is its own bag; no ring slot and no fade
        }
        // Push returns a body only when the ring is full.
        if (CorpseRing.Push(corpse) is { } ejected)
        {
            // The ring is full: its oldest body leaves.
            Evict(ejected);
        }
    }

    private void Evict(CreatureObject corpse)
    {
        if (corpse.BodyBag != Invalid)
        {
            Get<PlaceableObject>(corpse.BodyBag)?.Show();
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s corpse {corpse} leaves the ring{(corpse.BodyBag != Invalid ? ", its bag shown" : "")}");
        }
        // The evicted corpse fades after one second, over two seconds.
        CorpseFading?.Invoke(new CorpseFade(corpse, EvictedFadeDelay, CorpseFadeSeconds));
    }
}
