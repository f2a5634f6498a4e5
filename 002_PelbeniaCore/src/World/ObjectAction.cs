namespace Pelbenia.Core.World;

/// <summary>An executable job queued on a game object.</summary>
public abstract class ObjectAction
{
    /// <summary>Process one frame. Returns true when the action has completed and should be
    /// dequeued. Instant actions return true immediately.</summary>
    public abstract bool Update(GameWorld world, GameObject self, float dt);

    /// <summary>The exclusive group this action requests at enqueue.</summary>
    public int GroupRequest { get; init; } = ActionQueue.NewGroup;

    /// <summary>The exclusive group this action holds; set at enqueue.</summary>
    public int GroupId { get; internal set; } = -1;

    /// <summary>
    /// When true, the queue stops processing further actions this frame after this one.
    /// </summary>
    public virtual bool EndsUpdate => false;

    /// <summary>
    /// Set to move this action to the end of the queue instead of keeping its place.
    /// </summary>
    internal bool MoveToTail { get; set; }

    /// <summary>
    /// Set to let the queue continue to the next action in the same pass.
    /// </summary>
    internal bool ContinuesPass { get; set; }

    /// <summary>The object this action targets; the invalid sentinel for an action without one.</summary>
    internal virtual uint TargetObject => GameWorld.Invalid;

    /// <summary>The action id a saved record carries, or -1 for an action with no record.</summary>
    internal virtual int ActionId => -1;

    /// <summary>
    /// Called to discard any cached movement path; actions without a path do nothing.
    /// </summary>
    internal virtual void DropPath() { }

    /// <summary>This action's save record, when it was restored with one.</summary>
    internal SavedAction? Saved { get; set; }

    /// <summary>Encodes this action as a save record; null when the kind has no record.</summary>
    internal virtual SavedAction? Save(GameWorld world) => null;

    /// <summary>A save record for this action in its held group.</summary>
    private protected SavedAction Node(int actionId, params ActionParameter[] parameters)
        => new(actionId, GroupId, parameters);

    /// <summary>A save record whose node also carries extra gff fields.</summary>
    private protected SavedAction Node(int actionId, IReadOnlyList<Formats.Gff.GffField> extra, params ActionParameter[] parameters)
        => new(actionId, GroupId, parameters) { Extra = extra };

    /// <summary>Estimate of when this action's body ends (null for instant or untimed bodies).</summary>
    internal double? EndTime { get; set; }

    /// <summary>
    /// Set when this action should begin at the previous action's timed end rather than at the
    /// current time.
    /// </summary>
    internal bool StartsAtTimedEnd { get; set; }

    /// <summary>
    /// Whether this action's body ends before its timed end estimate.
    /// </summary>
    internal virtual bool EndsAhead => false;

    // When this handler began, in double seconds (unset until first seen, then pinned).
    internal double StartTime { get; set; } = double.NaN;

    // When the action was enqueued.
    internal double QueuedAt { get; set; } = double.NaN;

    // Whole frames elapsed on the reference frame grid, anchored at the first tick.
    internal long GridTicks(GameWorld world)
    {
        // The first call pins the start, so later calls measure from the first tick, not from
        // enqueue.
        if (double.IsNaN(StartTime)) StartTime = world.Time;
        // Clamped at zero so a world time behind the start never gives negative ticks.
        return Math.Max(0, ReferenceFrameGrid.TicksSince(StartTime, world.Time));
    }

    // Milliseconds elapsed on the reference frame grid, anchored at the first tick.
    internal float GridElapsedMs(GameWorld world) => ReferenceFrameGrid.ElapsedMs(GridTicks(world));

    // Whether the grid has reached a tick count, pinning the end estimate to that tick.
    internal bool ReachedTick(GameWorld world, long ticks)
    {
        if (GridTicks(world) < ticks) return false;
        // The end is set from the start plus the exact tick duration, not the current time, so
        // frame jitter does not shift it.
        EndTime = StartTime + ReferenceFrameGrid.Seconds(ticks);
        return true;
    }
}
