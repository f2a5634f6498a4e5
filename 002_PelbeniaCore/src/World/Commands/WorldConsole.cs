using System.Numerics;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// Registration of the world's console commands (research/control-channel.md 15), the properties
/// each ObjectKind takes, and the handles the root object ids name commands
/// after (15.6's "whoever leads"), alongside the automation queries they read (ControlQueries).
/// </summary>
public static partial class WorldConsole
{
    // The command helpers take an object's kind set as a flag; these are the sets the commands
    // name.
    const ObjectKinds Orderable = ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable | ObjectKinds.Trigger | ObjectKinds.Item;
    /// <summary>
    /// The talker and orderable sets are the kinds the later command sections accept as speakers
    /// and as targets of orders.
    /// </summary>
    const ObjectKinds Talkers = ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable;
    const string StationCites = "research/item-creation-tsl.md \"Pelbenia implementation\"";

    static void HostApp(ConsoleRegistry r)
    {
        // app is this Pelbenia process as an object, so a check can crash it on purpose: `app crash
        // KIND now` at once, `app crash KIND quit` in the teardown after the next quit.
        r.Root("app", "this Pelbenia process for checks: crash it on purpose, now or on its way out (the game adds them)", "");
        // The crash runs natively with no managed handler, so the process ends without any answer
        // on the channel; NoWorld lets it run with no world loaded.
        r.Member("app", "crash", "heap|av|failfast|hang [now|quit]", "crashes the process natively as a real crash would (no handler runs; Windows Error Reporting sees it): heap frees a heap block twice (heap corruption, 0xC0000374), av writes to an unmapped address (0xC0000005), failfast is the runtime's fail-fast, hang holds the main thread 15 s without answering its windows (as Windows Error Reporting holds a crashed process while it writes its dump) and then crashes as av; now at once, quit in the teardown after the next quit (a game started from the launcher: after it has left, its window hidden, as --crashonquit)")
            .Arg("heap|av|failfast|hang", "how it crashes", null)
            .Arg("now|quit", "when", "now")
            .Answers("nothing for now (the process is gone; `debug: crashing on purpose (KIND)` is its last log line); `app: crash KIND on quit` for quit")
            .Cites("installer.md \"Leaving\", command-line.md \"Crashing on purpose\"")
            .NoWorld();
    }

    /// <summary>A boolean property's value. TSL returns 1 and 0 (research/control-channel.md 15.1).</summary>
    static string Bool(bool value) => value ? "1" : "0";

    /// <summary>An ability by name or its three-letter abbreviation.</summary>
    static Ability? AbilityByName(string name)
    {
        foreach (var ability in Enum.GetValues<Ability>())
        {
            var canonical = ability.ToString();
            // The first three letters of the enum name also match, so "str" finds Strength; the
            // first ability in enum order wins if two share a prefix. Every Ability name must be
            // at least three characters or the slice throws.
            if (canonical.Equals(name, StringComparison.OrdinalIgnoreCase) || canonical[..3].Equals(name, StringComparison.OrdinalIgnoreCase))
                return ability;
        }
        // No match by full name or prefix answers null, which the caller reports as unknown.
        return null;
    }

    /// <summary>An attack roll's value the way a forced roll's setting and a record's readback print it.</summary>
    static string AttackRollName(ForcedAttackRoll? forced) => forced switch
    {
        ForcedAttackRoll.Hit => "hit",
        ForcedAttackRoll.Miss => "miss",
        _ => "off",
    };

    public static void Register(ConsoleRegistry r)
    {
        // The root objects (research/control-channel.md 15.6's "whoever leads" handles).
        r.Handle("leader", "whoever leads the party (the controlled character).",
            w => w.Leader);
        r.Handle("player", "the main character, whoever leads (its tag is empty).",
            w => w.Player);
        r.Handle("area", "the current area: its members are the area's commands (spawn, traps, revealmap, vfx).",
            w => w.Area);
        r.Handle("corpsebag", "the area's IsCorpse body bag (a rancor's or krayt's; it has no tag, and its corpse leaves the tag index at the destroy; remains.md 1f).",
            Pelbenia.Core.Automation.ControlQueries.CorpseBag);
        r.Handle("module", "the module object (scripts run as it when there is no leader).",
            w => w.Module).Kind = ObjectKinds.Module;

        // The handles and root objects are registered before the sections that add members to
        // them.
        Handles(r);
        Properties(r);
        Creatures(r);
        Objects(r);
        Roots(r);
        Events(r);
        // Locals reads any object's script variables; Perceive asserts what an object's
        // creatures perceive.
        Locals(r);
        Perceive(r);
        // The host's own questions, and the waitables over the same state (sync.md).
        Host(r);
        Waitables(r);
    }

