/*
 * Awards kill experience and runs the attack-order pipeline. Kill XP is looked up in the xptable
 * by CalculateKillXP, then AwardKillXP adds the party bonus, applies level-cap scaling and
 * rounding, and passes it to AddPartyXP. An attack order goes OrderAttack → RequestAttack →
 * ScheduleAttack, which fills the attacker's ScheduledAttacks and queues one CombatRoundAction.
 * Party members join through DirectAttackOrder → PushAttack, which puts an AttackAction on their
 * action queue. Later StartAttack starts rounds, settles the engaged master/slave pair, plays the
 * swing and pauses the rounds, and React plays the defender's reaction. The methods share the
 * creatures' AttemptedAttackTarget and OrderedAttackTarget and the rounds' pause fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World {
public sealed partial class GameWorld {
	/// <summary>plot.2da xp[i] scaled by the ceiled percentage and rounded up: ((xp * percent + 99) / 100).</summary>
	public static int NodePlotXP(Game.GameData data, int plotIndex, float percentage) {
		var plot = data.Get2DA("plot");
		// A row index outside the table counts as 0 XP, so the result is 0.
		int xp = plotIndex >= 0 && plotIndex < plot.RowCount ? plot.GetInt(plotIndex, "xp") ?? 0 : 0;
		// The product is taken in long so a large xp times the percent cannot overflow int.
		long scaled = (long)xp * NodePlotPercent(percentage);
		// Zero or negative products give 0; otherwise this is integer ceiling division, e.g. xp 33
		// at 50 percent gives 1650, then (1650+99)/100 = 17.
		return scaled <= 0 ? 0 : (int)((scaled + 99) / 100);
	}

	/// <summary>The node plot's awarded percent: Ceiling(percentage*100).</summary>
	public static int NodePlotPercent(float percentage) => (int)Math.Ceiling(percentage * 100d);

	/// <summary>The party bonus XP row: row 14 on TSL, else row 10.</summary>
	public int PartyBonusXpRow => IsTsl ? 14 : 10;

	/// <summary>The killer's XP fan-out: party members and non-hostile victims award nothing; the award is
	/// scaled, capped and rounded up before it goes to the party, and a friendly getter near the leader
	/// gets a combat-log line.</summary>
	private void AwardKillXP(CreatureObject victim, GameObject? killer)
	{
		// The player character and party members never award kill XP.
		if (victim.IsPC || IsPartyMember(victim)) return;
		// A standing above 10 from faction 0 toward the victim's faction awards nothing, and no
		// floating text is shown.
		if (FactionMatrix.Get(0, Factions.FactionOf(this, victim)) > 10) return;
		double raw = CalculateKillXP(victim);
		int givePct = PercentXP(PartyBonusXpRow);
		// The bonus adds givePct percent per party member, e.g. 10 percent with 3 members
		// multiplies raw by 1.3.
		if (givePct > 0) raw *= 1 + givePct * 0.01 * Party.Members.Count;
		raw = LevelCapExperience.ScaleKill(Data, raw, ModuleName);
		int give = (int)Math.Ceiling(raw);
		// If the level-cap rounding changes the ceiled amount, raw takes the same value so the
		// combat-log number matches what was given; otherwise the log shows raw truncated.
		int ceiled = LevelCapExperience.RoundUp(Data, give, XpSource.Kill, ModuleName);
		if (ceiled != give) raw = give = ceiled;
		AddPartyXP(give, XpSource.Kill, false);
		// A non-creature killer, or no killer, credits the leader in the log line.
		CreatureObject? getter = (killer as CreatureObject) ?? Leader;
		// Only a getter in faction 0 gets a combat-log line, and only when it is in the leader's
		// area within combat-log range.
		if (getter != null && Factions.FactionOf(this, getter) == 0) {
			var leader = Leader;
			if (leader != null && getter.AreaId == leader.AreaId
				&& Vector3.DistanceSquared(getter.Position, leader.Position) < CombatLogRangeSquared)
				CombatFeedback(Data.Tlk.GetString(KilledXpStrRef)
					.Replace("<CUSTOM0>", getter.Name).Replace("<CUSTOM1>", victim.Name).Replace("<CUSTOM2>", ((int)raw).ToString()), false);
		}
		// The floating text is raised on the victim whether or not a log line was written.
		RaiseFloatingText(victim, FloatingTextKind.Experience, give);
	}

	/// <summary>The kill XP from the xptable: the player's level picks the row, the victim's challenge
	/// rating the column (capped at row 30 and column 31 under the TSL level cap), times the general XP percentage.</summary>
	public double CalculateKillXP(CreatureObject victim)
	{
		var player = Player;
		// Without a player there is no level to pick a row, so kill XP is 0.
		if (player == null) return 0;
		bool capToThirty = TslRules.LevelCap(Data);
		// Despite its name, victimLevel holds the player's level, derived from the player's
		// experience.
		int victimLevel = ExperienceLevel(player.Experience), victimCr = (int)victim.ChallengeRating;
		// Under the level cap, an autobalanced victim outside the party uses its recomputed
		// challenge rating instead of its own.
		if (capToThirty && victim.MultiplierSet != 0 && !IsPartyMember(victim)) victimCr = AutobalanceChallengeRating(victim);
		// The row is level minus one and the column is CR plus one, e.g. player level 5 against CR
		// 3 reads row 4, column 4. Under the cap, level 40 is clamped to row 30.
		int effLevel = capToThirty ? Math.Min(victimLevel - 1, 30) : victimLevel - 1;
		int effCr = capToThirty ? Math.Min(victimCr + 1, 31) : victimCr + 1;
		int xp = 0;
		var table = KillXpTable();
		// An out-of-range column or row leaves xp at 0. ExperienceLevel returns at least 1, so
		// effLevel is never negative.
		if (table != null && effCr >= 0 && effCr < table.Columns.Count  && effLevel < table.RowCount)
			xp = table.GetInt(effLevel, effCr) ?? 0;
		// e.g. a table value of 200 with a general percentage of 50 yields 100.
		return xp * (PercentXP(GeneralXpRow) * 0.01);
	}

	/// <summary>The xptable for kill XP. Under the TSL level cap outside TSL, a table without the max-level
	/// column is replaced by the base TSL xptable, cached per TSL layer.</summary>
	internal TwoDATable? KillXpTable()
	{
		var table = Data.TryGet2DA("xptable");
		// TSL itself, or no level cap, uses the loaded xptable as it is.
		if (IsTsl || !TslRules.LevelCap(Data)) return table;
		var layer = Data.Resources.TslLayer;
		// The cached choice is recomputed only on the first call or when the TSL layer object is
		// replaced.
		if (!_tslXpTableRead || !ReferenceEquals(layer, _tslXpTableLayer))
		{
			_tslXpTableRead = true;
			_tslXpTableLayer = layer;
			// A table that has the shape column is kept. A null table makes the comparison false,
			// so the TSL base xptable is read. If there is no layer or no bytes, the loaded table
			// is used as is.
			_tslXpTable = table?.ColumnIndex(TslXpTableShapeColumn) >= 0 ? table
				: layer?.BaseData.TryRead(new ResourceId("xptable", ResourceType.TwoDA)) is { } bytes
					? TwoDATable.Read(bytes, GameKind.TSL) : table;
		}
		return _tslXpTable;
	}

	public int AutobalanceChallengeRating(CreatureObject victim) => Autobalance.ChallengeRating(Data, victim);

	/// <summary>The highest level whose needed XP the given experience reaches; 1 below the first.</summary>
	public int ExperienceLevel(int experience)
	{
		// The scan runs from the top level down, so the first requirement the experience meets is
		// the highest one. For example, if level index 1 needs 1000 and higher indices need more,
		// 1500 returns 2.
		for (int level = LevelRules.MaxLevel(Data); level >= 0; level--)
			if (LevelRules.ExperienceNeeded(Data, level) <= (uint)experience) return level + 1;
		return 1;
	}

	/// <summary>
	/// PendingLevelUpGui holds the leader from the request until the deferred callback runs.
	/// </summary>
	public event Action<CreatureObject>? LevelUpGuiRequested; public CreatureObject? PendingLevelUpGui { get; private set; }

	/// <summary>Request the level-up GUI for the leader. True when the leader can level up; the request
	/// is deferred and raised once.</summary>
	public bool ShowLevelUpGui()
	{
		var leader = Leader; if (leader == null || !LevelRules.CanLevelUp(this, leader)) return false;
		// Repeated requests before the deferred callback runs still return true but schedule no
		// second event.
		if (PendingLevelUpGui == null)
		{
			PendingLevelUpGui = leader;
			// The pending slot is cleared before the event is invoked, so a handler can request
			// the GUI again.
			Defer(() => { var creature = PendingLevelUpGui; PendingLevelUpGui = null; if (creature != null) LevelUpGuiRequested?.Invoke(creature); });
		}
		return true;
	}

	public void BoltArrived(BoltFired bolt, Vector3 direction)
	{
		// Bolts that missed play no impact.
		if(!bolt.Hit) return;
		bool deflectBack=bolt.Path==BoltPath.DeflectBack;
		// A bolt deflected back strikes its own attacker; otherwise it strikes the homing target.
		var target=(deflectBack ? bolt.Attacker : bolt.Homing)as CreatureObject;
		if(target==null||target.Destroyed) return;
		// A deflected-back hit uses the "impact" node instead of the bolt's own node.
		PlayHitImpact(target,4024,direction,deflectBack?"impact":bolt.Node);
	}

	public void BoltTurned(BoltFired bolt,Vector3 position)
	{
		// Only a bolt turned by a shield shows an effect at the turning point.
		if(bolt.Path==BoltPath.Shield) PlayPointEffectAt(position,4011);
	}

	private Effect BoltVisual(int row,GameObject creator)
	{
		// The visual row travels in Ints[0], and the creator is stored by id.
		var effect=new Effect(EffectTypes.Visual){Creator=creator.Id};
		effect.Ints[0]=row;
		return effect;
	}

	internal void ScheduleDeflectReaction(CreatureObject deflector,BoltFired bolt)
	{
		double sent=Time;
		// The reaction is timed for shortly before the bolt lands, e.g. a 0.5 s flight waits 0.389
		// s. Flights of 0.111 s or less react at once.
		float delay=Math.Max(0f,bolt.Seconds-0.111f);
		// If the deflector can't react when the timer fires, the reaction is queued together with
		// the bolt and the send time.
		After(delay,()=>{ if(!TryDeflectReaction(deflector)) DeflectReactions.Add(deflector,bolt,sent); });
	}

	internal bool TryDeflectReaction(CreatureObject deflector)
	{
		if(deflector.Destroyed||deflector.IsDead||IsDowned(deflector)) return false;
		// A non-looping animation that is still playing blocks the reaction; looping ones can be
		// cut.
		if(deflector.Animation!=null&&!deflector.AnimationLoops) return false;
		// One of two reaction ids is picked at random by the low bit.
		int id=(Random.Next()&1)==1?10300:10301;
		var deflectClip=CombatRules.Clip(this,deflector,id);
		if(deflectClip!=null)
		{
			deflector.PlayAnimation(deflectClip,false,false,1f,null,id);
			if(Trace) Log($"[trace] {Time:0.00}s {deflector} deflect reaction: {deflectClip}");
		}
		// True even when no clip exists, so the reaction counts as handled and is not queued.
		return true;
	}

	/// <summary>
	/// An attack request clears the leader's queue when it is out of combat.
	/// </summary>
	public void RequestAttack(CreatureObject attacker,GameObject target,ScheduledAttack? attack=null,bool front=false)
		=>ScheduleAttack(attacker,target,attack,front,clearLeaderQueue:true);

	/// <summary>An explicit attack order: requests the attack, lets the party join it, and records the
	/// ordered target while the attacker is still on another one.</summary>
	public void OrderAttack(CreatureObject attacker,GameObject target,ScheduledAttack? attack=null)
	{
		// A refused order neither schedules the attack nor lets the party join.
		if(NihilusRefusesOrder(target)) return;
		RequestAttack(attacker,target,attack,false);
		PartyJoinsAttackOrder(attacker,target);
		// ScheduleAttack sets AttemptedAttackTarget only when it was empty, so a differing value
		// means the attacker is still busy with another target.
		if(!ReferenceEquals(attacker.AttemptedAttackTarget,target))
		{
			attacker.OrderedAttackTarget=target;
			if(Trace) Log($"[trace] {Time:0.000}s {attacker}: attack order on {target} pending (still targeting {attacker.AttemptedAttackTarget})");
		}
	}

	private bool NihilusRefusesOrder(GameObject target)
	{
		// Refusal needs all of these: TSL, a case-insensitive tag match, the target being the
		// first object found with that tag, and its local boolean set.
		if(!IsTsl||!target.Tag.Equals(NihilusTag,StringComparison.OrdinalIgnoreCase)
			||!ReferenceEquals(FindByTag(NihilusTag,0),target)
			||!target.LocalBooleans.GetValueOrDefault(NihilusRefusalBoolean))
			return false;
		if(Trace) Log($"[trace] {Time:0.000}s attack order on {target} refused: SW local boolean {NihilusRefusalBoolean}");
		return true;
	}

	/// <summary>Party members without a live attack target join the leader's attack order.</summary>
	internal void PartyJoinsAttackOrder(CreatureObject attacker,GameObject target)
	{
		// Only a live creature defender, attacked by a party member outside solo mode, draws the
		// party in.
		if(target is not CreatureObject defender||defender.IsDead||!IsPartyMember(attacker)||Party.SoloMode) return;
		bool tsl=IsTsl;
		var members=PartyMembers;
		// Index 0 is skipped; every other member is checked.
		for(int i=1;i<members.Count;i++)
		{
			var member=members[i];
			var current=member.AttemptedAttackTarget;
			// Members whose attack target still exists keep it.
			if(current!=null&&!current.Destroyed) continue;
			// The hold-out checks apply only outside TSL. In TSL, joining members also get the
			// defender recorded as their ordered target.
			if(!tsl&&HeldOutOfJoin(member)) continue;
			DirectAttackOrder(member,defender);
			if(tsl) member.OrderedAttackTarget=defender;
		}
	}

	/// <summary>
	/// Any one of these holds the member back: AI off, spectator state, a restrict mode, passive
	/// party AI, death or under 1 HP.
	/// </summary>
	private bool HeldOutOfJoin(CreatureObject member)
		=>member.LocalBooleans.GetValueOrDefault(AiOffBoolean)||member.LocalBooleans.GetValueOrDefault(SpectatorStateBoolean)
			||PlayerRestrictModeFor(member)!=0||Party.AiStyle==PartyAiStylePassive||member.IsDead||member.CurrentHitPoints<1;

	private void DirectAttackOrder(CreatureObject member,CreatureObject target)
	{
		if(!member.Commandable)
		{
			if(Trace) Log($"[trace] {Time:0.000}s {member} is uncommandable: it doesn't join the attack on {target}");
			return;
		}
		if(Factions.IsFriend(this,target,member))
		{
			RefuseFriendlyAttack(member,target);
			return;
		}
		// The member's queue is emptied before the attack goes to the front, so the join replaces
		// whatever it was doing.
		ClearAllActions(member);
		if(PushAttack(member,new ScheduledAttack(target),true)&&!AttackAction.NoApproach(this,member))
			member.JoinApproach=new JoinApproach(target,member.Position,Time);
		if(Trace) Log($"[trace] {Time:0.000}s {member} joins the attack order on {target}");
	}

	internal void GuiDirectReattack(CreatureObject attacker,GameObject target)
	{
		if(!attacker.Commandable)
		{
			if(Trace) Log($"[trace] {Time:0.000}s {attacker} is uncommandable: no re-attack on {target} after the equip");
			return;
		}
		// The friendly check applies only to creature targets; doors and placeables skip it.
		if(target is CreatureObject&&Factions.IsFriend(this,target,attacker))
		{
			RefuseFriendlyAttack(attacker,target);
			return;
		}
		// The re-attack goes to the tail of the queue and keeps the actions already queued.
		PushAttack(attacker,new ScheduledAttack(target),false);
		if(Trace) Log($"[trace] {Time:0.000}s {attacker} re-attacks {target} after the equip (direct, at the tail)");
	}

	internal bool PushAttack(CreatureObject attacker,ScheduledAttack attack,bool toFront=true)
	{
		if(!attacker.Commandable){
			if(Trace) Log($"[trace] {Time:0.000}s {attacker} is uncommandable: the attack on {attack.Target} isn't pushed");
			return false;
		}
		// toFront decides whether the attack runs next or after what is already queued.
		if(toFront) attacker.Actions.AddFirst(new AttackAction(attack)); else attacker.Actions.AddLast(new AttackAction(attack));
		// Only a PC or the leader as victim records who is about to attack it.
		if(attack.Target is CreatureObject victim&&(victim.IsPC||ReferenceEquals(victim,Leader))) victim.GoingToBeAttackedBy=attacker;
		SignalCombatToFaction(attacker,attacker);
		BattleCryOnAttackOrder(attacker);
		if(attack.Target is DoorObject door&&door.Plot) PostAttackedPlotDoor(door,attacker);
		// An existing attempted target is kept; only an empty one takes the new target.
		if(attacker.AttemptedAttackTarget==null) attacker.AttemptedAttackTarget=attack.Target;
		return true;
	}

	/// <summary>Attacking a plot door posts its OnFailToOpen event.</summary>
	private void PostAttackedPlotDoor(DoorObject door,CreatureObject attacker)
	{
		if(Trace) Log($"[trace] {Time:0.000}s {attacker} attacks plot {door}: OnFailToOpen");
		PostFailToOpen(door,attacker,false);
	}

	private void ScheduleAttack(CreatureObject attacker,GameObject target,ScheduledAttack? attack,
		bool front=false,bool clearLeaderQueue=false,bool queueRound=true)
	{
		// A dead creature outside the party is ignored entirely, with no stall record and no round
		// queued.
		if(target is CreatureObject {IsDead:true} corpse&&!IsPartyMember(corpse)) return;
		// A refused target (a placeable under 1 HP, or a door whose committed state is not closed)
		// is not added. The stall tracker and the round queueing below still run.
		bool refused=target is SituatedObject {CurrentHitPoints:<1}||target is DoorObject {CommittedOpenState:not 0};
		if(refused&&Trace) Log($"[trace] {Time:0.000}s {attacker}'s attack on {target} refused: below 1 HP or not closed");
		if(!refused&&attacker.AttemptedAttackTarget==null) attacker.AttemptedAttackTarget=target;
		// At most 4 attacks are held, and further ones are dropped.
		if(!refused&&attacker.ScheduledAttacks.Count<4)
			attacker.ScheduledAttacks.Add(attack??new ScheduledAttack(target));
		Stalls.Scheduled(attacker,target,attack);
		if(Trace) Log($"[trace] {Time:0.000}s scheduled {attacker} → {target}: " +
			$"[{string.Join(", ", attacker.ScheduledAttacks.Select(a=>a.Feat>0?$"{a.Target} feat {a.Feat}":a.Target.ToString()))}]");
		// An out-of-combat leader drops its queued actions, so the order takes effect at once.
		if(clearLeaderQueue&&ReferenceEquals(attacker,Leader)&&!attacker.InCombat) ClearAllActions(attacker);
		// Only one CombatRoundAction is ever queued. It goes first when front is set, or when
		// clearing the leader queue in TSL.
		if(queueRound&&!attacker.Actions.Any(a=>a is CombatRoundAction))
		{
			if(front||clearLeaderQueue&&IsTsl) attacker.Actions.AddFirst(new CombatRoundAction()); else attacker.Actions.AddLast(new CombatRoundAction());
		}
	}

	public void CutsceneAttack(CreatureObject attacker,GameObject target,int animationRow,int attackResult,int damage)
	{
		// The leader's queue is cleared directly, and clearLeaderQueue stays false below so it
		// isn't cleared twice.
		if(ReferenceEquals(attacker,Leader)&&!attacker.InCombat) attacker.Actions.Clear();
		// The scheduled attack carries a fixed animation row, attack result and damage.
		ScheduleAttack(attacker,target,new ScheduledAttack(target,animationRow,attackResult,damage),
			clearLeaderQueue:false,queueRound:true);
	}

	internal void RefuseFriendlyAttack(CreatureObject attacker,GameObject target)
	{
		if(Trace) Log($"[trace] {attacker} won't attack {target}: friendly");
		// Only the leader gets player feedback, using string reference 0.
		if(ReferenceEquals(attacker,Leader)) Feedback(Data.Tlk.GetString(0),false);
	}

	internal bool StartAttack(CreatureObject attacker,ScheduledAttack attack,bool resolve=true)
	{
		var target=attack.Target;
		var round=attacker.Round;
		var defender=target as CreatureObject;
		// The initial id is 10109 when melee-engaged and 10009 otherwise.
		int attackId=CombatRules.MeleeEngaged(this,attacker,target)?10109:10009;
		bool engaged=defender!=null&&Engageable(attacker,defender);
		bool master=engaged&&BecomesMaster(attacker,defender!);
		var splitMode=CombatRules.SpecialAttackFeats(attacker,attack.Feat);
		// Without engagement the attacker runs a one-sided round.
		if(!engaged){attackId=10009;StartRound(attacker,target,false,master,attack.Cutscene,attack.Feat);}
		else
		{
			// Non-humanoids on either side always use 10109 when engaged.
			if(CombatRules.IsNonHumanoid(this,attacker)||CombatRules.IsNonHumanoid(this,defender!))
				attackId=10109;
			// A master starts both rounds; the slave's round carries no feat. A non-master starts
			// no round here and needs its round to be started already.
			if(master)
			{
				StartRound(attacker,defender!,true,true,attack.Cutscene,attack.Feat);
				StartRound(defender!,attacker,true,false,attack.Cutscene,0);
			}
		}
		// If the round didn't start, no swing is played and the caller sees false.
		if(!round.Started) return false;
		round.CutsceneRound|=attack.Cutscene;

		bool unseen=SwingUnseenInConversation(attacker);
		if(!unseen) Face(attacker,target);
		attacker.Motion=CreatureMotion.Idle;
		int animationRow=attack.AnimationRow??CombatRules.AttackAnimationRow(this,attacker,target,attackId,splitMode.Item2);
		// A fixed animation row also fixes the effect row. Only computed rows can be replaced by a
		// hooked AttackAnimation rule.
		int effectRow=attack.AnimationRow is {} rowOverride?rowOverride
			:CombatRules.SwingAttackRow(this,attacker,target,attackId,splitMode,animationRow);
		if(attack.AnimationRow==null&&RuleHooked("AttackAnimation"))
			(animationRow,effectRow)=ModAttackAnimation(attacker,target,attackId,splitMode.Item2,animationRow,effectRow);
		string clip=CombatRules.AnimationName(this,animationRow);
		float clipRate=CombatRules.AttackClipRate(CreatureAnimationLength(attacker,clip));
		// A swing hidden by a conversation clears the server animation and plays no clip.
		if(unseen)
			attacker.ServerAnimation=-1;
		else
		{
			attacker.PlayAnimation(clip,false,false,clipRate);
			if(!attacker.HeldByAnimatedCut) AttackEndsDraws(attacker,true);
		}
		var arrival=BeginUnsentSwing(attacker,splitMode.Item2,CombatRules.WeaponClass(this,attacker),
			CombatRules.IsRanged(this,attacker));

		Log($"[combat] {attacker} attacks {target}: {clip}{(engaged?master?" (engaged, master)":" (engaged, slave)":"")}{(unseen?" (unseen: held by the conversation)":"")}{(Trace?$" at rate {clipRate:0.000}, feat {attack.Feat}, kept {splitMode.Item2}":"")}");
		if(Trace) Log($"[trace] {Time:0.000}s swing: {attacker} → {target}");
		attacker.AttemptedAttackTarget=target;
		Stalls.AttackStarted(attacker,target);
		if(attacker.JumpKeyHold!=null&&IsForceJumpFeat(attack.Feat))
			attacker.JumpSwung=true;

		// Each attack pauses the attacker's round for AttackMs and counts one more started attack.
		Pause(round,attacker,CombatRound.AttackMs,false);
		round.AttackElapsedMs=0; round.AttacksStarted++;
		// A master holds its live slave's round paused. A slave pauses the master's round,
		// credited to that round's slave.
		if(engaged&&master&&round.Slave is {IsDead:false} slave) Pause(slave.Round,attacker,CombatRound.AttackMs,true);
		else if(engaged&&!master)
			Pause(defender!.Round,defender.Round.Slave!,CombatRound.AttackMs,false);
		attacker.AttackTarget=target;
		// The profiler scope lasts until the method returns, covering the shrink, resolve and
		// seal.
		using var _at_resolve=Pelbenia.Core.Diagnostics.Profiler.Scope("Attack.Resolve");
		ShrinkRound(attacker.Round,CombatRound.AttackMs,false);
		// With resolve false, the swing is still played and sealed but not resolved.
		if(resolve) Resolve(attacker,attack,attackId,splitMode,animationRow,effectRow,clipRate,clip);
		SealUnsentSwing(arrival,unseen);
		return true;
	}

	/// <summary>The object while it is still there, else null.</summary>
	private static GameObject? SomeObject(GameObject? obj) => obj is { Destroyed: false } ? obj : null;

	/// <summary>Whether the defender can be engaged by the attacker: the leader only when its attack,
	/// spell and ordered targets all point at the attacker (or are unset), others when they have no
	/// attack target or target the attacker; never while debilitated.</summary>
	internal bool Engageable(CreatureObject attacker,CreatureObject defender)
	{
		// A dead defender is never engageable, whatever its targets.
		if(defender.IsDead) return false;
		var defenderTarget=SomeObject(defender.AttemptedAttackTarget);
		var defenderSpell=SomeObject(SpellTargetInPass(defender));
		var defenderOrder=SomeObject(defender.OrderedAttackTarget);
		// e.g. a leader with no attack target and a spell aimed at the attacker is engageable
		// unless its ordered target is someone else or it is debilitated.
		return (ReferenceEquals(defender,Leader)
			? (ReferenceEquals(defenderTarget,attacker)||(defenderTarget==null&&ReferenceEquals(defenderSpell,attacker)))
				&&(defenderSpell==null||ReferenceEquals(defenderSpell,attacker))
				&&(defenderOrder==null||ReferenceEquals(defenderOrder,attacker))
			: defenderTarget==null||ReferenceEquals(defenderTarget,attacker)
				||ReferenceEquals(defenderSpell,attacker))
			&&!DebilitatedForEngagement(defender);
	}

	/// <summary>The live spell target, else the finished-use target while the pass that finished it is running.</summary>
	internal GameObject? SpellTargetInPass(CreatureObject creature)
		=>creature.AttemptedSpellTarget
			?? (RunningActions&&creature.FinishedUseAt==Time?creature.FinishedUseTarget:null);

	internal bool DebilitatedForEngagement(CreatureObject creature)
		=>CharacterRules.IsDebilitated(this,creature);

	/// <summary>Party attackers always master the round; others when the defender targets nothing live,
	/// or targets the attacker without mastering its own round.</summary>
	private bool BecomesMaster(CreatureObject attacker,CreatureObject defender)
	{
		// Party attackers always master the round.
		if(IsPartyMember(attacker)) return true;
		var defenderTarget=defender.AttemptedAttackTarget is {Destroyed:false} live?live:null;
		// && binds tighter than ||: master when the defender has no live target, or targets the
		// attacker while its own round isn't master.
		return defenderTarget==null||ReferenceEquals(defenderTarget,attacker)&&!defender.Round.IsMaster;
	}

	private static void Face(CreatureObject creature,GameObject target)
	{
		var toTarget=target.Position-creature.Position;
		// A purely vertical offset leaves the facing unchanged.
		if(toTarget.X!=0f||toTarget.Y!=0f) creature.Facing=GameGeometry.FacingOf(toTarget);
	}

	internal static void Pause(CombatRound round,GameObject by,float ms,bool held)
	{
		round.Paused=true;
		round.PausedBy=by;
		round.PauseHeld=held;
		// A held pause, or one with no time left, replaces the time; others add to it, e.g. 300 ms
		// left plus an unheld 500 gives 800, while a held 500 gives 500.
		round.PauseMs=held||round.PauseMs<=0f?ms:round.PauseMs+ms;
	}

	internal static void UnpauseRound(CombatRound round)
	{
		round.Paused=false;
		round.PausedBy=null;
		round.PauseHeld=false;
		round.PauseMs=0f;
	}

	/// <summary>Whether a reaction of the given length fits the round: not while another creature's pause
	/// is pending, and within the round's remaining time plus one second.</summary>
	internal static bool ReactionFits(CombatRound round,CreatureObject attacker,float ms)
	{
		// Another creature's pending pause blocks the reaction.
		if(round.Paused&&!ReferenceEquals(round.PausedBy,attacker)&&round.PauseMs>0f) return false;
		// e.g. with a 3000 ms round, no overlap and the timer at 2500, up to 1500 ms fits. An
		// unstarted round always fits.
		return !round.Started||ms<=round.RoundLengthMs-round.OverlapMs-round.TimerMs+1000f;
	}

	private void React(CreatureObject attacker,CreatureObject defender,int attackId,int animationRow,
		IReadOnlyList<AttackOutcome> attacks,bool ranged,bool struck,float clipRate,bool unseen=false)
	{
		// Reactions need a live defender and an engaged attacking round.
		if(defender.IsDead||!attacker.Round.Engaged) return;
		if(CharacterRules.IsDebilitated(this,defender)) return;
		int reactionId;
		if(ranged)
			reactionId=!struck&&!CombatRules.HoldsLightsaber(defender)&&defender.Round.Engaged&&!CombatRules.InBusyAnimation(this,defender)?10011:0;
		else
		{
			// Melee uses only the last attack's result: a hit gives 10014, results 8 to 10 give
			// 10012, results 4 to 6 give 10011, others give nothing.
			int result=attacks[attacks.Count-1].Result;
			reactionId=CombatRules.Hits(result)?10014:result>=8&&result<=10?10012:result>=4&&result<=6?10011:0;
			if(reactionId==0) return;
		}
		if(!ReactionFits(defender.Round,attacker,CombatRound.AttackMs)) return;
		if(reactionId!=0) defender.ServerAnimation=-1;
		if(unseen)
		{
			// An unseen reaction still consumes round time but plays nothing.
			ShrinkRound(defender.Round,CombatRound.AttackMs,false);
			return;
		}
		bool meleeEngaged=!ranged&&attackId==10109;
		// Outside an engaged melee exchange, a one-shot clip the defender has played out is ended
		// first.
		if(!meleeEngaged&&reactionId!=0) EndPlayedOutOneShot(defender,ClipEndSlackSeconds);
		if(reactionId!=0)
		{
			var clip=CombatRules.ReactionClip(this,animationRow,reactionId,defender);
			if(clip!=null)
			{
				// The reaction is logged but not played when the model lacks the clip, the
				// defender is moving, or, outside engaged melee, it isn't on a looping clip.
				if(!CreatureHasAnimation(defender,clip))
					Log($"[combat] {defender} reacts unseen ({clip}): the model lacks it");
				else if(defender.Moving||!meleeEngaged&&!CombatRules.ShowsLoopingClip(this,defender))
				{
					string reason=$"[combat] {defender} reacts unseen ({clip}): {(defender.Moving?"moving":"not on a looping clip")}";
					string playing=Trace&&defender.Animation is {} current&&!defender.AnimationLoops
						?$" ({current}, {((defender.AnimationDuration??CreatureAnimationLength(defender,current))-(Time-defender.AnimationStarted))*1000d:0} ms left)"
						:"";
					Log(reason+playing);
				}
				else
				{
					string cut=Trace&&defender.Animation is {} current&&!defender.AnimationLoops&&!defender.AnimationOverlay
						?$", cutting {current} at {Time-defender.AnimationStarted:0.000} s ({defender.Round.PendingHits.Count} unsent)"
						:"";
					Face(defender,attacker);
					// The serial changes only if the clip really started, and only then is the
					// return timer armed and the attacker recorded.
					int serial=defender.AnimationSerial;
					defender.PlayAnimation(clip,false,false,clipRate);
					if(defender.AnimationSerial!=serial)
					{
						ArmReactionReturn(defender,clip,clipRate);
						defender.ReactsTo(attacker);
					}
					if(meleeEngaged) defender.ReactionReplayedLoop();
					if(meleeEngaged&&!defender.HeldByAnimatedCut) AttackEndsDraws(defender,false);
					Log($"[combat] {defender} reacts: {clip}"+(Trace?$" at rate {clipRate:0.000}{cut}":""));
				}
			}
		}
		// Every reaction that fits shrinks the defender's round by AttackMs, played or not.
		ShrinkRound(defender.Round,CombatRound.AttackMs,false);
	}

	private void ArmReactionReturn(CreatureObject defender,string clip,float rate)
	{
		// Reacting into the idle stance clip needs no return time; otherwise the time is the clip
		// length over the rate, e.g. 1.2 s at rate 1.5 gives 0.8 s.
		bool idle=string.Equals(clip,CombatRules.StanceClip(this,defender,IdleRules.IdleAnimationId(this,defender)),StringComparison.OrdinalIgnoreCase);
		defender.ReactionShowsFor(idle?0f:CreatureAnimationLength(defender,clip)/rate);
	}
}
}
