/*
 * Registers the "ui" family of console commands on a ConsoleRegistry. First the root is
 * registered, then each member by name, with its usage pattern and help text, and then chained
 * calls that add argument descriptions, the answer template probes match against, and reference
 * notes. One member, targetwidget, gets its body inline through Runs: it reads or sets the
 * session's Target Widget option. Many others get a Reads lambda that ignores its argument and
 * returns a fixed "nothing shown" line.
 */
using System;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>
    /// All of its work is calls on r, in the order written; it keeps no state of its own. Each
    /// chain starts from the Member call and ends at the semicolon, so the modifiers in a chain
    /// apply only to that member.
    /// </summary>
    private static void HostUi(ConsoleRegistry r)
    {
        // Every Member call below passes "ui" as its first argument, so this root name and theirs
        // must stay spelled the same.
        r.Root("ui", "Pelbenia's new interface for checks: the Interface switch, the input mode, pad presses and the new menu's state (the game adds them)");
        // The usage pattern takes one optional lowercase word, but the answer template prints the
        // capitalised form (Original, Pelbenia). A probe that matches on the output has to use the
        // capitalised spelling.
        r.Member("ui", "interface", "[original|pelbenia]",
                 "[Pelbenia] Interface for the session (the options file untouched): Pelbenia's screens where built, the original's elsewhere; the next screen opened follows it")
         .Arg("original|pelbenia", "the interface", "prints it")
         .Answers("`interface: Original|Pelbenia`")
         .Cites("new-ui-plan.md 2, 9").NoWorld();
        // ACTION is a verb followed by its operand. For `type` and `run`, the operand is the rest
        // of the line, so spaces inside the typed text survive. Unlike ui.option, `cheats N`
        // writes to the options file itself. The answer's fields come after the action, so a
        // single call both acts and reports.
        r.Member("ui", "cheatconsole", "[ACTION]",
                 "the original's cheat console (the player's console in a production build) for checks: its state; or open it as its key does (only with EnableCheats 1), type into it, press its keys, run a line as typed and entered, make the console key open it in this run (debug builds and check runs keep Pelbenia's ~ console otherwise), or set EnableCheats in the options file. Its lines are the original's 35 commands, gated and marked as the original's")
         .Arg("ACTION", "`open`; `type TEXT` (the rest of the line, as typed characters); `press KEY` (enter, escape, tab, backspace, left, right, up, down, console); `run LINE` (typed and entered, the result shown and answered at once); `player on|off` (the console key opens the original's console, for the session); `cheats N` (writes [Game Options] EnableCheats=N to the options file, re-read at each key and cheat)", "prints the state")
         .Answers("`cheatconsole: player=0|1 open=0|1 enablecheats=N line=\"LINE\" cursor=N turbo=0|1 infiniteuses=0|1 mapfog=0|1 texts=COL,ROW:\"TEXT\";...` after the action; `run` adds `result=\"TEXT\"` (empty for a cheat, `Function NAME not found` for an unknown name); an error when `open` finds EnableCheats isn't 1")
         .NoCheat().Cites("research/debug-shortcut.md 7.7-7.9").NoWorld();
        // Input is `pad|mouse`, but the answer spells the second mode MouseKeyboard. The forced
        // mode lasts only until the next real input, unlike ui.inputmode below, which holds the
        // mode until `auto`.
        r.Member("ui", "input", "[pad|mouse]",
                 "forces the input mode the new interface's prompts, tab glyphs (LT/RT) and focus follow (the next real input decides again)")
         .Arg("pad|mouse", "the mode", "prints it")
         .Answers("`input: Pad|MouseKeyboard`")
         .Cites("new-ui-plan.md 3.6").NoWorld();
        // This is the holding counterpart of ui.input. The answer reports lowercase pad or mouse,
        // plus `held` or `auto`, so a probe can tell whether a later real input may still change
        // the mode.
        r.Member("ui", "inputmode", "[auto|pad|mouse]",
                 "holds the input mode the new UI's layouts follow (pad: the HUD's 7-slot bar and pad prompts with no pad attached), or auto: the last input decides again")
         .Arg("auto|pad|mouse", "the mode", "prints the mode and whether it is held")
         .Answers("`inputmode: pad|mouse (held|auto)`")
         .Cites("new-ui-plan.md 3.6").NoWorld();
        // This is the only member in this method whose handler is given inline (Runs). It carries
        // NoCheat, and it has no NoWorld call, unlike most entries here. Its body reads c.World
        // before anything else.
        r.Member("ui", "targetwidget", "[dynamic|floating|cornered]",
                 "[Pelbenia] Target Widget, set in the session's options (written with the next options save) and applied at once: where the HUD draws the target's name panel, in both interfaces (dynamic: floating in Mouse & keyboard, its corner in Pad mode, in the Original interface the original's own behaviour; floating or cornered in both modes); the target actions don't follow it")
         .Arg("dynamic|floating|cornered", "the mode", "prints it")
         .Answers("`target widget: dynamic|floating|cornered`").NoCheat()
         .Cites("new-ui-plan.md 9 \"HUD notes: the floating target panel\" item 10")
         .Runs(c =>
         {
             // This is the session's [Pelbenia] options object. The handler changes it in place
             // and then prints from it, so the read-back on the last line reflects the assignment
             // just made. Nothing in this body writes a file.
             var pelbenia = c.World.Data.Options.Pelbenia;
             // With no argument, the block is skipped and the command only reports the current
             // mode. This gives the bare `ui.targetwidget` its query form.
             if (c.Has(0))
             {
                 // Three tests must all pass. Enum.TryParse matches a member name ignoring case.
                 // Enum.IsDefined rejects a value with no member, such as a comma list of names
                 // whose values combine into an undefined one. int.TryParse rejects numeric
                 // strings like "1", which Enum.TryParse would otherwise accept as the underlying
                 // value. So only names are taken, and "floating" and "FLOATING" parse alike.
                 if (!Enum.TryParse(c.Arg(0), true, out TargetWidgetMode m)
                     || !Enum.IsDefined(m) || int.TryParse(c.Arg(0), out _))
                     throw c.Usage();
                 // This is reached only after every test passed. A rejected token leaves the
                 // setting as it was, because the throw above ends the handler first.
                 pelbenia.TargetWidget = m;
             }
             // The enum name is lowercased with the invariant culture, so the output matches the
             // lowercase template whatever the machine's culture. For example, a set to cornered
             // answers "target widget: cornered".
             return $"target widget: {pelbenia.TargetWidget.ToString().ToLowerInvariant()}";
         });
        // BUTTON is required (its Arg default is null). The two strings are joined with +, so the
        // button list reads as one help line. lt and rt are a pull and a release, like the other
        // presses, not a held axis.
        r.Member("ui", "pad", "BUTTON",
                 "a pad button pressed and released through Godot's input on the virtual pad (device 15, which check runs read when they ignore real pads; switches to Pad mode; the sticks: the control channel's pad stick): " +
                 "a, b, x, y, lb, rb, lt, rt (the triggers, pulled and let go), start, back, up, down, left, right, l3, r3 (the stick clicks)")
         .Arg("BUTTON", "the button by its Xbox name, or a d-pad direction", null)
         .Answers("`pad: BUTTON`")
         .Cites("new-ui-plan.md 3.6").NoWorld();
        // This takes no arguments and only reports. The help text names the host tokens the answer
        // uses (box, options, mainmenu, menu, levelup, chargen, container, party, none) and the
        // selection tags per screen, such as row:N for the container and BTN_NPCn for party
        // selection. A probe asserting d-pad moves compares against these exact tokens. `-` stands
        // for no focus or no selection.
        r.Member("ui", "padfocus", "",
                 "the pad on the Original interface's screens: the topmost screen that takes it (host=box for the original message box, options for the main menu's original options screens, mainmenu, menu for the original in-game menu and its options screens, levelup for the original level-up, chargen for the original character creation, container for the original container window, party for the original party selection, none), the .gui shown there (gui=), the pad's own focus (focus=TAG, - for none: the control the d-pad moved onto where the screen has no keys for it) and the selection the screen's keys keep (selected=TAG on an options screen; on the level-up and creation the step button BTN_STEPNAMEn, the selected row's value tag, feat:ID or power:ID, the highlighted class BTN_SELn; the container's selected give row row:N; party selection's focused slot BTN_NPCn, focus=BTN_DONE while the pad is on Done; - elsewhere), so a check asserts where the d-pad went")
         .Answers("`padfocus: host=box|options|mainmenu|menu|levelup|chargen|container|party|none gui=NAME focus=TAG|- selected=TAG|-`")
         .Reads(_ => "padfocus: host=none")
         .Cites("research/xbox-ui.md \"Pelbenia implementation\"").NoWorld();
        // Hints are listed left to right as LETTER=BUTTON_TAG:"LABEL", with `(off)` and `(kept)`
        // as suffixes and `moved=`, `switch=` and `edges=` as extra fields. Views are separated by
        // `;`. In mouse and keyboard mode the whole answer is `padhints: none`, which the fixed
        // Reads line also returns.
        r.Member("ui", "padhints", "",
                 "the pad hints on the Original interface's screens (Pad mode: the glyph + label each shown window has in place of its action buttons): per shown view its .gui, the layout rule used (spread across a full screen's bottom band, rows-left from a list's rows, rows-centred, buttons: each in its own button's place), the glyph family and each hint left to right as LETTER=BUTTON_TAG:\"LABEL\" ((off) when the button is disabled or only looks it; (kept) when the button stays shown and only its hint is in the band: the abilities' view buttons, the character tab's Level Up), a button moved into a hinted one's place for Pad mode (moved=TAG: party selection's Done), the party switcher's glyph and the control it follows (switch=RightBumper@BTN_CHARRIGHT: the menu tabs' RB, shown only with another member to switch to), and the tab strip's edge glyphs (edges=LeftTrigger/RightTrigger); none in mouse and keyboard mode")
         .Answers("`padhints: gui=NAME layout=spread|rows-left|rows-centred|buttons glyphs=FAMILY A=TAG:\"LABEL\" ... [edges=L/R]; ...` or `padhints: none`")
         .Reads(_ => "padhints: none")
         .Cites("research/xbox-ui.md 10 \"Pad hints\"").NoWorld();
        // The two motor values run from 0 to 1 (heavy, then light). `play N` and `stop N` take a
        // rumble.2da row number. Per the help, `play` skips the distance test and `stop` removes
        // only the oldest matching entry, so two plays of row N need two stops. The bare command
        // doubles as a property for `wait ui.rumble ~ sending=0`.
        r.Member("ui", "rumble", "[play N|stop N|clear]",
                 "the controller vibration's state (checks with no pad attached): the mix of the last frame, the active patterns and whether it reaches a pad; play queues rumble.2da row N as PlayRumblePattern does (no distance test), stop removes its oldest entry as StopRumblePattern does, clear empties the queue")
         .Arg("play N|stop N|clear", "queue, stop or clear (rumble.2da rows)", "prints the state")
         .Answers("`rumble: left=L right=R active=N:LABEL@SECONDS,...|none blocked=0|1 sending=0|1 why=off|mouse-keyboard|unfocused|no-pad|silent device=D enabled=0|1` (L and R 0..1: the heavy and the light motor; the same lines as `query rumble`); alone it is a property too, so `wait ui.rumble ~ sending=0` waits on it")
         .Reads(_ => "rumble: no game")
         .Cites("research/gamepad.md 8, 12.3").NoWorld();
        // The theme token is lowercase on input and uppercase in the answer (K1, TSL). The help
        // says the next module load restores the install's own theme, so a check comparing themes
        // must set it again after a load.
        r.Member("ui", "theme", "[k1|tsl]", "the new interface's palette for the session (A/B looks at both games' themes on one install; the next module's load sets the install's again)")
         .Arg("k1|tsl", "the game whose theme to use", "prints it")
         .Answers("`theme: K1|TSL`")
         .Cites("new-ui-plan.md 3.3").NoWorld();
        // The help text is built from five concatenated strings, one per group of screens (the
        // menu itself, equip and map, character, the list screens, party, options). It documents
        // fields that may appear in the answer. The fixed Reads line reports `shown=0 (not
        // built)`.
        r.Member("ui", "menu", "",
                 "the new in-game menu's state: shown, tab, input mode, the tabs with the unread mark (unread=journal,inventory or none), the footer layout (footer=portrait for the footer portrait, Inventory; party otherwise), the footer's character (character=TAG, player for the player character) and its class lines shown (classlines=N: one per class), and the screen's " +
                 "(equip: mode, slot, shown creature, header, rows, focused row, prompts, the slots the appearance locks (locked=); map: area, texture, notes listed and shown, the selected note and its line, Party Selection allowed or its refusal strref, Return enabled and its label, prompts; " +
                 "character: shown creature, header, each attribute score(modifier) with \",green\"/\",red\" colour roles, vitality, force, defense, saves, alignment, xp/needed, the XP bar's fill (xpbar=), levelup, focused button, prompts; abilities, journal, messages, inventory: their view, rows, selection and prompts (inventory also its currency bar: credits=, chemicals=, components=, \"-\" where not shown); " +
                 "party: the selection block (0 or its refusal strref), the focused slot, the chosen slots, the slots left, whether the choice differs from the party (changed=), the count line, the prompts, the preview and each slot as ui.party; " +
                 "options: page, area (Categories or Rows), the focused row, its value and its option as the file on disk holds it (file=), a key row's binding, the page button focused, the key-mapping filter page and the row capturing a key, header, description title)")
         .Reads(_ => "pelbenia menu: shown=0 (not built)")
         .Cites("new-ui-plan.md 9");
        // This reports one line in two shapes. With a tooltip shown, the fields are view, owner, a
        // window-pixel rect, and the text with its lines joined by `|`. With none shown, it gives
        // the timer's fields instead (enabled, timer, delay, suppressed, pad, hovered), so a probe
        // can tell why no tooltip appeared.
        r.Member("ui", "tooltip", "",
                 "the tooltip shown now (either interface: the original's tooltip box or the new UI's): `shown=1 view=pelbenia|original owner=NAME#PART rect=X,Y,W,H text=\"...\" [glyph=KEY]` (window pixels, lines joined by |; glyph= the key the new UI draws as its glyph after the label, where the original shows \" : Key\"), or `shown=0` with the timer's state (enabled= Enable Tooltips, timer= the count, delay=, suppressed= by a press, pad= Pad mode, where the new UI shows none; hovered= the Godot control under the mouse)")
         .Reads(_ => "tooltip: shown=0 (no tooltip layer)")
         .Cites("new-ui-plan.md 9 \"Built: tooltips\"")
         .NoWorld();
        // The answer is ui.tooltip's line followed by one `source:` line per control. Each centre
        // is given in window pixels so that a probe can pass it straight to `mouse - 0.05 X Y` to
        // hover that control.
        r.Member("ui", "tooltipsources", "",
                 "every visible new-UI control with a tooltip: its node path, window rect and centre (for a probe's `mouse - 0.05 X Y`), after the ui.tooltip line")
         .Answers("ui.tooltip's line, then `source: PATH centre=X,Y rect=X,Y,W,H` per control")
         .Cites("new-ui-plan.md 9 \"Built: tooltips\"")
         .NoWorld();
        // Hint rows use three separators: `;` between rows, `|` between entries, and `(dim)` after
        // a disabled entry. For the status summary, each row is index:icon:text. The index runs
        // 0-8, nine fixed kinds in the order the help lists, so a given index always names the
        // same kind.
        r.Member("ui", "dialog", "",
                 "Pelbenia's dialog box on top (a message box, a confirm box, a tutorial window, the feat / power list popup, the container window or the status summary under [Pelbenia] Interface = Pelbenia): its title, icon (a tab's name, or lightside / darkside for an alignment hint), actions in order, the action B presses, its size in reference pixels, whether it hosts content and its hint rows top to bottom (hintrows=, ; between rows, | between entries, (dim) on a disabled one); " +
                 "for the container window also its mode, rows, selected row, the pad's row and whether the rows take the mouse; for the status summary its rows in order as index:icon:text (index 0-8: journal, credits, XP, stealth XP, dark, light, net shift, received, lost)")
         .Reads(_ => "dialog: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: dialog boxes\"")
         .NoWorld();
        // The focused row is 1-based, and 0 means none. Row fields are numbered to match (row.1,
        // row.2, ...). The view takes one of four tokens, and only computer-pelbenia adds the
        // terminal fields (font, header, line, feed, the three rects and counter.1-4).
        r.Member("ui", "conversation", "",
                 "the conversation screen as shown: the view (original = dialog.gui, pelbenia = Pelbenia's view under [Pelbenia] Interface = Pelbenia, computer = the computer panel's computer.gui, computer-pelbenia = Pelbenia's computer panel, which adds the terminal font=, header=, line=, feed= (the live feed shows), window_rect=, list_rect=, return_rect= (the feed's return line) and counter.1-4=\"NAME=VALUE\"), whether the bars and dialogue panel are up (panel=: from the first entry shown, research/ui.md 9.1) and the bars' drawn height (bar_px=), the interface switch, the input mode, [Pelbenia] Conversation Choice Numbers (numbers_setting=) and whether the rows show their numbers now (numbers=), the first line's wait for the bars (text_pending=: no skip meanwhile), the bars' arrival, whether the line and replies are held for the bars (text_held=: every line's, Pelbenia's rule), whether replies are offered; the line (quoted, \\n for breaks), its place (message = top of the bottom bar, top = the top bar), whether it shows and its window rect; the reply list's visibility and window rect, Pelbenia's scroll cues (cue_up=, cue_down=: replies above / below the view), each row as shown (row.N=\"TEXT\", with or without its N. prefix), the focused row (1-based, 0: none) and its colour role against the other rows' (Pelbenia: FocusBorder / BodyText; the original: yellow / blue; the computer panel: yellow / lavender)")
         .Reads(_ => "conversation: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: conversation\", research/ui.md 9, computer-dialogue.md 2.1");
        // `remaining=voice` replaces a time while a started voice holds the bubble. voice_playing
        // can stay 1 after the panel has gone, so a probe waiting on shown=0 has not necessarily
        // waited for the voice to end.
        r.Member("ui", "bark", "",
                 "the bark bubble as shown (either interface): whether it shows, the interface switch, the view (original = barkbubble.gui, pelbenia = Pelbenia's view under [Pelbenia] Interface = Pelbenia), the text (quoted, \\n for breaks), the panel's window rect, the speaker's tag (module for a bark with no speaker) and whether it ignores range, the time left on the no-voice timer (remaining=voice while a started voice holds it), Pelbenia's text colour role, and the voice (voice_started= it started with this bark, voice_playing= still under way, also after the panel went)")
         .Reads(_ => "bark: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: bark bubble\", research/ui.md 7.2, audio.md 7.17");
        // With TEXT, the words are joined by spaces and shown until `off`. For example,
        // `ui.transit Upper City` shows "Upper City" at any exit. The bracketed part of the answer
        // is printed only while the panel shows, so `transit: shown=0` can appear without the
        // other fields.
        r.Member("ui", "transit", "[off | TEXT...]",
                 "the destination panel over an exit (either interface): with TEXT, shows it with that text whatever the exit (a layout check; the party's real gathered state, the bark and combat-band moves as usual) until `off`; then prints the panel as shown: whether it shows, the interface switch, whether a preview holds it, the view (original = areatransition.gui, TSL areatrans_p, pelbenia = Pelbenia's view under [Pelbenia] Interface = Pelbenia), the exit's tag (none in a preview with no exit ahead), whether the party is gathered, the text (quoted), the bar's window rect and Pelbenia's icon's (none when the art isn't embedded)")
         .Arg("TEXT", "the destination to show (words joined by spaces); `off` ends the preview", "prints the panel")
         .Answers("`transit: shown=0|1 interface=I preview=0|1 [view=original|pelbenia exit=TAG gathered=0|1 text=\"T\" rect=X,Y,W,H icon_rect=X,Y,W,H]`")
         .Reads(_ => "transit: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: destination panel\", research/transitions.md 1");
        // This prints a bare tag or `none`, with no prefix, so it can be compared with `=` in a
        // wait (`wait ui.transitexit = TAG`). A preview with no exit ahead also prints `none`.
        r.Member("ui", "transitexit", "",
                 "the tag of the exit whose destination panel shows now (either interface), `none` when the panel is hidden or a `ui.transit` preview holds it with no exit ahead: for probes that wait on the panel (`wait ui.transitexit = TAG`)")
         .Reads(_ => "none")
         .Cites("research/transitions.md 1");
        // Each named gate is 1 while closed. The activate gate covers a 0.5 s hold after a
        // conversation ends. A probe acting right after a conversation should wait for
        // `activate=0` first, or its press may be refused. held and blocked each print one name or
        // `none`; active lists every entry, comma-joined.
        r.Member("ui", "gates", "",
                 "what holds the player's input now, from the input-gate registry (src/Pelbenia.Game/InputGates.cs): held (what holds the input by name: loading, conversation, menu, level-up, container, store, upgrade, station, galaxymap, pazaak, party-select, summary, console, transition, devices off, saving, mini-game; `none`), blocked (why world clicks and the control channel's use/move are refused: a movie, the credits, the held one, a conversation's dialog state), each gate 1 while closed (menukey: the in-game menu's keys; party: the party's movement keys; summary: the status summary; transitpanel: the destination panel; camera: the camera's input; edgepan: screen-edge turning; look: mouse look; hud: the HUD down; fadehold: a running fade held still; quicksave: the Quicksave and Quickload keys; overmenu: a store or the galaxy map refused over the menu; activate: activating a target, Pelbenia's 0.5 s hold after a conversation's end, feature-ideas.md, No target activation just after a conversation: `wait ui.gates ~ activate=0` before a probe's `ui.pad a`, `key R` or world click there), menu_open, and the active entries")
         .Answers("`gates: held=NAME|none blocked=NAME|none menukey=0|1 party=0|1 summary=0|1 transitpanel=0|1 camera=0|1 edgepan=0|1 look=0|1 hud=0|1 fadehold=0|1 quicksave=0|1 overmenu=0|1 menu_open=0|1 active=NAME,...|none`")
         .Reads(_ => "gates: held=none blocked=none")
         .Cites("research/ui.md \"Pelbenia implementation\", \"Input gates\"; code-audit C3");
        // KEY turns underscores into spaces and ignores case, so Reverse_Ingame_YAxis names
        // "Reverse Ingame YAxis". VALUE takes on/off, true/false, or a number, which is the
        // choice's stored value rather than its label. Changes stay in the session; the file is
        // written only at the save points the help names.
        r.Member("ui", "option", "KEY [VALUE]",
                 "a [Pelbenia] switch, one of the original's keys Pelbenia extends to both games (ForceSpeed, Reverse Ingame YAxis), or TSL's main menu keys (CurSithLord, PCGender, AppearanceType, BodyVariation, TextureVariation; read when the menu is next built: ui.mainmenureload), or any other [Game Options] key (e.g. Status Summary, so a check starts from a known value whatever the install's ini holds; read where the game reads it, and an options screen opened after shows it), for the session (the options file is written only at the options screens' save points and a normal exit): sets it, then prints it; what reads it live follows at once (Conversation Choice Numbers re-numbers a shown reply list)")
         .Arg("KEY", "the key as the options file names it (underscores stand for spaces, case ignored), e.g. Conversation_Choice_Numbers, ForceSpeed, Reverse_Ingame_YAxis, CurSithLord, Status_Summary", null)
         .Arg("VALUE", "on/off (true/false) or a number (a choice's stored value)", "prints it")
         .Answers("`option: [SECTION] KEY=VALUE`, or an error (no options open, no such key)")
         .Cites("research/options.md, new-ui-plan.md 9 \"Built: conversation\"").NoWorld();
        // Slot centres are reported in window pixels so a probe can press one with `mouse l 0.05 X
        // Y`. The menu's own Party tab is reported by ui.menu, not here.
        r.Member("ui", "party", "",
                 "Pelbenia's script-opened party selection window (under [Pelbenia] Interface = Pelbenia; the menu's Party tab is in ui.menu): the opener (script or map), forced mode, the focused slot, the chosen slots, the slots left, the input mode, the title, the Available Slots line, the hints (Add/Remove, OK, Cancel; greyed looks) and their bar's window rect, the focused member's name and level line, the 3D preview's window rect, the slot whose model shows and how many models are cached, and each slot's look (Unavailable, Rest, Chosen), focus, border role, portrait alpha and window centre (for `mouse l 0.05 X Y`)")
         .Reads(_ => "party: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: party selection\"");
        // The description fields use range notation: `desclines=FIRST-LAST/COUNT`, for example
        // 1-6/14 for the first six of fourteen lines. `descfadetop` and `descfadebottom` are 1
        // while text lies hidden past that edge. Under the Original interface the answer is a note
        // instead of fields.
        r.Member("ui", "store", "",
                 "Pelbenia's store screen (under [Pelbenia] Interface = Pelbenia, and always in TSL; open one with STORETAG.open): the title, the mode (Buy or Sell), whether the store can switch lists (BuySellFlag 3), the lit view of the Buy / Sell switch, the rows, the selected row and the list's focused row, the selected item's name, the credits, the filter tab (All, Weapons, Armor or Misc), the number of TSL's equipped sell rows, the price row (Item_Cost or Item_Value), the amount and TSL's In Inventory, the input mode, the hints (greyed looks), the active theme's accent and panel fill (the store's brown variant while it shows) and the start of the description, then the description's drawn lines (`desclines=FIRST-LAST/COUNT`, `descdown`, `descend`) and its edge fades (`descfadetop`, `descfadebottom`: 1 while text lies hidden beyond that edge; new-ui-plan.md 9 \"Edge fades\"); `store: shown=0` when no store is open, `(the original's store screen is up)` under Original")
         .Reads(_ => "store: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: store\", research/stores-gui.md");
        // N counts rows from 0. `hover=N` only moves the pointer and triggers nothing. `filter=N`
        // applies to Pelbenia's view only: 0 All, 1 Weapons, 2 Armor, 3 Misc. The answer's True or
        // False says whether the action applied, not whether a purchase succeeded.
        r.Member("ui", "storeact", "ACTION",
                 "acts on the open store screen (either interface) as --store's actions do, through the view that shows: hover=N (the pointer onto row N: nothing happens), click=N (selects row N, gui_scroll), dclick=N (a double click: buys or sells row N with its checks), ok (Buy / Sell on the selected row), switch (Show Sell List / Show Buy List), yes / no (answers the open question or message), cancel (Close), filter=N (Pelbenia's view: a click on filter tab N, 0 All, 1 Weapons, 2 Armor, 3 Misc; stores-gui.md 13.4)")
         .Arg("ACTION", "hover=N, click=N, dclick=N, ok, switch, yes, no, cancel or filter=N (N: a row index from 0, or a tab 0-3)", null)
         .Answers("`store ACTION: True|False` (whether it applied), or `store: shown=0`")
         .Cites("research/stores-gui.md, new-ui-plan.md 9 \"Built: store\"");
        // The answer is a summary line, then one line per category segment, per row and per shown
        // slot, in that order. The message box is identified by its string reference 42489.
        r.Member("ui", "upgrade", "",
                 "Pelbenia's workbench window (under [Pelbenia] Interface = Pelbenia): the state's panel (level=Items while browsing, Slots with an item open), direct mode, the category, the categories available, the switch's current segment (hidden in direct mode), whether it is locked (an item open), list mode (the crystal list), the left column's rows and its focused / selected row, whether the rows take the mouse, the selected slot, the crystal list's slot and pointed row, the item shown and its Upgrades, the item in the 3D preview, the shown slots in order and their arrangement, the input mode, whether the message box (42489) is up, the title, the slot line (name, count), the hints (greyed ones marked), the window and preview rects and the description's title; then each category segment (greyed, current), each row (name, detail, focused, selected) and each shown slot (state, picture alpha, window centre)")
         .Reads(_ => "upgrade: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: workbench\", research/upgrades.md");
        // Indexes use mixed bases. party:N is 1-based (1 = party member 1), while tab:N and view:N
        // are 0-based from the first shown. BUTTONS defaults to l, and the release follows 0.05 s
        // after the press.
        r.Member("ui", "menumouse", "TARGET [BUTTONS]",
                 "presses the mouse at the centre of a part of Pelbenia's in-game menu, through the control channel's mouse path (released 0.05 s later), so a probe needn't know window pixels at any resolution")
         .Arg("TARGET", "party:N (the footer's small portrait N, 1 = party member 1), tab:N (the tab strip's icon N, 0 = the first shown), view:N (segment N of the shown screen's view switch, 0 = the first: Messages' Dialog 0, Feedback 1, Combat 2)", null)
         .Arg("BUTTONS", "as the mouse command's: l (default), d (a double click's second press), r, - (a move only: hover)", "l")
         .Answers("`menumouse: TARGET at X,Y`, or an error (the menu isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"Integration\"");
        // Segments are fixed to 0 Lightsaber, 1 Ranged, 2 Melee and 3 Armor. slot:N addresses a
        // slot index and fails when that slot isn't shown, rather than counting shown slots. The
        // answer reports the pixel point used.
        r.Member("ui", "upgrademouse", "TARGET [BUTTONS]",
                 "presses the mouse at the centre of a part of Pelbenia's workbench window, through the control channel's mouse path (released 0.05 s later), so a probe needn't know window pixels at any resolution")
         .Arg("TARGET", "row:N (the left column's row N), slot:N (slot index N, where it is shown), seg:N (category segment N: 0 Lightsaber, 1 Ranged, 2 Melee, 3 Armor), hint:N (hint N of the prompt bar)", null)
         .Arg("BUTTONS", "as the mouse command's: l (default), d (a double click's second press), r, - (a move only: hover)", "l")
         .Answers("`upgrademouse: TARGET at X,Y`, or an error (the window isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"Built: workbench\"");
        // Fields vary by tab. The Upgrade tab reports its state's level and slots; Create and
        // Breakdown report mode, counter and yield, and `skillmet=0` marks the red skill box. The
        // shared fields follow, then one line per tab, row and slot.
        r.Member("ui", "station", "",
                 "TSL's workbench / lab station window (open one with station.open workbench|lab [TABS], or use a station): the station, the tabs offered and the current one, the request's origin, terminal and recipe table, whether the tabs are locked (an upgrade item open), whether the tab switch shows (tabswitch=0 for a one-tab window), the filter switch's labels and current filter (hidden: none), the list's rows, focused and selected row and whether it takes the mouse; on the Upgrade tab the state's level (Items or Slots), direct mode, the item shown, the pointed slot, list mode, the list's slot and selected candidate, the slots shown (saber: the two columns) and the 3D preview's item; on Create / Breakdown the mode, group, breakdown filter, selected row, the counter, the yield factor, the Current Skill box (red: skillmet=0) and the counter rows; then the input mode, whether a box is up, the title, the layout, the slot line, the hints (greyed ones marked), the window, preview and description rects and the description's title and start; then each offered tab, each row (detail, grey, focused, selected) and each shown slot (state, picture alpha, picture, window centre); `station: shown=0` when none is up")
         .Reads(_ => "station: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: TSL workbench and lab station\", research/upgrades-tsl.md, research/item-creation-tsl.md");
        // Slots are numbered 0-5, six in all, and rows and filters count from 0. `hover=K`
        // lightens a slot and keeps the focus where it was, while `slot=K` clicks it to open its
        // candidate list.
        r.Member("ui", "stationact", "ACTION",
                 "acts on the open workbench / lab station window as its input does: tab=upgrade|create|breakdown (a tab clicked), prevtab / nexttab (LT / RT), filter=N (a filter clicked), y (Y: the next filter), click=N / dclick=N (a row pressed / double-clicked: the tab's action), accept (A / Return), x (X: the help), back (B / Escape), start, hover=K / slot=K (upgrade slot K hovered: its ring lightened and its name on the slot line, the focus kept / clicked: its candidate list), ok (the OK hint: the selected candidate through BTN_OK), help, yes / no (answers the open box)")
         .Arg("ACTION", "one of the actions above (N: a row or filter index from 0; K: a slot index 0-5)", null)
         .Answers("`station ACTION: True|False` (whether it applied), or `station: shown=0`")
         .Cites("new-ui-plan.md 9 \"Built: TSL workbench and lab station\", research/upgrades-tsl.md, research/item-creation-tsl.md");
        // tab:N is fixed to 0 Upgrade, 1 Create and 2 Breakdown. slot:K takes the same 0-5 range
        // as stationact.
        r.Member("ui", "stationmouse", "TARGET [BUTTONS]",
                 "presses the mouse at the centre of a part of the workbench / lab station window, through the control channel's mouse path (released 0.05 s later), so a probe needn't know window pixels at any resolution")
         .Arg("TARGET", "row:N (the left column's row N), slot:K (upgrade slot K, 0-5), tab:N (0 Upgrade, 1 Create, 2 Breakdown), filter:N (the filter switch's segment N), hint:N (hint N of the prompt bar)", null)
         .Arg("BUTTONS", "as the mouse command's: l (default), d (a double click's second press), r, - (a move only: hover)", "l")
         .Answers("`stationmouse: TARGET at X,Y`, or an error (the window isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"Built: TSL workbench and lab station\", research/upgrades-tsl.md, research/item-creation-tsl.md");
        // Bar slots are row indexes 0-8, nine in all. 3-8 are the self actions, with 7 the form
        // box and 8 the behaviour box. Floating target slots are 0-2, and -1 means the pointer is
        // over none. debilitated= prints one digit per portrait, the leader first, and `/` stands
        // for line breaks in barcaption.
        r.Member("ui", "hud", "",
                 "Pelbenia's HUD (under [Pelbenia] Interface = Pelbenia): the input mode, the bar slot (row index 0-8, 3-8 the self actions: 7 the form box, 8 the behaviour box where shown) and floating target action slot (0-2) the pointer is over (-1: none), the bar box and target box the controller names, the hovered toggle (solo, stealth, pause or none), solo and pause on, the leader portrait's pulsing level-up mark (levelup=1), the debilitated X over each portrait (debilitated=LFF, a digit each: the leader, then the followers), the boxes and pad columns shown (barboxes, padcolumns), the leader's form and the form box's entry (form, formbox), the leader's AI style and the behaviour box's entry style (aistyle, behaviourbox; -1 empty), the Mouse-mode caption (barcaption, line breaks as /), the pad's columns and caption (padcols, padcaption), the focused target's name as the target panel shows it (targetname, with the empty marker), the combat band's line as shown (combatline, [glyph] where the Disengage glyph is drawn; empty out of combat mode), the object the hover reticle is drawn on (hovermark: its tag, or none), and the menu buttons carrying the unread mark (stripunread: journal, inventory, journal,inventory or none), the window rects of the menu strip, the paused panel, the floating target actions and each shown bar slot")
         .Reads(_ => "hud: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: HUD\", \"HUD notes: playtest fixes\"");
        // There are exactly three boxes, box0 to box2. Entries inside each quoted value are
        // separated by `|`, in box order.
        r.Member("ui", "targetboxes", "",
                 "the three target boxes' entries as both interfaces draw them, `box0=\"A|B|Attack\" box1=\"...\" box2=\"...\"` (each entry's name in box order; box 0's special attacks come from `ModTargetFeats`)")
         .Reads(_ => "targetboxes: none")
         .Cites("installer.md \"Dispatch and extension points\"");
        // Six boxes are listed, bar0 to bar5. A trailing `*` on a caption marks a dimmed entry, so
        // a probe matching a caption must allow for it.
        r.Member("ui", "barboxes", "",
                 "the action bar's boxes as both interfaces draw them, `bar0=\"A|B\" ... bar5=\"...\"` (each entry's caption in box order, a dimmed one with a trailing *; mods' entries come from `ModActionEntries`)")
         .Reads(_ => "barboxes: none")
         .Cites("installer.md \"Dispatch and extension points\"");
        // There are seven pad columns, col0 to col6, and column C lives in the file's box C+1:
        // col0 in box 1, col6 in box 7. glyphs prints `-` when no glyph label is shown.
        r.Member("ui", "padhud", "",
                 "the Original interface's HUD in Pad mode (the game's Xbox HUD file: K1 mi8x6, TSL maininterface_x) as drawn: `padhud: shown=0|1 layout=NAME boxes=N selected=C row=R col0=big|small|hidden[:icon][:arrows] ... col6=... caption=\"...\" target=\"...\" queue=N combat=0|1 portraits=N minimap=0|1 solo=0|1 message=0|1 glyphs=TAG:FILE,...|-` (col C is the bar's pad column C in the file's box C+1; glyphs lists the shown glyph labels with Pelbenia's glyph file)")
         .Reads(_ => "padhud: shown=0")
         .Cites("research/xbox-ui.md 5 \"Pelbenia implementation\"");
        // A finding needs an excess of more than 1.5 pixels. Inside a clipping control, only the
        // clipping control itself is measured, so scrolled rows aren't reported. At most 40
        // finding lines are printed, while count= gives N for the whole set.
        r.Member("ui", "overflow", "",
                 "what of Pelbenia's interface on screen now doesn't fit, for the Interface Scale checks: every shown control of a shown new-UI root that runs past the window (inside a control that clips its contents only the clipping one counts: scrolled rows and a minimap's map are cut on purpose), and every text that runs past its box (a wrapped one below it, a line beside it, a shrink-to-fit one at its smallest), by more than a pixel and a half; hidden and fully faded parts skipped; with the scale each root draws at")
         .Answers("`overflow: count=N roots=NAME@SCALE,...` then a line per finding, at most 40: `  ROOT/PATH kind=window|text by=PX rect=X,Y,W,H` (screen pixels)")
         .Reads(_ => "overflow: count=0 roots=")
         .Cites("new-ui-plan.md 3.1 \"Interface Scale\"");
        // These are independent flags, one per HUD view. up=1 with undrawn=1 means the HUD's state
        // is up but hidden by freelook, so a probe checking visibility needs both flags.
        r.Member("ui", "huddrawn", "",
                 "which HUD views are on screen, in both interfaces: `huddrawn: up=0|1 undrawn=0|1 original=0|1 pad=0|1 pelbenia=0|1 pauseonly=0|1 pausegui=0|1 floating=0|1` (up: the HUD's state is up, HUD mode 1 or view.hud off; undrawn: up but out of sight in freelook; original: the original HUD's GuiView with its minimap, reticles and target group; pad: the Original pad view; pelbenia: Pelbenia's HUD beyond its paused panel; pauseonly: Pelbenia's paused panel alone; pausegui: the original's pause panel, pause.gui; floating: the floating texts' layer)")
         .Reads(_ => "huddrawn: up=0")
         .Cites("research/camera.md 12g \"The GUI in freelook\"");
        // pushed= lists the top-row groups the band moved down, comma-joined, or `none`. The
        // Disengage glyph appears in the text as `[glyph]`.
        r.Member("ui", "combatband", "",
                 "the Original interface's combat band (both input modes): `combatband: shown=0|1 text=\"...\" rect=X,Y,W,H pushed=toolbar|notices,minimap,corner|none` (the line with the Disengage glyph as [glyph]; its window rect; the top-row groups of the view shown that it moved down)")
         .Reads(_ => "combatband: shown=0")
         .Cites("research/ui.md \"Pelbenia: Target Widget in the Original interface\"");
        r.Member("ui", "hudmouse", "TARGET [BUTTONS]",
                 "moves the pointer onto a part of Pelbenia's HUD (or presses there), through the control channel's mouse path (released 0.05 s later), so a probe needn't know window pixels at any resolution")
         .Arg("TARGET", "bar:I / target:I (a bar slot by row index 0-8, a floating target action 0-2: its centre), bargap:I[:F] / targetgap:I[:F] (across the gap from slot I to the next shown one, F from 0 at slot I's edge to 1 at the next's, default 0.25), solo, stealth, pause (a toggle), tab:I (the menu strip's icon I), queue[:1] (the combat queue in combat mode, empty or not: the current action's slot; 1: the pipe's middle)", null)
         .Arg("BUTTONS", "as the mouse command's: - (default: a move only, hover), l, d, r", "-")
         .Answers("`hudmouse: TARGET at X,Y`, or an error (the HUD isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"HUD notes: playtest fixes\"");
        // The planet camera's zoom field reports the zoom-in's running time while it plays and
        // `done` at its end. Marker looks are selected, hovered, rest or greyed.
        r.Member("ui", "galaxymap", "",
                 "Pelbenia's galaxy map window (under [Pelbenia] Interface = Pelbenia; open it with leader.run k_pebn_galaxy on the Hawk): the title, the selected planet row, the planet shown (ShowPlanet's cache), the shown planets' rows (row order: the list's and the arrows'), the list's focused row, the pointed marker, the planet model and the galaxy model in the 3D views, the planet camera's distance, fov and zoom (the zoomin's time while it runs, done at its end), the input mode, the hints (greyed looks), the window, chart and preview rects, the description's title and start; then each planet marker (its name, look: selected, hovered, rest or greyed for an available planet that can't be selected, and its window centre); `(the original's galaxy map is up)` under Original")
         .Reads(_ => "galaxymap: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: galaxy map\", research/galaxy-map.md");
        // planet:ROW uses the planetary.2da row, not the list position; row:N is the list
        // position. hint:N is fixed to 0 Travel and 1 Cancel.
        r.Member("ui", "galaxymapmouse", "TARGET [BUTTONS]",
                 "presses the mouse at the centre of a part of Pelbenia's galaxy map window, through the control channel's mouse path (released 0.05 s later), so a probe needn't know window pixels at any resolution")
         .Arg("TARGET", "planet:ROW (a planet's marker by its planetary.2da row), row:N (the planet list's row N), hint:N (hint N: 0 Travel, 1 Cancel)", null)
         .Arg("BUTTONS", "as the mouse command's: l (default), d (a double click's second press), r, - (a move only: hover)", "l")
         .Answers("`galaxymapmouse: TARGET at X,Y`, or an error (the window isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"Built: galaxy map\"");
        // The side deck's focus packs two ranges into one number. Kinds run 0-17 or 0-22 depending
        // on the game, and slots are 100 + slot, so 103 means slot 3 and never a kind; -1 is none.
        // At the table, focus 0-3 is a hand slot, 4 End Turn and 5 Stand.
        r.Member("ui", "pazaak", "",
                 "Pelbenia's pazaak screens (under [Pelbenia] Interface = Pelbenia, and always in TSL; start a game with pazaak.start): the stage, the input mode, whether a box covers them; on the wager box the value, the maximum and credits lines and the held chevron; on the side deck the focus (a kind K1 0-17 / TSL 0-22, 100 + a slot, -1 none), the chosen count, Play's look, each grid card (value, xCOUNT, (dim), (focus); - not owned in K1) and slot, Clear Cards' look, the focused kind's rule text (help, TSL), the hints; at the table the state, the focus (0-3 a hand slot, 4 End Turn, 5 Stand), per side the name, total, set lights, turn marker, status pill and the board and hand cards (# face down), the flip and change buttons shown (one digit per hand slot), the legends shown, the forfeit button's label, End Turn / Stand's look and the hints")
         .Reads(_ => "pazaak: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: pazaak\", research/pazaak.md 6");
        // Gear and meter print -1 until one is requested. Each start light reports three values
        // together: socket alpha, lit, and glow alpha.
        r.Member("ui", "swoop", "",
                 "Pelbenia's swoop race HUD: shown and 3d_hud (whether the camera model's own HUD is drawn); while shown the gear and meter last requested (-1 none), the timer's digits, the speed and the gauge's top speed, how much the start lights show and each light's (socket alpha, lit, glow alpha) from the camera model's pose, and the shoot glyph's file")
         .Reads(_ => "swoop: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: swoop HUD\", research/swoop-racing.md 8");
        // This is the only mouse member with a HOLD argument, defaulting to 0.05 s; a longer hold
        // lets a held wager chevron repeat. A double click takes two calls on the same part, `l`
        // then `d`.
        r.Member("ui", "pazaakmouse", "TARGET [BUTTONS] [HOLD]",
                 "presses the mouse at the centre of a part of Pelbenia's pazaak screens, through the control channel's mouse path (released HOLD seconds later), so a probe needn't know window pixels at any resolution; a double click is `l` then `d` on the same part")
         .Arg("TARGET", "grid:K (the side deck's kind K, K1 0-17, TSL 0-22), slot:N (chosen slot N), hand:N (the player's hand card N: a click plays it), board:N (the player's board slot N), flip:N (hand card N's flip button), change:N (hand card N's Change Card Value button, TSL's ±1/2 card), or a button: play, clear (Clear Cards), quit, less, more, wager, endturn, stand, forfeit (Forfeit Game)", null)
         .Arg("BUTTONS", "as the mouse command's: l (default), d (a double click's second press), r, - (a move only: hover)", "l")
         .Arg("HOLD", "seconds before the release (a held wager chevron repeats)", "0.05")
         .Answers("`pazaakmouse: TARGET at X,Y`, or an error (the view isn't shown, no such part)")
         .Cites("new-ui-plan.md 9 \"Built: pazaak\"");
        // The answer has two shapes. The overview shows its values and hints; an open step shows
        // that step's line instead. On a step, greyed hints carry `(off)`.
        r.Member("ui", "levelup", "",
                 "Pelbenia's level-up window (under [Pelbenia] Interface = Pelbenia): the creature, the new level, the current step and the steps present, whether Back acts, the input mode, the header, then on the overview the shown values (level, class, vitality, defense, saves, scores) and the hints, or the open step screen's line (step: its kind, level-up mode, rows, the focused row, the selected row and its score or rank (a skill also its class-skill flag, cost and cap), or the highlighted chain entry, its slot and state, the points left, the description's title, the hints with (off) on greyed ones)")
         .Reads(_ => "levelup: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: level-up and the step screens\"");
        // Entry centres are window pixels for `mouse - 0.2 X Y`. The scene part always comes last,
        // in the form ui.mainmenureload also prints.
        r.Member("ui", "mainmenu", "",
                 "the main menu's state: which view shows (interface=Original|Pelbenia), what is open over it (options=closed|pelbenia|original), whether the 3D scene's backdrop panel shows, whether its drawn gate has passed; under Pelbenia's view also the focused entry, the input mode, the logo, the version line and each entry's label, greyed/focused/hovered and window rect and centre (for `mouse - 0.2 X Y`), and Pelbenia's options screen when open (as ui.menu's options line); last, the 3D scene: `scene=MODEL figure=HOOK|player|none`")
         .Reads(_ => "mainmenu: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: main menu\"")
         .NoWorld();
        // ENTRY takes one of five lowercase words, and `exit` presses Quit. The answer names the
        // reason when nothing was pressed, such as a greyed entry or a screen open over the menu.
        r.Member("ui", "mainmenupress", "ENTRY",
                 "presses an entry of Pelbenia's main menu as a click does (the entry's own action: New Game, Load Game, Movies, Options, Quit)")
         .Arg("ENTRY", "newgame, loadgame, movies, options or exit", null)
         .Answers("`mainmenu: pressed ENTRY`, `mainmenu: ENTRY is greyed`, `mainmenu: Pelbenia's main menu isn't shown`, `mainmenu: a screen is open over the menu`, `mainmenu: shown=0`")
         .Cites("new-ui-plan.md 9 \"Built: main menu\"")
         .NoWorld();
        // This rebuilds from the options as they stand, so a change made through ui.option
        // (CurSithLord, PCGender and the like) shows in the scene only after this runs.
        r.Member("ui", "mainmenureload", "",
                 "builds the main menu again as showing it does (its scene read from the options as they are now: TSL's CurSithLord and player look), then prints the menu's scene line")
         .Answers("`mainmenu: scene=MODEL figure=HOOK|player|none`, or `mainmenu: shown=0` when no main menu is up")
         .Cites("research/character-creation.md 13a, new-ui-plan.md 9 \"Built: main menu\"")
         .NoWorld();
        // The row kind is told by its tail: `credits` marks the credits row; otherwise movie= and
        // order= follow. unlocked=N/M pairs with the count line's "Unlocked: N / M".
        r.Member("ui", "movies", "",
                 "the main menu's Movies screen: `movies: closed`, or the view (view=original|pelbenia), Pelbenia's focused row, scroll and count line (`count=\"Unlocked: N / M\"`) or the original's list scroll, then the list (`rows=N unlocked=N/M selected=I covered=0|1 disabled=0|1`, covered while a movie or the credits are over it, disabled with Disable Movies) and each row (`row.I=\"LABEL\" credits` or `movie=NAME order=N`)")
         .Reads(_ => "movies: closed")
         .Cites("research/movies.md \"Pelbenia implementation\"")
         .NoWorld();
        // There are 88 rows, numbered 0 to 87, stored one bit each. That fills exactly 11 bytes
        // (88 / 8), which is why the answer lists B0 to B10. `none` clears every bit without
        // saving, while named movies are flagged and saved as a play would.
        r.Member("ui", "moviesshown", "[all|none|NAME...]",
                 "checks of the Movies screen: the session's Movies Shown bits (movies.2da rows 0..87): every row flagged, all cleared (nothing saved), or the named movies flagged (as a play flags them: the options are saved)")
         .Arg("all|none|NAME...", "what to flag", "prints the bits")
         .Answers("`movies.shown: flagged=N bytes=B0,...,B10`")
         .Cites("research/movies.md 7")
         .NoWorld();
        // on turns every movie off, so a Movies screen row then plays nothing. The answer reports
        // on or off.
        r.Member("ui", "moviesdisabled", "[on|off]",
                 "checks of the Movies screen: the session's Disable Movies (every movie off: a Movies screen row plays nothing), as the ini's [Game Options] Disable Movies read at start")
         .Arg("on|off", "the state", "prints it")
         .Answers("`movies.disabled: on|off`")
         .Cites("research/movies.md 7a \"Disable Movies and BTN_MOVIES\"")
         .NoWorld();
        // The position after `@` is the track's playback position in seconds, which lets a check
        // confirm the music kept playing rather than restarting.
        r.Member("ui", "menumusic", "",
                 "the front end's music (the main menu's and class selection's track): the track playing as `RESREF@SECONDS` (its playback position), or none")
         .Reads(_ => "menumusic: none")
         .Cites("research/character-creation.md 13")
         .NoWorld();
        // The Pelbenia-only fields depend on the screen (ClassSelection, Main, Portrait, Name), so
        // the field set changes as creation moves between screens.
        r.Member("ui", "chargen", "",
                 "character creation's state: the session's panel (QuickOrCustom, Quick, Custom), step counter and whether a character is chosen, and which look shows (interface=Original with the original screen open, or interface=Pelbenia); under Pelbenia's screens also the screen (ClassSelection, Main, Portrait, Name), the input mode, the shell's tab name, header and hints (disabled ones marked), and the screen's own line: class selection's highlighted slot, whether its growth has settled, the class line and each figure's frame role and window rect and centre (for `mouse - 0.2 X Y`); the main panel's panel, step, numbers shown, name, class, portrait, Strength / Vitality / Will values, the Quick/Custom focus and help text or each step (current, done, locked) with its rect; the portrait step's index, count and portrait; the name box's text and dialog")
         .Reads(_ => "chargen: shown=0")
         .Cites("new-ui-plan.md 9 \"Built: character creation\"")
         .NoWorld();
        // The words are joined by spaces first, then each `_` becomes a space: `A_B c` types "A B
        // c". So an underscore can't be typed, which matches the name box refusing '_'. `-c`
        // empties the box first, and more than 18 characters are cut by the box's own rules.
        r.Member("ui", "chargentype", "[-c] TEXT...",
                 "types into Pelbenia's character creation name box as the keys do (the name step's rules: at most 18 characters, '_', '/' and '\\' refused), for checks without unicode key events")
         .Arg("-c", "erases the box first (as Backspace until it is empty)", null)
         .Arg("TEXT", "the characters; the words are joined by spaces, and '_' stands for a space", null)
         .Answers("`chargen: name \"TEXT\"` (the box's text after), `chargen: the name box isn't open`, `chargen: shown=0`")
         .Cites("research/character-creation.md 8, new-ui-plan.md 9 \"Built: character creation\"")
         .NoWorld();
        // Both SECTION and KEY turn underscores into spaces: Game_Options names [Game Options].
        // The key is read from disk, so comparing with ui.option shows whether a session change
        // has reached the file yet. A missing key answers `(absent)`.
        r.Member("ui", "optionsfile", "SECTION KEY",
                 "a key as the options file on disk holds it now (read from the file, not the session's options): whether a change reached the file at the options screens' save points")
         .Arg("SECTION", "the ini section, e.g. Game_Options or Pelbenia (underscores stand for spaces)", null)
         .Arg("KEY", "the key, e.g. Mouse_Look (underscores stand for spaces)", null)
         .Answers("`optionsfile: [SECTION] KEY=VALUE`, `... (absent)`, or an error (no options file)")
         .Cites("research/options.md 2, new-ui-plan.md 9 \"Built: Options\"")
         .NoWorld();
        // The bar value is -1 before the first step. Region values are fractions of the texture,
        // while the window rects are pixels. Only the original's view adds its 640x480 panel rect.
        r.Member("ui", "loading", "",
                 "the loading screen as shown (either interface): shown, the interface switch and the view (original = loadscreen.gui, pelbenia = Pelbenia's under [Pelbenia] Interface = Pelbenia, chosen as it comes up), Loading or Saving, the bar's value (-1 before the first step), the module image's ResRef and size, the hint and the swap's StoryHint strref; Pelbenia's view adds the picture's source rect (region=X,Y,W,H in texture fractions), the window rects (X,Y,W,H pixels) of the image panel, logo, bar, label and hint, the bar's drawn value and the label as drawn; the original's adds its 640x480 panel's rect")
         .Reads(_ => "loading: shown=0 (not made yet)")
         .Cites("research/ui.md 14, new-ui-plan.md 9 \"Built: loading screen\"")
         .NoWorld();
        // All three arguments are optional and positional. `-` or `none` picks the current module,
        // the label defaults to loading, and the bar defaults to 30, the value a transition's
        // screen comes up at. The hint is only peeked, so hint counters stay where they were. The
        // screen stays until ui.loadinghide.
        r.Member("ui", "loadingshow", "[MODULE|-] [loading|saving] [PERCENT]",
                 "shows the loading screen for a check as a transition (or a save) would, held until ui.loadinghide, in the view the interface switch picks: the module's image (loadscreens.2da, load_<module>, the DEFAULT row's), the next StoryHint (peeked: the hint counters don't move; with none, the first GamePlayHint), the bar at PERCENT; no music and no sound mode; the world keeps running behind it")
         .Arg("MODULE", "the module whose image shows (- or none: the current module)", "the current module")
         .Arg("loading|saving", "the label: LOADING (42493) or SAVING (42528)", "loading")
         .Arg("PERCENT", "the bar's value, 0-100", "30, the value a transition's screen comes up at")
         .Answers("the ui.loading line, or an error (no module, no game data)")
         .Cites("research/ui.md 14.1, new-ui-plan.md 9 \"Built: loading screen\"")
         .NoWorld();
        // This only removes a screen put up by ui.loadingshow, and adds nothing to the dialogue
        // log. With none up, it answers `loading: shown=0`.
        r.Member("ui", "loadinghide", "", "takes down a loading screen ui.loadingshow put up (no hint into the dialogue log, no arrival)")
         .Answers("`loading: hidden`, or `loading: shown=0`")
         .Cites("new-ui-plan.md 9 \"Built: loading screen\"")
         .NoWorld();
        // This waits for the next transition and captures the first frame whose bar value is at or
        // past PERCENT. For example, 50 with bar steps of 30, 60, 90 captures at 60. PATH is the
        // rest of the line, so it may contain spaces.
        r.Member("ui", "loadingshot", "PERCENT PATH",
                 "saves the frame the next transition's loading screen forces at its first bar value at or past PERCENT (as --loadshot, for a load after the start): the mid-load look of either view")
         .Arg("PERCENT", "the bar value", null)
         .Arg("PATH", "the PNG to write (the rest of the line)", null)
         .Answers("`loadingshot: next load at PERCENT: PATH`, then the log's `load shot at N: PATH`")
         .Cites("research/ui.md 14.5, new-ui-plan.md 9 \"Built: loading screen\"")
         .NoWorld();
        // The hold applies to every later transition and save until it is set to 0. Without
        // SECONDS, the command only prints the current hold.
        r.Member("ui", "loadinghold", "[SECONDS]",
                 "keeps the next transitions' and saves' loading screens up this long after their last step (as --loadhold), so a probe can take its picture; 0 ends it")
         .Arg("SECONDS", "the hold", "prints it")
         .Answers("`loadinghold: SECONDS s`")
         .Cites("research/ui.md 14.5, new-ui-plan.md 9 \"Built: loading screen\"")
         .NoWorld();
    }
}
