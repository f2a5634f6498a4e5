/*
 * Registers console members that read runtime view and UI state, and defines the table of script
 * events the console can fire on an object. Waitables adds the creature view members, the
 * view.visobjects count and the ui members through ConsoleRegistry's fluent
 * Member/Cites/Reads/NoWorld chain, and the three HUD marks share HudMarkMember. Each reader
 * registered here gives a fixed result (an empty string, 0/0, 1, system, none, a no-mark field, or
 * a thrown ConsoleException), so a wait that compares against a live value keeps waiting.
 * EventSpecs pairs each event name with the object kinds it accepts, its argument syntax, its help
 * and a Fire delegate. That delegate usually records the acting object on the target, runs the
 * matching script slot and returns a report line. RefusedEvents lists names that get a reason
 * instead of a fire.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pelbenia.Core.Automation;


namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The world domain's console bindings (automation.md S3): world.* replay
/// checkpoints (wait/close/replay/save/restore) and the object commands,
/// keyed TAG.command (the common kit: pos/pose/move/walk/talk/say/use/open/
/// click/target/get/give/combat/revert/adopt/event/kill/heal/trigger/enter/
/// cast/script...). world/creature/door/placeable/trigger objects are then
/// query-able and waitable (cross-domain properties).
/// </summary>
public static partial class WorldConsole {
    /// <summary>
    /// The runtime-model waits and queries (animation.md, renderer-live
    /// state): the built model's pose, the ground tilt as drawn, the
    /// model's body model and its dangly drift, and the area's
    /// culled-object count for the VIS window; then the UI domain's
    /// bindings (automation.md): control search, cursor ids, keyboard
    /// focus, HUD marks. Headless they read empty or fixed values, which
    /// a wait's `=`/`>` comparisons don't match, so a game's waits block
    /// until the view window runs.
    /// </summary>
    private static void Waitables(ConsoleRegistry r) {
        // The four view members are registered under ObjectKinds.Creature, unlike the "view" and
        // "ui" members further down, which take a domain name and NoWorld. The reader lambda
        // ignores its argument and always returns the empty string.
        r.Member(ObjectKinds.Creature, "view_pose_pending", "",
                "1 while the creature's model is in the scene tree with no " +
                "pose written since it entered (it draws the bind pose), else " +
                "0; the same as query object's view_pose_pending (`wait Carth." +
                "view_pose_pending = 0 timeout 0`). Empty headless (no " +
                "renderer) or before the view is built")
            .Cites("research/animation.md \"Models built while paused\"")
            .Reads(_ => "");
        // Same shape as view_pose_pending: the empty string is read whatever the creature is, so a
        // `>` comparison such as `view_tilt > 20` has no number to compare and never holds.
        r.Member(ObjectKinds.Creature, "view_tilt", "",
                "the creature model's ground tilt as drawn: its up axis' " +
                "angle from vertical, degrees to one decimal (0 upright); the " +
                "same as query object's view_tilt (`wait T3.view_tilt > 20 " +
                "timeout 0`). Empty headless (no renderer) or before the view " +
                "is built")
            .Cites("research/movement.md 10").Reads(_ => "");
        // The constant empty read can't equal a model name like P_BastilaBB, so a `=` wait on
        // view_model stays blocked here.
        r.Member(ObjectKinds.Creature, "view_model", "",
                "the creature's body model as drawn (its MDL name, e.g. " +
                "P_BastilaBB); the same as query object's view_model (`wait " +
                "Bastila.view_model = P_BastilaBB timeout 0`). Empty headless " +
                "(no renderer) or before the view is built")
            .Cites("formats.md \"Creature appearance\"").Reads(_ => "");
        // This member is named view_dangly_mm, while the help names the query field
        // view_dangly_offset_mm. A `<=` wait against the empty read does not pass.
        r.Member(ObjectKinds.Creature, "view_dangly_mm", "",
                "how far the creature model's danglymesh cloth is from its " +
                "rest shape now: the farthest any dangly vertex is from its " +
                "rest place, in millimetres to two decimals (0 with no dangly " +
                "mesh); the same as query object's view_dangly_offset_mm " +
                "(`wait Bastila.view_dangly_mm <= 20 timeout 0`: the flaps " +
                "stay in their boxes). Empty headless (no renderer) or before " +
                "the view is built")
            .Cites("research/animation.md 21").Reads(_ => "");
        // The fixed "0/0" is the help's no-area form. A regex wait like `~ ^37/` never matches it,
        // while `~ ^0/` would.
        r.Member("view", "visobjects",
                "",
                "how many of the area's culled objects (creatures, placeables, " +
                "doors, sounds' emitters and the rest VIS culling files by " +
                "room) are drawn now, of the total: `SHOWN/TOTAL` as view.vis " +
                "prints them (`wait view.visobjects ~ ^37/`); `0/0` with no area")
            .Reads(_ => "0/0")
            .Cites("research/ui.md 8e").NoWorld();
        // No unkeyed Reads is chained here, only ReadsKeyed. Every keyed read, ui.control.TAG or
        // ui.control.TAG.FIELD, throws ConsoleException("no GUI (headless)"). A query therefore
        // gets the error form described in Answers rather than a value.
        r.Member("ui", "control",
                "[GUI/]TAG[#N] [text|shown|disabled|selectable|rect|first]",
                "a control of a game GUI (a .gui view, either interface's " +
                "original screens; docs/control-channel.md \"GUI controls\"), or " +
                "of Pelbenia's interface as ui/... (fields text, shown, disabled, " +
                "rect; \"Pelbenia's controls\"), picked as `click` picks it: its " +
                "text (`\\n` for line breaks) while it is shown, or a field. " +
                "As a keyed property for query and wait: ui.control.TAG (its " +
                "text: `wait ui.control.BTN_RETURN = Transit Back timeout 0`), " +
                "ui.control.TAG.FIELD (`wait ui.control.BTN_ATEXT.disabled = 1 " +
                "timeout 0`, a list box's scroll: `wait ui.control.LB_ITEMS.first " +
                "= 3 timeout 0`); GUI/ and #N as `click` takes them " +
                "(`ui.control.mipc28x6/LBL_NAME`). The text of a control with no " +
                "shown match reads missing (the wait goes on), as does any field " +
                "of a tag no GUI has; shown reads 0 for a hidden-only match")
            .Arg("[GUI/]TAG[#N]", "the control, as `click` names it", null)
            .Arg("text|shown|disabled|selectable|rect|first",
                "the field: text (only while shown), shown/disabled/selectable " +
                "1 or 0, rect X,Y,W,H in window pixels, first a list box's " +
                "first row scrolled into view (its item index; empty for other " +
                "controls)", "text")
            .Answers("`ui.control.SPEC[.FIELD]=VALUE`, or the lookup's error " +
                "(`no control TAG (shown GUIs: ...)`)")
            .Cites("control-channel.md \"GUI controls\"")
            .ReadsKeyed(c =>
                throw new ConsoleException("no GUI (headless)"))
            .NoWorld();
        // The constant "1" is the pointer id from the help's list. So `wait ui.cursor = 11` (talk)
        // or any other id never succeeds.
        r.Member("ui", "cursor", "", "the game cursor the world pick asks for " +
                "this frame (query leader's cursor): its id (TargetPresentation's " +
                "ids: 1 the pointer, 45 selectable, 5 unavailable, 23 open door, 7 " +
                "unlock, 11 talk, 25 use, 51 attack, 33 disable mine, 37 recover " +
                "mine; the up id, also while the button is held), the pointer (1) " +
                "while input is blocked (a conversation, a menu, a movie); `wait " +
                "ui.cursor = 11 timeout 0`")
            .Reads(_ => "1").Cites("research/ui.md 8d").NoWorld();
        // Returns "system", the state the help gives for before the game's cursors are read. A
        // wait for a numeric cursor id keeps going.
        r.Member("ui", "cursorshown", "", "the cursor drawn now (query world's " +
                "cursor_shown): `system` for the system arrow (during a movie, or " +
                "before the game's cursors are read) or the game cursor's id as " +
                "shown (the pressed variant, the up id + 1, while the left button " +
                "is held)")
            .Reads(_ => "system").Cites("research/movies.md \"Pelbenia implementation\"")
            .NoWorld();
        // The three HUD marks differ only in member name, help text and citation; HudMarkMember
        // builds each of them the same way.
        HudMarkMember(r, "focusreticle", "the HUD's focus reticle as drawn this frame (either " +
                "interface: query leader's focus_reticle): the tag of the object it is on, or " +
                "`none` when it isn't drawn (no focus, a conversation or menu, the focus off " +
                "screen: then the arrow is drawn instead). Keyed fields: `ui.focusreticle.shown` " +
                "(1/0), `.kind` (`combat` for a hostile focus in combat mode, `hostile`, `mine`, " +
                "`friendly`; `none` when not drawn), `.rect` (X,Y,W,H window pixels, or `none`); " +
                "`wait ui.focusreticle = end_gensith timeout 0`, `wait ui.focusreticle.kind = " +
                "combat`", "research/ui.md 8d");
        // The help's keyed fields for the hover mark are shown, kind and rect. Unlike the focus
        // arrow, it has no degrees field.
        HudMarkMember(r, "hoverreticle", "the HUD's hover reticle as drawn this frame (either " +
                "interface; ui.hud's hovermark): the tag of the object it is on (not always the " +
                "hovered one: the target's name panel keeps it on the target; none on the focus " +
                "itself or past the target range), or `none`. Keyed fields: `.shown`, `.kind` " +
                "(`hostile`, `mine`, `friendly`), `.rect`; `wait ui.hoverreticle = end_gensith`",
                "research/ui.md 8d");
        // The focus arrow's extra keyed field, degrees, is listed in the help. It is read through
        // the same HudMarkField path as the other fields.
        HudMarkMember(r, "focusarrow", "the HUD's off-screen focus arrow as drawn this frame " +
                "(either interface: query leader's focus_arrow): the tag of the focused object it " +
                "points at, or `none` when it isn't drawn (the focus on screen, or none). Keyed " +
                "fields: `.shown`, `.kind` (`hostile` or `friendly`, its art), `.degrees` (its " +
                "clockwise turn), `.rect` (before the turn); `wait ui.focusarrow = none timeout 0`",
                "research/ui.md 8d");
        // Always "none", the help's no-holder value. `wait ui.focus = GUI/TAG` can't succeed from
        // this reader.
        r.Member("ui", "focus",
                "", "the Godot control holding the keyboard and pad focus now: " +
                "`GUI/TAG` for a game GUI's control, else the node's name " +
                "(Pelbenia's interface), `none` when nothing holds it. The " +
                "leader's focus in the world is the `target` handle (`wait " +
                "target.tag = vulk`)")
            .Reads(_ => "none")
            .Cites("new-ui-plan.md 9, research/gamepad.md 12").NoWorld();
    }

    /// <summary>One HUD focus-mark member (ui.focusreticle/hoverreticle/focusarrow): the whole
    /// field anatomy (Pelbenia.Core.Automation.HudMarkField) under its member name, reading the
    /// frame's mark straight from the window (there is none headless: they read empty, the
    /// comparisons fail until a game's reticles run).</summary>
    private static void HudMarkMember(ConsoleRegistry r, string name, string help, string cites) {
        // Both readers pass HudMark.None into HudMarkField. The plain read gets null args, and the
        // keyed read gets the call's Args (shown, kind, rect, degrees...). So every field reports
        // the no-mark state from one place.
        var member = r.Member("ui", name, "", help)
            .Reads(_ => HudMarkField.Read(HudMark.None, null))
            .ReadsKeyed(c => HudMarkField.ReadKeyed(HudMark.None, c.Args));
        // Cites hands back the member builder, and the result is kept so NoWorld below is applied
        // to what Cites returned.
        member = member.Cites(cites);
        member.NoWorld();
    }

    /// <summary>
    /// Shorthand for the invariant culture, for number text that must not follow the host locale's
    /// decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A node id selector: `E` or `R` followed by a number, letters
    /// case-insensitive ("E1" is the same as "e1").</summary>
    private static readonly Regex NodeSelector = new(
        @"^[ER]\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The script events the console can fire on an object (world-state.md
    /// S7e): the slot and the executor's operation. "notice"/"perception"
    /// aren't among them (a perception event goes through X.perceive OTHER:
    /// only that pair's states are real).
    /// </summary>
    private static readonly EventSpec[] EventSpecs = [
        new("userdefined", ObjectKinds.Any,
            "N [SECONDS]",
            "SignalEvent(OBJECT, EventUserDefined(N)): OnUserDefined with " +
                "GetUserDefinedEventNumber N, after this command (as after a " +
                "script) or SECONDS of game time later; `X.event N [SECONDS]` " +
                "is the same",
            (c, o) => UserDefined(c, o, 1)),
        new("heartbeat", ObjectKinds.Any, "",
            "OnHeartbeat now, once: X.heartbeat",
            (c, o) => c.World.ConsoleHeartbeat(o, false) is { } reason
                ? $"no heartbeat: {o} is {reason}"
                : $"heartbeat {o.Script(ScriptEvents.HeartbeatFor(o.Kind)) ?? "(none)"} on {o}"),
        new("spawn", ObjectKinds.Creature, "",
            "OnSpawn (ScriptSpawn) again, as the creature's spawn runs it " +
            "(it also marks the spawn script fired, CreatnScrptFird)",
            (c, o) => Fire(c.World, o, "ScriptSpawn", null, "spawn")),
        new("dialogue", ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable,
            "[WHO]",
            "the conversation event (script event 7) from WHO: " +
            "GetLastSpeaker is WHO, GetListenPatternNumber -1, then the " +
            "OnDialogue script (k_hen_dialogue01 for an empty one), which " +
            "usually begins the object's conversation (BeginConversation's " +
            "owner rule decides who owns it)",
            (c, o) => {
                // The speaker comes from argument 1 through WhoAt; the help marks it optional
                // ([WHO]).
                var who = WhoAt(c, 1);
                // The dialogue script is looked up before the event is posted, so the reply names
                // the script that the OnDialogue slot holds at that moment.
                var script = c.World.DialogueScriptOf(o);
                // The conversation event is posted with an empty string and both flags false, from
                // WHO to the object. The reply only reports the post; whether a conversation
                // starts is left to the script.
                c.World.PostConversationEvent(who, o, "", false, false);
                // Example: `Carth.event dialogue Bastila` replies "conversation event from Bastila
                // to Carth: k_hen_dialogue01" when Carth's slot holds that script.
                return $"conversation event from {who} to {o}: {script}";
            }),
        new("damaged", ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable,
            "[WHO]",
            "OnDamaged (ScriptDamaged; a door's or placeable's OnDamaged) " +
            "with GetLastDamager WHO (the object's last damager set to WHO " +
            "first); no damage is done and the IsPC/leader rule of the " +
            "damage path doesn't apply",
            (c, o) => {
                // Damaged, attacked and death all take their actor from argument 1, but attacked
                // and click use CreatureAt where this uses WhoAt.
                var who = WhoAt(c, 1);
                // A creature keeps LastDamager on CreatureObject. Any other accepted kind (door,
                // placeable) is cast to SituatedObject for the same field.
                if (o is CreatureObject creature) creature.LastDamager = who;
                else ((SituatedObject)o).LastDamager = who;
                // The slot name depends on the kind: creatures use ScriptDamaged, doors and
                // placeables OnDamaged. The damager's id also travels in the EventContext, so the
                // script sees it for this run.
                return Fire(c.World, o,
                    o is CreatureObject ? "ScriptDamaged" : "OnDamaged",
                    new EventContext { LastDamager = who.Id }, $"damaged by {who}");
            }),
        new("attacked", ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable,
            "[WHO]",
            "OnAttacked (ScriptAttacked; a door's or placeable's OnMeleeAttacked) " +
            "with GetLastAttacker WHO (its last attacker set to WHO first); no " +
            "hostility, faction signal or combat starts",
            (c, o) => {
                // CreatureAt, not WhoAt, resolves the attacker, so argument 1 here must resolve to
                // a creature.
                var who = CreatureAt(c, 1);
                // LastAttacker is set on the creature or, through the SituatedObject cast, on a
                // door or placeable, before the script runs.
                if (o is CreatureObject creature) creature.LastAttacker = who;
                else ((SituatedObject)o).LastAttacker = who;
                // Creatures run ScriptAttacked, while doors and placeables run OnMeleeAttacked.
                // Fire is called with the attacker's id in the EventContext and no combat state is
                // touched here.
                return Fire(c.World, o,
                    o is CreatureObject ? "ScriptAttacked" : "OnMeleeAttacked",
                    new EventContext { LastAttacker = who.Id }, $"attacked by {who}");
            }),
        new("endround", ObjectKinds.Creature, "",
            "OnEndCombatRound (ScriptEndRound), as the end of a combat round " +
            "fires it",
            (c, o) => Fire(c.World, o, "ScriptEndRound", null, "end of round")),
        new("death", ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable,
            "[WHO]",
            "OnDeath (ScriptDeath; a door's or placeable's OnDeath) with " +
            "GetLastKiller WHO: the script only, the object isn't killed " +
            "(TAG.kill kills it)",
            (c, o) => {
                // The killer from argument 1 is used for both the stored field and the
                // EventContext.
                var who = WhoAt(c, 1);
                // Only a SituatedObject has LastKiller set on the object here. For a creature the
                // killer reaches the script only through the EventContext below.
                if (o is SituatedObject situated) situated.LastKiller = who;
                // The slot is ScriptDeath for creatures and OnDeath for doors and placeables. The
                // object's death state is not changed.
                return Fire(c.World, o,
                    o is CreatureObject ? "ScriptDeath" : "OnDeath",
                    new EventContext { LastKiller = who.Id }, $"killed by {who}");
            }),
        new("blocked", ObjectKinds.Creature, "DOOR",
            "OnBlocked (ScriptOnBlocked) with GetBlockingDoor DOOR, as a walk " +
            "stopped by a closed door fires it",
            (c, o) => {
                // Argument 1 must resolve to a DoorObject. Anything else, or a lookup that yields
                // no door, throws a ConsoleException quoting the raw argument text.
                var door = c.Object(1) as DoorObject
                    ?? throw new ConsoleException($"'{c.Arg(1)}' isn't a door");
                // The door's id goes in EventContext.BlockingDoor for the creature's
                // ScriptOnBlocked run.
                return Fire(c.World, o, "ScriptOnBlocked",
                    new EventContext { BlockingDoor = door.Id }, $"blocked by {door}");
            }),
        new("spellat", ObjectKinds.Creature, "SPELL [WHO] [harmful]",
            "the spell-cast-at event (SignalEvent(OBJECT, " +
            "EventSpellCastAt(WHO, SPELL, harmful))): GetLastSpellCaster WHO, " +
            "GetLastSpell SPELL (a spells.2da row), GetLastSpellHarmful; " +
            "then, as the event does, a harmful spell makes WHO its last " +
            "hostile actor and signals both factions, and a living creature " +
            "runs OnSpellCastAt",
            (c, o) => {
                // Argument 1 is the spell as an integer (a spells.2da row per the help).
                var spell = c.Int(1);
                // Argument 2 is the caster unless it is the word harmful. Example: `T.event
                // spellat 5 harmful` gives who = leader, `T.event spellat 5 Carth` gives Carth,
                // and `T.event spellat 5` gives the leader.
                var who = (c.Has(2) && !c.Is(2, "harmful")) ? c.Object(2) : c.Leader;
                // harmful is accepted in either position 2 or 3, so `spellat 5 Carth harmful` and
                // `spellat 5 harmful` are both harmful.
                var harmful = c.Is(2, "harmful") || c.Is(3, "harmful");
                // The ScriptSpellAt slot is read before SpellCastAt runs, so the reply can say
                // whether a script was there.
                var script = o.Script("ScriptSpellAt");
                // The whole cast-at handling goes through World.SpellCastAt with the caster id,
                // spell and harmful flag. This lambda runs no script itself.
                c.World.SpellCastAt(o, new SpellCastAtEvent(who.Id, spell, harmful));
                // With no script the reply still notes that the cast-at fields were set; otherwise
                // it names the script, spell, caster and ", harmful" when flagged.
                return script is null
                    ? $"{o} has no ScriptSpellAt script (the cast-at fields are set)"
                    : $"ScriptSpellAt {script} on {o}: spell {spell} from {who}" +
                        $"{(harmful ? ", harmful" : "")}";
            }),
        new("open", ObjectKinds.Situated, "[WHO]",
            "OnOpen with GetLastOpenedBy WHO (a door's GetLastUsedBy too); the " +
            "object isn't opened (TAG.open opens it)",
            (c, o) => {
                // The opener from argument 1 fills both the EventContext and, for doors, the
                // stored last user.
                var who = WhoAt(c, 1);
                // Only doors get LastUsedBy here, which is the help's "a door's GetLastUsedBy
                // too"; a placeable's is left as it was.
                if (o is DoorObject) o.LastUsedBy = who.Id;
                // OnOpen runs with LastOpenedBy in the context; the open state itself is not
                // changed.
                return Fire(c.World, o, "OnOpen",
                    new EventContext { LastOpenedBy = who.Id }, $"opened by {who}");
            }),
        new("closed", ObjectKinds.Situated, "[WHO]",
            "OnClosed with GetLastClosedBy WHO; the object isn't closed",
            (c, o) => Fire(c.World, o, "OnClosed",
                new EventContext { LastClosedBy = WhoAt(c, 1).Id },
                $"closed by {WhoAt(c, 1)}")),
        new("failtoopen", ObjectKinds.Situated, "[WHO]",
            "OnFailToOpen (a locked door or container tried) with " +
            "GetLastOpenedBy WHO",
            (c, o) => Fire(c.World, o, "OnFailToOpen",
                new EventContext { LastOpenedBy = WhoAt(c, 1).Id },
                $"tried by {WhoAt(c, 1)}")),
        new("used", ObjectKinds.Placeable, "[WHO]",
            "OnUsed with GetLastUsedBy WHO (the placeable's last user set to " +
            "WHO first)",
            (c, o) => {
                // The user comes from argument 1 through WhoAt.
                var who = WhoAt(c, 1);
                // LastUsedBy is stored on the placeable before the script runs, so scripts that
                // run later can read it too.
                o.LastUsedBy = who.Id;
                // The same id is passed in the EventContext for this OnUsed run.
                return Fire(c.World, o, "OnUsed",
                    new EventContext { LastUsedBy = who.Id }, $"used by {who}");
            }),
        new("lock", ObjectKinds.Situated, "[WHO]",
            "OnLock with the last locker WHO; the object isn't locked " +
            "(TAG.lock locks it)",
            (c, o) => {
                // The locker comes from argument 1 through WhoAt.
                var who = WhoAt(c, 1);
                // The locker is only stored on the object (LastLocker); no EventContext is passed,
                // so OnLock reads it from the object.
                o.LastLocker = who.Id;
                // Fire gets a null context, and the lock state itself is not changed.
                return Fire(c.World, o, "OnLock", null, $"locked by {who}");
            }),
        new("click", ObjectKinds.Door | ObjectKinds.Trigger, "[WHO]",
            "the click event with GetClickingObject WHO: a door as clicked (a " +
            "transition door runs its transition, any other its OnClick), a " +
            "trigger's OnClick",
            (c, o) => {
                // The clicker must resolve to a creature through CreatureAt, for both doors and
                // triggers.
                var who = CreatureAt(c, 1);
                // Doors go through DoorClicked rather than Fire, so a door's click follows the
                // door's own handling.
                if (o is DoorObject door)
                {
                    // The detail is worked out before the click is dispatched. An area transition
                    // wins over any OnClick: a transition door reports "transition" even if it has
                    // an OnClick script.
                    var detail = door.IsAreaTransition ? "transition"
                        : door.Script("OnClick") is { } click ? $"OnClick {click}" : "no OnClick script";
                    // DoorClicked receives the door and the creature; the reply only describes
                    // what the door had.
                    c.World.DoorClicked(door, who);
                    // Example: a plain door with OnClick set to k_door_click replies "DOOR clicked
                    // by WHO: OnClick k_door_click".
                    return $"{door} clicked by {who}: {detail}";
                }
                // For a trigger the clicker is stored as LastEntered before OnClick runs, with no
                // EventContext.
                o.LastEntered = who.Id;
                // The reply comes from Fire with the "clicked by" detail.
                return Fire(c.World, o, "OnClick", null, $"clicked by {who}");
            }),
        new("disturbed", ObjectKinds.Placeable, "ITEM [added|removed|stolen] [WHO]",
            "OnInventoryDisturbed with GetLastDisturbed WHO, GetInventoryDisturbItem " +
            "ITEM (an item's tag) and GetInventoryDisturbType (default removed), " +
            "stored on the placeable first as the event does, so later scripts read " +
            "them too (world.md \"The disturbance is object state\"); no item moves",
            InvDisturbed),
        new("enter", ObjectKinds.Trigger | ObjectKinds.Area, "[WHO]",
            "a trigger's entered event (T.enter WHO), or the area's OnEnter with " +
            "GetEnteringObject WHO (the area's last enterer set first)",
            (c, o) => {
                // The enterer must resolve to a creature, for both triggers and areas.
                var who = CreatureAt(c, 1);
                // A trigger's enter goes through ConsoleTriggerEnter with the creature, not
                // through an OnEnter fire here.
                if (o is TriggerObject trigger)
                {
                    // The trigger's enter handling is left to World; this branch only reports it.
                    c.World.ConsoleTriggerEnter(trigger, who);
                    // The trigger branch returns without touching LastEntered on the trigger.
                    return $"{trigger} entered by {who}";
                }
                // For an area, the OnEnter slot is read before anything runs, so the reply can
                // tell a missing script apart.
                var script = o.Script("OnEnter");
                // The area's last enterer is set before the event fires, so GetEnteringObject in
                // the script sees WHO.
                o.LastEntered = who.Id;
                // This branch calls World.FireEvent directly with no context, unlike the Fire
                // helper used by most other entries.
                c.World.FireEvent(o, "OnEnter", null);
                // With no OnEnter script the reply says so. The event is still fired and
                // LastEntered is still set.
                return script is null
                    ? $"{o} has no OnEnter script"
                    : $"OnEnter {script} on {o}: entered by {who}";
            }),
        new("exit", ObjectKinds.Trigger | ObjectKinds.Area, "[WHO]",
            "a trigger's exited event (T.exit WHO), or the area's OnExit with " +
            "GetExitingObject WHO (nothing leaves)",
            (c, o) => {
                // The exiting creature comes from argument 1 through CreatureAt.
                var who = CreatureAt(c, 1);
                // Triggers and areas split as in enter: a trigger goes to ConsoleTriggerExit.
                if (o is TriggerObject trigger)
                {
                    // World handles the trigger's exit. The creature's position is not touched
                    // here.
                    c.World.ConsoleTriggerExit(trigger, who);
                    // The trigger branch reports only, returning before LastExited is set.
                    return $"{trigger} exited by {who}";
                }
                // For an area, LastExited is stored first so OnExit's GetExitingObject reads WHO;
                // nothing is moved out of the area.
                o.LastExited = who.Id;
                // OnExit runs through Fire with no context.
                return Fire(c.World, o, "OnExit", null, $"exited by {who}");
            }),
        new("levelup", ObjectKinds.Module, "",
            "the module's OnPlayerLevelUp (Mod_OnPlrLvlUp), as a level-up's end " +
            "posts it; nobody levels",
            (c, o) => Fire(c.World, o, "Mod_OnPlrLvlUp", null, "level up")),
        ];

    /// <summary>Events the system has with no on-demand fire, as refusals
    /// naming their dispatch (docs/world-state.md S7e).</summary>
    private static readonly (string Name, string Reason)[] RefusedEvents = [
        ("unlock", "Pelbenia dispatches no OnUnlock (nothing runs it yet)"),
        ("perception", "use X.perceive OTHER [seen|heard|vanished|inaudible]"),
        ("notice", "use X.perceive OTHER [seen|heard|vanished|inaudible]"),
        ("disturbed", "a creature's OnDisturbed isn't dispatched by Pelbenia (only a " +
            "placeable's OnInventoryDisturbed)"),
        ("rested", "Pelbenia dispatches no OnRested"),
        ("enddialogue", "the end-of-conversation scripts run at a conversation's " +
            "end: start one with X.talk"),
        ("load", "the module's OnModuleLoad runs once, at the load"),
        ("cliententer", "the module's OnClientEnter runs once, at the arrival"),
        ("acquireitem", "not on demand yet (give an item: TAG.item ...)"),
        ("trap", "a trap's events come from its trigger: T.enter"),
    ];

    /// <summary>
    /// One row of the EventSpecs table. Kinds is an ObjectKinds flag set built with | (Creature |
    /// Door | Placeable for damaged, Situated for open), Args is the usage text, and Fire takes the
    /// console call and the target object and returns the reply line.
    /// </summary>
    private sealed record EventSpec(
        string Name, ObjectKinds Kinds, string Args, string Help,
        Func<ConsoleCall, GameObject, string> Fire);
}
