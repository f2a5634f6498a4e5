/*
 * Registers console commands that act on whole objects, areas and several roots. Each command is
 * added to a ConsoleRegistry as a member with its usage, help, answer text and a delegate. The
 * delegate gets a ConsoleCall, acts through the call's GameWorld and returns the reply line.
 * Objects registers the object-kind members, then calls EventMember and Area. Roots registers the
 * global, party, world and dice roots and the roots after them, and HostReport registers the
 * report root. Shared helpers build a visual effect from the first argument, list the globals that
 * are set, and map a party slot to its usual creature template.
 */
namespace Pelbenia.Core.World.Commands;

/// <summary>The console's members on whole objects: .open/.close/.lock/.unlock/.security, .destroy,
/// .run, .vfx and .beam, an area's .spawn, .item.floor, .traps and .revealmap, a trap's .detected
/// and .detectable, a store's .open (as OpenStore), and .event.</summary>
public static partial class WorldConsole
{
    /// <summary>
    /// Turns argument i into a bool: on, 1 and true give true, and off, 0 and false give false, in
    /// any letter case. Any other word throws the call's usage error instead of guessing.
    /// </summary>
    private static bool OnOff(ConsoleCall c, int i) => c.Arg(i).ToLowerInvariant() switch
    {
        "on" or "1" or "true" => true,
        "off" or "0" or "false" => false,
        _ => throw c.Usage(),
    };

