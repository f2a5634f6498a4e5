/*
 * Manages the effects attached to game objects. ApplyEffect copies an effect and gives it an id.
 * ApplyCore then lets OnApply run the per-type handler and stores only the effects that handler
 * accepts, sorted by type. RemoveEffectCore undoes the per-type state, UpdateEffects expires timed
 * effects and runs regeneration ticks, and RestoreEffects reapplies carried effects. While one
 * effect is being restored, the _restoring field holds it, so ApplyCore keeps its saved expiry.
 * The file also switches the leader's screen video effect, changes factions and appearances for
 * faction and disguise effects, and reports the visuals an object still shows.
 */
using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Script;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
	/// <summary>
	/// The script flag is cleared first, so that in TSL a later camera shot with no camera effect
	/// of its own can turn the video effect off again.
	/// </summary>
	public void ScriptDisableVideoEffect()
	{
		VideoEffectScriptFlag = false;
		DisableVideoEffect();
	}

	/// <summary>
	/// Runs only in TSL with a leader. A type 114 effect takes precedence over everything and
	/// selects row 4. Without it, an active feedback or motion-blur pass turns the video effect
	/// off. Otherwise the type 111 (fury) effect selects the row given by FuryLevel. With neither
	/// effect present, rows 4 and 7 through 9 are turned off and any other row is left as it is.
	/// </summary>
	public void UpdateLeaderScreenEffects()
	{
		if (!IsTsl)
			return;
		CreatureObject? leader = Leader;
		if (leader == null)
			return;

		bool hasType114 = false;
		bool hasFury = false;
		foreach (Effect effect in leader.Effects)
		{
			if (effect.Type == 114)
				hasType114 = true;
			else if (effect.Type == 111)
				hasFury = true;
		}

		// Only the Feedback and MotionBlur flags of the result are used here; the two out values
		// are discarded.
		var passes = SpeedBlurThisFrame(true, out _, out _);
		if ((passes.Feedback || passes.MotionBlur) && !hasType114)
		{
			DisableVideoEffect();
			return;
		}
		if (hasType114)
		{
			SwitchLeaderVideoEffect(4);
			return;
		}
		if (hasFury)
		{
			SwitchLeaderVideoEffect(leader.FuryLevel);
			return;
		}
		if (VideoEffectRow is 4 or (>= 7 and <= 9))
			DisableVideoEffect();
	}

	/// <summary>
	/// Calls EnableVideoEffect only when the row differs from the current one, so calling this
	/// every update does not restart an effect that is already showing.
	/// </summary>
	private void SwitchLeaderVideoEffect(int row)
	{
		if (VideoEffectRow != row)
			EnableVideoEffect(row);
	}

	/// <summary>
	/// Angle 5 leaves the video effect untouched. In TSL, a non-negative camVidEffect is enabled;
	/// otherwise the effect is turned off unless a script has switched one on. Outside TSL, only
	/// angle 6 can enable an effect, and there the values -1 and -2 leave the current state alone.
	/// Every other angle turns the effect off.
	/// </summary>
	internal void ApplyShotVideoEffect(int angle, int camVidEffect)
	{
		if (angle == 5)
			return;
		if (IsTsl)
		{
			if (camVidEffect >= 0)
			{
				EnableVideoEffect(camVidEffect);
				return;
			}
			if (!VideoEffectScriptFlag)
				DisableVideoEffect();
			return;
		}
		if (angle == 6)
		{
			if (camVidEffect is not (-2 or -1))
				EnableVideoEffect(camVidEffect);
			return;
		}
		DisableVideoEffect();
	}

	/// <summary>
	/// Only spells 184, 200 and 269 have a global. Any other spell gives null, which makes
	/// ConfusionActive false and leaves the globals untouched when a faction modifier is removed.
	/// </summary>
	public static string? ConfusionGlobal(int spell) => spell switch
	{
		184 => "000_Beast_Conf_Active",
		200 => "000_Human_Conf_Active",
		269 => "000_Droid_Conf_Active",
		_ => null,
	};

	public bool ConfusionActive(int spell)
	{
		string? global = ConfusionGlobal(spell);
		// Example: for spell 200 this is true only while the number stored under its global is
		// above zero.
		return global != null && Globals.GetNumber(global) > 0;
	}

	/// <summary>
	/// Ints[0] holds the faction to join. Ints[1] is overwritten with the current faction so that
	/// RemoveFactionModifier can return the object to it. When the effect is being restored, this
	/// returns true without changing anything, so the saved Ints[1] is kept. A faction outside 1 to
	/// FactionMatrix.Count - 1, or a PC target, returns false, and ApplyCore then does not store
	/// the effect.
	/// </summary>
	internal bool ApplyFactionModifier(GameObject target, Effect effect, bool restoring)
	{
		if (restoring)
			return true;
		effect.Ints[1] = FactionIdOf(target);
		int faction = effect.Ints[0];
		if (faction < 1 || faction >= FactionMatrix.Count || target is CreatureObject { IsPC: true })
			return false;
		if (Trace)
			Log($"[trace] faction modifier: {target} joins faction {faction} (was {effect.Ints[1]})");
		ChangeObjectFaction(target, faction);
		return true;
	}

	internal void RemoveFactionModifier(GameObject target, Effect effect)
	{
		string? global = ConfusionGlobal(effect.SpellId);
		if (global != null)
			Globals.SetNumber(global, 0);
		if (Trace)
			Log($"[trace] faction modifier ends: {target} back to faction {effect.Ints[1]}");
		ChangeObjectFaction(target, effect.Ints[1]);
	}

	/// <summary>
	/// Placeables and triggers return right after their faction is set, without clearing actions. A
	/// creature joins the faction, loses its queued actions and perceives its surroundings afresh.
	/// The new perception is skipped when the creature is dead, or is a party member below 1 hit
	/// point. Doors and any other object type fall through to ClearAllActions.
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
				if (!creature.IsDead && (creature.CurrentHitPoints >= 1 || !IsPartyMember(creature)))
					PerceiveAfresh(creature);
				return;
			case DoorObject door:
				door.Faction = faction;
				break;
		}
		ClearAllActions(target);
	}

	/// <summary>
	/// Accepts only living creatures. At most one other type 62 effect is removed first, with its
	/// Ints[1] set to 1 beforehand. That removal runs RemoveDisguiseEffect, which normally clears
	/// DisguisedFrom, so PutOnDisguise can then apply the new appearance.
	/// </summary>
	private bool ApplyDisguiseEffect(GameObject target, Effect effect)
	{
		if (target is not CreatureObject creature || creature.IsDead)
			return false;
		foreach (Effect other in creature.Effects)
		{
			if (other.Type == 62 && other.Id != effect.Id)
			{
				other.Ints[1] = 1;
				RemoveEffect(creature, other.Id);
				break;
			}
		}
		PutOnDisguise(creature, effect.Ints[0]);
		return true;
	}

	private void RemoveDisguiseEffect(CreatureObject creature)
	{
		// The only case that keeps the disguised appearance is a dead, non-PC, destroyable
		// creature.
		if (!creature.IsDead || creature.IsPC || !creature.Destroyable)
			TakeOffDisguise(creature);
	}

	/// <summary>
	/// Disguises do not nest: while DisguisedFrom holds a value, the call does nothing, so the
	/// original appearance is recorded only once.
	/// </summary>
	public void PutOnDisguise(CreatureObject creature, int row)
	{
		if (creature.DisguisedFrom.HasValue)
			return;
		if (Trace)
			Log($"[trace] {creature}: disguised as appearance {row} (was {creature.AppearanceType})");
		creature.DisguisedFrom = creature.AppearanceType;
		SetAppearance(creature, row);
		MoveToSafeSpot(creature);
	}

	/// <summary>
	/// Refused while disguised. DisguisedFrom is not set, so TakeOffDisguise never reverts this
	/// change. The body is rebuilt, and a non-looping animation that is playing is restarted.
	/// </summary>
	public void ChangeAppearancePermanently(CreatureObject creature, int row)
	{
		if (creature.DisguisedFrom.HasValue)
			return;
		if (Trace)
			Log($"[trace] {creature}: appearance changed to {row} (was {creature.AppearanceType})");
		SetAppearance(creature, row);
		MoveToSafeSpot(creature);
		BodyRebuilt(creature);
		if (creature.Animation != null && !creature.AnimationLoops)
			creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
	}

	public void TakeOffDisguise(CreatureObject creature)
	{
		if (creature.DisguisedFrom is not int appearance)
			return;
		if (Trace)
			Log($"[trace] {creature}: disguise off, appearance {appearance}");
		// DisguisedFrom is cleared before the appearance is set back, so a nested PutOnDisguise is
		// possible again once this call returns.
		creature.DisguisedFrom = null;
		SetAppearance(creature, appearance);
		MoveToSafeSpot(creature);
	}

	/// <summary>
	/// Copies the movement, head, ground-tilt and collision values for the appearance row onto the
	/// creature. AppearanceChanged is raised last, so its listeners see every field already
	/// updated.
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

	private void MoveToSafeSpot(CreatureObject creature)
	{
		// Searches within 20 units for a spot that fits the creature's new size. The creature is
		// moved and Placed is called only when a spot is found and it differs from the current
		// position.
		if (!TrySafeLocation(creature.Position, creature.Size, creature, 20f, out Vector3 spot, false, null) || spot == creature.Position)
			return;
		creature.Position = spot;
		creature.Placed();
	}

	public event Action<VisualEffectPlayed>? VisualEffect;

	internal void RaiseVisualEffect(VisualEffectPlayed effect)
	{
		// Listeners are notified first, then the rumble for the same visual is triggered.
		VisualEffect?.Invoke(effect);
		RumbleForVisual(effect);
	}

	public event Action<long, GameObject>? VisualEffectEnded;

	/// <summary>
	/// The caller's effect is copied, so the same template can be applied again. Duration is kept
	/// only for Temporary effects, and each application takes a fresh id from _nextEffectId. A
	/// script-applied type 40 link sets ScriptLinkUnkept, and ApplyCore clears that flag whenever
	/// it stores a child that is neither an icon nor a plain visual. If the flag survives, every
	/// effect carrying the link's id is removed again.
	/// </summary>
	public void ApplyEffect(GameObject target, Effect effect, EffectDuration duration, float seconds, bool fromScript = false)
	{
		Effect applied = effect.Copy();
		applied.DurationType = duration;
		applied.Duration = duration == EffectDuration.Temporary ? seconds : 0f;
		applied.Id = _nextEffectId++;
		applied.Propagate();
		if (Trace)
			Log($"[trace] apply {applied} to {target} at {Time:0.000} s");
		bool scriptLink = fromScript && applied.Type == 40;
		if (scriptLink)
			target.ScriptLinkUnkept = true;
		ApplyCore(target, applied);
		if (scriptLink)
		{
			if (target.ScriptLinkUnkept)
			{
				if (Trace)
					Log($"[trace] link #{applied.Id} kept only icons/visuals on {target}: removed");
				RemoveEffect(target, applied.Id);
			}
			target.ScriptLinkUnkept = false;
		}
	}

	/// <summary>
	/// Returns without storing when the target is destroyed or OnApply rejects the effect. Only
	/// stored effects that are not icons or plain visuals clear ScriptLinkUnkept.
	/// </summary>
	internal void ApplyCore(GameObject target, Effect effect)
	{
		if (target.Destroyed || !OnApply(target, effect))
			return;

		bool iconOrVisual = effect.Type == 67
			|| (effect.Type == 30 && !IsBeam(effect) && effect.Ints[0] is not (LightVisualRow or LightVisualRow + 1));
		if (!iconOrVisual)
			target.ScriptLinkUnkept = false;

		// An effect that is the one being restored, either the same instance or one sharing its
		// id, keeps its saved ExpiresAt. Every other timed effect expires relative to now, and a
		// duration below MinimumDuration uses NegativeDurationSeconds instead.
		if (effect.DurationType == EffectDuration.Temporary)
		{
			Effect? restoring = _restoring;
			if (restoring == null || (!ReferenceEquals(effect, restoring) && effect.Id != restoring.Id))
				effect.ExpiresAt = Time + (effect.Duration < MinimumDuration ? NegativeDurationSeconds : effect.Duration);
		}

		// Keeps the list sorted by type, and a new effect goes after existing effects of the same
		// type. Example: for types [8, 30, 30, 62], inserting a 30 finds the last match at index 2
		// and inserts at 3. An empty list gives -1 + 1 = 0.
		int index = target.Effects.FindLastIndex(e => e.Type <= effect.Type) + 1;
		target.Effects.Insert(index, effect);
		if (target is CreatureObject creature)
		{
			creature.MovementStamp++;
			if (effect.Type is 36 or 37)
				UpdateAbilityEffects(creature, effect);
		}
	}

	internal bool IsRestoring(Effect effect) => ReferenceEquals(_restoring, effect);

	/// <summary>
	/// Ids are kept unique across restores. An id of zero takes a fresh one; otherwise the counter
	/// moves past the saved id, so a counter of 5 and a restored id of 12 leave it at 13. Saved
	/// times are shifted by TimeOrigin. _restoring is cleared in the finally block, even if
	/// ApplyCore throws. _restoringPointsIncluded stays set after the call.
	/// </summary>
	public void RestoreEffects(GameObject target, IReadOnlyList<CarriedEffect> carried, bool pointsIncluded = true)
	{
		if (carried.Count == 0)
			return;
		_restoringPointsIncluded = pointsIncluded;
		foreach (CarriedEffect entry in carried)
		{
			Effect effect = entry.Effect.Copy();
			if (effect.Id == 0L)
				effect.Id = _nextEffectId++;
			else
				_nextEffectId = Math.Max(_nextEffectId, effect.Id + 1L);
			effect.ExpiresAt = entry.ExpiresAt - TimeOrigin;
			effect.AppliedAt = entry.AppliedAt - TimeOrigin;
			effect.LastTickAt = entry.LastTickAt - TimeOrigin;
			if (Trace)
				Log($"[trace] restore {effect} to {target}"
					+ (effect.DurationType == EffectDuration.Temporary ? $", {effect.ExpiresAt - Time:0.000} s left" : ""));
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

	/// <summary>
	/// Appends the type 30 visuals an object still shows, followed by a creature's stealth looks. A
	/// beam needs a source object, taken from Objects[0] or else from the creator, and is skipped
	/// when neither exists. Rows missing from visualeffects are skipped. For plain row visuals,
	/// only the first effect per row is reported, under the id recorded in ShownVisuals when there
	/// is one.
	/// </summary>
	public void ActivePersistentVisuals(GameObject target, List<VisualEffectPlayed> into)
	{
		for (int i = 0; i < target.Effects.Count; i++)
		{
			Effect effect = target.Effects[i];
			if (effect.Type != 30)
				continue;
			GameObject? beamSource = null;
			if (DrawsBeam(effect))
			{
				beamSource = Get(effect.Objects[0]) ?? Get(effect.Creator);
				if (beamSource == null)
					continue;
			}
			if (Data.Get2DA("visualeffects").FindRow(effect.Ints[0].ToString(CultureInfo.InvariantCulture)) < 0)
				continue;
			long visualId = effect.Id;
			if (IsRowVisual(effect))
			{
				if (ListedEarlier(target, i))
					continue;
				if (target.ShownVisuals is { } shown && shown.TryGetValue(effect.Ints[0], out long shownId))
					visualId = shownId;
			}
			into.Add(new VisualEffectPlayed(visualId, effect.Ints[0], target, target.Position, true, beamSource, effect.Ints[3], false, null, false, null, null));
		}

		if (target is CreatureObject creature)
		{
			foreach ((long lookId, int row) in creature.Presentation.StealthLooks)
				into.Add(new VisualEffectPlayed(lookId, row, creature, creature.Position, true, null, 0, false, null, false, null, null));
		}
	}

	/// <summary>
	/// Returning true tells ApplyCore to store the effect. False means the effect acted instantly
	/// or was rejected. Types from 110 upward need the TSL power rules, or the feat rules in the
	/// case of 117, and any type from 118 upward is rejected.
	/// </summary>
	private bool OnApply(GameObject target, Effect effect)
	{
		if (effect.Type >= 110)
		{
			if (effect.Type >= 118 || !(TslRules.Powers(Data) || (effect.Type == 117 && TslRules.Feats(Data))))
				return false;
			switch (effect.Type)
			{
				case 115:
					// The restoring check compares ids, so a restored faction modifier keeps its
					// saved original faction.
					return ApplyFactionModifier(target, effect, _restoring != null && _restoring.Id == effect.Id);
				case 116:
					ApplyShieldBreaker(target);
					return false;
				case 117:
					ApplyAssassinProtocol(target, effect);
					return false;
				case 111:
					ApplyFury(target, effect);
					return true;
				default:
					return true;
			}
		}

		switch (effect.Type)
		{
			// The link itself is never stored; each of its children is applied and stored
			// separately.
			case 40:
				effect.Propagate();
				if (effect.Child1 is { } first)
					ApplyCore(target, first);
				if (effect.Child2 is { } second)
					ApplyCore(target, second);
				return false;
			case 30:
				return ApplyVisual(target, effect);
			case 19:
				ApplyDeath(target, effect);
				return false;
			case 38:
				ApplyDamage(target, effect);
				return false;
			case 39:
				ApplyHeal(target, effect);
				return false;
			case 4:
				ApplyResurrection(target, effect);
				return false;
			case 8:
				return ApplyState(target, effect);
			case 9:
				ApplyCurrentState(target, effect);
				return true;
			case 18:
				return ApplyEntangle(target, effect);
			case 35:
				return ApplyPoison(target, effect);
			case 37:
				// Non-creatures always accept this type. A creature needs a positive amount in
				// Ints[1], must not be Plot, and must not refuse the effect.
				return target is not CreatureObject lowered
					|| (!Refuses(lowered, effect, 19, 0) && effect.Ints[1] > 0 && !lowered.Plot);
			case 36:
				// While items are loading, this type is accepted even on a dead or downed
				// creature.
				if (target is CreatureObject raised && (_loadingItems || (!raised.IsDead && !IsDowned(raised))))
					return effect.Ints[1] >= 1;
				return false;
			case 55:
				return target is CreatureObject && effect.Ints[1] >= 0;
			case 56:
				return target is CreatureObject penalized && effect.Ints[1] >= 0 && !penalized.Plot && !Refuses(penalized, effect, 27, 0);
			case 27:
				return target is not CreatureObject hindered || (!hindered.Plot && !Refuses(hindered, effect, 25, 0));
			case 17:
				if (effect.Ints[1] < 0 || (target is CreatureObject exposed && (exposed.Plot || Refuses(exposed, effect, 22, 0))))
					return false;
				// Immunity changes the stored percentage immediately; RemoveEffectCore later has
				// RecomputeDamageImmunity rebuild the value.
				SetDamageImmunity(target, effect.Ints[0], DamageImmunityPercent(target, effect.Ints[0]) - effect.Ints[1]);
				return true;
			case 7:
				// Regeneration counts from the moment it is applied, so the first tick falls one
				// interval after application.
				effect.LastTickAt = Time;
				return true;
			case 83:
				if (target is not CreatureObject learner)
					return false;
				learner.BonusFeats.Add(effect.Ints[0]);
				return true;
			case 26:
				return target is not CreatureObject || effect.Ints[0] >= 1;
			case 62:
				return ApplyDisguiseEffect(target, effect);
			case 49:
				return target is not CreatureObject weakened
					|| (!Refuses(weakened, effect, 23, 0) && effect.Ints[1] > 0 && !weakened.Plot);
			case 48:
				if (target is not CreatureObject armored)
					return true;
				if (effect.Ints[1] < 1)
					return false;
				ACStackingFeedback(armored, effect);
				return true;
			case 10:
				return target is not CreatureObject || effect.Ints[0] >= 1;
			case 11:
				return target is not CreatureObject drained
					|| (effect.Ints[0] >= 1 && !drained.Plot && !Refuses(drained, effect, 20, 0));
			case 16:
				if (effect.Ints[1] < 0)
					return false;
				SetDamageImmunity(target, effect.Ints[0], DamageImmunityPercent(target, effect.Ints[0]) + effect.Ints[1]);
				return true;
			case 14:
				return target is not CreatureObject resisting || !Refuses(resisting, effect, 21, 0);
			case 54:
				if (target is CreatureObject)
				{
					// Stores a type 30 copy as a separate effect, beside the original.
					Effect visual = effect.Copy();
					visual.Type = 30;
					ApplyCore(target, visual);
				}
				return true;
			case 15:
				if (target is CreatureObject padded)
					padded.TemporaryHitPoints += effect.Ints[0];
				return true;
			case 91:
				if (target is CreatureObject charged)
					charged.TemporaryForcePoints += effect.Ints[0];
				return true;
			case 67:
				return ApplyIcon(target, effect);
			case 33:
			case 34:
			case 44:
			case 95:
			case 96:
			case 98:
			case 105:
			case 106:
				return ApplyForceEffect(target, effect);
			case 60:
				return ApplyForcePush(target, effect);
			case 102:
				return ApplyForceJump(target, effect);
			case 103:
				return ApplyForceJumpLeap(target, effect);
			case 100:
				return ApplyLightsaberThrow(target, effect);
			case 108:
			case 109:
				return ApplyMasteryEffect(target, effect);
			case 20:
				return Knockdowns.OnApply(target, effect);
			case 1:
			case 3:
				return HasteSlow.OnApply(target, effect);
			case 41:
			case 42:
				return HasteSlow.OnApplyInternal(target, effect);
			case 107:
				return ApplyForceShield(target, effect);
			case 104:
				// Refused while either deflection flag is already set, so only one such effect
				// acts on a creature at a time.
				if (target is not CreatureObject deflector || deflector.AssuredDeflection || deflector.AssuredDeflectionReverse)
					return false;
				deflector.AssuredDeflection = true;
				deflector.AssuredDeflectionReverse = effect.Ints[0] != 0;
				return true;
			// Types 0, 85 and 69 are never stored.
			case 0:
			case 85:
				return false;
			case 75:
			case 76:
				// Accepted only when Ints[0] is from 1 to 100.
				return effect.Ints[0] is >= 1 and <= 100;
			case 28:
				ApplySpeedIncrease(target, effect);
				return true;
			case 29:
				return ApplySpeedDecrease(target, effect);
			case 59:
				return ApplyStealthEffect(target);
			case 47:
				return ApplyInvisibility(target);
			case 70:
			case 71:
			case 72:
				return ApplyVisionFlag(target, effect);
			case 73:
				return ApplyBlindness(target, effect);
			case 74:
				return ApplyDarkness(target, effect);
			case 46:
				return ApplySilence(target, effect);
			case 21:
				return ApplyDeaf(target, effect);
			case 69:
				return false;
			default:
				return true;
		}
	}

	public void RemoveEffect(GameObject target, long id)
	{
		// ToList takes a snapshot, because RemoveEffectCore changes target.Effects during the
		// loop. Every effect sharing the id is removed, not only the first one.
		foreach (Effect match in target.Effects.Where(e => e.Id == id).ToList())
			RemoveEffectCore(target, match);
	}

	private void RemoveEffectCore(GameObject target, Effect effect)
	{
		// Nothing is undone for an effect that is no longer in the list, so calling this twice
		// does not undo it twice.
		if (!target.Effects.Remove(effect))
			return;

		if (target is CreatureObject creature)
		{
			creature.MovementStamp++;
			switch (effect.Type)
			{
				case 8:
					RemoveState(creature);
					break;
				case 9:
					RemoveCurrentState(creature, effect);
					break;
				case 18:
					if (!creature.IsPC)
						creature.PerceptionTimer = 0f;
					break;
				case 35:
					if (creature.PoisonEffectId == effect.Id)
						creature.Poisoned = false;
					break;
				case 59:
					RemoveStealthEffect(creature);
					break;
				case 36:
				case 37:
					UpdateAbilityEffects(creature, effect);
					break;
				case 62:
					RemoveDisguiseEffect(creature);
					break;
				case 67:
					RemoveIcon(creature, effect);
					break;
				case 83:
					creature.BonusFeats.Remove(effect.Ints[0]);
					break;
				case 15:
					// Temporary hit points stop at zero; temporary force points below are reduced
					// without any floor.
					creature.TemporaryHitPoints = Math.Max(0, creature.TemporaryHitPoints - effect.Ints[0]);
					break;
				case 91:
					creature.TemporaryForcePoints -= effect.Ints[0];
					break;
				case 104:
					creature.AssuredDeflection = creature.AssuredDeflectionReverse = false;
					break;
				case 33:
				case 34:
				case 44:
				case 98:
					RemoveForceEffect(creature, effect);
					break;
				case 100:
					RemoveLightsaberThrow(creature);
					break;
				case 111:
					RemoveFury(creature);
					break;
				case 108:
				case 109:
					RemoveMasteryEffect(creature, effect);
					break;
				case 20:
					Knockdowns.OnRemove(creature);
					break;
				case 1:
				case 3:
					HasteSlow.OnRemove(creature, effect);
					break;
				case 46:
				case 47:
				case 63:
				case 70:
				case 71:
				case 72:
				case 73:
					RemovePerceptionEffect(creature, effect);
					break;
			}
		}

		if (effect.Type == 115)
			RemoveFactionModifier(target, effect);
		if (effect.Type is 16 or 17)
			RecomputeDamageImmunity(target, effect);
		if (effect.Type == 30)
			EndVisual(target, effect);
		if (effect.Type is 28 or 29)
			RemoveSpeedEffect(target);
		if (effect.Type == 60 && target is CreatureObject pushed)
			RemoveForcePush(pushed);
	}

	/// <summary>
	/// Walks a snapshot from last to first. Equipped and innate effects, and type 9, are kept. With
	/// keepOwn, effects the target created on itself are kept as well. On an empty list,
	/// Commandable is reset only for creatures; otherwise it is reset for every object.
	/// </summary>
	public void ClearEffects(GameObject target, bool keepOwn = false)
	{
		if (target.Effects.Count == 0)
		{
			if (target is CreatureObject)
				target.Commandable = true;
			return;
		}
		Effect[] snapshot = target.Effects.ToArray();
		for (int i = snapshot.Length - 1; i >= 0; i--)
		{
			Effect effect = snapshot[i];
			if (effect.DurationType is EffectDuration.Equipped or EffectDuration.Innate || effect.Type == 9)
				continue;
			if (keepOwn && effect.Creator == target.Id)
				continue;
			RemoveEffectCore(target, effect);
		}
		target.Commandable = true;
	}

	private void UpdateEffects()
	{
		// The _effectsScratch list is reused across calls and cleared both before and after use.
		List<GameObject> withEffects = _effectsScratch;
		withEffects.Clear();
		foreach (GameObject obj in Objects)
		{
			if (obj.Effects.Count > 0)
				withEffects.Add(obj);
		}
		foreach (GameObject obj in withEffects)
		{
			// The search restarts from the start after each removal, because removing one id can
			// take several effects out of the list.
			while (FirstExpired(obj) is { } expired)
			{
				if (Trace)
					Log($"[trace] expired {expired} on {obj} at {Time:0.000} s (expiry {expired.ExpiresAt:0.000})");
				if (obj is CreatureObject pushed)
					CatchUpPushAtStateEnd(pushed, expired);
				RemoveEffect(obj, expired.Id);
			}
			if (obj is CreatureObject creature)
			{
				if (creature.Poisoned)
					UpdatePoison(creature);
				for (int i = 0; i < creature.Effects.Count; i++)
				{
					if (creature.Effects[i].Type == 7)
						RegenerateTick(creature, creature.Effects[i]);
				}
			}
		}
		withEffects.Clear();
	}

	/// <summary>
	/// Acts only on a type 8 effect whose Ints[0] is 9, while the creature is being moved at
	/// ForcePushSpeed. The end of the push falls on a grid of thirtieths of a second: a duration of
	/// 1.0 gives floor(30.0001) + 1 = 31, so the push ends at ForcedSince + 31/30 s. Any distance
	/// not yet covered is stepped at once and added to ForcedAhead.
	/// </summary>
	private void CatchUpPushAtStateEnd(CreatureObject creature, Effect state)
	{
		if (state.Type != 8 || state.Ints[0] != 9 || !creature.ForcedDestination.HasValue || creature.ForcedSpeed != ForcePushSpeed)
			return;
		if (creature.IsDead || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)))
			return;
		double duration = state.Duration < MinimumDuration ? 0f : state.Duration;
		double end = creature.ForcedSince + (Math.Floor(duration * 30d + 0.0001) + 1d) / 30d;
		double reached = Math.Max(creature.ForcedSince, Time - _stepDt) + creature.ForcedAhead;
		float missing = (float)(end - reached);
		if (missing <= 0f)
			return;
		StepForcedMovement(creature, missing);
		creature.ForcedAhead += missing;
	}

	private Effect? FirstExpired(GameObject obj)
	{
		List<Effect> effects = obj.Effects;
		for (int i = 0; i < effects.Count; i++)
		{
			// The comparison is strict, so an effect whose ExpiresAt equals Time survives this
			// update.
			if (effects[i].DurationType == EffectDuration.Temporary && Time > effects[i].ExpiresAt)
				return effects[i];
		}
		return null;
	}

	/// <summary>
	/// Ints[4] equal to 54 selects force points, and any other value selects hit points. There is
	/// no tick while the selected pool is full or the creature is dead or downed. LastTickAt moves
	/// to CarriedTickTime(due) rather than to now. The heal carries Ints[0] as its amount and
	/// Ints[4] in its Ints[1], and is applied instantly.
	/// </summary>
	internal void RegenerateTick(CreatureObject creature, Effect effect)
	{
		if (creature.IsDead || IsDowned(creature))
			return;
		bool forcePoints = effect.Ints[4] == 54;
		if (forcePoints ? creature.CurrentForcePoints >= creature.MaxForcePoints : creature.CurrentHitPoints >= creature.MaxHitPoints)
			return;
		double due = effect.LastTickAt + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksMoreThan(effect.Ints[1]));
		if (!ReferenceFrameGrid.Reached(Time, due))
			return;
		long elapsedMs = (long)Math.Round((Time - effect.LastTickAt) * 1000d);
		effect.LastTickAt = CarriedTickTime(due);
		if (Trace)
			Log($"[trace] effect regenerate {effect} on {creature}: {effect.Ints[0]} {(forcePoints ? "FP" : "HP")} after {elapsedMs} ms");
		var heal = new Effect(39) { Creator = effect.Creator };
		heal.Ints[0] = effect.Ints[0];
		heal.Ints[1] = effect.Ints[4];
		heal.Ints[2] = 1;
		ApplyEffect(creature, heal, EffectDuration.Instant, 0f, false);
	}

	/// <summary>
	/// Built once and cached in _deathKeeps. Rows with no EffectType contribute -1.
	/// </summary>
	private HashSet<int> RemovedOnDeathExceptions() =>
		_deathKeeps ??= Enumerable.Range(0, Data.Get2DA("removefxondeath").RowCount)
			.Select(r => Data.Get2DA("removefxondeath").GetInt(r, "EffectType") ?? -1)
			.ToHashSet();

	private static bool IsBeam(Effect effect) => effect.Type == 30 && effect.Ints[1] != 0;

	/// <summary>
	/// Besides effects marked as beams in Ints[1], a visual counts as a beam when its visualeffects
	/// row has a ProgFX_Duration from 600 to 699.
	/// </summary>
	private bool DrawsBeam(Effect effect)
	{
		if (IsBeam(effect))
			return true;
		if (effect.Type != 30)
			return false;
		TwoDATable table = Data.Get2DA("visualeffects");
		return IsBeamProgFx(table, table.FindRow(effect.Ints[0].ToString(CultureInfo.InvariantCulture)));
	}

	/// <summary>
	/// Plain row visuals are shown as one instance per row, however many effects carry that row.
	/// </summary>
	private bool IsRowVisual(Effect effect) => effect.Type == 30 && effect.Ints[1] == 0 && !DrawsBeam(effect);

	private bool ListedEarlier(GameObject target, int index)
	{
		int row = target.Effects[index].Ints[0];
		for (int i = 0; i < index; i++)
		{
			Effect other = target.Effects[i];
			if (other.Type == 30 && other.Ints[0] == row && IsRowVisual(other))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Checks for another effect showing the row, compared by reference so the effect being removed
	/// is skipped.
	/// </summary>
	private bool ShowsRow(GameObject target, int row, Effect except)
	{
		foreach (Effect other in target.Effects)
		{
			if (!ReferenceEquals(other, except) && other.Type == 30 && other.Ints[0] == row && IsRowVisual(other))
				return true;
		}
		return false;
	}

	/// <summary>
	/// A plain row visual ends only when no other effect still shows its row. The ended event then
	/// carries the id recorded in ShownVisuals, and that entry is removed.
	/// </summary>
	private void EndVisual(GameObject target, Effect effect)
	{
		long visualId = effect.Id;
		if (IsRowVisual(effect))
		{
			int row = effect.Ints[0];
			if (ShowsRow(target, row, effect))
				return;
			if (target.ShownVisuals is { } shown && shown.Remove(row, out long shownId))
				visualId = shownId;
		}
		VisualEffectEnded?.Invoke(visualId, target);
	}

	/// <summary>
	/// A row of -1, as returned for a missing row, gives false.
	/// </summary>
	private static bool IsBeamProgFx(TwoDATable table, int row) =>
		row >= 0 && table.GetInt(row, "ProgFX_Duration") is int progFx && progFx is >= 600 and <= 699;
}
