namespace Pelbenia.Core.World.Commands
{

    /// <summary>
    /// Maps commands written in the console's old verb grammar on to
    /// the <c>OBJECT.MEMBER</c> forms that replaced them. Callers that
    /// still speak the old grammar get the new form from one place
    /// instead of every caller learning both. A caller that prints the
    /// new form can show it.
    ///
    /// A rewrite is purely a matter of grammar. It does not decide
    /// whether a command is allowed to run. A verb with no entry gives
    /// nothing from <see cref="Rewrite"/>.
    /// </summary>
    public static class ConsoleMigration
    {

        /// <summary>
        /// Rewrite answers the new line for the words after the verb, or null when the count of
        /// words is one the old form never took. OldForm and NewForm are only shown to the user.
        /// </summary>
        public sealed record OldVerb(string Verb, string OldForm, string NewForm,

            System.Func<OldArgs, string?> Rewrite)
        {
        }

        /// <summary>
        /// Keys are matched regardless of case, so "SetGlobal" finds the same entry as "setglobal".
        /// A later Add under the same name replaces the earlier one.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, OldVerb> _verbs =
            new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every removed and renamed verb, indexed by what it used to
        /// be called. Each value's <see cref="OldVerb.Rewrite"/> gives
        /// the line to use now, or <c>null</c> for an argument count
        /// that form never took.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string, OldVerb> Verbs => _verbs;

        /// <summary>
        /// Registers a removed or renamed verb, replacing any entry of
        /// the same name.
        /// </summary>
        public static void Add(OldVerb verb)
        {
            // A later registration under the same name, in any case, overwrites the earlier one
            // rather than throwing.
            _verbs[verb.Verb] = verb;
        }