    /// <summary>
    /// The same member name can be registered under different object kinds, as with open on
    /// Situated and on Store, and vfx on Placed and on Area. Area is chained at the end so these
    /// area members are registered as well.
    /// </summary>
    private static void Objects(ConsoleRegistry r)
    {
        r.Member(ObjectKinds.Situated, "open", "", "opens a door or container at once: no animation, no events").Answers("`TAG opened`").Cites("movement.md (doors)")
            .Runs(c => SetOpen(c, true));
        r.Member(ObjectKinds.Situated, "close", "", "closes a door or container at once: no animation, no events").Answers("`TAG closed`")
            .Runs(c => SetOpen(c, false));
        r.Member(ObjectKinds.Situated, "lock", "", "locks it").Answers("`TAG locked`")
            .Runs(c => SetLocked(c, true));
        r.Member(ObjectKinds.Situated, "unlock", "", "unlocks it").Answers("`TAG unlocked`")
            .Runs(c => SetLocked(c, false));
        r.Member(ObjectKinds.Situated, "security", "", "the leader uses Security on it, as the Security action box does").NoCheat().Answers("`LEADER uses Security on TAG`, or that it can't").Cites("skills-feats-powers.md (Security)").AfterClose()
            .Runs(c =>
            {
                // The object is read before the leader; UseSecurity's bool chooses between the
                // success line and the refusal.
                var o = c.Object();
                var who = c.Leader;
                return c.World.UseSecurity(o, who) ? $"{who} uses Security on {o}" : $"{who} can't use Security";
            });
        // Each tuple registers one TrapHolder member. Its lambda captures that iteration's name
        // and subskill, so disarm passes 0 and flag passes 100 to UseDemolitions.
        foreach (var (name, subskill, help) in new[]
        {
            ("disarm", 0, "the leader's Demolitions action on its trap: disable"),
            ("recover", 101, "the leader's Demolitions action on its trap: recover (the trap kit)"),
            ("flag", 100, "the leader's Demolitions action on its trap: flag it"),
            ("examine", 102, "the leader's Demolitions action on its trap: examine it"),
        })
            r.Member(ObjectKinds.TrapHolder, name, "", help).NoCheat().Answers($"`{name} queued on TAG`, or `cannot use Demolitions`").Cites("traps.md 6").AfterClose()
                .Runs(c =>
                {
                    var o = c.Object();
                    var who = c.World.Leader;
                    // A missing leader gives the same "cannot use Demolitions" answer as a refused
                    // action, without calling UseDemolitions.
                    return who != null && c.World.UseDemolitions(who, o, subskill)
                        ? $"{name} queued on {o}" : "cannot use Demolitions";
                });
        r.Member(ObjectKinds.Trigger, "detected", "[party|WHO|off]", "check tooling: whether the leader knows of the mine (in its detected-by list, or friendly to it: the targetable mine and its 10144 look); party adds every party member to the list as a party detector's successful roll does, WHO that creature alone (SetTrapDetectedBy), off empties it, with no roll, feedback line or flag, so a check doesn't wait on Awareness rolls")
            .Arg("party|WHO|off", "who detects it, or off", "prints it").Answers("`TAG: detected by NAME, ...` (or `by nobody`)").Cites("traps.md 4, 5")
            .Reads(c => Bool(c.Object() is TriggerObject { } t && t.IsTrap && c.World.Leader is { } leader && c.World.TrapKnownTo(t, leader)))
            .Runs(c =>
            {
                // Non-trap triggers are refused here, before DetectedBy is touched.
                if (c.Object() is not TriggerObject { IsTrap: true } t) throw new ConsoleException($"{c.Object()} isn't a trap");
                // off empties the list, party adds each current party member through
                // AddTrapDetector, and any other word is resolved as a creature.
                if (c.Is(0, "off")) t.DetectedBy.Clear();
                else if (c.Is(0, "party"))
                    foreach (var m in c.World.PartyMembers) c.World.AddTrapDetector(t, m);
                else c.World.AddTrapDetector(t, c.Creature(0));
                // Ids that Get cannot resolve, or that give a null string, are dropped, so stale
                // detectors are not printed. An empty result prints "nobody".
                var names = t.DetectedBy.Select(id => c.World.Get(id)?.ToString())
                    .Where(n => n != null).ToList();
                return $"{t}: detected by {(names.Count == 0 ? "nobody" : string.Join(", ", names))}";
            });
        r.Member(ObjectKinds.Trigger, "detectable", "[on|off]", "check tooling: TrapDetectable, whether detection can find the mine at all (off keeps a mine hidden from a companion with Awareness, so a check can walk past it undetected)")
            .Arg("on|off", "the new value", "prints it").Answers("`TAG: detectable on|off`").Cites("traps.md 4")
            .Reads(c => Bool(c.Object() is TriggerObject { } t && t.TrapDetectable))
            .Runs(c =>
            {
                if (c.Object() is not TriggerObject { IsTrap: true } t) throw new ConsoleException($"{c.Object()} isn't a trap");
                // Only on or off changes the flag. With any other first argument, or none, the
                // current value is printed unchanged.
                if (c.Is(0, "on") || c.Is(0, "off")) t.TrapDetectable = c.Is(0, "on");
                return $"{t}: detectable {(t.TrapDetectable ? "on" : "off")}";
            });
        r.Member(ObjectKinds.Store, "open", "[BONUSUP BONUSDOWN]", "OpenStore for the leader, as a script calls it: the screen opens unless a conversation or the in-game menu is up").Arg("BONUSUP", "the bonus mark-up", "0").Arg("BONUSDOWN", "the bonus mark-down", "0").Answers("`OpenStore TAG (N entries, mark-up M+B, mark-down D+B)`").Cites("stores.md 3").AfterClose()
            .Runs(c =>
            {
                // The cast relies on the member being registered for ObjectKinds.Store.
                var s = (StoreObject)c.Object();
                // Both bonus arguments default to 0. The reply reads the store's mark-ups after
                // OpenStore, so it shows the values as they stand after the call.
                c.World.OpenStore(s, c.World.Leader, c.Int(0, 0), c.Int(1, 0));
                return $"OpenStore {s} ({s.Inventory.Count} entries, mark-up {s.MarkUp}+{s.BonusMarkUp}, mark-down {s.MarkDown}+{s.BonusMarkDown})";
            });
        r.Member(ObjectKinds.Placed, "destroy", "[fade [DELAY]]", "destroys the object at once (a tag with spaces is quoted: \"Power Conductor\".destroy); with fade, as DestroyObject(OBJECT, 0.0, FALSE, DELAY) does: the destroy event, so a creature or corpse is held DELAY seconds and then fades out over 2 s (remains.md 1d, 7.6; for fade checks such as a bump-lit body's, feature-ideas.md \"Bump-lit skins fade\")")
            .Arg("fade", "the word fade: DestroyObject's event and fade", "destroyed at once, no fade").Arg("DELAY", "fDelayUntilFade, seconds", "0").Answers("`TAG destroyed`, or `TAG destroy posted (fade after DELAY s)`").Cites("research/remains.md 1d, 7.6")
            .Runs(c =>
            {
                var o = c.Object();
                // With fade, the party step runs first and then a destroy event is posted with
                // ScriptedDestroy carrying the delay. The object is not destroyed here.
                if (c.Is(0, "fade"))
                {
                    var delay = c.Float(1, 0f);
                    c.World.DestroyObjectPartyStep(o);
                    c.World.PostDestroyEvent(o, 0f, o.Id, new ScriptedDestroy(false, delay));
                    // The delay is formatted with the invariant culture and up to two decimals.
                    // For example, 1.5 prints "1.5" and 2 prints "2".
                    return FormattableString.Invariant($"{o} destroy posted (fade after {delay:0.##} s)");
                }
                // Without fade, any argument at all is a usage error; only the bare form destroys
                // at once.
                if (c.Has(0)) throw c.Usage();
                c.World.Destroy(o);
                return $"{o} destroyed";
            });
        // A null script result prints "no result".
        r.Member(ObjectKinds.Any, "run", "RESREF", "runs a script as the object (OBJECT_SELF), without an event's context").Arg("RESREF", "the script").Answers("`RESREF on TAG: RESULT`").Cites("script-vm.md").AfterClose()
            .Runs(c => { var o = c.Object(); return $"{c.Arg(0)} on {o}: {c.World.RunScript(c.Arg(0), o.Id)?.ToString() ?? "no result"}"; });
        EventMember(r);
        r.Member(ObjectKinds.Placed, "vfx", "ROW [SECONDS|perm]", "plays a visualeffects.2da row on the object from the leader: instant, or a duration visual (a D row loops until it ends) temporary for SECONDS or permanent").Arg("ROW", "the visualeffects.2da row").Arg("SECONDS", "temporary for that long, or perm for permanent", "instant").Answers("`visual effect ROW`").Cites("effects.md, research/hit-visuals.md")
            .Runs(c =>
            {
                var e = VisualEffect(c);
                // No second argument gives an instant effect. "perm" gives a permanent effect with
                // 0 seconds, and any other value is parsed as the seconds of a temporary effect.
                var (duration, seconds) = c.Has(1)
                    ? c.Is(1, "perm") ? (EffectDuration.Permanent, 0f) : (EffectDuration.Temporary, c.Float(1))
                    : (EffectDuration.Instant, 0f);
                c.World.ApplyEffect(c.Object(), e, duration, seconds, fromScript: false);
                return "visual effect " + c.Arg(0);
            });
        r.Member(ObjectKinds.Placed, "beam", "ROW OTHER [SECONDS] [NODE]", "EffectBeam(ROW, this object, NODE, FALSE) applied temporary to OTHER, made by this object (k_sp1_generic's call); e.g. 2038 Force Lightning, 2029 Drain Life").Arg("ROW", "a beam row (2026-2029, 2037, 2038, 2049-2053, 2061, 2065, 2066)").Arg("OTHER", "the object the beam goes to").Arg("SECONDS", "its duration", "3").Arg("NODE", "the BODY_NODE it starts from", "0, the hand").Answers("`beam ROW from TAG to OTHER for S s`").Cites("effects.md 3, 6")
            .Runs(c =>
            {
                // An invalid row returns a message instead of throwing, so no effect is built or
                // applied.
                if (!Effect.IsBeamRow(c.Int(0))) return c.Arg(0) + " isn't a beam row (2026-2029, 2037, 2038, 2049-2053, 2061, 2065, 2066)";
                var from = c.Object();
                var to = c.Object(1);
                // The effect is created by the source object and applied to the other object.
                // Ints[0] holds the row, Objects[0] the source and Ints[3] the NODE argument,
                // which defaults to 0.
                var e = new Effect(EffectTypes.Visual) { Creator = from.Id };
                e.Ints[0] = c.Int(0);
                e.Ints[1] = 1;
                e.Objects[0] = from.Id;
                e.Ints[3] = c.Int(3, 0);
                // SECONDS defaults to 3, so "2038 OTHER" gives a 3-second temporary beam.
                var seconds = c.Float(2, 3f);
                c.World.ApplyEffect(to, e, EffectDuration.Temporary, seconds, fromScript: false);
                return $"beam {c.Arg(0)} from {from} to {to} for {seconds} s";
            });
        Area(r);
    }

