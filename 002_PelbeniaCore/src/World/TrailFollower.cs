/*
 * Steers one party follower along the leader's recorded trail. Each tick a small state machine
 * decides whether the follower rejoins the trail, walks back to its hold point, stands, or rides
 * the trail toward its target slot. While riding, the follower tracks a join point C on the trail
 * and blends between the trail itself and a parallel lane to one side, using per-side caches of
 * lane points that reset when walkmesh objects or the mine count change. Speed comes from the gap
 * to the slot, capped by stopping distance, turning and a rider ahead in file. Blocked steps fall
 * back through several retries before detours or regroups, and when the leader stops the follower
 * settles into a side slot. Per-follower state lives on the FollowEntry passed in the StepContext;
 * this object holds only caches and scratch buffers.
 */
using Pelbenia.Core.Formats.Walkmesh;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Holds lane caches and scratch buffers for one PartyFollowing; all per-follower state is read
/// from and written to the FollowEntry passed with each call.
/// </summary>
internal sealed class TrailFollower(PartyFollowing following)
{
    private PartyFollowing _following = following;
    /// <summary>
    /// Distance in metres from the trail to a full lane; Lane offsets by side times this, and
    /// lateral shares are measured against it.
    /// </summary>
    public const float LaneWidth = 1.5f;
    public const float HeadingSpan = 1f;
    public const float RideLag = 1f;
    public const float RideLagSpeed = 2f;
    public const float Gain = 1f;
    public const float NearCap = 1.2f;
    public const float FarCap = 1.5f;
    public const float FarDistance = 15f;
    /// <summary>
    /// Fraction of effective run speed used as the settle walking speed and as the minimum catch-up
    /// speed when the leader is stopped or slow.
    /// </summary>
    public const float SettleRunShare = 0.54f;
    /// <summary>
    /// Radius in metres: a follower at rest will not start while the rear follower's join point is
    /// within this of the leader.
    /// </summary>
    public const float StartGate = 7f;
    public const float LaneOpenAhead = 1.5f;
    public const float LaneFall = 1.5f;
    public const float LaneRise = 2f;
    public const float LaneRiseOpen = 5f;
    public const float LaneRiseAfter = 3f;
    /// <summary>
    /// Ride runs Shortcut once every this many ticks, or at once when ShortcutNow is set.
    /// </summary>
    public const int ShortcutTicks = 8;
    public const float ShortcutReach = 8f;
    public const float ShortcutSaving = 2f;
    /// <summary>
    /// Subtracted from the trail gap to a rider ahead before the stopping speed is computed in
    /// Ride's zipper rule.
    /// </summary>
    public const float FileSpacing = 1.5f;
    public const float ZipperAhead = 4f;
    /// <summary>
    /// Gaps smaller than this count as a tie in GivesWay, which then decides by entry Index.
    /// </summary>
    public const float ZipperTie = .05f;
    public const float CreatureHold = 1f;
    public const float StallRegroup = 1.7f;
    public const float DetourEvery = 3f;
    public const float JoinBack = 20f;
    public const float JoinReach = 20f;
    public const int JoinTries = 3;
    public const float OffPath = 2f;
    public const float HeldWant = .5f;
    public const float SettleReach = 1f;
    public const float SettleArrive = 0.05f;
    public const float SettleNear = 0.3f;
    public const float SettleHold = 1f;
    public const float SettleRing = 3f;
    /// <summary>
    /// A follower farther than this from its hold point V walks back to it when it cannot rejoin.
    /// </summary>
    public const float WalkBackFrom = 0.5f;

    /// <summary>
    /// Lane caches are indexed first by side (0 for side zero or positive, 1 for negative) and then
    /// by the wrapped trail slot.
    /// </summary>
    private readonly Vector3[][] _lanePoint = [new Vector3[256], new Vector3[256]];
    private readonly bool[][] _laneOpen = [new bool[256], new bool[256]];
    /// <summary>
    /// Trail stamp each cached lane was computed from; zero means empty, so Array.Clear invalidates
    /// every entry at once.
    /// </summary>
    private readonly int[][] _laneStamp = [new int[256], new int[256]];
    /// <summary>
    /// Trail.Writes at compute time; together with _laneFinal it decides whether a cached lane is
    /// still valid after later trail writes.
    /// </summary>
    private readonly int[][] _laneWrites = [new int[256], new int[256]];
    private readonly bool[][] _laneFinal = [new bool[256], new bool[256]];
    /// <summary>
    /// Start values no real state matches (the mine count is never -1), so the first Lane call
    /// always clears the stamps.
    /// </summary>
    private long _objectsVersion = long.MinValue;
    private int _mineCount = -1;
    /// <summary>
    /// Empty blocker list handed to Line in lane tests, in place of the StepContext blockers used
    /// by steering and joining.
    /// </summary>
    private readonly List<CreatureObject> _noBlockers = [];
    /// <summary>
    /// Scratch buffer for FindJoin, kept sorted by squared distance, nearest first.
    /// </summary>
    private readonly (float Dist2, Vector3 P, int Idx)[] _joinCandidates = new (float, Vector3, int)[JoinTries];

    /// <summary>
    /// Wall-slide rotations tried by Slide, 15° to 90° in 15° steps, in radians.
    /// </summary>
    private static readonly float[] SlideTurns = [0.2617994f, 0.5235988f, 0.7853982f, 1.0471976f, 1.308997f, 1.5707964f];

    private PartyFollowing Following => _following;
    private GameWorld World => _following.World;
    private LeaderTrail Trail => _following.Trail;

    /// <summary>
    /// Counts lane computations that missed the cache.
    /// </summary>
    internal long LanesComputed { get; set; }

    private static int SideIndex(float side) => side >= 0f ? 0 : 1;

    /// <summary>
    /// Returns the lane point for a trail index on one side and whether it is open for this
    /// creature; this form starts at recursion depth 0.
    /// </summary>
    internal (Vector3 Point, bool Open) Lane(int index, float side, CreatureObject who, List<TriggerObject> mines)
        => Lane(index, side, who, mines, 0);

