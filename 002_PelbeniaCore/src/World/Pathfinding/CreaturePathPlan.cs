using System.Diagnostics;

using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// Plans how a creature walks to a point: <c>PathRequest</c> does the search in bundles of
/// steps, with the collision answers here. When mine avoidance is asked for and the found
/// path crosses a mine field, the plan is routed round the field instead, as long as the
/// detour stays within the allowed length.
/// </summary>
public sealed partial class CreaturePathPlan
{
    /// <summary>How many steps the search round a mine field may run before its result is judged.</summary>
    public const int MineSearchSteps = 30;

    /// <summary>How close to the destination a route round the field may end and still count as there.</summary>
    public const float MineArrivalSlack = 0.25f;

    private sealed partial class Host(
        GameWorld world,
        AreaWalkmesh walkmesh,
        CreatureObject mover,
        GameObject target,
        List<int> passThrough) : IPathPlanningHost
    {
        private const int LineSuccess = 1;
        private const int LinePartial = 0;
        private const int LineOffMesh = -1;
        private const int LineBlocked = -2;
        private const int LineCreature = -3;

        private readonly Dictionary<(Vector3 From, Vector2 To, float Radius), bool> _lines = new();
        private readonly List<CreatureObject> _blockers = [];
        private readonly HashSet<int> _objects = [];
        // The pass-through objects lifted off the mesh for the length of one step.
        private IDisposable _lifted;

        private Func<Vector2, Vector2, bool> _creatureOnPart;
        public int OriginalStraight(Vector3 start, Vector3 destination, float range, bool keepDestination, bool ignoreCreatures)
        {
            Vector2 flatStart = GameGeometry.Flat(start);
            Vector2 goal = keepDestination ? GameGeometry.Flat(destination) : OriginalFloat.ShortenedDestination(flatStart, GameGeometry.Flat(destination), range);
            _creatureOnPart ??= IsCreatureOnPart;
            return walkmesh.OriginalCheckWalkableLine(
                flatStart, goal, mover.PersonalSpace, mover.Size.Height,
                ignoreCreatures ? null : _creatureOnPart);
        }

        public GameWorld World => world;
        public CreatureObject Mover => mover;

        // The field the current search has to go round; the line tests look here.
        public MineField Mines { get; set; }

        // The plan's own mine field, kept for the whole plan.
        public MineField Field { get; set; }

        private bool OnMine(Vector3 from, Vector2 to) => Mines?.Blocks(GameGeometry.Flat(from), to) == true;

        // Whether a creature of the step's blockers stands on the stretch walked.
        private bool IsCreatureOnPart(Vector2 from, Vector2 to) =>
            CreatureCollision.Test(_blockers, from, to, mover, target) != null;

        public void BeginStep()
        {
            // The lifted objects stay off the mesh until EndStep disposes them, so every line test
            // in the step sees the mesh without them.
            _lifted = passThrough.Count > 0 ? walkmesh.WithoutObjects(passThrough) : null;
            CreatureCollision.Blockers(world, mover, _blockers);
            // The line cache and footprint set hold for one step only, since creatures and doors
            // can move between steps.
            _lines.Clear();
            _objects.Clear();
            foreach (GameObject gameObject in world.Objects)
            {
                // A negative footprint counts as having none and is not added.
                if (gameObject is PlaceableObject { Footprint: >= 0 } placeable)
                {
                    _objects.Add(placeable.Footprint);
                }
                else if (gameObject is DoorObject { Template.Static: true, Footprints: DoorWalkmeshes doorParts })
                {
                    // Static doors add all three footprints, closed and both open, so a connection
                    // is blocked whichever state the door is in.
                    _objects.Add(doorParts.Closed);
                    _objects.Add(doorParts.Open1);
                    _objects.Add(doorParts.Open2);
                }
            }
        }


        public void EndStep()
        {
            _lifted?.Dispose();
            _lifted = null;
        }

        // Walkability of a segment at a radius, cached for the step.
        private bool Walkable(Vector3 from, Vector2 to, float radius)
        {
            var key = (from, to, radius);
            if (!_lines.TryGetValue(key, out bool clear))
            {
                // The three checks run in order and stop at the first failure; the answer is
                // cached per start, end and radius for the step.
                _lines[key] = clear = walkmesh.LineWalkable(from, to, radius)
                    && !walkmesh.LineMeetsObject(from, to, radius)
                    && !walkmesh.PlannedLineMeetsRoomWall(from, to, radius, mover.Size.Height);
            }

            return clear;
        }

        private int SweptLine(Vector3 from, Vector2 to, float radius, out Vector2 partEnd) =>
            walkmesh.CheckPlannedLine(from, to, radius, mover.Size.Height, out partEnd);

        public int LineTest(Vector3 from, Vector2 to, float radius, bool ignoreCreatures)
        {
            // A segment on the mine field counts as blocked before any walkmesh test runs.
            if (OnMine(from, to))
            {
                return LineBlocked;
            }

            if (!Walkable(from, to, radius))
            {
                // The swept test runs only when the cached check fails, and it tells an off-mesh
                // end from a blocked one or a partial line.
                switch (SweptLine(from, to, radius, out Vector2 partEnd))
                {
                    case LineOffMesh: return LineOffMesh;
                    case LineBlocked: return LineBlocked;
                    // On a partial line, creatures are tested only up to where the sweep ended.
                    case LinePartial when !ignoreCreatures
                        && CreatureCollision.Test(_blockers, GameGeometry.Flat(from), partEnd, mover, target) != null: return LineCreature;
                }
                return LinePartial;
            }

            return !ignoreCreatures && CreatureCollision.Test(_blockers, GameGeometry.Flat(from), to, mover, target) != null
                ? LineCreature
                : LineSuccess;
        }
        /// <summary>
        /// Cheaper checks come first; the cached walkmesh test runs last.
        /// </summary>
        public bool LineClear(Vector3 from, Vector2 to, float radius, bool ignoreCreatures) =>
            !OnMine(from, to)
            && !(!ignoreCreatures && CreatureCollision.Test(_blockers, GameGeometry.Flat(from), to, mover, target) != null)
            && Walkable(from, to, radius);

        // The nearest-point retries ask the swept test rather than the straight one.
        public bool NearestPointLineClear(Vector3 from, Vector2 to, float radius) =>
            !OnMine(from, to) && SweptLine(from, to, radius, out _) == LineSuccess;

        public float Floor(Vector2 point, float referenceZ) =>
            walkmesh.TryFindFloor(point, referenceZ, out float floor) ? floor : referenceZ;

        public ConnectionBlocker? CreatureOnConnection(Vector2 from, Vector2 to) =>
            CreatureCollision.Test(_blockers, from, to, mover, target, null, false) is CreatureHit hit
                ? new ConnectionBlocker(GameGeometry.Flat(hit.Blocker.Position), hit.Blocker.PersonalSpace)
                : null;

        /// <summary>
        /// Only footprints gathered in BeginStep count; with none gathered, the object search is
        /// skipped.
        /// </summary>
        public bool ConnectionBlockedByObject(Vector2 from, Vector2 to, float radius) =>
            (Mines?.Blocks(from, to) == true)
            || (_objects.Count > 0 && walkmesh.FirstObjectOnSegment(from, to, radius, _objects.Contains) >= 0);

        public bool StandableAt(Vector3 position) => world.StandableFor(mover, position);

        public Vector3 SafeSpot(Vector3 position, float range)
        {
            // When no safe location is found, the given position is kept.
            Vector3 spot = world.TrySafeLocation(position, mover.Size, mover, range, out Vector3 safe) ? safe : position;
            // The placement above knew nothing of mines; a spot on one steps off it.
            return Field?.SpotOff(world, mover, spot) ?? spot;
        }

        public void MoveMover(Vector3 position)
        {
            if (world.Trace)
            {
                world.Log($"[trace] {mover}: planning moved the start to a safe spot {position}");
            }

            mover.Position = position;
            // The mover is marked as placed only when the plan has its own mine field.
            if (Field != null)
            {
                mover.Placed();
            }
        }

        /// <summary>
        /// The world's planning clock overrides the stopwatch when set; timestamps are scaled to
        /// microseconds.
        /// </summary>
        public long Microseconds => world.PlanningClock?.Invoke() ?? StopwatchMicroseconds();

        private static long StopwatchMicroseconds()
        {
            long ticks = Stopwatch.GetTimestamp();
            return ticks / Stopwatch.Frequency * 1_000_000L + ticks % Stopwatch.Frequency * 1_000_000L / Stopwatch.Frequency;
        }

        public void Log(string message)
        {
            if (world.Trace)
            {
                world.Log($"[trace] {mover}: {message}");
            }
        }
    }

