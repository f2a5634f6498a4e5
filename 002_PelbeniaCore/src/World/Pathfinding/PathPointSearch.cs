using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// Resumable iterative-deepening search over a path-point graph, with a
/// closest-point lookup. Connections blocked by objects are skipped; a
/// creature on a connection lengthens it by a detour.
/// </summary>
public sealed class PathPointSearch
{
    private readonly PthFile _graph;
    private readonly IPathPlanningHost _host;
    private float _perspace;

    public PathPointSearch(PthFile graph, IPathPlanningHost host, float perspace)
    {
        this._graph = graph;
        this._host = host;
        this._perspace = perspace;
    }

    public PthFile Graph => _graph;

    public const float RingStep = 10f;
    public const int MaxRings = 50;
    public const float InitialBound = 10f;
    public const int MaxExpansions = 4096;

    private readonly TranspositionTable _table = TranspositionTable.ForPoints();
    private readonly Dictionary<int, bool> _objectBlocked = new();
    private readonly List<int> _chain = new();

    // Saved state for resuming a time-sliced search.
    private Vector3? _savedStart;
    private Vector3? _savedDestination;
    private float _savedBound;
    private int _expansions;
    private bool _abort;

    /// <summary>The bound of each pass run.</summary>
    public List<float> PassBounds { get; } = new();
    public int Expansions => _expansions;

    public Vector2 Position(int point) => _graph.Points[point].Position;

    /// <summary>
    /// The closest line-clear point, searched in square rings 10 units
    /// wide; the first ring holding a clear point wins, ties going to the
    /// earlier index.
    /// </summary>
    public int? FindClosest(Vector3 from)
    {
        var source = new Vector2(from.X, from.Y);
        var points = _graph.Points;
        for (int ring = 1; ring <= MaxRings; ring++)
        {
            float bound = RingStep * ring;
            // Points already inside the previous ring are skipped; the 0.01 margin keeps points on
            // that edge in this ring.
            float inner = RingStep * (ring - 1) - 0.01f;
            int best = -1; float bestDist = float.MaxValue;
            for (int p = 0; p < points.Length; p++)
            {
                float dx = MathF.Abs(points[p].Position.X - source.X), dy = MathF.Abs(points[p].Position.Y - source.Y);
                if (dx > bound || dy > bound) continue;
                if (ring > 1 && dx < inner && dy < inner) continue;
                float distance = Vector2.DistanceSquared(points[p].Position, source);
                // The line test runs only for a point nearer than the current best, saving tests
                // on farther points.
                if (distance >= bestDist || !_host.NearestPointLineClear(from, points[p].Position, _perspace)) continue;
                best = p; bestDist = distance;
            }
            // A clear point in an inner ring wins even when a nearer one by straight distance
            // exists only in an outer ring's corner.
            if (best >= 0) return best;
        }
        return null;
    }

    /// <summary>The path the last successful search found, in point order.</summary>
    public IReadOnlyList<int> Chain => _chain;

    /// <summary>
    /// Iterative-deepening search from <paramref name="a"/> to
    /// <paramref name="b"/>; each pass widens the bound by a quarter of the
    /// start-destination distance. Between passes, once
    /// <paramref name="budgetSpent"/> reports true, the bound is saved and
    /// InProgress returned; a repeated call with the same ends resumes it.
    /// </summary>
    public Outcome Search(int a, int b, Vector3 start, Vector3 destination, Func<bool> budgetSpent)
    {
        _chain.Clear();
        // Equal ends finish at once, without touching the saved state or the table.
        if (a == b) { _chain.Add(a); return Outcome.Found; }
        float step = Vector3.Distance(destination, start) / 4f;
        float bound;
        if (_savedStart is not { } s || _savedDestination is not { } sd
            || Vector3.DistanceSquared(s, start) >= 0.0001f || Vector3.DistanceSquared(sd, destination) >= 0.0001f)
        { _table.Reset(); bound = InitialBound + step; }
        else bound = _savedBound + step;
        _goal = b;
        bool first = true;
        while (true)
        {
            // Between passes only: the first pass of every call runs even if the budget is already
            // spent.
            if (!first && budgetSpent()) { _savedStart = start; _savedDestination = destination; _savedBound = bound; return Outcome.InProgress; }
            bound += step;
            PassBounds.Add(bound);
            _expansions = 0; _abort = false;
            _chain.Clear();
            if (Dfs(a, 0f, bound, 0)) return Outcome.Found;
            // Only the expansion cap ends the search; the bound otherwise keeps growing, so an
            // unreachable goal runs until the cap or the budget stops it.
            if (_abort) { _host.Log("we exceeded 4096 levels of searching.. "); return Outcome.Exceeded; }
            first = false;
        }
    }