    /// <summary>
    /// The ROW is read from argument 0, so every member that uses this helper must take ROW first.
    /// The creator is the call's Creator.
    /// </summary>
    private static Effect VisualEffect(ConsoleCall c) => new(EffectTypes.Visual) { Creator = c.Creator, Ints = { [0] = c.Int(0) } };

    /// <summary>
    /// The world is passed along with the object, unlike SetLocked, which hands DebugCommands only
    /// the object.
    /// </summary>
    private static string SetOpen(ConsoleCall c, bool open)
    {
        var o = c.Object();
        DebugCommands.SetOpen(c.World, o, open);
        return $"{o} {(open ? "opened" : "closed")}";
    }

    private static string SetLocked(ConsoleCall c, bool locked)
    {
        var o = c.Object();
        DebugCommands.SetLocked(o, locked);
        return $"{o} {(locked ? "locked" : "unlocked")}";
    }

    /// <summary>
    /// Area-kind members place things relative to the leader. Where X Y is given, the leader's Z is
    /// kept so that a height is still supplied.
    /// </summary>
    private static void Area(ConsoleRegistry r)
    {
        r.Member(ObjectKinds.Area, "vfx", "ROW here|at X Y", "plays a visualeffects.2da row as ApplyEffectAtLocation, a point effect: at the leader's feet (here) or at X Y at the leader's height").Arg("ROW", "the visualeffects.2da row").Arg("here|at X Y", "where: the leader's position, or that point").Answers("`visual effect ROW`").Cites("effects.md")
            .Runs(c =>
            {
                var leader = c.Leader;
                var effect = VisualEffect(c);
                // here uses the leader's full position. at takes X and Y from arguments 2 and 3
                // with the leader's Z, and any other word is a usage error.
                if (c.Is(1, "here")) c.World.ApplyEffectAt(leader.Position, effect);
                else if (c.Is(1, "at")) c.World.ApplyEffectAt(new System.Numerics.Vector3(c.Float(2), c.Float(3), leader.Position.Z), effect);
                else throw c.Usage();
                return "visual effect " + c.Arg(0);
            });
        r.Member(ObjectKinds.Area, "spawn", "TEMPLATE [TAG [X Y]]", "CreateObject(OBJECT_TYPE_CREATURE): 3 m ahead of the leader (a safe spot), or at X Y on the floor, facing the leader; drawn at once, a check not needing the arrival hold (perception.md 12m)").Arg("TEMPLATE", "the creature template").Arg("TAG", "replaces the template's tag, so TAG.kill finds each", "the template's").Arg("X Y", "where (the leader's height picks the floor)", "3 m ahead of the leader").Answers("`spawned TAG at <X, Y, Z>`").Cites("world.md")
            .Runs(c =>
            {
                var world = c.World;
                var leader = c.Leader;
                // The explicit point is used only when argument 3 exists. Otherwise the spawn
                // point is 3 m along the leader's facing vector: a leader at (10, 5, 0) facing +Y
                // gives (10, 8, 0) before SafeLocation adjusts it.
                var position = c.Has(3)
                    ? new System.Numerics.Vector3(c.Float(2), c.Float(3), leader.Position.Z)
                    : leader.Position + Pelbenia.Core.World.Targeting.FacingVector(leader) * 3f;
                // The spawn is drawn at once, not held for its arrival.
                var creature = AreaPopulator.SpawnCreature(world,
                    c.Arg(0), world.SafeLocation(position, AreaPopulator.CreatureSize(world, c.Arg(0)), null),
                    leader.Facing + MathF.PI);
                GameWorld.ReleaseBody(creature);
                // A null creature means the template was not found. The tag is replaced only after
                // a successful spawn.
                if (creature == null) return "no creature template '" + c.Arg(0) + "'";
                if (c.Has(1)) world.Retag(creature, c.Arg(1));
                return $"spawned {creature} at {creature.Position}";
            });
        r.Member(ObjectKinds.Area, "item.floor", "TEMPLATE [X Y [DEGREES]]", "CreateItemOnFloor: the item lying on the floor 2 m ahead of the leader, or at X Y (the leader's height picks the floor), facing DEGREES").Arg("TEMPLATE", "the item template").Arg("X Y", "where", "2 m ahead of the leader").Arg("DEGREES", "its facing, game degrees from +Y counter-clockwise", "0").Answers("`ITEM on the floor at <X, Y, Z>`").Cites("world.md \"Items on the floor\"")
            .Runs(c =>
            {
                var leader = c.Leader;
                // Here X Y are arguments 1 and 2, so DEGREES is argument 3. The default point is 2
                // m ahead of the leader.
                var position = c.Has(2)
                    ? new System.Numerics.Vector3(c.Float(1), c.Float(2), leader.Position.Z)
                    : leader.Position + Pelbenia.Core.World.Targeting.FacingVector(leader) * 2f;
                // Degrees are converted to radians, so 90 gives π/2, about 1.5708.
                var facing = c.Float(3, 0f) * MathF.PI / 180f;
                var item = FloorItems.Create(c.World, c.Arg(0), position, facing);
                if (item == null) return "no item '" + c.Arg(0) + "'";
                return $"{item} on the floor at {item.Position}";
            });
        r.Member(ObjectKinds.Area, "traps", "", "the area trap list: a summary line (live traps, the party's, the leader's trap kits) for probes to fail on, then one line per trap").NoCheat()
            .Answers("`mines total=N party=N kits=N`, then `TAG id=... type=... detect=... disarm=... shown=... hostile=... flagged=... party=...` per trap").Cites("traps.md 1d")
            .Runs(c =>
            {
                var world = c.World;
                var leader = world.Leader;
                // Destroyed traps are left out of both the count and the per-trap lines.
                var live = world.Traps.Where(trap => !trap.Destroyed).ToList();
                // Kits counts the undestroyed items in the leader's repository that have a trap
                // property, summed by stack size: stacks of 3 and 1 give kits=4. Without a leader
                // the count is 0.
                var kits = leader == null ? 0 : world.RepositoryOf(leader)
                    .Where(item => !item.Destroyed && item.Properties.Any(p => p.Property == ItemPropertyRows.Trap))
                    .Sum(item => item.StackSize);
                // The id is printed in hexadecimal. Each field comes straight from the trigger, so
                // this line can be compared across runs.
                string Line(TriggerObject trap) =>
                    $"{trap.Tag} id={trap.Id:X} type={trap.TrapType} at={trap.Position} detect={trap.DetectDC} disarm={trap.DisarmDC} shown={trap.TrapShown} hostile={trap.TrapHostileToPlayer} flagged={trap.Flagged} party={trap.SetByPlayerParty}";
                return $"mines total={live.Count} party={live.Count(trap => trap.SetByPlayerParty)} kits={kits}\n"
                    + string.Join("\n", live.Select(Line));
            });
        r.Member(ObjectKinds.Area, "revealmap", "[RADIUS X Y]", "RevealMap as a script calls it: the whole map, or RADIUS grid cells around X,Y (the original's console revealmap toggles the map screen's fog drawing instead)").Arg("RADIUS X Y", "cells around that point", "the whole map").Answers("`map revealed`, `revealed R cells around X,Y`, or `the area has no map`").Cites("ui.md 1.3 \"Cheat flag\"")
            .Runs(c =>
            {
                var map = c.World.Map;
                if (map == null) return "the area has no map";
                // Fewer than three arguments reveal the whole map. This includes giving RADIUS
                // alone, or RADIUS and X.
                if (!c.Has(2))
                {
                    map.RevealAll();
                    return "map revealed";
                }
                // Z is fixed at 0 because only X and Y are used to pick the cells.
                var at = new System.Numerics.Vector3(c.Float(1), c.Float(2), 0f);
                map.Reveal(at, c.Int(0));
                return $"revealed {c.Arg(0)} cells around {at.X},{at.Y}";
            });
    }

