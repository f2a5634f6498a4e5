using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// A path computation advanced in time-bounded calls to Step. A clear straight line becomes a two-point path. Otherwise the
/// area's path-point graph is searched, with grid-planned legs from the start to the first chain point and from the last chain
/// point to the destination. The standalone grid is used when the area has no path points or ForceGrid is set. The assembled
/// path is then smoothed in slices. A failed computation falls back to a straight walk to the farthest clear point on the line.
/// </summary>
public sealed class PathRequest
{
	// The time budget of one Step call in microseconds, and the number of Step calls before a pending computation fails.
	public const long StepBudget = 1000;
	public const int MaxSteps = 100;

	// PrepPath's SafeSpot range.
	public const float SafeSpotRange = 2.0f;

	private readonly IPathPlanningHost _host;
	private readonly PthFile? _graph;
	private readonly float _perspace;
	private readonly float _range;
	private PathRequestFlags _flags;
	private readonly PathPointSearch? _search;
	private readonly GridPlanner _grid;

	private int _steps;
	private int _straight;
	private Vector3 _shortened;

	private State _state;
	private int _a;
	private int _b;
	private PathSmoothing.SlicedRun? _smoothing;
	private bool _ignoreCreatures;
	private List<int> _chain = [];
	private List<Vector3> _startLeg = [];
	private List<Vector3> _endLeg = [];
	private List<Vector3> _path = [];

	/// <summary>Whether the computation has a verdict; the path is read once Ready.</summary>
	public PathStatus Status { get; private set; } = PathStatus.InProgress;

	public PathRequest(IPathPlanningHost host, PthFile? graph, Vector3 start, Vector3 destination, float perspace,
		float range = 0, PathRequestFlags flags = PathRequestFlags.None)
	{
		// The wrapper, not the raw host, is what the search and grid receive, so the request's
		// creature waiver reaches their line tests too.
		_host = new StepHost(this, host);
		// A graph with no points is treated as none, so the standalone grid is used.
		_graph = graph is { Points.Length: > 0 } ? graph : null;
		Start = start;
		Destination = destination;
		_perspace = perspace;
		_range = range;
		_flags = flags;
		_search = _graph is null ? null : new PathPointSearch(_graph, _host, perspace);
		_grid = new GridPlanner(_host);
	}

	/// <summary>
	/// The mover's position; moved to a safe spot when the start is not standable.
	/// </summary>
	public Vector3 Start { get; private set; }

	/// <summary>
	/// The walk's end; snapped to the floor, or to a safe spot when it is not standable.
	/// </summary>
	public Vector3 Destination { get; private set; }

	/// <summary>The walk's flags currently in force.</summary>
	public PathRequestFlags Flags => _flags;

	/// <summary>Adds WalkAsFarAsPossible and ForceGrid as requested, and waives creatures on the line tests when asked.</summary>
	public void SetStepFlags(bool walkAsFar, bool forceGrid, bool ignoreCreatures = false)
	{
		if (ignoreCreatures) _ignoreCreatures = true;
		if (walkAsFar) _flags |= PathRequestFlags.WalkAsFarAsPossible;
		if (forceGrid) _flags |= PathRequestFlags.ForceGrid;
	}

	/// <summary>Whether creatures are currently waived on the line tests.</summary>
	public bool IgnoresCreatures => _ignoreCreatures;

	/// <summary>Step calls taken.</summary>
	public int Steps => _steps;

	/// <summary>The path once Ready - empty before one.</summary>
	public IReadOnlyList<Vector3> Path => _path;

	/// <summary>Set by the failure fallback: the straight walk to the farthest clear line point.</summary>
	public bool Fallback { get; private set; }

	/// <summary>The result code of the initial straight line test.</summary>
	public int StraightResult => _straight;

	/// <summary>The path points found by the search.</summary>
	public IReadOnlyList<int> Chain => _chain;

	/// <summary>The path-point search - null for an area without path points.</summary>
	public PathPointSearch? PointSearch => _search;

	/// <summary>The standalone grid.</summary>
	public GridPlanner Grid => _grid;

	/// <summary>
	/// Runs Step until the computation has a verdict.
	/// </summary>
	public PathStatus Run()
	{
		while (Step() == PathStatus.InProgress)
		{
		}

		return Status;
	}

