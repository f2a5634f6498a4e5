/*
 * Registers two groups of console members on a ConsoleRegistry: the save group and the world
 * members the front end serves. Each member is built through a chain of builder calls that sets
 * its usage, arguments, answer text and citations, plus flags such as NoCheat, NoWorld and
 * AfterClose. Save opens its group with Root and then adds each member under the same "save"
 * string. HostWorld attaches Runs or Reads lambdas. These act on the command context, the world it
 * reaches, the registry's Session, or process-wide static flags in CheatCodes and
 * KeyboardMovement.
 */
using System.Globalization;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>
    /// The saves and the original's scenario files.
    /// </summary>
    private static void Save(ConsoleRegistry registry)
    {
        // Root comes first here and gives the group its description and citations; each later
        // Member call files its member under this group by repeating the string "save".
        registry.Root("save", "saves and loads: the original's save form in Pelbenia's saves folder, Pelbenia's scenario files, the Save/Load screens", "research/save-load.md, scenarios/README.md");
        // The rules in the description, such as the new Game<n> slot and the refusals, are help
        // text; write's optional NAME is documented as taking the rest of the line, so a name with
        // spaces needs no quotes.
        registry.Member("save", "write", "[NAME]", "saves the game in the original's form into the save folder (Pelbenia's, or the game's with Saves Folder Original: save-load.md 15.15; a new Game<n> slot after the highest), refused where the original can't save")
            .Arg("NAME", "the save's name: the rest of the line", "empty")
            .Answers("`saving 'NAME'`; an error `can't save: REASON` (a module modulesave.2da leaves out, a conversation, a load under way)")
            .Cites("research/save-load.md 14");
        // The empty usage string marks a member with no arguments, and no Arg call follows to
        // match it.
        registry.Member("save", "quick", "", "the quicksave (000000 - QUICKSAVE, replaced)")
            .Answers("`saving 'QUICKSAVE'`, or `can't save: REASON`")
            .Cites("research/save-load.md 14");
        // The third Arg string describes the bare form; a plain campaign with neither new nor none
        // only reports the state.
        registry.Member("save", "campaign", "[new|none]", "the playthrough's id (Pelbenia's savenfo BRCAMPAIGN; the split by character and the per-playthrough quicksave and autosave go by it, else by the character's name), or a new one / none, for checks of two playthroughs in one run")
            .Arg("new|none", "`new`: a fresh id (as New Game); `none`: no id (as a load of an original save)", "none given: only the state")
            .Answers("`campaign ID` (`campaign none, by name NAME`)")
            .Cites("research/save-load.md 15.14.6");
        // SECONDS is bracketed as optional, and the Arg's third string says the bare command only
        // prints the clock's state.
        registry.Member("save", "autotimer", "[SECONDS]", "the entry autosaves' 10-minute clock (the campaign's played time since the last autosave, carried in every save): its state, or that time set (600 or more makes the next normal module entry autosave)")
            .Arg("SECONDS", "the played time to count as passed since the last autosave", "none: only the state")
            .Answers("`autosave clock S s of 600 s played since the last autosave, due 0|1, script request 0|1`")
            .Cites("research/save-load.md 16.9");
        // Unlike the optional arguments above, SECONDS has no brackets and its Arg has no third
        // string, so it is documented as required.
        registry.Member("save", "autoage", "SECONDS", "makes the running playthrough's last autosave that old (60 or more lets a modulesave.2da `force` entry autosave again), for checks of the one-minute guard")
            .Arg("SECONDS", "how long ago the last autosave counts as made, in real time")
            .Answers("`last autosave S s ago`")
            .Cites("research/save-load.md 16.9");
        registry.Member("save", "autosaves", "", "the running playthrough's autosave folders in the written saves folder, newest first (the rotation keeps three)")
            .Answers("`autosaves N: FOLDER | FOLDER | ...`")
            .Cites("research/save-load.md 16.9");
        // Two answers are documented: one line when the check starts and a later line with the
        // difference between the two pictures.
        registry.Member("save", "shotcheck", "DIR", "the save picture taken both ways from one frame (the GPU pass and the old forced draw), written as DIR/shot-gpu.png and DIR/shot-cpu.png, their difference logged")
            .Arg("DIR", "the folder for the two pictures (the rest of the line)")
            .Answers("`save shot check started`; then `save shot check: mean M, max N, channels over 2: K of 196608`")
            .Cites("research/save-load.md 14.11.5");
        registry.Member("save", "autorequest", "", "DoSinglePlayerAutoSave as a script calls it: the script autosave's request, served after this frame (a full save into the playthrough's autosave rotation, unless no party member has more than 1 hit point)")
            .Answers("`autosave requested`; the save then logs `autosave: script request, saving to slot 1` and `saved 'AUTOSAVE' to FOLDER`")
            .Cites("research/save-load.md 16.5, script-functions.md 16.4");
        // load, scenario and screen chain both AfterClose and NoWorld, copy chains only NoWorld,
        // and mainmenu, scriptselect and msgbox only AfterClose, so the two flags are set
        // independently of each other.
        registry.Member("save", "load", "FOLDER", "loads a save of the original game as a real game (as --load)")
            .Arg("FOLDER", "a path, a save folder's name or `GameN` (the rest of the line)")
            .Answers("`loading save FOLDER`, or an error (no such save)")
            .Cites("research/save-load.md")
            .AfterClose().NoWorld();
        // Because copy takes a second argument, FOLDER no longer takes the rest of the line, and a
        // name with a space has to be quoted.
        registry.Member("save", "copy", "FOLDER DIR", "copies a save into another folder under its own name, for checks of a folder the Load screen lists (a test mod's saves/: k1/mod-saves.probe)")
            .Arg("FOLDER", "a path, a save folder's name or `GameN`, found as save.load finds it (quoted when it has a space)")
            .Arg("DIR", "the folder to copy it into (made if missing; the copy refused if it is there already)")
            .Answers("`copied FOLDER to TARGET`, or an error (no such save, the target there)")
            .Cites("research/save-load.md 15.15 \"A mod's saves\"")
            .NoWorld();
        // NAME can be a scenario name, a .jsonc path or a save folder, and the description says a
        // save folder is converted to a scenario first.
        registry.Member("save", "scenario", "NAME", "loads a scenario (scenarios/<game>/NAME.jsonc, as --scenario) and its module; a folder of the original's saves is converted to one (objects by tag, fresh templates; save.load loads it for real)")
            .Arg("NAME", "a scenario name, a .jsonc path or a save folder")
            .Answers("`loading scenario NAME`, or an error (no scenario, no module)")
            .Cites("scenarios/README.md")
            .AfterClose().NoWorld();
        registry.Member("save", "snapshot", "NAME", "writes the current state as scenarios/<game>/NAME.jsonc (the old savescenario)")
            .Arg("NAME", "the scenario's name")
            .Answers("`saved PATH`")
            .Cites("scenarios/README.md");
        // One Arg covers the whole usage, in which the two opening forms and the actions that work
        // on an open screen are joined by |.
        registry.Member("save", "screen", "load|save [menu] | ACTION", "the Save/Load screens for checks (as --saveload): load/save open them from the in-game Options tab, `load menu` from the main menu's Load Game (queued: answers `saveload: main menu Load Game queued`, then prints `saveload: main menu Load Game` once the menu has passed its drawn gate, 4/30 s of real time after its first frame, and the screen is open; a check waits on that line); ACTION acts on the open screen: click=N, dclick=N, up, down, enter, delete, back, name=TEXT (typed into the name box), yes, no, ok, cancel (a message box if one is open, else the name box's)")
            .Arg("load|save [menu] | ACTION", "the screen to open, or the action")
            .Answers("`saveload: WHAT` (the screen opened or the action done)")
            .Cites("research/save-load.md 15.10")
            .AfterClose().NoWorld();
    }

    /// <summary>
    /// The world members the front end serves: pauses, menus, turbo and the front-end actions that end a module.
    /// </summary>
    private static void HostWorld(ConsoleRegistry registry)
    {
        // unpause, consolepause, mainmenu, scriptselect and msgbox carry NoCheat, while
        // dancedancemalak and turbo do not.
        registry.Member("world", "unpause", "", "lifts the pause key's, scripts', auto-pauses' and tutorials' pauses (not the ~ console's own, which its closing lifts)")
            .Answers("`unpaused`")
            .NoCheat()
            .Cites("research/ui.md (pause)")
            .Runs(c =>
            {
                // Unpause is called once for each of these five sources, so only they are
                // released; any source not in the array stays held. A new PauseSource that this
                // member should lift has to be added here.
                foreach (var sourced in new[] { PauseSource.Player, PauseSource.Script, PauseSource.AutoPause, PauseSource.Tutorial, PauseSource.TutorialHold })
                    c.World.Unpause(sourced);
                // The answer is fixed and does not say whether any of the sources was actually
                // held.
                return "unpaused";
            });
        registry.Member("world", "pausedby", "", "who holds the game paused (PauseSource names, comma-separated, None when it runs; a tutorial box over a paused game holds TutorialHold): wait world.pausedby ~ Tutorial")
            .Cites("research/script-functions.md 1 \"Pelbenia\"")
            .Reads(c => c.World.PausedBy.ToString());
        registry.Member("world", "corpse_alpha", "", "the drawn alpha of the kept bodies of destroyed creatures, the lowest when several: 1 at rest, falling over a fade; -1 with none drawn; headless -1: wait world.corpse_alpha < 0.9")
            .Cites("research/remains.md 1d, 1f")
            .Reads(_ => "-1");
        registry.Member("world", "subscreen", "", "the open in-game menu screen as GetSubScreenID reports it (1 equip, 2 items, 3 character, 4 abilities, 5 map, 6 quests, 7 options, 8 messages; 0 closed), in either interface")
            .Cites("research/script-functions.md 1 \"Pelbenia\"")
            .Reads(c => c.World.SubScreen.ToString(CultureInfo.InvariantCulture));
        registry.Member("world", "consolepause", "[on|off]", "whether the ~ console pauses the game while open and runs the members that start actions once it closes, for the session; on by default (a panel opened in a mini-game never pauses)")
            .Arg("on|off", "the state", "prints it")
            .Answers("`console pause on|off`")
            .NoCheat()
            .Cites("console-audit.md 4")
            .NoWorld()
            .Runs(c =>
            {
                // With no first argument the session is left unchanged and only the state is
                // printed; otherwise OnOff turns argument 0 into the bool given to
                // SetPauseEnabled.
                if (c.Has(0))
                    registry.Session.SetPauseEnabled(OnOff(c, 0));
                // PauseEnabled is read back from the session after any change, so the answer shows
                // the state the session holds rather than echoing the argument.
                return "console pause " + (registry.Session.PauseEnabled ? "on" : "off");
            });
        registry.Member("world", "dancedancemalak", "", "K1's cheat: GetCheatCode(0) returns TRUE from now on, for the rest of the process (not saved; Star Forge's k_psta_easter; TSL's GetCheatCode is always FALSE)")
            .Answers("`cheat code 0 on`")
            .Cites("script-functions.md 16.7")
            .NoWorld()
            .Runs(_ =>
            {
                // The flag is a static field that this member only ever sets to true, so it stays
                // on for the rest of the process and across worlds; nothing here turns it off.
                CheatCodes.DanceDanceMalak = true;
                return "cheat code 0 on";
            });
        registry.Member("world", "turbo", "[on|off|toggle]", "the original's turbo cheat: while on, the keyboard drive's top speed is 15 m/s ahead of stealth, the movement-rate factor and mods' MovementSpeed (acceleration DRIVEACCl, 15 in stealth; the walk modifier halves it); path walks, followers' own rates, NPCs, clips' rules and timers unchanged. For the rest of the process (module loads, loads, a new game; not saved, not in the options file); off at startup")
            .Arg("on|off|toggle", "the state, or toggle (the original's bare turbo)", "prints it (1 or 0)")
            .Answers("`turbo on|off`; as a property 1 or 0 (`wait world.turbo = 1`)")
            .Cites("research/debug-shortcut.md 7.2, 7.3, 7.7")
            .NoWorld()
            .Reads(_ => KeyboardMovement.Turbo ? "1" : "0")
            .Runs(c =>
            {
                // toggle is tested before OnOff so that it flips the current value: with Turbo
                // false, "toggle" gives true and "off" gives false. The Reads above reports the
                // same field as 1 or 0 for waits.
                KeyboardMovement.Turbo = c.Is(0, "toggle") ? !KeyboardMovement.Turbo : OnOff(c, 0);
                return "turbo " + (KeyboardMovement.Turbo ? "on" : "off");
            });
        registry.Member("world", "mainmenu", "", "ends the game back to the main menu, as Exit Game's Yes does (checks of the main menu's Load screen)")
            .Answers("`to the main menu`")
            .NoCheat()
            .Cites("research/save-load.md 15")
            .AfterClose();
        // Row indexes for click=N and dclick=N count from 0 in file order, and the answer gives
        // selected as -1 when no row is selected.
        registry.Member("world", "scriptselect", "[ACTION]", "the character screen's AI behaviour selector (Scripts, scriptselect.gui) for checks: with no ACTION its state; open opens it as BTN_SCRIPTS does (the in-game menu must show the Character tab); click=N presses row N (from 0, file order), dclick=N double-clicks it (accept), up, down, accept (Select), cancel")
            .Arg("ACTION", "open, click=N, dclick=N, up, down, accept or cancel", "prints the state")
            .Answers("`scriptselect: open=0|1 rows=LABEL:AISTATE,... selected=N checked=N,... leader=TAG aistyle=N` (selected -1 and checked empty for none), after the action; an error when the panel isn't open (or, for open, the Character tab isn't shown)")
            .NoCheat()
            .Cites("research/ui.md 21.12")
            .AfterClose();
        // The \\n in the source prints as a backslash followed by n, the two characters a user
        // types for a line break.
        registry.Member("world", "msgbox", "TEXT", "the in-game message box (OK only) with TEXT, for checks of its layout and scroll bar")
            .Arg("TEXT", "the rest of the line; \\n is a line break")
            .Answers("`msgbox: shown`")
            .NoCheat()
            .Cites("research/ui.md 8h")
            .AfterClose();
    }
}
