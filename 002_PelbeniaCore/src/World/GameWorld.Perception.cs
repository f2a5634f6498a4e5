/*
 * Tracks what each creature perceives of the others, and decides which creatures the player's
 * client is told about and draws. Each tick, UpdatePerception re-evaluates party pairs every frame
 * and runs full sweeps on a per-creature timer. Every pair goes through PerceivePair and Perceive,
 * the queued notices are then fired as ScriptOnNotice events, and client visibility is refreshed
 * from the leader's updated perception map. Line-of-sight and listen-wall results are cached per
 * creature pair and invalidated by moves or by a door version that is bumped when door states or
 * obstacles change. Sound and sight traces share one sorted list of door and placeable obstacles
 * before falling back to walkmesh room walls.
 */
namespace Pelbenia.Core.World;

using Pelbenia.Core.Audio;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Pelbenia.Core.Combat;
using Pelbenia.Core.Conversation;
using Pelbenia.Core.Data;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

public sealed partial class GameWorld
{
	/// <summary>
	/// Non-creatures, the leader, party members, destroyed or force-updated creatures, and any
	/// creature when there is no leader all count as perceived. Otherwise the leader's perception
	/// entry must be seen or heard, so an entry kept with neither flag does not count.
	/// </summary>
	public bool PerceivedByPlayer(GameObject obj)
	{
		if (obj is not CreatureObject creature) return true;
		CreatureObject leader = Leader;
		if (leader == null || creature == leader || creature.Destroyed || IsPartyMember(creature)
		    || creature.ForceAlwaysUpdate) return true;
		bool known = leader.Perception.TryGetValue(creature.Id, out PerceptionState state);
		return known && (state.Seen || state.Heard);
	}

	public bool LoadSettling { get; set; }

	/// <summary>
	/// Body holds and arrival handling only start while the world is neither loading nor settling
	/// after a load.
	/// </summary>
	private bool InPlay => !Loading && !LoadSettling;

	/// <summary>
	/// The leader is never held, so it is drawn as soon as TellsClient allows.
	/// </summary>
	public bool BodyHeld(CreatureObject creature)
		=> creature.BodyHeldUntil > Time && creature != Leader;

	internal static void ReleaseBody(GameObject obj)
	{
		if (obj is CreatureObject creature) creature.BodyHeldUntil = 0;
	}

	/// <summary>
	/// Acts only when TellsClient changes. A creature that newly becomes owed to the client during
	/// unpaused play has its drawing held back for BodyHoldSeconds. Becoming un-owed just clears
	/// the flag and leaves any hold as it is.
	/// </summary>
	private void FollowClientObject(CreatureObject creature)
	{
		bool owed = TellsClient(creature);
		if (owed == creature.ToldToClient) return;
		creature.ToldToClient = owed;
		if (owed && InPlay && !IsPaused) creature.BodyHeldUntil = Time + BodyHoldSeconds;
	}

	/// <summary>
	/// Resetting the flag makes FollowClientObject treat the creature as newly owed, so an arriving
	/// creature that the client should know about gets a fresh body hold.
	/// </summary>
	private void NoteArrival(CreatureObject creature)
	{
		if (!InPlay) return;
		creature.ToldToClient = false;
		FollowClientObject(creature);
	}

	/// <summary>
	/// Works on a snapshot in a reused buffer, which is cleared afterwards so creature references
	/// are not kept between ticks.
	/// </summary>
	private void FollowClientObjects()
	{
		var buffer = _clientObjectBuffer;
		Snapshot(buffer);

		foreach (var creature in buffer)
			FollowClientObject(creature);

		buffer.Clear();
	}

	public bool DrawnForPlayer(GameObject obj)
	{
		if (!TellsClient(obj)) return false;
		return !(obj is CreatureObject creature && BodyHeld(creature));
	}

	/// <summary>
	/// The cast is only reached for creatures that PerceivedByPlayer rejected, which also means
	/// Leader is non-null. A leftover perception entry, stealth mode or an invisible flag hides the
	/// creature. Otherwise plain distance within the leader's sight range is enough, with no
	/// line-of-sight check.
	/// </summary>
	private bool TellsClient(GameObject obj)
	{
		if (PerceivedByPlayer(obj)) return true;
		var creature = (CreatureObject)obj;
		CreatureObject leader = Leader;
		if (leader.Perception.ContainsKey(creature.Id) || creature.StealthMode
		    || InvisibleFlag(leader, creature)) return false;
		(float sight, _) = PerceptionRanges(leader);
		return Vector3.Distance(leader.Position, creature.Position) <= sight;
	}

