using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>
/// Carries a conversation along a <see cref="DialogRoutes"/> route.
///
/// The router follows where the game goes. It watches each entry and each shown
/// reply as they play out, states what it expected and what happened, keeps
/// that for the log and chooses among the shown replies by distance.
/// </summary>
public sealed partial class DialogRouter
{
    private DialogNodeRef? _previous;
    private readonly List<string> _detours = [];

    /// <summary>
    /// The replies already taken in each entry.
    /// Keyed by entry index and reply index.
    /// </summary>
    private readonly HashSet<(int Entry, int Reply)> _taken = [];

    /// <summary>
    /// Starts following <paramref name="routes"/>, optionally at the node the
    /// game is already at.
    /// </summary>
    public DialogRouter(DialogRoutes routes, DialogNodeRef? current = null)
    {
        Routes = routes;
        _previous = current;
        if (current is { } start && routes.IsGoal(start)) ReachedAt = start;
    }

    /// <summary>
    /// The route this conversation is following.
    /// </summary>
    public DialogRoutes Routes { get; }

    /// <summary>
    /// Where the conversation reached the route's target, if it has.
    /// </summary>
    public DialogNodeRef? ReachedAt { get; private set; }

    /// <summary>
    /// Whether the conversation has reached the route's target.
    /// </summary>
    public bool Reached => ReachedAt is not null;

    /// <summary>
    /// Where the conversation has gone off the route, one line each.
    /// </summary>
    public IReadOnlyList<string> Detours => _detours;

    /// <summary>
    /// The game is at <paramref name="node"/>.
    /// </summary>
    public void Observe(DialogNodeRef node)
    {
        // A repeated report of the same node changes nothing, so polling the game every frame adds
        // no detours and no second judgement.
        if (node == _previous) return;
        var previous = _previous;
        // The node is recorded before the reached check, so a later call still compares against
        // the latest node even after the target is reached.
        _previous = node;
        if (Reached) return;

        var dialog = Routes.Dialog;
        if (Routes.IsGoal(node))
        {
            ReachedAt = node;
            return;
        }

        // A reply is judged only by the entry that offered it: the target counts as reached when
        // that entry's link to the reply tests the target script.
        if (!node.IsEntry)
        {
            if (previous is { IsEntry: true } at)
            {
                var opened = at.Node(dialog);
                if (opened != null
                    && opened.Links.Any(l => l.Index == node.Index && Routes.Target.TestsScript(l)))
                    ReachedAt = node;
            }
            return;
        }

        // With no earlier node the entry must have come straight from the dialog's starting links.
        if (previous == null)
        {
            if (Routes.FollowedLinks(dialog.Starting, fromEntry: false)
                    .Any(l => l.Index == node.Index && Routes.StartReaches(l)))
                ReachedAt = node;
            return;
        }

        // An entry that follows another entry, or follows a reply the dialog does not have, is
        // neither judged nor logged.
        if (previous is not { IsEntry: false } from) return;
        var fromNode = from.Node(dialog);
        if (fromNode == null) return;
        var taken = Routes.FollowedLinks(fromNode.Links, fromEntry: false).FirstOrDefault(l => l.Index == node.Index);
        if (taken != null && Routes.Reaches(from, taken))
        {
            ReachedAt = node;
            return;
        }

        var next = Routes.NextLink(from);
        // No next link means the route has nothing to expect here, and a matching index means the
        // game stayed on the route.
        if (next == null || next.Index == node.Index) return;

        // What turned the conversation: an earlier link of the node passed
        // first, or otherwise the route's link failed or its speaker is missing.
        var passed = taken != null && IndexOf(fromNode.Links, taken) is var index && index >= 0
            && index < IndexOf(fromNode.Links, next);
        // Links are compared by reference, so the order is their place in the node's own list; a
        // taken link before the route's link means the game tried it first.
        var cause = passed
            ? "an earlier link passed first" + (DialogRoutes.Conditions(taken!) is { Length: > 0 } why ? $" (condition {why})" : " (no condition)")
            : $"its link's condition {DialogRoutes.Conditions(next)} failed or its speaker is missing";
        _detours.Add($"after {from} the route expected E{next.Index} ({Steps(DialogNodeRef.Entry(next.Index))}), "
            + $"the game showed {node} ({Steps(node)}): {cause}");
    }