    private readonly Host _host;
    private readonly float _range;
    private readonly float _maxDetour;
    private readonly GameObject _target;

    /// <summary>True when the search round the field starts from a point off the field's rim
    /// rather than from the creature's own spot; the route then keeps its first point.</summary>
    private bool _leadIn;

    /// <summary>The destination set aside because it lies on the field: the search ends
    /// beside it and the route appends it.</summary>
    private Vector3? _leadOut;

    /// <summary>The path that crossed the field, for routing a rim along it.</summary>
    private List<Vector3> _crossing;

    private MineField _roundField;
    private Vector3 _roundEnd;
    private List<Vector3> _rimRoute;
    private readonly PathRequestFlags _flags;
    private bool _walkAsFarAtStart;

    /// <summary>What <see cref="OriginalFloat.OriginalCheckWalkableLine"/> answered for the
    /// request's start and destination, taken at the plan's first step.</summary>
    public int OriginalStraight { get; private set; } = int.MinValue;

    private readonly MineField _mines;

    /// <summary>The request that crossed the field, kept to fall back on and to weigh the
    /// detour against.</summary>
    private PathRequest _plain;

    /// <summary>True while the search round the field is running.</summary>
    private bool _roundMines;

    // No way round was found and there is no crossing to fall back on.
    private bool _noWayRound;
    public CreaturePathPlan(
        GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector3 to,
        GameObject target = null, IEnumerable<int> passThrough = null, float range = 0f,
        PathRequestFlags flags = PathRequestFlags.None,
        bool avoidMines = false, float maxMineDetour = float.MaxValue)
    {
        _host = new Host(world, walkmesh, mover, target, passThrough?.ToList() ?? []);
        Request = new PathRequest(
            _host, world.PathPoints, from, to, mover.PersonalSpace, range, flags);
        _range = range;
        _flags = flags;
        _target = target;
        _maxDetour = maxMineDetour;

        _mines = avoidMines ? MineField.For(world, mover, from, to, target) : null;
        _host.Field = _mines;
    }