	/// <summary>
	/// Advances the computation by one time-bounded slice. The first call shortens the destination to the range and runs the
	/// straight line test; InProgress is reported until a verdict is reached.
	/// </summary>
	public PathStatus Step()
	{
		if (Status != PathStatus.InProgress)
			return Status;

		var entry = _host.Microseconds;
		_steps++;
		if (_steps == 1)
		{
			// The shortened destination and the straight line result are computed once and reused
			// by every later Step.
			_shortened = ShortenedDestination();
			_straight = _host.LineTest(Start, GameGeometry.Flat(_shortened), _perspace, false);
		}

		var straight = _straight;
		var destination = _shortened;
		PathStatus result;

		// WalkAsFarAsPossible walks to the farthest clear point of the line instead - not for a reversed walk.
		if (_flags.HasFlag(PathRequestFlags.WalkAsFarAsPossible))
		{
			// Any result other than 1 is replaced here: a clear point becomes a two-point walk,
			// and no clear point gives -4, which later fails outright.
			if (straight != 1 && !_flags.HasFlag(PathRequestFlags.Reverse))
			{
				var far = FarthestOnLine(Start, destination);
				if (far is { } f)
				{
					destination = f;
					straight = 1;
				}
				else
				{
					straight = -4;
				}
			}

			// Both flags are one-shot: they are cleared on the first Step so later Steps follow
			// the normal branches.
			_flags &= ~(PathRequestFlags.WalkAsFarAsPossible | PathRequestFlags.ForceGrid);
		}

		if (straight == 1)
		{
			_path = [Start, destination];
			result = PathStatus.Ready;
		}
		else if (_flags.HasFlag(PathRequestFlags.ForceGrid))
		{
			result = StandaloneGrid(entry);
		}
		else if (straight is >= -3 and <= 0)
		{
			result = _search is not null ? PathPoints(entry) : StandaloneGrid(entry);
		}
		else
		{
			result = PathStatus.Failed;
		}

		// A computation still pending after MaxSteps calls fails.
		if (result == PathStatus.InProgress && _steps > MaxSteps)
			result = PathStatus.Failed;

		// Unless NoFallback is set, a failure walks straight to the farthest clear point of the line.
		if (result == PathStatus.Failed && !_flags.HasFlag(PathRequestFlags.NoFallback))
		{
			// Reverse is dropped before the fallback, so a fallback path is never reversed below.
			_flags &= ~PathRequestFlags.Reverse;

			// A straight result of -1 gets no fallback walk.
			if (straight != -1)
			{
				// The fallback aims at the unshortened Destination, which PathPoints may have
				// moved to a safe spot or the floor.
				var far = FarthestOnLine(Start, Destination);
				if (far is { } f)
				{
					_path = [Start, f];
					Fallback = true;
					result = PathStatus.Ready;
				}
			}
		}

		if (result == PathStatus.Ready && _flags.HasFlag(PathRequestFlags.Reverse))
		{
			_path.Reverse();
			_flags &= ~PathRequestFlags.Reverse;
		}

		Status = result;
		return result;
	}

	/// <summary>The destination moved toward the start so the walk ends just within range of it, snapped to the floor; the
	/// start itself when already within range.</summary>
	private Vector3 ShortenedDestination()
	{
		// A range at or below 0.001 counts as none.
		if (_range <= 0.001f || _flags.HasFlag(PathRequestFlags.KeepDestination))
			return Destination;

		var distance = Vector2.Distance(GameGeometry.Flat(Start), GameGeometry.Flat(Destination));
		if (distance <= _range)
			return Start;

		// The factor leaves the end just under range of the original destination: with range 3 and
		// distance 10, t is 0.2999, so the end lies 2.999 from the destination along the line.
		var lerped = Vector3.Lerp(Destination, Start, (_range - 0.001f) / distance);
		return lerped with { Z = _host.Floor(GameGeometry.Flat(lerped), lerped.Z) };
	}

	/// <summary>
	/// Bisects along the line from `from` to `to` for the farthest floor point with a clear line from `from`; null when none is.
	/// </summary>
	private Vector3? FarthestOnLine(Vector3 from, Vector3 to)
	{
		Vector3? closest = null;
		// Bisection from the midpoint: steps of 0.25, 0.125 and so on, stopping once the step
		// drops to 0.005 or below, about seven probes.
		var fraction = 0.5f;
		var tolerance = 0.25f;

		do
		{
			var position = Vector3.Lerp(from, to, fraction);
			var flat = new Vector3(position.X, position.Y, _host.Floor(GameGeometry.Flat(position), position.Z));
			if (_host.LineClear(from, GameGeometry.Flat(flat), _perspace, false))
			{
				closest = flat;
				fraction += tolerance;
			}
			else
			{
				fraction -= tolerance;
			}

			tolerance /= 2;
		} while (tolerance > 0.005f);

		return closest;
	}

	private bool BudgetSpent(long entry) => _host.Microseconds - entry >= StepBudget;

