/*
 * Builds the world branch of the console by registering members on a ConsoleRegistry: each Member
 * call chains its argument help, answer format, cheat marking and citations, then ends in a Reads
 * getter or a Runs handler. A handler gets a context c, takes its words through Is, Has, Arg, Int
 * and Float, calls into c.World (pause sources, options, journal, party table, weather, movies,
 * galaxy map, upgrade screen) and returns the answer text. Words a member doesn't accept throw
 * c.Usage(). Members that open a window or change the world also carry AfterClose, which takes
 * either null or a predicate on the context; for the journal the predicate limits it to the forms
 * that have arguments.
 */
using System.Numerics;

namespace Pelbenia.Core.World.Commands;

/// <summary>The commands that drive the running world: the pause state (<c>world.autopause</c>), the conversation
/// throttle (<c>world.skipthrottle</c>), the fade panel (<c>world.fade</c>), the journal (<c>world.journal</c>), the
/// datapad box (<c>world.datapad</c>) and the status summary (<c>world.notify</c>), each cited where it is.</summary>
public static partial class WorldConsole
{
    /// <summary>Registers the <c>world</c> branch.</summary>
    private static void World(ConsoleRegistry r)
    {
        // The branch as a whole is marked cheating through MembersCheat; a member changes that for
        // itself with NoCheat, or with CheatsWithArgs for one that also has a read-only form.
        r.Root("world", "the running game: pause, journal, notifications, screens and movies").MembersCheat = true;
        r.Member("world", "autopause", "on|off [TRIGGER]", "turns every auto-pause trigger, or the one named, on or off for the rest of the session (later modules and loads too; the options file untouched); check runs start with every trigger off (--autopause keeps the ini's); off lifts an auto-pause")
            .Arg("on|off", "the state").Arg("TRIGGER", "one AutoPauseTrigger name", "every trigger")
            .Answers("`auto-pause on|off`").NoCheat().Cites("research/ui.md (pause)")
            .Runs(c =>
            {
                // The first word picks the state; a word that is neither on nor off throws the
                // usage error before any trigger is touched.
                var on = c.Is(0, "on");
                if (!on && !c.Is(0, "off"))
                    throw c.Usage();
                // With no second word every AutoPauseTrigger value is set; with one, only the
                // value whose name matches it, ignoring case.
                foreach (var trigger in Enum.GetValues<AutoPauseTrigger>())
                    if (!c.Has(1) || trigger.ToString().Equals(c.Arg(1), StringComparison.OrdinalIgnoreCase))
                        c.World.SetAutoPause(trigger, on);
                // Turning triggers off also clears the AutoPause bit of the pause sources, so a
                // pause that is already on is lifted; a pause held by any other source stays.
                if (!on)
                    c.World.Unpause(PauseSource.AutoPause);
                return on ? "auto-pause on" : "auto-pause off";
            });
        r.Member("world", "autopausenow", "TRIGGER", "fires TRIGGER's auto-pause now, as the game does when it happens (refused while the trigger is off: world.autopause on TRIGGER first; nothing in the dialog state or the game over); checks of what shows over an auto-pause, e.g. one over freelook")
            .Arg("TRIGGER", "one AutoPauseTrigger name").Answers("`auto-pause TRIGGER: paused|not paused (off, dialog state or game over)`")
            .NoCheat().Cites("research/ui.md (pause); research/camera.md 12g \"The GUI in freelook\"")
            .Runs(c =>
            {
                // Enum.TryParse is called with ignoreCase true, so the trigger name may be typed
                // in any case; a missing or unparsable name throws the usage error.
                if (!c.Has(0) || !Enum.TryParse<AutoPauseTrigger>(c.Arg(0), true, out var trigger))
                    throw c.Usage();
                c.World.TriggerAutoPause(trigger);
                // PausedBy is a flag set, and masking it with AutoPause reports whether the pause
                // actually took hold, not only that it was asked for, which is why the answer can
                // read not paused.
                var paused = (c.World.PausedBy & PauseSource.AutoPause) != 0;
                return $"auto-pause {trigger}: {(paused ? "paused" : "not paused (off, dialog state or game over)")}";
            });
        r.Member("world", "skipthrottle", "[on|off|option]", "the conversation skip throttle for the rest of the session (later modules and loads too; the options file untouched): on, a skip or continue input does nothing until 0.5 s into each line or reply list; off, it acts at once; option, the [Pelbenia] Throttle Conversation Skip switch decides; check runs and --noskipthrottle start off (--skipthrottle keeps the option in a check run)")
            .Arg("on|off|option", "the session's choice", "answers the current state").Answers("`skip throttle: on|off (session|option)`")
            .NoCheat().Cites("research/dialogue-animation.md 15.5 item 7")
            .Runs(c =>
            {
                // The override object keeps the session's choice in a nullable Enabled: true or
                // false forces the throttle, and null hands the decision back to the options
                // switch.
                var o = c.World.SkipThrottleOverride;
                // With no word nothing is changed, so the command only answers the current state.
                if (c.Has(0))
                {
                    if (c.Is(0, "on"))
                        o.Enabled = true;
                    else if (c.Is(0, "off"))
                        o.Enabled = false;
                    else if (c.Is(0, "option"))
                        o.Enabled = null;
                    else
                        throw c.Usage();
                }
                // The first part reports the effective state read from ThrottlesConversationSkip,
                // whoever decided it, and the second reports who decided: option when Enabled is
                // null, session otherwise.
                return $"skip throttle: {(c.World.ThrottlesConversationSkip ? "on" : "off")} ({(o.Enabled == null ? "option" : "session")})";
            });
        r.Member("world", "difficulty", "[N]", "the game difficulty ([Game Options] Difficulty Level, the Gameplay screen's Difficulty), set in the session's options (written with the next options save), for checks of what a save keeps (Pelbenia's BRDIFFICULTY, restored on load) and of the rules that read it")
            .Arg("N", "0 Easy, 1 Normal, 2 Difficult (difficultyopt.2da's rows)", "answers the current one")
            .Answers("`difficulty N`").NoCheat().Cites("research/save-load.md 15.14.4")
            .Reads(c => c.World.Data.Options.Game.Difficulty.ToString(Inv))
            .Runs(c =>
            {
                // The value goes into the session's options object, not the options file; the
                // answer reads the property back after the assignment, so it shows whatever the
                // setter kept.
                var game = c.World.Data.Options.Game;
                if (c.Has(0))
                    game.Difficulty = c.Int(0);
                return $"difficulty {game.Difficulty}";
            });
        r.Member("world", "targetrange", "[METERS]", "the non-hostile targeting candidates' range (doors, useable placeables, neutral and friendly creatures, known mines; hostile ones stay at 30 m): the [Pelbenia] Target Range option, set in the session's options (written with the next options save), for feel tests of the automatic pick, Q/E, keeping the focus and the hover fallback")
            .Arg("METERS", "the new range, 5-30 (a value between the options screen's 5 m steps shows there as the nearest)", "answers the current one")
            .Answers("`target range: N m (hostile 30 m)`").NoCheat().Cites("research/ui.md 8e.1")
            .Runs(c =>
            {
                // Same pattern as difficulty: the optional number is written straight into the
                // session's Pelbenia options, and the answer reads it back from there.
                var pelbenia = c.World.Data.Options.Pelbenia;
                if (c.Has(0))
                    pelbenia.TargetRangeMeters = c.Int(0);
                // The hostile range in the answer is the literal 30, printed with no decimals, and
                // is not read from the options.
                return $"target range: {pelbenia.TargetRangeMeters} m (hostile {30f:0} m)";
            });
        r.Member("world", "subtitles", "[on|off]", "the Subtitles option ([Game Options] Subtitles) as the world reads it, set for the session (the options file untouched; the options screens set it again when they apply): with it off a dialogue line shows its text only when it has no voice file or its node forces the text (a TSL alien voice, a K1 Sound voice, SoundExists without bit 0), for checks of that rule")
            .Arg("on|off", "the state", "answers the current one")
            .Answers("`subtitles on|off`").NoCheat().Cites("research/dialogue-animation.md 16.4, research/ui.md \"Dialogue (C)\"")
            .Runs(c =>
            {
                // The nested conditional ends in a throw expression: on gives true, off gives
                // false, and any other word throws the usage error before the assignment, so
                // Subtitles keeps its value.
                if (c.Has(0))
                    c.World.Subtitles = c.Is(0, "on") ? true : c.Is(0, "off") ? false : throw c.Usage();
                return "subtitles " + (c.World.Subtitles ? "on" : "off");
            });
        r.Member("world", "fade", "out|in [WAIT] [LENGTH]", "the world fade panel as SetGlobalFadeOut / SetGlobalFadeIn set it (black; a fade out starts clear, a fade in opaque), for checks of what draws over and under the fade")
            .Arg("out|in", "the direction").Arg("WAIT", "seconds before it runs", "0").Arg("LENGTH", "seconds it runs", "0")
            .Answers("`fade out|in wait W length L`").NoCheat().Cites("research/script-functions.md 13.3")
            .Runs(c =>
            {
                // Fade direction comes from the first word; anything other than out or in throws
                // the usage error.
                var fadeOut = c.Is(0, "out");
                if (!fadeOut && !c.Is(0, "in"))
                    throw c.Usage();
                // WAIT and LENGTH are read as floats, and the argument help gives 0 as the default
                // for each, which makes a fade with no wait and no length.
                float wait = c.Float(1), length = c.Float(2);
                // The colour argument is the zero vector, which matches the black fade the
                // member's description names.
                c.World.RaiseFade(fadeOut, wait, length, Vector3.Zero);
                // Formatting goes through Inv so the decimal separator stays a point, and 0.##
                // drops trailing zeros: a wait of 2.0 and a length of 0.25 answer "fade out wait 2
                // length 0.25".
                return string.Create(Inv, $"fade {(fadeOut ? "out" : "in")} wait {wait:0.##} length {length:0.##}");
            });
        r.Member("world", "journal", "[PLOT STATE | remove PLOT]", "the journal's entries; PLOT STATE is AddJournalQuestEntry with the override (stamp, unread, notice, the state's XP) as a script sets it; remove PLOT is RemoveJournalQuestEntry (typed in the ~ console, these two wait for it to close; the listing answers at once)")
            .Arg("PLOT STATE", "the quest tag and state", "lists the entries").Answers("one line per entry, `PLOT = STATE \"NAME\"`, or `PLOT removed`")
            .Cites("research/ui.md (journal)").AfterClose(c => c.Count > 0).CheatsWithArgs()
            .Runs(c =>
            {
                var world = c.World;
                // With no words the journal is only listed. Each line is tag, state and quoted
                // name, followed by " (completed)" for an end state, " unread" and " (S)" when
                // ServerUnread is set.
                if (c.Count == 0)
                    return world.Journal.Count == 0 ? "the journal is empty"
                        : string.Join("\n", world.Journal.Entries.Select(e => $"{e.Tag} {e.State} \"{e.Name}\"{(e.End ? " (completed)" : "")}{(e.Unread ? " unread" : "")}{(e.ServerUnread ? " (S)" : "")}"));
                // The word remove takes the second word as the quest tag; the answer echoes that
                // tag whether or not such an entry existed.
                if (c.Is(0, "remove"))
                {
                    world.RemoveJournalQuestEntry(c.Arg(1));
                    return c.Arg(1) + " removed";
                }

                // Any other form treats the first word as the tag and the second as the integer
                // state.
                world.AddJournalQuestEntry(c.Arg(0), c.Int(1), true);
                // The entry is looked up again after the add so the answer can show its name; the
                // null-conditional operators leave an empty name and no completed mark if no entry
                // is found.
                var entry = world.Journal.Find(c.Arg(0));
                return $"{c.Arg(0)} = {c.Int(1)} \"{entry?.Name}\"{(entry?.End == true ? " (completed)" : "")}";
            });
        r.Member("world", "datapad", "ITEMTAG", "shows an item's datapad box as TSL's DisplayDatapad does (its read flag, local boolean 94, set; shown whether or not it was read), in either game")
            .Arg("ITEMTAG", "the item's tag (the first found)").Answers("`datapad ITEMTAG`, or `no item 'ITEMTAG'`")
            .Cites("research/ui.md 15.11").AfterClose(null)
            .Runs(c =>
            {
                // FindByTag with index 0 takes the first object that has the tag. The type pattern
                // also sends a non-item that has that tag to the "no item" answer.
                if (c.World.FindByTag(c.Arg(0), 0) is not ItemObject item)
                    return "no item '" + c.Arg(0) + "'";
                // The read flag and the box itself are handled by DisplayDatapad; the console only
                // passes the item it found.
                c.World.DisplayDatapad(item);
                return "datapad " + item.Tag;
            });
        r.Member("world", "messagebox", "STRREF [ICON]", "TSL's DisplayMessageBox as a script calls it: the OK box with the strref's text and the icon, the game paused until OK (in either game)")
            .Arg("STRREF", "the dialog.tlk string").Arg("ICON", "a 32x32 texture over the text (lbl_ilside, lbl_idside: a side's mark in Pelbenia's box)", "none")
            .Answers("`message box STRREF`, or `message box STRREF: no window` with no interface listening")
            .Cites("research/script-functions.md 22.3").AfterClose(null)
            .Runs(c =>
            {
                // The strref is parsed as an integer, and with no icon the empty string is passed
                // in its place.
                c.World.MessageBox.Show(c.Int(0), c.Has(1) ? c.Arg(1) : "");
                // IsOpen is checked after Show, so the answer tells whether a window really
                // opened: with no interface listening, Show leaves it closed and the answer adds
                // ": no window".
                return c.World.MessageBox.IsOpen ? "message box " + c.Arg(0) : "message box " + c.Arg(0) + ": no window";
            });
        r.Member("world", "disablemap", "[N]", "TSL's DisableMap as a script calls it: the party table's flag (non-zero hides the HUD minimap and shows the map screen's static); with no argument its value")
            .Arg("N", "the flag", "reads it").Answers("`disablemap N`").CheatsWithArgs().Cites("research/script-functions.md 22.2")
            .Runs(c =>
            {
                // The flag is stored on the party table as an integer, so any value is kept as
                // typed; per the description, non-zero hides the minimap.
                if (c.Has(0))
                    c.World.Party.DisableMap = c.Int(0);
                return $"disablemap {c.World.Party.DisableMap}";
            });
        r.Member("world", "disabletransit", "[0|1]", "TSL's SetDisableTransit as a script calls it: the area's DisableTransit (TSL's map refuses Return to the Ebon Hawk with 38451); with no argument its value")
            .Arg("0|1", "the flag", "reads it").Answers("`disabletransit 0|1`").CheatsWithArgs().Cites("research/script-functions.md 22.5")
            .Runs(c =>
            {
                // Any non-zero integer counts as set, and the answer normalises it, so
                // "disabletransit 5" answers "disabletransit 1".
                if (c.Has(0))
                    c.World.AreaDisableTransit = c.Int(0) != 0;
                return $"disabletransit {(c.World.AreaDisableTransit ? 1 : 0)}";
            });
        r.Member("world", "credits", "[start [MUSIC] | dark [MUSIC]]", "the credits sequence: with no argument whether one is in progress (IsCreditSequenceInProgress); start is StartCreditSequence(0, MUSIC) as the light side ending calls it; dark first turns movie mode on, as the dark side ending's movie 55 leaves it (the panel at 640x480, closing ends movie mode)")
            .Arg("start|dark", "start the sequence", "reads the flag").Arg("MUSIC", "a streammusic ResRef the panel plays once", "none")
            .Answers("`credits in progress: 0|1`, `credits started`, or `credits already in progress`")
            .CheatsWithArgs().Cites("script-functions.md 15").AfterClose(null)
            .Runs(c =>
            {
                var world = c.World;
                // With no words only the in-progress flag is read, printed as 0 or 1.
                if (c.Count == 0)
                    return $"credits in progress: {(world.CreditsInProgress ? 1 : 0)}";
                var dark = c.Is(0, "dark");
                if (!dark && !c.Is(0, "start"))
                    throw c.Usage();
                // Movie mode is turned on only when no credits sequence is running; a dark start
                // that the next call will refuse therefore leaves the movie state as it was.
                if (dark && !world.CreditsInProgress)
                    world.Movies.BeginMovieMode();
                // StartCreditSequence returns false while a sequence is already in progress, which
                // gives the "already" answer; with no MUSIC an empty name is passed.
                return world.StartCreditSequence(false, c.Has(1) ? c.Arg(1) : "") ? "credits started" : "credits already in progress";
            });
        r.Member("world", "tutorial", "ROW [unseen|seen]", "shows a tutorial window (tutorial.2da row), marked unseen first; or only marks it unseen or seen")
            .Arg("ROW", "the tutorial row").Arg("unseen|seen", "unseen: only mark the row unseen, so the game's own request shows it (the status summary's row 14); seen: only mark it seen, so the game's request skips it (a check that isn't of that tutorial, e.g. row 35 Attack_Button_Mash dropping an Attack ordered within 3 s of the last)", "mark it unseen and show it")
            .Answers("`tutorial window ROW`, or why it wasn't shown (popups off, a conversation, or no message); with unseen `tutorial ROW unseen`, with seen `tutorial ROW seen`")
            .Cites("script-functions.md (tutorials)").AfterClose(null)
            .Runs(c =>
            {
                // The seen form only adds the row to TutorialsShown and returns without showing
                // anything, so the game's own request for that row is skipped later.
                if (c.Is(1, "seen"))
                {
                    c.World.Campaign.TutorialsShown.Add(c.Int(0));
                    return "tutorial " + c.Arg(0) + " seen";
                }

                // Both other forms first remove the row from TutorialsShown, so a row already seen
                // isn't skipped as seen; the unseen form stops here.
                c.World.Campaign.TutorialsShown.Remove(c.Int(0));
                if (c.Is(1, "unseen"))
                    return "tutorial " + c.Arg(0) + " unseen";
                // ShowTutorial returns false when it shows nothing; the answer lists the possible
                // reasons without telling which one applied.
                return c.World.ShowTutorial(c.Int(0)) ? "tutorial window " + c.Arg(0)
                    : "tutorial window " + c.Arg(0) + " not shown (popups off, a conversation, or no message)";
            });
        r.Member("world", "notify", "TYPE [AMOUNT]", "a status-summary notification")
            .Arg("TYPE", "journal, credits, plotxp, stealthxp, alignment, received, lost, level, quest, complete, TSL's influencegained / influencelost (AMOUNT: the NPC number) and maxfpgained / maxfplost, or 0-11", null)
            .Arg("AMOUNT", "its amount", "0").Answers("`notified TYPE`").NoCheat().Cites("research/ui.md (status summary)").AfterClose(null)
            .Runs(c =>
            {
                // The name is lowered before the switch, so any case works. Text that matches no
                // name falls to c.Int(0), and the number is cast to NotificationType unchecked:
                // "notify 2" sends (NotificationType)2.
                var type = c.Arg(0).ToLowerInvariant() switch
                {
                    "journal" => NotificationType.Journal,
                    "credits" => NotificationType.Credits,
                    "plotxp" => NotificationType.PlotXp,
                    "stealthxp" => NotificationType.StealthXp,
                    "alignment" => NotificationType.Alignment,
                    "received" => NotificationType.ItemReceived,
                    "lost" => NotificationType.ItemLost,
                    "level" => NotificationType.LevelUpSound,
                    "quest" => NotificationType.QuestSound,
                    "complete" => NotificationType.QuestCompleteSound,
                    "influencegained" => NotificationType.InfluenceGained,
                    "influencelost" => NotificationType.InfluenceLost,
                    "maxfpgained" => NotificationType.MaxForceGained,
                    "maxfplost" => NotificationType.MaxForceLost,
                    _ => (NotificationType)c.Int(0),
                };
                // The amount defaults to 0 per the argument help; for the influence types it
                // carries the NPC number instead of a quantity.
                c.World.Notify(type, c.Int(1));
                return $"notified {type}";
            });
        r.Member("world", "videoeffect", "ROW|off", "EnableVideoEffect(ROW) / DisableVideoEffect as a script calls them: videoeffects.2da row 0 the security camera and communicator tint, 1 T3-M4's, 2 HK-47's view (TSL: 3 Kreia's clairvoyance, 7-9 Fury)")
            .Arg("ROW|off", "the videoeffects.2da row, or off").Answers("`video effect ROW|off`").NoCheat()
            .Cites("lighting.md Q8a, camera.md 13")
            .Runs(c =>
            {
                // Only the word off disables; any other word is parsed as the videoeffects.2da
                // row.
                if (c.Is(0, "off"))
                {
                    c.World.ScriptDisableVideoEffect();
                    return "video effect off";
                }

                c.World.ScriptEnableVideoEffect(c.Int(0));
                return "video effect " + c.Arg(0);
            });
        // Read-only member: the row is printed in invariant form, with −2 meaning no effect, per
        // the description.
        r.Member("world", "video_effect_row", "", "the videoeffects.2da row switched on now, −2 for none (TSL: 4 while the leader has Force Sight, 7-9 its Fury, unless a drawn speed blur holds Fury off)")
            .Cites("camera.md 13a-13b, effects.md \"Visual effects and beams\" 1a \"TSL\"")
            .Reads(c => c.World.VideoEffectRow.ToString(Inv));
        // The seconds left are printed with two decimals, in invariant form.
        r.Member("world", "autopause_door_window", "", "the seconds left of the auto-pause door window a door order arms (0 when closed; the arming prints during the order, before a following `wait log` begins)")
            .Cites("camera.md 12i \"No cadence ...\" item 5")
            .Reads(c => c.World.AutoPauseDoorWindow.ToString("0.00", Inv));
        r.Member("world", "force_sight_scene", "", "1 while TSL's Force Sight scene mode draws (the row on has EnableForceSight; never in K1): grey world, auras, ghosts, grey fog")
            .Cites("camera.md 13g")
            .Reads(c => c.World.ForceSightSceneOn ? "1" : "0");
        r.Member("world", "weather", "", "the area's weather: CurrentWeather (0 none, 1 rain, 2 snow, 255 interior), WeatherStarted, the emitters that exist (none, rain, snow), whether the lightning model exists, and 1 while the player creature stands in a DisableWeather room")
            .Cites("weather.md 2-6, \"Pelbenia implementation\"")
            .Reads((c) =>
            {
                var w = c.World.Weather;
                // EmitterType 1 and 2 name the rain and snow emitters; every other value prints
                // none.
                var emitters = w.EmitterType switch { 1 => "rain", 2 => "snow", _ => "none" };
                // Flags print as 0 or 1, and CurrentWeather prints as its raw number, so an
                // interior shows 255.
                return $"current={w.CurrentWeather} started={(w.WeatherStarted ? 1 : 0)} emitters={emitters} lightning={(w.LightningExists ? 1 : 0)} room_disabled={(w.InDisabledRoom ? 1 : 0)}";
            });
        r.Member("world", "movie", "NAME[,NAME]", "PlayMovie as a script calls it: the world held, the movies over it")
            .Arg("NAME[,NAME]", "the movies, comma-separated").Answers("`playmovie NAME,...`").NoCheat().Cites("movies.md 5")
            .AfterClose(null).Runs(c =>
            {
                // Splitting drops empty pieces and trims spaces, so "a, ,b" plays a then b, and
                // the answer echoes the cleaned list.
                var names = c.Arg(0).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                c.World.PlayMovies(names);
                return "playmovie " + string.Join(',', names);
            });
        r.Member("world", "levelupgui", "", "ShowLevelUpGUI, as a script calls it")
            .Answers("`level-up requested`, or `refused: the leader can't level up`").NoCheat().Cites("level-up.md")
            .AfterClose(null).Runs(c => c.World.ShowLevelUpGui() ? "level-up requested" : "refused: the leader can't level up");
        r.Member("world", "roomloops", "[ROOM]", "the loops each animated room of the area plays, bottom to top (the area load's animloop1-3 and PlayRoomAnimation's scriptloops: K1 stacks them, TSL clears the room first)")
            .Arg("ROOM", "a LYT room name", "every room playing a loop").Answers("one `room ROOM: CLIP, CLIP` line per room (`room ROOM: none` for a room playing nothing)")
            .NoCheat().Cites("animation.md 15")
            .Runs(c =>
            {
                var world = c.World;
                // A named room is kept even when it plays nothing, so it can answer none; with no
                // room given, only rooms whose loop list is not empty are listed.
                var rooms = c.Has(0) ? [c.Arg(0)] : world.RoomNames.Where(r => world.RoomLoopsOf(r).Count > 0).ToList();
                // RoomLoopsOf is read again for each line; the clips are joined bottom to top in
                // the order the list holds them, and each line is prefixed with "room ".
                return string.Join("\n", rooms.Select(r => r + ": " + (world.RoomLoopsOf(r) is { Count: > 0 } clips ? string.Join(", ", clips) : "none")).Select(line => "room " + line));
            });
        r.Member("world", "galaxymap", "[ROW]", "the galaxy map's planet flags and selection; with ROW, the screen's opening rule picks it")
            .Arg("ROW", "a planet row to select", "prints only").Answers("`galaxymap available=[...] selectable=[...] selected=N`")
            .CheatsWithArgs().Cites("galaxy-map.md 15")
            .Runs(c =>
            {
                var party = c.World.Party;
                if (c.Has(0))
                {
                    // After the requested row is set, SelectFirstPlanetIfNone applies the opening
                    // rule, so the selection lands on a planet when none is left selected.
                    party.SetSelectedPlanet(c.Int(0));
                    party.SelectFirstPlanetIfNone();
                }

                // Rows 0 to 15 are scanned, and a planet counts as available or selectable when
                // the party table's flag for it is non-zero.
                var rows = Enumerable.Range(0, 16);
                return $"galaxymap available=[{string.Join(',', rows.Where(p => party.GetPlanetAvailable(p) != 0))}] "
                    + $"selectable=[{string.Join(',', rows.Where(p => party.GetPlanetSelectable(p) != 0))}] selected={party.GalaxyMapSelected}";
            });
        r.Member("world", "galaxytravel", "", "the galaxy map's Travel without the screen: k_sup_galaxymap as a GUI script")
            .Answers("`galaxytravel: SCRIPT ran, selected N, module change to MODULE|no module change`")
            .Cites("galaxy-map.md")
            .Runs(c =>
            {
                var world = c.World;
                // The travel script runs at once; afterwards PendingModuleChange tells whether it
                // queued a module change, which the answer reports with the module's name.
                world.TravelGalaxyMap();
                return $"galaxytravel: k_sup_galaxymap ran, selected {world.Party.GalaxyMapSelected}"
                    + (world.PendingModuleChange is { } change ? ", module change to " + change.Module : ", no module change");
            });
        r.Member("world", "upgrade", "[ITEMTAG]", "ShowUpgradeScreen as a script calls it: OBJECT_INVALID (the category screen), or the item with ITEMTAG (direct mode: a party member's equipped item or the party inventory's first)")
            .Arg("ITEMTAG", "the item to upgrade directly", "the category screen")
            .Answers("`ShowUpgradeScreen (categories)|NAME (CATEGORY)`, or `refused (the screen is up, or nothing shows it)`")
            .Cites("upgrades.md 5.4").AfterClose(null)
            .Runs((c) =>
            {
                var world = c.World;
                ItemObject? item = null;
                if (c.Has(0))
                {
                    var tag = c.Arg(0);
                    // The tag is looked up first among the upgrade sources' items, then among any
                    // item in the world that isn't destroyed; both matches ignore case, and each
                    // search takes the first match.
                    item = UpgradeRules.Sources(world).Select(s => s.Item).FirstOrDefault(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase))
                        ?? world.Objects.OfType<ItemObject>().FirstOrDefault(i => !i.Destroyed && string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));
                    // A tag that finds nothing answers at once and doesn't call ShowUpgradeScreen,
                    // so the category screen never opens in its place.
                    if (item == null)
                        return "no item tagged '" + tag + "'";
                }

                // A null item asks for the category screen. A false return from ShowUpgradeScreen
                // gives the refused answer; otherwise the answer names the item and the category
                // UpgradeRules gives it.
                return world.ShowUpgradeScreen(item) ? "ShowUpgradeScreen " + (item == null ? "(categories)" : $"{item.Name} ({UpgradeRules.Category(world.Data, item)})") : "refused (the screen is up, or nothing shows it)";
            });
    }
}