    /// <summary>True when the finished walk goes round a mine field instead of across it.</summary>
    public bool RoundMines { get; private set; }

    public PathRequest Request { get; private set; }

    /// <summary>The plan's progress: failed when there is no way round, ready once a rim route
    /// was chosen, otherwise the request's status.</summary>
    public PathStatus Status => _noWayRound ? PathStatus.Failed : _rimRoute != null ? PathStatus.Ready : Request.Status;

    /// <summary>
    /// The finished route: the chosen rim route, or else the request's points (with its first
    /// point only when <see cref="_leadIn"/> is set) followed by the <see cref="_leadOut"/>
    /// destination; <c>null</c> while the request is not ready.
    /// </summary>
    public List<Vector3> Points
    {
        get
        {
            if (_rimRoute != null)
            {
                return _rimRoute.ToList();
            }

            if (Request.Status != PathStatus.Ready)
            {
                return null;
            }

            var list = Request.Path.Skip(_leadIn ? 0 : 1).ToList();
            if (_leadOut is { } lead)
            {
                list.Add(lead);
            }

            return list;
        }
    }

    /// <summary>True when the searched walk did not pass the straight-line check and was not
    /// asked to walk as far as possible.</summary>
    public bool SlowStart => Request.Steps > 0 && !_walkAsFarAtStart && (OriginalStraight == int.MinValue ? (_plain ?? Request).StraightResult : OriginalStraight) != (int)PathCheckResult.CheckSuccess;

    /// <summary>Advances the plan by one bundle of steps and reports its overall status.</summary>
    public PathStatus Step()
    {
        if (Status != PathStatus.InProgress)
        {
            return Status;
        }

        // EndStep in the finally puts the lifted objects back even when the step throws.
        _host.BeginStep();
        try
        {
            // Only the plan's first search takes the straight-line answer and the walk-as-far
            // flag; the search round the field starts again at zero steps, so the check against
            // _roundMines keeps it from overwriting the answer for the real start and destination.
            if (Request.Steps == 0 && !_roundMines)
            {
                _walkAsFarAtStart = Request.Flags.HasFlag(PathRequestFlags.WalkAsFarAsPossible);
                using (Profiler.Scope("OriginalStraight"))
                {
                    OriginalStraight = _host.OriginalStraight(Request.Start, Request.Destination, _range, Request.Flags.HasFlag(PathRequestFlags.KeepDestination), Request.IgnoresCreatures);
                }
            }

            PathStatus result = Request.Step();
            if (result != PathStatus.InProgress && _host.World.Trace)
            {
                _host.World.Log($"[trace] {_host.Mover}: planned {Describe(Request)}, original straight {OriginalStraight}{(_roundMines ? ", round mines" : "")}");
            }

            // Without mine avoidance the request's status passes through unchanged.
            return _mines != null ? AfterMineStep(result) : result;
        }
        finally
        {
            _host.EndStep();
        }
    }