	/// <summary>The standalone grid from the start to the destination, smoothed once ready. A reversed walk is not
	/// supported.</summary>
	private PathStatus StandaloneGrid(long entry)
	{
		// The grid here is never given reversed endpoints, so a reversed walk cannot be served.
		if (_flags.HasFlag(PathRequestFlags.Reverse))
		{
			_host.Log("we can not return a closest result if points are reversed.");
			return PathStatus.Failed;
		}

		var result = _grid.Step(Start, Destination, _perspace, _range, false, entry, StepBudget);
		if (result == PathStatus.Ready)
			_path = PathSmoothing.Smooth(_host, _grid.Result, _perspace, grid: true);
		return result;
	}

	/// <summary>
	/// The path-point state machine: snap the endpoints, search, then the start and end legs, then smoothing in bounded
	/// slices (PathSmoothing.SlicedRun).
	/// </summary>
	private PathStatus PathPoints(long entry)
	{
		do
		{
			switch (_state)
			{
				case State.Init:
					{
						// A start or destination that is not standable moves to a safe spot.
						if (!_host.StandableAt(Start))
						{
							var safe = _host.SafeSpot(Start, SafeSpotRange);
							// The mover is moved only when the safe spot differs horizontally from
							// the start.
							if (Vector2.DistanceSquared(GameGeometry.Flat(safe), GameGeometry.Flat(Start)) > 1e-10f)
							{
								_host.MoveMover(safe);
								Start = safe;
							}
						}

						if (!_host.StandableAt(Destination))
						{
							Destination = _host.SafeSpot(Destination, SafeSpotRange);
						}
						else
						{
							var d = Destination with { Z = _host.Floor(GameGeometry.Flat(Destination), Destination.Z) };
							Destination = d;
						}

						if (_search!.FindClosest(Start) is not { } a || _search.FindClosest(Destination) is not { } b)
						{
							_host.Log("Error could not find closest path node to start or end");
							return PathStatus.Failed;
						}

						_a = a;
						_b = b;
						_state = State.Search;
						break;
					}
				case State.Search:
					{
						var outcome = _search!.Search(_a, _b, Start, Destination, () => BudgetSpent(entry));
						// A default outcome means the search ran out of budget and resumes on the
						// next Step.
						if (outcome == default)
							return PathStatus.InProgress;
						if (outcome == PathPointSearch.Outcome.Exceeded)
							return PathStatus.Failed;

						_chain = [.. _search.Chain];
						_state = State.StartLeg;
						// Returning here rather than breaking leaves the legs for a fresh Step
						// with its own budget.
						return PathStatus.InProgress;
					}
				case State.StartLeg:
					{
						var leg = StartLeg(entry);
						if (leg != PathStatus.Ready)
							return leg;

						_state = State.EndLeg;
						break;
					}
				case State.EndLeg:
					{
						var leg = EndLeg(entry);
						if (leg != PathStatus.Ready)
							return leg;

						_state = State.Assemble;
						break;
					}
				case State.Assemble:
					// The start leg, the chain points on the floor and the end leg form the raw path.
					if (_smoothing is null)
					{
						var started = _host.Microseconds;
						// The start leg's last point is the first chain point, so it is dropped to
						// avoid a duplicate; likewise the end leg's first point below.
						var raw = new List<Vector3>(_startLeg.Take(_startLeg.Count - 1));
						var z = _startLeg[^1].Z;
						foreach (var point in _chain)
						{
							var flat = _search!.Position(point);
							// Each chain point is floored from the previous point's height, so
							// multi-level floors follow the walk.
							z = _host.Floor(flat, z);
							raw.Add(new Vector3(flat, z));
						}

						raw.AddRange(_endLeg.Skip(1));
						_smoothing = new PathSmoothing.SlicedRun(raw, _perspace);
						// Creating the run may have eaten the slice; smoothing then starts on the
						// next Step.
						if (_host.Microseconds - started > PathSmoothing.Slice)
							return PathStatus.InProgress;
					}

					if (!_smoothing.Continue(_host))
						return PathStatus.InProgress;

					_path = _smoothing.Result!;
					_smoothing = null;
					// The state returns to Init so the request could run the path-point machine
					// again.
					_state = State.Init;
					return PathStatus.Ready;
			}
		} while (!BudgetSpent(entry));

		return PathStatus.InProgress;
	}

	/// <summary>Creatures are waived on the leg tests while the chain holds more than one point.</summary>
	private bool LegIgnoresCreatures => _chain!.Count > 1;