    /// <summary>The report window's members (problem-reports.md): the report root with its window
    /// line, the steps and the local stub server.</summary>
    private static void HostReport(ConsoleRegistry r)
    {
        // The root is registered before its members, because each Member call names the root by
        // the string "report".
        r.Root("report", "Pelbenia's problem report window (the in-game menu's Report a Problem) for checks: open, fill, submit, send, and a local stub server to send to (the game adds them)", "");
        r.Member("report", "window", "", "what the report window shows: shown, the step (Compose, Preparing, Consent, Sending, Done), the note's length, the save box (on, off, or unavailable with the reason), the address reports go to (none: this build saves them to a file), the consent list (files=NAME:SIZE,...), the result (id= or error=) and the local copy's path (copy=), then the dialog box's line (ui.dialog's)")
            .Reads(_ => "report: shown=0").Cites("problem-reports.md").NoWorld();
        r.Member("report", "open", "", "opens the report window as the menu's Report a Problem does (over the menu if it is open; the game pauses while it is up)").Answers("the report.window line, or an error (no module loaded, the window already open)").Cites("problem-reports.md").AfterClose();
        r.Member("report", "note", "TEXT...", "sets the note as typing it does (at most 4000 characters)")
            .Arg("TEXT", "the note; the words are joined by spaces").Answers("`report: note N characters`, or an error (the window isn't on its first step)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "save", "on|off", "ticks or clears \"Include game save\"")
            .Arg("on|off", "the box").Answers("`report: save on|off`, or an error (not on the first step, or no save can be made here: the reason)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "submit", "", "Submit: builds the report (the save into a temporary folder, the logs, the options file) and shows the consent list").Answers("`report: preparing`, or an error (not on the first step)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "send", "", "the consent step's Send (or Save, in a build with no report address): nothing leaves the machine before it").Answers("`report: sending N bytes to URL`, `report: saving`, or an error (not on the consent step)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "back", "", "the consent step's Back: the first step again, the note kept").Answers("`report: back`, or an error (not on the consent step)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "close", "", "closes the window from any step but Sending (Cancel, or the last step's OK); the temporary save is deleted").Answers("`report: closed`, or an error (not open, or sending)").Cites("problem-reports.md").NoWorld();
        r.Member("report", "stub", "[on|off|fail STATUS|slow SECONDS]", "a local stand-in for the reports server (ReportStubServer on 127.0.0.1, a free port) that this session's reports go to: on starts it, off stops it (the build's address again), fail answers every report with STATUS, slow waits SECONDS before answering").Arg("on|off|fail STATUS|slow SECONDS", "what to do", "prints the stub's state").Answers("`report: stub on URL received=N` or `report: stub off`").Cites("problem-reports.md").NoWorld();
    }