    private PathStatus AfterMineStep(PathStatus status)
    {
        if (!_roundMines)
        {
            // Only a finished path that actually crosses the field starts the search round; an
            // in-progress or failed search passes straight through.
            if (status != PathStatus.Ready || !_mines.Blocks(Request.Path))
            {
                return status;
            }

            // The found path crosses the field: keep that request and search a way round.
            _plain = Request;
            // A copy, so the rim routing can change its ends without touching the kept request's
            // path.
            _crossing = _plain.Path.ToList();
            BeginRoundMines(_plain.Start, _plain.Destination);
            return PathStatus.InProgress;
        }

        // The search round the field gets MineSearchSteps before its result is judged.
        if (status == PathStatus.InProgress && Request.Steps < MineSearchSteps)
        {
            return status;
        }

        // Once judged, the search round the field is over; clearing Mines lets later line tests,
        // including any on the fallen-back crossing, ignore the field again.
        _roundMines = false;
        _host.Mines = null;

        // The searched way round counts when it arrives and stays off the field.
        bool reaches = status == PathStatus.Ready && !Request.Fallback && Arrives(Request) && !_roundField.Blocks(Request.Path);

        List<Vector3> rim = Rim();
        // The rim route is measured from the search's start, so with a lead-in the leg from the
        // rim point is included; no rim gives MaxValue, so it can never win the comparison.
        float rimLength = rim == null ? float.MaxValue : Length(Request.Start, rim);
        // The leg to the set-aside destination is added because the request itself ends beside it,
        // not on it.
        float roundLength = reaches
            ? Length(Request.Path) + (_leadOut is { } lead ? System.Numerics.Vector2.Distance(GameGeometry.Flat(Request.Path[^1]), GameGeometry.Flat(lead)) : 0f)
            : float.MaxValue;

        // The shorter of the two is taken when it is no more than the allowed detour longer
        // than the crossing.
        if ((reaches || rim != null) && Math.Min(roundLength, rimLength) - (_plain is { } plain ? Length(plain.Path) : 0f) <= _maxDetour)
        {
            RoundMines = true;
            // On a tie the searched path wins; Points then builds the route from the request, with
            // lead-in and lead-out.
            if (rimLength >= roundLength)
            {
                return status;
            }

            _rimRoute = rim;
            if (_host.World.Trace)
            {
                _host.World.Log($"[trace] {_host.Mover}: round the mine's rim instead, {rimLength:0.0} m in {rim.Count} point(s)");
            }

            return PathStatus.Ready;
        }

        // Neither way round is short enough: go back to the crossing.
        _leadIn = false;
        _leadOut = null;
        if (_plain == null)
        {
            // There is no crossing to fall back on.
            _noWayRound = true;
            return PathStatus.Failed;
        }

        // Falling back makes the crossing the current request again, so Status and Points follow
        // it.
        Request = _plain;
        return Request.Status;
    }

    /// <summary>
    /// The route along the field's rim from the search's start to its end, or along the
    /// crossing's own path when that was handed in and gives the shorter route, with the
    /// <see cref="_leadIn"/> start and the <see cref="_leadOut"/> destination added;
    /// <c>null</c> when neither is found.
    /// </summary>
    private List<Vector3> Rim()
    {
        MineField field = _roundField;
        List<Vector3> around = field.RimRoute(_host.World, _host.Mover, Request.Start, _roundEnd);

        if (_crossing is { Count: >= 2 } crossing)
        {
            var straight = crossing.ToList();
            // The crossing's ends are swapped for the search's ends: the start may have moved off
            // the rim, and the end is swapped only when the destination was set aside.
            straight[0] = Request.Start;
            if (_leadOut is not null)
            {
                straight[^1] = _roundEnd;
            }

            if (field.RimAlong(_host.World, _host.Mover, straight) is { } asked
                && (around == null || Length(Request.Start, asked) < Length(Request.Start, around)))
            {
                around = asked;
            }
        }

        if (around == null)
        {
            return null;
        }

        // The lead-in start and lead-out destination sit outside the rim search, so they are added
        // only after the shorter route is chosen.
        if (_leadIn)
        {
            around.Insert(0, Request.Start);
        }

        if (_leadOut is { } lead)
        {
            around.Add(lead);
        }

        return around;
    }

    private static float Length(Vector3 from, List<Vector3> points)
    {
        float length = 0f;
        foreach (Vector3 point in points)
        {
            length += System.Numerics.Vector2.Distance(GameGeometry.Flat(from), GameGeometry.Flat(point));
            from = point;
        }

        return length;
    }