    private bool Dfs(int node, float g, float remaining, int depth)
    {
        // Drops entries from an abandoned deeper branch before appending this node.
        if (_chain.Count > depth) _chain.RemoveRange(depth, _chain.Count - depth);
        _chain.Add(node);
        var nodePosition = Position(node);
        float distanceToGoal = Vector2.Distance(nodePosition, Position(_goal));
        if (node == _goal) return true;
        // Straight-line distance to the goal is the lower bound on remaining cost.
        if (remaining < distanceToGoal || _table.Prunes(nodePosition.X, nodePosition.Y, g, remaining)) return false;
        if (++_expansions >= MaxExpansions) _abort = true;
        var moves = Successors(node);
        // Unlike the grid search, the entry is stored before expanding, so a later visit with no
        // better budget is pruned even mid-search.
        _table.Store(nodePosition.X, nodePosition.Y, g, remaining);
        foreach (var (next, cost) in moves)
        {
            if (_abort) break;
            if (Dfs(next, g + cost, remaining - cost, depth + 1)) return true;
        }
        return false;
    }

    /// <summary>
    /// The open connections of a node that no object blocks, ordered by
    /// ascending distance to the goal; a creature on a connection
    /// lengthens it by a detour around the creature.
    /// </summary>
    public List<(int Node, float Weight)> Successors(int node)
    {
        var source = Position(node);
        var goal = Position(_goal);
        var open = new List<(int Node, float Weight)>();
        var keys = new List<float>();
        var selected = _graph.Points[node];
        for (int i = 0; i < selected.ConnectionCount; i++)
        {
            int connected = _graph.Connections[selected.FirstConnection + i];
            var destination = Position(connected);
            float weight = Vector2.Distance(source, destination);
            // Detour around a creature on the connection.
            if (weight > 0 && _host.CreatureOnConnection(source, destination) is { } blocker)
            {
                var direction = (destination - source) / weight;
                // The detour point sits beside the creature, offset sideways by its space plus the
                // mover's; the cost becomes the two legs through it.
                var awayPoint = blocker.Centre + new Vector2(-direction.Y, direction.X) * (blocker.PersonalSpace + _perspace);
                weight = Vector2.Distance(source, awayPoint) + Vector2.Distance(awayPoint, destination);
            }
            // Object blocking is cached per connection.
            int flatLine = selected.FirstConnection + i;
            if (!_objectBlocked.TryGetValue(flatLine, out bool objectBlocked))
                _objectBlocked[flatLine] = objectBlocked = _host.ConnectionBlockedByObject(source, destination, _perspace);
            if (objectBlocked) continue;
            open.Add((connected, weight));
            keys.Add(Vector2.Distance(destination, goal));
            SwapDown(open, keys);
        }
        return open;
    }

    /// <summary>
    /// Moves the last entry toward the front past every key not smaller
    /// than its own, keeping the keys in ascending order.
    /// </summary>
    internal static void SwapDown<T>(List<T> items, List<float> keys)
    {
        // Walks down from the end, so an entry equal to its neighbour also moves ahead of it.
        for (int i = items.Count - 1; i >= 1; i--)
        {
            if (keys[i] <= keys[i - 1])
            {
                (items[i - 1], items[i]) = (items[i], items[i - 1]);
                (keys[i - 1], keys[i]) = (keys[i], keys[i - 1]);
            }
        }
    }

    private int _goal;
    internal void SetGoal(int goal) => _goal = goal;

    public enum Outcome { InProgress, Found, Exceeded }
}
