using System.Numerics;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// One resumable grid query. Cells are laid out along the line from the
/// goal to the start, spaced by the personal space, each at the floor
/// height under it. The search is bounded iterative deepening over the
/// eight neighbouring cells that pass a line test, with jump moves toward
/// the goal radius. It is time-sliced, and a slow first pass that made
/// progress returns its best partial chain.
/// </summary>
public sealed class GridPlanner
{
    private readonly IPathPlanningHost _host;

    public const int MaxExpansions = 64;
    public const int InitialSlack = 2;
    public const int BoundStep = 2;
    public const int MaxSlack = 36;

    // Jump length as a fraction of the goal radius.
    public const float JumpFraction = 0.8333f;

    private readonly TranspositionTable _table;
    // Current search chain and the best partial chain so far.
    private readonly List<(int I, int J, Vector3 Position)> _chain = new();
    private List<(int I, int J, Vector3 Position)> _partial = new();
    private int _bestManhattan = int.MaxValue;

    // Fresh-search guard: match only when both ends unchanged.
    private Vector3? _savedStart, _savedGoal;

    private int _bound;
    private int _expansions;
    private bool _abort;

    // Query geometry - unit axes (i grows across, j along) scaled to the space.
    private Vector3 _start, _goal;
    private Vector2 _origin, _axisI, _axisJ;
    private int _n, _radius;
    private float _perspace;
    private bool _ignoreCreatures;

    public GridPlanner(IPathPlanningHost host)
    {
        _host = host;
        _table = TranspositionTable.ForGrid();
    }

    /// <summary>The bound of each pass run.</summary>
    public List<int> PassBounds { get; } = new();
    public int Expansions => _expansions;
    public List<Vector3> Result { get; private set; } = new();

