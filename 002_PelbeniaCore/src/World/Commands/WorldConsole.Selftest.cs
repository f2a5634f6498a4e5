using Pelbenia.Core.World.Pazaak;

namespace Pelbenia.Core.World.Commands;

/// <summary>The world commands that run a check end to end: the pazaak root and its members, and the object
/// members `talk`, `bark`, `soundset`, `local`/`locals`/`area`, `perceive` and `event`. Every member carries
/// its research anchors (console-audit.md 4).</summary>
public static partial class WorldConsole
{
    /// <summary>`pazaak`: research/pazaak.md 11, 12 step 6.</summary>
    private static void PazaakRoot(ConsoleRegistry r)
    {
        r.Root("pazaak", "a pazaak game started as a script would, every screen driven through PazaakSession's " +
                         "commands so checks need no clicks or drags; pazaak alone prints the state",
            "research/pazaak.md 11, 12 step 6")
            .Alone = c => PazaakConsole.Run(c.World, "", c);

        r.Member("pazaak", "start", "DECK WAGER [tutorial]",
                 "PlayPazaak(DECK, \"\", WAGER, tutorial): no end script")
            .Cheats()
            .Arg("DECK", "the opponent's deck (pazaakdecks.2da row)")
            .Arg("WAGER", "the wager")
            .Arg("tutorial", "the tutorial game", "a normal game")
            .Answers("the state line, or `a pazaak game is already running`")
            .AfterClose(null)
            .Runs(c => c.World.PlayPazaak(c.Int(0), "", c.Int(1), c.Is(2, "tutorial"), GameWorld.Invalid)
                ? PazaakConsole.Describe(c.World.Pazaak!)
                : "a pazaak game is already running");

        r.Member("pazaak", "cards", "[KIND COUNT]",
                 "the party's card collection; KIND COUNT sets one")
            .CheatsWhen(c => c.Count > 1)
            .Arg("KIND COUNT", "a card kind (K1 0-17, TSL 0-22) and its count", "prints only")
            .Answers("`cards TEXT=N ...`")
            .Runs(c =>
            {
                int[] cards = c.World.Party.PazaakCards;
                // The count is written straight into the party's array, so the index must be a
                // valid card kind or the array throws; no range check is made here.
                if (c.Has(1)) cards[c.Int(0)] = c.Int(1);
                // Each card is printed by its index, e.g. a collection of {2, 0, ...} starts
                // "cards TEXT0=2 TEXT1=0".
                return "cards " + string.Join(" ", cards.Select((n, id) =>
                    $"{PazaakCards.Text(id, c.World.Data.Install.Game)}={n}"));
            });

        r.Member("pazaak", "seed", "N|off",
                 "seeds the pazaak RNG (GameWorld.PazaakRandom: the deck row, both hands and the main deck's " +
                 "shuffles, research/pazaak.md 3.2) with N, so the next games deal the same cards every run; " +
                 "the original's sequence isn't reproducible (srand(GetTickCount())), so any seed is as vanilla " +
                 "as another. off: the world's own RNG again")
            .Arg("N|off", "a seed (an integer), or off")
            .Answers("`pazaak seed N` or `pazaak seed off`")
            .Cites("research/pazaak.md 3.2, new-ui-plan.md 9 \"Built: pazaak\"")
            .Cheats()
            .Runs(c =>
            {
                // Null hands the draws back to the world's own RNG.
                if (c.Is(0, "off")) { c.World.PazaakRandom = null; return "pazaak seed off"; }
                // The Random is created once and captured, so successive draws continue one
                // sequence; Next(32768) yields 0..32767, the same range as a C rand().
                var rng = new Random(c.Int(0));
                c.World.PazaakRandom = () => rng.Next(short.MaxValue + 1);
                return $"pazaak seed {c.Int(0)}";
            });
        foreach ((string step, string args, string help) in PazaakConsole.Steps)
        {
            ConsoleRegistry.MemberBuilder member = r.Member("pazaak", step, args, help)
                .Answers("the state line (`refused; STATE` when the screen refuses it), or `pazaak ended: result N`");
            // Steps with no arguments declare none, so the help shows no argument line for them.
            if (args.Length > 0)
                member.Arg(args, args switch
                {
                    "KIND" => "a card kind, K1 0-17, TSL 0-22",
                    "SLOT KIND" => "a hand slot (0-3) and a card kind (K1 0-17, TSL 0-22)",
                    _ => "a slot",
                }, null);
            // Only the hand step changes cards outright, so it alone counts as a cheat.
            if (step == "hand") member.Cheats();
            member.Runs(c => PazaakConsole.Run(c.World, step, c));
        }
    }