    private static void Roots(ConsoleRegistry r)
    {
        Global(r);
        Party(r);
        World(r);
        // MembersCheat is set on the dice root itself, so it applies to the root's members as a
        // group rather than being set member by member.
        r.Root("dice", "the script dice (check tooling)", "").MembersCheat = true;
        r.Member("dice", "next", "[N...]", "the next script dice calls (d2..d100) return these values, one per call, then rolling resumes; no value clears them (e.g. dice.next 1 before the galaxy map's Travel takes the direct trip, dice.next 100 the turret)").Arg("N...", "the values, in order", "clears the queue").Answers("`forced rolls: [N,...]`").Cites("galaxy-map.md 10.3")
            .Runs(c =>
            {
                var queue = c.World.ForcedRolls;
                // With no values the queue is cleared. Otherwise the values are appended to
                // whatever is queued: a queue holding [5] followed by "dice.next 1 2" becomes
                // [5,1,2].
                if (c.Count == 0) queue.Clear();
                for (var i = 0; i < c.Count; i++) queue.Enqueue(c.Int(i));
                return "forced rolls: [" + string.Join(',', queue) + "]";
            });
        View(r);
        MiniGame(r);
        PazaakRoot(r);
        StationRoot(r);
        UpgradeRoot(r);
    }