    /// <summary>
    /// Advance toward the goal until Ready, or Failed when a bound is
    /// spent. After the first pass it stops once <paramref name="budget"/>
    /// ticks from <paramref name="entry"/> are spent; a repeated call with
    /// the same ends resumes the search.
    /// </summary>
    public PathStatus Step(System.Numerics.Vector3 start, System.Numerics.Vector3 goal, float perspace,
        float range, bool ignoreCreatures, long entry, long budget)
    {
        // The raw perspace feeds the line tests, while the cell spacing below uses a floor of 0.1
        // so a zero or negative space cannot collapse the grid.
        _perspace = perspace; _ignoreCreatures = ignoreCreatures;
        float personal = MathF.Max(perspace, 0.1f);
        // Goal radius in cells; with no personal space the range is taken as a cell count
        // directly. For example range 5 and perspace 2 give a radius of 2.
        _radius = perspace > 0 ? (int)MathF.Truncate(range / perspace) : (int)MathF.Truncate(range);
        // A fresh search starts only when either end moved by 0.01 or more (squared distance
        // 0.0001); otherwise the bound, table and best partial chain carry over and the search
        // resumes.
        if (_savedStart is not { } s || _savedGoal is not { } sg
            || Vector3.DistanceSquared(s, start) >= 0.0001f || Vector3.DistanceSquared(sg, goal) >= 0.0001f)
        {
            _start = start; _goal = goal;
            _origin = new Vector2(goal.X, goal.Y);
            var offset = new Vector2(start.X - goal.X, start.Y - goal.Y);
            float length = offset.Length();
            // When start and goal coincide in the plane, a fixed direction keeps the axes finite
            // instead of dividing by zero.
            var direction = length > 0 ? offset / length : new Vector2(0, 1);
            _axisJ = direction * personal;
            // The i axis is the j axis turned a quarter turn, so the two axes are perpendicular
            // and the same length.
            _axisI = new Vector2(direction.Y, -direction.X) * personal;
            // Start cell index along j, rounded to nearest: a length of 7 with spacing 2 gives 3.5
            // + 0.5, truncated to 4.
            _n = (int)MathF.Truncate(length / personal + 0.5f);
            _table.Reset();
            // The loop adds BoundStep before each pass, so the first pass runs at n + 4.
            _bound = _n + InitialSlack;
            _partial = new();
            _bestManhattan = int.MaxValue;
            _savedStart = start; _savedGoal = goal;
        }
        // Snapshot used to tell whether this call improved the closest approach to the goal.
        int priorBest = _bestManhattan;
        int passCount = 0;
        while (_bound < _n + MaxSlack)
        {
            // At least one pass always runs per call, even when the budget is already spent on
            // entry.
            if (passCount > 0 && _host.Microseconds - entry >= budget) break;
            _bound += BoundStep;
            PassBounds.Add(_bound);
            long passStart = _host.Microseconds;
            _expansions = 0; _abort = false;
            _chain.Clear();
            bool found = Dfs(0, _n, _start, 0, _bound, 0);
            passCount++;
            if (found)
            {
                Result = _chain.Select(c => c.Position).ToList();
                return PathStatus.Ready;
            }
            long passDuration = _host.Microseconds - passStart;
            // A slow first pass that made progress returns its best partial chain.
            bool slowButProgressing = passCount == 1 && !_abort && _partial.Count > 1;
            // A partial result is taken only on the first pass of a call, only if it was not cut
            // off by the expansion cap, and only if the pass took four budgets, or one budget
            // without getting closer than before.
            if (slowButProgressing && (passDuration >= 4 * budget || (passDuration >= budget && _bestManhattan >= priorBest)))
            {
                Result = _partial.Select(c => c.Position).ToList();
                return PathStatus.Ready;
            }
        }
        if (_bound >= _n + MaxSlack) { _host.Log("Exceeded limits:Max search deapth"); return PathStatus.Failed; }
        long spent = _host.Microseconds - entry;
        // These time checks apply only when a single pass ran; a call that fit several passes
        // returns InProgress.
        if (passCount == 1 && spent >= 40 * budget) { _host.Log("Exceeded limits:Time limit"); return PathStatus.Failed; }
        if (passCount == 1 && spent >= 10 * budget && _bestManhattan >= priorBest)
        {
            _host.Log("Exceeded limits:Distance to goal");
            return PathStatus.Failed;
        }
        return PathStatus.InProgress;
    }

    /// <summary>(i, j) cell in world space at the path point's height.</summary>
    public Vector3 CellPosition(int i, int j, float referenceZ)
    {
        var xy = _origin + _axisI * i + _axisJ * j;
        return new Vector3(xy, _host.Floor(xy, referenceZ));
    }

    /// <summary>
    /// The origin is always a goal; a cell within the radius counts only after at least one move,
    /// so a start already inside the radius still takes a step.
    /// </summary>
    private bool IsGoal(int i, int j, int depth) => (i == 0 && j == 0) || (depth > 0 && i * i + j * j <= _radius * _radius);

    private bool Dfs(int i, int j, Vector3 position, int g, int remaining, int depth)
    {
        // Trims entries left by a deeper sibling branch so the chain holds exactly the current
        // path.
        if (_chain.Count > depth) _chain.RemoveRange(depth, _chain.Count - depth);
        _chain.Add((i, j, position));
        int manhattan = Math.Abs(i) + Math.Abs(j);
        // Records the chain on strict improvement only, so the earliest chain reaching a given
        // distance is kept.
        if (manhattan < _bestManhattan) { _bestManhattan = manhattan; _partial = _chain.ToList(); }
        if (IsGoal(i, j, depth)) return true;
        // Cells still needed to reach the radius; it can be negative, so cells inside the radius
        // are never cut by the bound.
        int needed = manhattan - _radius;
        if (remaining < needed || _table.Prunes(i, j, g, remaining)) return false;
        // The cap sets a flag rather than returning, so this node and every ancestor stop at their
        // next successor check.
        if (++_expansions >= MaxExpansions) _abort = true;
        foreach (var (i2, j2, step) in Successors(i, j, position, g, remaining))
        {
            if (_abort) break;
            if (Dfs(i2, j2, CellPosition(i2, j2, position.Z), g + step, remaining - step, depth + 1))
                return true;
        }
        // Stored only after every successor failed, so the table records dead ends for this g and
        // remaining budget.
        _table.Store(i, j, g, remaining);
        return false;
    }