    private static float Length(IReadOnlyList<Vector3> path)
    {
        float length = 0f;
        for (int i = 1; i < path.Count; i++)
        {
            length += System.Numerics.Vector2.Distance(GameGeometry.Flat(path[i - 1]), GameGeometry.Flat(path[i]));
        }

        return length;
    }

    private void BeginRoundMines(Vector3 start, Vector3 destination)
    {
        _roundMines = true;
        _roundField = _mines;
        if (_mines.LeaveRim(_host.World, _host.Mover, start) is { } left)
        {
            _leadIn = true;
            start = left;
        }

        // The destination is only moved off the field when the walk must reach the exact point;
        // with a range the search may already stop short of it.
        if (_range <= 0.001f && _mines.LeaveRim(_host.World, _host.Mover, destination) is { } arrive)
        {
            _leadOut = destination;
            destination = arrive;
        }

        // When either end was moved off the field, the field is taken again for the new ends.
        if (_leadIn || _leadOut != null)
        {
            // The field is taken again because the moved ends can change which field lies between
            // them; when none is found, the plan's own field is kept.
            _roundField = MineField.For(_host.World, _host.Mover, start, destination, _target) ?? _mines;
        }

        _host.Mines = _roundField;
        _roundEnd = destination;
        // The new request replaces Request, so Status and Points follow the search round until it
        // is judged.
        Request = new PathRequest(
            _host, _host.World.PathPoints, start, destination, _host.Mover.PersonalSpace, _range, _flags);
    }

    // The request's last point lies within the asked range plus the slack of the destination,
    // measured flat, or within the slack of where the crossing ended.
    private bool Arrives(PathRequest request)
    {
        Vector2 end = GameGeometry.Flat(request.Path[^1]);
        // The range is measured to the request's own destination, which may be the point off the
        // rim rather than the lead-out.
        return System.Numerics.Vector2.Distance(end, GameGeometry.Flat(request.Destination)) <= _range + MineArrivalSlack
            || (_plain is { } plain && System.Numerics.Vector2.Distance(end, GameGeometry.Flat(plain.Path[^1])) <= MineArrivalSlack);
    }

    /// <summary>
    /// The route round <paramref name="world"/>'s mine field between <paramref name="from"/>
    /// and <paramref name="to"/>: <c>null</c> when there is no field between the two ends or
    /// no acceptable way round is found.
    /// </summary>
    public static List<Vector3> RoundMinesRoute(GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Vector3 from, Vector3 to, GameObject target = null, List<Vector3> crossing = null)
    {
        var plan = new CreaturePathPlan(world, walkmesh, mover, from, to, target, avoidMines: true);
        // No field lies between the two ends, so there is nothing to go round.
        if (plan._mines == null)
        {
            return null;
        }

        // Set before BeginRoundMines so that Rim can route along the given crossing; without one
        // only the field's own rim route is tried.
        plan._crossing = crossing;
        plan.BeginRoundMines(from, to);
        plan.Run();
        // Points is returned only when the detour was accepted; otherwise the plan has fallen back
        // or failed.
        return plan.RoundMines ? plan.Points : null;
    }

    public PathStatus Run()
    {
        while (Step() == PathStatus.InProgress)
        {
        }

        return Status;
    }

    /// <summary>A test in the walk's own terms — sweep, creature blockers, object footprints — for a check
    /// held apart from a request.</summary>
    public static TResult WithLineTest<TResult>(
        GameWorld world, AreaWalkmesh walkmesh, CreatureObject mover, Func<Func<Vector3, Vector2, int>, TResult> body,
        GameObject target = null, float? radius = null)
    {
        var host = new Host(world, walkmesh, mover, target, []);
        host.BeginStep();
        try
        {
            // The radius defaults to the mover's personal space, and creature blockers are always
            // included.
            return body((from, to) => host.LineTest(from, to, radius ?? mover.PersonalSpace, false));
        }
        finally
        {
            host.EndStep();
        }
    }

    public static string Describe(PathRequest request) =>
        $"{request.Status} in {request.Steps} step(s) from ({request.Start.X:0.00}, {request.Start.Y:0.00}) to " +
        $"({request.Destination.X:0.00}, {request.Destination.Y:0.00}), straight {request.StraightResult}" +
        (request.Chain.Count > 0 ? ", path points " + string.Join(" ", request.Chain) : "") +
        (request.Fallback ? ", fallback" : "") + ": " +
        string.Join(" ", request.Path.Select(p => $"({p.X:0.00}, {p.Y:0.00})"));
}
