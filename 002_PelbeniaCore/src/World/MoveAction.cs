/*
 * Plans and walks a creature to a destination point or after a followed object, one frame at a
 * time through Update, which returns true once the move has ended. The move runs in phases that
 * share the _planned, _plan and _walker fields: BeginPlan starts a route search, the search is
 * stepped once per 1/30 s of elapsed time, FinishPlan turns its points into a PathWalker, and the
 * walk then advances the creature piece by piece. When a use, talk or cast plan falls short, the
 * move plans again toward candidate spots near the target. A deadline can replace the walk with a
 * jump, and Retarget, Replan and DropPath clear _planned so the next frame plans afresh.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.World.Pathfinding;
namespace Pelbenia.Core.World;

/// <summary>a move order: walk (or run) to a point, optionally after an object it follows</summary>
public sealed class MoveAction : CreatureAction
{
    /// <summary>how close a timeout jump lands to its target, in metres</summary>
    public const float TimeoutJumpRange = 1f;

    /// <summary>how far the followed creature has to move before the walk checks its aim again, in metres</summary>
    public const float FollowReplan = 2f;

    /// <summary>
    /// Seconds a walk may stay stuck against the walkmesh before UpdateMove fails the move. _stuck
    /// only grows while the walker reports WalkmeshBlocked and the creature moved less than 1e-4 m
    /// that frame.
    /// </summary>
    private const float StuckSeconds = 1f;

    /// <summary>
    /// Not readonly: Retarget, SwitchRoute and ReaimChase all overwrite the destination while the
    /// move is running.
    /// </summary>
    private Vector3 _destination;
    private readonly bool _run;
    private readonly float _stopDistance;
    private readonly GameObject? _follow;
    /// <summary>
    /// Seconds from the first UpdateMove until a forced jump; _deadline is derived from it once and
    /// is not reset afterwards.
    /// </summary>
    private readonly float? _forceTimeout;
    /// <summary>
    /// When set, its result replaces the creature's effective run or walk speed for every piece of
    /// the walk.
    /// </summary>
    private readonly Func<GameWorld, CreatureObject, float>? _speed;
    /// <summary>
    /// Is passed to each plan step's flags, turns off mine avoidance through AvoidsMines, and is
    /// saved as bit 0x8.
    /// </summary>
    private readonly bool _walkAsFar;
    /// <summary>
    /// Makes the move test range against the followed creature before planning and while chasing,
    /// and lets PlanRange drop the range to zero.
    /// </summary>
    private readonly bool _rangeAtPlanning;

    /// <summary>
    /// Holds the route once planning is done; it stays null while _plan is still stepping.
    /// </summary>
    private PathWalker? _walker;
    /// <summary>
    /// The route search in progress; it is non-null only between BeginPlan and FinishPlan or the
    /// end of the move.
    /// </summary>
    private CreaturePathPlan? _plan;
    /// <summary>
    /// False means the next UpdateMove begins a new plan; Retarget and Replan clear it.
    /// </summary>
    private bool _planned;
    private float _stuck;
    /// <summary>
    /// An absolute world time. It is set on the first UpdateMove unless RestoredDeadline has
    /// already supplied one.
    /// </summary>
    private double? _deadline;
    /// <summary>
    /// Candidate spots for the use, talk or cast fallback search; null means no search has begun
    /// for the current plan, and BeginPlan clears it.
    /// </summary>
    private Vector3[]? _spots;
    private int _spotCount;
    private int _spotNext;
    /// <summary>
    /// The plan that fell short, put back when none of the spot plans works out.
    /// </summary>
    private CreaturePathPlan? _originalPlan;
    private Vector3 _usePoint;
    private float _useRange;
    /// <summary>
    /// A two-point segment from the creature to the cast aim; CastStopPoints uses it in place of
    /// the walker's own points.
    /// </summary>
    private Vector3[]? _castStopPath;
    /// <summary>
    /// Set by the cast search when it gives up or finds the creature already in range; the planning
    /// phase then ends the move without walking.
    /// </summary>
    private bool _castEnds;
    /// <summary>
    /// Cast spot plans started so far; CastReachAgain stops after 8.
    /// </summary>
    private int _spotPlans;
    /// <summary>
    /// The last cast spot planned to; later spots closer than CastSpotSpacing to it are skipped.
    /// </summary>
    private Vector3 _lastSpot;
    /// <summary>
    /// The bit for CastApproach in the int parameter that Save writes at index 5, next to bits 0x1,
    /// 0x4 and 0x8.
    /// </summary>
    internal const int CastApproachFlag = 0x400;
    /// <summary>
    /// These four flags make EndsUpdate true: a deadline jump, a placement after a failed plan, or
    /// range met at planning for a follow or attack walk.
    /// </summary>
    private bool _timeoutJumped;
    private bool _loggedCantMove;
    private bool _failedPlanPlaced;
    private bool _inRangeAtPlanning;

    /// <summary>
    /// 25 is 5 m squared: within this distance of the destination, a creature with an attempted
    /// attack target gets the matching step flag on each plan step.
    /// </summary>
    public const float ForceGridDistanceSquared = 25f;
    /// <summary>
    /// RetryTickFor gives no retry tick once more than this many ticks have passed since the last
    /// aborted approach.
    /// </summary>
    public const int RetryWindowTicks = 8;
    /// <summary>
    /// UpdateRetry replays at most this many 1/30 s steps before it falls back to frame-sized
    /// steps.
    /// </summary>
    public const int RetryGridTicks = 3;
    /// <summary>
    /// -1 until the first UpdateRetry call copies RetryAfterTick into it.
    /// </summary>
    private long _retryTick = -1;
    private int _retryTicks;
    /// <summary>
    /// False only until the first call after the replayed ticks; that call walks just the time
    /// between the last replayed tick and now.
    /// </summary>
    private bool _retryRest;
    private bool _begun;
    /// <summary>
    /// Seconds added to the frame's time on the frame that begins planning; Update works it out
    /// once and clears it after every UpdateMove call.
    /// </summary>
    private float _leadIn;
    /// <summary>
    /// Besides its name, UpdateMove uses this value as a 0.1 m floor for the stop distance in its
    /// early arrival test.
    /// </summary>
    public const float HoldRetrySeconds = 0.1f;
    /// <summary>
    /// Retry time walked so far. Once it reaches 0.0999 s, _retryShown stops the hold flag that
    /// SetPathMotion receives.
    /// </summary>
    private float _retryWalked;
    private bool _retryShown;
    /// <summary>
    /// The 1/30 s grid that approach stops, cast stops and creep stops are aligned to.
    /// </summary>
    public const double ApproachStopStepSeconds = 1d / 30;
    /// <summary>
    /// Time tolerance for comparing leftover walk time against zero, so float error never makes an
    /// extra empty piece.
    /// </summary>
    private const float ApproachStopSlack = 0.0001f;
    /// <summary>where the move has walked, in seconds</summary>
    private double _walkClock;
    /// <summary>
    /// Set when planning starts, so the first walk frame after it resets _walkClock and _creepAhead
    /// to zero.
    /// </summary>
    private bool _walkStarts;
    /// <summary>seconds of the next frame's walk already taken by the last step</summary>
    private float _creepAhead;
    /// <summary>
    /// A per-thread scratch list that CreepStepBumps fills and clears on each use, so blockers
    /// never carry over between calls.
    /// </summary>
    [ThreadStatic]
    private static List<CreatureObject>? _creepBlockers;
    /// <summary>
    /// 4 is 2 m squared, the longest segment that counts as a backward walk; WalksBackward compares
    /// against the same literal.
    /// </summary>
    public const float BackwardWalkDistanceSquared = 4f;
    /// <summary>
    /// A dot product below -0.707 means the travel direction is more than about 135 degrees from
    /// the facing.
    /// </summary>
    public const float BackwardWalkDot = -.707f;
    /// <summary>
    /// A backward walk ends when the floor rises or falls at least this much per 1/30 s;
    /// PlanStepDue uses the same value as a tolerance.
    /// </summary>
    public const float BackwardWalkSlopeHeight = .001f;
    public const float BackwardWalkSlopeSeconds = 1f / 30;
    /// <summary>
    /// Seconds of walk gathered into the current slope window, and the height at which that window
    /// began.
    /// </summary>
    private float _slopeSeconds;
    private float _slopeFromZ;

    /// <summary>metres around the followed creature searched for a safe spot when the chase re-aims</summary>
    public const float ChaseSafeRange = 20f;

    /// <summary>the share of the creature's distance from its target the chase aim may be off</summary>
    public const float ChaseSlackShare = .4f;

    /// <summary>
    /// The followed creature's position at the last re-aim. The chase only checks again once the
    /// creature is FollowReplan (2 m) away from it.
    /// </summary>
    private Vector3 _stored;

    /// <summary>
    /// world.MineFinds as it was when the stepped plan began, handed to the walker that FinishPlan
    /// builds.
    /// </summary>
    private int _minesKnown;

    /// <summary>
    /// A route supplied from outside; BeginPlan uses it once in place of a search and then clears
    /// it.
    /// </summary>
    private List<Vector3>? _givenPath;

    public const float PlanStepSeconds = 1f / 30;
    private float _planElapsed;
    private int _planSteps;
    /// <summary>
    /// A budget of 60 plan steps, 2 s at 1/30 s, shared by the plans toward every cast spot.
    /// </summary>
    private const int CastSearchSteps = 60;
    private int _spotSteps;
    private const float CastSpotSpacing = 2f;
    private const float CastPathSample = 1f;
    /// <summary>
    /// Arrival tolerance in metres for talk plans. The cast search also uses it to decide whether
    /// the path ends close enough to the aim.
    /// </summary>
    public const float TalkArrivalSlack = 0.25f;
    /// <summary>
    /// Each talk spot's distance from the talk target, filled alongside _spots and read when
    /// choosing whether to try the next spot.
    /// </summary>
    private float[]? _spotDistances;
    /// <summary>
    /// Set when no talk spot is worth walking to but the creature is already within reach, so the
    /// move ends where it stands.
    /// </summary>
    private bool _talkInPlace;

    /// <summary>
    /// stopDistance is the range in metres at which the walk may stop; zero or less asks for the
    /// exact point.
    /// </summary>
    public MoveAction(Vector3 destination, bool run, float stopDistance, GameObject? follow = null,
        float? forceTimeout = null, Func<GameWorld, CreatureObject, float>? speed = null,
        bool walkAsFar = false, bool rangeAtPlanning = false)
    {
        _destination = destination;
        _run = run;
        _stopDistance = stopDistance;
        _follow = follow;
        _forceTimeout = forceTimeout;
        _speed = speed;
        _walkAsFar = walkAsFar;
        _rangeAtPlanning = rangeAtPlanning;
    }

    /// <summary>
    /// Matches the node id 1 that Save writes.
    /// </summary>
    internal override int ActionId => 1;

    /// <summary>the followed object, else the invalid id</summary>
    internal override uint TargetObject => _follow?.Id ?? GameWorld.Invalid;

    public Vector3 Destination => _destination;
    internal float Range => _stopDistance;
    internal GameObject? Follow => _follow;
    /// <summary>whether the creature runs rather than walks</summary>
    internal bool Runs => _run;

    /// <summary>
    /// When set together with a followed placeable, the early stop also needs the creature in range
    /// of it, and a short plan starts the use spot search.
    /// </summary>
    internal UseProgress? UseProgress { get; init; }

    /// <summary>
    /// When set, a failed plan ends the move as Failed with no wait, and a short plan starts the
    /// talk spot search.
    /// </summary>
    internal float? TalkReach { get; init; }

    /// <summary>set when none of a talk leg's approach spots could be reached</summary>
    public bool TalkUnreachable { get; private set; }

    internal bool CastApproach { get; init; }

    /// <summary>
    /// When set, a plan that doesn't come in range starts the cast spot search.
    /// </summary>
    internal CastReach? CastReach { get; init; }

    /// <summary>
    /// Dereferences _walker when no cast stop path is set, so it is only read while a walker
    /// exists.
    /// </summary>
    private IReadOnlyList<Vector3> CastStopPoints =>
        _castStopPath ?? _walker!.Points;

    public bool Failed { get; private set; }

    /// <summary>the path-request flags this step's plan used</summary>
    internal PathRequestFlags StepFlags { get; private set; }
    public double? Deadline => _deadline;

    /// <summary>
    /// Sets _deadline directly, so the ??= in UpdateMove keeps the restored time and does not start
    /// a new timeout.
    /// </summary>
    internal double? RestoredDeadline { init => _deadline = value; }

    /// <summary>
    /// Builds the saved node with the destination, area, followed object, flags, range, timeout and
    /// deadline. Slots 7, 9 and 10 are copied unchanged from the previous save, or written as zero.
    /// </summary>
    internal override SavedAction Save(GameWorld world)
    {
        var previous = Saved;
        // The timeout is saved as "timed" only while it has not started. Once a deadline exists,
        // that deadline goes out as game hours and quarters instead.
        var timed = _forceTimeout != null && _deadline == null;
        // Keeps the previously saved bits and rewrites only the four it owns. For example, a
        // previous 0x13 with run off and timed on gives 0x13 & ~0x40D = 0x12, then 0x16.
        var parameter = (previous?.Int(5, 0) ?? 0) & ~(CastApproachFlag | 0x8 | 0x4 | 0x1)
            | (_run ? 1 : 0)
            | (timed ? 0x4 : 0) | (_walkAsFar ? 0x8 : 0) | (CastApproach ? CastApproachFlag : 0);
        // The deadline in seconds is turned into whole milliseconds for the module clock; without
        // a deadline both parts are zero.
        var (gameHours, gameQuarters) = _deadline != null
            ? world.ModuleClock.Now((long)Math.Round(_deadline.Value * 1000))
            : (0L, 0L);
        return Node(1,
            ActionParameter.Float(_destination.X), ActionParameter.Float(_destination.Y),
            ActionParameter.Float(_destination.Z),
            ActionParameter.Object(world.Area?.Id ?? GameWorld.Invalid),
            ActionParameter.Object(_follow?.Id ?? previous?.Object(4, GameWorld.Invalid) ?? GameWorld.Invalid),
            ActionParameter.Int(parameter),
            ActionParameter.Float(_stopDistance),
            ActionParameter.Int(previous?.Int(7, 0) ?? 0),
            ActionParameter.Float(timed ? _forceTimeout!.Value : previous?.Float(8, 0f) ?? 0),
            ActionParameter.Float(previous?.Float(9, 0f) ?? 0),
            ActionParameter.Float(previous?.Float(10, 0f) ?? 0),
            ActionParameter.Int((int)gameHours), ActionParameter.Int((int)gameQuarters));
    }

    /// <summary>
    /// Clears the given path, the walker and the stuck timer, and marks the move unplanned, so the
    /// next UpdateMove plans from scratch toward the new point.
    /// </summary>
    public void Retarget(Vector3 to)
    {
        _destination = to;
        _givenPath = null;
        _planned = false;
        _walker = null;
        _stuck = 0;
    }

    /// <summary>retarget onto a path the world has found</summary>
    internal void Retarget(Vector3 to, List<Vector3> path)
    {
        // Retarget clears _givenPath, so the path must be set after that call for BeginPlan to
        // walk it.
        Retarget(to);
        _givenPath = path;
    }

    /// <summary>whether a plan is still running</summary>
    internal bool Planning => _plan != null;

    /// <summary>whether a walk toward this move's destination is under way</summary>
    internal bool Walking => _planned && _plan == null && _walker is { Finished: false };

    /// <summary>
    /// Swaps in a new route at once without a search. _planned is left as it is, so the walk goes
    /// on next frame along the new path.
    /// </summary>
    internal void SwitchRoute(GameWorld world, CreatureObject creature, Vector3 to, List<Vector3> path)
    {
        _destination = to;
        creature.BeginPathRequest(to);
        _walker = new PathWalker(creature.Position, path)
        {
            MinesKnown = world.MineFinds, KeepsRoute = !AvoidsMines,
        };
        _stuck = 0;
        creature.LastBumped = null;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so range at planning counts only for follow-run or
    /// attack-approach moves.
    /// </summary>
    public override bool EndsUpdate =>
        _timeoutJumped || _failedPlanPlaced || (FollowRun || AttackApproach) && _inRangeAtPlanning;

    internal bool InRangeAtPlanning => _inRangeAtPlanning;

    internal Vector3? RangeFrom { get; init; }

    /// <summary>
    /// Always returns true, ending this move. A talk move fails outright. Otherwise a wait is
    /// queued in front, and a timed move is placed on its destination rather than failed.
    /// </summary>
    private bool PlanFailed(GameWorld world, CreatureObject creature)
    {
        creature.Motion = CreatureMotion.Idle;
        if (TalkReach != null)
        {
            Failed = true;
            return true;
        }
        var wait = FailedPlanWait(world.Random.Next(100));
        if (world.Trace)
            world.Log($"{creature}: path find failed, waiting {wait:0.00} s");
        // The wait joins this action's group when it has one, and otherwise the last group.
        creature.Actions.AddFirst(new WaitAction(wait) { GroupRequest = GroupId >= 0 ? GroupId : ActionQueue.JoinLastGroup });
        if (_deadline != null)
        {
            if (world.Trace)
                world.Log($"{creature}: path find failed, forced move set onto ({_destination.X:0.00}, {_destination.Y:0.00})");
            creature.Position = _destination;
            creature.Placed();
            _failedPlanPlaced = true;
            return true;
        }
        Failed = true;
        return true;
    }

    /// <summary>
    /// Seconds to wait after a failed plan: a roll of 0 gives 2 s and a roll of 50 gives 3 s.
    /// </summary>
    public static float FailedPlanWait(int roll) => roll / 50f + 2f;

    /// <summary>
    /// Retargets onto the same destination, so the route is thrown away and planned again next
    /// frame.
    /// </summary>
    internal override void DropPath()
    {
        if (Escort is { } escort)
            EscortFollowing.DropPath(escort);
        Retarget(_destination);
    }

    internal EscortState? Escort { get; set; }

    /// <summary>
    /// An escort step that returns a result decides the frame by itself; otherwise the move
    /// advances by its normal or retry step.
    /// </summary>
    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        if (Escort is { } escort && world.Escorts.Step(creature, this, escort, dt) is { } stepped)
            return stepped;
        if (!_begun)
        {
            _begun = true;
            // The lead-in applies only to a move that starts at a timed end, outside retries and
            // follow runs.
            _leadIn = StartsAtTimedEnd && RetryAfterTick == null && !FollowRun
                ? LeadIn(StartTime, world.Time, dt) : 0;
        }
        var moving = RetryAfterTick == null ? UpdateMove(world, creature, dt)
            : UpdateRetry(world, creature, dt);
        // Cleared after every call, so only the frame that begins planning can use the lead-in.
        _leadIn = 0;
        if (!moving) return false;
        // UpdateRetry may already have set EndTick to a replayed tick; otherwise it is the tick of
        // the current time.
        EndTick ??= ReferenceFrameGrid.TicksSince(0, world.Time);
        // Records an aborted or occupied ending so that RetryTickFor can start the next approach
        // at the matching tick; any other ending clears the record.
        if (AttackApproach || FollowRun)
            creature.LastApproachAbort = Aborted || FollowRun && Occupied
                ? (EndTick.Value, world.Time, _walker?.HostileBlocker) : null;
        creature.ResetPathRequest();
        return true;
    }

    internal long? RetryAfterTick { get; init; }

    internal bool AttackApproach { get; init; }

    internal override bool EndsAhead => true;

    internal bool HoldsReady { get; init; }

    /// <summary>
    /// Attack legs always run and always check range at planning; ranged legs also make cast
    /// approaches.
    /// </summary>
    internal static MoveAction AttackLeg(Vector3 aim, float leg, GameObject target,
        bool ranged, int group, bool holdsReady = false, CastReach? reach = null) =>
        new(aim, true, leg, target, rangeAtPlanning: true)
        {
            GroupRequest = group, AttackApproach = true, CastApproach = ranged, HoldsReady = holdsReady,
            CastReach = reach,
        };

    /// <summary>whether the walk keeps up with its target</summary>
    internal bool FollowRun { get; init; }

    /// <summary>
    /// Returns null when no abort is recorded or more than 8 ticks have passed since it. An abort
    /// recorded at the same world time gives its own end tick; a later one gives the current tick,
    /// for example 105 when the abort ended at tick 100.
    /// </summary>
    internal static long? RetryTickFor(GameWorld world, CreatureObject creature)
    {
        var now = ReferenceFrameGrid.TicksSince(0, world.Time);
        if (creature.LastApproachAbort is not (var lastEnd, var time, _)
            || now - lastEnd > RetryWindowTicks)
            return null;
        return time == world.Time ? lastEnd : now;
    }

    public bool Aborted { get; private set; }

    /// <summary>the world time the walk's aborted step began at (NaN while none)</summary>
    internal double AbortedAt { get; private set; } = double.NaN;
    /// <summary>whether the walk stopped on a creature at the destination</summary>
    internal bool Occupied { get; private set; }

    internal long? EndTick { get; private set; }

    /// <summary>
    /// Seconds(1) less the gap between the start time and the previous frame's time, now minus dt.
    /// </summary>
    internal static float LeadIn(double start, double now, float dt) =>
        (float)(ReferenceFrameGrid.Seconds(1) - (start - (now - dt)));

    /// <summary>
    /// Replays missed ticks at 1/30 s each from RetryAfterTick, up to RetryGridTicks, while they
    /// lag the current tick; the first replay that ends the move sets EndTick. Dividing by 30
    /// treats a tick as 1/30 s.
    /// </summary>
    private bool UpdateRetry(GameWorld world, CreatureObject creature, float dt)
    {
        if (_retryTick < 0) _retryTick = RetryAfterTick!.Value;
        var currentTick = ReferenceFrameGrid.TicksSince(0, world.Time);
        while (_retryTicks < RetryGridTicks && _retryTick < currentTick)
        {
            _retryTick++;
            _retryTicks++;
            // 0.03333333 is one 1/30 s tick; a replay that doesn't end the move moves on to the
            // next tick.
            if (!UpdateMove(world, creature, 0.03333333f)) continue;
            EndTick = _retryTick;
            return true;
        }
        // Until three ticks have been replayed, the frame only catches up and doesn't walk real
        // time.
        if (_retryTicks < RetryGridTicks) return false;
        // The first real step walks from the last replayed tick's time up to now, capped at dt;
        // later steps walk the whole frame.
        var rest = _retryRest ? dt : (float)Math.Min(dt, world.Time - _retryTick / 30.0);
        _retryRest = true;
        return rest > 0 && UpdateMove(world, creature, rest);
    }

    /// <summary>
    /// Returns true when the move has ended, whether by arrival, failure, jump or range. The checks
    /// run in a fixed order: chase re-aim, deadline, door or trigger arrival, mobility, early
    /// arrival, planning, then walking.
    /// </summary>
    private bool UpdateMove(GameWorld world, CreatureObject creature, float dt)
    {
        creature.TakeMovementElapsed(dt);
        // The deadline starts on the first call and stays fixed for the life of the move.
        if (_forceTimeout is { } timeout)
            _deadline ??= world.Time + timeout;
        var resumed = false;

        // Checks the chase again only after planning and once the followed creature has moved at
        // least 2 m since the last re-aim.
        if (_planned && _follow is CreatureObject chased && !chased.Destroyed
            && Vector3.DistanceSquared(_stored, chased.Position) >= FollowReplan * FollowReplan)
        {
            resumed = true;
            var aim = _destination;
            ReaimChase(world, creature, chased);
            // A changed aim means a new plan next frame; an unchanged aim may still end the move
            // if range at planning is already met.
            if (_destination != aim)
            {
                ChaseReaims++;
                Replan();
            }
            else
            {
                if (_rangeAtPlanning && InRangeAtPlanningTest(world, creature, chased))
                {
                    if (world.TraceMoveTag is { } mt && creature.Tag.Equals(mt, StringComparison.OrdinalIgnoreCase))
                        world.Log($"move: {creature} t {world.Time:0.000} chase check: in range of {chased}, done");
                    creature.Motion = CreatureMotion.Idle;
                    _inRangeAtPlanning = true;
                    return true;
                }
                ChaseResumes++;
                if (world.TraceMoveTag is { } mt2 && creature.Tag.Equals(mt2, StringComparison.OrdinalIgnoreCase))
                    world.Log($"move: {creature} t {world.Time:0.000} chase check: {chased} moved "
                        + $"{FollowReplan:0} m, the walk resumes its path (factor {creature.SpeedFactor:0.000})");
            }
        }

        // A frame that re-checked the chase counts as not walking, so the deadline jump below can
        // fire on it.
        var walking = _planned && _plan == null && _walker is { Finished: false } && !resumed;
        // Once past the deadline, the creature jumps unless a walk is under way that the client
        // knows of.
        if (_deadline is { } deadline && world.Time >= deadline && (!walking || !world.ClientKnows(creature)))
        {
            // The jump goes to the followed object while it exists, and otherwise to the
            // destination.
            var target = _follow != null && !_follow.Destroyed ? _follow.Position : _destination;
            if (world.Trace)
                world.Log($"{creature}: Force Timeout, jumping to {target}");
            _timeoutJumped = JumpAction.Jump(world, creature, target, null, TimeoutJumpRange, true);
            creature.Motion = CreatureMotion.Idle;
            return true;
        }

        // A door or trigger target may complete its arrival before any walking happens.
        if (_follow is DoorObject or TriggerObject
            && world.MoveArrival(creature, _follow, false) == GameWorld.ObjectArrival.Complete)
            return true;
        // An immobile creature fails the move, while one that merely can't move waits without
        // ending it, and logs that only once.
        if (creature.Immobile)
        {
            creature.Motion = CreatureMotion.Idle;
            Failed = true;
            return true;
        }
        if (!creature.CanMove)
        {
            creature.Motion = CreatureMotion.Idle;
            if (world.Trace && !_loggedCantMove)
            {
                _loggedCantMove = true;
                world.Log($"[trace] {world.Time:0.000}s {creature}: move to ({_destination.X:0.00}, {_destination.Y:0.00}) waits: can't move (AI mask {creature.AiMask:x})");
            }
            return false;
        }

        // Already within 0.1 m of a fixed point before planning: the creature snaps onto it, at
        // the floor's height when the spot is safe, and the move ends.
        if (!_planned && _follow == null && Vector3.DistanceSquared(creature.Position, _destination) < 0.01f)
        {
            if (world.SafeForTarget(creature, _destination, out var floor))
                creature.Position = _destination with { Z = floor };
            creature.Motion = CreatureMotion.Idle;
            return true;
        }

        if (!_planned)
            creature.LastMoveTarget = _follow;
        // The early stop measures from the followed creature's current position, or else from the
        // destination.
        var from = _follow is CreatureObject && !_follow.Destroyed ? _follow.Position : _destination;
        // An exact-point walk already under way skips the early stop, so it finishes along its
        // path instead of halting 0.1 m short.
        var arrived = _planned && _follow is null && _stopDistance <= 0 && _walker is { Finished: false };
        // Stops on flat distance within max(stopDistance, 0.1 m); a stop distance of 0 still ends
        // 0.1 m from the point. Range-at-planning and cast moves use their own tests instead.
        if (!_rangeAtPlanning && !arrived && !CastApproach
            && Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(from))
                <= MathF.Max(_stopDistance, HoldRetrySeconds)
            && (UseProgress == null || _follow is not PlaceableObject p || world.InRangeOfObject(creature, p, 0)))
        {
            creature.Motion = CreatureMotion.Idle;
            return true;
        }

        var walkDt = dt;
        if (!_planned)
        {
            // Before planning, the chase aim is updated and range at planning may end the move
            // with no route at all.
            if (_follow is CreatureObject chasedAtFind && !chasedAtFind.Destroyed)
            {
                ReaimChase(world, creature, chasedAtFind);
                if (_rangeAtPlanning && InRangeAtPlanningTest(world, creature, chasedAtFind))
                {
                    creature.Motion = CreatureMotion.Idle;
                    _inRangeAtPlanning = true;
                    return true;
                }
            }
            if (creature.ResumesStoppedRequest(_destination))
            {
                if (world.Trace || world.TraceFollowers)
                    world.Log($"{creature}: t {world.Time:0.000} move to ({_destination.X:0.00}, {_destination.Y:0.00}) resumed after a jump: done at once");
                creature.Motion = CreatureMotion.Idle;
                return true;
            }
            if (WaitsForOpeningDoor(world, creature))
            {
                creature.Motion = CreatureMotion.Idle;
                return false;
            }
            // From here on the move counts as planned; BeginPlan either builds a walker right away
            // or starts a stepped search.
            creature.BeginPathRequest(_destination);
            _walkStarts = true;
            creature.LatchPathRun(_run);
            _planned = true;
            _walker = null;
            _slopeSeconds = 0;
            // The lead-in lengthens or shortens the first frame's walk time, which is never
            // allowed to go below zero.
            walkDt = MathF.Max(0, dt + _leadIn);
            using (Pelbenia.Core.Diagnostics.Profiler.Scope("MoveAction.BeginPlan"))
                BeginPlan(world, creature);
            // Neither a search nor a walker means BeginPlan could not route at all.
            if (_plan == null && _walker == null)
                return PlanFailed(world, creature);
        }
        // A search step falls due at the start of each 1/30 s of elapsed time. After 0.05 s two
        // steps are due, since PlanStepDue(0, .05) and PlanStepDue(1, .05) hold but PlanStepDue(2,
        // .05) does not.
        if (_plan != null)
        {
            _planElapsed += walkDt;
            var status = PathStatus.InProgress;
            while (PlanStepDue(_planSteps, _planElapsed))
            {
                // The flags are set again before every step, because the distance to the
                // destination and the join planning can change between steps.
                _plan.Request.SetStepFlags(_walkAsFar, creature.AttemptedAttackTarget != null
                    && Vector3.DistanceSquared(creature.Position, _destination) < ForceGridDistanceSquared,
                    creature.IgnoreCrePath || creature.JoinApproach?.Planning == JoinPlanning.ThroughCreatures);
                StepFlags = _plan.Request.Flags;
                using (Pelbenia.Core.Diagnostics.Profiler.Scope("MoveAction.PlanStep"))
                    status = _plan.Step();
                _planSteps++;
                // A plan that starts slowly drops the creature's pending speed after its first
                // step, unless this move keeps its speed.
                if (_planSteps == 1 && _plan.SlowStart && !KeepsSpeedOnPlan)
                    PathWalker.DropForPendingPlan(world, creature);
                if (status != PathStatus.InProgress)
                    break;
            }
            var searchSpent = CastReach != null && _spots != null && _spotSteps + _planSteps >= CastSearchSteps;
            // An unfinished search within budget waits for the next frame. Otherwise each reach
            // check may replace _plan with a spot plan and keep waiting; for that reason the
            // checks only run once the search has stopped or used up its budget.
            if (status == PathStatus.InProgress && !searchSpent
                || UseProgress != null && _follow is PlaceableObject use && ReachAgain(world, creature, use)
                || TalkReach is { } reach && _follow is CreatureObject talkTarget
                    && TalkReachAgain(world, creature, talkTarget, reach)
                || CastReach is { } castReach && CastReachAgain(world, creature, castReach))
            {
                creature.KeepPathClipWhilePlanning();
                return false;
            }
            // The walk gets the time left after the last search step. For example, 0.05 s elapsed
            // with 2 steps leaves 0.05 - 1/30 ≈ 0.0167 s.
            walkDt = Math.Clamp(_planElapsed - (_planSteps - 1) * PlanStepSeconds, 0, walkDt);
            // dt shrinks as well, so that SetPathMotion and the stuck timer see the same time as
            // the walk.
            dt = MathF.Min(dt, walkDt);
            // The spot searches may settle the move without a walk: the talk was dropped, the talk
            // happens in place, or the cast ended.
            if (TalkUnreachable || _talkInPlace || _castEnds)
            {
                _plan = null;
                _walker = null;
                creature.Motion = CreatureMotion.Idle;
                Failed = TalkUnreachable;
                return true;
            }
            if (ReplansJoinThroughCreatures(world, creature))
            {
                creature.KeepPathClipWhilePlanning();
                return false;
            }
            // FinishPlan clears _plan and builds the walker from the finished search's points.
            FinishPlan(creature);
            if (_walker == null)
                return PlanFailed(world, creature);
            // A follow run whose plan has just finished shows its path motion this frame and only
            // starts walking on the next one.
            if (FollowRun && RetryAfterTick == null && !_walker.Finished)
            {
                creature.SetPathMotion(creature.PathStepRuns, _walker.PlanarRemainingLength(creature.Position), 0, false, false, -1f);
                return false;
            }
        }
        if (_walker == null || _walker.Finished)
        {
            creature.Motion = CreatureMotion.Idle;
            return true;
        }

        // Run or walk comes from the creature's latched path state rather than _run.
        var run = creature.PathStepRuns;
        var speed = _speed?.Invoke(world, creature)
            ?? (run ? creature.EffectiveRunSpeed : creature.EffectiveWalkSpeed);
        var before = creature.Position;
        // The approach radius stop applies only when following an object without a use in
        // progress.
        var animated = UseProgress == null && _follow != null;

        var walkAt = walkDt;
        if (_walkStarts)
        {
            _walkClock = 0;
            _creepAhead = 0;
        }
        _walkStarts = false;
        // The last piece ran past its frame, so that much time is taken from this frame's walk. If
        // it covers the whole frame, the rest carries over and only the motion is shown.
        if (_creepAhead > 0)
        {
            walkAt -= _creepAhead;
            _creepAhead = 0;
            if (walkAt <= ApproachStopSlack)
            {
                _creepAhead = -walkAt;
                creature.KeepPathMotionShown();
                return false;
            }
        }
        // displayAt is the walk clock at the start of this frame, and the grid checks below read
        // it.
        var displayAt = _walkClock;
        _walkClock += walkAt;
        var backward = false;
        var blocked = GameWorld.ObjectArrival.None;
        float renderWalked = 0, renderTotal = 0;
        PathStep result;
        // Walks the frame in pieces that end on 1/30 s boundaries wherever a stop check needs one;
        // the stop checks themselves only run while the clock sits on the grid.
        do
        {
            var onGrid = OnApproachStopGrid(displayAt);
            if (animated && onGrid && AtTargetApproach(world, creature, _follow!))
            {
                if (world.TraceMoveTag is { } ma && creature.Tag.Equals(ma, StringComparison.OrdinalIgnoreCase))
                    world.Log($"move: {creature} t {world.Time:0.000} at ({creature.Position.X:0.000}, {creature.Position.Y:0.000}) within the approach radius of {_follow}: done");
                creature.Motion = CreatureMotion.Idle;
                return true;
            }
            if (CastApproach && onGrid && world.CastApproachStop(creature, _follow, _stopDistance, CastStopPoints))
            {
                if (world.TraceMoveTag is { } mc && creature.Tag.Equals(mc, StringComparison.OrdinalIgnoreCase))
                    world.Log($"move: {creature} t {world.Time:0.000} at ({creature.Position.X:0.000}, {creature.Position.Y:0.000}) within range {_stopDistance:0.00} with a clear line: done");
                creature.Motion = CreatureMotion.Idle;
                return true;
            }
            var piece = animated ? ApproachStopPiece(world, creature, _follow!, displayAt, walkAt, speed) : walkAt;
            if (CastApproach)
                piece = MathF.Min(piece, CastStopPiece(world, creature, displayAt, walkAt, speed));
            if (AttackApproach)
            {
                // When the next 1/30 s step would hit a blocker, a full 1/30 s piece is walked
                // even past the frame's time; the overshoot becomes _creepAhead.
                if (onGrid && CreepStepBumps(world, creature, speed))
                    piece = PlanStepSeconds;
                else
                    piece = MathF.Min(piece, CreepPiece(world, creature, displayAt, walkAt, speed));
            }

            var position = creature.Position;
            using (Pelbenia.Core.Diagnostics.Profiler.Scope("MoveAction.Walk"))
            {
                // A regroup walk uses the larger of the eased and uneased reference distances, and
                // a zero-length piece skips both.
                var metres = piece > 1e-6f ? _walker.ReferenceDistance(creature, creature.Position, speed) : 0;
                if (Regroup && piece > 1e-6f)
                    metres = MathF.Max(metres, _walker.UneasedReferenceDistance(creature.Position, speed));
                var frameMetres = _walker.FrameDistance(creature, creature.Position, speed, piece);
                result = _walker.Step(world, creature, creature.Position, frameMetres, _follow, metres, Regroup);
            }
            creature.Position = result.Position;
            // Flat metres and seconds walked are summed so that SetPathMotion can be given their
            // ratio.
            renderWalked += Vector2.Distance(GameGeometry.Flat(position), GameGeometry.Flat(result.Position));
            renderTotal += piece;
            backward = false;
            if (result.Direction != Vector2.Zero)
            {
                // Only a walking creature outside a cutscene clip can walk backward.
                backward = !run && !creature.PlayingCutsceneClip
                    && WalksBackward(_walker.Points, position, creature.Facing, result.Direction);
                if (backward && EndsBackwardOnSlope(position.Z, result.Position.Z, piece))
                {
                    backward = false;
                    if (world.TraceMoveTag is { } mz && creature.Tag.Equals(mz, StringComparison.OrdinalIgnoreCase))
                        world.Log($"move: {creature} t {world.Time:0.000} at ({result.Position.X:0.000}, {result.Position.Y:0.000}, {result.Position.Z:0.000}) the floor's slope ends the walk backwards");
                }
                else if (!backward) _slopeSeconds = 0;
                // A backward walk sets the facing opposite to travel: with facing f pointing along
                // (-sin f, cos f), atan2(x, -y) points it along -direction.
                creature.Facing = backward ? MathF.Atan2(result.Direction.X, -result.Direction.Y)
                    : GameGeometry.FacingOf(result.Direction);
            }
            if (world.TraceMoveTag is { } mv && creature.Tag.Equals(mv, StringComparison.OrdinalIgnoreCase))
                world.Log($"move: {creature} t {world.Time:0.000} ({position.X:0.000}, {position.Y:0.000}) -> "
                    + $"({result.Position.X:0.000}, {result.Position.Y:0.000}) {result.Status} point {_walker.Index}/{_walker.Points.Count - 1} bumps {_walker.Bumps}"
                    + (piece < walkAt ? $" (to the 1/30 s reference step at {displayAt + piece:0.000} s)" : "")
                    + (RetryAfterTick == null ? ""
                        : _retryTicks <= RetryGridTicks && !_retryRest ? $" retry tick {_retryTick}" : " retry"));
            // A door or trigger target is checked after each piece. Blocked stops the loop and
            // skips SetPathMotion; Complete ends the move.
            blocked = _follow is DoorObject or TriggerObject
                ? world.MoveArrival(creature, _follow, true) : GameWorld.ObjectArrival.None;
            if (blocked == GameWorld.ObjectArrival.Complete)
                return true;
            if (result.Status is PathStepStatus.Arrived or PathStepStatus.DestinationOccupied
                    or PathStepStatus.Aborted)
            {
                Aborted = result.Status == PathStepStatus.Aborted;
                if (Aborted)
                {
                    // The aborted step is dated from the start of the time this frame had left for
                    // walking.
                    AbortedAt = world.Time - walkAt;
                    if (world.Trace)
                        world.Log($"[trace] {creature}: walk aborted, its step from t {AbortedAt.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}");
                }
                Occupied = result.Status == PathStepStatus.DestinationOccupied;
                // A join leg that ended on a creature while planning through creatures goes back
                // to planning with creatures.
                if (Occupied && creature.JoinApproach is { Planning: JoinPlanning.ThroughCreatures } leg)
                {
                    leg.Planning = JoinPlanning.WithCreaturesAgain;
                    if (world.Trace)
                        world.Log($"[trace] {world.Time:0.000}s {creature}: its join leg ended on a creature at its end point: its legs plan with creatures again");
                }
                // A final piece that ran past the frame moves the end time later by the overshoot.
                if (piece > walkAt + ApproachStopSlack)
                    EndTime = world.Time + (piece - walkAt);
                creature.Motion = CreatureMotion.Idle;
                return true;
            }
            displayAt += piece;
            walkAt -= piece;
            // A piece longer than the time left, from a creep bump, is stored as time already
            // walked, and the clock is set to the piece's end.
            if (walkAt < 0)
            {
                _creepAhead = -walkAt;
                _walkClock = displayAt;
            }
        } while (!(walkAt <= ApproachStopSlack) && blocked != GameWorld.ObjectArrival.Blocked);

        // Attack and follow runs that are retrying hold their motion until 0.0999 s of retry time
        // has been walked.
        var retrying = RetryAfterTick != null || HoldsReady;
        if (retrying && !_retryShown)
        {
            _retryWalked += dt;
            _retryShown = _retryWalked >= 0.0999f;
        }
        if (blocked != GameWorld.ObjectArrival.Blocked)
            creature.SetPathMotion(run, _walker.PlanarRemainingLength(creature.Position), dt, backward,
                (AttackApproach || FollowRun) && retrying && !_retryShown,
                renderTotal > ApproachStopSlack ? renderWalked / renderTotal : -1f);
        // The stuck timer only builds up across consecutive frames of being blocked without
        // moving; any movement resets it to zero.
        _stuck = result.Status == PathStepStatus.WalkmeshBlocked
            && Vector3.DistanceSquared(before, creature.Position) < 1e-8f
            ? _stuck + dt : 0;
        if (_stuck > StuckSeconds)
        {
            creature.Motion = CreatureMotion.Idle;
            Failed = true;
            return true;
        }
        return false;
    }

    /// <summary>whether the creature stands within the target's approach radius</summary>
    internal static bool AtTargetApproach(GameWorld world, CreatureObject creature, GameObject target)
    {
        // Needs a live target in the creature's area; the approach point and radius come from the
        // world.
        if (target == null || target.Destroyed || target.AreaId != creature.AreaId) return false;
        var (point, radius) = world.ApproachPoint(creature, target, false);
        return Vector3.DistanceSquared(creature.Position, point) <= radius * radius;
    }

    /// <summary>whether the next step meets a blocking creature or object</summary>
    private bool CreepStepBumps(GameWorld world, CreatureObject creature, float metres)
    {
        if (_walker == null) return false;
        // metres is a speed here, so step is the distance covered in one 1/30 s step.
        var step = metres * PlanStepSeconds;
        var nearCreature = NearCreature(world, creature, step);
        var nearObject = NearObject(world, creature, step);
        if (!nearCreature && !nearObject) return false;
        var blockers = _creepBlockers ??= [];
        // Creatures are collected only when one is near; the walkmesh is passed only when an
        // object is near.
        if (nearCreature) CreatureCollision.Blockers(world, creature, blockers);
        var hit = _walker.BlockerOnStep(nearObject ? world.Walkmesh : null, creature, creature.Position, metres, PlanStepSeconds, blockers);
        blockers.Clear();
        return hit;
    }

    /// <summary>whether an object's footprint lies within reach</summary>
    private static bool NearObject(GameWorld world, CreatureObject creature, float reach)
    {
        // The search radius adds the creature's personal space and 0.05 m to the reach.
        var walkmesh = world.Walkmesh;
        return walkmesh != null && walkmesh.AnyObjectNear(
            GameGeometry.Flat(creature.Position), reach + creature.PersonalSpace + .05f);
    }

    /// <summary>cuts a frame's walk at the next 1/30 s boundary when a creature or object is near</summary>
    private static float CreepPiece(GameWorld world, CreatureObject creature, double start,
        float remaining, float metres)
    {
        // piece is the time to the next 1/30 s boundary. From start 0.05 that is floor(0.0501 ×
        // 30) + 1 = 2 grid steps, 0.0667 - 0.05 ≈ 0.0167 s. The frame is only cut when a creature
        // or object lies within this frame's travel plus one more step.
        if (remaining <= .0002f) return remaining;
        var piece = (float)((Math.Floor((start + .0001f) / ApproachStopStepSeconds) + 1)
            * ApproachStopStepSeconds - start);
        if (piece >= remaining - .0001f) return remaining;
        var step = metres * (remaining + PlanStepSeconds);
        if (!NearCreature(world, creature, step) && !NearObject(world, creature, step))
            return remaining;
        return piece;
    }

    /// <summary>whether another blocking creature is close enough to collide within reach</summary>
    private static bool NearCreature(GameWorld world, CreatureObject creature, float reach)
    {
        // Counts only creatures in the same area that CreatureCollision says block, within reach
        // plus their contact distance.
        var from = GameGeometry.Flat(creature.Position);
        foreach (var o in world.Objects)
            if (o is CreatureObject other && o != creature && other.AreaId == creature.AreaId
                && CreatureCollision.Blocks(world, other)
                && Vector2.DistanceSquared(from, GameGeometry.Flat(other.Position))
                    < (reach + CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other))
                    * (reach + CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other)))
                return true;
        return false;
    }

    /// <summary>whether a walk's clock stands on the 1/30 s grid</summary>
    private static bool OnApproachStopGrid(double clock)
    {
        // On the grid means within 0.0001 s of a multiple of 1/30 s; a clock of 0.1 is 3 steps and
        // so is on it.
        var grids = clock / ApproachStopStepSeconds;
        return Math.Abs(grids - Math.Round(grids)) * ApproachStopStepSeconds <= .0001f;
    }

    /// <summary>cuts a frame's walk at the next 1/30 s boundary when the target's approach radius comes within reach</summary>
    private static float ApproachStopPiece(GameWorld world, CreatureObject creature, GameObject target,
        double start, float remaining, float metres)
    {
        // Cuts at the next boundary only if the frame's travel could bring the creature within the
        // approach radius; a target that is gone or in another area never cuts.
        if (remaining <= .0002f) return remaining;
        if (target.Destroyed || target.AreaId != creature.AreaId) return remaining;
        var piece = (float)((Math.Floor((start + .0001f) / ApproachStopStepSeconds) + 1) * ApproachStopStepSeconds - start);
        if (piece >= remaining - .0001f) return remaining;
        var (point, radius) = world.ApproachPoint(creature, target, false);
        if (Vector3.Distance(creature.Position, point) - metres * remaining <= radius) return piece;
        return remaining;
    }

    /// <summary>cuts a frame's walk at the next 1/30 s boundary when the cast range comes within reach</summary>
    private float CastStopPiece(GameWorld world, CreatureObject creature, double start, float remaining, float metres)
    {
        // Cuts when this frame's travel could bring the creature within range of the followed
        // target's approach point, or of the last stop point, flat.
        if (remaining <= .0002f) return remaining;
        var piece = (float)((Math.Floor((start + .0001f) / ApproachStopStepSeconds) + 1) * ApproachStopStepSeconds - start);
        if (piece >= remaining - .0001f) return remaining;
        var reach = _stopDistance + metres * remaining;
        if (_follow is { Destroyed: false } target && target.AreaId == creature.AreaId
            && Vector3.Distance(creature.Position, world.ApproachPoint(creature, target, false).Item1) <= reach)
            return piece;
        if (_walker?.Points is { Count: >= 2 })
        {
            var stopPoints = CastStopPoints;
            if (Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(stopPoints[^1])) <= reach)
                return piece;
        }
        return remaining;
    }

    /// <summary>a walk of a single short segment whose direction points behind the creature's facing</summary>
    public static bool WalksBackward(IReadOnlyList<Vector3> points, Vector3 before, float facing, Vector2 direction)
    {
        // Only a two-point path whose end is within 2 m of the start counts. The dot product with
        // the facing vector (-sin f, cos f) must also be below -0.707.
        if (points.Count != 2) return false;
        var end = points[1];
        var dx = end.X - before.X;
        var dy = end.Y - before.Y;
        if (dx * dx + dy * dy > 4) return false;
        return direction.X * -MathF.Sin(facing) + direction.Y * MathF.Cos(facing) < BackwardWalkDot;
    }

    /// <summary>whether the climb over the last interval ends a backward walk</summary>
    private bool EndsBackwardOnSlope(float fromZ, float toZ, float dt)
    {
        // Gathers pieces into windows of at least about 1/30 s, from the first piece's height, and
        // tests the whole window's climb at once; the window then restarts.
        if (dt <= 0) return false;
        if (_slopeSeconds <= 0) _slopeFromZ = fromZ;
        _slopeSeconds += dt;
        if (_slopeSeconds < 0.033323336f) return false;
        var slopes = SlopeEndsBackwardWalk(toZ - _slopeFromZ, _slopeSeconds);
        _slopeSeconds = 0;
        return slopes;
    }

    /// <summary>
    /// The climb rate must reach 0.001 m per 1/30 s, i.e. 0.03 m/s; for example, a 0.001 m rise
    /// over 1/30 s ends the backward walk.
    /// </summary>
    public static bool SlopeEndsBackwardWalk(float dz, float seconds) =>
        MathF.Abs(dz) * PlanStepSeconds >= BackwardWalkSlopeHeight * seconds;

    private bool InRangeAtPlanningTest(GameWorld world, CreatureObject creature, CreatureObject target)
    {
        // Without RangeFrom, the target's approach radius is taken off the range. With RangeFrom,
        // reach is measured from that point, but only in the target's area.
        if (RangeFrom is not { } from)
            return world.InRangeOfObject(creature, target,
                _stopDistance - world.ApproachPoint(creature, target, false).Item2);
        return target.AreaId == creature.AreaId
            && world.InReachOf(creature.Position, from, _stopDistance);
    }

    private void Replan()
    {
        _planned = false;          // next frame plans a fresh route to the (now updated) destination
    }

    /// <summary>times the followed creature moved and the walk carried on with its path</summary>
    internal int ChaseResumes { get; private set; }

    /// <summary>times a moved target put the walk onto a new spot</summary>
    internal int ChaseReaims { get; private set; }

    /// <summary>re-aims the walk onto a safe spot near the followed creature when its aim is too far off</summary>
    private void ReaimChase(GameWorld world, CreatureObject creature, CreatureObject target)
    {
        // Re-aims only when the aim is further from the target than max(2 m, 0.4 × the creature's
        // distance). At 10 m the slack is 4 m, so an aim 5 m off is re-aimed.
        var location = target.Position;
        _stored = location;
        var slack = MathF.Max(FollowReplan, ChaseSlackShare * Vector3.Distance(creature.Position, location));
        var off = Vector3.Distance(_destination, location);
        if (off <= slack) return;
        Vector3 spot;
        if (world.Walkmesh is { } walkmesh)
            spot = CreaturePathPlan.WithLineTest(world, walkmesh, creature, line =>
            {
                var first = true;
                // Searches up to 20 m around the target. The first candidate passes the filter
                // when it is no closer than the current aim; a closer one passes only when it can
                // be reached in a straight line.
                world.TrySafeLocation(location, creature.Size, creature, ChaseSafeRange, out var found, true, s =>
                {
                    var closer = Vector3.Distance(s, location) < off;
                    var wasFirst = first;
                    first = false;
                    return wasFirst && !closer || closer && ReachableStraight(world, creature, s, line);
                });
                return found;
            }, target, null);
        else
            world.TrySafeLocation(location, creature.Size, creature, ChaseSafeRange, out spot, true, null);
        // The found spot is used only when it lies strictly closer to the target than the current
        // aim.
        if (Vector3.Distance(spot, location) >= off) return;
        if (world.Trace) world.Log($"{creature}: chase re-aimed at ({spot.X:0.00}, {spot.Y:0.00}) by {target} "
            + $"({off:0.00} m off, slack {slack:0.00} m)");
        _destination = spot;
    }

    /// <summary>
    /// A creature other than the leader, stopped by a door still opening within 1 cm of its stop
    /// point, holds off planning. In every other case the door record is cleared.
    /// </summary>
    private static bool WaitsForOpeningDoor(GameWorld world, CreatureObject creature)
    {
        (DoorObject? door, Vector3 at)? stoppedAt = creature.WalkStoppedByDoor;
        if (stoppedAt is not (var door, var at)) return false;
        if (creature != world.Leader && door != null && !door.Destroyed && door.Moving && door.IsOpen
            && !door.IsDestroyedState && door.AreaId == creature.AreaId
            && Vector3.DistanceSquared(creature.Position, at) < .0001f)
        {
            if (world.TraceMoveTag is { } mx && creature.Tag.Equals(mx, StringComparison.OrdinalIgnoreCase))
                world.Log($"move: {creature} t {world.Time:0.000} waits for {door} to finish opening before planning");
            return true;
        }
        creature.WalkStoppedByDoor = null;
        return false;
    }

    /// <summary>
    /// Resets the spot searches, then routes in one of four ways: a straight line when there is no
    /// walkmesh, the old planner, a given path, or a stepped search whose walker FinishPlan builds
    /// later.
    /// </summary>
    private void BeginPlan(GameWorld world, CreatureObject creature)
    {
        _plan = null;
        _spots = null;
        _originalPlan = null;
        _castStopPath = null;
        _castEnds = false;
        _spotPlans = 0;
        _spotSteps = 0;
        var range = PlanRange(world, creature);
        if (world.Walkmesh is not { } walkmesh)
        {
            // without a walkmesh the walk goes straight, ending at range when it plans for range
            var to = _destination;
            if (_rangeAtPlanning && !CastApproach && range > .001f)
            {
                var gap = Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(_destination));
                // Stops short by the range. With a gap of 10 m and a range of 3 m, the end lies
                // 2.999 m from the destination toward the creature; within range, the creature
                // stays where it is.
                to = gap <= range ? creature.Position
                    : Vector3.Lerp(_destination, creature.Position, (range - .001f) / gap);
            }
            _walker = new PathWalker(creature.Position, [to]);
            creature.LastBumped = null;
            return;
        }
        if (PathWalker.UseOldPlanner)
        {
            var planned = PathWalker.Plan(world, walkmesh, creature, creature.Position, _destination, _follow,
                null, range);
            _walker = planned == null ? null : new PathWalker(creature.Position, planned) { KeepsRoute = !AvoidsMines };
            if (planned != null) creature.LastBumped = null;
            return;
        }
        if (_givenPath is { } path)
        {
            _givenPath = null;
            _walker = new PathWalker(creature.Position, path) { KeepsRoute = !AvoidsMines };
            creature.LastBumped = null;
            return;
        }
        // The mine count is recorded as the search begins, so FinishPlan hands the walker the
        // count from that moment.
        _minesKnown = world.MineFinds;
        _plan = NewPlan(world, walkmesh, creature, _destination, range,
            CastApproach ? PathRequestFlags.CastApproach : PathRequestFlags.None);
        _planElapsed = 0;
        _planSteps = 0;
    }

    /// <summary>
    /// Mine avoidance depends on the move and on the world; a regroup search is limited to
    /// ChaseSafeRange.
    /// </summary>
    private CreaturePathPlan NewPlan(GameWorld world, AreaWalkmesh walkmesh, CreatureObject creature, Vector3 to, float range,
        PathRequestFlags flags = PathRequestFlags.None) =>
        new(world, walkmesh, creature, creature.Position, to, _follow, null,
            range, flags,
            AvoidsMines && world.PlansRoundMines(creature),
            Regroup ? ChaseSafeRange : float.MaxValue);

    /// <summary>
    /// Walk-as-far moves never avoid mines, and timed moves avoid them only when regrouping.
    /// </summary>
    private bool AvoidsMines => !_walkAsFar && (_forceTimeout == null || Regroup);

    internal bool Regroup { get; init; }
    internal bool KeepsSpeedOnPlan { get; init; }

    internal List<Vector3> GivenPath { init => _givenPath = value; }

    /// <summary>whether the plan's next 1/30 s step is due after the time elapsed since it began</summary>
    internal static bool PlanStepDue(int done, float elapsed) =>
        done < elapsed / PlanStepSeconds - BackwardWalkSlopeHeight;

    private float PlanRange(GameWorld world, CreatureObject creature) => PlanRange(world, creature, _destination);

    /// <summary>
    /// Range at planning drops to zero when the point is within the stop distance but out of sight,
    /// so the plan goes all the way to the point.
    /// </summary>
    private float PlanRange(GameWorld world, CreatureObject creature, Vector3 to)
    {
        if (_rangeAtPlanning && _stopDistance > 0
            && Vector3.Distance(creature.Position, to) <= _stopDistance
            && !world.PointLineOfSight(creature.Position, to))
            return 0;
        return _stopDistance;
    }

    /// <summary>whether a candidate spot is reachable in a straight line, shortened to the plan's range</summary>
    private bool ReachableStraight(GameWorld world, CreatureObject creature, Vector3 spot, Func<Vector3, Vector2, int> line)
    {
        // The line test runs to the point where the plan would stop, shortened by the range; a
        // result of 1 counts as reachable.
        var range = PlanRange(world, creature, spot);
        var from = creature.Position;
        var to = GameGeometry.Flat(spot);
        if (range > .001f)
        {
            var flat = Vector2.Distance(GameGeometry.Flat(from), to);
            to = flat <= range ? GameGeometry.Flat(from)
                : Vector2.Lerp(to, GameGeometry.Flat(from), (range - .001f) / flat);
        }
        return line(from, to) == 1;
    }

    /// <summary>plans toward spots within reach of a used object when the plan doesn't reach it</summary>
    private bool ReachAgain(GameWorld world, CreatureObject creature, PlaceableObject use)
    {
        // Returns true when it started a new plan to wait for. The first call checks the original
        // plan and builds up to PatternSize spots. Later calls check the current spot plan, and at
        // most 8 spots are tried before falling back to the original plan.
        var plan = _plan!;
        if (_spots == null)
        {
            var (point, range) = world.ApproachPoint(creature, use, false);
            if (PlanReaches(world, plan, point, range)) return false;
            _usePoint = point;
            _useRange = range;
            _originalPlan = plan;
            _spots = new Vector3[UseReach.PatternSize];
            _spotCount = UseReach.Candidates(world, creature, point, range, _spots);
            _spotNext = 0;
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} use {use}: the plan doesn't reach ({CreaturePathPlan.Describe(plan.Request)}); {_spotCount} spot(s) in reach");
        }
        else if (PlanReaches(world, plan, _usePoint, _useRange))
        {
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} use {use}: reaches by spot {_spotNext} ({plan.Request.Destination.X:0.00}, {plan.Request.Destination.Y:0.00})");
            return false;
        }
        if (_spotNext < _spotCount && _spotNext < 8 && world.Walkmesh is { } walkmesh)
        {
            _plan = NewPlan(world, walkmesh, creature, _spots[_spotNext++], 0);
            _planElapsed = 0;
            _planSteps = 0;
            return true;
        }
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} use {use}: no spot in reach planned, keeping the original's plan");
        _plan = _originalPlan;
        UseProgress!.NoReachableSpot = true;
        return false;
    }

    /// <summary>plans toward spots within talk reach of a creature when the plan doesn't arrive</summary>
    private bool TalkReachAgain(GameWorld world, CreatureObject creature, CreatureObject target, float reach)
    {
        // Works like ReachAgain but for talk: a spot plan must end within 0.25 m of its spot.
        // Running out of spots leaves the creature talking in place or drops the talk.
        var plan = _plan!;
        if (_spots == null)
        {
            if (PlanArrives(plan, PlanRange(world, creature))) return false;
            _spots = new Vector3[UseReach.TalkPatternSize];
            _spotDistances = new float[_spots.Length];
            _spotCount = UseReach.TalkCandidates(world, creature, target.Position, reach, _spots, _spotDistances);
            _spotNext = 0;
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} talk {target}: the plan doesn't arrive ({CreaturePathPlan.Describe(plan.Request)}); {_spotCount} spot(s) in range");
        }
        else if (PlanArrives(plan, 0))
        {
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} talk {target}: walks to spot {_spotNext - 1} ({plan.Request.Destination.X:0.00}, {plan.Request.Destination.Y:0.00}), {_spotDistances![_spotNext - 1]:0.00} m from it");
            return false;
        }
        // The next spot is planned when the creature is out of reach, or when it is more than 0.25
        // m further than the spot. With reach 3 m and the creature at 2.5 m, a 2.0 m spot is tried
        // but a 2.4 m spot is not.
        var distance = Vector3.Distance(creature.Position, target.Position);
        var inReach = distance <= reach;
        if (_spotNext < _spotCount && _spotNext < 8 && world.Walkmesh is { } walkmesh
            && (!inReach || distance > _spotDistances![_spotNext] + TalkArrivalSlack))
        {
            _plan = NewPlan(world, walkmesh, creature, _spots[_spotNext++], 0);
            _planElapsed = 0;
            _planSteps = 0;
            return true;
        }
        _talkInPlace = inReach;
        TalkUnreachable = !inReach;
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} talk {target}: "
                + (inReach ? $"talks from where it stands ({distance:0.00} m)"
                    : $"no spot within {reach:0.##} m reached ({distance:0.00} m away), the talk is dropped"));
        return false;
    }

    /// <summary>plans toward spots within cast range of the target when the plan doesn't come in range</summary>
    private bool CastReachAgain(GameWorld world, CreatureObject creature, CastReach reach)
    {
        // Works like ReachAgain but for casting, with spacing and line checks on the spots, a
        // shared step budget, and a CastReach record of searches that found nothing.
        var plan = _plan!;
        var (aim, range) = CastAim(world, creature);
        if (_spots == null)
        {
            // A plan that comes in range is kept, and if its path ends more than 0.25 m from the
            // aim, cast stops are measured along a straight segment to the aim.
            if (CastPlanReaches(world, plan, aim, range))
            {
                reach.OnSpot = false;
                var path = plan.Request.Path;
                if (Vector2.Distance(GameGeometry.Flat(path[^1]), GameGeometry.Flat(aim)) > TalkArrivalSlack)
                    _castStopPath = [creature.Position, aim];
                return false;
            }
            if (CastInReach(world, creature.Position, aim, range))
            {
                if (world.Trace)
                    world.Log($"[trace] {world.Time:0.00}s {creature} cast approach: the plan doesn't come in range ({CreaturePathPlan.Describe(plan.Request)}), in range here");
                _castEnds = true;
                return false;
            }
            _originalPlan = plan;
            _spots = new Vector3[UseReach.CastPatternSize];
            // A search that CastReach recorded as in vain from this position and aim gets no
            // spots, so the move falls straight to the original plan.
            _spotCount = reach.SearchedInVain(creature.Position, aim)
                ? 0 : UseReach.CastCandidates(world, creature, aim, range, _spots);
            _spotNext = 0;
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} cast approach: the plan doesn't come in range ({CreaturePathPlan.Describe(plan.Request)}); {_spotCount} spot(s) within {range:0.00} m");
        }
        else if (CastPlanReaches(world, plan, aim, range))
        {
            _spotSteps += _planSteps;
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} cast approach: walks to ({plan.Request.Destination.X:0.00}, {plan.Request.Destination.Y:0.00}, {plan.Request.Destination.Z:0.00})");
            reach.OnSpot = true;
            _castStopPath = [creature.Position, aim];
            return false;
        }
        // The steps of the spot plan just finished count toward the 60-step budget.
        if (_spotPlans > 0)
            _spotSteps += _planSteps;
        // Spots within 2 m of the last planned spot, or without a clear line of reach to the aim,
        // are skipped without using a plan.
        while (_spotNext < _spotCount && _spotPlans < 8 && _spotSteps < CastSearchSteps
            && world.Walkmesh is { } walkmesh)
        {
            var spot = _spots[_spotNext++];
            if (_spotPlans > 0 && Vector3.DistanceSquared(spot, _lastSpot) < CastSpotSpacing * CastSpotSpacing)
                continue;
            if (!CastInReach(world, spot, aim, range, true))
                continue;
            _lastSpot = spot;
            _spotPlans++;
            _plan = NewPlan(world, walkmesh, creature, spot, 0);
            _planElapsed = 0;
            _planSteps = 0;
            return true;
        }
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} cast approach: no spot in range walked to");
        reach.NoSpot(creature.Position, aim);
        // Falls back to the original plan, and ends the move only when CastReach gives up.
        _plan = _originalPlan;
        _castEnds = reach.GivesUp;
        return false;
    }

    /// <summary>the point a cast approach aims at and the range it must come within</summary>
    private (Vector3 Point, float Range) CastAim(GameWorld world, CreatureObject creature)
    {
        // A followed target is aimed at through its approach point, with the range widened to its
        // overshoot when that is larger.
        if (_follow is not { } target) return (_destination, _stopDistance);
        var (point, overshoot) = world.ApproachPoint(creature, target, false);
        return (point, MathF.Max(_stopDistance, overshoot));
    }

    private bool CastInReach(GameWorld world, Vector3 at, Vector3 aim, float range, bool line = false)
    {
        // Uses the world's reach test when following or when a line is asked for; otherwise it
        // compares flat distance with 1 cm of slack.
        return _follow is not null || line
            ? world.InReachOf(at, aim, range)
            : Vector2.Distance(GameGeometry.Flat(at), GameGeometry.Flat(aim)) <= range + .01f;
    }

    /// <summary>whether any point of a plan's path, sampled every metre, comes within range of the aim</summary>
    private bool CastPlanReaches(GameWorld world, CreaturePathPlan plan, Vector3 aim, float range)
    {
        // Checks the end first, then walks each leg backward from the end in 1 m samples; a sample
        // must pass both a flat distance test and the reach test.
        if (plan.Request.Status != PathStatus.Ready || plan.Request.Path.Count == 0) return false;
        var path = plan.Request.Path;
        if (CastInReach(world, path[^1], aim, range)) return true;
        for (var i = path.Count - 1; i > 0; i--)
        {
            var from = path[i];
            var to = path[i - 1];
            var gap = Vector2.Distance(GameGeometry.Flat(from), GameGeometry.Flat(to));
            for (var at = 0f; at < gap; at += 1)
            {
                var point = Vector3.Lerp(from, to, at / gap);
                if (Vector2.Distance(GameGeometry.Flat(point), GameGeometry.Flat(aim)) <= range
                    && CastInReach(world, point, aim, range, true))
                    return true;
            }
        }
        return false;
    }

    /// <summary>cuts a path where it first enters the range around its destination</summary>
    internal static void TrimToRange(Vector3 start, List<Vector3> path, Vector3 to, float range)
    {
        // Finds the first point where the path enters a circle of range - 0.001 m around the
        // destination, and drops everything after it. Start (0,0), path [(10,0)], destination
        // (10,0), range 3: hit ≈ 0.7001, so the path becomes [(7.001,0)].
        var shrink = range - .001f;
        if (shrink <= 0 || path.Count == 0) return;
        var present = GameGeometry.Flat(to);
        var from = start;
        for (var i = 0; i < path.Count; i++)
        {
            var point = path[i];
            var prior = GameGeometry.Flat(from) - present;
            var segment = GameGeometry.Flat(point) - GameGeometry.Flat(from);
            var half = prior.LengthSquared() - shrink * shrink;
            float? t = null;
            // t = 0 means the leg begins in range; the smaller root of the quadratic gives where a
            // leg crosses into the circle.
            if (half <= 0)                                    // the leg opens inside the range
                t = 0;
            else
            {
                var quadratic = segment.LengthSquared();
                var linear = 2 * Vector2.Dot(prior, segment);
                var discriminant = linear * linear - 4f * quadratic * half;
                if (quadratic > 1e-9f && discriminant >= 0)
                {
                    var hit = (-linear - MathF.Sqrt(discriminant)) / (2 * quadratic);
                    if (hit is >= 0 and <= 1) t = hit;
                }
            }
            if (t is { } at)
            {
                path.RemoveRange(i, path.Count - i);
                // The cut point is added when it lies inside the leg, or when the first leg
                // already begins in range, so the path keeps the start as its only point.
                if (at > 0 || i == 0) path.Add(Vector3.Lerp(from, point, at));
                return;
            }
            from = point;
        }
    }

    /// <summary>whether a plan's path arrives within the given range of its destination</summary>
    private static bool PlanArrives(CreaturePathPlan plan, float range)
    {
        // Compares the path's end with the request's destination, with 0.25 m of slack on top of
        // the range.
        if (plan.Request.Status != PathStatus.Ready || plan.Request.Path.Count == 0) return false;
        var path = plan.Request.Path;
        return Vector2.Distance(GameGeometry.Flat(path[^1]), GameGeometry.Flat(plan.Request.Destination))
            <= range + TalkArrivalSlack;
    }

    private static bool PlanReaches(GameWorld world, CreaturePathPlan plan, Vector3 point, float range)
    {
        // Only a ready, non-empty path can reach; its last point must be within reach of the given
        // point.
        if (plan.Request.Status != PathStatus.Ready || plan.Request.Path.Count == 0) return false;
        var path = plan.Request.Path;
        return world.InReachOf(path[^1], point, range);
    }

    /// <summary>a join leg whose plan a creature defeated plans again through creatures, once</summary>
    private bool ReplansJoinThroughCreatures(GameWorld world, CreatureObject creature)
    {
        // Applies only to join legs that are planning with creatures and are not cast approaches.
        // It fires when the request's straight result is -3 and the plan either failed or fell
        // back.
        if (creature.JoinApproach is not { Planning: JoinPlanning.WithCreatures } leg || CastApproach) return false;
        if (_plan is not { } plan || plan.Request.StraightResult != -3
            || plan.Status != PathStatus.Failed && !plan.Request.Fallback)
            return false;
        leg.Planning = JoinPlanning.ThroughCreatures;
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.000}s {creature}: a creature defeated its join plan "
                + $"({CreaturePathPlan.Describe(plan.Request)}): it plans through creatures");
        // Leg.Planning is set first, so this new plan's step flags plan through creatures.
        _plan = NewPlan(world, world.Walkmesh!, creature, _destination, PlanRange(world, creature));
        _planElapsed = 0;
        _planSteps = 0;
        return true;
    }

    private void FinishPlan(CreatureObject creature)
    {
        // The plan is cleared before the walker is built, so Planning turns false from here on.
        var path = _plan!.Points;
        _plan = null;
        // A melee attack on a creature or placeable cuts its path where it first enters the stop
        // distance.
        if (path != null
            && AttackApproach && !CastApproach
            && _follow is CreatureObject or PlaceableObject)
            TrimToRange(creature.Position, path, _destination, _stopDistance);
        _walker = path == null ? null : new PathWalker(creature.Position, path)
        {
            MinesKnown = _minesKnown,
            KeepsRoute = !AvoidsMines,
        };
        if (path != null) creature.LastBumped = null;
    }
}