	public bool ClientKnows(CreatureObject creature) => PerceivedByPlayer(creature);

	public static bool SeenBy(CreatureObject perceiver, GameObject obj)
		=> perceiver != null && perceiver.Perception.TryGetValue(obj.Id, out PerceptionState state) && state.Seen;

	public int AreaFlags { get; set; }

	public Func<Vector3, Vector3, SoundBlock?> ListenTrace { get; set; }

	/// <summary>
	/// The result is cached per (perceiver, target) pair and reused while both positions and the
	/// door version are unchanged. Traces run both ways at a height of 1.5 above each position,
	/// through ListenTrace when it is set and through SoundSegment otherwise. The gap between the
	/// two hit points becomes the penalty.
	/// </summary>
	internal int ListenWallTerm(CreatureObject perceiver, CreatureObject target)
	{
		var key = (perceiver.Id, target.Id);
		long doorVersion = _doorVersion;
		if (_wallCache.TryGetValue(key, out WallCacheEntry cached) && cached.From == perceiver.Position
		    && cached.To == target.Position && cached.DoorVersion == doorVersion)
			return cached.Term;

		Vector3 ear = new(0f, 0f, 1.5f);
		Vector3 from = perceiver.Position + ear;
		Vector3 to = target.Position + ear;
		var trace = ListenTrace;
		SoundBlock? forward = trace != null ? trace(from, to) : SoundSegment(from, to, 0);
		SoundBlock? back = trace != null ? trace(to, from) : SoundSegment(to, from, 0);
		// Only the forward hit's object position is passed on; WallDistanceSquared uses it only
		// when the forward trace hit an object.
		GameObject blocker = forward is { Object: not 0u } block ? Get(block.Object) : null;
		int term = WallTerm(WallDistanceSquared(forward, back, blocker?.Position ?? Vector3.Zero), AreaFlags);
		_wallCache[key] = new WallCacheEntry(perceiver.Position, target.Position, doorVersion, term);
		if (TraceDetection && term != 0)
			Log($"[trace] {Time:0.00}s listen wall {perceiver} → {target}: {Describe(forward)} / {Describe(back)}: {term}");
		return term;

		string Describe(SoundBlock? hit)
			=> hit is { } found ? $"{found.Kind} {found.Object} at {found.Point}" : "clear";
	}

	/// <summary>
	/// Measures how thick the obstruction is from the forward and backward hit points. One object
	/// hit from both sides counts as 0.16, which is 0.4 squared. An object hit going forward
	/// replaces the forward point with the object's position, and if the backward trace hit a
	/// different object the result is zero. For example, wall hits at (0,0,0) and (3,0,0) give 9.
	/// </summary>
	public static float WallDistanceSquared(SoundBlock? first, SoundBlock? second, Vector3 firstObjectPosition)
	{
		uint firstObject = first?.Object ?? 0;
		uint secondObject = second?.Object ?? 0;
		if (firstObject != 0 && firstObject == secondObject) return 0.16f;

		Vector3 from = first?.Point ?? Vector3.Zero;
		Vector3 to = second?.Point ?? Vector3.Zero;
		if (firstObject != 0)
		{
			from = firstObjectPosition;
			if (secondObject != 0) to = firstObjectPosition;
		}
		return Vector3.DistanceSquared(from, to);
	}

	/// <summary>
	/// A distance squared of 9 gives -5 * 3 = -15. A value of 8.5 has a root of 2.92, which
	/// truncates to 2 and gives -10. A same-object 0.16 truncates to 0, so it gives no penalty
	/// unless either low area flag bit is set. When one is set, any positive distance becomes a
	/// flat -2.
	/// </summary>
	public static int WallTerm(float distanceSquared, int areaFlags)
	{
		if (distanceSquared <= 0f) return 0;
		if ((areaFlags & 3) != 0) return -2;
		return -5 * (int)MathF.Sqrt(distanceSquared);
	}