	/// <summary>
	/// A chain point on the floor nearest the reference height.
	/// </summary>
	private Vector3 ChainPoint(int index, float referenceZ)
	{
		var flat = _search!.Position(_chain![index]);
		return new Vector3(flat, _host.Floor(flat, referenceZ));
	}

	/// <summary>The start leg: a straight line to the first chain point when clear, else the grid. When the grid fails, the
	/// first chain point is dropped and the next one tried; with a single point left the leg fails.</summary>
	private PathStatus StartLeg(long entry)
	{
		var nextStart = ChainPoint(0, Start.Z);
		// The waiver is cleared so the leg tests use only LegIgnoresCreatures, not an earlier
		// SetStepFlags request.
		_ignoreCreatures = false;
		if (_host.LineClear(Start, GameGeometry.Flat(nextStart), _perspace, LegIgnoresCreatures))
		{
			_startLeg = [Start, nextStart];
			return PathStatus.Ready;
		}
		var result = _grid.Step(Start, nextStart, _perspace, _range, LegIgnoresCreatures, entry, StepBudget);
		if (result == PathStatus.Ready)
		{
			_startLeg = _grid.Result;
			return PathStatus.Ready;
		}

		if (result != PathStatus.InProgress)
		{
			if (_chain!.Count == 1)
			{
				_host.Log("failed to grid based pathfind from the creatures position to the starting path point.");
				return PathStatus.Failed;
			}

			// Dropping the first chain point restarts the leg toward the next point on a later
			// call.
			_chain!.RemoveAt(0);
		}

		return PathStatus.InProgress;
	}

	/// <summary>
	/// The end leg: a straight line from the last chain point when the test from the destination allows it, else the grid.
	/// When the grid fails, the last chain point is dropped and the previous one tried; with a single point left the leg fails.
	/// </summary>
	private PathStatus EndLeg(long entry)
	{
		var nextEnd = ChainPoint(_chain!.Count - 1, Destination.Z);
		_ignoreCreatures = false;
		// A result of -3 from the destination side is also taken as a usable straight end leg.
		if (_host.LineTest(Destination, GameGeometry.Flat(nextEnd), _perspace, LegIgnoresCreatures) is 1 or -3)
		{
			_endLeg = [nextEnd, Destination];
			return PathStatus.Ready;
		}
		var result = _grid.Step(nextEnd, Destination, _perspace, _range, LegIgnoresCreatures, entry, StepBudget);
		if (result == PathStatus.Ready)
		{
			_endLeg = _grid.Result;
			return PathStatus.Ready;
		}

		if (result != PathStatus.InProgress)
		{
			if (_chain!.Count == 1)
			{
				_host.Log("failed to grid based pathfind from the ending path point ot the destiantion.");
				return PathStatus.Failed;
			}

			_chain!.RemoveAt(_chain.Count - 1);
		}

		return PathStatus.InProgress;
	}

	/// <summary>Passes every query to the inner host, adding the request's creature waiver to the line tests.</summary>
	private sealed class StepHost : IPathPlanningHost
	{
		private readonly PathRequest _request;
		private readonly IPathPlanningHost _inner;

		public StepHost(PathRequest request, IPathPlanningHost inner)
		{
			_request = request;
			_inner = inner;
		}

		public int LineTest(Vector3 from, Vector2 to, float radius, bool ignoreCreatures)
			=> _inner.LineTest(from, to, radius, ignoreCreatures || _request._ignoreCreatures);

		public bool LineClear(Vector3 from, Vector2 to, float radius, bool ignoreCreatures)
			=> _inner.LineClear(from, to, radius, ignoreCreatures || _request._ignoreCreatures);

		public bool NearestPointLineClear(Vector3 from, Vector2 to, float radius)
			=> _inner.NearestPointLineClear(from, to, radius);

		public float Floor(Vector2 point, float referenceZ) => _inner.Floor(point, referenceZ);

		public ConnectionBlocker? CreatureOnConnection(Vector2 from, Vector2 to) => _inner.CreatureOnConnection(from, to);

		public bool ConnectionBlockedByObject(Vector2 from, Vector2 to, float radius)
			=> _inner.ConnectionBlockedByObject(from, to, radius);

		public bool StandableAt(Vector3 position) => _inner.StandableAt(position);

		public Vector3 SafeSpot(Vector3 position, float range) => _inner.SafeSpot(position, range);

		public void MoveMover(Vector3 position) => _inner.MoveMover(position);

		public long Microseconds => _inner.Microseconds;

		public void Log(string message) => _inner.Log(message);
	}

	private enum State
	{
		Init,
		Search,
		StartLeg,
		EndLeg,
		Assemble,
	}
}