    private (Vector3 Point, bool Open) Lane(int index, float side, CreatureObject who, List<TriggerObject> mines, int depth)
    {
        int sideIndex = SideIndex(side);
        int i = LeaderTrail.Wrap(index);
        // A walkmesh object change or a different mine count makes every cached lane stale; only
        // the stamps are cleared, since a zero stamp never hits.
        long version = World.Walkmesh?.ObjectsVersion ?? 0L;
        if (version != _objectsVersion || mines.Count != _mineCount)
        {
                _objectsVersion = version;
                _mineCount = mines.Count;
                Array.Clear(_laneStamp[0]);
                Array.Clear(_laneStamp[1]);
        }
        int stamp = Trail.Stamp(i);
        // A hit needs the same nonzero trail stamp; a lane whose forward metre was complete is
        // reused as is, any other only while Trail.Writes is unchanged.
        if (_laneStamp[sideIndex][i] == stamp && stamp != 0
                && (_laneFinal[sideIndex][i] || _laneWrites[sideIndex][i] == Trail.Writes))
                return (_lanePoint[sideIndex][i], _laneOpen[sideIndex][i]);
        LanesComputed++;
        Vector3 q = Trail[i].Position;
        // The trail direction at i is the chord from 1 m back to 1 m ahead, which smooths corners;
        // a chord under 5 cm (0.0025 squared) falls back to the recorded heading.
        Vector3 back = Along(i, -1f).P;
        (Vector3 front, bool complete) = Along(i, 1f);
        Vector2 d = GameGeometry.Flat(front) - GameGeometry.Flat(back);
        d = d.LengthSquared() > 0.0025f ? Vector2.Normalize(d) : LeaderTrail.Direction(Trail[i].Heading);
        // n is d turned clockwise, e.g. d = (0, 1) gives n = (1, 0), so side +1 places the lane on
        // that side at LaneWidth metres before FloorAt drops it onto the floor.
        Vector2 n = new(d.Y, -d.X);
        Vector3 point = Following.FloorAt(q + new Vector3(n * (side * LaneWidth), 0f));
        // Chaining to the previous lane point only applies to an entry written since the last reset
        // that is not the oldest one kept in the 256-slot ring.
        bool chained = Trail.Sequence(i) > 0 && Trail.Sequence(i) > 255 - Trail.Count;
        Vector3 previous = default;
        // Only the top call chains: the previous index is computed at depth 1, where chaining is
        // off, so recursion stops after one step. If the step from the previous lane point runs
        // against the trail step, the lane folds back inside a turn, so the point is pulled onto
        // the previous one.
        if (chained && depth == 0)
        {
                previous = Lane(i - 1, side, who, mines, depth + 1).Point;
                Vector3 qPrevious = Trail[i - 1].Position;
                if (Vector2.Dot(GameGeometry.Flat(point) - GameGeometry.Flat(previous), GameGeometry.Flat(q) - GameGeometry.Flat(qPrevious)) < 0f)
                        point = previous;
        }
        else
                chained = false;
        // Line tests use a radius 0.1 m under personal space, floored at zero; the walkability
        // test uses the full personal space and height.
        float radius = MathF.Max(0f, who.PersonalSpace - 0.1f);
        AreaWalkmesh walkmesh = World.Walkmesh;
        bool open = walkmesh == null || walkmesh.IsPositionWalkable(GameGeometry.Flat(point), point.Z, who.PersonalSpace, who.Size.Height, out _);
        // Open only if the point is walkable, outside mines, in a clear line from the trail point
        // and, when chained, from the previous lane point.
        open = open
                && !PartyFollowing.InMine(mines, who, point)
                && Following.Line(who, q, point, radius, _noBlockers) == FollowLine.Clear
                && (!chained || Following.Line(who, previous, point, radius, _noBlockers) == FollowLine.Clear);
        _lanePoint[sideIndex][i] = point;
        _laneOpen[sideIndex][i] = open;
        _laneStamp[sideIndex][i] = stamp;
        _laneWrites[sideIndex][i] = Trail.Writes;
        // complete is true only when Along found the full forward metre, meaning the trail already
        // extends 1 m past i.
        _laneFinal[sideIndex][i] = complete;
        return (point, open);
    }

    /// <summary>
    /// Walks metres along the trail from an entry, backward for negative values, measuring 2D
    /// distance and interpolating inside the last segment. Complete is false when the newest entry
    /// (forward) or a sequence-0 entry (backward) is reached first; the point stops there. Example:
    /// entries (0,0), (0,0.4), (0,1.2) and 1 m use 0.4, then 0.6 of the 0.8 segment, giving (0,1).
    /// </summary>
    private (Vector3 P, bool Complete) Along(int index, float metres)
    {
        int step = metres < 0f ? -1 : 1;
        float left = MathF.Abs(metres);
        Vector3 p = Trail[index].Position;
        int i = index;
        // Bounded to 255 steps so the loop cannot run past a full ring.
        for (int n = 0; n < 255; n++)
        {
                if (step > 0 ? i == Trail.Newest : Trail.Sequence(i) == 0)
                        return (p, false);
                int next = LeaderTrail.Wrap(i + step);
                Vector3 q = Trail[next].Position;
                float length = GameGeometry.Distance2D(p, q);
                if (length >= left && length > 0f)
                        return (p + (q - p) * (left / length), true);
                left -= length;
                p = q;
                i = next;
        }
        return (p, false);
    }

    /// <summary>
    /// Offset trail point: lambda 0 is the trail entry and 1 the full lane point, with a linear
    /// blend between, e.g. lambda 0.5 with the lane 1.5 m out gives 0.75 m.
    /// </summary>
    private Vector3 PathPoint(int index, float side, float lambda, CreatureObject who, List<TriggerObject> mines)
    {
        Vector3 q = Trail[index].Position;
        if (lambda <= 0.0001f || side == 0f)
                return q;
        Vector3 lane = Lane(index, side, who, mines).Point;
        return q + (lane - q) * lambda;
    }

    /// <summary>
    /// Offset path point for a position q on the segment ending at index: u is q's 2D distance from
    /// the segment start over the segment length, clamped to 0..1 (1 for segments under 1e-5 m),
    /// and blends between the offset points of both ends.
    /// </summary>
    private Vector3 PathAt(Vector3 q, int index, float side, float lambda, CreatureObject who, List<TriggerObject> mines)
    {
        if (lambda <= 0.0001f || side == 0f)
                return q;
        Vector3 to = Trail[index].Position;
        Vector3 from = Trail[index - 1].Position;
        float length = GameGeometry.Distance2D(from, to);
        float u = length > 1e-05f ? Math.Clamp(GameGeometry.Distance2D(from, q) / length, 0f, 1f) : 1f;
        // For an entry with sequence 0 the start end stays on the plain trail.
        Vector3 a = Trail.Sequence(index) > 0 ? PathPoint(index - 1, side, lambda, who, mines) : from;
        Vector3 b = PathPoint(index, side, lambda, who, mines);
        return Following.FloorAt(Vector3.Lerp(a, b, u));
    }

    /// <summary>
    /// Checks lanes forward from the join entry until metres of trail are covered, T is reached
    /// (unless pastT) or the newest entry; any closed lane on the way, including the last one
    /// checked, returns false. Distance is measured from C, not from the CIndex entry.
    /// </summary>
    private bool LaneOpen(FollowEntry e, float side, float metres, CreatureObject who, List<TriggerObject> mines, bool pastT = false)
    {
        Vector3 prev = e.C;
        float walked = 0f;
        for (int n = 0, i = e.CIndex; n < 256; n++, i = LeaderTrail.Wrap(i + 1))
        {
                if (!Lane(i, side, who, mines).Open)
                        return false;
                walked += GameGeometry.Distance2D(prev, Trail[i].Position);
                prev = Trail[i].Position;
                if (walked >= metres || (i == e.TIndex && !pastT) || i == Trail.Newest)
                        return true;
        }
        return true;
    }

    /// <summary>
    /// Signed distance of point from q across the smoothed trail direction at index, positive
    /// toward the side +1 lane; same direction rule as Lane.
    /// </summary>
    private float Lateral(Vector3 point, Vector3 q, int index)
    {
        Vector3 back = Along(index, -1f).P;
        Vector2 d = GameGeometry.Flat(Along(index, 1f).P) - GameGeometry.Flat(back);
        d = d.LengthSquared() > 0.0025f ? Vector2.Normalize(d) : LeaderTrail.Direction(Trail[index].Heading);
        return Vector2.Dot(GameGeometry.Flat(point) - GameGeometry.Flat(q), new Vector2(d.Y, -d.X));
    }

        /// <summary>
        /// Side from the sign of the slot offset's X, defaulting to +1 when X is zero.
        /// </summary>
        private static float DefaultSide(FollowEntry e)
        {
                int a = float.Sign(e.Offset.X);
                return a != 0 ? a : 1;
        }