	/// <summary>
	/// Seen creatures are always targetable and unperceived ones never are. A heard-only creature
	/// needs a spot check, whose result is cached per creature for the current time and leader, so
	/// repeated queries in one frame roll only once.
	/// </summary>
	public bool TargetableByLeader(CreatureObject leader, CreatureObject creature)
	{
		if (!leader.Perception.TryGetValue(creature.Id, out PerceptionState state) || !state.Seen && !state.Heard)
			return false;
		if (state.Seen) return true;

		if (_candidateSpots.TryGetValue(creature.Id, out (double At, uint By, bool Spotted) candidate)
		    && candidate.At == Time && candidate.By == leader.Id)
			return candidate.Spotted;

		bool exposed = !creature.StealthMode || leader.TrueSeeing;
		float distance = Vector3.Distance(leader.Position, creature.Position);
		bool spotted = Spot(leader, creature, distance, PerceptionRanges(leader).sight, false, false);
		// When no candidate was found the default tuple has Spotted false, so the first success
		// counts as new.
		bool spottedBefore = candidate.Spotted && candidate.By == leader.Id;
		// Feedback fires only on the change to spotted by this leader. It also requires a creature
		// hiding from a leader without true seeing, and a non-zero Stealth rank.
		if (spotted && !spottedBefore && !exposed)
		{
			int rank = CharacterRules.SkillRank(this, creature, Skill.Stealth, leader);
			if (rank != 0) SpotFeedback(leader, creature, SpotTerms(leader, creature, rank, distance));
		}
		_candidateSpots[creature.Id] = (Time, leader.Id, spotted);
		return spotted;
	}

	/// <summary>
	/// Defaults to the walkmesh trace. Replacing the function clears the sight cache, because
	/// cached entries are checked only by position and door version and came from the previous
	/// function.
	/// </summary>
	public Func<GameObject, GameObject, bool> LineOfSight
	{
		get => _lineOfSight ??= WalkmeshLineOfSight;
		set
		{
			_lineOfSight = value;
			_sightCache.Clear();
		}
	}

	/// <summary>
	/// Notices are queued during the pair pass and their events are fired only after it; a creature
	/// destroyed in between gets no event. Client visibility is refreshed last so it reads the
	/// updated leader perception.
	/// </summary>
	private void UpdatePerception(float dt)
	{
		UpdatePerceptionLists(dt);
		while (_perceptionNotices.Count > 0)
		{
			var (creature, context) = _perceptionNotices.Dequeue();
			if (creature.Destroyed) continue;
			FireEvent(creature, "ScriptOnNotice", context);
		}
		FollowClientObjects();
	}

	/// <summary>
	/// Player characters sweep every 0.2 seconds and everyone else every 4 seconds.
	/// </summary>
	public static float PerceptionSweepInterval(CreatureObject creature)
		=> creature.IsPC ? 0.2f : 4f;

	/// <summary>
	/// The sight version is refreshed first so cache entries made stale by doors or obstacles are
	/// not reused. The leader is pinned in _perceptionLeader so every pair in the pass compares
	/// against the same leader.
	/// </summary>
	private void UpdatePerceptionLists(float dt)
	{
		var buffer = _perceptionBuffer;
		Snapshot(buffer);

		var party = _perceptionParty;
		party.Clear();
		foreach (var creature in buffer)
			if (IsPartyMember(creature)) party.Add(creature);

		RefreshSightVersion();
		_perceptionLeader = Leader;
		foreach (var creature in buffer)
		{
			// Dead non-player creatures neither perceive nor sweep, although others can still
			// perceive them.
			if (creature.IsDead && !creature.IsPC) continue;

			bool inParty = party.Contains(creature);

			(float sight, float hearing) = PerceptionRanges(creature);

			// Outsiders check every party member every frame, ignoring the sweep timer, when the
			// member is already known, force-updated, or within the larger of the two ranges.
			// Sweep then skips these party pairs so they are not evaluated twice.
			if (!inParty)
			{
				float range = Math.Max(sight, hearing);
				foreach (CreatureObject partner in party)
				{
					if (partner == creature) continue;
					if (creature.Perception.ContainsKey(partner.Id) || partner.ForceAlwaysUpdate
					    || Vector3.Distance(creature.Position, partner.Position) <= range)
						PerceivePair(creature, partner, false, sight, hearing);
				}
			}
			// The timer resets to the full interval instead of carrying over the overshoot. For
			// example, a 4 second creature with dt 0.5 sweeps every eight frames.
			creature.PerceptionTimer -= dt;
			if (creature.PerceptionTimer > 0) continue;
			creature.PerceptionTimer = PerceptionSweepInterval(creature);
			Sweep(creature, buffer, party, inParty, sight, hearing);
		}
		_perceptionLeader = null;
	}

