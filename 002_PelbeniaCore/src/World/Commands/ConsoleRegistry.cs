using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World.Commands;

/// <summary>
///     The ~ debug console of a running game, as a registry of commands (docs/console-audit.md 4).
///     Every command is one <see cref="ConsoleMember"/>: the roots (party, dice, pazaak, global), the
///     per-kind members of a resolved target (mission.hp, ptar_stnddr.open), the handles (leader,
///     player, area, module) and the targets the parser resolves (tag, TAG#N, "tag", the NPC_* slots,
///     tag:NAME). help OBJECT. or help OBJECT.MEMBER prints the members' usage; a property with no
///     arguments prints it as NAME=VALUE; assigned (= VALUE) it runs its setter; a removed verb answers
///     'VERB' is now NEW; the world's commands run only while a module is loaded. Commands that change
///     the game mark the campaign cheated (research/debug-shortcut.md 7.7).
/// </summary>
public sealed class ConsoleRegistry
{
    /// <summary>Slot name → NPC index, from the NPC_* constants of a function table's scripts, cached per table.</summary>
    private static readonly ConditionalWeakTable<EngineFunctionTable, IReadOnlyDictionary<string, int>> SlotNameCache = new();

    /// <summary>The syntax summary that help and the reference print; the last line is prose.</summary>
    public static readonly string[] SyntaxLines =
    {
        "OBJECT.MEMBER [ARGS]    run a member on an object: mission.hp 50, ptar_stnddr.open",
        "OBJECT.PROP             a property with no arguments prints it as key=value: mission.hp",
        "OBJECT                  every property of the object: mission",
        "ROOT.MEMBER [ARGS]      a root's member: party.add 6, dice.next 20, pazaak.play 3",
        "ROOT.NAME = VALUE       an assignment (global.K_TAR_X = 3); global.NAME reads it",
        "help [OBJECT.|ROOT.|KIND.|OBJECT.MEMBER]   the members, with usage",
        "OBJECT is a tag, TAG#N (the Nth with that tag, from 0), \"a quoted tag\".MEMBER, tag:NAME (a tag over a root or handle of that name), a party slot name (the game's NPC_* constants: bastila, mission, t3m4...; TSL atton, kreia...), or a handle (leader, player, area, module, target, hovered). Roots win over tags of the same name.",
    };

    /// <summary>The kind names typed in help and used in the listings, in listing order.</summary>
    public static readonly (string Name, ObjectKinds Kind)[] KindNames =
    {
        ("creature", ObjectKinds.Creature),
        ("door", ObjectKinds.Door),
        ("placeable", ObjectKinds.Placeable),
        ("trigger", ObjectKinds.Trigger),
        ("item", ObjectKinds.Item),
        ("store", ObjectKinds.Store),
        ("sound", ObjectKinds.Sound),
        ("waypoint", ObjectKinds.Waypoint),
        ("encounter", ObjectKinds.Encounter),
        ("area", ObjectKinds.Area),
        ("module", ObjectKinds.Module),
    };

    private readonly List<ConsoleMember> _all = new();
    private readonly Dictionary<string, List<ConsoleMember>> _objectMembers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ConsoleRoot> _roots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ConsoleHandle> _handles = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ConsoleRoot> _rootOrder = new();
    private readonly List<ConsoleHandle> _handleOrder = new();

    /// <summary>Every registered member, roots' and objects', in registration order.</summary>
    public IReadOnlyList<ConsoleMember> Members => _all;

    /// <summary>The roots in registration order.</summary>
    public IReadOnlyList<ConsoleRoot> Roots => _rootOrder;

    /// <summary>The handles in registration order.</summary>
    public IReadOnlyList<ConsoleHandle> Handles => _handleOrder;

    public IConsoleFocus? Focus { get; set; }

    public ConsoleSession Session { get; } = new();

    /// <summary>A registry with the world's commands registered.</summary>
    public static ConsoleRegistry CreateWorld()
    {
        var registry = new ConsoleRegistry();
        WorldConsole.Register(registry);
        return registry;
    }

    /// <summary>Slot names from a world's loaded scripts (<see cref="SlotNames(EngineFunctionTable)"/>).</summary>
    public static IReadOnlyDictionary<string, int> SlotNames(GameWorld world) =>
        SlotNames(world.FunctionTable);