    /// <summary>The globals root: reads or sets a global by name, and lists the set ones (also
    /// when the root stands alone).</summary>
    private static void Global(ConsoleRegistry r)
    {
        var global = r.Root("global", "the campaign's globals (globalcat.2da)", "save-load.md");
        global.DynamicUsage = "NAME [= VALUE]";
        global.DynamicHelp = "reads a global, or sets it by its globalcat.2da type (true/false/1/0 for booleans; a string takes the rest of the line). Answers `NAME = VALUE`, or that it isn't declared.";
        // An assignment sets the global. A bare name reads it, and any argument without "=" throws
        // the assignment usage.
        global.Dynamic = c => c.Assigned is { } value
            ? DebugCommands.SetGlobal(c.World.Globals, c.MemberName, value)
            : c.Count <= 0
                ? DebugCommands.GetGlobal(c.World.Globals, c.MemberName)
                : throw new ConsoleException("usage: global." + c.MemberName + " = VALUE");
        // Only the assigning form is reported as a cheat, so reads stay available.
        global.DynamicCheats = c => c.Assigned is not null;
        // The root given alone lists every set global, with no filter.
        global.Alone = c => ListGlobals(c.World.Globals, "");
        r.Member("global", "list", "[FILTER]", "the globals that are set (true booleans, non-zero numbers)")
            .Arg("FILTER", "only names containing this (case-insensitive)", "every name").Answers("`NAME NAME=N ...` on one line, or `no globals set`")
            .Runs(c => ListGlobals(c.World.Globals, c.Has(0) ? c.Arg(0) : ""));
    }

