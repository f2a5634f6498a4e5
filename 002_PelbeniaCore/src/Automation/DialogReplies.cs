using System.Globalization;
using System.Text.RegularExpressions;

using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>
/// A node of a dialog file: an entry or a reply, by its index in its list.
/// </summary>
public readonly record struct DialogNodeRef(bool IsEntry, int Index)
{
    /// <summary>An entry node, the line an NPC says.</summary>
    public static DialogNodeRef Entry(int index)
        => new(true, index);

    /// <summary>A reply node, the line the player says.</summary>
    public static DialogNodeRef Reply(int index)
        => new(false, index);

    public override string ToString()
        => (IsEntry ? "E" : "R") + Index.ToString(CultureInfo.InvariantCulture);

    /// <summary>Reads a written node, 'E' or 'R' then a non-negative index; false for anything else.</summary>
    public static bool TryParse(string text, out DialogNodeRef node)
    {
        // Set before any early return, since an out parameter must be assigned on every path.
        node = default;

        // NumberStyles.None rejects a sign, spaces and separators, so "E-1", "E 4" and "E1,0" all
        // fail and the index is never negative.
        if (text.Length < 2 || text[0] is not ('E' or 'R' or 'e' or 'r')
            || !int.TryParse(text.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            return false;

        // The letter's case only picks the kind; "e4" and "E4" parse to the same entry.
        node = new DialogNodeRef(text[0] is 'E' or 'e', index);

        return true;
    }

    /// <summary>The node the conversation stands on: its held continuation, or the entry line it opened on.</summary>
    public static DialogNodeRef? Current(Conversation talk)
        => talk.HeldContinue is { } reply
            ? Reply(reply.Index)
            : talk.Entry is { } entry
                ? Entry(entry.Index)
                : null;

    /// <summary>The node a ref stands on, or null if the dialog does not have one at that index.</summary>
    public DialogNode? Node(DialogFile dialog)
        => IsEntry
            ? (uint)Index < (uint)dialog.Entries.Count ? dialog.Entries[Index] : null
            : (uint)Index < (uint)dialog.Replies.Count ? dialog.Replies[Index] : null;
}

/// <summary>
/// What dialog route-finding searches for. Exactly one of the two fields is set:
/// a node, so the route ends on that line, or a script, so it ends where a node runs that script
/// or a link tests it.
/// </summary>
public sealed record DialogTarget(DialogNodeRef? Node, string? Script)
{
    /// <summary>
    /// An exact index when given one ('E4', 'R1'), and failing that a script resref matched
    /// against the Script/Script2/Condition/Condition2 fields of the file being routed. Anything else is an error,
    /// which is what keeps a typo from quietly being treated as a script.
    /// </summary>
    public static DialogTarget Parse(string text)
    {
        // Trimmed before both checks so surrounding spaces neither break a node ref nor fail the
        // resref pattern.
        text = text.Trim();

        if (DialogNodeRef.TryParse(text, out var node))
            return new DialogTarget(node, null);

        // Up to 16 letters, digits or underscores; anything else is refused here instead of
        // becoming a script that never matches.
        if (!Regex.IsMatch(text, "^[A-Za-z0-9_]{1,16}$"))
            throw new FormatException($"route target: expected E<entry>, R<reply> or a script ResRef, got '{text}'");

        // Lowered for display; the matches themselves compare ignoring case.
        return new DialogTarget(null, text.ToLowerInvariant());
    }

    /// <summary>
    /// One of the two fields is always set by Parse, so the result is never null for a parsed
    /// target.
    /// </summary>
    public override string ToString()
        => (Node?.ToString() ?? Script)!;

    /// <summary>Whether a node runs the script, in either of its two script fields.</summary>
    public bool RunsScript(DialogNode node)
        => Script is not null
           && (node.Script.ResRef.Equals(Script, StringComparison.OrdinalIgnoreCase)
               || node.Script2.ResRef.Equals(Script, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a link's condition branches on the script, in either of its two conditions.</summary>
    public bool TestsScript(DialogLink link)
        => Script is not null
           && (link.Condition.ResRef.Equals(Script, StringComparison.OrdinalIgnoreCase)
               || link.Condition2.ResRef.Equals(Script, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One step of a route through a dialog graph: the node the step stands on, and the link followed to it.
/// A path starts with a single step that names the starting link and carries no link of its own.
/// </summary>
public sealed record DialogRouteStep(DialogNodeRef Node, DialogLink? Via);

/// <summary>
/// A dialog file indexed both ways and measured from a goal. Built once per file, then queried per position.
///
/// Distance counts the links followed to reach the target. A node the target cannot be reached from is reported
/// as <see cref="Unreachable"/>. The graph is cyclic, so this is a breadth-first search outward from the goal over
/// the reversed links; a node with a link that tests the target's script stands one step away.
/// Entries' links lead to replies and replies' links to entries, both in the same file.
/// </summary>
public sealed class DialogRoutes
{
    /// <summary>The distance of a node the goal cannot be reached from.</summary>
    public const int Unreachable = int.MaxValue;

    /// <summary>
    /// One slot per node, entries at 0 to entries-1 and replies after them, as Id lays out.
    /// </summary>
    readonly int[] _distance;
    readonly bool[] _goal;
    readonly int _entries;

    public DialogRoutes(DialogFile dialog, DialogTarget target)
    {
        Dialog = dialog;
        Target = target;

        _entries = dialog.Entries.Count;

        var nodes = _entries + dialog.Replies.Count;

        _distance = new int[nodes];
        _goal = new bool[nodes];

        // Every node starts unreachable; only the seeds and the breadth-first search below lower a
        // value.
        Array.Fill(_distance, Unreachable);

        var predecessors = new List<int>[nodes];

        for (var i = 0; i < nodes; i++)
            predecessors[i] = [];

        List<int> branches = [];

        for (var id = 0; id < nodes; id++)
        {
            var node = NodeOf(id);
            var at = RefOf(id);

            // A node can be a goal by its exact index or by running the target script, so several
            // goals may exist.
            if (target.Node == at || target.RunsScript(node))
                _goal[id] = true;

            // Only the links the route would follow are counted, so a link behind an unconditional
            // one never gives a shorter distance.
            foreach (var link in FollowedLinks(node.Links, at.IsEntry))
            {
                // An entry's links lead to replies, a reply's to entries.
                var next = at.IsEntry ? _entries + link.Index : link.Index;

                // Recorded backwards, from the node reached to the node that leads to it, for the
                // search outward from the goals.
                predecessors[next].Add(id);

                // A node is recorded once per link that tests the script; the distance check below
                // keeps duplicates from being seeded twice.
                if (target.TestsScript(link))
                    branches.Add(id);
            }
        }

        var queue = new Queue<int>();

        for (var id = 0; id < nodes; id++)
            if (_goal[id])
            {
                _distance[id] = 0;
                queue.Enqueue(id);
            }

        // Seeded after the goals, so a node that is itself a goal keeps distance 0 and is not
        // lowered to 1.
        foreach (var id in branches)
            if (_distance[id] == Unreachable)
            {
                _distance[id] = 1;
                queue.Enqueue(id);
            }

        // All seeds sit at 0 or 1 and each step adds one, so the first distance given to a node is
        // its shortest; e.g. a goal at 0 gives its predecessor 1 and that node's predecessor 2.
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();

            foreach (var previous in predecessors[id])
                if (_distance[previous] == Unreachable)
                {
                    _distance[previous] = _distance[id] + 1;
                    queue.Enqueue(previous);
                }
        }
    }

    /// <summary>The file the node indexes and the links follow into belong to.</summary>
    public DialogFile Dialog { get; }

    /// <summary>What the graph is measured from.</summary>
    public DialogTarget Target { get; }

    /// <summary>
    /// The links left to follow. Links to entries stop at the first one with no condition at all;
    /// links to replies are all followed. Links whose index is past the end of the file are skipped.
    /// </summary>
    public IEnumerable<DialogLink> FollowedLinks(IReadOnlyList<DialogLink> links, bool fromEntry)
    {
        var count = fromEntry ? Dialog.Replies.Count : Dialog.Entries.Count;

        foreach (var link in links)
            if ((uint)link.Index < (uint)count)
            {
                yield return link;

                // Stops only on links out of a reply, to entries; links out of an entry, to
                // replies, are all yielded.
                if (!fromEntry && !link.Condition.IsSet && !link.Condition2.IsSet)
                    yield break;
            }
    }

    /// <summary>The distance of a node, or <see cref="Unreachable"/> if the target is out of its reach.</summary>
    public int Distance(DialogNodeRef node)
        => Id(node) is { } id ? _distance[id] : Unreachable;

    /// <summary>Whether a node is itself the target.</summary>
    public bool IsGoal(DialogNodeRef node)
        => Id(node) is { } id && _goal[id];

    /// <summary>
    /// Whether following a link reaches the target: it tests the target's script, or it ends on a goal node.
    /// </summary>
    public bool Reaches(DialogNodeRef from, DialogLink link)
        => Target.TestsScript(link) || IsGoal(new DialogNodeRef(!from.IsEntry, link.Index));

    /// <summary>Whether the starting link itself reaches the target.</summary>
    public bool StartReaches(DialogLink link)
        => Target.TestsScript(link) || IsGoal(DialogNodeRef.Entry(link.Index));

    /// <summary>
    /// The link to follow from a node to get one step nearer the target: the first followed link whose node is
    /// one step nearer, or that tests the script when this node is one step away.
    /// Null at the goal itself, where the goal is unreachable, and where the node is not in the file.
    /// </summary>
    public DialogLink? NextLink(DialogNodeRef from)
    {
        var distance = Distance(from);

        // Distance 0 is the goal itself; Unreachable also covers a ref past the end of the file.
        if (distance is 0 or Unreachable)
            return null;

        var node = from.Node(Dialog);

        if (node is null)
            return null;

        foreach (var link in FollowedLinks(node.Links, from.IsEntry))
        {
            var next = new DialogNodeRef(!from.IsEntry, link.Index);

            // && binds tighter than ||: the script test only counts on a node one step away,
            // otherwise the next node must be exactly one nearer.
            if (Target.TestsScript(link) && distance is 1 || Distance(next) == distance - 1)
                return link;
        }

        return null;
    }

    /// <summary>
    /// A route from a node to the target: the node itself with no link, then each node reached with the link
    /// followed to it. Null where the target is out of reach.
    /// </summary>
    public IReadOnlyList<DialogRouteStep>? PathFrom(DialogNodeRef from)
    {
        if (Distance(from) == Unreachable)
            return null;

        List<DialogRouteStep> steps = [new DialogRouteStep(from, null)];
        var at = from;
        // Assigned on every pass that reaches the while test, since a null link breaks out before
        // the test is read.
        bool reaches;

        do
        {
            var link = NextLink(at);

            if (link is null)
                break;

            // Checked before moving, because a link that tests the script ends the route without
            // its target node being a goal.
            reaches = Reaches(at, link);
            at = new DialogNodeRef(!at.IsEntry, link.Index);
            steps.Add(new DialogRouteStep(at, link));
        }
        while (!reaches);

        return steps;
    }

    /// <summary>
    /// Every route from the starting lines of the conversation, shortest first. The starting list is scanned up to
    /// the first link without a condition.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<DialogRouteStep>> PathsFromStart()
    {
        List<IReadOnlyList<DialogRouteStep>> paths = [];

        foreach (var link in FollowedLinks(Dialog.Starting, false))
        {
            var from = DialogNodeRef.Entry(link.Index);

            // A starting link that tests the script or lands on a goal entry is a one-step route;
            // otherwise the entry's own first step, which has no link, is replaced by one carrying
            // the starting link.
            IReadOnlyList<DialogRouteStep>? rest = StartReaches(link)
                ? [new DialogRouteStep(from, link)]
                : PathFrom(from) is not { } continued
                    ? null
                    : [new DialogRouteStep(from, link), .. continued.Skip(1)];

            if (rest is not null)
                paths.Add(rest);
        }

        // OrderBy is stable, so routes of equal length keep the order of the starting list.
        return paths.OrderBy(static p => p.Count).ToList();
    }

    /// <summary>The index in the combined graph, entries first then replies, or null when the ref is past the end of its file.</summary>
    int? Id(DialogNodeRef node)
    {
        // The uint cast makes a negative index fail the same bound check as one past the end.
        if (!node.IsEntry)
            return (uint)node.Index < (uint)Dialog.Replies.Count ? _entries + node.Index : null;

        return (uint)node.Index < (uint)_entries ? node.Index : null;
    }

    DialogNodeRef RefOf(int id)
        => id < _entries
            ? DialogNodeRef.Entry(id)
            : DialogNodeRef.Reply(id - _entries);

    DialogNode NodeOf(int id)
        => id < _entries
            ? Dialog.Entries[id]
            : Dialog.Replies[id - _entries];

    /// <summary>The two conditions of a link written out with their negations and how they are joined.</summary>
    public static string Conditions(DialogLink link)
    {
        if (!link.Condition.IsSet && !link.Condition2.IsSet)
            return "";

        // A missing first condition leaves an empty string, so the joiner is dropped and only the
        // second is shown.
        var first = link.Condition.IsSet ? (link.Not ? "!" : "") + link.Condition.ResRef : "";

        if (!link.Condition2.IsSet)
            return first;

        var second = (link.Not2 ? "!" : "") + link.Condition2.ResRef;

        return first.Length is 0
            ? second
            : $"{first} {(link.LogicOr ? "|" : "&")} {second}";
    }
}

/// <summary>
/// One reply the conversation would serve to a choice the client asked for,
/// or the reason the reply cannot be served.
/// </summary>
public sealed record RouteChoice(
    // The reply's place in the conversation's list, which is what a request names.
    int Position,

    // The served reply, or null when there is none.
    ConversationReply? Reply,

    // The links followed to reach the target from the choice, or DialogRoutes.Unreachable.
    int Distance,

    // Null when the reply can be taken; otherwise why it cannot.
    string? Error)
{
    /// <summary>Whether the reply can be taken.</summary>
    public bool Ok
        => Error is null;
}