    /// <summary>
    ///     Slot names of a function table's loaded scripts: the NPC_* constants, NPC_ removed and
    ///     lower case (NPC_PUP_CARTH → pupcarth).
    /// </summary>
    public static IReadOnlyDictionary<string, int> SlotNames(EngineFunctionTable functions) =>
        SlotNameCache.GetValue(functions, static table =>
        {
            // Ignoring case lets "Bastila" and "bastila" both hit, on top of the lower-casing in
            // NormalizeSlotName.
            var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (constant, value) in table.Constants)
            {
                // Skipped: constants that merely share the NPC_ prefix with an AISTYLE name,
                // constants whose values aren't ints, and negative values. Only non-negative ints
                // name party slots.
                if (!constant.StartsWith("NPC_", StringComparison.Ordinal) ||
                    constant.Contains("AISTYLE", StringComparison.Ordinal) ||
                    value is not int index || index < 0)
                    continue;

                // [4..] drops "NPC_". Two constants that normalize to the same name keep the one
                // enumerated last, since the indexer overwrites.
                names[NormalizeSlotName(constant[4..])] = index;
            }

            return names;
        });

    /// <summary>A slot name without underscores and in lower case: the name you type for it.</summary>
    public static string NormalizeSlotName(string name) =>
        name.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    ///     A command target: a handle (the player, the area, the module and whatever handles a world was
    ///     given: the hovered object, the enemy); else a party slot; else tag, or TAG#N for the Nth object
    ///     carrying that tag. A quoted target and tag: skip the handles and slots.
    /// </summary>
    public GameObject? ResolveObject(GameWorld world, string name, bool forceTag)
    {
        // A quoted target or tag:NAME skips handles and slots, so a tag that matches a handle's or
        // slot's name can still be reached.
        if (!forceTag)
        {
            if (_handles.TryGetValue(name, out var handle))
                return handle.Resolve(world);

            // The typed name is normalized the same way as the keys, so "pup_carth" and "pupcarth"
            // resolve alike.
            if (SlotNames(world).TryGetValue(NormalizeSlotName(name), out var index))
            {
                if (world.PartyCreature(index) is { } present)
                    return present;

                // The slot's creature isn't in the party now: a live object spawned from the member's template.
                if (world.Party.Available.TryGetValue(index, out var npc))
                {
                    // The first live creature spawned from that template, compared ignoring case.
                    // Destroyed creatures are passed over so a stale object isn't returned.
                    var arrived = world.Objects.OfType<CreatureObject>().FirstOrDefault(c => !c.Destroyed &&
                        c.TemplateResRef.Equals(npc.TemplateResRef, StringComparison.OrdinalIgnoreCase));
                    if (arrived != null)
                        return arrived;
                }
            }
        }

        // Only a '#' after the first character splits off an index, so "#3" is looked up as a
        // whole tag. NumberStyles.None rejects signs and spaces: "door#2" finds the third door
        // (from 0), while "door#-1" and "a#b" are looked up whole as tags.
        var hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name[(hash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var nth))
            return world.FindByTag(name[..hash], nth);

        return world.FindByTag(name, 0);
    }

    /// <summary>
    ///     Runs one console line. A line that doesn't parse or a command that fails answers an error;
    ///     an empty line answers nothing, and a bare name that no root, handle or object answers to
    ///     answers null (a quoted one only while no module is loaded).
    /// </summary>
    public ConsoleResult Execute(GameWorld? world, string line, ConsoleContext? context = null)
    {
        ConsoleLine parsed;
        try
        {
            parsed = ConsoleLine.Parse(line);
        }
        catch (ConsoleException e)
        {
            return Fail(e.Message);
        }

        // Nothing parsed at all (blank or whitespace line) gives an empty, non-error result, not a
        // failure.
        if (parsed.Target.Length == 0 && parsed.Member == null)
            return new ConsoleResult("", false);

        // Dispatch and the parse of a help topic raise ConsoleException for bad input; both
        // surface here as an error line.
        try
        {
            return Dispatch(world, parsed, context);
        }
        catch (ConsoleException e)
        {
            return Fail(e.Message);
        }
    }

    /// <summary>The command the target answers with when no member follows the target.</summary>
    private ConsoleResult Dispatch(GameWorld? world, ConsoleLine line, ConsoleContext? context)
    {
        var target = line.Target;
        var hasArgs = line.Args.Count > 0;

        // help takes the rest of the line as its topic: help ptar_stnddr.open. A tag named help is
        // reached "help" quoted or as tag:help.
        if (line.Member == null)
        {
            // Only a bare unquoted help is the help command; its topic is the raw rest of the
            // line, so dots in it aren't parsed as a member of help.
            if (!line.ForceTag && !line.Quoted && target.Equals("help", StringComparison.OrdinalIgnoreCase))
                return new ConsoleResult(HelpText(world!, line.Rest));

            if (!line.ForceTag && !line.Quoted && _roots.TryGetValue(target, out var root))
            {
                // With arguments, an old verb that is also a root's name answers its migration
                // before the root's own handling.
                if (hasArgs && Migrated(line) is { } migrated) return migrated;
                var call = new ConsoleCall(this, world!, null, null, root.Name, "", line.Args, line.Rest, line.Assigned);
                if (line.Assigned != null)
                {
                    if (root.Assign == null) return Fail($"{root.Name} can't be assigned (help {root.Name}.)");
                    return Run(root.NeedsWorld, world, call, root.Assign);
                }

                // A root alone takes no positional arguments. Those belong to ROOT.MEMBER, so
                // "party 6" fails here instead of being ignored.
                if (hasArgs)
                    return Fail($"{root.Name} takes no arguments: its members are ROOT.MEMBER (help {root.Name}.)");

                // A root alone runs its own command, else prints its properties.
                if (root.Alone == null)
                    return Run(root.NeedsWorld, world, call, c => RootProperties(c, root));

                return Run(root.NeedsWorld, world, call, root.Alone);
            }

            // A handle name goes on to resolve its object like any target. Only an assignment runs
            // the handle's own setter.
            if (!line.ForceTag && !line.Quoted && _handles.TryGetValue(target, out var handle))
            {
                if (hasArgs && Migrated(line) is { } migratedHandle) return migratedHandle;
                if (line.Assigned != null)
                {
                    var call = new ConsoleCall(this, world!, null, null, handle.Name, "", line.Args, line.Rest, line.Assigned);
                    if (handle.Assign == null) return Fail($"{handle.Name} can't be assigned");
                    return Run(true, world, call, handle.Assign);
                }
            }
            else if (!line.ForceTag && !line.Quoted && Migrated(line) is { } migratedAny)
                return migratedAny;

            if (world == null)
                return _handles.ContainsKey(target) ? Fail("no module loaded") : null!;

            var found = ResolveObject(world, target, line.ForceTag);
            if (found == null)
            {
                return line.ForceTag || line.Quoted || !_handles.ContainsKey(target)
                    ? (line.ForceTag || line.Quoted ? Fail($"nothing tagged '{target}'") : null!)
                    : Fail($"no {target}");
            }

            // A bare object lists its properties. Arguments or '=' on a bare object are refused,
            // since only members take them.
            if (hasArgs || line.Assigned != null)
                return Fail($"{target} takes no arguments: its members are {target}.MEMBER (help {target}.)");

            return new ConsoleResult(string.Join("\n", Properties(world, found).Select(p => $"{p.Key}={p.Value}")));
        }

        var member = line.Member;
        // "target." with nothing after the dot: the member is empty, not null, so the usage is
        // printed.
        if (member.Length == 0)
            return Fail($"usage: {target}.MEMBER [ARGS] (help {target}.)");

        // A root wins and takes no tag.
        if (!line.ForceTag && !line.Quoted && _roots.TryGetValue(target, out var rootTarget))
        {
            // A declared member beats a keyed read and the dynamic member of the same root.
            if (rootTarget.Members.TryGetValue(member, out var rootMember))
                return Invoke(world, rootMember, null, rootTarget.Name, line, context);

            // NAME.KEY under a root reads a keyed property. The segments after the first dot
            // become the call's arguments, e.g. global.a.b → member global, segments ["a","b"].
            if (RootKeyed(rootTarget.Name, member) is (var rootKeyed, var rootSegments) && rootKeyed.ReadKeyed is { } keyed)
            {
                if (line.Args.Count > 0 || line.Assigned != null)
                    return Fail($"{rootTarget.Name}.{member} is a keyed property: it takes no arguments (help {rootTarget.Name}.)");
                var call = new ConsoleCall(this, world, rootKeyed, null, rootTarget.Name, rootKeyed.Name, rootSegments, "", null);
                return Run(rootKeyed.NeedsWorld, world, call,
                    c => $"{rootTarget.Name}.{member}={keyed(c)}");
            }

            // Any other member name goes to the root's dynamic handler, which receives the name as
            // the call's member. It marks a cheat only when the root's DynamicCheats says so for
            // that call.
            if (rootTarget.Dynamic is { } dynamicMember)
            {
                var counted = rootTarget.DynamicCheats is { } dynamicCheats ? Marking(dynamicMember, dynamicCheats) : dynamicMember;
                return Run(rootTarget.NeedsWorld, world,
                    new ConsoleCall(this, world, null, null, rootTarget.Name, member, line.Args, line.Rest, line.Assigned),
                    counted);
            }

            return Fail($"{rootTarget.Name} has no member '{member}' (help {rootTarget.Name}.)");
        }

        if (world == null)
        {
            // A handle member the world doesn't need runs without one; the rest wait for the module.
            if (!line.ForceTag && !line.Quoted && _handles.TryGetValue(target, out var handle) &&
                handle.Kind != ObjectKinds.None &&
                FindMember(handle.Kind, member) is { NeedsWorld: false } handleMember)
                return Invoke(null, handleMember, null, handle.Name, line, context);

            return Fail("no module loaded");
        }

        var obj = ResolveObject(world, target, line.ForceTag);
        if (obj == null)
            return Fail(_handles.ContainsKey(target) && !line.ForceTag ? $"no {target}" : $"nothing tagged '{target}'");

        var kind = KindOf(obj);
        var objectMember = FindMember(kind, member);
        // A declared member of the full name wins over a keyed read. Only when none exists is
        // "name.key" split at its first dot.
        if (objectMember == null && Keyed(kind, member) is (var objectKeyed, var objectSegments) && objectKeyed.ReadKeyed is { } objectRead)
        {
            if (line.Args.Count > 0 || line.Assigned != null)
                return Fail($"{target}.{member} is a keyed property: it takes no arguments (help {target}.)");
            var call = new ConsoleCall(this, world, objectKeyed, obj, target, objectKeyed.Name, objectSegments, "", null);
            // Keyed object reads always need the world, since the object itself came from it.
            return Run(true, world, call, c => member + "=" + objectRead(c));
        }

        if (objectMember == null)
            return Fail($"{target} (a {KindName(kind)}) has no member '{member}' (help {target}.)");

        return Invoke(world, objectMember, obj, target, line, context);
    }

    private static ConsoleResult Fail(string text) => new(text, true);

    /// <summary>
    ///     An old verb's line refused: "'VERB' is now NEW", with the same command typed in the new form
    ///     when <see cref="ConsoleMigration.Rewrite"/> can write it.
    /// </summary>
    private ConsoleResult? Migrated(ConsoleLine line)
    {
        var verb = line.Target.ToLowerInvariant();
        if (!ConsoleMigration.Verbs.TryGetValue(verb, out var old))
            return null;

        var rest = line.Rest.Length > 0 ? " " + line.Rest : "";
        var rewritten = ConsoleMigration.Rewrite(line.Target + rest + (line.Assigned != null ? " = " + line.Assigned : ""));
        return Fail($"'{verb}' is now {old.NewForm}" + (rewritten != null ? $" (here: {rewritten})" : ""));
    }

    /// <summary>
    ///     Runs a member on its target: a property with no arguments prints NAME=VALUE, an assignment
    ///     passes the value as the arguments, a member that runs after close waits for the console to close.
    /// </summary>
    private ConsoleResult Invoke(GameWorld? world, ConsoleMember member, GameObject? self, string target, ConsoleLine line, ConsoleContext? context)
    {
        // An assignment's value is re-tokenized and handed to the setter as its arguments, so
        // "x.hp = 50" runs like "x.hp 50".
        IReadOnlyList<string> args = line.Assigned == null ? line.Args : ConsoleLine.Tokenize(line.Assigned);
        var call = new ConsoleCall(this, world, member, self, target, member.Name, args, line.Assigned ?? line.Rest, line.Assigned);

        // The read is chosen from the typed line's own arguments and assignment, not from the
        // re-tokenized ones. Any argument or '=' goes to the setter.
        if (member.Read is { } read && line.Args.Count == 0 && line.Assigned == null)
            return Run(member.NeedsWorld, world, call, c => member.Name + "=" + read(c));

        if (line.Assigned != null && !member.IsProperty)
            return Fail(member.Display(target) + " isn't a property: no '='");

        if (member.Run is not { } runner)
            return Fail(member.IsProperty
                ? member.Name + " is read-only"
                : member.Display(target) + " isn't available here (the game binds it)");

        // The cheat check wraps the runner, so deferred and immediate runs mark alike.
        var run = Marking(runner, c => MarksCheat(member, c));
        // Deferral needs a context that supplies Defer. Without one, e.g. lines from other
        // sources, the member runs at once. An AfterCloseWhen of null means always defer.
        if (member.AfterClose && context?.Defer is { } defer && (member.AfterCloseWhen?.Invoke(call) ?? true))
        {
            // Checked now, not at close time, so the user sees the failure while the console is
            // still open.
            if (member.NeedsWorld && world == null)
                return Fail("no module loaded");

            // The deferred run's result is dropped. Only the "runs when the console closes" line
            // is shown.
            defer(() => Run(member.NeedsWorld, world, call, run));
            return new ConsoleResult($"{target}.{member.Name}: runs when the console closes", false);
        }

        return Run(member.NeedsWorld, world, call, run);
    }

    /// <summary>A command that marks the campaign cheated after it ran, when <paramref name="cheats"/> says so.</summary>
    private static Func<ConsoleCall, string> Marking(Func<ConsoleCall, string> run, Func<ConsoleCall, bool> cheats) =>
        c =>
        {
            // The command runs first and the cheat is marked after it. A command that throws never
            // reaches the mark, so failed lines don't flag the campaign.
            var text = run(c);
            if (cheats(c))
                MarkCheat(c);
            return text;
        };

    private static ConsoleResult Run(bool needsWorld, GameWorld? world, ConsoleCall call, Func<ConsoleCall, string> run)
    {
        if (needsWorld && world == null)
            return Fail("no module loaded");

        try
        {
            return new ConsoleResult(run(call), false);
        }
        catch (ConsoleException e)
        {
            return Fail(e.Message);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            return Fail($"{e.Message} ({call.Usage().Message})");
        }
        catch (ArgumentException e)
        {
            return Fail(e.Message);
        }
    }

    /// <summary>A root's readable properties as NAME=VALUE lines, else its help.</summary>
    private string RootProperties(ConsoleCall call, ConsoleRoot root)
    {
        var lines = new List<string>();
        foreach (var member in MembersOf(root.Name))
        {
            if (member.Read is { } read)
                lines.Add(member.Name + "=" + read(call));
        }

        // A root with no readable members prints its help line instead of an empty result.
        if (lines.Count <= 0)
            return $"{root.Name}: {root.Help} (help {root.Name}.)";

        return string.Join("\n", lines);
    }

    /// <summary>Every readable property of an object, by member name.</summary>
    public IEnumerable<KeyValuePair<string, string>> Properties(GameWorld world, GameObject obj)
    {
        // The reads run lazily as the sequence is enumerated. One shared call with no arguments
        // serves every member, with the object's own tag as the target.
        var call = new ConsoleCall(this, world, null, obj, obj.Tag, "", Array.Empty<string>(), "", null);
        foreach (var member in MembersFor(KindOf(obj)))
        {
            if (member.Read is { } read)
                yield return new KeyValuePair<string, string>(member.Name, read(call));
        }
    }

    /// <summary>
    ///     Reads one property (OBJECT.NAME, ROOT.NAME, or a keyed NAME.KEY) without running anything;
    ///     null when the path doesn't name a readable property or the read fails.
    /// </summary>
    public string? ReadProperty(GameWorld? world, string path)
    {
        ConsoleLine line;
        try
        {
            line = ConsoleLine.Parse(path);
        }
        catch (ConsoleException)
        {
            return null;
        }

        var name = line.Member;
        if (name == null)
            return null;

        GameObject? obj = null;
        ConsoleMember? member;
        // Mirrors Dispatch's root-first rule, so a root shadows a tag of the same name unless
        // quoted or tag:.
        if (!line.ForceTag && !line.Quoted && _roots.ContainsKey(line.Target))
        {
            member = FindRootMember(line.Target, name);
            if (member == null && RootKeyed(line.Target, name) is (var keyed, var segments) && keyed.ReadKeyed is { } readKeyed)
            {
                // A keyed read that needs the world returns null without one, instead of throwing.
                if (world == null && keyed.NeedsWorld)
                    return null;

                try
                {
                    return readKeyed(new ConsoleCall(this, world, keyed, null, line.Target, keyed.Name, segments, "", null));
                }
                catch (Exception e) when (e is ConsoleException or FormatException or OverflowException)
                {
                    return null;
                }
            }
        }
        else
        {
            if (world == null)
                return null;

            obj = ResolveObject(world, line.Target, line.ForceTag);
            member = obj == null ? null : FindMember(KindOf(obj), name);
            if (obj != null && member == null && Keyed(KindOf(obj), name) is (var keyed, var segments) && keyed.ReadKeyed is { } readKeyed)
            {
                try
                {
                    return readKeyed(new ConsoleCall(this, world, keyed, obj, line.Target, keyed.Name, segments, "", null));
                }
                catch (Exception e) when (e is ConsoleException or FormatException or OverflowException)
                {
                    return null;
                }
            }
        }

        // && binds tighter than ||: null when there is no read, or when the read needs a world
        // that is absent.
        if (member?.Read is not { } read || world == null && member.NeedsWorld)
            return null;

        try
        {
            return read(new ConsoleCall(this, world, member, obj, line.Target, name, Array.Empty<string>(), "", null));
        }
        catch (ConsoleException)
        {
            return null;
        }
    }

    /// <summary>A root's keyed property (NAME.KEY[.KEY...]) and its key segments.</summary>
    private (ConsoleMember Member, string[] Segments)? RootKeyed(string root, string name)
    {
        var dot = name.IndexOf('.');
        // A root key must be non-empty on both sides of the first dot: "global." and ".x" are not
        // keyed.
        if (dot <= 0 || dot == name.Length - 1)
            return null;

        var member = FindRootMember(root, name[..dot]);
        if (member?.ReadKeyed == null)
            return null;

        return (member, name[(dot + 1)..].Split('.'));
    }

    /// <summary>An object kind's keyed property (NAME.KEY[.KEY...]) and its key segments.</summary>
    private (ConsoleMember Member, string[] Segments)? Keyed(ObjectKinds kind, string name)
    {
        var dot = name.IndexOf('.');
        // Only a missing or leading dot is refused here. "hp." yields one empty key segment.
        if (dot <= 0)
            return null;

        var member = FindMember(kind, name[..dot]);
        if (member?.ReadKeyed == null)
            return null;

        return (member, name[(dot + 1)..].Split('.'));
    }

    /// <summary>help TOPIC: the overview, a root's or a kind's members, or one member's detail.</summary>
    private string HelpText(GameWorld? world, string topic)
    {
        topic = topic.Trim();
        if (topic.Length == 0)
            return Overview();

        // Help on an old verb explains its replacement, unless a root or handle now carries that
        // name.
        if (ConsoleMigration.Verbs.TryGetValue(topic.ToLowerInvariant(), out var old) &&
            !_roots.ContainsKey(topic) && !_handles.ContainsKey(topic))
            return $"'{old.Verb}' is now {old.NewForm}";

        var line = ConsoleLine.Parse(topic);
        if (line.Member is { Length: > 0 } name)
        {
            ConsoleMember? member;
            // Unlike Dispatch, a quoted name still counts as a root here. Only tag: forces a tag
            // lookup.
            if (!line.ForceTag && _roots.ContainsKey(line.Target))
            {
                member = FindRootMember(line.Target, name);
            }
            else
            {
                // A kind name (creature, door...) is tried before resolving a tag, so help
                // door.open works with no module loaded.
                var namedKind = KindNamed(line.Target);
                if (namedKind != ObjectKinds.None)
                    member = FindMember(namedKind, name);
                else if (world != null && ResolveObject(world, line.Target, line.ForceTag) is { } found)
                    member = FindMember(KindOf(found), name);
                else
                    member = null;
            }

            if (member != null)
                return string.Join("\n", Detail(member, line.Target));

            return $"no member '{topic}' (help {line.Target}.)";
        }

        var target = line.Target;
        if (!line.ForceTag && _roots.TryGetValue(target, out var root))
        {
            var lines = new List<string> { root.Name + ": " + root.Help + (root.Cites.Length > 0 ? " (" + root.Cites + ")" : "") };
            if (root.Dynamic != null)
                lines.Add($"  {root.Name}.{root.DynamicUsage}  -- {root.DynamicHelp}");
            lines.AddRange(MembersOf(root.Name).Select(m => "  " + Summary(m, root.Name)));
            return string.Join("\n", lines);
        }

        var kind = KindNamed(target);
        if (kind == ObjectKinds.None && world != null && ResolveObject(world, target, line.ForceTag) is { } obj)
            kind = KindOf(obj);

        if (kind == ObjectKinds.None)
        {
            // Without a world, a handle can't be resolved to a kind, so the answer is "no module
            // loaded" rather than "nothing tagged".
            if (world != null || !_handles.ContainsKey(target))
                return $"nothing tagged '{target}', and no root or kind '{target}' (help)";
            return "no module loaded";
        }

        // Members are listed in registration order, under the kind's name.
        return string.Join("\n", new[] { target + " (" + KindName(kind) + "):" }
            .Concat(MembersFor(kind).Select(m => "  " + Summary(m, target))));
    }

    private static string Summary(ConsoleMember m, string target) =>
        m.Display(target) + "  -- " + m.Help + (m.IsProperty ? " [property]" : "");

    /// <summary>help alone: the syntax, the handles, each root's and each kind's member names.</summary>
    private string Overview()
    {
        // The syntax lines come first and the registry's contents follow, so help stays in step
        // with registration.
        var lines = new List<string>(SyntaxLines);
        lines.Add("handles: " + string.Join(", ", _handleOrder.Select(h => h.Name)));
        foreach (var root in _rootOrder)
            lines.Add(root.Name + ".: " + string.Join(" ", MembersOf(root.Name).Select(m => m.Name)));

        foreach (var (kindName, kind) in KindNames)
        {
            var names = MembersFor(kind).Select(m => m.Name).ToList();
            // Kinds without members are left out of the overview.
            if (names.Count > 0)
                lines.Add(kindName + ": " + string.Join(" ", names));
        }

        lines.Add("the full reference: docs/console-commands.md");
        return string.Join("\n", lines);
    }

    /// <summary>help OBJECT.MEMBER: the usage, the help, the arguments and the notes.</summary>
    private static IEnumerable<string> Detail(ConsoleMember m, string target)
    {
        yield return m.Display(target);
        yield return "  " + m.Help;
        foreach (var argument in m.Arguments)
            yield return $"  {argument.Name}: {argument.Help}{(argument.Default != null ? " (default: " + argument.Default + ")" : "")}";

        if (m.IsProperty)
            yield return "  with no arguments: prints " + m.Name + "=VALUE";
        if (m.Answers.Length > 0)
            yield return "  answers: " + m.Answers;
        if (m.AfterClose)
            yield return "  typed in the ~ console, it runs once the console closes";
        if (m.Cites.Length > 0)
            yield return "  see " + m.Cites;
    }

    /// <summary>The Markdown reference of every command (docs/console-commands.md).</summary>
    public string Reference()
    {
        var md = new StringBuilder();

        void Line(string text = "") => md.Append(text).Append('\n');

        Line("# Debug console commands");
        Line();
        Line("Generated from the console registry (src/Pelbenia.Core/World/Commands); never edit by hand. Regenerate with");
        Line("`dotnet run --project tools/Pelbenia.Inspect -- console-doc docs/console-commands.md`; ConsoleCommandsTests.Reference_IsCurrent fails");
        Line("when this file is stale. The syntax and the plan: docs/console-audit.md 4. The ~ panel, `--console=` and the");
        Line("control channel's `console` take these lines; `help` in the console prints the same.");
        Line();
        Line("## Syntax");
        Line();
        Line("```");
        // All but the last syntax line go in the code block. The last is prose and is printed as a
        // paragraph below it.
        foreach (var syntax in SyntaxLines.Take(SyntaxLines.Length - 1))
            Line(syntax);
        Line("```");
        Line();
        Line(SyntaxLines[^1]);
        Line();
        Line("A member marked *property* prints `NAME=VALUE` when given no arguments (and `OBJECT` alone prints every");
        Line("property); with arguments, or `= VALUE`, it runs its setter. A member marked *after close* starts an action or");
        Line("opens a screen, or feeds the status summary (notifications, journal, XP, credits, created items, scripts): typed in");
        Line("the ~ console, it runs once the console closes, in the order typed and all in that one frame, so the notifications of");
        Line("one session make one status summary as a script's calls in one frame do. The open ~ console");
        Line("pauses the game as its own source (no pause panel; `world.unpause` leaves it, closing lifts it), except in a");
        Line("mini-game or with `world.consolepause off`; lines from `--console=`, the control channel and probes never pause and run");
        Line("at once.");
        Line();
        Line("A member marked *cheat* marks the campaign cheated when it runs without an error (the save's CHEATUSED, its picture");
        Line("captioned Cheat Used on the Save and Load screens), as the original's cheat console does; *cheat when set* and *cheat");
        Line("when it changes* only when the line changes something (a property read or a listing doesn't). The others never do:");
        Line("reads, settings, presentation, check tooling and what the player could do through a screen. Lines from every source");
        Line("count (the ~ console, `--console=`, the control channel, probes); `global.NAME = VALUE` marks it, `global.NAME` doesn't");
        Line("(research/debug-shortcut.md 7.7).");
        Line();
        Line("## Handles");
        Line();
        foreach (var handle in _handleOrder)
            Line($"- `{handle.Name}`: {handle.Help}{(handle.Assign != null ? " Assignable (`" + handle.Name + " = VALUE`)." : "")}");

        Line();
        Line("## Roots");
        foreach (var root in _rootOrder)
        {
            Line();
            Line("### `" + root.Name + "`");
            Line();
            Line(root.Help + (root.Cites.Length > 0 ? " (" + root.Cites + ")" : ""));
            if (root.Dynamic != null)
            {
                Line();
                Line($"- `{root.Name}.{root.DynamicUsage}`{(root.DynamicCheats != null ? " (cheat when set)" : "")}: {root.DynamicHelp}");
            }

            foreach (var member in MembersOf(root.Name))
                Entry(md, member, root.Name, CheatRule(member));
        }

        Line();
        Line("## Object members");
        // Object members are grouped by their exact kinds mask. Groups are ordered by the first
        // KindNames entry they include, then by mask value, e.g. creature-only before door-only. A
        // mask with no listed kind gets index -1 and sorts first.
        var groups = _all.Where(m => m.Root == null)
            .GroupBy(m => m.Kinds)
            .OrderBy(g => Array.FindIndex(KindNames, k => (g.Key & k.Kind) != 0))
            .ThenBy(g => g.Key);
        foreach (var group in groups)
        {
            Line();
            Line("### On " + KindsLabel(group.Key));
            foreach (var member in group)
                Entry(md, member, "TAG", CheatRule(member));
        }

        Line();
        Line("## Old verbs");
        Line();
        Line("The verb commands were removed (the user, 2026-10-17): an old verb answers `error: 'VERB' is now NEW` and runs");
        Line("nothing. `ConsoleMigration.Rewrite` turns an old line into the new form.");
        Line();
        Line("| Old | New |");
        Line("|---|---|");
        foreach (var verb in ConsoleMigration.Verbs.Values.OrderBy(v => v.Verb, StringComparer.Ordinal))
            Line($"| `{Cell(verb.OldForm)}` | `{Cell(verb.NewForm)}` |");

        return md.ToString();
    }

    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal);

    /// <summary>One member's entry in the reference, with its tags, arguments, answers and citations.</summary>
    private static void Entry(StringBuilder md, ConsoleMember m, string target, ConsoleCheat cheat)
    {
        var tags = new List<string>();
        if (m.IsProperty)
            tags.Add("property");
        if (m.AfterClose)
            tags.Add("after close");
        if (m.Run == null && m.Read == null)
            tags.Add("bound by the game");
        // A read-only property never changes anything, so it is listed as no cheat whatever its
        // rule.
        if (m.Run == null && m.Read != null)
            cheat = ConsoleCheat.Never;

        // A property with rule Always only cheats through its setter, hence the "when set"
        // wording.
        if (cheat == ConsoleCheat.Always)
            tags.Add(m.IsProperty ? "cheat when set" : "cheat");
        else if (cheat == ConsoleCheat.When)
            tags.Add("cheat when it changes");

        md.Append('\n').Append($"- `{m.Display(target)}`{(tags.Count > 0 ? " (" + string.Join(", ", tags) + ")" : "")}: {m.Help}");
        foreach (var argument in m.Arguments)
            md.Append('\n').Append($"  - `{argument.Name}`: {argument.Help}{(argument.Default != null ? " (default: " + argument.Default + ")" : "")}");

        if (m.Answers.Length > 0)
            md.Append('\n').Append($"  - Answers: {m.Answers}");
        if (m.Cites.Length > 0)
            md.Append('\n').Append($"  - See {m.Cites}.");

        md.Append('\n');
    }

    /// <summary>The root of that name, created on first use; a non-empty help or citation replaces the old one.</summary>
    public ConsoleRoot Root(string name, string help = "", string cites = "")
    {
        if (!_roots.TryGetValue(name, out var root))
        {
            root = new ConsoleRoot { Name = name };
            _roots[name] = root;
            _rootOrder.Add(root);
        }

        if (help.Length > 0)
            root.Help = help;
        if (cites.Length > 0)
            root.Cites = cites;
        return root;
    }

    /// <summary>Registers a handle; one of the same name is replaced.</summary>
    public ConsoleHandle Handle(string name, string help, Func<GameWorld, GameObject?> resolve)
    {
        var handle = new ConsoleHandle { Name = name, Help = help, Resolve = resolve };
        // Replacing a handle moves it to the end of the listing order.
        if (_handles.TryGetValue(name, out var old))
            _handleOrder.Remove(old);

        _handles[name] = handle;
        _handleOrder.Add(handle);
        return handle;
    }

    /// <summary>
    ///     Declares an object member for the given kinds; one of the same name and kinds is replaced, one
    ///     overlapping other kinds throws.
    /// </summary>
    public MemberBuilder Member(ObjectKinds kinds, string name, string usage = "", string help = "", string? helpText = null)
    {
        var member = new ConsoleMember { Name = name, Kinds = kinds, Usage = usage, Help = helpText ?? help };
        if (!_objectMembers.TryGetValue(name, out var list))
            _objectMembers[name] = list = new List<ConsoleMember>();

        // A member with exactly the same kinds is replaced and drops out of the flat list.
        var replaced = list.Find(m => m.Kinds == kinds);
        if (replaced != null)
        {
            list.Remove(replaced);
            _all.Remove(replaced);
        }

        // Any other overlap throws, e.g. Creature then a mask that includes Creature. Each kind
        // therefore has at most one member per name, which FindMember relies on.
        var clash = list.Find(m => (m.Kinds & kinds) != 0);
        if (clash != null)
            throw new InvalidOperationException($"console member '{name}' registered twice for {clash.Kinds & kinds}");

        list.Add(member);
        _all.Add(member);
        return new MemberBuilder(member);
    }

    /// <summary>Declares a root's member; one of the same name is replaced.</summary>
    public MemberBuilder Member(string root, string name, string usage = "", string help = "")
    {
        // Declaring a root member creates the root if needed, with empty help until Root is called
        // with text.
        var owner = Root(root);
        var member = new ConsoleMember { Name = name, Root = owner.Name, Usage = usage, Help = help };
        if (owner.Members.TryGetValue(name, out var old))
            _all.Remove(old);

        owner.Members[name] = member;
        _all.Add(member);
        return new MemberBuilder(member);
    }

    /// <summary>Binds the command of a declared member (ROOT.NAME or KIND.NAME).</summary>
    public void Bind(string path, Func<ConsoleCall, string> run) => Declared(path).Run = run;

    /// <summary>Binds the read of a declared property (ROOT.NAME or KIND.NAME).</summary>
    public void BindRead(string path, Func<ConsoleCall, string> read) => Declared(path).Read = read;

    /// <summary>Binds the keyed read of a declared property (ROOT.NAME or KIND.NAME).</summary>
    public void BindReadKeyed(string path, Func<ConsoleCall, string> read) => Declared(path).ReadKeyed = read;

    private ConsoleMember Declared(string path)
    {
        // Split at the first dot, so ROOT.NAME.MORE binds the member named "NAME.MORE".
        var dot = path.IndexOf('.');
        var owner = path[..dot];
        var name = path[(dot + 1)..];

        ConsoleMember? member;
        // A root of that name wins over a kind name, as in dispatch.
        if (_roots.TryGetValue(owner, out var root))
        {
            member = root.Members.GetValueOrDefault(name);
        }
        else
        {
            var kind = KindNamed(owner);
            member = kind != ObjectKinds.None ? FindMember(kind, name) : null;
        }

        // Binding a path that was never declared is a registration error, raised at startup.
        return member ?? throw new InvalidOperationException($"no console member '{path}' to bind");
    }

    /// <summary>
    /// Because kind overlaps are refused at registration, at most one member per name matches a
    /// single kind.
    /// </summary>
    public ConsoleMember? FindMember(ObjectKinds kind, string name) =>
        _objectMembers.GetValueOrDefault(name)?.Find(m => (m.Kinds & kind) != 0);

    public ConsoleMember? FindRootMember(string root, string name) =>
        _roots.GetValueOrDefault(root)?.Members.GetValueOrDefault(name);

    public bool IsRoot(string name) => _roots.ContainsKey(name);

    public bool IsHandle(string name) => _handles.ContainsKey(name);

    public IEnumerable<ConsoleMember> MembersFor(ObjectKinds kind) =>
        _all.Where(m => m.Root == null && (m.Kinds & kind) != 0);

    public IEnumerable<ConsoleMember> MembersOf(string root) =>
        _all.Where(m => string.Equals(m.Root, root, StringComparison.OrdinalIgnoreCase));

    /// <summary>The kind of that name (creature, door...), else <see cref="ObjectKinds.None"/>.</summary>
    public static ObjectKinds KindNamed(string name)
    {
        foreach (var (kindName, kind) in KindNames)
        {
            if (kindName.Equals(name, StringComparison.OrdinalIgnoreCase))
                return kind;
        }

        return ObjectKinds.None;
    }

    public static ObjectKinds KindOf(GameObject obj) => obj.Kind switch
    {
        ObjectKind.Creature => ObjectKinds.Creature,
        ObjectKind.Door => ObjectKinds.Door,
        ObjectKind.Placeable => ObjectKinds.Placeable,
        ObjectKind.Trigger => ObjectKinds.Trigger,
        ObjectKind.Item => ObjectKinds.Item,
        ObjectKind.Store => ObjectKinds.Store,
        ObjectKind.Sound => ObjectKinds.Sound,
        ObjectKind.Waypoint => ObjectKinds.Waypoint,
        ObjectKind.Encounter => ObjectKinds.Encounter,
        ObjectKind.Area => ObjectKinds.Area,
        ObjectKind.Module => ObjectKinds.Module,
        _ => ObjectKinds.None,
    };

    public static string KindName(ObjectKinds kind) =>
        KindNames.FirstOrDefault(k => k.Kind == kind).Name ?? kind.ToString().ToLowerInvariant();

    /// <summary>The kinds a member applies to, as the reference's heading says them.</summary>
    public static string KindsLabel(ObjectKinds kinds) => kinds switch
    {
        ObjectKinds.Placed => "any placed object",
        ObjectKinds.Any => "any object",
        _ => string.Join(", ", KindNames.Where(k => (kinds & k.Kind) != 0).Select(k => k.Name)),
    };

    /// <summary>
    ///     When a member marks the campaign cheated: its own rule, else a root member follows its root
    ///     (never unless the root's members cheat), an object member always cheats.
    /// </summary>
    public ConsoleCheat CheatRule(ConsoleMember member)
    {
        // The enum's default value means "no rule of its own". Cheats, NoCheat and CheatsWhen set
        // an explicit one.
        if (member.Cheat != default)
            return member.Cheat.Value;

        // A root member without its own rule is never a cheat unless its root sets MembersCheat.
        // An unknown root counts as not cheating.
        if (member.Root != null && !(_roots.GetValueOrDefault(member.Root)?.MembersCheat ?? false))
            return ConsoleCheat.Never;

        return ConsoleCheat.Always;
    }

    public bool MarksCheat(ConsoleMember member, ConsoleCall call) => CheatRule(member) switch
    {
        ConsoleCheat.Always => true,
        ConsoleCheat.When => member.CheatWhen?.Invoke(call) ?? true,
        _ => false,
    };

    /// <summary>
    /// Without a world there is no campaign, so nothing is marked.
    /// </summary>
    private static void MarkCheat(ConsoleCall call) => call.WorldOrNull?.Campaign.MarkCheatUsed();

    /// <summary>Fills in a declared member: its arguments, notes, bindings and cheat rule.</summary>
    public readonly struct MemberBuilder
    {
        private readonly ConsoleMember _member;

        public MemberBuilder(ConsoleMember member)
        {
            _member = member;
        }

        public ConsoleMember Member => _member;

        public MemberBuilder Arg(string name, string help, string? fallback = null)
        {
            _member.Arguments.Add(new ConsoleArgument(name, help, fallback));
            return this;
        }

        public MemberBuilder Answers(string text)
        {
            _member.Answers = text;
            return this;
        }

        public MemberBuilder Cites(string text)
        {
            _member.Cites = text;
            return this;
        }

        public MemberBuilder Runs(Func<ConsoleCall, string> run)
        {
            _member.Run = run;
            return this;
        }

        public MemberBuilder Reads(Func<ConsoleCall, string> read)
        {
            _member.Read = read;
            return this;
        }

        public MemberBuilder ReadsKeyed(Func<ConsoleCall, string> read)
        {
            _member.ReadKeyed = read;
            return this;
        }

        /// <summary>
        /// A null condition defers every run of the member.
        /// </summary>
        public MemberBuilder AfterClose(Func<ConsoleCall, bool>? @when = null)
        {
            _member.AfterClose = true;
            _member.AfterCloseWhen = @when;
            return this;
        }

        public MemberBuilder NoWorld()
        {
            _member.NeedsWorld = false;
            return this;
        }

        public MemberBuilder Cheats()
        {
            _member.Cheat = ConsoleCheat.Always;
            return this;
        }

        public MemberBuilder NoCheat()
        {
            _member.Cheat = ConsoleCheat.Never;
            return this;
        }

        public MemberBuilder CheatsWhen(Func<ConsoleCall, bool> @when)
        {
            _member.Cheat = ConsoleCheat.When;
            _member.CheatWhen = @when;
            return this;
        }

        /// <summary>
        /// Only lines that carry arguments count as a cheat. The bare form, which reads, doesn't.
        /// </summary>
        public MemberBuilder CheatsWithArgs() => CheatsWhen(c => c.Count > 0);
    }
}
