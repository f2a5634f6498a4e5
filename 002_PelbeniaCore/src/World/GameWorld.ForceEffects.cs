using System;
using System.Collections.Generic;
using System.IO;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
	private void EndForcedMovement(CreatureObject creature)
	{
		if (Trace)
			Log($"[trace] {creature}: forced move ends at ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) after {Time - creature.ForcedSince:0.000} s");
		creature.ForcedDestination = null;
		// A forced leap that ends mid-air releases its pending landing.
		if (creature.ForcedAirborne)
		{
			creature.ForcedAirborne = false;
			JumpLandings.Release(creature);
		}
	}

	/// <summary>Clears an object's whole action queue. Actions that can no longer be cleared stay queued; the rest are dropped, and the state they left behind is reset.</summary>
	public void ClearAllActions(GameObject obj)
	{
		Stalls.Cleared(obj, obj.Actions.Count, !obj.Commandable);
		if (!obj.Commandable)
		{
			if (Trace && (obj.Actions.Count > 0 || obj is CreatureObject { ForcedDestination: not null }))
				Log($"[trace] {Time:0.000}s {obj}: ClearAllActions refused (uncommandable)");
			return;
		}
		bool savedConversation = false, clearedCombat = false;
		List<ObjectAction>? kept = null;
		// The head action is read here, before the queue is emptied below, because afterwards
		// there is no first action to test.
		bool showLoop = obj is CreatureObject cleared &&
			obj.Actions.First?.Value is PlayAnimationAction looping && looping.ShowsItsLoop(cleared);
		foreach (var action in obj.Actions)
		{
			// A non-negative ElapsedMs marks a cast already under way. Such a cast skips every
			// branch below, so the later ItemCastAction branch only ever sees casts that have not
			// begun.
			if (action is ItemCastAction partial && partial.ElapsedMs >= 0)
			{
				// An item cast already under way can't be cleared, so the queue keeps it.
				(kept ??= []).Add(partial);
				if (Trace)
					Log($"[trace] {Time:0.000}s {obj}: item cast of {partial.Use.Item.TemplateResRef} at {partial.ElapsedMs:0} ms isn't clearable: kept");
				continue;
			}

			// A cleared attack or use left the creature busy, so the idle below has to be asked again.
			if (action is AttackAction or ItemCastAction)
				clearedCombat = true;
			// Only a clip that has already started takes back the server idle. The pattern's "or"
			// binds before "&&", so both action kinds need a creature.
			if (action is SecurityAction { ClipStarted: true } or LockAction { ClipStarted: true } && obj is CreatureObject ejecting)
				SetServerIdle(ejecting, false);
			if (action is ForceOpenDoorAction { ClipStarted: true } && obj is CreatureObject resting)
				SetServerIdle(resting, false);
			if (action is ForceOpenDoorAction && Trace)
				Log($"[trace] {Time:0.000}s {obj}: use lightsaber cleared (ClearAllActions)");
			if (action is MineAction or SetMineAction && obj is CreatureObject demolitioner)
			{
				if (Trace)
					Log($"[trace] {Time:0.000}s {demolitioner}: Demolitions action 0x{action.ActionId:x2} cleared{(action is MineAction { ClipStarted: true } || action is SetMineAction { ClipStarted: true } ? " during its clip" : " before its clip")}");
				demolitioner.SetMineFaced = false;
				// A creature that is dead, or whose death has been applied, is left as it is
				// rather than sent back to idle.
				if (!demolitioner.IsDead && !demolitioner.DeathApplied)
				{
					SetServerIdle(demolitioner, false);
					demolitioner.PlayAnimation();
					demolitioner.IdleState.Interrupt();
				}
			}
			if (action.ActionId == 40 && Get(action.TargetObject) is PlaceableObject pending && pending.PendingOpen)
				// The container's pending open never completes once its action is cleared.
				CancelContainerOpen(pending);
			if (action is AttackAction && obj is CreatureObject cancelled)
			{
				if (Trace && (cancelled.AttackTarget != null || cancelled.AttemptedAttackTarget != null))
					Log($"[trace] {Time:0.000}s {cancelled}: queued attack cleared, attack target {cancelled.AttackTarget?.ToString() ?? "none"} and attempted {cancelled.AttemptedAttackTarget?.ToString() ?? "none"} dropped");
				cancelled.AttackTarget = null;
				cancelled.AttemptedAttackTarget = null;
				RequestIdle(cancelled, false);
			}
			else if (action is StartConversationAction && !savedConversation)
			{
				// A queued dialogue no longer happens, so the dialogue state is released.
				SetDialogState(false);
				// Several queued conversations release the dialogue state only once.
				savedConversation = true;
			}
			// Cancelling a queued resume releases the paused conversation.
			else if (action is ResumeConversationAction && obj.ConversationPaused)
			{
				if (Trace)
					Log($"[trace] {Time:0.000}s {obj}: queued resume cleared, conversation released");
				SetConversationPaused(obj, false);
			}
			else if (action is ItemCastAction cast && obj is CreatureObject caster)
			{
				// A cast that hasn't begun is simply dropped, so its target lapses with it.
				if (Trace)
					Log($"[trace] {Time:0.000}s {caster}: item cast of {cast.Use.Item.TemplateResRef} cleared before it began");
				caster.AttemptedSpellTarget = null;
				caster.SpellTarget = null;
				RequestIdle(caster, false);
			}
			else if (action is CastSpellAction spell && obj is CreatureObject casting)
			{
				// A cast that can no longer be cleared stays queued.
				if (!spell.Clearable)
				{
					(kept ??= []).Add(spell);
					if (Trace)
						Log($"[trace] {casting}: cast of spell {spell.Cast.Spell} at {spell.ElapsedMs:0} ms isn't clearable: kept");
					continue;
				}
				Log($"[combat] {casting}: cast of spell {spell.Cast.Spell} cleared{(spell.Started ? $" at {spell.ElapsedMs:0} ms" : " before it began")}");
				clearedCombat = true;
				casting.AttemptedSpellTarget = null;
				casting.SpellTarget = null;
				casting.ForcePointsPaid = false;
				if (!casting.IsDead && !casting.DeathApplied)
				{
					SetServerIdle(casting, false);
					casting.PlayAnimation();
					casting.IdleState.Interrupt();
				}
			}
		}
		// Kept actions go back in their original relative order; nothing else survives the clear.
		obj.Actions.Clear();
		if (kept != null)
			foreach (var action in kept)
				obj.Actions.AddLast(action);
		if (obj is CreatureObject creature)
		{
			if (showLoop)
				KeepClearedLoop(creature);
			// Forced movement ends where it stands.
			creature.ForcedDestination = null;
			creature.ForcedAirborne = false;
			JumpLandings.Release(creature);
			EndJumpKeyHold(creature);
			creature.ResetPathRequest();
			creature.LastBumped = null;
			// Equips scheduled by a cleared round go into the queue instead.
			if (clearedCombat)
				FlushScheduledEquips(creature);
			// This runs on every clear of a creature, combat or not, so no hit prepared by a swing
			// under way lands afterwards.
			ClearAllAttacks(creature);
		}
	}

	// Clears every attack a swing had made ready to resolve, sent or not.
	internal void ClearAllAttacks(CreatureObject creature)
	{
		CombatRound round = creature.Round;
		if (Trace && round.PendingHits.Count > 0)
			Log($"[trace] {Time:0.000}s {creature}: {round.PendingHits.Count} unsent hit(s) of the swing under way dropped by ClearAllActions");
		round.PendingHits.Clear();
		round.CurrentResult = null;
		round.AttackRecord = null;
	}

	// Moves the equips and unequips scheduled with a creature's attacks into its action queue, latest first.
	internal void FlushScheduledEquips(CreatureObject creature)
	{
		// Walking backwards keeps RemoveAt from shifting entries not yet visited, and puts the
		// latest equip into the queue first. Attacks without an equip stay scheduled.
		for (int index = creature.ScheduledAttacks.Count - 1; index >= 0; index--)
		{
			EquipChange? equip = creature.ScheduledAttacks[index].Equip;
			if (equip == null)
				continue;
			creature.ScheduledAttacks.RemoveAt(index);
			if (Trace)
				Log($"[trace] {creature}: round {(equip.Unequip ? "unequip" : "equip")} of {equip.Item.TemplateResRef} flushed into the queue");
			if (equip.Unequip)
				AddUnequipItemAction(creature, equip.Item, true, true, equip.Instant);
			else
				AddEquipItemAction(creature, equip.Item, equip.Slot, true, true, equip.Instant);
		}
	}

	/// <summary>Applies a Force-related effect to its target. Returns whether the effect stays on the target afterwards; instant effects return false.</summary>
	private bool ApplyForceEffect(GameObject target, Effect effect)
	{
		CreatureObject? creature = target as CreatureObject;
		switch (effect.Type)
		{
			// Instant Force point damage, counted against the temporary Force points too.
			case EffectTypes.DamageForcePoints:
				if (creature != null)
					creature.CurrentForcePoints = Math.Max(0, creature.CurrentForcePoints + creature.TemporaryForcePoints - effect.Ints[0]);
				return false;
			// Instant Force point healing, up to the maximum, with feedback to the creature.
			case EffectTypes.HealForcePoints:
				if (creature != null)
				{
					// Example: 10 current, 5 temporary, a maximum of 20 and a heal of 3 gives 18;
					// a heal of 10 stops at 20.
					creature.CurrentForcePoints = Math.Min(creature.MaxForcePoints, creature.CurrentForcePoints + creature.TemporaryForcePoints + effect.Ints[0]);
					SendFeedback(creature, HealLine(ForcePointsRegainedStrRef, creature, effect.Ints[0]), ImmunityTypes.IsCombatFeedback(ImmunityTypes.ForcePointsRegainedFeedback));
				}
				return false;
			// A resisted power shows its visual on the target, and a resisting creature blocks.
			case EffectTypes.ForceResisted:
				Effect resisted = new(EffectTypes.Visual) { DurationType = EffectDuration.Instant, Creator = target.Id, Id = effect.Id };
				resisted.Ints[0] = ForceResistedVisual;
				resisted.Objects[0] = effect.Objects[0];
				ApplyCore(target, resisted);
				if (creature != null)
					RequestForceBlock(creature);
				return false;
			// A fizzled power only shows its visual.
			case EffectTypes.ForceFizzle:
				Effect fizzle = new(EffectTypes.Visual) { DurationType = EffectDuration.Instant, Creator = effect.Creator, Id = effect.Id };
				fizzle.Ints[0] = ForceFizzleVisual;
				ApplyCore(target, fizzle);
				return false;
			case EffectTypes.ForceResistanceIncrease:
				// A non-creature keeps the effect, but nothing on it changes.
				if (creature == null)
					return true;
				// A negative increase is neither applied nor kept.
				if (effect.Ints[0] < 0)
					return false;
				// The largest increase holds, capped at 128.
				creature.ForceResistance = Math.Max(creature.ForceResistance, Math.Min(effect.Ints[0], ForceResistanceCap));
				return true;
			case EffectTypes.ForceResistanceDecrease:
				if (creature == null)
					return true;
				// A refused effect, a negative amount or a plot creature drops the decrease
				// instead of keeping it.
				if (Refuses(creature, effect, ImmunityTypes.ForceResistanceDecrease, 0) || effect.Ints[0] < 0 || creature.Plot)
					return false;
				creature.ForceResistancePenalty = Math.Max(creature.ForceResistancePenalty, Math.Min(effect.Ints[0], ForceResistanceCap));
				return true;
			case EffectTypes.BodyFuel:
				if (creature != null)
					creature.BodyFuel = true;
				return true;
			case EffectTypes.ModifyAttacks:
				if (creature != null)
					creature.EffectAttacks += effect.Ints[0];
				return true;
			default:
				return true;
		}
	}

	/// <summary>The removal side of <see cref="ApplyForceEffect"/>: the Force resistance values are rebuilt from the effects still active.</summary>
	private void RemoveForceEffect(CreatureObject creature, Effect effect)
	{
		switch (effect.Type)
		{
			case EffectTypes.ForceResistanceIncrease:
				creature.ForceResistance = LargestForceResistance(creature, EffectTypes.ForceResistanceIncrease);
				break;
			case EffectTypes.ForceResistanceDecrease:
				creature.ForceResistancePenalty = LargestForceResistance(creature, EffectTypes.ForceResistanceDecrease);
				break;
			case EffectTypes.BodyFuel:
				creature.BodyFuel = false;
				break;
			case EffectTypes.ModifyAttacks:
				creature.EffectAttacks -= effect.Ints[0];
				break;
		}
	}

	/// <summary>The bonus attacks effects contribute to a round's count, clamped to 0 through 2.</summary>
	internal static int EffectAttacksForRound(CreatureObject creature)
		=> Math.Clamp(creature.EffectAttacks, 0, MaxEffectAttacks);

	/// <summary>The largest active Force resistance effect of the type (an increase or a decrease), capped at 128, as the apply side keeps it.</summary>
	private static int LargestForceResistance(CreatureObject creature, int type)
	{
		int largest = 0;
		foreach (Effect effect in creature.Effects)
			if (effect.Type == type)
				largest = Math.Max(largest, Math.Min(effect.Ints[0], ForceResistanceCap));
		return largest;
	}

	/// <summary>Body Fuel: a creature with the effect refills its Force points to the maximum at the end of each round.</summary>
	internal void RefillBodyFuel(CreatureObject creature)
	{
		if (!creature.BodyFuel)
			return;
		if (Trace && creature.CurrentForcePoints != creature.MaxForcePoints)
			Log($"[trace] {creature}: body fuel refills {creature.CurrentForcePoints} → {creature.MaxForcePoints} FP at the round's end");
		creature.CurrentForcePoints = creature.MaxForcePoints;
	}

	/// <summary>The DC a spell's saving throw is rolled against: 5 plus the caster's level, their Wisdom and Charisma modifiers, and the bonus of the best force focus feat they have.</summary>
	public int SpellSaveDC(CreatureObject caster)
	{
		// Only the best focus feat counts; the bonuses don't stack.
		int focus = caster.HasFeat(MasterForceFocusFeat) ? 4
			: caster.HasFeat(ImprovedForceFocusFeat) ? 2
			: caster.HasFeat(ForceFocusFeat) ? 1
			: 0;
		// Example: level 6, Wisdom +2, Charisma +1 and Improved Force Focus give 5 + 6 + 2 + 1 + 2
		// = 16.
		return 5 + LevelRules.Level(Data, caster) + CharacterRules.Modifier(caster, Ability.Wisdom) + CharacterRules.Modifier(caster, Ability.Charisma) + focus;
	}

	/// <summary>Rolls a target's Force resistance against a spell: only a Force spell (usertype 1) against a creature with Force resistance can be resisted, and it is when 1d20 plus the caster's level stays below the resistance. Returns 1 when resisted.</summary>
	public int ResistForce(GameObject caller, GameObject source, GameObject target)
	{
		if (source is not { Spell: { } spell } || target == null)
			return 0;
		TwoDATable spells = Data.Get2DA("spells");
		int row = spell.Spell;
		// The unsigned compare turns away negative rows and rows past the end in one test.
		if ((uint)row >= (uint)spells.RowCount)
			return 0;
		// Usertype 1 is a Force spell.
		if (target is not CreatureObject creature || spells.GetInt(row, "usertype") != 1)
			return 0;
		int resistance = creature.TotalForceResistance;
		if (resistance <= 0)
			return 0;
		int level = CasterLevel(source, row, spells);
		// Next(20) yields 0 through 19, so the roll is 1 through 20.
		int roll = Random.Next(20) + 1;
		// Resistance needs a strict shortfall. Example: a roll of 10 plus level 8 makes 18, which
		// against a resistance of 18 is not resisted.
		bool resisted = roll + level < resistance;
		if (Trace)
			Log($"[trace] resist force: {creature} FR {resistance} vs {source} spell {row}: d20 {roll} + level {level} → {(resisted ? "resisted" : "not resisted")}");
		if (resisted)
			ResistFeedback(source, creature, roll, level, resistance);
		return resisted ? 1 : 0;
	}

	/// <summary>Tells both sides that a power was resisted, then the roll behind it.</summary>
	private void ResistFeedback(GameObject source, CreatureObject target, int roll, int level, int resistance)
	{
		string stub = Data.Tlk.GetString(ForceResistedStrRef).Replace("<CUSTOM0>", target.Name);
		// The caster and the target get the same line.
		SendFeedback(source, stub, true);
		SendFeedback(target, stub, true);
		if (resistance == 0)
			return;
		var invariant = System.Globalization.CultureInfo.InvariantCulture;
		// The invariant culture keeps the numbers free of locale-specific formatting.
		string calc = Data.Tlk.GetString(ForceResistRollStrRef).Replace("<CUSTOM0>", source.Name).Replace("<CUSTOM1>", roll.ToString(invariant)).Replace("<CUSTOM2>", level.ToString(invariant)).Replace("<CUSTOM3>", target.Name).Replace("<CUSTOM4>", resistance.ToString(invariant));
		SendFeedback(source, calc, true);
		SendFeedback(target, calc, true);
	}

	/// <summary>The level a cast is worth against Force resistance: the last class's level for an item cast, the creature's total level for its own casting, otherwise twice the spell's innate level minus one.</summary>
	private static int CasterLevel(GameObject source, int spell, TwoDATable spells)
	{
		if (source is CreatureObject caster)
		{
			if (caster.Spell?.Item != null && caster.Classes.Count > 0)
				return caster.Classes[^1].Item2;
			// When SpellClassSlot is -1, having any class is enough; otherwise any slot except 254
			// and 255 uses the total level.
			if (caster.SpellClassSlot == -1 ? caster.Classes.Count > 0 : caster.SpellClassSlot is not (254 or 255))
				return LevelRules.TotalLevel(caster);
		}
		// Example: innate 3 gives 5. A missing innate cell gives -1.
		return spells.GetInt(spell, "innate").GetValueOrDefault() * 2 - 1;
	}

	/// <summary>Regenerates a party member's Force points at the regeneration table's in- or out-of-combat rate. The fractional remainder is carried over between ticks.</summary>
	internal void RegenerateForcePoints(CreatureObject creature, uint elapsedMs)
	{
		if (UsesTslForceRegen)
		{
			RegenerateForcePointsTsl(creature, elapsedMs);
			return;
		}
		if (creature.MaxForcePoints <= 0 || creature.IsDead || IsDowned(creature) || !IsPartyMember(creature))
			return;
		// A creature in combat whose CombatStateMode is 2 regenerates at the out-of-combat rate.
		bool combat = creature.InCombat && creature.CombatStateMode != 2;
		// The per-tick fraction never drops below ForceRegenFloor, even when the table gives 0.
		float fraction = System.Math.Max(ForceRegenRate(combat ? 0 : 1) * 0.01f * (creature.MaxForcePoints + creature.TemporaryForcePoints), ForceRegenFloor);
		float rate = creature.ForceRegenAccumulator + fraction * elapsedMs * 0.001f;
		float whole = MathF.Floor(rate);
		// Only whole points are granted; the rest carries over. Example: a remainder of 0.4 plus a
		// gain of 1.7 makes 2.1, so 2 points are granted and 0.1 carries over.
		creature.ForceRegenAccumulator = rate - whole;
		// Regeneration caps at the regular maximum plus the temporary Force points.
		int temporary = creature.TemporaryForcePoints;
		int before = creature.CurrentForcePoints;
		creature.CurrentForcePoints = Math.Min((int)whole + creature.CurrentForcePoints + temporary, creature.MaxForcePoints + temporary);
		if (Trace && creature.CurrentForcePoints != before)
			Log($"[trace] {creature}: regenerates {before} → {creature.CurrentForcePoints} FP ({(combat ? "in" : "out of")} combat)");
	}

	/// <summary>The regeneration table's forceregen value, row 0 in combat and row 1 out of it; 0 when the table or the row is missing.</summary>
	private float ForceRegenRate(int row)
	{
		if (_forceRegen == null)
		{
			// The array is created before the read. A failed or short table therefore leaves zeros
			// and is never read again.
			_forceRegen = new float[2];
			try
			{
				TwoDATable table = Data.Get2DA("regeneration");
				for (int state = 0; state < _forceRegen.Length && state < table.RowCount; state++)
					_forceRegen[state] = table.GetFloat(state, "forceregen") ?? 0f;
			}
			catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
			{
			}
		}
		// The row must be 0 or 1, the array's length.
		return _forceRegen[row];
	}

	/// <summary>The forceshields.2da row of the force shield a creature wears, 0 when none.</summary>
	public static int ForceShieldRow(GameObject obj)
	{
		// The first shield in the list decides the row.
		foreach (Effect effect in obj.Effects)
			if (effect.Type == EffectTypes.ForceShield)
				return effect.Ints[0];
		return 0;
	}

	/// <summary>Applies a force shield: a shield already standing is replaced, then the visual and the resistance the forceshields.2da row names are applied under the shield's id.</summary>
	private bool ApplyForceShield(GameObject target, Effect effect)
	{
		if (target is not CreatureObject creature)
			return true;
		// Drop whatever shield stands before applying the new one.
		foreach (Effect existing in creature.Effects)
			if (existing.Type == EffectTypes.ForceShield)
			{
				// A standing shield with row 0 ends the search without being removed.
				if (existing.Ints[0] == 0)
					break;
				if (Trace)
					Log($"[trace] force shield row {effect.Ints[0]} on {creature} replaces row {existing.Ints[0]} (#{existing.Id})");
				RemoveEffect(creature, existing.Id);
				// The break right after the removal matters, because enumerating the list further
				// after it has changed would throw.
				break;
			}
		int row = effect.Ints[0];
		TwoDATable table = Data.Get2DA("forceshields");
		// A row outside the table makes every cell read as 0, the visual included.
		bool inRange = (uint)row < (uint)table.RowCount;
		int Cell(string column) => inRange ? table.GetInt(row, column) ?? 0 : 0;
		// The visual for the creature's appearance, falling back to the row's default visual.
		int visual = Cell("visualeffectdef");
		// Columns appearance_01 through appearance_04 are tried in order, and the first match
		// decides the visual.
		for (int column = 1; column <= 4; column++)
			if (inRange && table.GetInt(row, $"appearance_{column:00}") is int appearance && appearance == creature.AppearanceType)
			{
				visual = Cell($"visualeffect_{column:00}");
				break;
			}
		// Both parts carry the shield's id, which is how ShieldSummary finds the resistance part.
		Effect visualPart = ShieldPart(effect, creature, EffectTypes.Visual);
		visualPart.Ints[0] = visual;
		ApplyCore(creature, visualPart);
		Effect resistance = ShieldPart(effect, creature, EffectTypes.DamageResistance);
		resistance.Subtype = Effect.SubtypeMagical;
		// The resistance's damage types, resistance, amount and bypass flags from the row.
		resistance.Ints[0] = Cell("damageflags");
		resistance.Ints[1] = Cell("resistance");
		resistance.Ints[2] = Cell("amount");
		resistance.Ints[3] = Cell("vulnerflags");
		if (IsTsl)
			resistance.Ints[4] = 1;
		ApplyCore(creature, resistance);
		if (Trace)
			Log($"[trace] force shield row {row} on {creature}: visual {visual}, resistance {resistance.Ints[1]} to 0x{resistance.Ints[0]:x} up to {resistance.Ints[2]}, ion-like 0x{resistance.Ints[3]:x}");
		return true;
	}

	/// <summary>One of a force shield's two applications, sharing the shield's id, duration and spell.</summary>
	private static Effect ShieldPart(Effect shield, CreatureObject creature, int type)
		=> new(type)
		{
			Id = shield.Id, DurationType = shield.DurationType, Duration = shield.Duration, ExpiresAt = shield.ExpiresAt,
			Subtype = shield.Subtype, SpellId = shield.SpellId, Creator = creature.Id, Exposed = false
		};

	/// <summary>Whether a shot hits a shielded target's shield: the target wears a force shield and the shooter's ammunition type has shieldhit 1 in ammunitiontypes.2da.</summary>
	internal bool ShieldHits(CreatureObject shooter, GameObject target, bool leftHand)
		=> target is CreatureObject creature && ForceShieldRow(creature) != 0
			&& CombatRules.AmmunitionType(this, shooter, leftHand) is { } shot
			&& Data.Get2DA("ammunitiontypes").GetInt(shot, "shieldhit") == 1;

	/// <summary>The shields a creature wears, row and resisted amount, for the inspector's Effects tab.</summary>
	public string ShieldSummary(GameObject obj)
	{
		List<string> shields = [];
		foreach (Effect shield in obj.Effects)
			if (shield.Type == EffectTypes.ForceShield)
			{
				Effect? resistance = obj.Effects.Find(e => e.Id == shield.Id && e.Type == EffectTypes.DamageResistance);
				int amount;
				TwoDATable table = Data.Get2DA("forceshields");
				// A row outside the table shows an amount of 0.
				amount = shield.Ints[0] >= 0 && shield.Ints[0] < table.RowCount ? table.GetInt(shield.Ints[0], "amount") ?? 0 : 0;
				shields.Add(resistance == null ? $"shield row {shield.Ints[0]}: no resistance part" : $"shield row {shield.Ints[0]}: {resistance.Ints[2]}/{amount} left");
			}
		return string.Join("; ", shields);
	}

	/// <summary>Sets whether the party's hit point regeneration is disabled.</summary>
	public void DisableHealthRegen(int flag)
		=> Campaign.Party.DisableHealthRegen = flag != 0;

	/// <summary>Regenerates a party member's hit points between 1 and the maximum, carrying the fractional remainder between ticks.</summary>
	internal void RegenerateHitPoints(CreatureObject creature, uint elapsedMs)
	{
		// A dead creature, or one below 1 hit point, does not regenerate.
		if (!UsesTslHealthRegen || creature.IsDead || creature.CurrentHitPoints < 1 || !IsPartyMember(creature))
			return;
		if (creature.CurrentHitPoints == creature.MaxHitPoints || Campaign.Party.DisableHealthRegen)
			return;
		float rate = HealthRegenGain(HealthRegenPerSecond(creature), elapsedMs);
		// A zero gain returns early and leaves the remainder as it was.
		if (rate == 0)
			return;
		int whole = AccumulateHealthRegen(creature, rate);
		int before = creature.CurrentHitPoints;
		// The result always stays between 1 and the maximum, even when the gain is negative.
		creature.CurrentHitPoints = Math.Max(1, Math.Min(before + whole, creature.MaxHitPoints));
		if (Trace && creature.CurrentHitPoints != before)
			Log($"[trace] {creature}: regenerates {before} → {creature.CurrentHitPoints} HP");
	}

	/// <summary>Without hit point regeneration, a living party member's hit points above the maximum are set back to it.</summary>
	internal void ClampPartyHitPointsK1(CreatureObject creature)
	{
		// This clamp runs only when table-based regeneration is off. The cheap comparison comes
		// first.
		if (UsesTslHealthRegen || creature.CurrentHitPoints <= creature.MaxHitPoints)
			return;
		if (creature.IsDead || creature.CurrentHitPoints < 1 || !IsPartyMember(creature))
			return;
		int before = creature.CurrentHitPoints;
		creature.CurrentHitPoints = creature.MaxHitPoints;
		if (Trace)
			Log($"[trace] {creature}: HP {before} above the maximum, set to {creature.CurrentHitPoints}");
	}

	/// <summary>The hit points a per-second rate yields over the elapsed time.</summary>
	public static float HealthRegenGain(double perSecond, uint elapsedMs)
		=> (float)(elapsedMs / 1000d * perSecond);

	/// <summary>Adds a gain to the creature's regeneration remainder and returns the whole hit points it makes up.</summary>
	public static int AccumulateHealthRegen(CreatureObject creature, float gain)
	{
		float total = creature.HealthRegenAccumulator + gain;
		float whole = MathF.Floor(total);
		// The remainder stays from 0 up to just under 1. Example: 0.7 plus 0.5 makes 1.2, which
		// returns 1 and keeps 0.2. A negative gain floors downwards.
		creature.HealthRegenAccumulator = total - whole;
		return (int)whole;
	}

	/// <summary>The hit points a creature regenerates per second: the regeneration table's in- or out-of-combat base, plus its Constitution modifier and skill ranks scaled by the table, plus 0.5 for the vitality feat, doubled per regeneration effect, over the table's time per hit point.</summary>
	public double HealthRegenPerSecond(CreatureObject creature)
	{
		TwoDATable? regeneration = HealthRegenTable();
		bool combat = creature.InCombat && creature.CombatStateMode != 2;
		double rate = Regeneration(regeneration, combat ? "incombathpbase" : "outofcombathpbase");
		rate += CharacterRules.Modifier(creature, Ability.Constitution) * Regeneration(regeneration, "conmodbonus");
		double skill = Regeneration(regeneration, "SkillRankBons");
		if (skill != 0)
		{
			// Droids (race 5) count their Repair ranks, everyone else Treat Injury.
			Skill scaled = creature.Race == DroidRace ? Skill.Repair : Skill.TreatInjury;
			rate += CharacterRules.SkillRank(this, creature, scaled) * skill;
		}
		if (creature.HasFeat(FeatRegenerateVitalityPoints))
			rate += 0.5;
		foreach (Effect effect in creature.Effects)
			if (effect.Type == EffectTypes.VitalityRegenModifier)
				rate *= 2;
		// The floor keeps a zero or missing timeperhp from dividing by zero. Example: timeperhp 6
		// with a rate of 3 gives 0.5 per second.
		double seconds = Math.Max(Regeneration(regeneration, "timeperhp"), 0.0001);
		return Math.Max(1 / seconds, 0.0001) * rate;
	}

	/// <summary>One <c>value</c> cell of the regeneration table, 0 when the table or the row is missing.</summary>
	private static double Regeneration(TwoDATable? table, string row)
	{
		if (table == null)
			return 0;
		// The lookup is by row label; a missing label reads as 0.
		int index = table.FindRow(row);
		return index < 0 ? 0 : (table.GetFloat(index, "value") ?? 0);
	}

	/// <summary>Whether party hit points regenerate from the regeneration table: always in TSL, and in K1 when the TSL health regeneration rule is on and a table is available.</summary>
	internal bool UsesTslHealthRegen => IsTsl || TslRules.HealthRegen(Data) && HealthRegenTable() != null;

	/// <summary>The regeneration table hit point regeneration reads, cached per TSL layer outside TSL.</summary>
	internal TwoDATable? HealthRegenTable()
	{
		if (IsTsl)
			return RegenerationTable();
		TslLayer? layer = Data.Resources.TslLayer;
		// The table is read again whenever a different layer instance appears, compared by
		// reference. A null layer is cached like any other.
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
			// The flag is set before the read, so a failure caches null and is not retried.
			_regenerationRead = true;
			try
			{
				_regeneration = Data.Get2DA("regeneration");
			}
			catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
			{
			}
		}
		return _regeneration;
	}

	/// <summary>The number of rows in racialtypes.2da.</summary>
	public int NumRaces => _numRaces ??= Data.Get2DA("racialtypes").RowCount;

	/// <summary>Builds an immunity effect against every race and every alignment group.</summary>
	public Effect ImmunityEffect(int immunityType)
	{
		Effect effect = new(EffectTypes.Immunity);
		// Ints[1] set to NumRaces marks every race, and Ints[2] set to 0 marks any alignment
		// group.
		effect.Ints[0] = System.Math.Clamp(immunityType, 0, 33);
		effect.Ints[1] = NumRaces;
		effect.Ints[2] = 0;
		return effect;
	}

	/// <summary>Whether a creature has an immunity effect against an immunity type (0 covers all), for the aggressor's race or all races, and its alignment group or any (0).</summary>
	public bool IsImmune(CreatureObject creature, int immunityType, CreatureObject? versus)
	{
		if (!creature.Effects.Exists(e => e.Type == EffectTypes.Immunity))
			return false;
		// Without an aggressor, only effects covering all races match, because the race falls back
		// to NumRaces. Only group 0 matches, because the group is -1.
		int raceSpecific = versus?.Race ?? NumRaces;
		int versusGroup = versus == null ? -1 : AlignmentRules.AlignmentGroup(versus);
		int total = NumRaces;
		foreach (Effect effect in creature.Effects)
			if (effect.Type == EffectTypes.Immunity
				&& (effect.Ints[0] == 0 || effect.Ints[0] == immunityType)
				&& (effect.Ints[1] == total || effect.Ints[1] == raceSpecific)
				&& (effect.Ints[2] == 0 || effect.Ints[2] == versusGroup))
				return true;
		return false;
	}

	/// <summary>IsImmune against the creature an object id names, or none.</summary>
	public bool IsImmune(CreatureObject creature, int immunityType, uint creator)
		=> IsImmune(creature, immunityType, Get<CreatureObject>(creator));

	/// <summary>The gameeffects.2da row an effect is tested against, -1 for none.</summary>
	public static int GameEffectsRow(Effect effect, bool tsl)
	{
		// Types and subtypes with no arm return -1 and are never refused by the table test.
		// Subtypes 18 and 19 map only when tsl is true.
		return effect.Type switch
		{
			EffectTypes.SetState => effect.Ints[0] switch
			{
				8 => 13,
				7 => 15,
				5 => 18,
				4 => 19,
				3 => 21,
				1 => 22,
				6 => 23,
				2 => 24,
				19 when tsl => 25,
				18 when tsl => 26,
				_ => -1,
			},
			EffectTypes.AttackDecrease => 4,
			EffectTypes.DamageDecrease => 5,
			EffectTypes.DamageImmunityDecrease => 6,
			EffectTypes.Entangle => 1,
			EffectTypes.Death => 20,
			EffectTypes.SavingThrowDecrease => 9,
			EffectTypes.MovementSpeedDecrease => 8,
			EffectTypes.ForceResistanceDecrease => 10,
			EffectTypes.Poison => 2,
			EffectTypes.AbilityDecrease => 3,
			EffectTypes.ACDecrease => 7,
			EffectTypes.SkillDecrease => 11,
			EffectTypes.BlasterDeflectionDecrease => 12,
			94 => 13,
			EffectTypes.DamageForcePoints => 14,
			97 => 15,
			EffectTypes.PsychicStatic => 16,
			EffectTypes.LightsaberThrow => 17,
			_ => -1,
		};
	}

	/// <summary>Whether a creature is immune to an effect or to one of its linked children: an immunity type the effect's gameeffects.2da row marks, held against any aggressor, refuses it and tells the creature.</summary>
	public bool IsImmuneToEffect(GameObject target, Effect effect)
	{
		if (target is not CreatureObject creature || !creature.Effects.Exists(e => e.Type == EffectTypes.Immunity))
			return false;
		// These two types skip the table test, but their children are still checked below.
		if (effect.Type != EffectTypes.Visual && effect.Type != EffectTypes.Link)
		{
			int gameEffects = GameEffectsRow(effect, TslRules.Powers(Data));
			if (gameEffects >= 0)
			{
				TwoDATable effectsTable = Data.Get2DA("gameeffects");
				int allRow = effectsTable.ColumnIndex("all");
				// The "all" column and the 32 columns after it stand for immunity types 0 through
				// 32. They are tested with no aggressor, so only immunities against every race and
				// any group refuse.
				if (allRow >= 0 && gameEffects < effectsTable.RowCount)
					for (int type = 0; type <= ImmunityTypes.Last; type++)
						if ((effectsTable.GetInt(gameEffects, allRow + type) ?? 0) != 0 && IsImmune(creature, type, null))
						{
							ImmunityFeedback(ImmunityTypes.Feedback(type), creature, effect.Creator);
							return true;
						}
			}
		}
		// If a linked child is refused, the whole effect is refused.
		if (effect.Child1 != null && IsImmuneToEffect(creature, effect.Child1))
			return true;
		return effect.Child2 != null && IsImmuneToEffect(creature, effect.Child2);
	}
}
