/*
 * Builds the contextual action wheel for whatever object the party leader has in focus. First the
 * focus object's runtime type, plus a hostile flag the caller computes, is sorted into a HUD kind
 * and a memory category. Then rule checks read the world (restrict mode, skills, keys, scripts,
 * reputation) to decide which actions to offer. DefaultEntries fills a caller-owned list with
 * DefaultActionEntry values in display order. Each entry then supplies its own type number, icon
 * and string reference from its kind.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// One offered action. Every derived property below switches on Kind alone, except StrRef, which
/// also reads Search. Usable and Reason mark an entry that is shown but disabled.
/// </summary>
public readonly record struct DefaultActionEntry(
	DefaultActionKind Kind,
	bool Usable   = true,
	int  Reason   = 0,
	bool Search   = false)
{
	/// <summary>
	/// Kinds not named here, such as OpenPlaceable, UsePlaceable and RecoverMine, all take the last
	/// arm's value.
	/// </summary>
	public int Type => Kind switch
	{
		DefaultActionKind.Dialog         => 1002,
		DefaultActionKind.Attack         => 1003,
		DefaultActionKind.OpenDoor       => 1010,
		DefaultActionKind.Bash           => 1013,
		DefaultActionKind.DisableMine    => 1012,
		DefaultActionKind.RecoverMine    => 1026,
		_                                => 1015,
	};

	/// <summary>
	/// Attack and Bash share one icon. Any kind not named, RecoverMine included, gets the
	/// recover-mine icon.
	/// </summary>
	public string Icon => Kind switch
	{
		DefaultActionKind.Dialog         => "i_dialog",
		DefaultActionKind.Attack         => "i_attack",
		DefaultActionKind.Bash           => "i_attack",
		DefaultActionKind.OpenDoor       => "i_opendoor",
		DefaultActionKind.OpenPlaceable  => "i_openplace",
		DefaultActionKind.UsePlaceable   => "i_useplace",
		DefaultActionKind.DisableMine    => "i_disablemine",
		_                                => "i_recovermine",
	};

	/// <summary>
	/// OpenPlaceable with Search set picks a different string than without it. OpenDoor shares the
	/// non-search string.
	/// </summary>
	public uint StrRef => Kind switch
	{
		DefaultActionKind.Dialog         => 371u,
		DefaultActionKind.Attack         => 375u,
		DefaultActionKind.OpenPlaceable  => Search ? 48182u : 365u,
		DefaultActionKind.OpenDoor       => 365u,
		DefaultActionKind.Bash           => 368u,
		DefaultActionKind.UsePlaceable   => 366u,
		DefaultActionKind.DisableMine    => 370u,
		_                                => 1531u,
	};

	/// <summary>
	/// Resolves StrRef through PelbeniaStrings for the given game, passing the caller's tlk lookup
	/// along.
	/// </summary>
	public string Label(GameKind game, System.Func<uint, string?> tlk) => PelbeniaStrings.Get(game, StrRef, tlk);

	/// <summary>
	/// Attack, Bash and the two mine kinds are excluded, so they return false.
	/// </summary>
	public bool RunsAsDefaultAction => Kind is DefaultActionKind.Dialog
	                                        or DefaultActionKind.OpenDoor
	                                        or DefaultActionKind.OpenPlaceable
	                                        or DefaultActionKind.UsePlaceable;
}

/// <summary>
/// Pure rules for the contextual action wheel: how a target maps onto the hud res sheets, and
/// which boxes are offered for it. No engine types; GUI shells feed these from the live world.
/// </summary>
public static class TargetBoxes
{
	public const int BashTutorialRow  = 33;
	/// <summary>
	/// Written lock DCs at or above this go through SecurityCanOpen's extra difficulty check.
	/// </summary>
	public const int UnpickableLockDC = 100;

	private const int PcDeadReason = 6;

	/// <summary>
	/// Compared with Kind, this is coarser: friendly creatures and non-inventory placeables both
	/// become Other, while null and unrecognised types become None.
	/// </summary>
	public static TargetMemoryCategory MemoryCategory(GameObject? focus, bool hostile) => focus switch
	{
		TriggerObject                                       => TargetMemoryCategory.Mine,
		DoorObject                                          => TargetMemoryCategory.DoorOrContainer,
		PlaceableObject p                                   =>
			p.Template.HasInventory ? TargetMemoryCategory.DoorOrContainer : TargetMemoryCategory.Other,
		CreatureObject                                      =>
			hostile ? TargetMemoryCategory.Hostile : TargetMemoryCategory.Other,
		_                                                   => TargetMemoryCategory.None,
	};

	public static HudTargetKind Kind(GameObject? focus, bool hostile) => focus switch
	{
		null                       => HudTargetKind.None,
		TriggerObject              => HudTargetKind.Mine,
		DoorObject                 => HudTargetKind.Door,
		PlaceableObject p          => p.Template.HasInventory ? HudTargetKind.Container : HudTargetKind.Placeable,
		CreatureObject             => hostile ? HudTargetKind.Hostile : HudTargetKind.Creature,
		_                          => HudTargetKind.Other,
	};

	/// <summary>
	/// Both mine actions need an intact trap and the Demolitions skill. Only disabling also
	/// requires the trap to be hostile to the player.
	/// </summary>
	public static bool OffersMineAction(GameWorld world, TriggerObject trap, CreatureObject leader, bool recover) =>
		trap.IsTrap && !trap.Destroyed && CharacterRules.HasSkill(world, leader, Skill.Demolitions) &&
		(recover || trap.TrapHostileToPlayer);

	/// <summary>
	/// Same door and container conditions that DefaultEntries uses when it adds Bash.
	/// </summary>
	public static bool OffersBash(GameWorld world, GameObject target) => target switch
	{
		DoorObject door   => !door.IsOpen && !door.Template.Static && !door.Plot && !world.InRestrictMode &&
		                     door.Locked,
		PlaceableObject p => !p.Plot && !world.InRestrictMode && p.Locked,
		_                 => false,
	};

	/// <summary>
	/// A placeable whose key is required still qualifies if it has an OnFailToOpen script. A door
	/// does not qualify when its key is required.
	/// </summary>
	public static bool OffersSecurity(GameWorld world, GameObject target, CreatureObject leader) => target switch
	{
		DoorObject door       => door.Locked && !door.Template.KeyRequired &&
		                         SecurityCanOpen(door, door.Template.OpenLockDC) &&
		                         CharacterRules.HasSkill(world, leader, Skill.Security),
		PlaceableObject placed => placed.Template.HasInventory && placed.Locked &&
		                          (!placed.Template.KeyRequired || placed.Script("OnFailToOpen") != null) &&
		                          SecurityCanOpen(placed, placed.Template.OpenLockDC) &&
		                          CharacterRules.HasSkill(world, leader, Skill.Security),
		_                      => false,
	};

	/// <summary>
	/// Example: written DC 40 returns true at once. Written DC 100 returns true only if
	/// OpenLockDiff is 0 to 3, so a diff of 5 gives false.
	/// </summary>
	private static bool SecurityCanOpen(SituatedObject lockObject, int writtenDC)
	{
		if (writtenDC < UnpickableLockDC)
		{
			return true;
		}

		var difficulty = lockObject.OpenLockDiff;
		return difficulty >= 0 && difficulty <= 3;
	}

	public static LockedOpen LockedOpenFor(GameWorld world, GameObject target, CreatureObject? leader)
	{
		// Targets other than doors and placeables count as unlocked, so they get NotLocked.
		var (locked, needed) = target switch
		{
			DoorObject door       => (door.Locked, door.Template.KeyName),
			PlaceableObject placed => (placed.Locked, placed.Template.KeyName),
			_                      => (false, ""),
		};

		if (!locked)
		{
			return LockedOpen.NotLocked;
		}

		// A null leader skips the key check and falls through to the script test.
		if (leader != null && world.CarriesKey(leader, needed))
		{
			return LockedOpen.Key;
		}

		// A placeable counts as scripted only when it is useable and has OnUsed. Every other
		// target needs OnFailToOpen.
		var scripted = target is PlaceableObject placeable
			? placeable.Template.Useable && placeable.Script("OnUsed") != null
			: target.Script("OnFailToOpen") != null;
		return scripted ? LockedOpen.Script : LockedOpen.Nothing;
	}

	public static bool OffersHostileActions(GameWorld world) => !world.InRestrictMode;

	/// <summary>
	/// A reputation of exactly 10 still qualifies, since the bound is inclusive.
	/// </summary>
	public static bool OffersPlaceablePowers(GameWorld world, PlaceableObject placeable, CreatureObject leader) =>
		!placeable.Template.HasInventory && placeable.HostileAppearance &&
		Factions.Reputation(world, placeable, leader) <= 10;

	/// <summary>
	/// Items follow exactly the same rule as powers.
	/// </summary>
	public static bool OffersPlaceableItems(GameWorld world, PlaceableObject placeable, CreatureObject leader) =>
		OffersPlaceablePowers(world, placeable, leader);

	/// <summary>
	/// Creature hostility comes from the caller's flag rather than being recomputed here.
	/// </summary>
	public static bool OffersForcePowers(GameWorld world, GameObject target, CreatureObject leader, bool hostileCreature) =>
		target switch
		{
			CreatureObject    => hostileCreature && OffersHostileActions(world),
			PlaceableObject p => OffersPlaceablePowers(world, p, leader),
			_                 => false,
		};

	/// <summary>
	/// The actions offered in the right half of the contextual focus box, in display order.
	/// </summary>
	public static void DefaultEntries(
		GameWorld world,
		CreatureObject leader,
		GameObject? target,
		bool hostileFocus,
		List<DefaultActionEntry> into)
	{
		// Clearing first lets the caller reuse one list buffer across calls.
		into.Clear();
		switch (target)
		{
			case CreatureObject:
				// A hostile creature in restrict mode gets no entries at all.
				if (!hostileFocus)
				{
					into.Add(new DefaultActionEntry(DefaultActionKind.Dialog));
				}
				else if (OffersHostileActions(world))
				{
					into.Add(new DefaultActionEntry(DefaultActionKind.Attack));
				}

				break;

			case DoorObject door:
				// Open or static doors produce an empty list.
				if (!door.IsOpen && !door.Template.Static)
				{
					into.Add(new DefaultActionEntry(DefaultActionKind.OpenDoor));
					if (!door.Plot && !world.InRestrictMode && door.Locked)
					{
						into.Add(new DefaultActionEntry(DefaultActionKind.Bash));
					}
				}

				break;

			case PlaceableObject placeable:
				if (placeable.Template.HasInventory)
				{
					if (placeable.Template.Useable)
					{
						// With a dead leader the entry is still listed but disabled, carrying
						// PcDeadReason. Search is passed in both cases so the label matches the
						// placeable's appearance.
						into.Add(leader.IsDead
							? new DefaultActionEntry(DefaultActionKind.OpenPlaceable, Usable: false,
							                         Reason: PcDeadReason, Search: placeable.SearchAppearance)
							: new DefaultActionEntry(DefaultActionKind.OpenPlaceable,
							                         Search: placeable.SearchAppearance));
					}

					if (!placeable.Plot && !world.InRestrictMode && placeable.Locked)
					{
						into.Add(new DefaultActionEntry(DefaultActionKind.Bash));
					}
				}
				else
				{
					// Corpses are never given the Use entry.
					if (placeable is { Template.Useable: true, IsCorpse: false })
					{
						into.Add(new DefaultActionEntry(DefaultActionKind.UsePlaceable));
					}

					// Placeables without inventory get Bash whenever they are neither plot nor in
					// restrict mode.
					if (!placeable.Plot && !world.InRestrictMode)
					{
						into.Add(new DefaultActionEntry(DefaultActionKind.Bash));
					}
				}

				break;

			// Non-trap triggers match no case and leave the list empty. A trap can show both
			// entries, disable first.
			case TriggerObject trap when trap.IsTrap:
				if (OffersMineAction(world, trap, leader, recover: false))
				{
					into.Add(new DefaultActionEntry(DefaultActionKind.DisableMine));
				}

				if (OffersMineAction(world, trap, leader, recover: true))
				{
					into.Add(new DefaultActionEntry(DefaultActionKind.RecoverMine));
				}

				break;
		}
	}
}