	/// <summary>
	/// Non-party perceivers skip party members, which the per-frame loop already handled.
	/// Force-updated others, which PerceivePair always treats as in range, are prefiltered here by
	/// X-axis distance alone unless they are already known or both creatures are in the party.
	/// Everyone else goes straight to PerceivePair, which does its own distance check.
	/// </summary>
	private void Sweep(CreatureObject perceiver, List<CreatureObject> creatures, List<CreatureObject> party,
		bool inParty, float sight, float hearing)
	{
		float range = MathF.Max(sight, hearing);
		foreach (CreatureObject other in creatures)
		{
			if (other == perceiver) continue;
			bool bothInParty = party.Contains(other);
			if (!inParty & bothInParty) continue;
			if (other.ForceAlwaysUpdate && !(inParty & bothInParty)
			    && MathF.Abs(other.Position.X - perceiver.Position.X) > range
			    && !perceiver.Perception.ContainsKey(other.Id)) continue;
			PerceivePair(perceiver, other, inParty & bothInParty, sight, hearing);
		}
	}

	/// <summary>
	/// The new leader takes row 12 and a copy of the old leader's map, so it starts with what the
	/// old leader perceived. The old leader drops to row 11 and loses its map. Unless it is a dead
	/// non-player, it is swept at once, with the new leader pinned, so its own perception is
	/// rebuilt from nothing using its appearance-based ranges.
	/// </summary>
	internal void HandOverPerception(CreatureObject old, CreatureObject leader)
	{
		leader.PerceptionRow = 12;
		if (old == null || old == leader || old.Destroyed) return;
		leader.Perception.Clear();
		foreach ((uint id, PerceptionState state) in old.Perception) leader.Perception[id] = state;
		old.PerceptionRow = 11;
		old.Perception.Clear();
		if (old.IsDead && !old.IsPC) return;

		var creatures = _switchSweepBuffer;
		Snapshot(creatures);
		var party = _switchSweepParty;
		party.Clear();
		foreach (var creature in creatures)
			if (IsPartyMember(creature)) party.Add(creature);

		RefreshSightVersion();
		_perceptionLeader = leader;
		(float sight, float hearing) = PerceptionRanges(old);
		Sweep(old, creatures, party, party.Contains(old), sight, hearing);
		_perceptionLeader = null;
		creatures.Clear();
		party.Clear();
	}

	/// <summary>
	/// The reroll happens before any state is read. A change in the invisibility flag is written
	/// straight into a known entry, and a newly invisible target is removed from the perceiver's
	/// actions.
	/// </summary>
	private void PerceivePair(CreatureObject perceiver, CreatureObject other, bool bothInParty,
		float sight, float hearing)
	{
		RerollPerception(perceiver);
		bool known = perceiver.Perception.TryGetValue(other.Id, out PerceptionState was);
		bool invisible = InvisibleFlag(perceiver, other);
		if (known && was.Invisible != invisible)
		{
			was = was with { Invisible = invisible };
			perceiver.Perception[other.Id] = was;
			if (invisible) RemoveActionsTargeting(perceiver, other);
		}
		bool dispositionLost = false;

		bool seen, heard;
		if (bothInParty)
		{
			// Group members are always seen and heard.
			seen = heard = true;
			invisible = false;
		}
		else
		{
			// Clears those states when all of these hold: the perceiver is in one of the two
			// combat-like states and the Powers rule applies, and a non-stealthed target is
			// already perceived at a squared distance of at most 10 (about 3.16 units) with
			// reputation under 11.
			int state = perceiver.HighestState;
			bool combat = state == FeatsTutorial || state == FeatsTutorial + 1;
			if (combat && TslRules.Powers(Data) && known
			    && (was.Seen || was.Heard)
			    && !other.StealthMode
			    && Vector3.DistanceSquared(perceiver.Position, other.Position) <= 10f
			    && Factions.Reputation(this, perceiver, other) < 11)
				RemoveSetStates18And19(perceiver);

			float distance = Vector3.Distance(perceiver.Position, other.Position);
			// && binds tighter than ||. The pinned leader, or the current leader outside a pass,
			// always passes. Anyone else needs range (or a force update) and a clear line of
			// sight.
			bool withinSightRange = perceiver == (_perceptionLeader ?? Leader) || (distance <= MathF.Max(sight, hearing) || other.ForceAlwaysUpdate)
				    && PerceptionSight(perceiver, other);
			if (!known)
			{
				heard = Listen(perceiver, other, distance, hearing, invisible);
				seen = withinSightRange && Spot(perceiver, other, distance, sight, invisible, true);
			}
			else if (!withinSightRange)
			{
				// Outside sight range the pair is evaluated as listen only.
				seen = false;
				heard = Listen(perceiver, other, distance, hearing, invisible);
				// Leaving sight range is a change when the target had been seen or is no longer
				// heard. A target that was heard only and is still heard stays as it was.
				dispositionLost = was.Seen || !heard;
			}
			else
			{
				// A seen target stays seen and keeps its heard flag without a new roll; an unseen
				// one rolls both. Hearing is lost here only through silence or invisibility,
				// because a failed listen alone does not set dispositionLost, and Perceive applies
				// losses only when it is set.
				if (was.Seen)
				{
					seen = true;
					heard = was.Heard;
				}
				else
				{
					heard = Listen(perceiver, other, distance, hearing, invisible);
					seen = Spot(perceiver, other, distance, sight, invisible, true);
				}
				if (was.Seen && invisible)
				{
					seen = false;
					dispositionLost = true;
				}
				if (was.Heard && other.Silenced)
				{
					heard = false;
					dispositionLost = true;
				}
				if (invisible)
					if (was.Seen || was.Heard) dispositionLost = true;
			}
		}
		Perceive(perceiver, other, known, was, seen, heard, invisible, dispositionLost);
	}