    static void Properties(ConsoleRegistry r)
    {
        // Each Member call returns a builder that is reassigned to the same variable only to
        // chain; the variable is never read afterwards.
        var placed = r.Member(ObjectKinds.Placed, "tag", helpText: "the object's tag")
            .Reads(c => c.Object().Tag);
        // Ids print in uppercase hexadecimal with no prefix or padding, e.g. 255 prints FF.
        placed = r.Member(ObjectKinds.Placed, "id", helpText: "the object id, hexadecimal")
            .Reads(c => c.Object().Id.ToString("X", Inv));
        placed = r.Member(ObjectKinds.Placed, "kind", helpText: "the object's kind")
            .Reads(c => c.Object().Kind.ToString());
        placed = r.Member(ObjectKinds.Placed, "name", "[NAME]", "the object's name; with NAME, check tooling: the name set (a creature's first name, its last name cleared), so a check can save as a second character for Pelbenia's Load screen split by character")
            .Arg("NAME", "the new name, the rest of the line", "prints the name")
            .Answers("the name, or `TAG: name NAME`")
            .Cites("research/save-load.md 15.14.4")
            .Reads(c => c.Object().Name)
            .Runs(c =>
            {
                var obj = c.Object();
                var name = c.Rest.Trim();
                // An empty or all-blank rest of line reads the name instead of setting it, so a
                // name can never be set to empty through this command.
                if (name.Length == 0) return obj.Name;
                obj.Name = name;
                // A creature's display name comes from its parts, so the whole string becomes the
                // first name and the last name is cleared; without this the old name parts would
                // still show.
                if (obj is CreatureObject crea) crea.NameParts = (name, "");
                return $"{obj}: name {name}";
            });
        placed = r.Member(ObjectKinds.Placed, "template", helpText: "the template ResRef (empty for objects restored from a save, save-load.md 8.2)")
            .Reads(c => c.Object().TemplateResRef);
        placed = r.Member(ObjectKinds.Placed, "position", helpText: "X,Y,Z in game space")
            .Reads(c => Pelbenia.Core.Automation.ControlQueries.Format(c.Object().Position));
        placed = r.Member(ObjectKinds.Placed, "facing", helpText: "game degrees, 0 = +Y, counter-clockwise")
            .Reads(c => string.Create(Inv, $"{c.Object().Facing * 180f / MathF.PI:0.0}"));
        placed = r.Member(ObjectKinds.Placed, "action", helpText: "its current (first) action's type, or none")
            .Reads(c => Pelbenia.Core.Automation.ControlQueries.ActionName(c.Object()));
        placed = r.Member(ObjectKinds.Placed, "action_count", helpText: "the length of its action queue")
            .Reads(c => c.Object().Actions.Count.ToString(Inv));
        placed = r.Member(ObjectKinds.Placed, "destroyed", helpText: "1 once destroyed")
            .Reads(c => Bool(c.Object().Destroyed));
        // Whether the leader's targeting pass would keep this object as its focus if the player
        // right-clicked now (Targeting.WhyNotCandidate, ui.md 8e.1): `ok` when it would, else the
        // first filter's reason; `no leader` without a leader.
        placed = r.Member(ObjectKinds.Placed, "targetable", helpText: "check tooling: `ok` when the leader's targeting pass would keep the object as its focus (a candidate in range: Targeting.WhyNotCandidate, research/ui.md 8e.1), else why not (out of range with the distance and range, not perceived, an open door, ...); line of sight is the game's (the control channel's `focus` checks it too). `wait TAG.targetable = ok` before a `focus` of a fresh spawn waits for its perception")
            .Reads(c => c.World.Leader is { } character
                ? Targeting.WhyNotCandidate(c.Object(), character) ?? "ok"
                : "no leader");
        var creature = r.Member(ObjectKinds.Creature, "max_hp", helpText: "maximum hit points")
            .Reads(c => c.Creature().MaxHitPoints.ToString(Inv));
        // A puppet's 2D distance to its owner (research/puppets.md 4): what ActionFollowOwner's
        // range is held against.
        creature = r.Member(ObjectKinds.Creature, "owner_distance", helpText: "TSL: a puppet's 2D distance to its owner (GetPUPOwner; research/puppets.md 4, what ActionFollowOwner's range is held against), metres to two decimals; -1 with no owner")
            .Reads(c => c.World.PupOwnerOf(c.Creature()) is { } owner
                ? Vector2.Distance(new Vector2(c.Creature().Position.X, c.Creature().Position.Y),
                    new Vector2(owner.Position.X, owner.Position.Y)).ToString("0.00", Inv)
                : "-1");
        creature = r.Member(ObjectKinds.Creature, "dead", helpText: "1 when dead")
            .Reads(c => Bool(c.Creature().IsDead));
        creature = r.Member(ObjectKinds.Creature, "poisoned", helpText: "1 when poisoned")
            .Reads(c => Bool(c.Creature().Poisoned));
        creature = r.Member(ObjectKinds.Creature, "animation", helpText: "the clip Core asks the model for (an action's, a script's or a conversation's, or the transition clip leading into a loop; e.g. unlockdr, g1y1); empty while the motion's own clip plays (pause1, walk...): clip is what the model draws")
            .Reads(c => c.Creature().Animation ?? "");
        creature = r.Member(ObjectKinds.Creature, "combat_mode", helpText: "1 in combat mode")
            .Reads(c => Bool(c.Creature().CombatMode));
        creature = r.Member(ObjectKinds.Creature, "in_combat", helpText: "1 while in combat")
            .Reads(c => Bool(c.Creature().InCombat));
        // The spells.2da rows its temporary effects came from: what a check asserts a start's
        // casts with (effects.md).
        creature = r.Member(ObjectKinds.Creature, "effect_spells", helpText: "the spells.2da rows its temporary effects came from, each once, ascending, comma-separated (e.g. 70,71,72,76,100; empty for none): asserts a start's casts (effects.md)")
            .Reads(c => string.Join(",", c.Creature().Effects
                .Where(e => e.DurationType == EffectDuration.Temporary && e.SpellId >= 0)
                .Select(e => e.SpellId).Distinct().Order().Select(s => s.ToString(Inv))));
        // The equipment slots, by tag (save-load.md 8.2).
        creature = r.Member(ObjectKinds.Creature, "right_hand", helpText: "the right-hand item's tag (by tag: save-load.md 8.2)")
            .Reads(c => HandTag(c.Creature(), 4));
        creature = r.Member(ObjectKinds.Creature, "left_hand", helpText: "the left-hand item's tag")
            .Reads(c => HandTag(c.Creature(), 5));
        // The item the right hand shows: right_hand, or the old weapon kept on show through the
        // attack AI's switch (KeptHands, combat.md 6j.4a).
        creature = r.Member(ObjectKinds.Creature, "shown_right_hand", helpText: "the item the right hand shows: right_hand, or the old weapon kept on show through the AI's switch (KeptHands, combat.md 6j.4a)")
            .Reads(c => KeptHands.Shown(c.Creature(), 4)?.Tag ?? "");
        creature = r.Member(ObjectKinds.Creature, "body", helpText: "the body slot's item tag (armour, clothing, a robe), empty for none: the appearance's default body")
            .Reads(c => HandTag(c.Creature(), 1));
        creature = r.Member(ObjectKinds.Creature, "attack_target", helpText: "its attack target's tag")
            .Reads(c => c.Creature().AttackTarget?.Tag ?? "");
        creature = r.Member(ObjectKinds.Creature, "look_target", helpText: "its head-look target's tag (head-tracking.md)")
            .Reads(c => c.Creature().Presentation.HeadLookTarget?.Tag ?? "");
        creature = r.Member(ObjectKinds.Creature, "commandable", helpText: "1 when commandable")
            .Reads(c => Bool(c.Creature().Commandable));
        // A content fix's pose held with no set-state (ContentPoses), numbered as `state` numbers it.
        creature = r.Member(ObjectKinds.Creature, "held_pose", helpText: "a content fix's pose held with no set-state, as `state` numbers it (3 disabled; 0 none: ContentPoses.cs)")
            .Reads(c => c.Creature().HeldPoseState.ToString(Inv));
        creature = r.Member(ObjectKinds.Creature, "max_fp", helpText: "maximum Force points")
            .Reads(c => c.Creature().MaxForcePoints.ToString(Inv));
        creature = r.Member(ObjectKinds.Creature, "xp", helpText: "experience points")
            .Reads(c => c.Creature().Experience.ToString(Inv));
        // The class slots and ability scores, what a check's character creation asserts
        // (research/control-channel.md 16.1).
        creature = r.Member(ObjectKinds.Creature, "classes", helpText: "its class slots as CLASS:LEVEL (classes.2da rows), comma-separated (e.g. 0:1, a level-1 soldier): asserts a start's class and level")
            .Reads(c => string.Join(",", c.Creature().Classes.Select(x => $"{x.Class}:{x.Level}")));
        creature = r.Member(ObjectKinds.Creature, "abilities", helpText: "its base ability scores, Str,Dex,Con,Int,Wis,Cha (no effects; e.g. 16,14,14,10,12,10): asserts a start's attributes")
            .Reads(c => string.Join(",", c.Creature().Abilities.Select(a => a.ToString(Inv))));

        var door = r.Member(ObjectKinds.Door, "open_state", helpText: "0 closed, 1 or 2 open (the side it opened to)")
            .Reads(c => ((DoorObject)c.Object()).OpenState.ToString(Inv));
        door = r.Member(ObjectKinds.Door, "moving", helpText: "1 while the door swings")
            .Reads(c => Bool(((DoorObject)c.Object()).Moving));
        // The clip its model shows (doors.md 6.1's names); Core runs without models and answers
        // empty.
        door = r.Member(ObjectKinds.Door, "clip", helpText: "the clip its model shows: `closed` or `opened1/2` at rest, the opening or closing clip while it swings (empty headless; movement.md 4a \"The clips a door shows\")")
            .Reads(_ => "");
        var placeable = r.Member(ObjectKinds.Placeable, "open_state", helpText: "1 when open")
            .Reads(c => Bool(((PlaceableObject)c.Object()).IsOpen));
        // Whether a container's open or close animation still plays (GameWorld.OpenContainer):
        // a use while it plays is ignored.
        placeable = r.Member(ObjectKinds.Placeable, "moving", helpText: "1 while the placeable's open or close animation plays (a container's lid: a use is ignored until it ends, GameWorld.OpenContainer); `wait end_locker01.moving = 0` before using it again")
            .Reads(c => Bool(((PlaceableObject)c.Object()).Moving));
        r.Member(ObjectKinds.Situated, "locked", helpText: "1 when locked")
            .Reads(c => Bool(c.Object() is DoorObject d ? d.Locked : c.Object() is PlaceableObject p && p.Locked));
        placeable = r.Member(ObjectKinds.Placeable, "items", helpText: "the number of items it holds")
            .Reads(c => ((PlaceableObject)c.Object()).Inventory.Count.ToString(Inv));
        // A container's inventory, as CreateItemOnObject on a placeable does: what a check's
        // take-all seeds its containers with.
        placeable = r.Member(ObjectKinds.Placeable, "item.put", "TEMPLATE [COUNT]",
            "creates items in a container's inventory, as CreateItemOnObject on a placeable does (e.g. datapads for a take-all check)")
            .Arg("TEMPLATE", "the item's template", null)
            .Arg("COUNT", "the stack size", "1")
            .Answers("`TAG holds NAME`, or `no item 'TEMPLATE'`")
            .Cites("research/ui.md 15.11, 16.3")
            .Runs(c =>
            {
                // The final false and the count default of 1 go to ItemRules.Create; a null result
                // is taken to mean the template was not found, and the answer echoes the raw
                // argument.
                var made = ItemRules.Create(c.World, c.Arg(0), c.Int(1, 1), c.Object(), false);
                return made == null ? $"no item '{c.Arg(0)}'" : $"{c.Object().Tag} holds {made.Name}";
            });
        // A situated object's durability and destruction (bashing.md).
        var situated = r.Member(ObjectKinds.Situated, "hp", "N [MAX]", "current hit points (bashing.md 1.1)")
            .Arg("N", "current hit points, clamped to 0..maximum (no damage event: check tooling, e.g. a box that must survive a probe's first hit)", null)
            .Arg("MAX", "the maximum, set first", "unchanged")
            .Answers("`TAG: CUR/MAX hit points`")
            .Reads(c => ((SituatedObject)c.Object()).CurrentHitPoints.ToString(Inv))
            .Runs(c =>
            {
                var s = (SituatedObject)c.Object();
                // MAX is floored at 1, so `hp 5 0` sets the maximum to 1 and then the current hit
                // points to 1, never leaving a zero maximum.
                if (c.Has(1)) s.HitPoints = Math.Max(1, c.Int(1));
                // N is clamped after MAX is applied, so a new maximum below the current hit points
                // pulls them down too; N above the maximum lands on the maximum and a negative N
                // on 0.
                s.CurrentHitPoints = Math.Clamp(c.Int(0), 0, s.HitPoints);
                return $"{s.Tag}: {s.CurrentHitPoints}/{s.HitPoints} hit points";
            });
        situated = r.Member(ObjectKinds.Situated, "max_hp", helpText: "maximum hit points")
            .Reads(c => ((SituatedObject)c.Object()).HitPoints.ToString(Inv));
        situated = r.Member(ObjectKinds.Situated, "plot", helpText: "1 when plot (can't be damaged)")
            .Reads(c => Bool(((SituatedObject)c.Object()).Plot));
        situated = r.Member(ObjectKinds.Situated, "dead", helpText: "1 when destroyed by damage")
            .Reads(c => Bool(((SituatedObject)c.Object()).IsDead));
    }

    /// <summary>An equipment slot's item tag, empty for an empty slot (research/control-channel.md 16.3).</summary>
    static string HandTag(CreatureObject creature, int slot)
    {
        var item = creature.Equipment.GetValueOrDefault(slot);
        // A destroyed item can still sit in the slot's dictionary until it is removed, so it
        // counts as empty here; a missing slot gives null and also prints empty.
        return item is { Destroyed: false } ? item.Tag : "";
    }
}
