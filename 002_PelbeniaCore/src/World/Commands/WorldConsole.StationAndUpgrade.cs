/*
 * Registers two console command families that drive the workbench/lab station and the TSL upgrade
 * screen with no view up, each command returning a text report. The station commands find the open
 * request through Open, which prefers the lab. They reach its create/breakdown session through
 * Session, which throws when none is up, so station.open must come before mode, group, filter,
 * rows, select, do, yes and no. The upgrade commands all act on the shared world.TslUpgradeScreen,
 * and UpgradeState prints either its item list or one item's slots, depending on whether the
 * screen holds a session. upgrade.open must come first, then row/openrow, then slot and pick,
 * ending with assemble, back or close.
 */
using System;
using System.Linq;
using System.Text;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>
    /// station.* (new-ui-plan.md "Built: TSL workbench and lab station"): the request a script or a
    /// skipped terminal makes, the screen driven with no view up, and the creation/breakdown session under
    /// it (research/item-creation-tsl.md "Pelbenia implementation"). station alone prints the state.
    /// </summary>
    private static void StationRoot(ConsoleRegistry r)
    {
        // The Alone handler runs when the root is typed with no member, and prints the same report
        // the other station commands end with.
        r.Root("station", "TSL's workbench and lab station: the request a script or a skipped terminal makes, and its create/breakdown session; station alone prints the state", StationCites)
            .Alone = world => StationState(world.World);
        r.Member("station", "open", "workbench|lab [TABS] [TABLE]",
                "opens a station request as a script would (ShowUpgradeScreen / ShowChemicalUpgradeScreen), shown when a view listens and driven by these commands either way")
            .Cheats().Arg("workbench|lab", "the station").Arg("TABS", "all, create (Create and Breakdown) or upgrade; the lab always create", "all at a workbench")
            .Arg("TABLE", "the recipe table (sOverride2DA: itemcreatemira, tutitemcreate)", "the station's own")
            .Answers("the state lines, or `refused (that station's screen is up)`").Cites(StationCites).AfterClose(null)
            .Runs(c => {
                var world = c.World;
                // Anything other than workbench or lab as the first argument is a usage error, so
                // the kind is settled before any tab or table parsing.
                bool lab = c.Is(0, "lab");
                if (!lab && !c.Is(0, "workbench")) throw c.Usage();
                // The tabs value is a flag combination. "upgrade" gives 1 alone. "create", or any
                // lab call not asking for upgrade, gives 4|2 (6). Everything else gives 4|2|1 (7).
                // For example, "station open workbench" yields 7 and "station open lab" yields 6.
                var tabs = (ItemStationTabs)(c.Is(1, "upgrade") ? 1 : c.Is(1, "create") || lab ? 4 | 2 : 4 | 2 | 1);
                // A second argument that is not one of the tab words is taken as the table name,
                // so "station open lab tutitemcreate" sets the table without naming tabs. An
                // explicit third argument always wins. With neither, an empty string is passed.
                string table = c.Has(2) ? c.Arg(2) : (c.Has(1) && !c.Is(1, "all") && !c.Is(1, "create") && !c.Is(1, "upgrade") ? c.Arg(1) : "");
                // The request is made for the player with Script as its origin, the same route a
                // script's request takes.
                var request = new ItemStationRequest(
                    lab ? ItemStationKind.Lab : ItemStationKind.Workbench, tabs, table,
                    world.Player, null, ItemStationOrigin.Script);
                // requireView false lets the request open with no view listening. A false return
                // means the world declined it, reported as the refusal text.
                if (!world.OpenItemStation(request, requireView: false))
                    return "refused (that station's screen is up)";
                return StationState(world);
            });
        r.Member("station", "close", "", "closes the open station screen (the lab's first)").Answers("`closed KIND`, or `no station screen is up`").Cites(StationCites)
            .Runs(c => {
                // Open checks the lab first, so with both up this closes the lab's screen.
                var request = Open(c.World);
                if (request == null) return "no station screen is up";
                c.World.CloseItemStation(request);
                return $"closed {request.Kind}";
            });
        r.Member("station", "skip", "[on|off]", "whether a workbench or lab terminal opens the station's screens instead (GameWorld.SkipStationTerminals; Pelbenia's interface sets it)")
            .Arg("on|off", "the switch", "prints only").Answers("`station terminals skipped|shown`").Cites("new-ui-plan.md \"Built: TSL workbench and lab station\"")
            .Runs(c => {
                // With no argument the switch is left as it is and only printed; any word other
                // than "on" turns it off.
                if (c.Has(0)) c.World.SkipStationTerminals = c.Is(0, "on");
                return "station terminals " + (c.World.SkipStationTerminals ? "skipped" : "shown");
            });
        r.Member("station", "mode", "create|breakdown", "the session's list: the recipes or the breakdown candidates (row 0 selected)")
            .Arg("create|breakdown", "the list").Answers("the state lines").Cites("item-creation-tsl.md 3.1")
            .Runs(c => {
                var session = Session(c);
                // Only the exact words breakdown and create are accepted. Anything else throws the
                // usage error from inside the conditional before SetMode runs.
                session.SetMode(c.Is(0, "breakdown") ? ItemCreationMode.Breakdown
                    : c.Is(0, "create") ? ItemCreationMode.Create : throw c.Usage());
                return StationState(c.World);
            });
        r.Member("station", "group", "N", "the create tab: workbench 0 Armor, 1 Ranged, 2 Melee, 3 Lightsaber, 4 Other; lab 0 Health, 1 Stimulants, 2 Mines, 3 Grenades")
            .Arg("N", "the group").Answers("the state lines, or `no group N`").Cites("item-creation-tsl.md 1.1, 1.2")
            .Runs(c => Session(c).SetGroup(c.Int(0)) ? StationState(c.World) : $"no group {c.Arg(0)}");
        r.Member("station", "filter", "N|NAME", "the workbench's breakdown filter: All, Weapons, Armor, Useable, Misc (0-4)")
            .Arg("N|NAME", "the filter").Answers("the state lines, or `no filter at the lab`").Cites("item-creation-tsl.md 3.5")
            .Runs(c => {
                // A numeric argument is cast to the enum without a range check, leaving SetFilter
                // to accept or reject it. Other text is matched to an enum name ignoring case, and
                // a failed match throws the usage error.
                BreakdownFilter filter = int.TryParse(c.Arg(0), out int n)
                    ? (BreakdownFilter)n
                    : Enum.TryParse(c.Arg(0), true, out BreakdownFilter tab) ? tab : throw c.Usage();
                // SetFilter returning false is reported as the lab's refusal, since only the
                // workbench has breakdown filters.
                return Session(c).SetFilter(filter) ? StationState(c.World) : "no filter at the lab";
            });
        r.Member("station", "rows", "", "the visible list: index, name, cost or yield, stock, and grey for a recipe the leader can't make")
            .Answers("`row N TAG \"NAME\" cost=C stock=S [grey]` per row, then the state line")
            .Cites("item-creation-tsl.md 3.2, 3.3, 3.5")
            .Runs(c => {
                var world = c.World;
                var session = Session(c);
                var text = new StringBuilder();
                for (int index = 0; index < session.Rows.Count; index++)
                {
                    var row = session.Rows[index];
                    // Cost and Stock are computed per row by the session. Stock receives a lookup
                    // that turns a string reference into talk table text, so any stock label it
                    // builds comes from the game's strings.
                    text.Append(Inv, $"row {index} {row.Item.Tag} \"{row.Item.Name}\" cost={session.Cost(row)} stock={session.Stock(row, s => world.Data.Tlk.GetString((uint)s))}");
                    // Only rows carrying a recipe get the skill and required rank; rows without
                    // one, such as breakdown candidates, print without it.
                    if (row.Recipe is { } recipe) text.Append(Inv, $" skill={recipe.BaseSkill}({recipe.RequiredRank})");
                    if (!row.Enabled) text.Append(" grey");
                    text.Append('\n');
                }
                // Concatenating the builder with a string calls its ToString, so the row lines
                // come first and the state line last.
                return text + StationState(world);
            });
        r.Member("station", "select", "N", "selects row N (the skill box, cost and stock follow it)")
            .Arg("N", "the row").Answers("`selected N: SKILLBOX`").Cites("item-creation-tsl.md 3.3")
            .Runs(c => {
                var session = Session(c);
                session.Select(c.Int(0));
                // Select is not trusted to validate the index: a missing SelectedRow afterwards is
                // what turns an out-of-range N into "no row".
                if (session.SelectedRow == null) return "no row";
                // CurrentSkill returns a nullable value. Null marks a row with no skill box,
                // printed as a breakdown row. Otherwise the box is "met" or "red" by its Enabled
                // flag.
                string skill = session.CurrentSkill(session.SelectedRow) is var s && s != null
                    ? $"current skill {s.Value.Name} ({s.Value.Rank}) {(s.Value.Enabled ? "met" : "red")}"
                    : "breakdown row";
                return $"selected {session.Selected}: " + skill;
            });
        r.Member("station", "do", "[N]", "creates (Create) or breaks down one unit of (Breakdown) row N, as a double click: a refusal, a question (station.yes / station.no), or done")
            .Arg("N", "the row", "the selected row").Answers("`done CHANGE (counter N)`, `refused STRREF: TEXT`, or `asks STRREF: TEXT`")
            .Cites("item-creation-tsl.md 3.4, 3.6")
            .Runs(c => {
                var session = Session(c);
                // The counter is sampled before the request so the reply can show how much a
                // single action changed it.
                int before = session.Counter;
                // With no N the currently selected row is used, mirroring a double click on the
                // highlighted row.
                var check = session.Request(c.Int(0, session.Selected));
                // Proceed reports the counter change formatted with an explicit sign: a counter
                // going from 3 to 5 prints "done +2 (counter 5)", and no change prints "done 0".
                // Every kind not listed falls to the refused arm.
                return check.Kind switch
                {
                    ItemCreationCheckKind.Proceed => $"done {session.Counter - before:+0;-0;0} (counter {session.Counter})",
                    ItemCreationCheckKind.Confirm => $"asks {check.StrRef}: {session.MessageText(check)}",
                    ItemCreationCheckKind.None => "no row",
                    _ => $"refused {check.StrRef}: {session.MessageText(check)}",
                };
            });
        // The loop registers two members, station.yes and station.no. Each lambda captures its own
        // iteration's yes flag, because a foreach variable is fresh on every pass.
        foreach (var (name, yes) in new[] { ("yes", true), ("no", false) })
            r.Member("station", name, "", "answers the pending question " + name).Answers("`done CHANGE (counter N)`, `declined`, or `nothing is asked`")
                .Cites("item-creation-tsl.md 3.4, 3.6")
                .Runs(c => {
                    var session = Session(c);
                    int before = session.Counter;
                    // Answer returns false when no question is pending, so a stray yes or no
                    // changes nothing. A yes that confirms reports the same counter change as
                    // station.do.
                    if (!session.Answer(yes)) return "nothing is asked";
                    return yes
                        ? $"done {session.Counter - before:+0;-0;0} (counter {session.Counter})"
                        : "declined";
                });
        r.Member("station", "help", "[upgrade|create|breakdown]",
                "the open station's terminal help (the \"Learn about\" tree) for a tab: the topics with their page counts, or with a tab its pages in full")
            .Arg("TAB", "the tab", "an outline of every tab")
            .Answers("`help TERMINAL`, then the topics (indented) and pages")
            .Cites("new-ui-plan.md \"Built: TSL workbench and lab station\" (help on X)")
            .Runs(c => {
                // With no station up, the help still loads for the fixed workbench terminal name,
                // so help works before any station.open.
                string terminal = Open(c.World)?.HelpTerminal ?? "workbnch";
                var set = ItemStationHelp.Load(c.World, terminal);
                if (set == null) return $"no help for '{terminal}'";
                var text = new StringBuilder($"help {terminal}\n");
                // Without an argument every tab is outlined with titles and page counts only. With
                // one, only the tab whose enum name matches is printed, and its pages appear in
                // full.
                foreach (var (tab, topic) in set.Tabs)
                    if (!c.Has(0) || c.Is(0, tab.ToString()))
                    {
                        text.Append(Inv, $"{tab}:\n");
                        Outline(text, topic, 1, full: c.Has(0));
                    }
                // TrimEnd drops the final newline that Outline leaves after its last line.
                return text.ToString().TrimEnd();
            });
    }

    /// <summary>An outline: the topic's title and page count, its pages in full at a tab's request, its subtopics.</summary>
    private static void Outline(StringBuilder text, ItemStationHelpTopic topic, int depth, bool full)
    {
        // Indentation grows by two spaces per level: a tab's top topic at depth 1 gets 2 spaces,
        // its pages 4, and a subtopic 4 with its pages 6.
        text.Append(' ', depth * 2).Append(Inv, $"{topic.Title} ({topic.Pages.Count} pages)\n");
        // Newlines inside a page are replaced with spaces so each page stays on one output line.
        if (full)
            foreach (var page in topic.Pages)
                text.Append(' ', depth * 2 + 2).Append(page.Text.Replace('\n', ' ')).Append('\n');
        // Subtopics recurse one level deeper with the same full flag, so a tab's request prints
        // the whole tree's pages.
        foreach (var sub in topic.Subtopics)
            Outline(text, sub, depth + 1, full);
    }

    /// <summary>The request whose session is up: the lab's first (only one process is up at a time).</summary>
    private static ItemStationRequest Open(GameWorld world) => world.OpenLab ?? world.OpenWorkbench;

    /// <summary>
    /// Shared by every session command: it throws a ConsoleException with the station.open hint
    /// when no station is up or the open request has no creation session, which aborts the command
    /// before it touches anything.
    /// </summary>
    private static ItemCreationSession Session(ConsoleCall c)
        => Open(c.World)?.Creation ?? throw new ConsoleException("no create/breakdown station is up (station.open workbench|lab)");

    /// <summary>station's report: the open station screen, its tab and skill box, and the list's state.</summary>
    private static string StationState(GameWorld world)
    {
        var request = Open(world);
        // With nothing open the report still shows the skip switch, since that decides whether
        // terminals will lead to a screen.
        if (request == null) return $"no station screen is up; terminals {(world.SkipStationTerminals ? "skipped" : "shown")}";
        var text = new StringBuilder(string.Create(Inv, $"station {request}"));
        // The creation line appears only for requests that carry a session. The factor is printed
        // to two decimals beside the rank it comes from, and a pending question adds its string
        // reference.
        if (request.Creation is { } session)
            text.Append(Inv, $"\ncreation mode={session.Mode} group={session.Group} filter={session.Filter} rows={session.Rows.Count} selected={session.Selected} " +
                $"counter={session.Counter} factor={session.Factor:0.00} (rank {session.YieldRank}){(session.Pending is { } ask ? $" asking {ask.StrRef}" : "")}");
        return text.ToString();
    }

    /// <summary>
    /// world.upgrade/station.upgrade (new-ui-plan.md "Built: TSL workbench upgrade screen"): TSL's workbench
    /// upgrade screen (GameWorld.TslUpgradeScreen, research/upgrades-tsl.md "Pelbenia implementation")
    /// driven with no view up: the item list, one item's slots and its candidates, the six panels' clicks,
    /// Assemble and the back chain. upgrade alone prints the state.
    /// </summary>
    private static void UpgradeRoot(ConsoleRegistry r)
    {
        // The parameter is named with an underscore but is used: it is the call, whose World gives
        // the report.
        r.Root("upgrade", "TSL's workbench upgrade screens (GameWorld.TslUpgradeScreen) driven without a view: open, filter, rows, slots, candidates, pick, assemble, cancel; upgrade alone prints the state", "research/upgrades-tsl.md \"Pelbenia implementation\"")
            .Alone = _ => UpgradeState(_.World);
        r.Member("upgrade", "open", "[ITEMTAG]",
                "opens the upgrade state as ShowUpgradeScreen(oItem, GetFirstPC()) would, without the request seam or a view (TSL only): the item list, or the party item with ITEMTAG in direct mode")
            .Cheats().Arg("ITEMTAG", "the item to upgrade directly (an equipped or inventory item of the party)", "the item list")
            .Answers("the state (`upgrade: items ...` or `upgrade: slots ...`), `not upgradeable: NAME (empty list)`, or why it can't open")
            .Cites("research/upgrades-tsl.md \"Pelbenia implementation\"")
            .Runs(c => {
                var world = c.World;
                // Games other than TSL are turned away before any item lookup, since the screen is
                // TSL's.
                if (!world.IsTsl) return "TSL only (K1's workbench: world.upgrade)";
                ItemObject? item = null;
                if (c.Has(0))
                {
                    string tag = c.Arg(0);
                    // Upgrade sources are searched before the rest of the party's items, and the
                    // first tag match ignoring case wins. An item reachable both ways is therefore
                    // found through its source entry.
                    item = TslUpgradeRules.Sources(world).Select(s => s.Item).Concat(InventoryRules.PartyItems(world))
                        .FirstOrDefault(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));
                    if (item == null) return $"no party item tagged '{tag}'";
                }
                var screen = world.TslUpgradeScreen;
                // An already open screen is closed first so the new open starts from a clean state
                // rather than layering on a previous item.
                if (screen.IsOpen) screen.Close();
                // A null item opens the item list. A false result is reported as an empty list,
                // and with no tag given the name in that text is blank.
                return screen.Open(world, item, world.Player) ? UpgradeState(world) : $"not upgradeable: {item?.Name} (empty list)";
            });
        r.Member("upgrade", "filter", "all|lightsaber|ranged|melee|armor|N", "panel A's filter tab (0 All .. 4 Armor); the list rebuilt on row 0")
            .Arg("TAB", "a tab name or 0-4").Answers("the state, or `refused`")
            .Runs(c => {
                string arg = c.Arg(0);
                // Numbers 0 to 4 go through TslUpgradeRules.Filters, so 0 gives that table's first
                // entry. "all" maps to UpgradeCategory.None, which the state prints as All.
                // Anything else goes to Enum.TryParse ignoring case, and a failure throws "no
                // tab".
                UpgradeCategory tab = int.TryParse(arg, out int n) && n is >= 0 and < 5
                    ? TslUpgradeRules.Filters[n]
                    : arg.Equals("all", StringComparison.OrdinalIgnoreCase)
                        ? UpgradeCategory.None
                        : Enum.TryParse(arg, true, out UpgradeCategory t) ? t : throw new ConsoleException($"no tab '{arg}'");
                return c.World.TslUpgradeScreen.SetFilter(tab) ? UpgradeState(c.World) : "refused";
            });
        r.Member("upgrade", "row", "N", "selects panel A's row N (its description shows)").Arg("N", "the row, from 0").Answers("the state")
            .Runs(c => {
                // SelectRow's outcome is not checked here; the printed state shows which row ended
                // up selected.
                c.World.TslUpgradeScreen.SelectRow(c.Int(0));
                return UpgradeState(c.World);
            });
        r.Member("upgrade", "openrow", "[N]", "opens a row (double click / Upgrade Item): the item taken out, panel B up")
            .Arg("N", "the row", "the selected row").Answers("the state, or `Ignored`/`Refused`")
            .Runs(c => {
                var screen = c.World.TslUpgradeScreen;
                // The row defaults to the selected one. Only Opened prints the state; any other
                // result is printed by its enum name.
                var open = screen.OpenRow(c.Int(0, screen.SelectedRow));
                return open == UpgradeRowOpen.Opened ? UpgradeState(c.World) : open.ToString();
            });
        // ClickSlot's false result, such as for a slot outside 0-5, is reported as refused.
        r.Member("upgrade", "slot", "N", "clicks panel B's slot N: its candidate list opens")
            .Arg("N", "the slot, 0-5").Answers("the state, or `refused`")
            .Runs(c => c.World.TslUpgradeScreen.ClickSlot(c.Int(0)) ? UpgradeState(c.World) : "refused");
        r.Member("upgrade", "pick", "N [ok]", "picks candidate N (by itself; ok: through BTN_OK)")
            .Arg("N", "the candidate row, from 0").Arg("ok", "through BTN_OK (a grey row then does nothing)", "by itself")
            .Answers("`pick RESULT` (Installed, Removed, Replaced, ColourChanged, Unchanged, Incompatible [message 116713]) and the state")
            .Runs(c => {
                var screen = c.World.TslUpgradeScreen;
                // With ok the candidate is first selected and then picked through PickSelected,
                // the BTN_OK route. Without it, PickCandidate picks directly. A null result from
                // either route is reported as refused.
                if (c.Is(1, "ok")) screen.SelectCandidate(c.Int(0));
                var result = c.Is(1, "ok") ? screen.PickSelected() : screen.PickCandidate(c.Int(0));
                return result == null ? "refused"
                    : $"pick {result}{(screen.MessageStrRef >= 0 ? $" [message {screen.MessageStrRef}]" : "")}\n{UpgradeState(c.World)}";
            });
        r.Member("upgrade", "assemble", "", "Assemble: the changes kept, the item returned (panel A again, or closed in direct mode)")
            .Answers("`assembled: ITEM -> WHERE` and the state, or `refused`")
            .Runs(c => {
                var screen = c.World.TslUpgradeScreen;
                // Assemble returns a nullable flag: null is a refusal, and true means direct mode.
                if (screen.Assemble() is not { } direct) return "refused";
                // LastReturn is read before any Close, so the reply shows where the kept item went
                // even when the screen is about to shut.
                string result = "assembled: " + Returned(screen.LastReturn);
                if (direct) screen.Close();
                return result + "\n" + UpgradeState(c.World);
            });
        r.Member("upgrade", "back", "", "Escape / B: leaves the candidate list, cancels panel B (everything restored), or closes the screen from panel A")
            .Answers("`back RESULT` and the state")
            .Runs(c => {
                var screen = c.World.TslUpgradeScreen;
                var back = screen.Back();
                string result = $"back {back}" + (back == UpgradeBack.Cancelled ? ": " + Returned(screen.LastReturn) : "");
                // && binds tighter than ||, so the screen closes on a Close result, or on
                // Cancelled only when the screen was opened in direct mode.
                if (back is UpgradeBack.Close || back == UpgradeBack.Cancelled && screen.Direct) screen.Close();
                return result + "\n" + UpgradeState(c.World);
            });
        r.Member("upgrade", "close", "", "closes the whole screen (an open item cancelled and put back)")
            .Answers("`closed`").Runs(c => {
                // Per the member's description this also cancels and puts back an item that is
                // open on panel B.
                c.World.TslUpgradeScreen.Close();
                return "closed";
            });
    }

    /// <summary>An assemble's kept item and where it went.</summary>
    private static string Returned(UpgradeReturn? back) => back is { } kept
        ? $"{kept.Item.Name} ({kept.Item.Tag}) -> {(kept.Owner is { } owner ? $"{(owner.Tag.Length > 0 ? owner.Tag : "player")} slot {kept.Slot}" : "inventory")}"
        : "nothing";

    /// <summary>
    /// Prints one of three shapes: "closed", the item list when no session is up, or the open
    /// item's slots with its candidates while a slot's list is showing.
    /// </summary>
    private static string UpgradeState(GameWorld world)
    {
        var screen = world.TslUpgradeScreen;
        var text = new StringBuilder();
        if (!screen.IsOpen) return "upgrade: closed";
        // No session means panel A, the item list, is showing, so rows are printed instead of
        // slots.
        if (screen.Session is null)
        {
            text.Append($"upgrade: items filter={(screen.Filter == UpgradeCategory.None ? "All" : screen.Filter)} direct={screen.Direct} rows={screen.Rows.Count} selected={screen.SelectedRow}");
            for (int i = 0; i < screen.Rows.Count; i++)
            {
                var row = screen.Rows[i];
                // A stack count appears only above one. Equipped rows name the owner's tag, or
                // "player" when that tag is empty, with the slot it came from.
                text.Append($"\n  row {i}: {row.Item.Name} ({row.Item.Tag}, {TslUpgradeRules.Category(world.Data, row.Item)}, level {row.Item.UpgradeLevel}" +
                    $"{(row.Item.StackSize > 1 ? $", x{row.Item.StackSize}" : "")}){(row.Equipped ? $" (Equipped: {(row.Owner.Tag.Length > 0 ? row.Owner.Tag : "player")} slot {row.Slot})" : "")}");
            }
            return text.ToString();
        }
        var session = screen.Session;
        var item = session.Item;
        // Session present means panel B: the item's upgrade slots, level and whether a slot's
        // candidate list is open.
        text.Append($"upgrade: slots item={item.Name} ({item.Tag}, {session.Category}, level {item.UpgradeLevel}) selected={screen.SelectedSlot} " +
            $"upgradeslots=[{string.Join(',', item.UpgradeSlots)}] list={screen.ListMode}");
        foreach (var slot in session.Slots)
            text.Append($"\n  slot {slot.Index}: {session.SlotName(slot.Index)} = {(slot.Item is { } held ? $"{held.Name} ({held.Tag})" : "empty")} " +
                $"row={slot.Row} alpha={slot.PictureAlpha:0.##} picture={session.SlotPicture(slot.Index)}");
        int properties = item.Properties.Count(p => p.PropUpgrade != 0xFF);
        text.Append($"\n  upgrade properties: {properties}");
        // Candidates are printed only in list mode. Each row is flagged current, grey when
        // incompatible, and selected when it matches SelectedCandidate.
        if (screen.ListMode)
            for (int i = 0; i < screen.Candidates.Count; i++)
            {
                var candidate = screen.Candidates[i];
                text.Append($"\n  candidate {i}: {(candidate.Item is { } it ? $"{it.Name} ({it.Tag})" : "None")} row={candidate.Row}" +
                    $"{(candidate.Current ? " current" : "")}{(candidate.Incompatible ? " grey" : "")}{(i == screen.SelectedCandidate ? " selected" : "")}");
            }
        return text.ToString();
    }
}