	/// <summary>
	/// Entries are keyed by the ordered pair, so A-to-B and B-to-A are traced and cached
	/// separately.
	/// </summary>
	private bool PerceptionSight(CreatureObject from, CreatureObject to)
	{
		var key = (from.Id, to.Id);
		if (_sightCache.TryGetValue(key, out var cached) && cached.From == from.Position
		    && cached.To == to.Position && cached.DoorVersion == _doorVersion)
			return cached.Clear;
		bool clear = LineOfSight(from, to);
		_sightCache[key] = new(from.Position, to.Position, _doorVersion, clear);
		return clear;
	}

	internal void ObstaclesChanged() => _objectsVersion++;

	/// <summary>
	/// Compares the summed door state versions and the obstacle version with the last values seen.
	/// Any difference bumps _doorVersion, which invalidates every sight and listen-wall cache entry
	/// at once.
	/// </summary>
	private void RefreshSightVersion()
	{
		long doorState = DoorStateVersion();
		long obstacles = ObstacleVersion;
		if (doorState == _lastDoorState && obstacles == _lastObstacles) return;
		_lastDoorState = doorState;
		_lastObstacles = obstacles;
		_doorVersion++;
	}

	/// <summary>
	/// Sums StateVersion over every door and scans all objects on each call; it runs once per
	/// perception pass.
	/// </summary>
	public long DoorStateVersion()
	{
		long total = 0;
		foreach (GameObject obj in _objects.Values)
			if (obj is DoorObject door) total += door.StateVersion;
		return total;
	}

	/// <summary>
	/// In combat, creatures other than the leader use row FeatsTutorial. Row 11 maps through the
	/// appearance table's perceptiondist column, cached per appearance, with 11 as the fallback.
	/// Each range row is cached as well, and a missing primary or secondary value defaults to 20
	/// for sight or hearing.
	/// </summary>
	private (float sight, float hearing) PerceptionRanges(CreatureObject creature)
	{
		int row = creature.PerceptionRow;
		if (creature.InCombat && creature != Leader)
		{
			row = FeatsTutorial;
		}
		// Row 11 resolves to a row by appearance.
		else if (row == 11)
		{
			if (!_perceptionDistances.TryGetValue(creature.AppearanceType, out row))
				_perceptionDistances[creature.AppearanceType] = row =
					Data.Get2DA("appearance").GetInt(creature.AppearanceType, "perceptiondist") ?? 11;
		}
		if (_perceptionRanges.TryGetValue(row, out var cached)) return cached;

		TwoDATable ranges = Data.Get2DA("ranges");
		(float, float) computed = (ranges.GetFloat(row, "primaryrange") ?? 20f, ranges.GetFloat(row, "secondaryrange") ?? 20f);
		return _perceptionRanges[row] = computed;
	}