    /// <summary>
    /// Puts an entry onto the trail at its join point C. Side follows where the body stands if it
    /// is more than 0.3 m off the trail, otherwise the current or default side. Lateral is the
    /// body's offset as a share of lane width, e.g. 0.9 m out on side +1 gives 0.6; a closed lane
    /// forces 0.
    /// </summary>
    internal void JoinAt(PartyFollowing.StepContext s)
    {
        FollowEntry e = s.Entry;
        Vector3 body = s.Creature.Position;
        float lateral = Lateral(body, e.C, e.CIndex);
        e.Side = float.Abs(lateral) > SettleNear ? float.Sign(lateral) : e.Side != 0 ? e.Side : DefaultSide(e);
        bool open = Lane(e.CIndex, e.Side, s.Creature, s.Mines).Open;
        e.Lateral = open ? Math.Clamp(lateral * e.Side / LaneWidth, 0f, 1f) : 0f;
        // Negative infinity makes every time-since check in Ride and LateralGoal pass at once; a
        // closed lane instead stamps now, so the lane cannot rise for about 3 s.
        e.LaneClosedAt = e.MergingAt = open ? double.NegativeInfinity : World.Time;
        e.Held = 0;
        e.HeldBy = FollowLine.Clear;
        e.ShortcutIn = 0;
        // State 1 is riding; Settle 0 drops any settle in progress.
        e.State = 1;
        e.Settle = 0;
    }

    /// <summary>
    /// Runs one follower step. States handled: -1 resets the hold point V and moves to 5; 5 tries
    /// Rejoin, else walks back or stands; 0 queues a planned walk; 6 to 9 join via JoinAt; 1 rides.
    /// Unknown states become -1.
    /// </summary>
    public void Tick(PartyFollowing.StepContext s, float dt)
    {
        FollowEntry e = s.Entry;
        // A walk-back settle (3) only survives in state 5.
        if (e.Settle == 3 && e.State != 5)
                e.Settle = 0;
        // A ride settle (1 walking, 2 arrived) ends as soon as the entry stops riding or the
        // leader moves; a riding entry then goes to 5 so the next pass rejoins.
        if ((e.Settle is 1 or 2) && (e.State != 1 || !Following.LeaderStopped))
        {
                bool ride = e.State == 1;
                e.Settle = 0;
                e.SettleHeld = 0;
                if (ride)
                        e.State = 5;
        }
        // At most four passes, so chains such as unknown to -1 to 5 to 1 still finish within one
        // tick; continue moves to the next pass and default's break only leaves the switch.
        // Example: state 6 joins on pass one and rides on pass two. Running out of passes stands
        // the creature.
        for (int guard = 0; guard < 4; guard++)
                switch (e.State)
                {
                        case -1:
                                e.V = s.Creature.Position;
                                e.State = 5;
                                continue;
                        case 5:
                                if (!Rejoin(s))
                                {
                                        if (!WalkBack(s, dt))
                                                Stand(s, dt);
                                        return;
                                }
                                // JoinAt leaves state 1, so the next pass rides; Rejoin sets 0
                                // when it wants a planned walk instead.
                                if (e.State != 0)
                                        continue;
                                Following.QueueWalkFor(s);
                                return;
                        case 0:
                                Following.QueueWalkFor(s);
                                return;
                        case 6:
                        case 7:
                        case 8:
                        case 9:
                                JoinAt(s);
                                continue;
                        case 1:
                                Ride(s, dt);
                                return;
                        default:
                                e.State = -1;
                                break;
                }
        Stand(s, dt);
    }

    /// <summary>
    /// Tries to put the entry back on the trail and returns false when it should stay where it is;
    /// trails of four entries or fewer are never joined.
    /// </summary>
    private bool Rejoin(PartyFollowing.StepContext s)
    {
        FollowEntry e = s.Entry;
        CreatureObject body = s.Creature;
        if (Trail.Count <= 4)
                return false;
        // After a leader change the follower waits until it is at least 7 m (3D) from the leader
        // before rejoining.
        if (e.LeaderChangeHold)
        {
                if (Vector3.Distance(body.Position, s.Leader.Position) < 7f)
                        return false;
                e.LeaderChangeHold = false;
        }
        Following.RecomputeTargets();
        // A target at the origin with index 0 counts as unset and is replaced by a trail point
        // RegroupDistance back, when PointBack finds one.
        if (e.T == Vector3.Zero && e.TIndex == 0 && Trail.PointBack(e.RegroupDistance, -1) is { } back)
        {
                e.T = back.Item1;
                e.TIndex = back.Item2;
        }
        (Vector3 C, int CIndex)? join = FindJoin(s);
        if (join is (var jC, var jIndex))
        {
                e.C = jC;
                e.CIndex = jIndex;
                JoinAt(s);
                return true;
        }
        // No reachable join: stay put before NextMineWalk or while PartyFollowing pins the entry,
        // else state 0 asks Tick to queue a planned walk.
        if (World.Time < e.NextMineWalk || Following.StaysPinnedFor(s))
                return false;
        e.State = 0;
        return true;
    }

    /// <summary>
    /// Finds where to step onto the trail: up to JoinTries nearest candidates within JoinReach of
    /// the body, drawn from T and the entries behind it for up to JoinBack metres of trail, are
    /// tried nearest first; the first with a clear line from the body that does not cross a mine
    /// wins.
    /// </summary>
    internal (Vector3 C, int CIndex)? FindJoin(PartyFollowing.StepContext s)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        Vector3 body = creature.Position;
        int found = 0;

        // Keeps the candidates sorted: fill a free slot, or replace the farthest if closer, then
        // bubble the new one forward. Example with 4, 9, 16: a new 1 replaces 16 and moves to the
        // front, giving 1, 4, 9.
        void Consider(Vector3 point, int index)
        {
                float dist2 = Vector2.DistanceSquared(GameGeometry.Flat(point), GameGeometry.Flat(body));
                if (dist2 > JoinReach * JoinReach)
                        return;
                int slot;
                if (found < JoinTries)
                        slot = found++;
                else if (dist2 < _joinCandidates[JoinTries - 1].Dist2)
                        slot = JoinTries - 1;
                else
                        return;
                _joinCandidates[slot] = (dist2, point, index);
                for (int t = slot; t > 0 && _joinCandidates[t].Dist2 < _joinCandidates[t - 1].Dist2; t--)
                        (_joinCandidates[t], _joinCandidates[t - 1]) = (_joinCandidates[t - 1], _joinCandidates[t]);
        }

