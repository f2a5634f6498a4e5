namespace Pelbenia.Core.Automation;

/// <summary>
/// What one step of an <c>automate replies=...</c> queue (<see cref="ReplyQueue.Update"/>)
/// did about its head selector. Idle updates return no step at all.
/// </summary>
public enum ReplyStepKind
{
    /// <summary>A route reached its target (falls through to the next selector).</summary>
    Reached = 1,
    /// <summary>A reply was picked this update (an <c>R&lt;n&gt;</c> pick arrives here too).</summary>
    Pick = 0,
    /// <summary>The head could not be decided against this conversation's offered set.</summary>
    Failed = 2,
}

/// <summary>
/// One step of an <see cref="ReplyQueue.Update"/>: what the queue did about the open wheel,
/// with the display text of the operator log entry that says it (route progress, the
/// rendered reply, what went wrong).
/// </summary>
public sealed record ReplyStep(
    ReplyStepKind Kind,
    ReplySelector Selector,
    int Position,
    Pelbenia.Core.World.ConversationReply Reply,
    string Message);

/// <summary>
/// An ordered <c>replies=</c> queue as the interpreter's deferred step sees it: the
/// selectors still waiting, and the <see cref="DialogRouter"/> of a <c>Rp</c> route at
/// its head while one is in progress, so the answered control polls it every update and
/// picks the head selector each time the graph offers one.
/// </summary>
public sealed class ReplyQueue
{
    private readonly Queue<ReplySelector> _selectors;
    private Pelbenia.Core.World.Conversation _talk;
    private DialogRouter _router;
    private Pelbenia.Core.Formats.Dialog.DialogNode _observed;
    private int _continueSeen, _entrySeen;
    private bool _engaged;
    private int _answeredSerial = -1;

    public ReplyQueue(IEnumerable<ReplySelector> selectors) => _selectors = new Queue<ReplySelector>(selectors);

    /// <summary>Selectors still waiting, the head included.</summary>
    public int Count => _selectors.Count;
    /// <summary>The selector a just-opened wheel will be answered by, or null when done.</summary>
    public ReplySelector Head => _selectors.Count > 0 ? _selectors.Peek() : null;
    /// <summary>The router of a <c>Rp</c> route in progress, or null.</summary>
    public DialogRouter Router => _router;

    public override string ToString() => string.Join(",", _selectors);

    /// <summary>
    /// One automation update against the state of the conversation <paramref name="talk"/>
    /// shows this player: a route head follows the player's node and picks toward its
    /// target whenever replies are offered; any other head decides against the replies
    /// the offered entry shows now (with no replies showing it stays pending). Returns
    /// what was done about the head, or null when there is nothing to act on yet.
    /// </summary>
    public ReplyStep Update(Pelbenia.Core.World.Conversation talk)
    {
        // A different conversation object, or the tracked one ending, resets all per-conversation
        // state; a null talk only clears it, and the ended route's step is returned before
        // anything else is looked at.
        if (!ReferenceEquals(talk, _talk) || (talk is not null && talk.Ended))
        {
            // A conversation that ended before reaching a route's node is reported here,
            // once, with the graph's detours.
            if (_talk is not null && _router is not null) ObserveEnd(_talk);
            // Must run before _router and _engaged are cleared below, since RouteEnded reads both
            // to decide whether the head is reported.
            var ended = RouteEnded();
            _talk = talk is { Ended: false } ? talk : null;
            // Reset to -1 so the new conversation's first offered entry is never mistaken for one
            // already answered.
            _answeredSerial = -1;
            _router = null;
            _observed = null;
            _engaged = false;
            if (ended is not null) return ended;
        }
        if (_talk is null) return null;
        talk = _talk;
        var selector = Head;
        if (selector is null) return null;
        if (selector.Kind == ReplySelectorKind.Route)
        {
            if (_router is null)
            {
                // A conversation held by a plain queue's leftover Continue has already
                // passed its entry nodes: the backward computation must not search the
                // past - play from now - while a fresh one keeps the computed solution.
                var midway = talk.EntrySerial > 1 || talk.HeldContinue is not null;
                _router = new DialogRouter(new DialogRoutes(talk.Dialog, selector.Target),
                    midway ? DialogNodeRef.Current(talk) : null);
                _observed = midway ? talk.Node : null;
                // Zero makes the first entry of a fresh conversation count as unseen by
                // ObserveEnd.
                _entrySeen = midway ? talk.EntrySerial : 0;
                // Continues taken before the router existed are not reported; only later ones
                // count.
                _continueSeen = talk.ContinueSerial;
                _engaged = false;
            }
            // The continue is reported before the new node so the router sees moves in the order
            // they happened.
            ObserveContinue(talk);
            // The player's node may move without a wheel opening: each new node the
            // conversation stands on is reported to the router.
            if (talk.Node is { } node && !ReferenceEquals(node, _observed))
            {
                _observed = node;
                _entrySeen = talk.EntrySerial;
                // The router is told only when the node object changes, so repeated updates on one
                // node report it once.
                _router.Observe(DialogNodeRef.Current(talk).Value);
            }
            // A route already at its target is dequeued without picking, and the next update works
            // on the following selector.
            if (_router.Reached) return Done($"route {selector.Target} reached at {_router.ReachedAt?.ToString() ?? "start"} ({talk.ResRef})");
        }
        // Each offered entry is answered once; no replies means holding Continue.
        if (!talk.RepliesOffered || _answeredSerial == talk.EntrySerial) return null;
        // Recorded before the pick so a failed pick is not retried on the same entry.
        _answeredSerial = talk.EntrySerial;
        var where = $"{talk.ResRef} E{talk.Entry?.Index}";
        if (selector.Kind == ReplySelectorKind.Route)
        {
            // Once a route has picked, an ending conversation reports it as failed instead of
            // leaving it queued.
            _engaged = true;
            var routed = _router.Choose(talk);
            if (!routed.Ok)
            {
                // A route that cannot choose is dropped so the queue does not stall on it.
                _selectors.Dequeue();
                _router = null;
                return new ReplyStep(ReplyStepKind.Failed, selector, -1, null, routed.Error);
            }
            // For example, a distance of 1 reads "1 step to go", 3 reads "3 steps to go", and 0
            // reads "reaches the target".
            var remaining = routed.Distance != 0 ? $"{routed.Distance} step{(routed.Distance == 1 ? "" : "s")} to go" : "reaches the target";
            var step = new ReplyStep(ReplyStepKind.Pick, selector, routed.Position, routed.Reply,
                $"route {selector.Target}: picked {routed.Position + 1} R{routed.Reply.Index} \"{ReplySelector.OneLine(routed.Reply.Text)}\" ({where}, {remaining})");
            // The picked reply is reported right away so that a pick landing on the target
            // dequeues the route in this same update.
            _router.Observe(DialogNodeRef.Reply(routed.Reply.Index));
            if (_router.Reached) { _selectors.Dequeue(); _router = null; }
            return step;
        }
        // Non-route selectors are used up by one offered entry whether or not they match.
        _selectors.Dequeue();
        var pick = selector.Resolve(talk);
        if (!pick.Ok) return new ReplyStep(ReplyStepKind.Failed, selector, -1, null, pick.Error + " (" + where + ")");
        return new ReplyStep(ReplyStepKind.Pick, selector, pick.Position, pick.Reply,
            $"picked {pick.Position + 1} R{pick.Reply.Index} \"{ReplySelector.OneLine(pick.Reply.Text)}\" by {selector} ({where}, {_selectors.Count} left)");
    }