	/// <summary>
	/// A new entry is stored only if it is perceived, and its heard and seen notices are queued in
	/// that order. For a known entry, losses are applied only when change is set, and an entry that
	/// loses both is removed unless it is flagged invisible. Gains are applied either way, each
	/// queuing a notice, and the map is written only when the state differs.
	/// </summary>
	private void Perceive(CreatureObject perceiver, CreatureObject other, bool known,
		PerceptionState was, bool seen, bool heard, bool invisible, bool change)
	{
		if (!known)
		{
			if (!seen && !heard) return;
			perceiver.Perception[other.Id] = new PerceptionState(seen, heard, invisible);
			if (heard)
				QueueNotice(perceiver, other, false, true, false, false);
			if (seen)
			{
				QueueNotice(perceiver, other, true, false, false, false);
				ArmStealthXpLoss(perceiver, other, _perceptionLeader ?? Leader);
			}
			return;
		}
		PerceptionState now = was;
		if (change)
		{
			if (now.Heard && !heard) QueueNotice(perceiver, other, false, false, false, true);
			if (now.Seen && !seen)
			{
				// KeepLostTarget receives the stored invisibility flag before the lost-sight
				// notice is queued.
				KeepLostTarget(perceiver, other, now.Invisible);
				QueueNotice(perceiver, other, false, false, true, false);
			}
			now = now with { Seen = seen, Heard = heard };
			if (!seen && !heard && !now.Invisible)
			{
				perceiver.Perception.Remove(other.Id);
				return;
			}
		}
		if (seen && !now.Seen)
		{
			now = now with { Seen = true };
			QueueNotice(perceiver, other, true, false, false, false);
			ArmStealthXpLoss(perceiver, other, _perceptionLeader ?? Leader);
		}
		if (heard && !now.Heard)
		{
			now = now with { Heard = true };
			QueueNotice(perceiver, other, false, true, false, false);
		}
		if (now != was) perceiver.Perception[other.Id] = now;
	}

	internal event Action<CreatureObject, EventContext> PerceptionNoticePosted;

	/// <summary>
	/// Volume sets the radius: 1 is 3 units, 2 is SurrenderRange, 3 is 35, and anything else is
	/// 1000. A creature speaker must be heard by the listener, and at volume 3 an unseen speaker
	/// must be closer than 10 units (100 squared). Non-creature speakers reach any listener within
	/// that listener's hearing range.
	/// </summary>
	public void SpeakString(GameObject speaker, string text, int volume)
	{
		(float range, bool limitUnseen) = volume switch
		{
			1 => (3f, false),
			2 => (SurrenderRange, false),
			3 => (35f, true),
			4 => (1000f, false),
			_ => (1000f, false),
		};

		// Iterates a copy of the creature list.
		foreach (CreatureObject listener in Objects.OfType<CreatureObject>().ToList())
		{
			if (listener == speaker || listener.Destroyed || listener.IsDead || !listener.Listening) continue;
			float distanceSquared = Vector3.DistanceSquared(listener.Position, speaker.Position);
			if (distanceSquared > range * range) continue;

			if (speaker is CreatureObject)
			{
				if (!listener.Perception.TryGetValue(speaker.Id, out PerceptionState state) || !state.Heard) continue;
				if (limitUnseen && !state.Seen && distanceSquared >= 100f) continue;
			}
			else
			{
				float hearing = PerceptionRanges(listener).hearing;
				if (distanceSquared > hearing * hearing) continue;
			}

			if (MatchListenPattern(listener, text) is not int pattern) continue;
			var context = new EventContext { LastSpeaker = speaker.Id, ListenPatternNumber = pattern };
			// The dialogue script runs after a zero delay rather than inline, and the listener is
			// checked again for destruction when it fires.
			After(0f, () =>
			{
				if (listener.Destroyed) return;
				listener.DialogLastSpeaker = speaker.Id;
				listener.DialogListenPattern = pattern;
				if (TslPartyStyles.Active(Data) && PartyStyles.BeforeEvent(listener, "ScriptDialogue", context))
				{
					PartyStyles.RunTaken(listener, () => RunScript(DialogueScriptOf(listener), listener.Id, context));
					return;
				}
				RunScript(DialogueScriptOf(listener), listener.Id, context);
			});
		}
	}

	/// <summary>
	/// Patterns are tried in stored order and the first match wins; null means no pattern matched,
	/// and the listener is skipped.
	/// </summary>
	private static int? MatchListenPattern(CreatureObject listener, string text)
	{
		foreach ((int number, string pattern) in listener.ListenPatterns)
			if (ListenPattern.Matches(pattern, text)) return number;
		return null;
	}

	public float ComputeSoundObstruction(Vector3 source, Vector3 listener)
		=> Walkmesh != null ? SoundObstruction.Compute(source, listener, SoundSegment) : 0f;

	public SoundBlock? SoundSegment(Vector3 from, Vector3 to, uint ignore)
		=> TraceLine(from, to, ignore, 0, false);