    /// <summary>
    /// Picks the reply to take at entry <paramref name="entry"/> from the
    /// replies the game is showing.
    /// </summary>
    /// <returns>
    /// The reply's slot on the wheel, or <c>-1</c> when none of them follows
    /// the route, which is a failure and is said so.
    /// </returns>
    public RouteChoice Choose(int? entry, IReadOnlyList<ConversationReply> shown)
    {
        var dialog = Routes.Dialog;
        DialogNodeRef? at = entry == null ? null : DialogNodeRef.Entry(entry.Value);
        var node = at?.Node(dialog);

        // Fewer steps is better; a reply whose link tests the target takes the
        // slot with distance zero. A reply already taken at this entry is skipped.
        var best = -1;
        var bestDist = int.MaxValue;
        for (var i = 0; i < shown.Count; i++)
        {
            var reply = DialogNodeRef.Reply(shown[i].Index);
            // Skipping replies already taken at this entry keeps a loop back to the same entry
            // from picking the same reply forever.
            if (entry != null && _taken.Contains((entry.Value, reply.Index))) continue;
            var d = Routes.Distance(reply);
            // A link that tests the target counts as zero steps even when the distance table has
            // no route through it.
            if (node != null && node.Links.Any(l => l.Index == reply.Index && Routes.Target.TestsScript(l))) d = 0;
            // Strict less-than keeps the first shown reply on a tie, and a reply with distance
            // int.MaxValue is never picked.
            if (d < bestDist) { best = i; bestDist = d; }
        }

        if (best >= 0)
        {
            // A zero-distance pick marks the target reached before the game shows the reply.
            if (bestDist == 0) ReachedAt = DialogNodeRef.Reply(shown[best].Index);
            if (entry is { } taken) _taken.Add((taken, shown[best].Index));
            return new RouteChoice(best, shown[best], bestDist, null);
        }

        // The rest only builds the failure text; the choice is already -1.
        var offers = new List<string>();
        var here = at?.ToString() ?? "the current entry";
        if (node != null)
        {
            for (var i = 0; i < node.Links.Count; i++)
            {
                var link = node.Links[i];
                var to = DialogNodeRef.Reply(link.Index);
                var d = Routes.Distance(to);
                // A test that names the target counts here too.
                if (Routes.Target.TestsScript(link)) d = 0;
                // Links off every route are left out, so the message lists only replies that would
                // have helped.
                if (d == int.MaxValue) continue;
                var listed = shown.Any(s => s.Index == link.Index);
                if (!listed) offers.Add($"link {i} -> {to} ({Steps(to)}) is off: "
                    + (DialogRoutes.Conditions(link) is { Length: > 0 } why ? $"condition {why} failed" : "not listed (past the 20 replies shown?)"));
            }

            foreach (var s in shown)
            {
                // This loop runs only when node is non-null, which needs entry to be set, so
                // entry!.Value cannot be null here.
                if (!_taken.Contains((entry!.Value, s.Index))) continue;
                if (Routes.Distance(DialogNodeRef.Reply(s.Index)) != int.MaxValue)
                    offers.Add($"R{s.Index} was taken from {here} before and led off the route");
            }
        }

        var reason = $"route to {Routes.Target}: no shown reply of {here} leads there"
            + (at is { } n && Routes.Distance(n) == int.MaxValue ? $" ({here} is off every route)" : "");
        if (offers.Count > 0) reason += "; " + string.Join("; ", offers);
        if (_detours.Count > 0) reason += "; detours: " + string.Join("; ", _detours);
        reason += "; shown: " + ReplySelector.Describe(shown);
        return new RouteChoice(-1, null, int.MaxValue, reason);
    }

    /// <summary>
    /// Picks a reply from the open conversation.
    /// </summary>
    public RouteChoice Choose(Conversation talk) => Choose(talk.Entry?.Index, talk.Replies);

    /// <summary>
    /// How many links the route is from <paramref name="node"/>, in words.
    /// </summary>
    private string Steps(DialogNodeRef node)
    {
        // int.MaxValue stands for no route, as in Choose; for example 1 reads "1 step to go" and 3
        // reads "3 steps to go".
        var d = Routes.Distance(node);
        return d == int.MaxValue ? "no route" : $"{d} step{(d == 1 ? "" : "s")} to go";
    }

    private static int IndexOf(IReadOnlyList<DialogLink> links, DialogLink link)
    {
        for (var i = 0; i < links.Count; i++)
            if (ReferenceEquals(links[i], link)) return i;
        return -1;
    }
}