        /// <summary>
        /// The line to use now, when the first word of <paramref
        /// name="line"/> is the name of a registered verb, and
        /// <c>null</c> when it is not, when the rest of the line
        /// matches no form the verb took, or when <c>pazaak</c> or
        /// <c>leader</c> is typed with no arguments.
        /// </summary>
        public static string? Rewrite(string line)
        {
            // The trim comes first so that leading spaces do not leave the verb scan at zero and
            // report no verb.
            string trimmed = line.Trim();
            int end = 0;
            while (end < trimmed.Length && !char.IsWhiteSpace(trimmed[end]))
                end++;
            // An empty or all-blank line gives end 0 and so no verb. Only the first run of
            // non-blank characters is looked up.
            if (end == 0 || !_verbs.TryGetValue(trimmed[..end], out OldVerb? verb))
                return null;
            OldArgs arguments = new(trimmed[end..]);
            // The pazaak rewrite answers "pazaak" on no arguments, and leader has no bare form.
            // Both are refused here so that a bare word is not shown as its own rewrite.
            if (arguments.Count == 0 && (string.Equals(verb.Verb, "pazaak", System.StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(verb.Verb, "leader", System.StringComparison.OrdinalIgnoreCase)))
                return null;
            return verb.Rewrite(arguments);
        }

        /// <summary>
        /// <paramref name="tag"/> as it should be written in a line:
        /// in double quotes when it holds a space or a dot, so that it
        /// reads as one tag, and as it is otherwise.
        /// </summary>
        public static string Quote(string tag)
        {
            // Only spaces and dots force quotes. A tag that already holds a double quote is
            // wrapped as it stands.
            return tag.IndexOfAny([' ', '.']) >= 0 ? $"\"{tag}\"" : tag;
        }

        /// <summary>
        /// Parses <paramref name="line"/> as the console would and
        /// reports a specific message when it is a form the grammar
        /// refuses, or <c>null</c> when it parses. A removed or renamed
        /// verb is answered with its new form and, where the line
        /// rewrites, with the rewritten line.
        /// </summary>
        public static string? Check(Commands.ConsoleRegistry registry, string line)
        {
            // A parse failure is answered with the parser's own message rather than a migration
            // hint.
            ConsoleLine parsed;
            try { parsed = ConsoleLine.Parse(line); }
            catch (Commands.ConsoleException e) { return e.Message; }
            string verb = parsed.Target;
            // A forced or quoted target is a tag, never a verb, root or handle name. Every grammar
            // test below is skipped for it.
            bool grammar = !parsed.ForceTag && !parsed.Quoted;
            // A blank line is not refused.
            if (verb.Length == 0 && parsed.Member == null)
                return null;
            if (parsed.Member == null)
            {
                // The bare word help is never treated as a removed verb.
                if (grammar && verb.Equals("help", System.StringComparison.OrdinalIgnoreCase))
                    return null;
                // A live root or handle wins over an old verb of the same name. That is why bare
                // party is not reported as removed.
                bool registered = grammar && (registry.IsRoot(verb) || registry.IsHandle(verb));
                if (grammar && !registered && _verbs.TryGetValue(verb, out OldVerb? removed))
                {
                    // The whole original line goes back through Rewrite, so the hint shows the
                    // exact replacement. When the arguments match no old form, only the new form
                    // is shown.
                    string? now = Rewrite(line);
                    return $"'{verb}' is a removed verb: now {removed.NewForm}"
                          + (now != null ? $" (here: {now})" : "");
                }
                // This branch is reached with a removed verb only for a forced or quoted target.
                // The grammar test then fails, and the generic no-arguments message is used.
                if (parsed.Args.Count > 0)
                    return grammar && _verbs.TryGetValue(verb, out OldVerb? removedWords)
                        ? $"'{verb}' is a removed verb: now {removedWords.NewForm}"
                        : $"'{verb}' takes no arguments (OBJECT.MEMBER ARGS)";
                // Only a root with no Assign handler refuses "ROOT = VALUE". A handle or unknown
                // word passes here.
                if (parsed.Assigned != null && grammar
                    && registry.IsRoot(verb)
                    && System.Linq.Enumerable.First(registry.Roots,
                        r => r.Name.Equals(verb, System.StringComparison.OrdinalIgnoreCase))
                        .Assign is null)
                    return $"{verb} can't be assigned";
                return null;
            }
            string member = parsed.Member;
            // "party." with nothing after the dot is caught before any lookup, since no member can
            // have an empty name.
            if (member.Length == 0)
                return $"'{verb}.' names no member";
            if (grammar && registry.IsRoot(verb))
            {
                ConsoleRoot root = System.Linq.Enumerable.First(registry.Roots,
                    r => r.Name.Equals(verb, System.StringComparison.OrdinalIgnoreCase));
                // A root with a Dynamic handler accepts any member name, so an unknown member is
                // refused only for roots without one.
                if (registry.FindRootMember(root.Name, member) is null && root.Dynamic is null)
                    return $"{root.Name} has no member '{member}'";
                return null;
            }
            // An unknown target, or a quoted or forced tag, is checked against members of any
            // kind.
            ObjectKinds kind = ObjectKinds.Any;
            if (grammar)
            {
                ConsoleHandle? handle = System.Linq.Enumerable.FirstOrDefault(registry.Handles,
                    h => h.Name.Equals(verb, System.StringComparison.OrdinalIgnoreCase));
                // An explicit Kind on the handle wins. Otherwise the handle's name supplies the
                // kind, and "leader" or "player" is taken as a creature.
                if (handle != null)
                    kind = handle.Kind != default
                        ? handle.Kind
                        : handle.Name.ToLowerInvariant() switch
                        {
                            "leader" or "player" => ObjectKinds.Creature,
                            "area" => ObjectKinds.Area,
                            _ => ObjectKinds.Any
                        };
            }
            // With kind Any the message can only say that no kind has the member, as no object was
            // resolved.
            if (registry.FindMember(kind, member) is null)
                return kind == ObjectKinds.Any
                    ? $"no object kind has a member '{member}'"
                    : $"{verb} (a {ConsoleRegistry.KindsLabel(kind)}) has no member '{member}'";
            return null;
        }

        // ------------------------------------------------------------
        //  The table
        // ------------------------------------------------------------
        //
        // Every command the old grammar knew about, with its old and
        // new forms. `TAG` is a bare tag, quoted in the output where
        // it must be; everything after the words a rewrite reorders
        // is passed through verbatim, since the rewriter only changes
        // the front of a line.

private static string Tail(string head, OldArgs w, int skip) =>
    w.Count <= skip ? head : $"{head} {w.Raw(skip)}";

/// <summary>
/// The old form put the verb before the tag. The rewrite moves the first word to the front as
/// TAG.member and passes the rest through verbatim. A line with no tag has no rewrite.
/// </summary>
private static void OnTarget(string verb, string member, string oldArgs, string newArgs)
{
    // For example, with member "kill", "kill \"Big Bob\" now" becomes "\"Big Bob\".kill now".
    Add(new OldVerb(verb, oldArgs.Length > 0 ? $"{verb} TAG {oldArgs}" : $"{verb} TAG",
        $"TAG.{member}{(newArgs.Length > 0 ? $" {newArgs}" : "")}",
        w => w.Count == 0 ? null : Tail($"{Quote(w[0])}.{member}", w, skip: 1)));
}

/// <summary>
/// Arguments are kept verbatim after the new path. Below minArgs there is no rewrite. For example,
/// "xp 50" becomes "party.xp 50", while a bare "xp" gives null.
/// </summary>
private static void OnRoot(string verb, string path, string args, int minArgs = 0)
{
    Add(new OldVerb(verb, args.Length > 0 ? $"{verb} {args}" : verb,
        args.Length > 0 ? $"{path} {args}" : path,
        w => w.Count >= minArgs ? Tail(path, w, skip: 0) : null));
}

/// <summary>
/// Entries are registered in order, and a later Add of the same verb replaces an earlier one.
/// </summary>
static ConsoleMigration()
{
    Add(new OldVerb("setglobal", "setglobal NAME VALUE", "global.NAME = VALUE",
        w => w.Count >= 2 ? $"global.{w[0]} = {w.Raw(1)}" : null));
    Add(new OldVerb("getglobal", "getglobal NAME", "global.NAME",
        w => w.Count >= 1 ? $"global.{w[0]}" : null));
    OnRoot("globals", "global.list", "");
    OnRoot("addparty", "party.add", "SLOT TEMPLATE", minArgs: 2);
    OnRoot("removeparty", "party.remove", "SLOT", minArgs: 1);
    OnRoot("changechar", "party.next", "");
    OnRoot("available", "party.available", "SLOT TEMPLATE", minArgs: 2);
    OnRoot("selectable", "party.selectable", "SLOT 0|1", minArgs: 2);
    OnRoot("partyselect", "party.select", "[FORCE1 [FORCE2]]");
    OnRoot("xp", "party.xp", "N", minArgs: 1);
    OnRoot("gold", "party.gold", "N", minArgs: 1);
    OnRoot("grenades", "party.grenades", "[COUNT]");
    OnRoot("heal", "party.heal", "");
    Add(new OldVerb("leader", "leader SLOT", "party.leader SLOT",
        w => w.Count >= 1 ? Tail("party.leader", w, skip: 0) : null));
    Add(new OldVerb("stealth", "stealth [TAG]", "party.stealth | TAG.stealth",
        w => w.Count == 0 ? "party.stealth" : $"{Quote(w[0])}.stealth"));
    OnRoot("giveitem", "leader.item.give", "TEMPLATE [COUNT]", minArgs: 1);
    OnRoot("addexp", "leader.xp.add", "N", minArgs: 1);
    OnRoot("disengage", "leader.disengage", "");
    OnRoot("attack", "leader.attack", "TAG [FEAT]", minArgs: 1);
    OnRoot("throw", "leader.throw", "TEMPLATE TAG [hud]", minArgs: 2);
    // The caster moves from third place to the front, and leader stands in when none is given. For
    // example, "cast 12 foe bob cheat" becomes "bob.cast 12 foe cheat".
    Add(new OldVerb("cast", "cast SPELL [TARGET] [CASTER] [cheat]",
        "CASTER.cast SPELL [TARGET] [cheat]",
        w => w.Count switch
        {
            0 => null,
            1 => $"leader.cast {w[0]}",
            2 => $"leader.cast {w[0]} {Quote(w[1])}",
            _ => Tail($"{Quote(w[2])}.cast {w[0]} {Quote(w[1])}", w, skip: 3)
        }));
    // The tag is the second word and is placed before .run. Any words after it are dropped.
    Add(new OldVerb("runscript", "runscript RESREF [TAG]", "TAG.run RESREF",
        w => w.Count switch { 0 => null, 1 => $"leader.run {w[0]}", _ => $"{Quote(w[1])}.run {w[0]}" }));
    foreach (var (verb, args) in new (string, string)[]
    {
        ("hp", "N [MAX]"), ("fp", "N [MAX]"),
        ("feat", "ROW|-ROW"), ("power", "ROW|-ROW"),
        ("skill", "SKILL RANK"), ("savebonus", "FORT REF WILL"),
        ("alignment", "N"), ("immunity", "TYPE"),
        ("state", "STATE [SECONDS]"), ("disguise", "ROW|off [SECONDS]"),
        ("icon", "ROW|off [SECONDS]"), ("speed", "PERCENT [SECONDS]"),
        ("deflect", "[reverse|off]"), ("sense", "KIND [ARG] [SECONDS] | KIND off"),
        ("rolls", "SPOT LISTEN [STEALTHSPOT STEALTHLISTEN]"),
        ("perception", "[OTHER]"),
        ("effects", ""), ("jump", "X Y"), ("face", "DEGREES | toward OTHER [DEGREES]"),
        ("fidget", "SECONDS"), ("talk", "[DLG]"), ("autolevel", ""),
        ("kill", ""), ("resurrect", "")
    })
        OnTarget(verb, verb, args, args);  // re-tagged only; grammar otherwise unchanged
    OnTarget("addclass", "class.add", "CLASS [LEVEL]", "CLASS [LEVEL]");
    OnTarget("inspect", "actions", "", "");
    OnTarget("playanim", "anim", "CONSTANT [SECONDS]", "CONSTANT [SECONDS]");
    OnTarget("userdefined", "event", "N [SECONDS]", "N [SECONDS]");
    Add(new OldVerb("equip", "equip TEMPLATE TAG [queued]", "TAG.equip TEMPLATE [queued]",
        w => w.Count >= 2 ? Tail($"{Quote(w[1])}.equip {w[0]}", w, skip: 2) : null));
    Add(new OldVerb("dropitem", "dropitem TEMPLATE TAG [COUNT]", "TAG.item.drop TEMPLATE [COUNT]",
        w => w.Count >= 2 ? Tail($"{Quote(w[1])}.item.drop {w[0]}", w, skip: 2) : null));
        foreach (string verb in new[] { "open", "close", "lock", "unlock", "security",
        "disarm", "recover", "flag", "examine" })
    {
        OnTarget(verb, verb, "", "");
    }
    OnTarget("store", "open", "[BONUSUP BONUSDOWN]", "[BONUSUP BONUSDOWN]");
    // A multi-word tag is joined with single spaces and quoted. A single argument already in
    // quotes is kept with its own quoting, so it is not quoted twice.
    Add(new OldVerb("destroy", "destroy TAG (the rest of the line)",
        "TAG.destroy (\"a quoted tag\".destroy)",
        w => w.Count == 0
            ? null
            : (w.Count == 1 && w.Raw(0).StartsWith('"') ? $"{w.Raw(0)}.destroy" : $"{Quote(string.Join(' ', w))}.destroy")));
    // Here and at X Y go to the area root, so the position is not read as a tag. An at with fewer
    // than two coordinates has no rewrite.
    Add(new OldVerb("vfx", "vfx ROW [TAG|here|at X Y] [SECONDS|perm]",
        "TAG.vfx ROW [SECONDS|perm] | area.vfx ROW here|at X Y",
        w =>
        {
            // With only a row, the effect goes on the leader.
            if (w.Count == 0) return null;
            if (w.Count == 1) return $"leader.vfx {w[0]}";
            if (w[1].Equals("here", System.StringComparison.OrdinalIgnoreCase)) return $"area.vfx {w[0]} here";
            if (w[1].Equals("at", System.StringComparison.OrdinalIgnoreCase))
                return w.Count < 4 ? null : $"area.vfx {w[0]} at {w[2]} {w[3]}";
            return Tail($"{Quote(w[1])}.vfx {w[0]}", w, skip: 2);
        }));
    Add(new OldVerb("beam", "beam ROW SOURCE TARGET [SECONDS] [NODE]",
        "SOURCE.beam ROW TARGET [SECONDS] [NODE]",
        w => w.Count >= 3 ? Tail($"{Quote(w[1])}.beam {w[0]} {Quote(w[2])}", w, skip: 3) : null));
    OnRoot("mines", "area.traps", "");
    OnRoot("revealmap", "area.revealmap", "[RADIUS X Y]");
    OnRoot("spawn", "area.spawn", "TEMPLATE [TAG [X Y]]", minArgs: 1);
    OnRoot("flooritem", "area.item.floor", "TEMPLATE [X Y [DEGREES]]", minArgs: 1);
    OnRoot("autopause", "world.autopause", "on|off [TRIGGER]", minArgs: 1);
    OnRoot("journal", "world.journal", "[PLOT STATE | remove PLOT]");
    OnRoot("tutorial", "world.tutorial", "ROW", minArgs: 1);
    OnRoot("notify", "world.notify", "TYPE [AMOUNT]", minArgs: 1);
    OnRoot("videoeffect", "world.videoeffect", "ROW|off", minArgs: 1);
    OnRoot("playmovie", "world.movie", "NAME[,NAME]", minArgs: 1);
    OnRoot("levelupgui", "world.levelupgui", "");
    OnRoot("galaxymap", "world.galaxymap", "[ROW]");
    OnRoot("galaxytravel", "world.galaxytravel", "");
    OnRoot("upgrade", "world.upgrade", "[ITEMTAG]");
    OnRoot("roll", "dice.next", "[N...]");
    OnRoot("speedblur", "view.speedblur", "[off|original|enhanced]");
    OnRoot("canopyglass", "view.canopyglass", "[off|original|enhanced]");
    OnRoot("boost", "minigame.boost", "");
    OnRoot("mgkill", "minigame.kill", "[N|all]");
    OnRoot("mgwin", "minigame.win", "[on|off]");
    OnRoot("mghit", "minigame.hit", "player|N AMOUNT|=HP", minArgs: 2);
    OnRoot("mgaim", "minigame.aim", "[N] | PITCH YAW");
    // An integer first word is a deck, which becomes pazaak.start with all words kept. Any other
    // first word becomes the lowercased member name.
    Add(new OldVerb("pazaak", "pazaak DECK WAGER [tutorial] | pazaak SUB [ARGS]",
        "pazaak.start DECK WAGER [tutorial] | pazaak.SUB [ARGS]",
        w => w.Count == 0 ? "pazaak"
            : int.TryParse(w[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out _)
                ? Tail("pazaak.start", w, skip: 0)
                : Tail($"pazaak.{w[0].ToLowerInvariant()}", w, skip: 1)));
    OnRoot("warp", "module.warp", "MODULE [WAYPOINT]", minArgs: 1);
    OnRoot("whereami", "area.whereami", "");
    OnTarget("order", "order", "[security]", "[security]");
    OnRoot("save", "save.write", "[NAME]");
    OnRoot("quicksave", "save.quick", "");
    OnRoot("load", "save.load", "FOLDER", minArgs: 1);
    OnRoot("scenario", "save.scenario", "NAME", minArgs: 1);
    OnRoot("savescenario", "save.snapshot", "NAME", minArgs: 1);
    OnRoot("saveload", "save.screen", "load|save [menu] | ACTION", minArgs: 1);
    OnRoot("unpause", "world.unpause", "");
    OnRoot("mainmenu", "world.mainmenu", "");
    OnRoot("msgbox", "world.msgbox", "TEXT", minArgs: 1);
    OnRoot("freecam", "view.freecam", "[on|off]");
    OnRoot("fps", "view.fps", "[on|off]");
    OnRoot("draw", "view.draw", "[normal|wireframe|overdraw|unshaded|lighting]");
    OnRoot("walkmesh", "view.walkmesh", "[on|off]");
    OnRoot("vis", "view.vis", "[on|off|objects|room [NAME]]");
    OnRoot("grass", "view.grass", "[on|off]");
}

        /// <summary>
        /// The arguments a line's text after its verb word parses to:
        /// double-quoted runs group words into one argument, a run
        /// with no closing quote takes the rest of the line as one
        /// argument, and an empty quoted argument counts as one.
        /// <see cref="Raw"/> gives the line back from an index with
        /// its own spacing and quoting intact, because the rewrites
        /// need the whole tail in one piece rather than re-spaced word
        /// by word.
        /// </summary>
        public sealed class OldArgs : System.Collections.Generic.IReadOnlyList<string>
        {
            /// <summary>
            /// The original text is kept so that Raw can slice it by word start.
            /// </summary>
            private readonly string _text;
            private readonly System.Collections.Generic.List<string> _words = new();
            /// <summary>
            /// _starts[i] is the index in _text where word i begins, and it always stays parallel
            /// to _words.
            /// </summary>
            private readonly System.Collections.Generic.List<int> _starts = new();

            public OldArgs(string text)
            {
                _text = text;
                var word = new System.Text.StringBuilder();
                bool quoted = false, started = false;
                int wordStart = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (!started)
                    {
                        // An opening quote at a word boundary is itself recorded as the word's
                        // start, so Raw keeps the quote.
                        if (quoted || !char.IsWhiteSpace(c))
                            wordStart = i;
                    }
                    if (c == '"')
                    {
                        // A quote toggles quoting and is never part of the word. Marking the word
                        // started lets "" count as one empty argument.
                        quoted = !quoted;
                        started = true;
                    }
                    else if (char.IsWhiteSpace(c) && !quoted)
                    {
                        // Blanks only end a word outside quotes, so blanks inside a quote stay in
                        // the word.
                        if (started)
                            Add(word.ToString(), wordStart);
                        word.Clear();
                        started = false;
                    }
                    else
                    {
                        word.Append(c);
                        started = true;
                    }
                }
                // A word still open at the end of the text is kept even when its quote was never
                // closed.
                if (started)
                    Add(word.ToString(), wordStart);
            }

            private void Add(string word, int start)
            {
                _words.Add(word);
                _starts.Add(start);
            }

            public string this[int index] => _words[index];
            public int Count => _words.Count;

            /// <summary>
            /// The text from word <paramref name="from"/>'s start to the
            /// end of this line, verbatim, quotes and all.
            /// </summary>
            public string Raw(int from) => from >= _words.Count
                ? ""
                : _text[_starts[from]..].TrimEnd();

            /// <summary>
            /// Enumeration yields the unquoted words, not the raw text.
            /// </summary>
            public System.Collections.Generic.IEnumerator<string> GetEnumerator() => _words.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