	/// <summary>
	/// Door and placeable obstacles are checked before room walls and win when hit. With retest, a
	/// door that does not block sight is traced again with that door ignored. Room walls count only
	/// materials that BlocksSight marks, and a wall hit carries object 0. Null means nothing
	/// blocked the segment.
	/// </summary>
	public SoundBlock? TraceLine(Vector3 from, Vector3 to, uint ignore1, uint ignore2, bool retest)
	{
		AreaWalkmesh walkmesh = Walkmesh;
		if (walkmesh == null) return null;

		var obstacles = SoundObstacles();
		SoundBlock? block = TraceObstacles(walkmesh, obstacles, from, to, ignore1, ignore2, 0);
		if (retest && block is { Kind: SoundBlockerKind.Door } door && Get(door.Object) is DoorObject { BlocksSight: false })
			block = TraceObstacles(walkmesh, obstacles, from, to, ignore1, ignore2, door.Object);
		if (block != null) return block;

		if (!walkmesh.TraceRoomWall(from, to, _blocksSight ??= BlocksSight, out Vector3 point)) return null;
		return new SoundBlock(SoundBlockerKind.Wall, 0, point);
	}

	/// <summary>
	/// Walks every obstacle and keeps the last hit in sorted order, not the one nearest to from; up
	/// to three ids are excluded.
	/// </summary>
	private static SoundBlock? TraceObstacles(AreaWalkmesh walkmesh, List<(int, GameObject, int, SoundBlockerKind)> obstacles,
		Vector3 from, Vector3 to, uint ignore1, uint ignore2, uint ignore3)
	{
		SoundBlock? block = null;
		for (int i = 0; i < obstacles.Count; i++)
		{
			(_, GameObject obj, int footprint, SoundBlockerKind kind) = obstacles[i];
			if (obj.Id == ignore1 || obj.Id == ignore2 || obj.Id == ignore3) continue;
			if (walkmesh.TraceObject(footprint, from, to) is Vector3 hit)
				block = new SoundBlock(kind, obj.Id, hit);
		}
		return block;
	}

	/// <summary>
	/// Uses an eye height of 1.5 at both ends. Both objects are excluded so they don't block
	/// themselves, and door retest is on.
	/// </summary>
	public bool WalkmeshLineOfSight(GameObject from, GameObject to)
	{
		Vector3 eye = new(0f, 0f, 1.5f);
		return TraceLine(from.Position + eye, to.Position + eye, from.Id, to.Id, true) == null;
	}

	public long ObstacleVersion => _objectsVersion + (Walkmesh?.ObjectsVersion ?? 0);

	/// <summary>
	/// Rebuilt only when the obstacle version or the walkmesh changes. A door contributes whichever
	/// of its closed, first open or second open footprints is enabled first. Doors are sorted by
	/// their smallest non-negative footprint index, so a door's place in the list stays the same as
	/// it opens or closes. Placeables use their own footprint.
	/// </summary>
	private List<(int, GameObject, int, SoundBlockerKind)> SoundObstacles()
	{
		long version = ObstacleVersion;
		if (version == _soundObstaclesVersion && Walkmesh == _soundObstaclesWalkmesh) return _soundObstacles;

		_soundObstaclesVersion = version;
		_soundObstaclesWalkmesh = Walkmesh;
		var obstacles = _soundObstacles;
		obstacles.Clear();
		AreaWalkmesh walkmesh = Walkmesh;
		foreach (GameObject obj in Objects)
		{
			if (obj is DoorObject door)
			{
				DoorWalkmeshes footprints = door.Footprints;
				if (footprints is null) continue;
				int active = walkmesh.IsEnabled(footprints.Closed) ? footprints.Closed
					: walkmesh.IsEnabled(footprints.Open1) ? footprints.Open1
					: walkmesh.IsEnabled(footprints.Open2) ? footprints.Open2 : -1;
				int order = int.MaxValue;
				if (footprints.Closed >= 0) order = Math.Min(order, footprints.Closed);
				if (footprints.Open1 >= 0) order = Math.Min(order, footprints.Open1);
				if (footprints.Open2 >= 0) order = Math.Min(order, footprints.Open2);
				if (active < 0) continue;
				obstacles.Add((order, door, active, SoundBlockerKind.Door));
			}
			else if (obj is PlaceableObject placeable && placeable.Footprint >= 0
			         && walkmesh.IsEnabled(placeable.Footprint))
			{
				obstacles.Add((placeable.Footprint, placeable, placeable.Footprint, SoundBlockerKind.Placeable));
			}
		}
		obstacles.Sort((a, b) => a.Item1.CompareTo(b.Item1));
		return obstacles;
	}