    private bool Clear(Vector3 from, Vector3 to) => _host.LineClear(from, new Vector2(to.X, to.Y), _perspace, _ignoreCreatures);

    internal List<(int I, int J, int Step)> Successors(int i, int j, Vector3 position, int g, int remaining)
    {
        // With four steps left, and on a six-step cadence otherwise, a
        // clear jump is preferred when there is one.
        bool jumpCadence = remaining == 4 || (remaining > 4 && g % 6 == 4);
        // When a jump is clear it is the only successor, and the usual neighbours are not tried.
        if (jumpCadence && Jump(i, j, position) is { } jumped) return new() { jumped };
        var openList = new List<(int I, int J, int Step)>();
        var keys = new List<float>();
        for (int dJ = -1; dJ <= 1; dJ++)
            for (int di = -1; di <= 1; di++)
            {
                if (di == 0 && dJ == 0) continue;
                int i2 = i + di, j2 = j + dJ;
                if (!Clear(position, CellPosition(i2, j2, position.Z))) continue;
                // Step cost is 1 for straight moves and 2 for diagonals, matching the Manhattan
                // key.
                openList.Add((i2, j2, Math.Abs(di) + Math.Abs(dJ)));
                keys.Add(Math.Abs(i2) + Math.Abs(j2));
                // Keeps neighbours sorted by Manhattan distance to the goal cell, so the closest
                // is tried first.
                PathPointSearch.SwapDown(openList, keys);
            }
        return openList;
    }

    /// <summary>
    /// A jump toward the goal radius, or with a small radius straight to
    /// the goal; where that line is blocked, the jump is bisected toward
    /// the cell for the farthest clear one.
    /// </summary>
    private (int I, int J, int Step)? Jump(int i, int j, Vector3 position)
    {
        int ni = 0, nj = 0;
        if (_radius < 2)
        {
            if (Clear(position, CellPosition(0, 0, position.Z))) return (0, 0, Math.Abs(i) + Math.Abs(j));
        }
        else
        {
            int sq = i * i + j * j;
            // Scales the current cell toward the origin to 0.8333 of the radius; at (0, 12) with
            // radius 6, scale is 0.4166 and the target is (0, 4).
            float scale = _radius / MathF.Sqrt(sq) * JumpFraction;
            ni = (int)MathF.Truncate(i * scale);
            nj = (int)MathF.Truncate(j * scale);
            // The full jump is tried only from outside the radius; otherwise the bisection below
            // still runs toward the computed cell.
            if (sq >= _radius * _radius && Clear(position, CellPosition(ni, nj, position.Z)))
                return (ni, nj, Math.Abs(ni - i) + Math.Abs(nj - j));
        }
        (int I, int J, int Step)? counter = null;
        // Binary search on the fraction of the jump: a clear cell moves it outward, a blocked one
        // inward, halving the step until it is under 0.005.
        float shrink = 0.5f, shrinking = 0.25f;
        do
        {
            int y = i + (int)MathF.Truncate(shrink * (ni - i));
            int x = j + (int)MathF.Truncate(shrink * (nj - j));
            // The current cell itself is never returned as a jump.
            if ((y != i || x != j) && Clear(position, CellPosition(y, x, position.Z)))
            { counter = (y, x, Math.Abs(y - i) + Math.Abs(x - j)); shrink += shrinking; }
            else shrink -= shrinking;
            shrinking /= 2;
        } while (shrinking > 0.005f);
        return counter;
    }
}
