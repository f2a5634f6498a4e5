/*
 * Registers the console's party command group. Each entry chains a help text, argument
 * descriptions, expected answers and sources, then a Runs action (and for gold, components and
 * chemicals a Reads query) that works on c.World, its party tables or the leader. Arguments are
 * read by position: c.Slot for slots, c.Int and c.Float for numbers, c.Has and c.Count to test
 * whether optional ones were given. Answers are one line; refusals come back as messages, while
 * add and gather throw ConsoleException. The root sets MembersCheat, which next and stealth
 * override with NoCheat and influence overrides with CheatsWhen (only when a value is given).
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Scripting;
using VMath = System.Numerics;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole {
	/// <summary>
	/// Each Member call names the root "party" and builds on the value it returns, so every builder
	/// call in a chain applies to that one member.
	/// </summary>
	private static void Party(ConsoleRegistry r) {
		r.Root("party", "the party table: slots, members, leader, party XP, gold and items",
			"world.md, party-inventory.md").MembersCheat = true;
		r.Member("party", "add", "SLOT [TEMPLATE]",
				"makes the NPC available in the slot (AddAvailableNPCByTemplate: the party table's entry, the template's items and gold absorbed into the party, its joining XP), then spawns it beside the leader and adds it to the party (SpawnAvailableNPC + AddPartyMember), as a recruiting script does. A slot already available keeps its own NPC (TEMPLATE is then ignored, as AddAvailableNPCByTemplate refuses it). With no TEMPLATE and the slot not available, the slot's usual party template: p_ + the slot's NPC_* name where the install has that UTC (p_carth, p_mission, TSL p_atton ...), with the names that differ per game (GameKind) mapped: K1 bastila p_bastilla, canderous p_cand; TSL canderous p_mand")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar)")
			.Arg("TEMPLATE", "the NPC's template", "the slot's available template, else its usual party template")
			.Answers("`NAME joined in slot N` (`(template T)` when the usual template was used), `slot N is already in the party`, `the party is full`, `can't spawn 'TEMPLATE'`, or `slot N isn't available and has no usual template`")
			.Cites("party-inventory.md 5, world.md, console-audit.md 5")
			.Runs(c => {
				// Picks a template in a fixed order: an explicit TEMPLATE, then the available
				// slot's own template, then the slot's usual party template; if none applies the
				// command fails.
				var slot = c.Slot(0);
				// An explicit TEMPLATE goes straight to AddParty, even when the slot is already
				// available.
				if (c.Has(1)) return DebugCommands.AddParty(c.World, slot, c.Arg(1));
				// An available slot reuses its stored TemplateResRef, so the answer carries no
				// "(template …)" suffix.
				if (c.World.Party.Available.TryGetValue(slot, out var avail))
					return DebugCommands.AddParty(c.World, slot, avail.TemplateResRef);
				// For example, `party.add 2` on a slot that isn't available takes
				// UsualPartyTemplate's answer and appends " (template T)". A null result becomes a
				// console error that spells out the full form to type.
				var template = UsualPartyTemplate(c.World, slot)
					?? throw new ConsoleException($"slot {slot} isn't available and has no usual template: party.add {slot} TEMPLATE");
				return DebugCommands.AddParty(c.World, slot, template) + " (template " + template + ")";
			});
		// Slot(0) is parsed a second time for the answer. RemovePartyMember's bool chooses between
		// the two messages.
		r.Member("party", "remove", "SLOT",
				"RemoveFromParty: the member leaves the party and stays in the area (room for party.add)")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar)")
			.Answers("`slot N left the party`, or `not in the party`")
			.Runs(c => c.World.RemovePartyMember(c.Slot(0)) ? $"slot {c.Slot(0)} left the party" : "not in the party");
		// On success the answer prints World.Leader, read after SetPartyLeader has made the
		// change.
		r.Member("party", "leader", "SLOT",
				"SetPartyLeader: the member in SLOT leads")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar); -1 the player")
			.Answers("`leader: TAG`, or `not in the party`")
			.Cites("world.md \"Leader down\"")
			.Runs(c => c.World.SetPartyLeader(c.Slot(0)) ? $"leader: {c.World.Leader}" : "not in the party");
		// ChangeCharacter returns false when no other member can take control, and the leader
		// stays unchanged.
		r.Member("party", "next", "", "control to the next standing party member, as the ChangeChar key (Tab) does")
			.Answers("`leader: TAG`, or `nobody else stands`")
			.NoCheat()
			.Cites("world.md \"Leader down\"")
			.Runs(c => c.World.ChangeCharacter() ? $"leader: {c.World.Leader}" : "nobody else stands");
		// The bool from RemoveAvailableNpc separates a real change from a slot that was already
		// unavailable.
		r.Member("party", "unavailable", "SLOT",
			"RemoveAvailableNPC as a script calls it: K1 clears the slot's avail flag and nothing else (research/save-load.md \"A member whose avail flag is clear\"); TSL's handler isn't read, so its member leaves too")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar)")
			.Answers("`slot N no longer available`, or `already not available`")
			.Runs(c => c.World.RemoveAvailableNpc(c.Slot(0)) ? $"slot {c.Slot(0)} no longer available" : "already not available");
		// A false result from MakeNpcAvailable covers both refusal causes, so the answer can't
		// tell them apart.
		r.Member("party", "available", "SLOT TEMPLATE",
				"AddAvailableNPCByTemplate: the NPC can join, not in the party")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar)")
			.Arg("TEMPLATE", "the NPC's template")
			.Answers("`slot N available: TEMPLATE`, or `refused (slot out of range or taken)`")
			.Runs(c => c.World.MakeNpcAvailable(c.Slot(0), c.Arg(1))
				? $"slot {c.Slot(0)} available: {c.Arg(1)}" : "refused (slot out of range or taken)");
		r.Member("party", "puppet", "SLOT [PUP] [TEMPLATE]",
				"TSL: the member in SLOT gets a puppet as 231TEL's a_baodur_join gives Bao-Dur his remote: AddAvailablePUPByTemplate(PUP, TEMPLATE) unless the slot is available, AssignPUP(PUP, SLOT), then the member leaves and rejoins the party (RemovePartyMember, AddPartyMember), which spawns the puppet beside it")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar); a member of the party (party.add it first)")
			.Arg("PUP", "the puppet slot, 0..2", "0")
			.Arg("TEMPLATE", "the puppet's template", "p_remote")
			.Answers("`puppet N: TAG follows OWNER`, or why not (`TSL only`, `slot N isn't in the party`, `PUP slot N refused`, `the puppet didn't spawn`)")
			.Cites("research/puppets.md 3.1, 5 \"Joining\"")
			.Runs(c => {
				// The game check runs before any argument is parsed, so K1 answers "TSL only"
				// whatever the arguments are.
				if (!c.World.IsTsl) return "TSL only";
				var slot = c.Slot(0);
				var pup = c.Int(1, 0);
				// The template is taken only when a third argument exists; otherwise it is
				// "p_remote".
				var template = c.Count > 2 ? c.Arg(2) : "p_remote";
				// PartyCreature gives null for a slot that has no member in the party, and that
				// stops the command before any PUP call.
				var owner = c.World.PartyCreature(slot);
				if (owner == null) return $"slot {slot} isn't in the party";
				// Short-circuit order: AddAvailablePupByTemplate runs only when the PUP slot isn't
				// available yet, and AssignPup only once availability holds. Either failure gives
				// the same refusal.
				if (!(c.World.IsPupAvailable(pup) || c.World.AddAvailablePupByTemplate(pup, template))
					|| !c.World.AssignPup(pup, slot)) return $"PUP slot {pup} refused";
				// The member leaves and rejoins with the same creature object captured above. The
				// rejoin is what spawns the puppet, as the help text describes.
				c.World.RemovePartyMember(slot);
				c.World.AddPartyMember(slot, owner);
				// PupObject is looked up after the rejoin; null there means no puppet spawned.
				var pup_ = c.World.PupObject(pup);
				return pup_ != null ? $"puppet {pup}: {pup_.Tag} follows {owner.Tag}" : "the puppet didn't spawn";
			});
		r.Member("party", "selectable", "SLOT 0|1", "SetNPCSelectability")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar)")
			.Arg("0|1", "whether the party selection screen offers it")
			.Answers("`slot N selectable B`, or `not available`")
			.Runs(c => {
				// Only available slots have an entry, so selectability can't be set on a slot
				// before party.available or party.add.
				if (!c.World.Party.Available.TryGetValue(c.Slot(0), out var entry))
					return "not available";
				// Any nonzero integer counts as selectable, so "2" sets it the same way "1" does.
				entry.Selectable = c.Int(1) != 0;
				return $"slot {c.Slot(0)} selectable {entry.Selectable}";
			});
		r.Member("party", "influence", "SLOT [N|+D|-D]",
				"TSL's influence: read it (GetInfluence), or set it (SetInfluence N) or change it (ModifyInfluence ±D) as a script does, with the status-summary notice and the companion's alignment recompute")
			.Arg("SLOT", "a party slot number, or its name from the game's NPC_* constants (K1: 0 bastila, 1 canderous, 2 carth, 3 hk47, 4 jolee, 5 juhani, 6 mission, 7 t3m4, 8 zaalbar); TSL stores 0..11 only")
			.Arg("N|+D|-D", "a value for SetInfluence (clamped to 0..100), or a signed change for ModifyInfluence", "none: read")
			.CheatsWhen(c => c.Count > 1)
			.Answers("`slot N influence V` (−1 unset; with a change, `slot N influence OLD → NEW`), and the slot's spawned creature's GoodEvil when it has one")
			.Cites("research/world.md \"TSL influence and companion alignment\"")
			.AfterClose(null)
			.Runs(c => {
				var slot = c.Slot(0);
				// The value is read before any change so the answer can show both values.
				var before = c.World.GetInfluence(slot);
				if (c.Has(1)) {
					var arg = c.Arg(1);
					// A leading sign chooses ModifyInfluence and the same argument, read as an
					// integer, is the delta. A bare number goes to SetInfluence. For example, 50
					// before and 60 after answers "slot S influence 50 → 60".
					if (arg.StartsWith('+') || arg.StartsWith('-')) c.World.ModifyInfluence(slot, c.Int(1));
					else c.World.SetInfluence(slot, c.Int(1));
				}
				var now = c.World.GetInfluence(slot);
				var change = c.Has(1) ? $"{before} → {now}" : $"{now}";
				// The creature is looked up only for available slots; other slots get no GoodEvil
				// suffix.
				var creature = c.World.Party.Available.ContainsKey(slot) ? c.World.NpcObject(slot) : null;
				var side = creature is { } ? $" ({creature}: GoodEvil {creature.GoodEvil})" : "";
				return $"slot {slot} influence {change}{side}";
			});
		r.Member("party", "select", "[FORCE1 [FORCE2]]",
				"ShowPartySelectionGUI as a script calls it (the map tab's Party Selection opens it as from the map)")
			.Arg("FORCE1", "a slot forced into the party", "none")
			.Arg("FORCE2", "a second forced slot", "none")
			.Answers("`ShowPartySelectionGUI requested`")
			.Cites("research/ui.md §21.11")
			.AfterClose(null)
			.Runs(c => {
				// A left-out force slot becomes -1.
				var force1 = c.Int(0, -1);
				var force2 = c.Int(1, -1);
				// The request is deferred, so the command returns before the selection screen is
				// handled. The force values are captured into locals first.
				c.World.Defer(() => c.World.RequestPartySelection("", force1, force2, true));
				return "ShowPartySelectionGUI requested";
			});
		r.Member("party", "xp", "N",
				"party XP as GiveXPToCreature on a party member gives it: the plot-XP notification, 80% shares for NPCs, auto level-up of NPCs, the feedback line")
			.Arg("N", "the XP")
			.Answers("`NAME XP (level L), ...` per member")
			.Cites("level-up.md")
			.AfterClose(null)
			.Runs(c => {
				var w = c.World;
				// The plot-XP notification fires only for a positive N, but AddPartyXP receives N
				// even when it is zero or negative.
				if (c.Int(0) > 0) w.Notify(NotificationType.PlotXp, c.Int(0));
				w.AddPartyXP(c.Int(0), XpSource.Console);
				// The answer lists every member after the award, with the level
				// LevelRules.TotalLevel computes from its current state.
				return string.Join(", ", w.PartyMembers.Select(m =>
					$"{m.Name} {m.Experience} XP (level {LevelRules.TotalLevel(m)})"));
			});
		// A member with an empty tag is written as "player".
		r.Member("party", "order", "",
			"the client party order, leader first, as the HUD's portraits show it (research/save-load.md 11.13): the members' tags, `player` for the player character, comma-separated (query world's party=)")
			.Cites("research/save-load.md 11.13")
			.Reads(c => string.Join(",", c.World.PartyMembers.Select(m => m.Tag.Length > 0 ? m.Tag : "player")));
		r.Member("party", "gold", "N",
				"GiveGoldToCreature (N > 0) or TakeGoldFromCreature (N < 0, clamped) on the party, with their lines and notifications (with no argument: the credits)")
			.Arg("N", "the credits to give, or take when negative")
			.Answers("`N credits`")
			.Cites("party-inventory.md")
			.Reads(c => {
				// The query uses World.Leader and answers "0" when there is none. The Runs action
				// uses c.Leader instead.
				var leader = c.World.Leader;
				return leader == null ? "0" : c.World.GoldOf(leader).ToString(Inv);
			})
			.AfterClose(null)
			.Runs(c => {
				var w = c.World;
				var leader = c.Leader;
				var n = c.Int(0);
				// A take is clamped to the gold held. For example, 30 credits and N = -50 give n =
				// -30, leaving 0.
				if (n < 0) n = -Math.Min(w.GoldOf(leader), -n);
				w.AddGoldWithFeedback(leader, n);
				// No notification is sent when n ends at zero, whether from N = 0 or from taking
				// from an empty purse.
				if (n != 0) w.Notify(NotificationType.Credits, n);
				return $"{w.GoldOf(leader)} credits";
			});
		r.Member("party", "components", "N",
				"TSL: AddItemComponents(N) on the party's components counter, with its \"Acquired N Components.\" line (with no argument: the count)")
			.Arg("N", "the components to add (a negative N takes them away, floored at 0, silently)")
			.Answers("`N components`")
			.Cites("party-inventory.md 13.1")
			.Reads(c => {
				var leader = c.World.Leader;
				return leader == null ? "0" : c.World.ComponentsOf(leader).ToString(Inv);
			})
			.Runs(c => {
				var w = c.World;
				var leader = c.Leader;
				// Unlike gold, N is passed through unclamped; the help text says a negative count
				// is floored at 0.
				w.AddItemComponents(leader, c.Int(0), true);
				return $"{w.ComponentsOf(leader)} components";
			});
		r.Member("party", "chemicals", "N",
				"TSL: AddItemChemicals(N) on the party's chemicals counter, with its \"Acquired N Chemicals.\" line (with no argument: the count)")
			.Arg("N", "the chemicals to add (a negative N takes them away, floored at 0, silently)")
			.Answers("`N chemicals`")
			.Cites("party-inventory.md 13.1")
			.Reads(c => {
				var leader = c.World.Leader;
				return leader == null ? "0" : c.World.ChemicalsOf(leader).ToString(Inv);
			})
			.Runs(c => {
				var w = c.World;
				var leader = c.Leader;
				// Same path as components: N goes straight to AddItemChemicals, and the answer
				// rereads the counter afterwards.
				w.AddItemChemicals(leader, c.Int(0), true);
				return $"{w.ChemicalsOf(leader)} chemicals";
			});
		r.Member("party", "grenades", "[COUNT]",
				"COUNT of each of the nine usable grenade types for the leader, to throw from the HUD's target box 2")
			.Arg("COUNT", "the stack of each", "3")
			.Answers("`gave LEADER N of each of M grenade types`")
			.Cites("grenades.md 1a")
			.Runs(c => {
				var pc = c.Leader;
				var n = c.Int(0, 3);
				// Only templates for which ItemRules.Create returns an item are counted, so the
				// reported type count can be lower than the list's length.
				var made = DebugCommands.GrenadeTemplates.Count(t =>
					ItemRules.Create(c.World, t, n, pc) != null);
				return $"gave {pc} {n} of each of {made} grenade types";
			});
		r.Member("party", "heal", "", "full hit points for every party member")
			.Answers("`party healed`")
			.Runs(c => {
				// Current hit points are assigned directly from MaxHitPoints, not through a
				// healing call.
				foreach (var m in c.World.PartyMembers) m.CurrentHitPoints = m.MaxHitPoints;
				return "party healed";
			});
		r.Member("party", "gather", "[X Y [DEGREES]]",
			"check tooling: the leader jumps to X Y now (a safe spot within 20 m, facing DEGREES when given), then every member stands at its formation slot around it as a module start places them (the follow trail reset, followers held until the leader moves on; solo mode and stealth untouched), so a check reaches a door or exit with its party gathered instead of walking past passers-by")
			.Arg("X", "game X", "the leader stays where it is")
			.Arg("Y", "game Y (the leader's own height)")
			.Arg("DEGREES", "the facing, game degrees (0 = +Y, counter-clockwise)", "kept")
			.Answers("`party gathered at <X, Y, Z>: NAME <X, Y>, ...`, or that the jump found no safe spot")
			.Cites("research/transitions.md (PlacePartyInFormation), research/movement.md (After a jump)")
			.Runs(c => {
				// A target point exists only when Y is given and there is a leader. Its Z is the
				// leader's own height. A null point leaves the leader where it stands.
				var point = c.Has(1) && c.World.Leader is { } l
					? new VMath.Vector3(c.Float(0), c.Float(1), l.Position.Z) : (VMath.Vector3?)null;
				// Degrees are converted to radians, e.g. 90 becomes about 1.5708. A null heading
				// keeps the facing.
				var heading = c.Has(2) ? c.Float(2) * (float)(Math.PI / 180) : (float?)null;
				// A failure is reported as "no leader" when there is none, and otherwise as no
				// safe spot near the requested point.
				if (!c.World.GatherParty(point, heading))
					throw new ConsoleException(c.World.Leader == null ? "gather: no leader"
						: $"gather: no safe spot near {point}");
				// Leader is non-null here because GatherParty succeeded. Skip(1) leaves out the
				// first member, which the order command's help text lists as the leader, and
				// positions are written to two decimals with Inv.
				var sb = new System.Text.StringBuilder($"party gathered at {c.World.Leader!.Position}:");
				foreach (var m in c.World.PartyMembers.Skip(1))
					sb.Append(' ').Append(m).Append(" <").Append(m.Position.X.ToString("0.00", Inv))
					  .Append(", ").Append(m.Position.Y.ToString("0.00", Inv)).Append('>');
				return sb.ToString();
			});
		// The answer joins RequestStealthToggle's result with the leader's stealth mode read after
		// the request. The second part is left out when there is no leader.
		r.Member("party", "stealth", "",
				"the player's stealth request: TB_STEALTH's gates and the solo test (TAG.stealth uses the skill on one creature)")
			.Answers("`stealth request: RESULT, LEADER stealth on|off`")
			.NoCheat()
			.Cites("stealth.md")
			.AfterClose(null)
			.Runs(c => $"stealth request: {c.World.RequestStealthToggle()}"
				+ (c.World.Leader is { } l ? $", {l} stealth {(l.StealthMode ? "on" : "off")}" : ""));
	}
}