	/// <summary>
	/// The table is loaded once, and a row blocks sight when its lineofsight column is exactly 1.
	/// Without a surfacemat table no material blocks, and negative or out-of-range materials never
	/// block.
	/// </summary>
	private bool BlocksSight(int material)
	{
		if (_lineOfSightMaterials == null)
		{
			if (!Data.Resources.Contains(new ResourceId("surfacemat", ResourceType.TwoDA)))
			{
				_lineOfSightMaterials = Array.Empty<bool>();
			}
			else
			{
				TwoDATable table = Data.Get2DA("surfacemat");
				_lineOfSightMaterials = Enumerable.Range(0, table.RowCount)
					.Select(row => table.GetInt(row, "lineofsight").GetValueOrDefault() == 1)
					.ToArray();
			}
		}
		return material >= 0 && material < _lineOfSightMaterials.Length && _lineOfSightMaterials[material];
	}

	public event Action<CreatureObject, bool, bool> StealthModeChanged;

	public static bool InStealthMode(CreatureObject creature)
		=> creature.StealthMode;

	/// <summary>
	/// Does nothing when the mode is unchanged, so the event fires only on real transitions.
	/// MovementStamp is bumped and innate stealth effects are rebuilt, then visuals and listeners
	/// are updated in that order.
	/// </summary>
	public void SetStealthMode(CreatureObject creature, bool on, bool quiet = false)
	{
		if (creature.StealthMode == on) return;

		creature.StealthMode = on;
		creature.StealthQuiet = quiet;
		creature.MovementStamp++;
		UpdateStealthEffects(creature);
		if (Trace) Log($"[trace] {Time:0.00}s stealth of {creature}: {(on ? "on" : "off")}{(quiet ? " (quiet)" : "")}");

		ApplyStealthVisuals(creature, on, quiet);

		StealthModeChanged?.Invoke(creature, on, quiet);
	}

	/// <summary>
	/// Walks backwards so removals don't shift entries not yet visited. The count guard skips
	/// indices left past the end if one removal took out more than one effect. Innate ghost effects
	/// other than slow-stealth ones are removed, as are innate group overlays the creature created;
	/// a fresh innate ghost is then added while stealth is on.
	/// </summary>
	private void UpdateStealthEffects(CreatureObject creature)
	{
		for (int i = creature.Effects.Count - 1; i >= 0; i--)
		{
			if (i >= creature.Effects.Count) continue;
			Effect effect = creature.Effects[i];
			if (effect.DurationType != EffectDuration.Innate) continue;
			if ((effect.Type == EffectType.CutsceneGhost && !HasteSlowEffect.IsSlowStealth(effect))
			    || (effect.Type == EffectType.GroupOverlay && effect.Creator == creature.Id))
				RemoveEffect(creature, effect.Id);
		}
		if (!creature.StealthMode) return;

		Effect stealth = new(EffectType.CutsceneGhost) { Creator = creature.Id, Exposed = false };
		stealth.Ints[0] = 1;
		ApplyEffect(creature, stealth, EffectDuration.Innate, 0f, false);
	}

	private static bool ApplyStealthEffect(GameObject target)
	{
		if (target is not CreatureObject creature) return true;
		if (creature.Plot) return false;		// plot creatures cannot be made invisible
		creature.StealthEffectActive = true;
		return true;
	}

	/// <summary>
	/// The flag stays set while any ghost effect of any duration remains.
	/// </summary>
	private static void RemoveStealthEffect(CreatureObject creature)
	{
		bool remaining = false;
		foreach (Effect effect in creature.Effects)
			remaining |= effect.Type == EffectType.CutsceneGhost;
		creature.StealthEffectActive = remaining;
	}

	public void EndStealth(CreatureObject creature, bool quiet = false)
	{
		if (creature.StealthMode) SetStealthMode(creature, false, quiet);
	}

	/// <summary>
	/// Turning stealth off is allowed whenever the creature can use the skill. Turning it on is
	/// refused during a conversation and in combat, where only the leader gets feedback.
	/// </summary>
	public void ToggleStealthActivity(CreatureObject creature)
	{
		if (creature.IsDead || IsDowned(creature) || !CharacterRules.HasSkill(this, creature, Skill.Stealth)) return;
		if (creature.StealthMode) { SetStealthMode(creature, false); return; }

		if (creature.InCombat)
		{
			if (creature == Leader) Feedback(Data.Tlk.GetString(1452), false);
			return;
		}
		if (InConversation(creature)) return;
		SetStealthMode(creature, true, false);
	}
}
