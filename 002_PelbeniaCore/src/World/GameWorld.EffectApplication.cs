/*
 * Keeps the world's effect lists and the screen video effect in step with the rules. ApplyEffect
 * stamps a copy of an effect with a duration and a fresh id and hands it to ApplyCore. ApplyCore
 * runs OnApply for the effect's type and stores the effect on the target only when OnApply returns
 * true, keeping the list ordered by type. RemoveEffect and RemoveEffectCore undo each type's side
 * effects, UpdateEffects drops expired effects every tick and runs poison and regeneration, and
 * RestoreEffects reuses ApplyCore with _restoring set so carried ids and times survive. The screen
 * effect row is driven by scripts, the TSL leader's effects and conversation camera shots, all
 * through EnableVideoEffect and DisableVideoEffect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Switches the screen to a row of videoeffects.2da; a negative row, a
    /// missing table or an unreadable row leaves the screen plain.
    /// </summary>
    public void EnableVideoEffect(int row)
    {
        // State is reset first, so every path that fails below leaves the row at -2 and no active
        // effect. DisableVideoEffect treats -2 as "off".
        VideoEffectRow = -2;
        ActiveVideoEffect = null;
        if (row >= 0)
        {
            TwoDATable? table = null;
            // Only a missing file, a missing key or bad data is swallowed here, and each leaves
            // the screen plain. Any other exception still propagates.
            try
            {
                table = Data.Get2DA("videoeffects");
            }
            catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
            {
            }
            if (table != null)
            {
                // A null from Read means the row could not be used, so VideoEffectRow stays -2.
                VideoEffect? effect = VideoEffect.Read(table, row, Data.Install.Game);
                if (effect is not null)
                {
                    VideoEffectRow = row;
                    // The row is recorded even when the effect turns nothing on (Any is false).
                    // DisableVideoEffect then still sees the effect as on and raises the event.
                    ActiveVideoEffect = effect.Any ? effect : null;
                }
            }
        }
        if (Trace)
        {
            VideoEffect? active = ActiveVideoEffect;
            string state = active is not null
                ? $"scan noise {active.ScanNoise}, colour {active.ColorPass}, clairvoyance {active.Clairvoyance}, force sight {active.ForceSight}, fury {active.Fury}"
                : "nothing on";
            Log($"[video] effect row {row}: {state}");
        }
        // Listeners are told on every call, even for a negative row or a row that is already on.
        // SwitchLeaderVideoEffect avoids that repeat for leader rows.
        VideoEffectChanged?.Invoke();
    }

    /// <summary>Turns the screen effect off, telling listeners only when one was on.</summary>
    public void DisableVideoEffect()
    {
        // "On" means either a row is recorded or an effect object is set, so a row whose effect
        // draws nothing still counts.
        bool wasOn = VideoEffectRow != -2 || ActiveVideoEffect is not null;
        VideoEffectRow = -2;
        ActiveVideoEffect = null;
        if (Trace && wasOn)
        {
            Log("[video] effect off");
        }
        // Listeners hear nothing when the screen was already plain.
        if (wasOn)
        {
            VideoEffectChanged?.Invoke();
        }
    }

    /// <summary>Set when a script turned the screen effect on in TSL; camera shots then leave it alone.</summary>
    public bool VideoEffectScriptFlag { get; private set; }

    /// <summary>
    /// The flag is only set in TSL. In the other game it is left as it was, and only
    /// ApplyShotVideoEffect's TSL branch reads it.
    /// </summary>
    public void ScriptEnableVideoEffect(int row)
    {
        if (IsTsl)
        {
            VideoEffectScriptFlag = true;
        }
        EnableVideoEffect(row);
    }

    /// <summary>
    /// Clears the flag in either game before switching off, so later TSL camera shots may turn the
    /// screen plain again.
    /// </summary>
    public void ScriptDisableVideoEffect()
    {
        VideoEffectScriptFlag = false;
        DisableVideoEffect();
    }

    /// <summary>
    /// TSL only: the leader's effects choose the screen effect - row 4 for
    /// one, the fury level for fury - and the leader's rows go off in
    /// conversation or when nothing asks for them.
    /// </summary>
    public void UpdateLeaderScreenEffects()
    {
        // The other game's leader effects never touch the screen effect.
        if (!IsTsl)
        {
            return;
        }
        // In conversation only rows the leader path itself uses are switched off. A script or
        // camera row outside the force sight row and the fury range stays on.
        if (DialogState)
        {
            if (VideoEffectRow is ForceSightVideoEffect or (>= FuryVideoEffectFirst and <= FuryVideoEffectLast))
            {
                DisableVideoEffect();
            }
            return;
        }
        // With no leader the current row is left unchanged.
        CreatureObject? leader = Leader;
        if (leader == null)
        {
            return;
        }
        // Both flags can end up true. Force sight is checked first below, so it wins over fury.
        bool hasForceSight = false;
        bool hasFury = false;
        foreach (Effect effect in leader.Effects)
        {
            if (effect.Type == EffectTypes.ForceSight)
            {
                hasForceSight = true;
            }
            else if (effect.Type == EffectTypes.Fury)
            {
                hasFury = true;
            }
        }
        // If this frame has feedback or motion blur, the screen effect is dropped unless force
        // sight is active. DisableVideoEffect drops whatever row is on, including one from a
        // script or camera.
        SpeedBlurPasses blur = SpeedBlurThisFrame(true, out float _, out bool _);
        if ((blur.Feedback || blur.MotionBlur) && !hasForceSight)
        {
            DisableVideoEffect();
            return;
        }
        if (hasForceSight)
        {
            // Force sight wins over fury when the leader has both.
            SwitchLeaderVideoEffect(ForceSightVideoEffect);
            return;
        }
        if (hasFury)
        {
            // The fury level itself is used as the videoeffects row, so it is expected to fall
            // between FuryVideoEffectFirst and FuryVideoEffectLast.
            SwitchLeaderVideoEffect(leader.FuryLevel);
            return;
        }
        // The leader no longer asks for anything, so only rows this method would have set are
        // switched off.
        if (VideoEffectRow is ForceSightVideoEffect or (>= FuryVideoEffectFirst and <= FuryVideoEffectLast))
        {
            DisableVideoEffect();
        }
    }

    /// <summary>
    /// Re-enabling the same row would reread the table and raise VideoEffectChanged again. Skipping
    /// it keeps a steady leader effect quiet frame after frame.
    /// </summary>
    private void SwitchLeaderVideoEffect(int row)
    {
        if (VideoEffectRow != row)
        {
            EnableVideoEffect(row);
        }
    }

    /// <summary>The screen effect a conversation camera shot asks for.</summary>
    internal void ApplyShotVideoEffect(int angle, int camVidEffect)
    {
        // A shot with angle 5 leaves the screen as it is, in both games.
        if (angle == 5)
        {
            return;
        }
        // In TSL a non-negative shot row always switches the screen. A negative one turns it plain
        // unless a script has set the flag.
        if (IsTsl)
        {
            if (camVidEffect >= 0)
            {
                EnableVideoEffect(camVidEffect);
                return;
            }
            if (!VideoEffectScriptFlag)
            {
                DisableVideoEffect();
            }
            return;
        }
        // In the other game only angle 6 can turn an effect on, and a value of -2 or -1 leaves the
        // current effect in place. Any other value goes to EnableVideoEffect. For example, -3
        // resets the screen to plain there, because that method ignores negative rows.
        if (angle == 6)
        {
            if (camVidEffect is not (-2 or -1))
            {
                EnableVideoEffect(camVidEffect);
            }
            return;
        }
        DisableVideoEffect();
    }

    /// <summary>The global number a confusion spell keeps set while it runs.</summary>
    public static string? ConfusionGlobal(int spell) => spell switch
    {
        BeastConfusionSpell => "000_Beast_Conf_Active",
        ConfusionSpell => "000_Human_Conf_Active",
        DroidConfusionSpell => "000_Droid_Conf_Active",
        _ => null
    };

    /// <summary>
    /// A spell with no confusion global is never active. Otherwise the spell is active while its
    /// global number is above zero.
    /// </summary>
    public bool ConfusionActive(int spell)
    {
        string? global = ConfusionGlobal(spell);
        return global != null && Globals.GetNumber(global) > 0;
    }

    /// <summary>Moves the target into the effect's faction, remembering the one it came from.</summary>
    internal bool ApplyFactionModifier(GameObject target, Effect effect, bool restoring)
    {
        // A restored effect already carries its original faction in Ints[1], so restoring keeps it
        // without moving the target again.
        if (restoring)
        {
            return true;
        }
        // The current faction is saved before the checks. When the effect is refused it is not
        // stored, so the overwritten value is not used.
        effect.Ints[1] = FactionIdOf(target);
        int faction = effect.Ints[0];
        // Valid factions run from 1 to FactionMatrix.Count - 1. A player-controlled creature never
        // changes faction through this effect.
        if (faction < 1 || faction >= FactionMatrix.Count || target is CreatureObject { IsPC: true })
        {
            return false;
        }
        if (Trace)
        {
            Log($"[trace] faction modifier: {target} joins faction {faction} (was {effect.Ints[1]})");
        }
        ChangeObjectFaction(target, faction);
        return true;
    }

    /// <summary>
    /// Zeroing the confusion global makes ConfusionActive false for that spell before the target
    /// returns to the faction saved in Ints[1].
    /// </summary>
    internal void RemoveFactionModifier(GameObject target, Effect effect)
    {
        string? global = ConfusionGlobal(effect.SpellId);
        if (global != null)
        {
            Globals.SetNumber(global, 0);
        }
        if (Trace)
        {
            Log($"[trace] faction modifier ends: {target} back to faction {effect.Ints[1]}");
        }
        ChangeObjectFaction(target, effect.Ints[1]);
    }

    /// <summary>
    /// Placeables and triggers only get the new faction field and keep their actions. A creature
    /// joins the faction and loses its actions. Doors, and any other object type, fall through to
    /// ClearAllActions.
    /// </summary>
    private void ChangeObjectFaction(GameObject target, int faction)
    {
        switch (target)
        {
            case PlaceableObject placeable:
                placeable.Faction = faction;
                return;
            case TriggerObject trigger:
                trigger.Faction = faction;
                return;
            case CreatureObject creature:
                JoinFaction(creature, faction);
                ClearAllActions(creature);
                // A creature perceives afresh unless it is dead or is a party member below 1 hit
                // point. For example, a hostile at 0 HP that is not dead still re-perceives.
                if (!creature.IsDead && (creature.CurrentHitPoints >= 1 || !IsPartyMember(creature)))
                {
                    PerceiveAfresh(creature);
                }
                return;
            case DoorObject door:
                door.Faction = faction;
                break;
        }
        ClearAllActions(target);
    }

    /// <summary>A new disguise replaces any other disguise effect on the creature.</summary>
    private bool ApplyDisguiseEffect(GameObject target, Effect effect)
    {
        // Only living creatures take a disguise. A false return means the effect is not stored.
        if (target is not CreatureObject creature || creature.IsDead)
        {
            return false;
        }
        // At most one older disguise effect is replaced. Its Ints[1] is set to 1 before removal.
        // Because the creature is alive, removal takes the old disguise off and clears
        // DisguisedFrom, so PutOnDisguise below is not blocked. The break also ends the loop right
        // after the list has changed.
        foreach (Effect other in creature.Effects)
        {
            if (other.Type == EffectTypes.Disguise && other.Id != effect.Id)
            {
                other.Ints[1] = 1;
                RemoveEffect(creature, other.Id);
                break;
            }
        }
        PutOnDisguise(creature, effect.Ints[0]);
        return true;
    }

    /// <summary>
    /// A dead, destroyable creature that is not the PC keeps its disguised look. Every other
    /// creature gets its original appearance back.
    /// </summary>
    private void RemoveDisguiseEffect(CreatureObject creature)
    {
        if (!creature.IsDead || creature.IsPC || !creature.Destroyable)
        {
            TakeOffDisguise(creature);
        }
    }

    /// <summary>
    /// While a disguise is on, further calls do nothing, so DisguisedFrom always holds the
    /// appearance from before the first disguise.
    /// </summary>
    public void PutOnDisguise(CreatureObject creature, int row)
    {
        if (creature.DisguisedFrom.HasValue)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {creature}: disguised as appearance {row} (was {creature.AppearanceType})");
        }
        creature.DisguisedFrom = creature.AppearanceType;
        SetAppearance(creature, row);
        MoveToSafeSpot(creature);
    }

    /// <summary>
    /// Unlike a disguise, nothing is remembered to go back to. The call is ignored while a disguise
    /// is on. It also rebuilds the body and restarts a non-looping animation so the new model shows
    /// at once.
    /// </summary>
    public void ChangeAppearancePermanently(CreatureObject creature, int row)
    {
        if (creature.DisguisedFrom.HasValue)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {creature}: appearance changed to {row} (was {creature.AppearanceType})");
        }
        SetAppearance(creature, row);
        MoveToSafeSpot(creature);
        BodyRebuilt(creature);
        if (creature.Animation != null && !creature.AnimationLoops)
        {
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        }
    }

    /// <summary>
    /// At load only the appearance data is set. There is no move to a free spot and no body
    /// rebuild.
    /// </summary>
    internal void ChangeAppearanceAtLoad(CreatureObject creature, int row)
    {
        if (creature.DisguisedFrom.HasValue)
        {
            return;
        }
        SetAppearance(creature, row);
    }

    /// <summary>
    /// Does nothing when no disguise is on. Otherwise it clears the marker first, then returns to
    /// the remembered appearance.
    /// </summary>
    public void TakeOffDisguise(CreatureObject creature)
    {
        if (creature.DisguisedFrom is not { } original)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {creature}: disguise off, appearance {original}");
        }
        creature.DisguisedFrom = null;
        SetAppearance(creature, original);
        MoveToSafeSpot(creature);
    }

    /// <summary>
    /// Every field derived from the appearance row is refreshed before RaiseAppearanceChanged, so
    /// listeners see the new movement, head, tilt and size values together.
    /// </summary>
    private void SetAppearance(CreatureObject creature, int row)
    {
        creature.AppearanceType = row;
        CreatureMovement movement = ObjectAppearance.Movement(Data, row, 7);
        creature.MovementRate = ObjectAppearance.MovementRow(Data, row, 7);
        creature.WalkRate = movement.WalkRate;
        creature.RunRate = movement.RunRate;
        creature.Immobile = movement.Immobile;
        creature.WalkLoopDistance = movement.WalkLoopDistance;
        creature.RunLoopDistance = movement.RunLoopDistance;
        creature.StealthWalkRate = movement.StealthWalkRate;
        creature.Presentation.HeadArc = ObjectAppearance.HeadArc(Data, row);
        creature.Presentation.HeadColumns = ObjectAppearance.HeadLook(Data, row);
        creature.Presentation.GroundTilts = ObjectAppearance.GroundTilt(Data, row);
        creature.Size = ObjectAppearance.Collision(Data, row);
        creature.RaiseAppearanceChanged();
    }

    /// <summary>A changed body may no longer fit where it stands: it moves to the nearest free spot.</summary>
    private void MoveToSafeSpot(CreatureObject creature)
    {
        // Looks for a free spot within 20 of the current position. When none is found, or the spot
        // is where the creature already stands, the position is left alone and Placed is not
        // called.
        if (!TrySafeLocation(creature.Position, creature.Size, creature, 20f, out Vector3 safe, false, null, null)
            || safe == creature.Position)
        {
            return;
        }
        creature.Position = safe;
        creature.Placed();
    }

    public event Action<VisualEffectPlayed>? VisualEffect;

    /// <summary>
    /// Listeners are told first, then the same visual may cause a rumble.
    /// </summary>
    internal void RaiseVisualEffect(VisualEffectPlayed effect)
    {
        VisualEffect?.Invoke(effect);
        RumbleForVisual(effect);
    }

    public event Action<long, GameObject>? VisualEffectEnded;

    /// <summary>
    /// Applies a copy of the effect under a fresh id. A link from a script
    /// that ends up holding only icons and plain visuals is removed again.
    /// </summary>
    public void ApplyEffect(GameObject target, Effect effect, EffectDuration duration, float seconds, bool fromScript = false)
    {
        // The stored effect is the object Copy returns. It, not the argument, receives the
        // duration and the id.
        Effect applied = effect.Copy();
        applied.DurationType = duration;
        // Only a temporary effect keeps its seconds. Every other duration kind stores 0.
        applied.Duration = duration == EffectDuration.Temporary ? seconds : 0f;
        // Ids only grow. RestoreEffects pushes the counter past every restored id, so a fresh id
        // stays above all carried ids.
        applied.Id = _nextEffectId++;
        applied.Propagate();
        if (Trace)
        {
            Log($"[trace] apply {applied} to {target} at {Time:0.000} s");
        }
        // The flag starts true for a script link. Each child that OnApply keeps and that is not an
        // icon or plain visual clears it in ApplyCore. For example, a link of Damage and Icon
        // leaves it true, because Damage only acts once and is not kept, so the icon is removed
        // again.
        bool scriptLink = fromScript && applied.Type == EffectTypes.Link;
        if (scriptLink)
        {
            target.ScriptLinkUnkept = true;
        }
        ApplyCore(target, applied);
        if (scriptLink)
        {
            if (target.ScriptLinkUnkept)
            {
                if (Trace)
                {
                    Log($"[trace] link #{applied.Id} kept only icons/visuals on {target}: removed");
                }
                // Removes every effect on the target that carries the link's id.
                RemoveEffect(target, applied.Id);
            }
            // The flag is reset, so it never outlives this call.
            target.ScriptLinkUnkept = false;
        }
    }

    internal void ApplyCore(GameObject target, Effect effect)
    {
        // A refused effect, or one that only acts once, is never stored and never counts against
        // the script-link flag.
        if (target.Destroyed || !OnApply(target, effect))
        {
            return;
        }
        // Beams and the two light visual rows count as lasting effects. Any other visual, or an
        // icon, does not clear the flag.
        bool iconOrPlainVisual = effect.Type == EffectTypes.Icon
            || (effect.Type == EffectTypes.Visual && !IsBeam(effect) && effect.Ints[0] is not (LightVisualRow or LightVisualRow + 1));
        if (!iconOrPlainVisual)
        {
            target.ScriptLinkUnkept = false;
        }
        if (effect.DurationType == EffectDuration.Temporary)
        {
            // The effect being restored, or a child sharing its id, keeps the expiry it was
            // carried with. Anything else expires measured from now, and a duration under
            // MinimumDuration uses NegativeDurationSeconds instead.
            Effect? restoring = _restoring;
            if (restoring == null || (effect != restoring && effect.Id != restoring.Id))
            {
                effect.ExpiresAt = Time + (effect.Duration < MinimumDuration ? NegativeDurationSeconds : effect.Duration);
            }
        }
        // The list stays sorted by type, and a new effect goes after others of its own type. For
        // example, with types [3,5,5,9], a new 5 finds index 2 and is inserted at 3. On an empty
        // list the index is -1 + 1 = 0.
        int at = target.Effects.FindLastIndex(e => e.Type <= effect.Type) + 1;
        target.Effects.Insert(at, effect);
        if (target is CreatureObject moved)
        {
            moved.MovementStamp++;
        }
        // Ability totals are recomputed only after insertion, so the new effect is counted.
        if (effect.Type is EffectTypes.AbilityIncrease or EffectTypes.AbilityDecrease && target is CreatureObject creature)
        {
            UpdateAbilityEffects(creature, effect);
        }
    }

    /// <summary>
    /// Compares references, so it only matches the exact object RestoreEffects is applying.
    /// </summary>
    internal bool IsRestoring(Effect effect) => _restoring == effect;

    /// <summary>
    /// Puts carried effects back on a target, keeping their ids and their
    /// times relative to this world's clock.
    /// </summary>
    public void RestoreEffects(GameObject target, IReadOnlyList<CarriedEffect> carried, bool pointsIncluded = true)
    {
        // An empty list returns before _restoringPointsIncluded is touched.
        if (carried.Count == 0)
        {
            return;
        }
        _restoringPointsIncluded = pointsIncluded;
        foreach (CarriedEffect entry in carried)
        {
            Effect effect = entry.Effect.Copy();
            // Id 0 marks an effect carried without an id, so it is given a fresh one.
            if (effect.Id == 0L)
            {
                effect.Id = _nextEffectId++;
            }
            else
            {
                // For example, with the counter at 10 and a restored id of 15, the counter becomes
                // 16.
                _nextEffectId = Math.Max(_nextEffectId, effect.Id + 1L);
            }
            // Carried times are turned into this world's clock by subtracting TimeOrigin. For
            // example, an ExpiresAt of 130 with an origin of 100 becomes 30.
            effect.ExpiresAt = entry.ExpiresAt - TimeOrigin;
            effect.AppliedAt = entry.AppliedAt - TimeOrigin;
            effect.LastTickAt = entry.LastTickAt - TimeOrigin;
            if (Trace)
            {
                Log($"[trace] restore {effect} to {target}"
                    + (effect.DurationType == EffectDuration.Temporary ? $", {effect.ExpiresAt - Time:0.000} s left" : ""));
            }
            // While set, ApplyCore keeps the carried expiry and a faction modifier skips its move.
            // The finally clears it even if applying throws.
            _restoring = effect;
            try
            {
                ApplyCore(target, effect);
            }
            finally
            {
                _restoring = null;
            }
        }
    }

    /// <summary>The lasting visuals a target shows, for a viewer that joins late.</summary>
    public void ActivePersistentVisuals(GameObject target, List<VisualEffectPlayed> into)
    {
        // Appends to the caller's list without clearing it. Only Visual effects are considered.
        // Beams without a living source, and rows not in visualeffects.2da, are skipped.
        for (int index = 0; index < target.Effects.Count; index++)
        {
            Effect effect = target.Effects[index];
            if (effect.Type != EffectTypes.Visual)
            {
                continue;
            }
            GameObject? source = null;
            if (DrawsBeam(effect))
            {
                // The beam starts at the first linked object, or at the creator when that object
                // is gone.
                source = Get(effect.Objects[0]) ?? Get(effect.Creator);
                if (source == null)
                {
                    continue;
                }
            }
            if (Data.Get2DA("visualeffects").FindRow(effect.Ints[0].ToString(CultureInfo.InvariantCulture)) < 0)
            {
                continue;
            }
            long id = effect.Id;
            // Row visuals are listed once per row. Where ShownVisuals holds the id already shown
            // for that row, the entry reuses that id instead of the effect's own.
            if (IsRowVisual(effect))
            {
                if (ListedEarlier(target, index))
                {
                    continue;
                }
                if (target.ShownVisuals != null && target.ShownVisuals.TryGetValue(effect.Ints[0], out long shown))
                {
                    id = shown;
                }
            }
            into.Add(new VisualEffectPlayed(id, effect.Ints[0], target, target.Position, true, source, effect.Ints[3],
                false, null, false, null, null));
        }
        if (target is CreatureObject creature)
        {
            // Stealth looks are kept outside the effect list, so they are added after all effects.
            foreach ((long id, int row) in creature.Presentation.StealthLooks)
            {
                into.Add(new VisualEffectPlayed(id, row, creature, creature.Position, true, null, 0,
                    false, null, false, null, null));
            }
        }
    }

    /// <summary>
    /// Runs an effect's start. False means the effect is not kept on the
    /// target - it was refused, or it only acts once.
    /// </summary>
    private bool OnApply(GameObject target, Effect effect)
    {
        // Types past the base count need TSL rules. Assassin protocol is also accepted when only
        // the TSL feats rule holds, and anything at or past CountTsl is refused.
        if (effect.Type >= EffectTypes.Count)
        {
            if (effect.Type >= EffectTypes.CountTsl
                || !(TslRules.Powers(Data) || (effect.Type == EffectTypes.AssassinProtocol && TslRules.Feats(Data))))
            {
                return false;
            }
            switch (effect.Type)
            {
                case EffectTypes.FactionModifierTsl:
                    // Restoring is detected by id, so a copy carrying the restored id also skips
                    // the faction move.
                    return ApplyFactionModifier(target, effect, _restoring != null && _restoring.Id == effect.Id);
                case EffectTypes.ShieldBreaker:
                    ApplyShieldBreaker(target);
                    return false;
                case EffectTypes.AssassinProtocol:
                    ApplyAssassinProtocol(target, effect);
                    return false;
                case EffectTypes.Fury:
                    ApplyFury(target, effect);
                    return true;
                default:
                    return true;
            }
        }
        switch (effect.Type)
        {
            // The link itself is never stored. Its children are applied straight through ApplyCore
            // and are stored or refused on their own.
            case EffectTypes.Link:
                effect.Propagate();
                if (effect.Child1 != null)
                {
                    ApplyCore(target, effect.Child1);
                }
                if (effect.Child2 != null)
                {
                    ApplyCore(target, effect.Child2);
                }
                return false;
            case EffectTypes.Visual:
                return ApplyVisual(target, effect);
            case EffectTypes.Death:
                ApplyDeath(target, effect);
                return false;
            case EffectTypes.Damage:
                ApplyDamage(target, effect);
                return false;
            case EffectTypes.Heal:
                ApplyHeal(target, effect);
                return false;
            case EffectTypes.Resurrection:
                ApplyResurrection(target, effect);
                return false;
            case EffectTypes.SetState:
                return ApplyState(target, effect);
            case EffectTypes.CurrentState:
                ApplyCurrentState(target, effect);
                return true;
            case EffectTypes.Entangle:
                return ApplyEntangle(target, effect);
            case EffectTypes.Poison:
                return ApplyPoison(target, effect);
            case EffectTypes.AbilityDecrease:
                // A non-creature always keeps the decrease. A creature keeps it only when not
                // immune, not plot and the amount is above zero.
                return target is not CreatureObject decreased
                    || (!Refuses(decreased, effect, ImmunityTypes.AbilityDecrease, 0) && effect.Ints[1] > 0 && !decreased.Plot);
            case EffectTypes.AbilityIncrease:
                // While items are loading, a dead or downed creature still takes the increase. The
                // amount must be at least 1.
                if (target is CreatureObject increased && (_loadingItems || (!increased.IsDead && !IsDowned(increased))))
                {
                    return effect.Ints[1] >= 1;
                }
                return false;
            case EffectTypes.SkillIncrease:
                return target is CreatureObject && effect.Ints[1] >= 0;
            case EffectTypes.SkillDecrease:
                return target is CreatureObject lowered && effect.Ints[1] >= 0 && !lowered.Plot
                    && !Refuses(lowered, effect, ImmunityTypes.SkillDecrease, 0);
            case EffectTypes.SavingThrowDecrease:
                return target is not CreatureObject slowed || (!slowed.Plot && !Refuses(slowed, effect, ImmunityTypes.SavingThrowDecrease, 0));
            case EffectTypes.DamageImmunityDecrease:
                if (effect.Ints[1] < 0 || target is CreatureObject { Plot: true }
                    || (target is CreatureObject weakened && Refuses(weakened, effect, ImmunityTypes.DamageImmunityDecrease, 0)))
                {
                    return false;
                }
                // The immunity percent changes at once. For example, 50 percent with Ints[1] of 20
                // becomes 30. Removal recomputes it.
                SetDamageImmunity(target, effect.Ints[0], DamageImmunityPercent(target, effect.Ints[0]) - effect.Ints[1]);
                return true;
            case EffectTypes.Regenerate:
                // The first heal comes one interval after the effect goes on, not at once.
                effect.LastTickAt = Time;
                return true;
            case EffectTypes.BonusFeat:
                if (target is not CreatureObject learner)
                {
                    return false;
                }
                learner.BonusFeats.Add(effect.Ints[0]);
                return true;
            case EffectTypes.SavingThrowIncrease:
                return target is not CreatureObject || effect.Ints[0] >= 1;
            case EffectTypes.Disguise:
                return ApplyDisguiseEffect(target, effect);
            case EffectTypes.ACDecrease:
                return target is not CreatureObject penalised
                    || (!Refuses(penalised, effect, ImmunityTypes.ACDecrease, 0) && effect.Ints[1] > 0 && !penalised.Plot);
            case EffectTypes.ACIncrease:
                if (target is not CreatureObject armoured)
                {
                    return true;
                }
                if (effect.Ints[1] < 1)
                {
                    return false;
                }
                ACStackingFeedback(armoured, effect);
                return true;
            case EffectTypes.AttackIncrease:
                return target is not CreatureObject || effect.Ints[0] >= 1;
            case EffectTypes.AttackDecrease:
                return target is not CreatureObject hindered
                    || (effect.Ints[0] >= 1 && !hindered.Plot && !Refuses(hindered, effect, ImmunityTypes.AttackDecrease, 0));
            case EffectTypes.DamageImmunityIncrease:
                if (effect.Ints[1] < 0)
                {
                    return false;
                }
                SetDamageImmunity(target, effect.Ints[0], DamageImmunityPercent(target, effect.Ints[0]) + effect.Ints[1]);
                return true;
            case EffectTypes.DamageDecrease:
                return target is not CreatureObject resisting || !Refuses(resisting, effect, ImmunityTypes.DamageDecrease, 0);
            case EffectTypes.Light:
                if (target is CreatureObject)
                {
                    // A creature also gets a separate Visual copy, stored as its own effect. The
                    // Light effect is kept for every target.
                    Effect visual = effect.Copy();
                    visual.Type = EffectTypes.Visual;
                    ApplyCore(target, visual);
                }
                return true;
            case EffectTypes.TemporaryHitpoints:
                if (target is CreatureObject padded)
                {
                    // Removal takes the amount back, clamped at zero for hit points but not for
                    // force points.
                    padded.TemporaryHitPoints += effect.Ints[0];
                }
                return true;
            case EffectTypes.TemporaryForcePoints:
                if (target is CreatureObject charged)
                {
                    charged.TemporaryForcePoints += effect.Ints[0];
                }
                return true;
            case EffectTypes.Icon:
                return ApplyIcon(target, effect);
            case EffectTypes.ForceResistanceIncrease:
            case EffectTypes.ForceResistanceDecrease:
            case EffectTypes.ModifyAttacks:
            case EffectTypes.DamageForcePoints:
            case EffectTypes.HealForcePoints:
            case EffectTypes.BodyFuel:
            case EffectTypes.ForceResisted:
            case EffectTypes.ForceFizzle:
                return ApplyForceEffect(target, effect);
            case EffectTypes.ForcePush:
                return ApplyForcePush(target, effect);
            case EffectTypes.ForceJump:
                return ApplyForceJump(target, effect);
            case EffectTypes.ForceJumpLeap:
                return ApplyForceJumpLeap(target, effect);
            case EffectTypes.LightsaberThrow:
                return ApplyLightsaberThrow(target, effect);
            case EffectTypes.LightSideMastery:
            case EffectTypes.DarkSideMastery:
                return ApplyMasteryEffect(target, effect);
            case EffectTypes.Knockdown:
                return Knockdowns.OnApply(target, effect);
            case EffectTypes.Haste:
            case EffectTypes.Slow:
                return HasteSlow.OnApply(target, effect);
            case EffectTypes.HasteInternal:
            case EffectTypes.SlowInternal:
                return HasteSlow.OnApplyInternal(target, effect);
            case EffectTypes.ForceShield:
                return ApplyForceShield(target, effect);
            case EffectTypes.AssuredDeflection:
                // Only one assured deflection may be active. A second is refused while either flag
                // is set.
                if (target is not CreatureObject deflector || deflector.AssuredDeflection || deflector.AssuredDeflectionReverse)
                {
                    return false;
                }
                deflector.AssuredDeflection = true;
                deflector.AssuredDeflectionReverse = effect.Ints[0] != 0;
                return true;
            case EffectTypes.Invalid:
            case 85:
                return false;
            case EffectTypes.MissChance:
            case 76:
                // The chance must lie from 1 to 100. Anything else is refused.
                return effect.Ints[0] is >= 1 and <= 100;
            case EffectTypes.MovementSpeedIncrease:
                ApplySpeedIncrease(target, effect);
                return true;
            case EffectTypes.MovementSpeedDecrease:
                return ApplySpeedDecrease(target, effect);
            case EffectTypes.Stealth:
                return ApplyStealthEffect(target);
            case EffectTypes.Invisibility:
                return ApplyInvisibility(target);
            case EffectTypes.SeeInvisible:
            case EffectTypes.Ultravision:
            case EffectTypes.TrueSeeing:
                return ApplyVisionFlag(target, effect);
            case EffectTypes.Blindness:
                return ApplyBlindness(target, effect);
            case EffectTypes.Darkness:
                return ApplyDarkness(target, effect);
            case EffectTypes.Silence:
                return ApplySilence(target, effect);
            case EffectTypes.Deaf:
                return ApplyDeaf(target, effect);
            case EffectTypes.Discarded69:
                return false;
            default:
                return true;
        }
    }

    public void RemoveEffect(GameObject target, long id)
    {
        // The matches are copied first, because RemoveEffectCore changes the list being searched.
        foreach (Effect match in target.Effects.Where(e => e.Id == id).ToList())
        {
            RemoveEffectCore(target, match);
        }
    }

    private void RemoveEffectCore(GameObject target, Effect effect)
    {
        // An effect that is already gone, for example one removed by a nested call, has its side
        // effects undone only once.
        if (!target.Effects.Remove(effect))
        {
            return;
        }
        if (target is CreatureObject creature)
        {
            creature.MovementStamp++;
            // Per-type undo here runs only for creatures. The checks after the switch run for
            // every kind of target.
            switch (effect.Type)
            {
                case EffectTypes.SetState:
                    RemoveState(creature);
                    break;
                case EffectTypes.CurrentState:
                    RemoveCurrentState(creature, effect);
                    break;
                case EffectTypes.Entangle:
                    PerceiveAfterHold(creature);
                    break;
                case EffectTypes.Poison:
                    if (creature.PoisonEffectId == effect.Id)
                    {
                        creature.Poisoned = false;
                    }
                    break;
                case EffectTypes.Stealth:
                    RemoveStealthEffect(creature);
                    break;
                case EffectTypes.AbilityIncrease:
                case EffectTypes.AbilityDecrease:
                    UpdateAbilityEffects(creature, effect);
                    break;
                case EffectTypes.Disguise:
                    RemoveDisguiseEffect(creature);
                    break;
                case EffectTypes.Icon:
                    RemoveIcon(creature, effect);
                    break;
                case EffectTypes.BonusFeat:
                    creature.BonusFeats.Remove(effect.Ints[0]);
                    break;
                case EffectTypes.TemporaryHitpoints:
                    // Never drops below zero, even if other changes spent part of the temporary
                    // hit points.
                    creature.TemporaryHitPoints = Math.Max(0, creature.TemporaryHitPoints - effect.Ints[0]);
                    break;
                case EffectTypes.TemporaryForcePoints:
                    creature.TemporaryForcePoints -= effect.Ints[0];
                    break;
                case EffectTypes.AssuredDeflection:
                    creature.AssuredDeflection = creature.AssuredDeflectionReverse = false;
                    break;
                case EffectTypes.ForceResistanceIncrease:
                case EffectTypes.ForceResistanceDecrease:
                case EffectTypes.ModifyAttacks:
                case EffectTypes.BodyFuel:
                    RemoveForceEffect(creature, effect);
                    break;
                case EffectTypes.LightsaberThrow:
                    RemoveLightsaberThrow(creature);
                    break;
                case EffectTypes.Fury:
                    RemoveFury(creature);
                    break;
                case EffectTypes.LightSideMastery:
                case EffectTypes.DarkSideMastery:
                    RemoveMasteryEffect(creature, effect);
                    break;
                case EffectTypes.Knockdown:
                    Knockdowns.OnRemove(creature);
                    break;
                case EffectTypes.Haste:
                case EffectTypes.Slow:
                    HasteSlow.OnRemove(creature, effect);
                    break;
                case EffectTypes.Silence:
                case EffectTypes.Invisibility:
                case EffectTypes.Sanctuary:
                case EffectTypes.SeeInvisible:
                case EffectTypes.Ultravision:
                case EffectTypes.TrueSeeing:
                case EffectTypes.Blindness:
                    RemovePerceptionEffect(creature, effect);
                    break;
            }
        }
        if (effect.Type == EffectTypes.FactionModifierTsl)
        {
            RemoveFactionModifier(target, effect);
        }
        if (effect.Type is EffectTypes.DamageImmunityIncrease or EffectTypes.DamageImmunityDecrease)
        {
            RecomputeDamageImmunity(target, effect);
        }
        if (effect.Type == EffectTypes.Visual)
        {
            EndVisual(target, effect);
        }
        if (effect.Type is EffectTypes.MovementSpeedIncrease or EffectTypes.MovementSpeedDecrease)
        {
            RemoveSpeedEffect(target);
        }
        if (effect.Type == EffectTypes.ForcePush && target is CreatureObject pushed)
        {
            RemoveForcePush(pushed);
        }
    }

    /// <summary>
    /// Removes every effect but current-state ones and those of the two
    /// lasting duration kinds; with keepOwn, the target's own effects stay too.
    /// </summary>
    public void ClearEffects(GameObject target, bool keepOwn = false)
    {
        // With no effects, only a creature is made commandable. Otherwise every target is.
        if (target.Effects.Count == 0)
        {
            if (target is CreatureObject)
            {
                target.Commandable = true;
            }
            return;
        }
        // Works from a snapshot, last entry first, so removals do not shift the entries still to
        // visit.
        Effect[] effects = target.Effects.ToArray();
        for (int index = effects.Length - 1; index >= 0; index--)
        {
            Effect effect = effects[index];
            // Equipped and innate effects, and any current-state effect, always survive a clear.
            if (effect.DurationType is EffectDuration.Equipped or EffectDuration.Innate || effect.Type == EffectTypes.CurrentState)
            {
                continue;
            }
            // With keepOwn, effects whose creator is the target itself stay.
            if (!keepOwn || effect.Creator != target.Id)
            {
                RemoveEffectCore(target, effect);
            }
        }
        target.Commandable = true;
    }

    /// <summary>Per tick: expired effects go, poison and regeneration run.</summary>
    private void UpdateEffects()
    {
        // One scratch list is reused every tick. Objects with effects are collected before any are
        // changed.
        List<GameObject> withEffects = _effectsScratch;
        withEffects.Clear();
        foreach (GameObject obj in Objects)
        {
            if (obj.Effects.Count > 0)
            {
                withEffects.Add(obj);
            }
        }
        foreach (GameObject obj in withEffects)
        {
            // Checked again after each removal, because removing by id can take several effects at
            // once and the list changes.
            while (FirstExpired(obj) is { } expired)
            {
                if (Trace)
                {
                    Log($"[trace] expired {expired} on {obj} at {Time:0.000} s (expiry {expired.ExpiresAt:0.000})");
                }
                if (obj is CreatureObject held)
                {
                    CatchUpPushAtStateEnd(held, expired);
                }
                RemoveEffect(obj, expired.Id);
            }
            // Poison runs only while the creature's Poisoned flag is set, which the poison
            // effect's removal clears.
            if (obj is CreatureObject { Poisoned: true } poisoned)
            {
                UpdatePoison(poisoned);
            }
            if (obj is CreatureObject creature)
            {
                // Count is reread on every pass, so the loop follows any change made while
                // healing.
                for (int index = 0; index < creature.Effects.Count; index++)
                {
                    if (creature.Effects[index].Type == EffectTypes.Regenerate)
                    {
                        RegenerateTick(creature, creature.Effects[index]);
                    }
                }
            }
        }
        withEffects.Clear();
    }

    /// <summary>
    /// A force push whose stun ends this tick finishes the push movement it
    /// is owed up to the stun's last frame.
    /// </summary>
    private void CatchUpPushAtStateEnd(CreatureObject creature, Effect state)
    {
        // Only the state effect with Ints[0] of 9 counts, and only while the creature is still
        // under the push's forced speed.
        if (state.Type != EffectTypes.SetState || state.Ints[0] != 9 || !creature.ForcedDestination.HasValue
            || creature.ForcedSpeed != ForcePushSpeed)
        {
            return;
        }
        if (creature.IsDead || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)))
        {
            return;
        }
        // The state's end is rounded to whole 1/30 s frames plus one. For example, 0.5 s gives
        // floor(15.0001) + 1 = 16 frames, or 0.5333 s. The 0.0001 keeps 15 from flooring to 14
        // through rounding error.
        double duration = state.Duration < MinimumDuration ? 0f : state.Duration;
        double end = creature.ForcedSince + (Math.Floor(duration * 30d + 0.0001) + 1d) / 30d;
        // Movement done so far counts from the later of the push start and the previous step, plus
        // what earlier catch-ups already moved.
        double done = Math.Max(creature.ForcedSince, Time - _stepDt) + creature.ForcedAhead;
        float remaining = (float)(end - done);
        if (remaining <= 0f)
        {
            return;
        }
        StepForcedMovement(creature, remaining);
        creature.ForcedAhead += remaining;
    }

    /// <summary>
    /// Returns the first expired effect in list order, which is by type. An effect whose expiry
    /// equals the current time stays for one more tick.
    /// </summary>
    private Effect? FirstExpired(GameObject obj)
    {
        List<Effect> effects = obj.Effects;
        for (int index = 0; index < effects.Count; index++)
        {
            if (effects[index].DurationType == EffectDuration.Temporary && Time > effects[index].ExpiresAt)
            {
                return effects[index];
            }
        }
        return null;
    }

    /// <summary>A regeneration effect heals hit points, or force points, once its interval is up.</summary>
    internal void RegenerateTick(CreatureObject creature, Effect effect)
    {
        // Dead or downed creatures do not heal, and LastTickAt does not move while they are
        // skipped.
        if (creature.IsDead || IsDowned(creature))
        {
            return;
        }
        // Ints[4] equal to 54 makes this tick restore force points, as the trace shows. Any other
        // value heals hit points. A full pool skips the tick.
        bool forcePoints = effect.Ints[4] == 54;
        if (forcePoints ? creature.CurrentForcePoints >= creature.MaxForcePoints : creature.CurrentHitPoints >= creature.MaxHitPoints)
        {
            return;
        }
        // The next heal is due one interval, counted in whole grid ticks, after the last one.
        double due = effect.LastTickAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(effect.Ints[1]));
        if (!ReferenceFrameGrid.Reached(Time, due))
        {
            return;
        }
        long elapsedMs = (long)Math.Round((Time - effect.LastTickAt) * 1000d);
        // The last tick is set from the due time rather than from Time, so a late tick does not
        // push every later one back.
        effect.LastTickAt = CarriedTickTime(due);
        if (Trace)
        {
            Log($"[trace] effect regenerate {effect} on {creature}: {effect.Ints[0]} {(forcePoints ? "FP" : "HP")} after {elapsedMs} ms");
        }
        // The heal passes through ApplyEffect as an instant effect with a fresh id. Its Ints[1]
        // carries the same selector as Ints[4].
        Effect heal = new Effect(EffectTypes.Heal) { Creator = effect.Creator };
        heal.Ints[0] = effect.Ints[0];
        heal.Ints[1] = effect.Ints[4];
        heal.Ints[2] = 1;
        ApplyEffect(creature, heal, EffectDuration.Instant, 0f, false);
    }

    /// <summary>The effect types removefxondeath.2da lists.</summary>
    private HashSet<int> RemovedOnDeathExceptions() =>
        _deathKeeps ??= Enumerable.Range(0, Data.Get2DA("removefxondeath").RowCount)
            .Select(r => Data.Get2DA("removefxondeath").GetInt(r, "EffectType").GetValueOrDefault(-1))
            .ToHashSet();

    /// <summary>
    /// A visual counts as a beam whenever Ints[1] is nonzero.
    /// </summary>
    private static bool IsBeam(Effect effect) => effect.Type == EffectTypes.Visual && effect.Ints[1] != 0;
}