    private ReplyStep Done(string message)
    {
        var selector = _selectors.Dequeue();
        _router = null;
        return new ReplyStep(ReplyStepKind.Reached, selector, -1, null, message);
    }

    /// <summary>
    /// Reports the continue the player took since the last look, if any, to the router.
    /// </summary>
    private void ObserveContinue(Pelbenia.Core.World.Conversation talk)
    {
        if (_router is null || talk.ContinueSerial == _continueSeen) return;
        _continueSeen = talk.ContinueSerial;
        if (talk.LastContinue is { } via) _router.Observe(DialogNodeRef.Reply(via.Index));
    }

    /// <summary>
    /// Reports an ending conversation's last entry and continue to the router in the
    /// order they happened: a continue linked from that entry after it, any other
    /// continue before it.
    /// </summary>
    private void ObserveEnd(Pelbenia.Core.World.Conversation talk)
    {
        // The last entry counts only if its serial moved since it was last reported, so no entry
        // is reported twice.
        var previous = talk.EntrySerial != _entrySeen ? talk.LastEntry : null;
        _entrySeen = talk.EntrySerial;
        if (previous is null) { ObserveContinue(talk); return; }
        var via = talk.ContinueSerial != _continueSeen ? talk.LastContinue : null;
        // A continue that is one of the entry's links was taken after that entry, so it is
        // reported after it; any other continue came first.
        var linked = via is not null && previous.Links.Any(l => l.Index == via.Index);
        if (!linked) ObserveContinue(talk);
        _router.Observe(DialogNodeRef.Entry(previous.Index));
        if (linked) ObserveContinue(talk);
    }

    /// <summary>
    /// The result of an ended conversation for a route head that was engaged or has
    /// reached its target: reached, or failed with the router's detours. Any other head
    /// is left in the queue.
    /// </summary>
    private ReplyStep RouteEnded()
    {
        DialogRouter router;
        // A route that never picked and never reached its target stays queued for the next
        // conversation.
        if (_router is null || Head is not { Kind: ReplySelectorKind.Route } || (!_engaged && !_router.Reached)) return null;
        var selector = Head;
        router = _router;
        _selectors.Dequeue();
        if (router.Reached)
            return new ReplyStep(ReplyStepKind.Reached, selector, -1, null, $"route {selector.Target} reached ({_talk?.ResRef})");
        var message = $"route {selector.Target}: the conversation {_talk?.ResRef} ended before reaching it";
        if (router.Detours.Count > 0) message += "; detours: " + string.Join("; ", router.Detours);
        return new ReplyStep(ReplyStepKind.Failed, selector, -1, null, message);
    }
}