        Array.Clear(_joinCandidates);
        Consider(e.T, e.TIndex);
        Vector3 prev = e.T;
        float walked = 0f;
        int count = Trail.Count;
        // Walks backward from the entry before TIndex; the entry that pushes walked past JoinBack
        // is still considered, and a sequence-0 entry is the last one.
        for (int n = 0, i = LeaderTrail.Wrap(e.TIndex - 1); n < count && walked < JoinBack; n++, i = LeaderTrail.Wrap(i - 1))
        {
                Vector3 q = Trail[i].Position;
                walked += GameGeometry.Distance2D(prev, q);
                prev = q;
                Consider(q, i);
                if (Trail.Sequence(i) == 0)
                        break;
        }
        float radius = MathF.Max(0f, creature.PersonalSpace - 0.1f);
        for (int k = 0; k < found; k++)
        {
                (_, Vector3 point, int index) = _joinCandidates[k];
                // Unlike lane tests, this line check uses the step's blockers.
                if (Following.Line(creature, body, point, radius, s.Blockers) == FollowLine.Clear && !PartyFollowing.OnMine(s, body, point))
                        return (point, index);
        }
        return null;
    }

    /// <summary>
    /// Stops the creature in place, clearing every motion value and passing speed 0 to SetClip.
    /// </summary>
    private void Stand(PartyFollowing.StepContext s, float dt)
    {
        FollowEntry e = s.Entry;
        e.BodySpeed = 0f;
        e.BodyVelocity = Vector3.Zero;
        e.TurnVelocity = 0f;
        e.SinceTick = 0f;
        e.Speed = 0f;
        Following.Standing(s, s.Creature.Position);
        Following.SetClip(s.Creature, 0f);
    }

    /// <summary>
    /// Rides the trail toward the target slot for one tick: picks a goal on the offset path at C,
    /// derives a wanted speed from the distance left, turns toward a look-ahead carrot, steps with
    /// fallbacks when blocked, then projects C forward and adjusts the lane share.
    /// </summary>
    private void Ride(PartyFollowing.StepContext s, float dt)
    {
        FollowEntry e = s.Entry;
        CreatureObject body = s.Creature;
        CreatureObject leader = s.Leader;
        Vector3 p = body.Position;
        float facing0 = body.Facing;
        List<TriggerObject> mines = s.Mines;
        if (e.Side == 0)
                e.Side = DefaultSide(e);
        // An active settle takes over riding entirely.
        if (e.Settle != 0)
        {
                SettleStep(s, dt);
                return;
        }
        // ShortcutIn counts down each tick; at zero or on request it resets and Shortcut may jump
        // C forward.
        if (--e.ShortcutIn <= 0 || e.ShortcutNow)
        {
                e.ShortcutIn = ShortcutTicks;
                e.ShortcutNow = false;
                Shortcut(s);
        }
        Vector3 goal = PathAt(e.C, e.CIndex, e.Side, e.Lateral, body, mines);
        float offGoal = GameGeometry.Distance2D(p, goal);
        // Distance left is the trail distance from C to T (0 once C is not behind T) plus any
        // sideways error beyond 0.3 m.
        bool ahead = Trail.IsAhead(e.C, e.CIndex, e.T, e.TIndex);
        float toSlot = ahead ? Following.TrailDistanceOf(e.C, e.CIndex, e.T, e.TIndex) : 0f;
        float remaining = toSlot + MathF.Max(0f, offGoal - SettleNear);
        float speed = e.BodySpeed;
        float leaderSpeed = Following.LeaderSpeed;
        bool stopped = Following.LeaderStopped;
        float run = MathF.Max(1f, body.EffectiveRunSpeed);
        float stopShort = StopShort(e);
        // Lag grows with leader speed from stopShort when stopped to RideLag at 2 m/s or more;
        // e.g. stopShort 0 and a leader at 1 m/s give 0.5 m.
        float lag = stopped ? stopShort : stopShort + (RideLag - stopShort) * Math.Clamp(leaderSpeed / RideLagSpeed, 0f, 1f);
        // With the leader stopped and C within 1 m of the stop-short point, settling begins;
        // within 5 cm BeginSettle may stay in place when no slot is usable.
        if (stopped && toSlot - stopShort <= SettleReach && BeginSettle(s, toSlot - stopShort <= SettleArrive))
        {
                SettleStep(s, dt);
                return;
        }
        // While the leader moves, its distance past the newest trail entry adds to the gap, since
        // the trail lags its live position.
        float leaderLead = stopped ? 0f : GameGeometry.Distance2D(Following.LeaderAtTick, Trail[Trail.Newest].Position);
        e.RideGap = remaining + leaderLead - lag;
        float stopDistance = MathF.Max(0f, remaining - stopShort);
        // Match the leader and close the gap at Gain per metre, never negative: a leader at 1.5
        // m/s with a 0.4 m gap gives 1.9 m/s.
        float want = MathF.Max(0f, leaderSpeed + Gain * e.RideGap);
        // With the leader stopped or below 0.3 m/s, a minimum approach speed keeps the follower
        // closing: 54% of run speed, but no more than the stopping speed for the distance left.
        if (stopped || leaderSpeed < SettleNear)
                want = MathF.Max(want, MathF.Min(SettleRunShare * run, FollowSteering.StoppingSpeed(stopDistance, dt)));
        // Never faster than still allows stopping within the distance left plus 0.2 s of leader
        // travel.
        want = MathF.Min(want, FollowSteering.StoppingSpeed(stopDistance + leaderSpeed * 0.2f, dt));
        float cap = MathF.Max(run, leaderSpeed);
        // Hard cap over the larger of run and leader speed: times 1.2 within 15 m, times 1.5
        // beyond, e.g. run 4 m/s at 20 m gives 6 m/s.
        want = MathF.Min(want, cap * (remaining <= FarDistance ? NearCap : FarCap));
        // With another entry present the rear entry gates starting; alone, this entry does.
        FollowEntry rear = Other(e) != null ? Following.Rear() : e;
        // At rest and within 2 m of the goal, the follower does not start while the rear join
        // point is within 7 m (3D) of the leader.
        if (speed <= 0f && offGoal < OffPath && Vector3.DistanceSquared(rear.C, leader.Position) < StartGate * StartGate)
                want = 0f;
        // At rest with under 5 cm left, it stays at rest.
        if (stopDistance <= SettleArrive && speed <= 0f)
                want = 0f;
        CreatureObject waitingOn = null;
        FollowEntry other = Other(e);
        // Zipper rule: when the other rider's lane position is within 1 m of this one's and this
        // entry gives way, speed is held to keep FileSpacing behind it; the other's speed is added
        // in full from a 1.5 m gap, scaled from 0 at 1 m, e.g. half at 1.25 m.
        if (other != null && other.State == 1 && MathF.Abs(LateralGoal(e) - LateralGoal(other)) * LaneWidth < 1f && GivesWay(e, other))
        {
                float gap = MathF.Max(0f, SignedGap(e, other));
                float keep = FollowSteering.StoppingSpeed(gap - FileSpacing, dt) + other.BodySpeed * Math.Clamp((gap - 1f) / 0.5f, 0f, 1f);
                // Wanting to move but held behind a stopped rider: remembered so a zero-length
                // step can still report the block.
                if (want > 0.5f && keep < 0.1f && other.BodySpeed < 0.1f)
                        waitingOn = World.Get<CreatureObject>(other.Id);
                want = MathF.Min(want, keep);
        }
        // The carrot lies LookAhead(speed) along the trail measured from the goal, so the body
        // aims ahead of C rather than at it.
        float look = FollowSteering.LookAhead(speed);
        Vector3 carrot = goal;
        if (ahead && look - offGoal > 0.001f)
        {
                (Vector3 at, int atIndex, _) = Trail.Advance(e.C, e.CIndex, look - offGoal, e.T, e.TIndex);
                carrot = PathAt(at, atIndex, e.Side, e.Lateral, body, mines);
        }
        Vector2 toCarrot = GameGeometry.Flat(carrot) - GameGeometry.Flat(p);
        float carrotDistance = toCarrot.Length();
        // At rest, the stored look direction stands in for facing, so a standing follower turns
        // from where it last looked.
        float heading = speed <= 0f && e.Look.LengthSquared() > 1e-08f ? GameGeometry.FacingOf(e.Look) : facing0;
        // passed: the carrot is within 0.6 m but not in front and the slot is reached; no turn is
        // made and want drops to 0.
        bool passed = carrotDistance < 0.6f && Vector2.Dot(toCarrot, Direction(heading)) <= 0f && toSlot - stopShort <= SettleArrive;
        float psi = facing0;
        bool turns = !passed && carrotDistance > 0.001f && (want > 0f || speed > 0f);
        if (turns)
        {
                if (speed <= 0f && e.Look.LengthSquared() > 1e-08f)
                        psi = facing0 = GameGeometry.FacingOf(e.Look);
                float target = GameGeometry.FacingOf(toCarrot);
                float turn = FollowSteering.Wrap(target - psi);
                // Near a full reversal (over 162°) while already turning the other way, keep
                // turning that way round the long side instead of flipping direction.
                if (MathF.Abs(turn) > 2.8274333f && e.TurnVelocity != 0f && MathF.Sign(turn) != MathF.Sign(e.TurnVelocity))
                        target = psi + MathF.Sign(e.TurnVelocity) * (MathF.Tau - MathF.Abs(turn));
                psi = FollowSteering.Turn(psi, target, dt);
                float left = FollowSteering.Wrap(target - psi);
                // More than 90° still to turn means turning in place at zero wanted speed;
                // otherwise TurnCap limits speed for the carrot distance and remaining angle.
                want = MathF.Abs(left) > MathF.PI / 2f ? 0f : MathF.Min(want, FollowSteering.TurnCap(carrotDistance, left));
        }
        else
                want = 0f;
        speed = FollowSteering.Accelerate(speed, want, dt);
        float step = speed * dt;
        float radius = MathF.Max(0f, body.PersonalSpace - 0.1f);
        Vector2 moved = Vector2.Zero;
        bool onTrail = false;
        FollowLine line = FollowLine.Clear;
        CreatureObject blocker = null;
        Vector3 probeTo = default;
        bool mine = false;
        // A blocked step is retried in order: toward the offset path point at C (or the next entry
        // when within 10 cm), into the other lane when a creature blocks, back onto the plain
        // trail, then sliding along a wall. line keeps the first probe's result so later fallbacks
        // know what blocked.
        if (step > 1e-06f)
        {
                Vector3 next = Following.FloorAt(p + new Vector3(Direction(psi) * step, 0f));
                FollowLine result = Probe(s, p, next, radius, out blocker, out mine);
                line = result;
                probeTo = next;
                bool steered = false;
                if (result != FollowLine.Clear)
                {
                        Vector3 toward = PathPoint(e.CIndex, e.Side, e.Lateral, body, mines);
                        if (GameGeometry.Distance2D(toward, p) < 0.1f && e.CIndex != Trail.Newest && e.CIndex != e.TIndex)
                                toward = PathPoint(LeaderTrail.Wrap(e.CIndex + 1), e.Side, e.Lateral, body, mines);
                        if (TryToward(s, p, toward, step, radius, psi, ref next))
                        {
                                result = FollowLine.Clear;
                                steered = true;
                        }
                }
                if (result != FollowLine.Clear && line == FollowLine.Creature && e.Lateral > 0f)
                {
                        (Vector3 at, int atIndex, _) = Trail.Advance(e.C, e.CIndex, MathF.Max(look, 1f), e.T, e.TIndex);
                        // Lane swap only when the opposite lane at the look-ahead point (at least
                        // 1 m on) is open and reachable; on success the side flips.
                        if (Lane(atIndex, -e.Side, body, mines).Open
                                && TryToward(s, p, PathAt(at, atIndex, -e.Side, 1f, body, mines), step, radius, psi, ref next))
                        {
                                result = FollowLine.Clear;
                                steered = true;
                                e.Side = -e.Side;
                        }
                }
                // onTrail is set even if this retry fails, so the lane share drops later in this
                // tick.
                if (result != FollowLine.Clear && e.Lateral > 0f)
                {
                        Vector3 trailPoint = Trail.Advance(e.C, e.CIndex, MathF.Max(look, 0.6f), e.T, e.TIndex).Item1;
                        onTrail = true;
                        if (TryToward(s, p, trailPoint, step, radius, psi, ref next))
                        {
                                result = FollowLine.Clear;
                                steered = true;
                        }
                }
                // Sliding is tried only against walls, not mines, since Probe reports a mine as
                // Wall too.
                if (result != FollowLine.Clear && line == FollowLine.Wall && !mine && Slide(s, p, carrot, step, radius, ref next))
                {
                        result = FollowLine.Clear;
                        steered = true;
                }
                if (result == FollowLine.Clear)
                {
                        moved = GameGeometry.Flat(next) - GameGeometry.Flat(p);
                        body.Position = next;
                        // After a fallback, facing follows the actual move and speed is limited to
                        // the distance moved per tick.
                        if (steered && moved.LengthSquared() > 1e-12f)
                        {
                                psi = GameGeometry.FacingOf(moved);
                                speed = MathF.Min(speed, moved.Length() / dt);
                        }
                        e.Held = 0f;
                        e.HeldBy = FollowLine.Clear;
                }
                else
                {
                        speed = 0f;
                        // Blocked may switch state (detour or regroup); then nothing else runs
                        // this tick.
                        if (Blocked(s, dt, line, blocker, p, probeTo, mine))
                                return;
                }
        }
        else if (waitingOn != null && Blocked(s, dt, FollowLine.PartyMember, waitingOn, p, p, false))
                return;
        e.BodySpeed = speed;
        // Advances C to the closest point on the offset path within 1 m plus this step; progressed
        // is the trail distance gained.
        float progressed = Project(s, body.Position, 1f + step);
        FollowEntry otherEntry = Other(e);
        FollowEntry rider = otherEntry != null && otherEntry.State == 1 ? otherEntry : null;
        // yields: the other rider is in the same lane and this entry is behind it.
        bool yields = rider != null && rider.Side == e.Side && GivesWay(e, rider);
        // The lane share falls while on the plain trail, yielding, or with the lane closed within
        // 1.5 m ahead, by the larger of progress and step over LaneFall, e.g. 0.3 m lowers it 0.2.
        if (onTrail || yields || !LaneOpen(e, e.Side, LaneOpenAhead, body, mines))
        {
                e.LaneClosedAt = e.MergingAt = World.Time;
                e.Lateral = MathF.Max(0f, e.Lateral - MathF.Max(progressed, step) / LaneFall);
        }
        else if (rider != null && e.Lateral > 0f && !LaneOpen(e, e.Side, ZipperAhead, body, mines, true))
                e.MergingAt = World.Time;
        else if (e.Lateral < 1f && World.Time - e.LaneClosedAt >= 2.9999 && progressed > 0f && LaneOpen(e, e.Side, LaneRiseOpen, body, mines))
                e.Lateral = MathF.Min(1f, e.Lateral + progressed / LaneRise);
        // V tracks the current offset path point at C.
        e.V = PathAt(e.C, e.CIndex, e.Side, e.Lateral, body, mines);
        Finish(s, p, moved, psi, facing0, turns, dt);
    }

    /// <summary>
    /// Writes motion results; body is the position before this tick's move. Turning in place
    /// updates facing and turn rate; no motion reports standing at that position; a move sets
    /// facing, a velocity whose Z comes from the height change, and clears head look. Speed stores
    /// distance over dt times 1000, while SetClip gets it unscaled.
    /// </summary>
    private void Finish(PartyFollowing.StepContext s, Vector3 body, Vector2 moved, float psi, float facing0, bool sets, float dt)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        float distance = moved.Length();
        if (distance < 1e-06f && sets && MathF.Abs(FollowSteering.Wrap(psi - facing0)) > 1e-05f)
        {
                e.BodyVelocity = Vector3.Zero;
                e.TurnVelocity = FollowSteering.Wrap(psi - facing0) / dt;
                e.BodySpeed = 0f;
                creature.Facing = psi;
                e.Look = Direction(psi);
        }
        else if (distance < 1e-06f)
        {
                e.BodyVelocity = Vector3.Zero;
                e.TurnVelocity = 0f;
                e.BodySpeed = 0f;
                Following.Standing(s, body);
        }
        else
        {
                creature.Facing = psi;
                e.BodyVelocity = new Vector3(moved / dt, (creature.Position.Z - body.Z) / dt);
                e.TurnVelocity = FollowSteering.Wrap(psi - facing0) / dt;
                e.Look = Direction(psi);
                World.ClearHeadLook(creature);
        }
        e.SinceTick = 0f;
        float speed = dt > 0f ? distance / dt : 0f;
        e.Speed = speed * 1000f;
        Following.SetClip(creature, speed);
    }

    /// <summary>
    /// A negative Offset.Y puts the slot behind T and becomes the stop-short distance, e.g. -0.5
    /// gives 0.5; positive values give 0.
    /// </summary>
    internal static float StopShort(FollowEntry e) => MathF.Max(0f, -e.Offset.Y);

    /// <summary>
    /// Slot position for a side: T shifted |Offset.X| across and Offset.Y along the smoothed trail
    /// direction at TIndex, then onto the floor. E.g. Offset (-1, -0.5) on side +1 is 1 m to the +1
    /// side and 0.5 m back.
    /// </summary>
    internal Vector3 SlotPoint(FollowEntry e, float side)
    {
        Vector3 P1 = Along(e.TIndex, -1f).P;
        Vector2 D = GameGeometry.Flat(Along(e.TIndex, 1f).P) - GameGeometry.Flat(P1);
        D = D.LengthSquared() > 0.0025f ? Vector2.Normalize(D) : LeaderTrail.Direction(Trail[e.TIndex].Heading);
        Vector2 N = new(D.Y, -D.X);
        return Following.FloorAt(e.T + new Vector3(N * (side * float.Abs(e.Offset.X)) + D * e.Offset.Y, 0));
    }

    /// <summary>
    /// Chooses where to stop when the leader halts. Returns false, so riding continues, only when
    /// neither the slot nor a nearby safe spot is usable and the stop point was not reached.
    /// </summary>
    private bool BeginSettle(PartyFollowing.StepContext s, bool reached)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = e == null ? s.Creature : s.Creature;
        Vector3 body = creature.Position;
        float side = e.Side != 0f ? e.Side : DefaultSide(e);
        FollowEntry other = Other(e);
        // Two riders do not take the same side: if the other already settles there this one swaps;
        // if it only rides there, this one swaps when it is no farther from its opposite slot than
        // the other is from its own, ties included.
        if (other != null && other.State == 1)
        {
                CreatureObject otherCreature = World.Get<CreatureObject>(other.Id);
                if (otherCreature != null && (other.Settle != 0 ? other.SettleSide : other.Side) == side)
                {
                        if (other.Settle != 0)
                                side = -side;
                        else if (GameGeometry.Distance2D(body, SlotPoint(e, -side)) <= GameGeometry.Distance2D(otherCreature.Position, SlotPoint(other, -side)))
                                side = -side;
                }
        }
        float radius = MathF.Max(0f, creature.PersonalSpace - 0.1f);

        // A spot is usable when standable, reachable from T, outside mines, and either within 5 cm
        // of the body or in a clear line from it.
        bool Usable(Vector3 point, out Vector3 spot) =>
                Following.StandableFor(creature, point, out spot)
                && Following.SlotReachableFor(creature, e.T, spot)
                && !PartyFollowing.InMine(s.Mines, creature, spot)
                && (GameGeometry.Distance2D(body, spot) <= SettleArrive || Following.Line(creature, body, spot, radius, s.Blockers) == FollowLine.Clear);

        Vector3 slot = SlotPoint(e, side);
        Vector3 to;
        // Fallback order: the slot, a safe location within SettleRing of it, then staying put if
        // the stop point was reached.
        if (Usable(slot, out Vector3 atSlot))
                to = atSlot;
        else if (World.TrySafeLocation(slot, creature.Size, creature, SettleRing, out Vector3 safe, false, null) && Usable(safe, out Vector3 nearSlot))
                to = nearSlot;
        else if (reached)
                to = body;
        else
                return false;
        Vector2 delta = GameGeometry.Flat(to) - GameGeometry.Flat(body);
        // A spot under 0.3 m away and behind the facing is dropped in favour of staying put.
        if (delta.LengthSquared() < SettleNear * SettleNear && Vector2.Dot(delta, Direction(creature.Facing)) < 0f)
                to = body;
        // Settle 2 means arrived, 1 means still walking to SettleTo.
        e.Settle = GameGeometry.Distance2D(body, to) <= SettleArrive ? 2 : 1;
        e.SettleTo = to;
        e.SettleSide = side;
        e.SettleHeld = 0f;
        Following.NoteFor(creature, "settle", 1, 1, body, to, null);
        if (World.Trace || World.TraceFollowers)
                World.Log($"[follow] {creature.Tag}: settles to ({to.X:0.00}, {to.Y:0.00}){(to == body ? " (stays)" : "")}");
        return true;
    }

    /// <summary>
    /// Walks to SettleTo at up to 54% of run speed. Settle 3 is the walk back to the hold point and
    /// ends at Settle 0; a ride settle ends at 2.
    /// </summary>
    private void SettleStep(PartyFollowing.StepContext s, float dt)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        Vector3 p = creature.Position;
        float facing0 = creature.Facing;
        float speed = e.BodySpeed;
        Vector2 toSpot = GameGeometry.Flat(e.SettleTo) - GameGeometry.Flat(p);
        float distance = toSpot.Length();
        bool walkingBack = e.Settle == 3;
        // An arrived settle pushed more than 0.5 m off its spot walks back to it.
        if (e.Settle == 2 && distance > 0.5f)
                e.Settle = 1;
        // Arrival is within 5 cm at a speed of 0.5 or less, or an already arrived settle.
        if (e.Settle == 2 || distance <= SettleArrive && speed <= 0.5f)
        {
                e.Settle = walkingBack ? 0 : 2;
                if (!walkingBack)
                        e.V = p;
                Finish(s, p, Vector2.Zero, facing0, facing0, false, dt);
                return;
        }
        float run = MathF.Max(1f, creature.EffectiveRunSpeed);
        float want = MathF.Min(SettleRunShare * run, FollowSteering.StoppingSpeed(distance, dt));
        float psi = facing0;
        if (speed <= 0f && e.Look.LengthSquared() > 1e-08f)
                psi = facing0 = GameGeometry.FacingOf(e.Look);
        float target = GameGeometry.FacingOf(toSpot);
        psi = FollowSteering.Turn(psi, target, dt);
        float left = FollowSteering.Wrap(target - psi);
        want = MathF.Abs(left) > MathF.PI / 2f ? 0f : MathF.Min(want, FollowSteering.TurnCap(distance, left));
        speed = FollowSteering.Accelerate(speed, want, dt);
        float step = MathF.Min(speed * dt, distance);
        Vector2 moved = Vector2.Zero;
        if (step > 1e-06f)
        {
                // When facing the spot within 0.05 rad and this step reaches it, snap exactly onto
                // SettleTo.
                Vector3 next = MathF.Abs(left) < 0.05f && step >= distance - 0.0001f
                        ? e.SettleTo
                        : Following.FloorAt(p + new Vector3(Direction(psi) * step, 0f));
                float radius = MathF.Max(0f, creature.PersonalSpace - 0.1f);
                if (Probe(s, p, next, radius, out _, out _) == FollowLine.Clear)
                {
                        creature.Position = next;
                        moved = GameGeometry.Flat(next) - GameGeometry.Flat(p);
                        e.SettleHeld = 0f;
                }
                else
                {
                        speed = 0f;
                        e.SettleHeld += dt;
                        // Blocked for about 1 s: give up and finish where the body stands; a walk
                        // back also makes this the new hold point.
                        if (e.SettleHeld >= 0.9999f)
                        {
                                e.Settle = walkingBack ? 0 : 2;
                                e.SettleTo = p;
                                if (walkingBack)
                                        e.V = p;
                        }
                }
        }
        e.BodySpeed = speed;
        // During a ride settle V follows the body.
        if (!walkingBack)
                e.V = creature.Position;
        Finish(s, p, moved, psi, facing0, true, dt);
    }

    /// <summary>
    /// Returns the follower to its hold point V when Rejoin fails. Returns false, so Tick stands
    /// the creature, when already within 0.5 m or StuckArmed is set. A blocked direct line queues a
    /// planned walk action at the front; otherwise it starts a settle walk (Settle 3).
    /// </summary>
    private bool WalkBack(PartyFollowing.StepContext s, float dt)
    {
        FollowEntry e = s.Entry;
        if (e.Settle != 3)
        {
                CreatureObject creature = s.Creature;
                if (GameGeometry.Distance2D(creature.Position, e.V) <= WalkBackFrom || e.StuckArmed)
                        return false;
                if (Following.Line(creature, creature.Position, e.V, MathF.Max(0f, creature.PersonalSpace - 0.1f), s.Blockers) != FollowLine.Clear)
                {
                        Vector3 hold = Following.FloorAt(e.V);
                        Following.NoteFor(creature, "walk", 5, 5, creature.Position, hold, null);
                        creature.Actions.AddFirst(new FollowWalkAction(hold, null));
                        e.WalkLeaderPosition = s.Leader.Position;
                        if (World.Trace || World.TraceFollowers)
                                World.Log($"[follow] {creature.Tag}: back to its hold at ({hold.X:0.00}, {hold.Y:0.00}) by a planned run");
                        return true;
                }
                e.Settle = 3;
                e.SettleTo = Following.FloorAt(e.V);
                e.SettleHeld = 0f;
        }
        SettleStep(s, dt);
        return true;
    }

    /// <summary>
    /// Tries one step toward a point only if it lies in front of the facing; the step is shortened
    /// to the distance and succeeds only on a clear probe.
    /// </summary>
    private bool TryToward(PartyFollowing.StepContext s, Vector3 body, Vector3 to, float step, float radius, float psi, ref Vector3 next)
    {
        Vector2 d = GameGeometry.Flat(to) - GameGeometry.Flat(body);
        float length = d.Length();
        if (length < 0.0001f || Vector2.Dot(d, Direction(psi)) <= 0f)
                return false;
        Vector3 point = Following.FloorAt(body + new Vector3(d / length * MathF.Min(step, length), 0f));
        if (Probe(s, body, point, radius, out _, out _) != FollowLine.Clear)
                return false;
        next = point;
        return true;
    }

    /// <summary>
    /// Tries steps rotated 15° to 90° from the carrot direction, at each angle first toward the
    /// side the next path point lies on (cross product sign), then the mirror; the first clear step
    /// is taken.
    /// </summary>
    private bool Slide(PartyFollowing.StepContext s, Vector3 body, Vector3 carrot, float step, float radius, ref Vector3 next)
    {
        Vector2 d = GameGeometry.Flat(carrot) - GameGeometry.Flat(body);
        if (d.LengthSquared() < 1e-08f || step <= 1e-06f)
                return false;
        float angle = MathF.Atan2(d.Y, d.X);
        FollowEntry e = s.Entry;
        Vector2 toNext = GameGeometry.Flat(PathPoint(LeaderTrail.Wrap(e.CIndex + 1), e.Side, e.Lateral, s.Creature, s.Mines)) - GameGeometry.Flat(body);
        float first = d.X * toNext.Y - d.Y * toNext.X >= 0f ? 1 : -1;
        foreach (float turn in SlideTurns)
        {
                for (int k = 0; k < 2; k++)
                {
                        float a = angle + (k == 0 ? first : -first) * turn;
                        Vector2 dir = new(MathF.Cos(a), MathF.Sin(a));
                        Vector3 point = Following.FloorAt(body + new Vector3(dir * step, 0f));
                        if (Probe(s, body, point, radius, out _, out _) == FollowLine.Clear)
                        {
                                next = point;
                                return true;
                        }
                }
        }
        return false;
    }

    /// <summary>
    /// Line test against the step's blockers, with mines as walls; a mine is passable only between
    /// MineHoldUntil and MineThroughUntil.
    /// </summary>
    private FollowLine Probe(PartyFollowing.StepContext s, Vector3 from, Vector3 to, float radius, out CreatureObject blocker, out bool mine)
    {
        mine = false;
        FollowLine line = Following.Line(s.Creature, from, to, radius, s.Blockers, out blocker);
        if (line == FollowLine.Clear && s.Mines.Count > 0 && PartyFollowing.OnMine(s, from, to))
        {
                bool through = World.Time >= s.Entry.MineHoldUntil && World.Time < s.Entry.MineThroughUntil;
                if (!through)
                {
                        mine = true;
                        return FollowLine.Wall;
                }
        }
        return line;
    }

    /// <summary>
    /// Counts held time and reports who blocks. Returns true when it changed state (detour or
    /// regroup) and the caller must stop.
    /// </summary>
    private bool Blocked(PartyFollowing.StepContext s, float dt, FollowLine line, CreatureObject blocker, Vector3 from, Vector3 to, bool mine)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        e.Held += dt;
        e.HeldBy = line;
        if (line == FollowLine.Creature)
        {
                // After about 1 s behind a creature, and outside the detour cooldown, route round
                // it.
                if (e.Held >= 0.9999f && World.Time >= e.NextMineDetour && blocker != null && Detour(s, blocker))
                        return true;
        }
        else if (line == FollowLine.PartyMember)
        {
                if (!EscortFollowing.Escorting(blocker))
                        Following.PostBlockedBy(creature, blocker?.Id ?? GameWorld.Invalid);
        }
        else
        {
                // A mine block opens a window if none is running: 1 s hold, then 3 s in which
                // Probe lets steps through. Held resets, so mines never lead to a regroup.
                if (mine)
                {
                        if (World.Time >= e.MineThroughUntil)
                        {
                                e.MineHoldUntil = World.Time + 1d;
                                e.MineThroughUntil = e.MineHoldUntil + 3d;
                        }
                        e.Held = 0f;
                        return false;
                }
                AreaWalkmesh walkmesh = World.Walkmesh;
                if (walkmesh != null)
                {
                        // A closed door on the line is reported as the blocker and Held resets, so
                        // doors never lead to a regroup either.
                        DoorObject door = PathWalker.BlockingDoorOnLine(World, walkmesh, creature, walkmesh.LineStart(from), GameGeometry.Flat(to), MathF.Max(0f, creature.PersonalSpace - 0.1f));
                        if (door != null && !door.IsOpen)
                        {
                                Following.PostBlockedBy(creature, door.Id);
                                e.Held = 0f;
                                return false;
                        }
                }
                Following.PostBlockedBy(creature, GameWorld.Invalid);
        }
        // After about 1.7 s held, give up: log the stall, set state -1 so the next tick resets V
        // and rejoins, and arm stuck handling.
        if (e.Held >= 1.6999f)
        {
                Following.NoteFor(creature, "stall", 1, -1, e.V, creature.Position, blocker);
                if (World.Trace || World.TraceFollowers)
                        World.Log($"[follow] {creature.Tag}: held {StallRegroup} s by {line} {blocker?.Tag} at ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) toward ({to.X:0.00}, {to.Y:0.00}): regroup");
                e.Held = 0f;
                e.HeldBy = FollowLine.Clear;
                e.State = -1;
                Following.ArmStuck(creature, e);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Routes round a blocking creature by moving C to the first trail entry past it that is
    /// standable, outside mines and farther than contact distance plus 0.5 m, then sets state 7 and
    /// queues a detour walk at the front; state 7 later runs JoinAt. The 3 s cooldown starts even
    /// if no entry is found.
    /// </summary>
    private bool Detour(PartyFollowing.StepContext s, CreatureObject blocker)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        e.NextMineDetour = World.Time + DetourEvery;
        float clearance = CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, blocker) + 0.5f;
        int nearest = e.CIndex;
        float best = float.MaxValue;
        // Find the entry nearest the blocker, scanning from C to the newest entry, or stopping at
        // T when T is over 3 m farther than the best so far.
        for (int n = 0, i = e.CIndex; n < 256; n++, i = LeaderTrail.Wrap(i + 1))
        {
                float d = GameGeometry.Distance2D(Trail[i].Position, blocker.Position);
                if (d < best)
                {
                        nearest = i;
                        best = d;
                }
                if (i == Trail.Newest || i == e.TIndex && d > best + 3f)
                        break;
        }
        // Search onward from that nearest entry for the first clear one.
        for (int n = 0, i = nearest; n < 256; n++, i = LeaderTrail.Wrap(i + 1))
        {
                Vector3 q = Trail[i].Position;
                if (GameGeometry.Distance2D(q, blocker.Position) > clearance
                        && Following.StandableFor(creature, q, out Vector3 spot)
                        && !PartyFollowing.InMine(s.Mines, creature, spot))
                {
                        e.C = spot;
                        e.CIndex = i;
                        e.State = 7;
                        Following.NoteFor(creature, "detour", 1, 7, creature.Position, spot, blocker);
                        creature.Actions.AddFirst(new FollowWalkAction(spot, null) { Detour = true });
                        e.WalkLeaderPosition = s.Leader.Position;
                        e.ResetV = true;
                        e.Held = 0f;
                        if (World.Trace || World.TraceFollowers)
                                World.Log($"[follow] {creature.Tag}: round {blocker.Tag} to trail entry {i} at ({spot.X:0.00}, {spot.Y:0.00})");
                        return true;
                }
                if (i == Trail.Newest)
                        break;
        }
        return false;
    }

    /// <summary>
    /// Cuts corners: each entry from C to T under 9.5 m away in a straight line that saves more
    /// than 2 m of trail is a candidate, and its offset point must be within 8 m and still save 2
    /// m. Later candidates overwrite earlier ones, so the farthest wins. Only the pick is line- and
    /// mine-checked; on success only C and Side change, not the body.
    /// </summary>
    private void Shortcut(PartyFollowing.StepContext s)
    {
        FollowEntry e = s.Entry;
        CreatureObject creature = s.Creature;
        if (!Trail.IsAhead(e.C, e.CIndex, e.T, e.TIndex))
                return;
        Vector3 p = creature.Position;
        Vector3 prev = e.C;
        float walked = 0f;
        (Vector3 C, int CIndex, float Side, Vector3 Point)? pick = null;
        for (int n = 0, i = e.CIndex; n < 256; n++, i = LeaderTrail.Wrap(i + 1))
        {
                bool last = i == e.TIndex;
                Vector3 q = last ? e.T : Trail[i].Position;
                walked += GameGeometry.Distance2D(prev, q);
                prev = q;
                float direct = GameGeometry.Distance2D(p, q);
                // E.g. 7 m of trail to a point 4 m away saves 3 m and qualifies.
                if (direct <= 9.5f && walked - direct > ShortcutSaving)
                {
                        float lateral = Lateral(p, q, i);
                        float side = MathF.Abs(lateral) > SettleNear ? MathF.Sign(lateral) : e.Side;
                        Vector3 point = PathAt(q, i, side, e.Lateral, creature, s.Mines);
                        float reach = GameGeometry.Distance2D(p, point);
                        if (reach <= ShortcutReach && walked - reach > ShortcutSaving)
                                pick = (q, i, side, point);
                }
                if (last || i == Trail.Newest)
                        break;
        }
        if (pick is not { } found)
                return;
        (Vector3 c, int cIndex, float pickedSide, Vector3 target) = found;
        float radius = MathF.Max(0f, creature.PersonalSpace - 0.1f);
        if (Following.Line(creature, p, target, radius, s.Blockers) != FollowLine.Clear || PartyFollowing.OnMine(s, p, target))
                return;
        Following.NoteFor(creature, "shortcut", 1, 1, p, target, null);
        e.C = c;
        e.CIndex = cIndex;
        e.Side = pickedSide;
    }

    /// <summary>
    /// Finds the point on the offset path closest to the body, from C forward over at most window
    /// metres of trail, ending at T or the newest entry; equal distances prefer later segments. C
    /// moves to the same fraction along the matching plain trail segment and the trail distance
    /// gained is returned, 0 when C is not behind T.
    /// </summary>
    private float Project(PartyFollowing.StepContext s, Vector3 body, float window)
    {
        FollowEntry e = s.Entry;
        if (!Trail.IsAhead(e.C, e.CIndex, e.T, e.TIndex))
                return 0f;
        CreatureObject creature = s.Creature;
        Vector2 flat = GameGeometry.Flat(body);
        Vector3 from = e.C;
        Vector3 fromPath = PathAt(e.C, e.CIndex, e.Side, e.Lateral, creature, s.Mines);
        float best = Vector2.DistanceSquared(flat, GameGeometry.Flat(fromPath));
        float walked = 0f;
        float progressed = 0f;
        Vector3 c = e.C;
        int cIndex = e.CIndex;
        for (int n = 0, i = e.CIndex; n < 256 && walked < window; n++, i = LeaderTrail.Wrap(i + 1))
        {
                bool last = i == e.TIndex;
                Vector3 to = last ? e.T : Trail[i].Position;
                Vector3 toPath = last ? PathAt(e.T, i, e.Side, e.Lateral, creature, s.Mines) : PathPoint(i, e.Side, e.Lateral, creature, s.Mines);
                Vector2 segment = GameGeometry.Flat(toPath) - GameGeometry.Flat(fromPath);
                float length2 = segment.LengthSquared();
                float u = length2 > 1e-08f ? Math.Clamp(Vector2.Dot(flat - GameGeometry.Flat(fromPath), segment) / length2, 0f, 1f) : 1f;
                float dist2 = Vector2.DistanceSquared(flat, GameGeometry.Flat(fromPath) + segment * u);
                float length = GameGeometry.Distance2D(from, to);
                if (dist2 <= best + 1e-06f)
                {
                        best = dist2;
                        c = Vector3.Lerp(from, to, u);
                        cIndex = i;
                        progressed = walked + length * u;
                }
                walked += length;
                from = to;
                fromPath = toPath;
                if (last || i == Trail.Newest)
                        break;
        }
        e.C = c;
        e.CIndex = cIndex;
        return progressed;
    }

    /// <summary>
    /// Lane position used by the zipper rule: within 0.1 s of the lane closing, or of a merge while
    /// the leader moves, the rider counts as on the trail.
    /// </summary>
    private float LateralGoal(FollowEntry e)
    {
        if (World.Time - e.LaneClosedAt < 0.1 || !Following.LeaderStopped && World.Time - e.MergingAt < 0.1)
                return 0f;
        return e.Lateral * e.Side;
    }

    /// <summary>
    /// Trail distance from e to other, positive when other is ahead.
    /// </summary>
    private float SignedGap(FollowEntry e, FollowEntry other)
    {
        if (!Trail.IsAhead(e.C, e.CIndex, other.C, other.CIndex))
                return -Following.TrailDistanceOf(other.C, other.CIndex, e.C, e.CIndex);
        return Following.TrailDistanceOf(e.C, e.CIndex, other.C, other.CIndex);
    }

    /// <summary>
    /// The rider behind gives way; within 5 cm the higher Index gives way.
    /// </summary>
    private bool GivesWay(FollowEntry e, FollowEntry other)
    {
        float gap = SignedGap(e, other);
        if (MathF.Abs(gap) < ZipperTie)
                return e.Index > other.Index;
        return gap > 0f;
    }

    /// <summary>
    /// Returns the first occupied entry with Index above 0 other than e; any further entries are
    /// not considered.
    /// </summary>
    private FollowEntry Other(FollowEntry e)
    {
        foreach (FollowEntry entry in Following.Entries)
                if (entry.Index > 0 && !ReferenceEquals(entry, e) && entry.Occupied)
                        return entry;
        return null;
    }

    /// <summary>
    /// Unit vector for a facing: 0 points along +Y and increasing facing turns toward -X.
    /// </summary>
    private static Vector2 Direction(float facing) => new(-MathF.Sin(facing), MathF.Cos(facing));
}