    /// <summary>
    /// Booleans are printed as their bare name and numbers as NAME=value, each followed by a space.
    /// For example, A and N=3 give "A N=3 ". The filter is a case-insensitive substring, and an
    /// empty filter matches every name.
    /// </summary>
    private static string ListGlobals(Pelbenia.Core.World.GlobalVariables globals, string filter)
    {
        var parts = new System.Text.StringBuilder();
        foreach (var (name, value) in globals.Booleans.Where(p => filter.Length == 0 || p.Key.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            parts.Append(name).Append(' ');
        foreach (var (name, value) in globals.Numbers.Where(p => filter.Length == 0 || p.Key.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            parts.Append(name).Append('=').Append(value).Append(' ');
        return parts.Length > 0 ? parts.ToString() : "no globals set";
    }

    /// <summary>The UTC template that a party slot's usual name gives ("p_" and the name), or null
    /// when the slot has none or no such template exists.</summary>
    internal static string UsualPartyTemplate(GameWorld world, int slot) => UsualPartyTemplate(world.Data, world.FunctionTable, slot);

    /// <summary>The usual-name formula on its own, from the game data and engine table only.</summary>
    public static string UsualPartyTemplate(Game.GameData data, Scripting.EngineFunctionTable functions, int slot)
    {
        // The slot name is the first key in the engine table's slot names whose value equals the
        // slot. A slot with no entry gives null.
        var slotName = ConsoleRegistry.SlotNames(functions)
            .Where(p => p.Value == slot).Select(p => p.Key)
            .FirstOrDefault();
        if (slotName is null) return null;
        // Some slot names are spelled differently in the template name depending on the game. In
        // K1, bastila becomes bastilla, so the template is p_bastilla.
        var name = data.Install.Game switch
        {
            Game.GameKind.K1 when slotName == "bastila" => "bastilla",
            Game.GameKind.K1 when slotName == "canderous" => "cand",
            Game.GameKind.TSL when slotName == "canderous" => "mand",
            _ => slotName,
        };
        var template = "p_" + name;
        // The template is returned only when a UTC resource with that name can be read; otherwise
        // the result is null.
        return data.TryReadGff(template, Resources.ResourceType.Utc) is not null ? template : null;
    }
}
