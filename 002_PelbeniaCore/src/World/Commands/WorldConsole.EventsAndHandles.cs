/*
 * Registers the world's console members on a ConsoleRegistry: commands that fire trigger and
 * heartbeat events, read-only creature and conversation properties, and the target and hovered
 * handles. Each member is built as a fluent chain, with help text, an optional argument, an answer
 * and citations. It ends in a Reads lambda that returns the property's text, a Runs lambda that
 * acts through c.World and returns the answer line, or both. The conversation properties all go
 * through Talk and Running, so each one sees an ended conversation as no conversation. The handles
 * reach the game through r.Focus and r.Session, which the registry carries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The world's console commands (console-audit.md), registered onto a <see cref="ConsoleRegistry"/>:
/// the <c>query OBJECT</c> properties (axis 1), the world handles and the <c>command OBJECT WORD</c>
/// words (axes 4 and 5), and console-only principles (axis 1.Br0). Part axis 3 is
/// <see cref="ControlCommands.Register"/>'s; axis 2, the console's own, is
/// <see cref="global::Pelbenia.Core.Automation.AutomationConsole"/>'s. The script debug functions
/// (<see cref="ScriptDebugFunctions"/>'s <c>#DEBUG</c>) share these words through
/// <see cref="ConsoleRegistry.Run(string)"/>.
/// </summary>
public static partial class WorldConsole
{
    /// <summary>
    /// The script-driven events (console-audit.md 5 item 3): a trigger as a creature crossing into
    /// it or leaving it does, and the per-object OnHeartbeat tick; then the creature properties and
    /// the running conversation's.
    /// </summary>
    private static void Events(ConsoleRegistry r)
    {
        // The command works on trigger objects only, and its WHO argument is optional. The effect
        // label is worked out before the event fires. The answer therefore names what the trigger
        // was set up to run, whatever that run then changes.
        r.Member(ObjectKinds.Trigger, "enter", "[WHO]",
                "fires the trigger's \"entered\" event as a creature crossing into it does, " +
                "without moving WHO: GetEnteringObject (and GetClickingObject) is WHO, then a " +
                "transition trigger runs its transition, a trap its trap entry, any other its " +
                "OnEnter. The crossing's bookkeeping is not applied: WHO isn't added to the " +
                "trigger's inside list, so its next real step sees the trigger as it stands (no " +
                "OnExit for a creature that was never inside; walking in later fires OnEnter again)")
            .Arg("WHO", "the entering creature (any OBJECT form: tag, TAG#N, party slot name, handle)",
                "the leader")
            .Answers("`TRIGGER entered by WHO: OnEnter SCRIPT` (or `transition`, `trap entry`, " +
                "`no OnEnter script`)")
            .Cites("script-functions.md 14.2, movement.md (triggers), console-audit.md 5 item 3")
            .AfterClose(null)
            .Runs(c =>
            {
                // The cast relies on the member being registered for ObjectKinds.Trigger, so
                // c.Object() is expected to resolve to a TriggerObject here.
                TriggerObject trigger = (TriggerObject)c.Object();
                // With no argument, the leader stands in as the entering creature; with one,
                // c.Creature(0) resolves it in any object form.
                CreatureObject entering = c.Has(0) ? c.Creature(0) : c.Leader;
                // The order of the checks decides the label. A trigger that is both a transition
                // and a trap reads "transition", and the OnEnter script is named only for a
                // trigger that is neither. For example, a plain trigger whose ScriptOnEnter is set
                // to ABC answers "OnEnter ABC".
                string effect = trigger.IsAreaTransition ? "transition"
                    : trigger.IsTrap ? "trap entry"
                    : trigger.Script("ScriptOnEnter") is { } s ? $"OnEnter {s}"
                    : "no OnEnter script";
                // The event fires only after the label is chosen, so nothing the entered event
                // does can change the answer's wording.
                c.World.ConsoleTriggerEnter(trigger, entering);
                // The answer uses the objects' own string forms, the trigger first and then the
                // creature.
                return $"{trigger} entered by {entering}: {effect}";
            });
        // This mirrors enter, with no transition or trap case: a leaving creature only runs the
        // trigger's OnExit script.
        r.Member(ObjectKinds.Trigger, "exit", "[WHO]",
                "fires the trigger's \"exited\" event as a creature leaving it does, without moving WHO: " +
                "GetExitingObject is WHO (GetEnteringObject keeps the last enterer), then its OnExit. " +
                "The inside lists are left alone, as for enter")
            .Arg("WHO", "the exiting creature (any OBJECT form)", "the leader")
            .Answers("`TRIGGER exited by WHO: OnExit SCRIPT` (or `no OnExit script`)")
            .Cites("script-functions.md 14.2, 14.3, console-audit.md 5 item 3")
            .AfterClose(null)
            .Runs(c =>
            {
                // As in enter, the trigger kind on the registration is what makes this cast hold.
                TriggerObject trigger = (TriggerObject)c.Object();
                // The leader is the default exiting creature when no WHO is given.
                CreatureObject exiting = c.Has(0) ? c.Creature(0) : c.Leader;
                // The label comes from ScriptOnExit alone. A null script reads "no OnExit script",
                // whether or not the trigger is a transition or a trap.
                string effect = trigger.Script("ScriptOnExit") is { } s
                    ? $"OnExit {s}" : "no OnExit script";
                // The exit fires after the label is taken, so the label shows the script as it was
                // set before the exit ran.
                c.World.ConsoleTriggerExit(trigger, exiting);
                return $"{trigger} exited by {exiting}: {effect}";
            });
        // The command is registered for any object kind, and the event name is looked up by the
        // object's kind. The same command therefore reaches a creature's, a placeable's, an area's
        // or the module's heartbeat script.
        r.Member(ObjectKinds.Any, "heartbeat", "[reset]", "runs the object's OnHeartbeat now, once, " +
                "as its 6 s (creatures 3-4.2 s) timer does; the timer itself is left alone, so the " +
                "next timed heartbeat comes when it would have, unless reset restarts it from now " +
                "(the next timed heartbeat a full interval later, as TSL's ForceHeartbeat resets it: " +
                "a check of what one heartbeat does then knows no other comes for at least 3 s, " +
                "gorton-bark.probe). area.heartbeat and module.heartbeat run the area's and the " +
                "module's. A destroyed object, a dead creature and an inactive encounter are skipped, " +
                "as the timer skips them")
            .Arg("reset", "restart the object's heartbeat timer from now", "the timer left alone")
            .Answers("`heartbeat SCRIPT on OBJECT` (`, timer reset` with reset), `OBJECT has no " +
                "OnHeartbeat script`, or `no heartbeat: OBJECT is dead` (destroyed, inactive)")
            .Cites("script-vm.md \"Heartbeats\", console-audit.md 5 item 3")
            .AfterClose(null)
            .Runs(c =>
            {
                // "reset" is matched without regard to case, so "Reset" and "RESET" both restart
                // the timer.
                bool reset = c.Has(0)
                    && c.Arg(0).Equals("reset", StringComparison.OrdinalIgnoreCase);
                // The && binds before the ||. So any first word other than reset is refused, and
                // so is any second word. For example, "heartbeat reset" runs, while "heartbeat
                // now" and "heartbeat reset now" both throw the usage error.
                if (c.Has(0) && !reset || c.Has(1))
                    throw c.Usage();
                // The object is resolved only after the arguments pass, so a bad word is reported
                // as a usage error before any lookup of the object.
                GameObject target = c.Object();
                // The script name is read before the heartbeat runs, so the answer names the
                // script that was set when the command began.
                string? script = target.Script(ScriptEvents.HeartbeatFor(target.Kind));
                // A non-null result means the heartbeat was not run. The text is the object's
                // state, which the answer places after "is", for example "no heartbeat: X is
                // dead".
                string? why = c.World.ConsoleHeartbeat(target, reset);
                // A skipped object reports only the reason, even when it has a heartbeat script
                // and even when reset was asked for.
                if (why != null)
                    return $"no heartbeat: {target} is {why}";
                // A run heartbeat is reported with ", timer reset" only when the reset word was
                // given. An object with no script on its kind's heartbeat event gets the no-script
                // line instead.
                return script != null
                    ? $"heartbeat {script} on {target}{(reset ? ", timer reset" : "")}"
                    : $"{target} has no OnHeartbeat script";
            });
        // The reader registered here returns an empty string for every creature, which is the
        // headless answer its help describes. The same holds for each view_ property below whose
        // reader is written as static _ => "", and for clip_rate and clip_time.
        r.Member(ObjectKinds.Creature, "clip",
                 help: "the clip the creature's model plays now, as rendered (e.g. g1y1, prone, pause1, " +
                       "walk): the view's current clip, which follows transition clips, the motion's " +
                       "clips and conversation animations; empty headless (no renderer) or before the " +
                       "view is built. The same as query leader's view_animation, for any creature. It " +
                       "names the new clip as soon as the model starts blending into it (the clip's " +
                       "transition time, often 0.25 s), so a picture of the pose waits a little longer")
            .Cites("animation.md, console-audit.md 5 item 4")
            .Reads(static _ => "");
        // The reader is the same empty-string reader as clip's.
        r.Member(ObjectKinds.Creature, "view_overlays",
                 help: "the overlay clips on the creature's model now (talk/listen loops, fire-and-forget " +
                       "gestures, and ended loops still fading out), oldest first as name@weight with two " +
                       "decimals, comma-separated; - for none; empty headless (no renderer) or before the " +
                       "view is built")
            .Cites("animation.md 6 and 18, dialogue-animation.md 4")
            .Reads(static _ => "");
        // The reader always answers the empty string.
        r.Member(ObjectKinds.Creature, "clip_rate",
                 help: "the playback rate of the clip the creature's model plays now (1 as authored; " +
                       "negative: played backwards, as the backwards walk 10003), two decimals; empty " +
                       "headless (no renderer) or before the view is built")
            .Cites("movement.md 1g, animation.md")
            .Reads(static _ => "");
        // As with clip, the registered reader answers the empty string.
        r.Member(ObjectKinds.Creature, "clip_time",
                 help: "the elapsed time in seconds of the clip the creature's model plays now (clip), two " +
                       "decimals: a one-shot asked for again restarts from 0; empty headless (no renderer) " +
                       "or before the view is built")
            .Cites("animation.md, dialogue-animation.md 14")
            .Reads(static _ => "");
        // The empty-string reader is registered here as well.
        r.Member(ObjectKinds.Creature, "view_holstered",
                 help: "1 while the creature's hand items hang at the hip (Pelbenia's holster), else 0: in " +
                       "hand, or not a creature that holsters; empty headless (no renderer)")
            .Cites("weapon-visibility.md 5")
            .Reads(static _ => "");
        // The registered reader gives an empty string for any creature.
        r.Member(ObjectKinds.Creature, "view_weapons_shown",
                 help: "how many of the creature's hand item models are drawn now, in the hand or at the " +
                       "hip (a HideEquippedItems clip hides those in the hand, an UnequipItems conversation " +
                       "all of them); empty headless (no renderer)")
            .Cites("weapon-visibility.md 1.2, 5")
            .Reads(static _ => "");
        // The reader answers the empty string whatever the creature holds.
        r.Member(ObjectKinds.Creature, "view_hand_models",
                 help: "how many hand item models the creature's view draws now (0-2: built at a rhand/lhand " +
                       "hook of the current body and shown; a body without the hooks, as the environment " +
                       "suits, draws none); empty headless (no renderer) or before the view is built")
            .Cites("weapon-visibility.md 1.6")
            .Reads(static _ => "");
        // HeadItems.Hung decides from the world and the creature. A null result, meaning no head
        // item hangs, is turned into the empty string the help promises.
        r.Member(ObjectKinds.Creature, "head_item",
                 help: "the model of the head-slot item the creature hangs on its head now (lower case), by " +
                       "the rule alone: an item in the head slot, an appearance of MODELTYPE B with a head " +
                       "whose own nodes have GoggleHook, and in TSL not Kreia, Visas or the Handmaiden in " +
                       "row 454; empty when none")
            .Cites("head-items.md 1, 2")
            .Reads(static c => HeadItems.Hung(c.World, c.Creature()) ?? "");
        // Unlike head_item just above, this reader is an empty-string reader.
        r.Member(ObjectKinds.Creature, "view_head_item",
                 help: "the head-slot item model the creature's view draws now at its head's GoggleHook " +
                       "(lower case; hidden by an UnequipHItem conversation); empty when none is drawn, " +
                       "headless (no renderer) or before the view is built")
            .Cites("head-items.md 2.2, weapon-visibility.md 1.1")
            .Reads(static _ => "");
        // The registered reader returns the empty string.
        r.Member(ObjectKinds.Creature, "view_hum",
                 help: "the level the creature's loudest lit blade's hum plays at now (both channels combined, " +
                       "three decimals, after distance, obstruction and the silence behind a blocked line); " +
                       "empty with no hum voice, or headless (no renderer)")
            .Cites("lightsabers.md 1.1")
            .Reads(static _ => "");
        // As for view_hum, the reader here answers the empty string.
        r.Member(ObjectKinds.Creature, "view_hum_obstruction",
                 help: "that hum's sound obstruction now, two decimals (0 clear, 0.4 a wall, 0.55 a door, " +
                       "their sums up to 1): above 0 its level goes to 0; empty with no hum voice, or " +
                       "headless (no renderer)")
            .Cites("lightsabers.md 1.1, audio.md 4")
            .Reads(static _ => "");
        // The reader always answers empty.
        r.Member(ObjectKinds.Creature, "view_visible",
                 help: "1 while the creature's model is drawn (shown in the scene tree: not hidden by " +
                       "perception, room culling or a script), else 0; the same as query object's " +
                       "view_visible. Empty headless (no renderer) or before the view is built")
            .Cites("perception.md 12m")
            .Reads(static _ => "");
        // The registered reader answers the empty string.
        r.Member(ObjectKinds.Creature, "view_ghost",
                 help: "the haze the creature's model draws Pelbenia's ghost with (0 the Spirit of Ajunta " +
                       "Pall's look to 1 barely there, two decimals; GhostLook.Haze, a mod's brotorghosts.2da), " +
                       "`-` when it isn't drawn as a ghost; the same as query object's view_ghost_haze. " +
                       "Empty headless (no renderer) or before the view is built")
            .Cites("feature-ideas.md \"Ghost haze\"")
            .Reads(static _ => "");
        // The reader returns the empty string for any creature.
        r.Member(ObjectKinds.Creature, "view_speed",
                 help: "how fast the creature's model moved as drawn over the last frame (2D, m/s, two " +
                       "decimals): steady for a smooth motion; a puppet following in bursts shows it " +
                       "(feature-ideas.md \"Smoothed puppet follow\"); empty headless (no renderer) or " +
                       "before the view is built")
            .Cites("research/puppets.md 8 (Built: the smoothed follow)")
            .Reads(static _ => "");
        // The speed is printed with two decimals and the invariant culture, so the decimal point
        // is always a dot. For example, a DriveSpeed of 5.4 prints "5.40", and 15 prints "15.00".
        r.Member(ObjectKinds.Creature, "drive_speed",
                 help: "the speed the keyboard drive reported for the creature this frame (m/s, two " +
                       "decimals; 0 when the keyboard isn't driving it): 5.40 at a player's full run, " +
                       "15.00 with world.turbo on")
            .Cites("camera.md 4a, research/debug-shortcut.md 7.2")
            .Reads(static c => c.Creature().DriveSpeed.ToString("0.00", CultureInfo.InvariantCulture));
        // The registered reader answers the empty string.
        r.Member(ObjectKinds.Creature, "view_mix",
                 help: "the weight of the idle a puppet's model holds over its run while it follows " +
                       "(Pelbenia's smoothed puppet follow: 1 − its run share; about 0.5 behind a " +
                       "walking owner), two decimals, 0 when none; empty headless (no renderer) or " +
                       "before the view is built")
            .Cites("research/puppets.md 8 (Built: the smoothed follow)")
            .Reads(static _ => "");
        // The reader gives the empty string.
        r.Member(ObjectKinds.Creature, "view_lean",
                 help: "the tilt of the creature model's rootdummy node from upright as posed now, " +
                       "degrees to one decimal (the remote's lean: its run keys 20); empty without a " +
                       "rootdummy, headless (no renderer) or before the view is built")
            .Cites("research/puppets.md 8 (Built: the smoothed follow)")
            .Reads(static _ => "");
        // The reader answers the empty string for every creature.
        r.Member(ObjectKinds.Creature, "view_creaturelight",
                 help: "Pelbenia's creature shading (view.creatureshading pelbenia; " +
                       "unified-lighting-plan.md 13.4) at the creature's chest (feet + 1 m) as the shader " +
                       "computes it, on the CPU for a material of ambient and diffuse 1 and a normal " +
                       "facing up: `ratio=R scale=S lit=R,G,B ref=R,G,B static=R,G,B effect=R,G,B`, R the " +
                       "field's light (and the static lights' share) over the PC original's (1 = as the " +
                       "original, held within the band), S the band's scale on it (1 inside), lit the " +
                       "light drawn, ref the original's (dynamic ambient + the static lights), static and " +
                       "effect the held lights' sums, 0-255; computed whatever the mode; none when the " +
                       "creature isn't a lit model; empty headless (no renderer) or before the view is " +
                       "built")
            .Cites("unified-lighting-plan.md 13.4; research/lighting.md (Pelbenia implementation: " +
                   "creatures on the light field)")
            .Reads(static _ => "");
        // The registered reader returns the empty string.
        r.Member(ObjectKinds.Creature, "view_pulselights",
                 help: "how many of the lights the creature's body holds now are Pelbenia's pulse lights " +
                       "(view.emissivelights: the creatures-only twin of a room light beside a pulsing " +
                       "coloured panel, or such a panel's own light), a count: 0 where nothing pulses or " +
                       "with view.emissivelights off (after the held lights' fade, 3/s); empty headless " +
                       "(no renderer) or before the view is built")
            .Cites("research/lighting.md (Pelbenia: pulsing emissive lights on creatures)")
            .Reads(static _ => "");
        // The value comes straight from the creature's WalkingBackward flag, through the Bool
        // helper.
        r.Member(ObjectKinds.Creature, "walking_backward",
                 help: "1 while a path walk backs up facing against its travel (a two-point walk starting " +
                       "within 2 m of its end, more than 135 degrees off the facing: the step back from a " +
                       "target in front; ended for the rest of the walk by a sloping floor), else 0")
            .Cites("movement.md 1g, combat.md 5g.3 \"D, the walk backwards\"")
            .Reads(static c => Bool(c.Creature().WalkingBackward));
        // The answer is the Motion value's name as written by the enum's ToString.
        r.Member(ObjectKinds.Creature, "motion",
                 help: "the creature's movement as the server plays it: Idle, Walking or Running (query " +
                       "object's motion); a check that a walk never stops reads it")
            .Cites("movement.md 1g")
            .Reads(static c => c.Creature().Motion.ToString());
        // A null AnimationId gives the empty string. An id is printed with the Inv format
        // provider, so 10003 reads "10003".
        r.Member(ObjectKinds.Creature, "animation_id",
                 help: "the ANIMATION_* id of the clip asked for last (10000+ looping, 1000+ " +
                       "fire-and-forget), or empty for none or one asked for by name")
            .Cites("combat.md 6i.2a")
            .Reads(static c => c.Creature().AnimationId?.ToString(Inv) ?? "");
        // A null LoopAnimationId reads as empty. Any id, including -1, is printed as a plain
        // number.
        r.Member(ObjectKinds.Creature, "loop_animation",
                 help: "the last looping animation request (m_nLoopAnimation): its id, empty for the " +
                       "idle, -1 for a looping clip asked for without an id; the transition table (die, " +
                       "getup lead-ins) reads it")
            .Cites("combat.md 6i.2a")
            .Reads(static c => c.Creature().LoopAnimationId?.ToString(Inv) ?? "");
        // Party membership is asked of the world, not of the creature.
        r.Member(ObjectKinds.Creature, "inparty",
                 help: "1 when the creature is in the party (the player or a party NPC)")
            .Cites("world.md")
            .Reads(static c => Bool(c.World.IsPartyMember(c.Creature())));
        // This member can be read as a property and run as a command. The reader prints the mode
        // and a " fake" suffix. The command's answer prints only the mode, without the suffix.
        r.Member(ObjectKinds.Creature, "incombat", "[on|off]", "the server combat state: 0 out of combat, " +
                "else its mode (1 engaged, 2 alerted), with \" fake\" while TSL's SetFakeCombatState " +
                "holds the 8 s countdown; on puts the creature in combat as SetCombatState does " +
                "(alerted, the 8 s countdown restarting, so with no fight it ends on its own), off " +
                "ends it (for checks of what follows a fight's end: the holster's sheath, " +
                "weapon-visibility.md 5)")
            .Arg("on|off", "enter (alerted) or leave the combat state", "prints it")
            .Answers("`TAG: incombat MODE` (0 out of combat); as a property the mode " +
                "(`wait leader.incombat = 0`)")
            .Cites("combat.md 5i, script-functions.md 18.1")
            .Reads(static c =>
            {
                // The creature is taken from the call; the reader then tests it for null before it
                // reads any state.
                CreatureObject creature = c.Creature();
                // A missing creature, or one that is out of combat, reads "0". Otherwise the mode
                // is shown, for example "2 fake" for an alerted creature held by the fake
                // countdown.
                return creature is null || !creature.InCombat
                    ? "0"
                    : $"{creature.CombatStateMode}{(creature.FakeCombat ? " fake" : "")}";
            })
            .Runs(c =>
            {
                // The same creature is both changed and reported, so the answer reflects any
                // change the argument made.
                CreatureObject creature = c.Creature();
                // Without an argument nothing is changed and the state is only printed. With one,
                // OnOff parses argument 0, and the mode 2 passed matches the alerted mode the help
                // names.
                if (c.Has(0))
                    c.World.SetCombatState(creature, OnOff(c, 0), 2, false);
                // InCombat is read after the change, so "off" answers mode 0 and "on" answers the
                // mode the world then holds.
                return $"{creature}: incombat {(creature.InCombat ? creature.CombatStateMode : 0)}";
            });
        // An empty hand slot gives null from GetValueOrDefault. Null fails the { Powered: true }
        // pattern, so empty slots count as unlit, and one powered item in any hand slot answers
        // lit.
        r.Member(ObjectKinds.Creature, "blade",
                 help: "1 when an item in the creature's hands has its blade lit (a lightsaber powered on), " +
                       "else 0")
            .Cites("lightsabers.md 1-2")
            .Reads(static c =>
                Bool(LightsaberRules.HandSlots.Any(s =>
                    c.Creature().Equipment.GetValueOrDefault(s) is { Powered: true })));
        // The flag is read from the creature's own state.
        r.Member(ObjectKinds.Creature, "hands_hidden",
                 help: "1 while the creature's hand items aren't drawn (a HideEquippedItems clip or an " +
                       "UnequipItems conversation), else 0")
            .Cites("weapon-visibility.md 1")
            .Reads(static c => Bool(c.Creature().HandItemsHidden));

        // The root comes first, so the properties that Talk registers below have a "conversation"
        // object to hang on.
        r.Root("conversation",
            "the running conversation: its DLG, entry, owner and speakers (read-only; conversation " +
            "alone prints them all; query conversation in the control channel prints more)",
            "dialogue-animation.md, script-functions.md 12.14");
        // Talk hands each reader null when no conversation runs or the running one has ended. So
        // "active" reads lit only for a conversation that has not ended.
        Talk(r, "active", "1 while a conversation runs (not ended)", t => Bool(t is not null));
        // The ?. gives the empty string when no conversation runs.
        Talk(r, "resref", "the running conversation's DLG ResRef (empty with none)", t => t?.ResRef ?? "");
        // EntryIndex gets the possibly-null conversation as it is.
        Talk(r, "entry", "the DLG EntryList index of the entry shown (empty on a reply list or with none)",
            t => EntryIndex(t));
        // The null test comes first, and a null node from DialogNodeRef.Current also reads as
        // empty.
        Talk(r, "node", "the node shown, as a selector: E7 an entry, R12 a reply (empty with none)",
            t => t is null ? "" : DialogNodeRef.Current(t)?.ToString() ?? "");
        // Owner is read without a null check once a conversation exists. The help's empty answer
        // for the player relies on the owner's Tag being empty.
        Talk(r, "owner", "the conversation owner's tag (OBJECT_SELF of its scripts; empty for the player)",
            t => t?.Owner.Tag ?? "");
        // Speaker and Listener are both guarded for null, so a missing participant reads as empty
        // rather than failing.
        Talk(r, "speaker", "the current speaker's tag", t => t?.Speaker?.Tag ?? "");
        Talk(r, "listener", "the current listener's tag", t => t?.Listener?.Tag ?? "");
        // The reader gives VoiceResRef or the empty string.
        Talk(r, "voice", "the ResRef of the last voice a shown entry started, found or missing (a TSL " +
            "alien voice with its variant digit, dialogue-animation.md 16.2; empty before any)",
            t => t?.VoiceResRef ?? "");
        // A voice is counted as found only when Voice is not null. No conversation also reads as
        // not found.
        Talk(r, "voice_found", "1 when the shown entry's voice file was found (it plays), 0 when it names " +
            "none or a missing file", t => Bool(t?.Voice is not null));
        // With no conversation, the ?? false makes this read as not voiced.
        Talk(r, "voiced", "1 when the shown entry counts as voiced for its timer: SoundExists bit 0, or in " +
            "a module with no _s.rim or with a .mod the file (dialogue-animation.md 16.1a step 5)",
            t => Bool(t?.EntryVoiced ?? false));
        // The reader falls back to false when no conversation runs.
        Talk(r, "shows_text", "1 when the shown line's text is drawn: Subtitles on, a node that forces its " +
            "text, or a missing file's force (dialogue-animation.md 16.4, 16.1a step 5)",
            t => Bool(t?.ShowsText ?? false));
        Talk(r, "camera", "the camera animation the shown node draws from, as CLIP@SECONDS (the clip's own " +
            "time: a clip a later node names again runs on, dialogue-animation.md 12.10), rest when it " +
            "names a clip the camera model lacks and none has played, empty for a CameraAngle shot",
            t => t is { CameraOnHook: true }
                ? t.CameraClip is { } clip ? clip.Name.ToLowerInvariant() + "@" + t.CameraTime.ToString("0.000", Inv)
                    : "rest"
                : "");
        // With no conversation the reader falls back to false.
        Talk(r, "waiting_participant", "1 while an entry is held for a missing AnimList participant " +
            "(the 1.5 s retry, script-functions.md 12.14c item 7)",
            t => Bool(t?.WaitingForParticipant ?? false));
        // The reader falls back to false when no conversation runs.
        Talk(r, "panel_shown", "1 once the conversation shows its bars and dialogue panel: from its first " +
            "entry shown, not its start (research/ui.md 9.1, camera.md 8j)",
            t => Bool(t?.PanelShown ?? false));
        // ControlQueries.RepliesWaiting gets the possibly-null conversation, so the console and
        // the control query read the same rule.
        Talk(r, "replies_waiting", "1 when a reply list waits for the player (what --replies answers)",
            t => Bool(ControlQueries.RepliesWaiting(t)));
        // This member gives the same answer as conversation.resref through Running, so the two
        // agree after a conversation ends.
        r.Member("world", "conversation", "",
                "the running conversation's DLG ResRef (empty with none): conversation.resref")
            .Cites("console-audit.md 4")
            .Reads(static c => Running(c)?.ResRef ?? "");
    }

    /// <summary>
    /// Running is the one place where "no conversation" is decided. Both the world member and every
    /// Talk reader use it.
    /// </summary>
    private static Conversation? Running(ConsoleCall c)
    {
        // The world's conversation can still be set after it has ended, so the Ended test that
        // follows is what makes an ended conversation read as none.
        Conversation? t = c.World.Conversation;
        // An ended conversation is returned as null, the same as no conversation at all.
        return t is null || t.Ended ? null : t;
    }

    /// <summary>
    /// The ! only quiets the compiler's null check. Running can still give null, and each reader
    /// registered through Talk receives it.
    /// </summary>
    private static void Talk(ConsoleRegistry r, string name, string help, Func<Conversation, string> read) =>
        r.Member("conversation", name, help: help).Reads(c => read(Running(c)!));

    /// <summary>
    /// Axis 4, the world handles OBJECT (console-audit.md 4.1), beyond what <see cref="ConsoleRegistry"/>
    /// holds: focus, which needs <see cref="IConsoleFocus"/>.
    /// </summary>
    private static void Handles(ConsoleRegistry r)
    {
        // The getter returns null when the registry has no focus provider, so target reads as no
        // object outside a game that sets one.
        r.Handle("target",
            "the leader's focus, the object the HUD's target box shows (kept while a menu or " +
            "conversation hides the box). `target = TAG` focuses an object as a click on it does, " +
            "with no order (the control channel's `focus TAG`); `target = none` clears it. Not a " +
            "creature's `target` property (its combat target): a handle wins, so `target.target` is " +
            "the focus's combat target.",
            w => r.Focus?.Focused(w)).Assign = c =>
            {
                // Assigning without a focus provider is an error, unlike reading, which just gives
                // null.
                IConsoleFocus focus = r.Focus ?? throw new ConsoleException("target: no focus here (the game sets it)");
                // A value that splits into exactly one token is taken as that token. Anything
                // else, such as several words, is used whole as typed, and a null assignment
                // becomes the empty string.
                string value = ConsoleLine.Tokenize(c.Assigned ?? "") is [var v] ? v : c.Assigned ?? "";
                // "none", in any case, clears the focus by passing null. Any other value must
                // resolve to an object, or the assignment fails naming the value.
                GameObject? instance = value.Equals("none", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : r.ResolveObject(c.World, value, false)
                        ?? throw new ConsoleException($"nothing tagged '{value}'");
                // A non-null answer from Focus is a refusal, and it is raised as an error with the
                // reason.
                string? why = focus.Focus(c.World, instance);
                if (why != null)
                    throw new ConsoleException($"target: {why}");
                // The answer reads the focus back after the change, so it shows what the focus now
                // holds, with "none" when nothing is focused.
                return $"target={focus.Focused(c.World)?.Tag ?? "none"}";
            };
        // While the console session is open, the answer is the object hovered at opening. It is
        // dropped as null once destroyed or when it belongs to a world other than the one asked
        // about. While closed, the focus provider's current hover is used, and that is null
        // without a provider.
        r.Handle("hovered",
            "the object under the pointer when the ~ console opened (typed elsewhere, or with the " +
            "panel closed, the one under the pointer now).",
            w => r.Session.IsOpen
                ? r.Session.HoveredAtOpen is { Destroyed: false } h && h.World == w ? h : null
                : r.Focus?.Hovered(w));
    }
}