    /// <summary>Picks the conversation's two ends (console-audit.md 5 item 1): the object is the owning side
    /// (the conversation start scripts and cutscenes read it as OBJECT_SELF), the listener the dialog's PC
    /// side, as ActionStartConversation names them. Each argument is told apart by its shape: a name a DLG of
    /// the install has is the DLG (so `TAG.talk DLG` keeps working), an entry form the entry, the rest objects.</summary>
    private static void TalkMember(ConsoleRegistry r) => r
        .Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "talk",
                "[LISTENER] [DLG] [E12|R7]",
                "a conversation owned by the object (OBJECT_SELF of the DLG's scripts) with LISTENER as the " +
                "dialog's PC side (the PLAYER-less entries' listener, as ActionStartConversation's target), " +
                "through the conversation start scripts and cutscenes use " +
                "(GameWorld.StartConversation; no walk, no OnDialogue, no owner rule): from the DLG's first " +
                "available passing starting entry, or from the entry named. The arguments are told apart by " +
                "form, in any order: E12 or R7 is the entry; a name a DLG of the install has is the DLG (so " +
                "TAG.talk DLG lines keep working); any other name is the listener (any OBJECT form: tag, " +
                "TAG#N, party slot name, leader); tag:NAME forces a listener whose tag is also a DLG's name")
        .Arg("LISTENER", "the other side (any object; an NPC for an NPC-to-NPC scene)", "the leader")
        .Arg("DLG", "the dialogue ResRef", "the owner's own")
        .Arg("E12|R7", "E12 starts at EntryList entry 12, its starting conditional skipped; R7 starts at the " +
             "first entry whose replies list R7 (also unconditioned), so the list offering R7 shows next " +
             "(then reply R7). The start is logged: [dialog] 'DLG' starts at entry E12: its starting " +
             "conditional skipped (console)", "the first available passing starting entry")
        .Answers("`OWNER talks to LISTENER (DLG)` (`, from E12` with an entry), `OWNER barked a one-liner " +
                 "(DLG)`, or `OWNER: no conversation started`")
        .Cites("dialogue-animation.md, script-functions.md 12.14, console-audit.md 5 item 1")
        .AfterClose(null)
        .Runs(Talk);

    /// <summary>`bark STRREF|TEXT...` (console-audit.md 5 item 4): a bark bubble spoken by the object — a
    /// numeric dialog.tlk string with its voice, or the given words with no voice. Nothing shows during a
    /// conversation.</summary>
    private static void BarkMember(ConsoleRegistry r) => r
        .Member(ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable | ObjectKinds.Module,
                "bark",
                "STRREF|TEXT...",
                "a bark bubble spoken by the object, as BarkString(object, STRREF) does (its dialog.tlk " +
                "text with tokens, its voice and, for a creature, its lip sync; module speaks as " +
                "BarkString(OBJECT_INVALID): no speaker, a 2D voice, range ignored), or any TEXT " +
                "with no voice (range ignored only for module). As BarkString, nothing shows " +
                "during a conversation")
        .Arg("STRREF|TEXT...", "a dialog.tlk string number, or the words to show (the rest of the line)")
        .Answers("`TAG barks \"TEXT\"`, or `TAG: no bark during a conversation`")
        .NoCheat()
        .Cites("research/ui.md 7.2, audio.md 7.17, new-ui-plan.md 9 \"Built: bark bubble\"")
        .Runs(Bark);

    // `soundset INDEX` (audio.md 3a "Soundset lines"): the creature says its line of the kind as a server line,
    // run from the console so checks can hear it without the random battle cry or attack grunt.
    private static void SoundSetMember(ConsoleRegistry r) => r
        .Member(ObjectKinds.Creature, "soundset", "INDEX",
                "the creature says soundset line INDEX as a server line (PlaySoundSetSound, " +
                "GameWorld.PlaySoundSet): a positional stream in its vocals group, heard only with " +
                "the leader within 30 m; for checks that need a line of it now rather than a random " +
                "battle cry or attack grunt (reverb-bendak.probe)")
        .Arg("INDEX", "the line, 1-28 (1-5 battle cries, 7 select, 10-12 attack, 13-14 pain, 16 dead, 17 critical hit)")
        .Answers("`TAG says soundset line N`, or `TAG: no soundset line N` (none in the entry, dead, or the " +
                 "leader beyond 30 m)")
        .NoCheat()                                       // verification: sets nothing
        .Cites("research/audio.md 3a \"Soundset lines\"")
        .Runs(c =>
        {
            CreatureObject creature = c.Creature();
            int index = c.Int(0);
            return c.World.PlaySoundSet(creature, index, SoundSetSource.Server)
                ? $"{creature} says soundset line {index}"
                : $"{creature}: no soundset line {index}";
        });

    /// <summary>The bubble `bark` speaks: a numeric argument is the string's strref (BarkString(object,
    /// strref)); anything else is the line itself with no voice (console-audit.md 5 item 4).</summary>
    private static string Bark(ConsoleCall c)
    {
        GameObject obj = c.Object();
        GameWorld world = c.World;
        if (!c.Has(0)) throw c.Usage();
        // This check comes after the usage check, so an empty call is a usage error even during a
        // conversation.
        if (world.Conversation is { Ended: false })
            return $"{obj}: no bark during a conversation"; // BarkStringWrapper's gate

        string line;
        // A single integer word is a strref; two or more words, even all numeric, are shown as
        // text, so "bark 12 34" prints those words.
        if (c.Args.Count == 1 && int.TryParse(c.Arg(0), System.Globalization.NumberStyles.Integer, Inv, out int strRef))
        {
            world.BarkStrRef(obj, strRef);
            // A negative strref is still handed to BarkStrRef, but the echoed line is empty
            // because it cannot index the talk table.
            line = strRef >= 0 ? world.Data.Tlk.GetString((uint)strRef) : "";
        }
        else
        {
            line = string.Join(" ", c.Args);
            // Only the module passes true here, matching the help text that range is ignored only
            // for the module's plain text.
            world.Bark(obj, line, null, obj == world.Module, "");
        }
        return $"{obj} barks \"{line}\"";
    }

    private static string Talk(ConsoleCall c)
    {
        GameObject owner = c.Object();
        GameWorld world = c.World;
        GameObject? listener = null;
        string requested = "";
        string? at = null;
        foreach (string a in c.Args)
        {
            // The entry form is tested first, so a word like E12 is never looked up as a DLG or
            // object, and a second entry form is refused rather than overriding the first.
            if (NodeSelector.IsMatch(a))
            {
                if (at != null) throw new ConsoleException($"two entries ('{at}', '{a}'): {c.Member.Display(c.Target)}");
                at = a.ToUpperInvariant();
            }
            else if (a.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
                // 'tag:NAME' forces a listener, one whose tag is also a DLG's name
                listener = c.Registry.ResolveObject(world, a[4..], true)
                           ?? throw new ConsoleException($"nothing tagged '{a[4..]}'");
            // a DLG of the install, first ('TAG.talk DLG' keeps working even when a listener shares the name)
            else if (requested.Length == 0 && world.ReadDialog(a) != null) requested = a;
            else if (listener == null && c.Registry.ResolveObject(world, a, false) is { } who)
                listener = who; // any OBJECT form
            else throw new ConsoleException($"'{a}' is neither a DLG, an object nor an entry (E12, R7): " +
                                            c.Member.Display(c.Target));
        }
        // A null listener passes this check and is left for StartConversation to fill.
        if (listener == owner) throw new ConsoleException($"{owner} can't be its own listener");
        string dlg = requested.Length > 0 ? requested : owner.Conversation;
        var file = dlg.Length == 0 ? null : world.ReadDialog(dlg);
        if (file == null) throw new ConsoleException(dlg.Length == 0 ? $"{owner} has no conversation of its own: name a DLG"
                                                     : $"no DLG '{dlg}'");

        int? entry = null;
        if (at != null)
        {
            // E and R both carry their number after the first character, so one parse serves both;
            // NodeSelector has already checked the form.
            int n = int.Parse(at.AsSpan(1), Inv);   // the same digits after E and R
            if (at[0] == 'E')
            {
                // Only the upper bound needs checking here, since the digits cannot make a
                // negative number.
                if (n >= file.Entries.Count) throw new ConsoleException($"{dlg} has no entry E{n} ({file.Entries.Count} entries)");
                entry = n;
            }
            else
                for (int i = 0; i < file.Entries.Count && entry == null; i++)
                    if (file.Entries[i].Links.Any(l => l.Index == n)) entry = i;
            // Reached only for R, because an E entry has already been set or has thrown.
            if (entry == null) throw new ConsoleException($"no entry of {dlg} offers reply R{n}");
        }

        // The conversation is captured before starting, so a start that leaves the same
        // conversation in place, or none still running, reads as a one-liner rather than a new
        // talk.
        Conversation? before = world.Conversation;
        if (!world.StartConversation(owner, dlg, listener, entry)) return $"{owner}: no conversation started";
        // A started conversation that is already ended, or unchanged, means the DLG only barked;
        // at is never null when entry is set, so the R suffix read is sound.
        return world.Conversation is { Ended: false } conversation && conversation != before
            ? $"{owner} talks to {conversation.DialogPc} ({dlg})" + (entry is { } e
                ? $", from E{e}" + (at![0] == 'R' ? $" (the entry offering {at})" : "") : "")
            : $"{owner} barked a one-liner ({dlg})";
    }

    /// <summary>`local [bool|number] INDEX [= V]` (console-audit.md 5 item 2): an object's KOTOR locals
    /// (research/scripting.md 8), bounded to the per-kind counts GetLocalBoolean/GetLocalNumber use
    /// (LocalTable). A number's values read back as 0..255 (research/scripting.md 4.2 item 7). With no kind a
    /// read prints both scalars — the number only for an INDEX the number table holds — and a set is a
    /// boolean. Property form: `OBJECT.local.bool.10`, `OBJECT.local.number.5`. Also `locals`, every local
    /// set on the object, and `area`, the ResRef of the area the object is in.</summary>
    private static void Locals(ConsoleRegistry r)
    {
        r.Member(ObjectKinds.Any, "local", "[bool|number] INDEX [= V]",
                "reads or sets one of the object's KOTOR locals, the storage GetLocalBoolean/GetLocalNumber " +
                "and SetLocalBoolean/SetLocalNumber use: booleans 0-95, numbers 0-7 (TSL 0-159 and 0-31; " +
                "stored -128..127, read back unsigned as GetLocalNumber returns it: -1 reads 255). With no " +
                "kind a read prints both (the number only for an INDEX the number table holds) and a set is " +
                "a boolean. As a property for query and wait: OBJECT.local.bool.INDEX, " +
                "OBJECT.local.number.INDEX (e.g. wait Tar_Gana.local.bool.10 = 1)")
            .Arg("bool|number", "the local's kind", "both for a read, bool for a set")
            .Arg("INDEX", "the local's index (bool 0-95, number 0-7; TSL 0-159, 0-31)")
            .Arg("V", "the value to set: a boolean 0 or 1 (any non-zero is TRUE), a number -128..127", "a read")
            .Answers("a read `local.bool.I=0|1 local.number.I=N`; a set `TAG: local bool I = V (was W)`")
            .Cites("script-functions.md (locals), console-audit.md 5 item 2")
            .ReadsKeyed(c =>
            {
                // `military.local.bool.5` arrives as ("bool", "5")
                bool isBool = c.Count == 2 && LocalKind(c.Arg(0)) is { } kind ? kind : throw new ConsoleException("local.bool.INDEX or local.number.INDEX");
                return ReadLocal(c.Object(), isBool, LocalIndex(c, 1, isBool));
            })
            .CheatsWhen(c => c.Args.Contains("=")) // only a set (`... = V`) cheats
            .Runs(Local);

        // the booleans that are TRUE, the numbers that are set as GetLocalNumber reads them (unsigned,
        // 0-255), and the named NWN-style locals (SetLocalInt and friends)
        r.Member(ObjectKinds.Any, "locals", "",
                "every local set on the object: the booleans that are TRUE, the numbers that are set (as " +
                "GetLocalNumber reads them) and any named NWN-style locals (SetLocalInt etc.); `none` when " +
                "there are none")
            .Cites("console-audit.md 5 items 2, 4")
            .Reads(c => LocalsSummary(c.Object()));

        // an object with no area (the module, an item in an inventory) reads as empty
        r.Member(ObjectKinds.Placed, "area", "",
                "the ResRef of the area the object is in (empty for an object in no area: an item in an " +
                "inventory, the module)")
            .Cites("console-audit.md 5 item 4")
            .Reads(c =>
            {
                GameObject obj = c.Object();
                GameObject? area = c.World.Get(obj.AreaId);
                // The id may name nothing or a non-area object, so anything that isn't an area
                // reads as an empty ResRef.
                return area is { Kind: ObjectKind.Area } ? area.TemplateResRef : "";
            });
    }

    private static bool? LocalKind(string word) => word.ToLowerInvariant() switch
    {
        "bool" or "boolean" => true,
        "number" or "num" => false,
        _ => null,
    };

    private static int LocalIndex(ConsoleCall c, int i, bool isBool)
    {
        int index = c.Int(i);
        int count = isBool ? LocalTable.Booleans(c.World.Data.Install.Game) : LocalTable.Numbers(c.World.Data.Install.Game);
        if (index < 0 || index >= count)
            throw new ConsoleException($"a {(isBool ? "boolean" : "number")} local's index is 0-{count - 1}, not {index}");
        return index;
    }

    /// <summary>One local as a read reports it: a boolean's 0/1, a number's unsigned value (a stored -1 reads
    /// back 255, the engine's uint return: research/scripting.md 4.2 item 7).</summary>
    private static string ReadLocal(GameObject obj, bool isBool, int index) => isBool
        ? Bool(obj.LocalBooleans.GetValueOrDefault(index))
        : (obj.LocalNumbers.GetValueOrDefault(index) & 255).ToString(Inv);

    private static string Local(ConsoleCall c)
    {
        GameObject obj = c.Object();
        var words = c.Args.ToList();
        int eq = words.IndexOf("=");
        string? set = null;
        if (eq >= 0)
        {
            // A set must end in exactly "= V": the "=" may only be the second-to-last word, so
            // "local 5 = 1 2" and "local 5 =" are both refused before anything is parsed.
            if (eq != words.Count - 2) throw c.Usage(); // the value is the last argument, nothing follows it
            set = words[^1];
            // Dropping "=" and its value leaves only the optional kind and the index, which is
            // what the count check below expects.
            words.RemoveRange(eq, 2);
        }

        // the kind is optional: with none a read prints both tables and a set is a boolean
        bool? bare = words.Count > 0 ? LocalKind(words[0]) : null;
        // With a kind word the index is the second word, otherwise the first; exactly one index
        // must remain, so "local bool" or "local 3 4" are usage errors.
        int at = bare != null ? 1 : 0;
        if (words.Count != at + 1) throw c.Usage();
        // A sub-call over the trimmed words lets LocalIndex read the index by position, without
        // the "=" and value shifting it.
        var sub = new ConsoleCall(c.Registry, c.World, c.Member, obj, c.Target, c.MemberName, words, "", null);

        if (set == null)
        {
            if (bare is {} isBool)
                return $"local.{(isBool ? "bool" : "number")}.{words[at]}=" + ReadLocal(obj, isBool, LocalIndex(sub, at, isBool));
            // A bare read checks the index against the boolean table, the larger of the two, so an
            // index valid only as a boolean still reads; the number is added only when the number
            // table also holds it.
            int n = LocalIndex(sub, at, true);
            return $"local.bool.{n}={ReadLocal(obj, true, n)}" +
                   (n < LocalTable.Numbers(c.World.Data.Install.Game) ? $" local.number.{n}={ReadLocal(obj, false, n)}" : "");
        }

        // A set with no kind word is a boolean set; only an explicit "number"/"num" writes the
        // number table.
        bool numbers = bare is {} k ? !k : false;
        int index = LocalIndex(sub, at, !numbers);
        // The old value is read before the write so the answer can show both, e.g. "local number 3
        // = 255 (was 0)" after setting -1.
        string before = ReadLocal(obj, !numbers, index);
        // V may be any integer for a boolean (non-zero is TRUE), but a number must fit a signed
        // byte; int.Parse throws on text that isn't an integer.
        int value = int.Parse(set, System.Globalization.NumberStyles.Integer, Inv);
        if (!numbers) obj.LocalBooleans[index] = value != 0;
        else if (value is >= -128 and <= 127) obj.LocalNumbers[index] = value; // GetLocalNumber's two's complement byte
        else throw new ConsoleException($"a number local holds -128..127, not {value}");
        return $"{obj}: local {(numbers ? "number" : "bool")} {index} = {ReadLocal(obj, !numbers, index)} (was {before})";
    }

    private static string LocalsSummary(GameObject obj)
    {
        var sb = new System.Text.StringBuilder();
        var booleans = obj.LocalBooleans.Where(p => p.Value).Select(p => p.Key).Order().ToList();
        if (booleans.Count > 0) sb.Append("bool:").AppendJoin(',', booleans);
        // Numbers are masked to 0..255 as GetLocalNumber reads them, so a stored -1 lists as 255;
        // zeros are left out, like FALSE booleans.
        var numbers = obj.LocalNumbers.Where(p => p.Value != 0).OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value & 255}").ToList();
        if (numbers.Count > 0) sb.Append(sb.Length > 0 ? " " : "").Append("number:").AppendJoin(',', numbers);
        // Named locals are ordered by ordinal comparison so the listing is the same each run
        // regardless of dictionary order.
        foreach (var (key, value) in obj.NamedLocals.OrderBy(p => p.Key, StringComparer.Ordinal))
            sb.Append(sb.Length > 0 ? " " : "").Append("named:").Append(key).Append('=').Append(value);
        return sb.Length > 0 ? sb.ToString() : "none";
    }

    /// <summary>`perceive` (console-audit.md 5 item 3): the creature's OnPerception (ScriptOnNotice) run as a
    /// perception change posts it, with GetLastPerceived the perceived object and the one flag named set.
    /// Only the event runs: the perception list itself isn't changed.</summary>
    private static void Perceive(ConsoleRegistry r) => r
        .Member(ObjectKinds.Creature, "perceive", "OTHER [seen|heard|vanished|inaudible]",
                "runs the creature's OnPerception (ScriptOnNotice) as a perception change posts it: " +
                "GetLastPerceived is OTHER and the one flag named is TRUE for GetLastPerceptionSeen / " +
                "Heard / Vanished / Inaudible. Only the event runs: the perception list isn't changed, so " +
                "GetObjectSeen / GetObjectHeard and the next perception pass read the list as it stands")
        .Arg("OTHER", "the perceived object (any OBJECT form)")
        .Arg("seen|heard|vanished|inaudible", "the perception change", "seen")
        .Answers("`OnPerception SCRIPT on TAG: OTHER seen`, or `TAG has no ScriptOnNotice script`")
        .Cites("perception.md 1, combat.md 5b, console-audit.md 5 item 3")
        .AfterClose(null)
        .Runs(c =>
        {
            CreatureObject obj = c.Creature();
            GameObject other = c.Object(0);
            string what = c.Has(1) ? c.Arg(1).ToLowerInvariant() : "seen";
            var context = what switch
            {
                "seen" => new EventContext { LastPerceived = other.Id, PerceptionSeen = true },
                "heard" => new EventContext { LastPerceived = other.Id, PerceptionHeard = true },
                "vanished" => new EventContext { LastPerceived = other.Id, PerceptionVanished = true },
                "inaudible" => new EventContext { LastPerceived = other.Id, PerceptionInaudible = true },
                _ => throw c.Usage(),
            };
            return Fire(c.World, obj, "ScriptOnNotice", context, $"{other} {what}");
        });

    /// <summary>Runs the event script and reports it.</summary>
    private static string Fire(GameWorld world, GameObject obj, string field, EventContext context, string what)
    {
        // The script name is read before firing, so the answer names the script that ran even if
        // the event changes it.
        string? script = obj.Script(field);
        world.FireEvent(obj, field, context);
        return script != null ? $"{field} {script} on {obj}: {what}" : $"{obj} has no {field} script";
    }

    private static GameObject WhoAt(ConsoleCall c, int i) => c.Has(i) ? c.Object(i) : c.Leader;
    private static CreatureObject CreatureAt(ConsoleCall c, int i) => c.Has(i) ? c.Creature(i) : c.Leader;

    // `event NAME|N [ARGS]` (console-audit.md 5 item 3): the script events, run through the dispatch the
    // game uses (GameWorld.FireEvent); a number fires that user-defined event.
    private static void EventMember(ConsoleRegistry r) => r
        .Member(ObjectKinds.Any, "event", "NAME|N [ARGS]",
                new System.Text.StringBuilder("fires one of the object's script events now, with the context " +
                    "its scripts read (WHO, where an event has a subject, is any OBJECT form, default the " +
                    "leader). Only the event's script runs, through the dispatch the game uses, unless an event " +
                    "says otherwise: no damage, death, opening or movement comes with it. Events: ")
                    .AppendJoin("; ", EventSpecs.Select(e =>
                        $"{e.Name}{(e.Args.Length > 0 ? " " + e.Args : "")} ({ConsoleRegistry.KindsLabel(e.Kinds)}): {e.Help}"))
                    .Append(". Refused: ").AppendJoin("; ", RefusedEvents.Select(e => $"{e.Name} ({e.Reason})")).ToString())
        .Arg("NAME|N", "the event's name (above), or a number N for userdefined N")
        .Arg("ARGS", "the event's arguments (above)", "per event")
        .Answers("`FIELD SCRIPT on TAG: WHAT` (e.g. `ScriptDamaged k_def_damage01 on ...: damaged by ...`), " +
                 "`TAG has no FIELD script`, or `user-defined event N to TAG (in S s)`")
        .Cites("script-functions.md 14, console-audit.md 5 item 3")
        .AfterClose(null)
        .Runs(c =>
        {
            GameObject target = c.Object();
            // Any integer first word is a user-defined event number, checked before names so a
            // number never reaches the name lookup.
            if (int.TryParse(c.Arg(0), System.Globalization.NumberStyles.Integer, Inv, out _))
                return UserDefined(c, target, 0);
            string name = c.Arg(0).ToLowerInvariant();
            ObjectKinds kind = ConsoleRegistry.KindOf(target);
            // A name matches only for a kind that has it, so the same name can fire on one kind
            // and be refused on another.
            EventSpec? spec = Array.Find(EventSpecs, e => e.Name == name && (e.Kinds & kind) != 0);
            if (spec != null) return spec.Fire(c, target);
            var refused = Array.Find(RefusedEvents, e => e.Name == name);
            // A refused entry found here is a struct whose Name is null when there is no match,
            // which is why Name is tested.
            if (refused.Name != null) throw new ConsoleException($"event '{name}' can't be fired: {refused.Reason}");
            var help = EventSpecs.Where(e => (e.Kinds & kind) != 0).Select(e => e.Name);
            throw new ConsoleException($"no event '{name}' on a {ConsoleRegistry.KindName(kind)}: one of " +
                                       $"{string.Join(", ", help)}, or a number");
        });

    private static string UserDefined(ConsoleCall c, GameObject target, int at)
    {
        int number = c.Int(at);
        float delay = c.Float(at + 1, 0f);
        // The signal is queued through After even with no delay, so it runs at the world's next
        // dispatch instead of inside the console call.
        c.World.After(delay, () => c.World.SignalUserDefined(target, number));
        // The delay shows only when positive, with up to two decimals, e.g. "in 1.5 s".
        return $"user-defined event {number} to {target}" + (delay > 0 ? $" in {delay:0.##} s" : "");
    }
}
