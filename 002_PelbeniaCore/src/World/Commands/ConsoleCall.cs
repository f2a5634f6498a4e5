using System.Globalization;

namespace Pelbenia.Core.World.Commands;

/// One invocation, parsed: the matched member, what it was addressed to, its arguments,
/// and helpers to read them.
public sealed class ConsoleCall
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Built only by the registry, which has already matched the member and split the line into
    /// target, arguments and assignment.
    /// </summary>
    internal ConsoleCall(
        ConsoleRegistry registry, GameWorld? world, ConsoleMember? member,
        GameObject? self, string? target, string memberName,
        IReadOnlyList<string> args, string rest, string? assigned)
    {
        _registry = registry;
        _world = world;
        Member = member;
        Self = self;
        Target = target;
        MemberName = memberName;
        Args = args;
        Rest = rest;
        Assigned = assigned;
    }

    private readonly ConsoleRegistry _registry;
    private readonly GameWorld? _world;

    /// The current world; throws when no module is loaded.
    public GameWorld World => _world ?? throw new ConsoleException("no module loaded");

    /// The current world, or null when no module is loaded.
    public GameWorld? WorldOrNull => _world;

    public ConsoleRegistry Registry => _registry;

    /// The member matched, for Usage() to name.
    public ConsoleMember? Member { get; }

    /// What the target resolved to, or null when nothing was resolved.
    public GameObject? Self { get; }

    /// What was typed as the target; null for a bare member.
    public string? Target { get; }

    /// The member name, for Usage() to print.
    public string MemberName { get; }

    /// The words after the member name.
    public IReadOnlyList<string> Args { get; }

    /// <summary>
    /// The text after the member name as typed, for members that want their arguments unsplit.
    /// </summary>
    public string Rest { get; }

    public int Count => Args.Count;

    /// Whether argument `i` was given.
    public bool Has(int i) => i < Args.Count;

    /// Whether argument `i` is `word`, ignoring case.
    public bool Is(int i, string word) => Has(i) && Args[i].Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing argument throws the usage message instead of an index error, so commands may read
    /// arguments without checking Has first.
    /// </summary>
    public string Arg(int i) => Has(i) ? Args[i] : throw Usage();

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" reads the same on every machine; text that is
    /// present but not a number throws a FormatException, not Usage.
    /// </summary>
    public int Int(int i) => Has(i) ? int.Parse(Arg(i), NumberStyles.Integer, Inv) : throw Usage();
    /// <summary>
    /// The fallback applies only when the argument is absent; a present but malformed value still
    /// throws.
    /// </summary>
    public int Int(int i, int fallback) => Has(i) ? Int(i) : fallback;

    public float Float(int i) => Has(i) ? float.Parse(Arg(i), NumberStyles.Float, Inv) : throw Usage();
    public float Float(int i, float fallback) => Has(i) ? Float(i) : fallback;

    /// The object argument `i` names.
    public GameObject Object(int i) =>
        _registry.ResolveObject(World, Arg(i), false)
        ?? throw new ConsoleException($"nothing tagged '{Arg(i)}'");

    /// <summary>
    /// Fails with a creature message both when nothing is tagged and when the tag names a
    /// non-creature, since Object throws first in the former case.
    /// </summary>
    public CreatureObject Creature(int i) =>
        Object(i) as CreatureObject ?? throw new ConsoleException($"no creature '{Arg(i)}'");

    /// This member's own target as a creature.
    public CreatureObject Creature() =>
        Self as CreatureObject ?? throw new ConsoleException($"'{Target}' isn't a creature");

    /// This member's own target.
    public GameObject Object() =>
        Self ?? throw new ConsoleException($"'{Target}' isn't an object");

    /// The party leader.
    public CreatureObject Leader => World.Leader ?? throw new ConsoleException("no player");

    /// The leader's id, or the module's when there is no leader.
    public uint Creator => World.Leader?.Id ?? World.Module.Id;

    /// A party slot as the player said it: a number, or a slot name.
    public int Slot(int i)
    {
        // A number wins over a slot name, so "2" is always slot 2 even if some slot were named
        // "2".
        if (!int.TryParse(Arg(i), NumberStyles.Integer, Inv, out var slot))
        {
            // Slot names are normalized before lookup so case or spacing differences as typed
            // still match.
            if (!ConsoleRegistry.SlotNames(World).TryGetValue(ConsoleRegistry.NormalizeSlotName(Arg(i)), out slot))
            {
                throw new ConsoleException($"no party slot '{Arg(i)}'");
            }
        }
        return slot;
    }

    /// <summary>
    /// Names the matched member when there is one; otherwise falls back to "target.member" as
    /// typed.
    /// </summary>
    public ConsoleException Usage() => new("usage: " + (Member?.Display(Target!) ?? $"{Target}.{MemberName}"));

    /// The part after the `=`, or null for a line that was not an assignment.
    public string? Assigned { get; }
}
