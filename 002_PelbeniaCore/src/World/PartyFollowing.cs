using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.Pathfinding;

namespace Pelbenia.Core.World;

/// <summary>
/// Leader trail and party member following for the current area.
/// </summary>
public sealed partial class PartyFollowing(GameWorld world)
{
    private readonly GameWorld world = world;

    public const float Spacing = 1f;

    public const int CloseFollowRow = 14;          // the "close" follow distance row of ranges.2da
    public const float DefaultFollowRange = 5.0f;
    public const int EscapeRow = 16;               // the escape range row of ranges.2da
    public const float Within5mSquared = 25.0f;
    public const float FarBehind = 7.0f;
    public const float ReferenceFrame = 1f / 30f;
    private float? _followRange;                   // read on first use, after the game data is loaded
    private (float Primary, float Secondary)? _escape;

    /// <summary>
    /// The area's party scripts: enter-5m, exit-5m, retreat and leader-change.
    /// </summary>
    public const string Enter5mScript = "k_hen_enter5m";
    public const string Exit5mScript = "k_hen_exit5m";
    public const string RetreatScript = "k_hen_retreat";
    public const string LeaderChangeScript = "k_hen_leadchng";

    private bool _initialized;
    private bool _seeding;
    private Vector3 _previous;
    private Vector3 _lastLeaderPosition;
    private Vector3 _sampleFrom;
    private float _trailPhase;
    private float _retreatTimer;

    public const int LeaderPerceptionRow = 12;
    public const int FollowerPerceptionRow = 11;

    public const float TrailTick = 1f / 30f;
    private const int MaxTrailTicks = 30;
    private const float TrailTeleportDistance = 1f;
    private const float TrailTeleportSpeed = 20f;
    public const float PlacementSafeRange = 5f;
    public const float SwapSafeRange = 10f;

    private int _pendingCount;
    private int _pendingIndex;
    private float _frameDt;
    private float _frameStartPhase;
    private int _frameFirstTick;
    private int _nextTick;

    public const float TickSeconds = 1f / 30f;
    private const int MaxStepPieces = 30;
    private int _updateStamp;

    public const float MineLookAhead = 2f;
    public const float MaxMineDetour = 20f;
    public const float RejoinSpacing = 1.5f;
    public const float MineDetourRetry = 0.25f;
    public const float MineHold = 1f;
    public const float MineThrough = 3f;
    public const float MineWalkRetry = 1f;
    public const float PinnedReach = 3f;
    public const float PinnedMove = 0.01f;
    public const float MineSkin = 0.03f;
    public const float CheckPositionRadius = 0.51f;

    public const int LeaderSpeedTicks = 8;
    public const float LeaderStillTime = 0.3f;
    public const float LeaderStillDistance = 0.1f;
    private int _leaderStepAt;
    private Vector3 _leaderLastTick;
    private Vector3 _stillFrom;
    private bool _swapMoment;

    public const float DefaultChaseDistance = 6.25f;
    public const float LastResortBehind = 1f;
    public const float LastResortFar = 40f;
    public const float LastResortTime = 5f;
    public const float StuckProgress = 1f;
    public const float StuckClose = 3f;

    private TrailFollower? _trailFollower;

    private readonly FollowEntry[] _entries =
    [
        new(0, 0f, Vector2.Zero),
        new(1, 1.5f, Slot1Offset),
        new(2, 3f, Slot2Offset),
    ];

    private readonly List<CreatureObject> _recordBlockers = new();
    private uint _leaderId = GameWorld.Invalid;

    /// <summary>The leader's recorded path.</summary>
    public LeaderTrail Trail { get; } = new();

    // Buffers allocated once rather than per frame or per tick.
    private readonly List<FollowEntry> _recordFollowers = new(2);
    private readonly List<FollowEntry> _updateFollowers = new(2);
    private readonly List<uint> _syncFollowers = new(2);
    private readonly List<uint> _syncKept = new(4);
    // The trail samples of the frame, with the time each lands at.
    private readonly (float Time, Vector3 Position)[] _pending = new (float, Vector3)[MaxStepPieces];
    private readonly StepContext _stepContext = new();
    private readonly List<CreatureObject> _stepBlockers = new();
    private readonly List<CreatureObject> _standBlockers = new();
    // The candidate blockers recomputed once per update step rather than per query.
    private readonly List<CreatureObject> _candidates = new();
    private int _candidatesStamp = -1;
    private int _candidatesAdded = -1;
    private readonly List<TriggerObject> _stepMines = new();
    private readonly StepContext _walkContext = new();
    private readonly List<CreatureObject> _walkBlockers = new();
    private readonly List<TriggerObject> _walkMines = new();
    // Drive parameters read once per appearance type and kept.
    private readonly Dictionary<int, DriveParameters> _drives = new();
    private readonly float[] _leaderSteps = new float[LeaderSpeedTicks];
    private float _stillTime = LeaderStillTime;

    /// <summary>The camera chase distance the last resort keeps clear of.</summary>
    public float ChaseDistance { get; set; } = DefaultChaseDistance;

    private readonly List<FollowEntry> _watchFollowers = new();

    internal GameWorld World => world;

    /// <summary>The facing to show for a creature: its follow look where it turns to it, else its own facing.</summary>
    internal float ShownFacing(CreatureObject creature)
    {
        // A look shorter than 1e-4 has no usable direction, so the creature's own facing is shown.
        if (VisualTurning.TurnsToFollowLook(world, creature) && EntryOf(creature) is { Occupied: true } entry
            && entry.Look.LengthSquared() > 1e-8f)
            return GameGeometry.FacingOf(entry.Look);
        return creature.Facing;
    }

    /// <summary>
    /// The head turns to the leader when the angle from facing exceeds the head arc either way. A
    /// 90° arc compares |dot| with 0, which never passes.
    /// </summary>
    public static bool LookTurnsToLeader(float dot, float headArc)
        => MathF.Abs(dot) < MathF.Cos(headArc * MathF.PI / 180f);

    /// <summary>The line, one entry per slot; occupied entries are the followers.</summary>
    public IReadOnlyList<FollowEntry> Entries => _entries;
    public FollowEntry? EntryOf(GameObject creature) => FindEntry(creature.Id, 0, -1);

    private FollowerEntries Followers => new(_entries);

    /// <summary>The close-follow distance, read from the ranges table.</summary>
    public float FollowRange => _followRange ??= ReadFollowRange();

    private float ReadFollowRange()
    {
        try { return world.Data.Get2DA("ranges").GetFloat(CloseFollowRow, "primaryrange") ?? DefaultFollowRange; }
        catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return DefaultFollowRange;
        }
    }

    /// <summary>The retreat ranges: the distance that runs the retreat script and the time between runs.</summary>
    private (float Primary, float Secondary) EscapeRange => _escape ??= ReadEscape();

    private (float Primary, float Secondary) ReadEscape()
    {
        // Defaults: 25 as the primary range and one second between retreat runs.
        float primary = Within5mSquared, secondary = 1.0f;
        try
        {
            TwoDATable table = world.Data.Get2DA("ranges");
            primary = table.GetFloat(EscapeRow, "primaryrange") ?? primary;
            secondary = table.GetFloat(EscapeRow, "secondaryrange") ?? secondary;
        }
        catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            // The table is missing or unreadable: keep the defaults.
        }
        return (primary, secondary);
    }

    /// <summary>
    /// Reconcile the line's slots against the party's current members: the leader fills slot 0; every other
    /// member already in the line keeps its slot, a departed one's slot empties and the followers after it move
    /// up, and a member with no slot yet is placed into the first free one and given the follow action.
    /// </summary>
    private void SyncMembers(CreatureObject leader)
    {
        IReadOnlyList<CreatureObject> members = world.PartyMembers;
        List<uint> followers = _syncFollowers;
        followers.Clear();
        // Only as many followers as there are follower slots are taken, so extra party members
        // beyond two get no slot.
        for (int i = 0; i < members.Count && followers.Count < _entries.Length - 1; i++)
            if (!ReferenceEquals(members[i], leader)) followers.Add(members[i].Id);

        // The leader occupies slot 0.
        if (_entries[0].Id != leader.Id)
        {
            FollowEntry? moved = FindEntry(leader.Id, 0, -1);
            if (moved is not null) moved.Id = GameWorld.Invalid;
            _entries[0].Id = leader.Id;
            leader.PerceptionRow = LeaderPerceptionRow;
        }
        // Followers keep their slot order; new ones settle into the emptied slots.
        List<uint> kept = _syncKept;
        kept.Clear();
        for (int i = 1; i < _entries.Length; i++)
            if (_entries[i].Occupied && followers.Contains(_entries[i].Id)) kept.Add(_entries[i].Id);
        foreach (uint id in followers) if (!kept.Contains(id)) kept.Add(id);
        for (int i = 1; i < _entries.Length; i++)
        {
            // Followers fill slots 1 and up in kept order. Slots with no member take the empty id
            // 0x7F000000.
            uint want = i - 1 < kept.Count ? kept[i - 1] : GameWorld.Invalid;
            if (_entries[i].Id == want) continue;
            // The same member already occupying another slot moves — the entry (its offset above all) stays.
            if (FindEntry(want, 1, i) is { } old)
            {
                Copy(old, _entries[i]);
                old.Id = GameWorld.Invalid;
                continue;
            }
            _entries[i].Id = want;
            _entries[i].ResetFollow();
            _entries[i].Action = null;
            _entries[i].Within5m = false;
            // A newly placed member is given a follow action at the end of its queue. Its action
            // state in the entry starts cleared.
            if (world.Get<CreatureObject>(want) is { } creature)
            {
                creature.PerceptionRow = FollowerPerceptionRow;
                creature.Actions.AddLast(new FollowLeaderAction());
            }
        }
    }

    private static bool HasFollowAction(CreatureObject creature) => creature.Actions.Any(a => a is FollowLeaderAction);

    /// <summary>The first entry from <paramref name="from"/> holding <paramref name="id"/>, skipping the slot
    /// <paramref name="except"/>.</summary>
    private FollowEntry? FindEntry(uint id, int from, int except)
    {
        for (int i = from; i < _entries.Length; i++)
            if (_entries[i].Id == id && _entries[i].Index != except) return _entries[i];
        return null;
    }

    /// <summary>A slot's whole follow state, by value.</summary>
    private static void Copy(FollowEntry from, FollowEntry to)
    {
        to.Id = from.Id; to.State = from.State; to.C = from.C; to.CIndex = from.CIndex; to.T = from.T; to.TIndex = from.TIndex;
        to.Speed = from.Speed; to.Looped = from.Looped; to.TickBody = from.TickBody; to.TickFacing = from.TickFacing; to.ShownBody = from.ShownBody;
        to.ShownFacing = from.ShownFacing; to.HasTickBody = from.HasTickBody; to.Look = from.Look;
        to.V = from.V; to.ResetV = from.ResetV; to.LeaderChangeHold = from.LeaderChangeHold; to.WalkLeaderPosition = from.WalkLeaderPosition; to.Within5m = from.Within5m; to.Action = from.Action;
        to.NextMineDetour = from.NextMineDetour; to.MineHoldUntil = from.MineHoldUntil; to.MineThroughUntil = from.MineThroughUntil; to.NextMineWalk = from.NextMineWalk;
        to.Pinned = from.Pinned; to.PinnedBy = from.PinnedBy; to.PinnedMines = from.PinnedMines;
        to.BodySpeed = from.BodySpeed; to.BodyVelocity = from.BodyVelocity; to.TurnVelocity = from.TurnVelocity;
        to.SinceTick = from.SinceTick; to.Side = from.Side; to.Lateral = from.Lateral; to.LaneClosedAt = from.LaneClosedAt;
        to.MergingAt = from.MergingAt; to.Held = from.Held; to.HeldBy = from.HeldBy;
        to.ShortcutIn = from.ShortcutIn; to.ShortcutNow = from.ShortcutNow; to.NextBody = from.NextBody;
        to.NextFacing = from.NextFacing; to.HasNext = from.HasNext;
    }

    /// <summary>
    /// Start the trail over at the given position, optionally seeded behind it, and reset every entry's follow
    /// state to it; members standing somewhere unstandable are moved to a safe spot.
    /// </summary>
    public void ResetTrail(Vector3 position, float facing, bool seed, bool settleMembers = true)
    {
        CreatureObject? leader = world.Leader;
        if (leader is null) return;
        _initialized = true;
        SyncMembers(leader);
        float heading = Degrees(facing);
        Trail.Reset(position, heading);
        _previous = position;
        _lastLeaderPosition = position;
        _sampleFrom = position;
        _trailPhase = 0f;
        _pendingCount = _pendingIndex = 0;
        _leaderId = leader.Id;
        ResetLeaderMotion(position);
        _swapMoment = false;
        if (seed)
        {
            // While seeding, Record does not pull the current point of followers without a follow
            // action onto their target.
            _seeding = true;
            Vector2 backward = LeaderTrail.Direction(heading);
            // Seed points behind the leader, each moved to the nearest safe spot.
            foreach (float distance in new[] { RejoinSpacing, 3.0f })
            {
                Vector3 point = position - new Vector3(backward * distance, 0);
                Vector3 best = world.TrySafeLocation(point, leader.Size, leader, 2.0f, out var spot) ? spot : point;
                Record(leader, best, heading);
            }
            Record(leader, position, heading);
            _seeding = false;
        }
        FollowEntry[] entries = _entries;
        for (int slot = 0; slot < entries.Length; slot++)
        {
            FollowEntry entry = entries[slot];
            if (Noted is not null && entry.Index > 0 && world.Get<CreatureObject>(entry.Id) is { } member)
                Note(member, "trailreset", entry.State, -1, entry.V, position, 0f);
            // State -1 with current and target both at the reset position means every entry starts
            // again from the new trail's first point.
            entry.State = -1;
            entry.T = entry.C = position;
            entry.CIndex = entry.TIndex = 0;
        }
        if (!settleMembers) return;
        foreach (FollowEntry entry in Followers)
            if (world.Get<CreatureObject>(entry.Id) is { } member && !Standable(member, member.Position, out _))
            { member.Position = world.SafeLocation(member.Position, member.Size, member, PlacementSafeRange); member.Placed(); }
    }

    /// <summary>
    /// Settle the targets of every follower after an area load and move the positional states on.
    /// </summary>
    public void AreaLoaded()
    {
        RecomputeTargets();
        foreach (FollowEntry entry in Followers)
            entry.State = entry.State switch { 1 => 6, 2 => 9, 3 => 7, 4 => 8, var s => s };
    }

    /// <summary>
    /// Adopt the party's current leader into the line's slot 0 and rebuild membership.
    /// </summary>
    public void MembersRestored()
    {
        if (world.Leader is { } leader) SyncMembers(leader);
    }

    public void ModuleStarted(bool formationFollows = false)
    {
        CreatureObject? leader = world.Leader;
        if (leader == null) return;
        SyncMembers(leader);
        AreaLoaded();
        ResetTrail(leader.Position, leader.Facing, seed: false, settleMembers: !formationFollows);
    }

    /// <summary>
    /// A leader change: the line rotates so the new leader sits first with its followers behind in order,
    /// the leader-change script runs, and the trail starts over.
    /// </summary>
    public void LeaderChanged(CreatureObject leader)
    {
        List<uint> all = _entries.Where(e => e.Occupied).Select(e => e.Id).ToList();
        int at = all.IndexOf(leader.Id);
        if (at > 0)
        {
            // The line is rotated rather than reordered, so the members after the new leader stay
            // in their order and wrap round behind it. For example, A, B, C with B as the new
            // leader becomes B, C, A.
            List<uint> rotated = all.Skip(at).Concat(all.Take(at)).ToList();
            for (int i = 0; i < rotated.Count; i++) _entries[i].Id = rotated[i];
        }
        world.RunScript(LeaderChangeScript, leader.Id);
        // Every entry holds until the leader change settles, and the trail is then seeded behind
        // the new leader.
        foreach (FollowEntry entry in _entries) entry.LeaderChangeHold = true;
        ResetTrail(leader.Position, leader.Facing, seed: true);
    }

    /// <summary>
    /// Restart the trail at the end of a leader jump, heading the way the jump went.
    /// </summary>
    public void LeaderJumped(Vector3 from, Vector3 to, float facing)
    {
        Vector2 delta = new(to.X - from.X, to.Y - from.Y);
        float angle = delta.LengthSquared() > 1e-8f ? GameGeometry.FacingOf(delta) : facing;
        ResetTrail(to, angle, seed: true);
    }

    /// <summary>Add a leader position to the trail, with a corner where the way from the last point is blocked.</summary>
    private void Record(CreatureObject leader, Vector3 position, float heading)
    {
        using Profiler.ScopeHandle followProfile = Profiler.Scope("Following.Record");
        if (Trail.Count == 0) _previous = position;
        var last = Trail[Trail.Newest];
        Vector3 reference = last.Position;
        FollowLine reach = Line(leader, reference, position, leader.PersonalSpace, BlockersFor(leader, _recordBlockers));
        bool clear = reach == FollowLine.Clear || reach == FollowLine.PartyMember;
        // If the way from the newest point is blocked by a wall or a creature outside the party,
        // the previous leader position is added as a corner, so followers go round rather than
        // through.
        if (!clear) Trail.AddCorner(_previous);
        _previous = position;
        // A sample within 0.5 m of the newest point is dropped only when the way is fully clear. A
        // point behind a blocker is still kept even when close.
        if (GameGeometry.Distance2D(position, reference) < 0.5f && reach == FollowLine.Clear) return;
        Trail.Add(position, heading);
        if (_seeding) return;

        // Followers without a follow action keep their current point at their target.
        FollowerEntries followers = Followers;
        foreach (FollowEntry entry in followers.CopyTo(_recordFollowers))
        {
            CreatureObject? creature = world.Get<CreatureObject>(entry.Id);
            if (creature is null || HasFollowAction(creature)) continue;
            entry.C = entry.T;
            entry.CIndex = entry.TIndex;
        }
    }

    /// <summary>
    /// A new trail point only when the leader has actually moved in plane or by more than half a metre in height.
    /// </summary>
    private void SampleTrail(CreatureObject leader, Vector3 position)
    {
        // A point is recorded when the leader moves more than 0.0001 m in plane, or more than 0.5
        // m in height while standing still.
        if (GameGeometry.Distance2D(position, _lastLeaderPosition) <= 0.0001f &&
            MathF.Abs(position.Z - _lastLeaderPosition.Z) <= 0.5f) return;
        Vector2 delta = new(position.X - _lastLeaderPosition.X, position.Y - _lastLeaderPosition.Y);
        float heading = delta.LengthSquared() > 1e-8f ? KeyboardMovement.HeadingDegrees(delta) : Degrees(leader.Facing);
        Record(leader, position, heading);
        _lastLeaderPosition = position;
    }

    /// <summary>The entry further back on the trail.</summary>
    internal FollowEntry Rear() => TrailOrder(_entries[2]) > TrailOrder(_entries[1]) ? _entries[1] : _entries[2];

    /// <summary>The other entry, the one ahead on the trail.</summary>
    internal FollowEntry Front() => TrailOrder(_entries[1]) > TrailOrder(_entries[2]) ? _entries[1] : _entries[2];

    /// <summary>An entry's trail position by sequence; -1 for an entry without a member.</summary>
    private int TrailOrder(FollowEntry entry) => entry.Occupied ? Trail.Sequence(entry.CIndex) : -1;

    /// <summary>Each follower's target: the trail point its distance back from its current point.</summary>
    public void RecomputeTargets()
    {
        // Fewer than three trail points gives no targets, and the old ones are kept.
        if (Trail.Count < 3) return;
        float range = FollowRange;
        foreach (FollowEntry entry in Followers)
        {
            // Slot 1 targets one metre nearer than the follow range and slot 2 one metre further.
            // With the default 5 m range they aim at 4 m and 6 m back along the trail.
            float back = entry.Index == 1 ? range - 1f : range + 1f;
            if (Trail.PointBack(back, entry.CIndex) is { } found)
            {
                entry.T = found.Item1;
                entry.TIndex = found.Item2;
            }
        }
    }

    /// <summary>Where a member joining the party is placed: its slot beside the trail, or by the leader.</summary>
    internal Vector3 NewMemberPoint(CreatureObject leader, CreatureObject member, int entryIndex)
    {
        FollowEntry entry = _entries[Math.Clamp(entryIndex, 1, _entries.Length - 1)];
        Vector3 point = entry.T;
        int index = entry.TIndex;
        if (!entry.Occupied)
        {
            float back = entry.Index == 1 ? FollowRange - 1f : FollowRange + 1f;
            if (Trail.Count >= 3 && Trail.PointBack(back, -1) is { } found)
            {
                point = found.Item1;
                index = found.Item2;
            }
        }
        // A zero point means the trail gave no point for this slot, so the slot offset is taken
        // from the leader instead.
        bool noTrail = point == Vector3.Zero;
        Vector3 slot = noTrail
            ? LeaderTrail.Offset(leader.Position, Degrees(leader.Facing), entry.Offset)
            : LeaderTrail.Offset(point, Trail[index].Heading, entry.Offset);
        Vector3 spot = world.SafeLocation(Floor(slot), member.Size, member, PlacementSafeRange);
        // If a wall lies between the leader and the slot spot, the member is placed by the trail
        // point or the leader instead.
        if (Line(member, leader.Position, spot, member.PersonalSpace, CreatureCollision.Blockers(world, member)) == FollowLine.Wall)
        {
            Vector3 fallback = noTrail ? leader.Position : Trail[index].Position;
            spot = world.SafeLocation(fallback, member.Size, member, PlacementSafeRange);
        }
        return spot;
    }

    /// <summary>Where a member is put back: its target, or its slot beside the leader.</summary>
    internal Vector3 RecoveryPoint(CreatureObject leader, CreatureObject member)
    {
        FollowEntry? entry = EntryOf(member);
        Vector3 point = entry is { Index: > 0 } && entry.T != Vector3.Zero
            ? entry.T
            : LeaderTrail.Offset(leader.Position, Degrees(leader.Facing), entry?.Offset ?? Slot1Offset);
        return world.SafeLocation(point, member.Size, member, PlacementSafeRange);
    }

    /// <summary>Where a member is placed on a swap: its slot beside its target, or beside the leader.</summary>
    internal Vector3 SwapPlacementPoint(CreatureObject leader, CreatureObject member)
    {
        FollowEntry? entry = EntryOf(member);
        Vector3 point = entry is { Index: > 0 } && entry.T != Vector3.Zero
            ? Trail.OffsetAt(entry.T, entry.TIndex, entry.Offset)
            : LeaderTrail.Offset(leader.Position, Degrees(leader.Facing), entry?.Offset ?? Slot1Offset);
        world.TrySafeLocation(Floor(point), member.Size, member, SwapSafeRange, out Vector3 spot);
        return spot;
    }

    /// <summary>Observers of each follow decision.</summary>
    internal Action<FollowNote>? Noted { get; set; }

    internal long LineTests { get; set; }

    private void Note(CreatureObject c, string kind, int from, int to, Vector3 a, Vector3 b, float radius = 0f,
        FollowLine line = FollowLine.Clear, CreatureObject? blocker = null, int skip = 0)
    {
        Noted?.Invoke(new FollowNote(c, kind, from, to, a, b, radius, line, blocker, skip));
    }

    public void Update(float dt)
    {
        long started = Measuring ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        try
        {
            UpdateCore(dt);
        }
        finally
        {
            if (Measuring) MeasuredTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
        }
    }

    internal bool Measuring { get; set; }
    internal long MeasuredTicks { get; set; }

    private void UpdateCore(float dt)
    {
        CreatureObject? leader = world.Leader;
        if (leader is null) return;
        _retreatTimer += dt;
        _updateStamp++;
        if (!_initialized) ResetTrail(leader.Position, leader.Facing, seed: false);
        if (leader.Id != _leaderId) ResetTrail(leader.Position, leader.Facing, seed: true);
        SyncMembers(leader);
        // Samples still pending from the previous frame are recorded first, so the pending buffer
        // can be refilled.
        FlushTrail(leader, float.PositiveInfinity);

        // Split the leader's move this frame into trail ticks; a jump lands every tick at the end.
        Vector3 position = leader.Position;
        // A jump is a move longer than one metre plus 20 m/s over the frame. At dt 0.05 that is 2
        // m. Every pending sample of a jump lands at the end position rather than partway along
        // it.
        bool teleported = Vector3.Distance(_sampleFrom, position) > TrailTeleportDistance + TrailTeleportSpeed * dt;
        _frameDt = dt;
        _frameStartPhase = _trailPhase;
        _frameFirstTick = _nextTick;
        _pendingCount = _pendingIndex = 0;
        // The first tick lands where the previous frame's leftover phase stops. With a phase of
        // 0.01 s it falls at about 0.0233 s into this frame, then one tick every 1/30 s up to dt.
        float first = TrailTick - _trailPhase;
        float last = 0f;
        for (float at = first; at <= dt + 1e-6f; at += TrailTick)
        {
            // The pending buffer holds 30 samples, so the 30th sample is pushed to the end of the
            // frame. Any remaining time collapses into it, which keeps a long frame inside the
            // array.
            if (_pendingCount == MaxTrailTicks - 1) at = MathF.Max(at, dt);
            float blend = teleported || dt <= 0f ? 1f : Math.Clamp(at / dt, 0f, 1f);
            _pending[_pendingCount++] = (at, Vector3.Lerp(_sampleFrom, position, blend));
            _nextTick++;
            last = at;
        }
        // The leftover after the last tick carries into the next frame's phase. A frame with no
        // tick only adds its time to the phase.
        _trailPhase = _pendingCount > 0 ? MathF.Max(0f, dt - last) : _trailPhase + dt;
        _sampleFrom = position;
        // Only the samples due at the first tick are recorded now. The rest wait until each
        // follower's Step reaches their time, or until the next flush.
        FlushTrail(leader, first);

        List<FollowEntry> followers = Followers.CopyTo(_updateFollowers);
        if (followers.Count == 0) return;
        PlaceDue(leader, followers);
        ScriptChecks(leader, followers);
    }

    /// <summary>
    /// Record every trail sample still pending from this frame.
    /// </summary>
    public void FlushPendingTrail()
    {
        long elapsed = Measuring ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        if (_pendingIndex < _pendingCount && world.Leader is { } leader) FlushTrail(leader, float.PositiveInfinity);
        if (Measuring) MeasuredTicks += System.Diagnostics.Stopwatch.GetTimestamp() - elapsed;
    }

    private void FlushTrail(CreatureObject leader, float until)
    {
        while (_pendingIndex < _pendingCount && _pending[_pendingIndex].Time <= until + 1e-6f)
        {
            Vector3 position = _pending[_pendingIndex++].Position;
            LeaderMotion(position);
            SampleTrail(leader, position);
            TurnaroundCheck(leader);
        }
    }

    /// <summary>Run the enter-5m and exit-5m scripts on a change, and the retreat script on the retreat timer.</summary>
    private void ScriptChecks(CreatureObject leader, List<FollowEntry> followers)
    {
        (float primary, float secondary) = EscapeRange;
        // The retreat script runs at most once per secondary interval for each follower beyond the
        // primary range. Both values come from the escape row of ranges.2da.
        bool retreatDue = _retreatTimer >= secondary;
        bool retreated = false;
        foreach (FollowEntry entry in followers)
        {
            CreatureObject? creature = world.Get<CreatureObject>(entry.Id);
            if (creature is null) continue;
            float distance = Vector3.DistanceSquared(creature.Position, leader.Position);
            // The 5 m test compares squared distances, so 25 stands for 5 m.
            bool within = distance <= Within5mSquared;
            if (within != entry.Within5m)
            {
                entry.Within5m = within;
                world.RunScript(within ? Enter5mScript : Exit5mScript, creature.Id);
            }
            // This compares squared distance with the squared primary range, whereas the 5 m test
            // uses a constant already squared.
            if (retreatDue && distance >= primary * primary)
            {
                world.RunScript(RetreatScript, creature.Id);
                retreated = true;
            }
        }
        if (retreated)
        {
            float over = _retreatTimer - secondary;
            // A small overshoot is carried into the next interval so retreat runs keep their
            // cadence. An overshoot of a whole frame or more restarts the timer from zero.
            _retreatTimer = over < _frameDt ? over : 0f;
        }
    }

    internal bool Step(CreatureObject creature, FollowLeaderAction action, float dt)
    {
        long started = Measuring ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        try
        {
            return StepCore(creature, action, dt);
        }
        finally
        {
            if (Measuring) MeasuredTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
        }
    }

    /// <summary>
    /// One follower's movement for the frame: the trail drive runs on tick boundaries and the body is
    /// interpolated between them.
    /// </summary>
    private bool StepCore(CreatureObject creature, FollowLeaderAction action, float dt)
    {
        float frame = dt;
        dt = creature.TakeMovementElapsed(dt);
        CreatureObject? leader = world.Leader;
        if (leader is null || ReferenceEquals(leader, creature)) return true;
        SyncMembers(leader);
        FollowEntry? entry = EntryOf(creature);
        if (entry is null || entry.Index <= 0) return true;
        if (!ReferenceEquals(entry.Action, action))
        {
            if (entry.Action is not null) entry.ResetFollow();
            entry.Action = action;
        }
        if (entry.ResetV)
        {
            entry.V = creature.Position;
            entry.ResetV = false;
        }
        float stepMs = dt * 1000f;
        entry.LastStepMs = stepMs;
        if (stepMs <= 0f) return false;
        frame = frame > 0f ? MathF.Min(frame, dt) : dt;

        StepContext context = _stepContext;
        context.Creature = creature;
        context.Leader = leader;
        context.Entry = entry;
        context.Blockers = BlockersFor(creature, _stepBlockers);
        CollectMines(creature, _stepMines);
        context.Mines = _stepMines;

        // Tick timing lines up with the leader's trail ticks only when this step covers the same
        // frame as the last Update. Otherwise every slice is treated as a tick, starting from
        // phase 0.
        bool inFrame = MathF.Abs(frame - _frameDt) <= 1e-6f;
        float phase = inFrame ? _frameStartPhase : 0f;
        float elapsed = 0f;
        float left = frame;
        for (int piece = 0; piece == 0 || left > 1e-6f; piece++)
        {
            float slice = MathF.Min(left, TickSeconds - phase);
            // The final slice takes all the remaining time. The piece cap of 30 also ends the loop
            // this way.
            if (left - slice < 1e-6f || piece >= MaxStepPieces - 1) slice = left;
            bool tick = !inFrame || phase + slice >= TickSeconds - 1e-6f
                        || (left - slice <= 1e-6f && piece >= MaxStepPieces - 1);

            // Something else moved or turned the body since it was last shown.
            if (!entry.HasTickBody || creature.Position != entry.ShownBody)
            {
                entry.TickBody = creature.Position;
                entry.TickFacing = creature.Facing;
                entry.HasTickBody = true;
                entry.HasNext = false;
                entry.BodySpeed = entry.TurnVelocity = entry.SinceTick = 0f;
                entry.BodyVelocity = Vector3.Zero;
            }
            else if (creature.Facing != entry.ShownFacing)
            {
                entry.TickFacing = creature.Facing;
                entry.NextFacing = creature.Facing;
            }

            if (tick)
            {
                // Trail samples up to this point of the frame are recorded before the drive runs,
                // so the follower sees the leader's trail as of this tick.
                if (inFrame) FlushTrail(leader, elapsed + slice);
                float tickPhase = inFrame ? phase + slice : slice;
                // If the way to the next tick's body is now held short, the follower starts from
                // where it stands instead of its predicted position.
                if (entry.HasNext && HeldShort(context, creature.Position, entry.NextBody))
                {
                    entry.HasNext = false;
                    entry.TickBody = creature.Position;
                    entry.TickFacing = creature.Facing;
                }
                Vector3 start = entry.HasNext ? entry.NextBody : entry.TickBody;
                float startFacing = entry.HasNext ? entry.NextFacing : entry.TickFacing;
                // The drive runs from the start position and writes the next tick's body and
                // facing. The position is then restored, because the shown body moves towards that
                // target by interpolation between ticks.
                creature.Position = start;
                creature.Facing = startFacing;
                if (context.Mines.Count <= 0 || !LeaveTrail(context)) TrailFollower.Tick(context, tickPhase);
                entry.NextBody = creature.Position;
                entry.NextFacing = creature.Facing;
                entry.HasNext = true;
                creature.Position = start;
                // The drive may have queued another action ahead of the follow action, such as a
                // regroup walk. The shown state is saved and the loop stops for this frame.
                if (!ReferenceEquals(creature.Actions.First?.Value, action))
                {
                    entry.HasNext = false;
                    entry.ShownBody = creature.Position;
                    entry.ShownFacing = creature.Facing;
                    return false;
                }
                creature.Facing = startFacing;
                entry.TickBody = creature.Position;
                entry.TickFacing = creature.Facing;
                entry.Looped = true;
            }
            else if (entry.Looped)
            {
                entry.SinceTick += slice;
                if (entry.HasNext)
                {
                    // Interpolation is linear from the tick body to the next body over one tick.
                    // Halfway through a tick, t is 0.5. Facing takes the wrapped shortest turn.
                    float t = Math.Clamp(entry.SinceTick / TickSeconds, 0f, 1f);
                    Vector3 between = FloorAt(Vector3.Lerp(entry.TickBody, entry.NextBody, t));
                    // If the interpolated point is held short, interpolation stops and the body
                    // stays where it is.
                    if (HeldShort(context, creature.Position, between))
                    {
                        entry.HasNext = false;
                        entry.TickBody = creature.Position;
                        entry.TickFacing = creature.Facing;
                        entry.BodySpeed = 0f;
                        entry.BodyVelocity = Vector3.Zero;
                    }
                    else
                    {
                        creature.Position = between;
                        creature.Facing = FollowSteering.Wrap(entry.TickFacing + FollowSteering.Wrap(entry.NextFacing - entry.TickFacing) * t);
                    }
                }
            }
            entry.ShownBody = creature.Position;
            entry.ShownFacing = creature.Facing;
            elapsed += slice;
            left -= slice;
            phase += slice;
            if (phase >= TickSeconds - 1e-6f) phase = 0f;
        }
        TraceFollower(creature, leader, entry);
        return false;
    }

    private List<CreatureObject> BlockersFor(CreatureObject mover, List<CreatureObject> into)
    {
        // The candidate list is rebuilt once per update or when objects are added to the world.
        // Each query then filters it for the mover.
        if (_candidatesStamp != _updateStamp || _candidatesAdded != world.ObjectsAdded)
        {
            CreatureCollision.Blockers(world, null, _candidates);
            _candidatesStamp = _updateStamp;
            _candidatesAdded = world.ObjectsAdded;
        }
        into.Clear();
        foreach (CreatureObject candidate in _candidates)
            if (!ReferenceEquals(candidate, mover) && CreatureCollision.CanBlock(world, candidate)) into.Add(candidate);
        return into;
    }

    /// <summary>Send the follower on a regroup walk to its slot, or to a safe spot by its target.</summary>
    private void QueueWalk(StepContext s)
    {
        FollowEntry entry = s.Entry;
        RecomputeTargets();
        entry.C = entry.T;
        entry.CIndex = entry.TIndex;
        Vector3 slot = Floor(Trail.OffsetAt(entry.T, entry.TIndex, entry.Offset));
        Vector3 target;
        if (Standable(s.Creature, slot, out Vector3 spot) && SlotReachable(s.Creature, entry.T, spot) && !InMine(s.Mines, s.Creature, spot))
        {
            target = spot;
            entry.State = 6;
        }
        else
        {
            target = world.SafeLocation(entry.T, s.Creature.Size, s.Creature, 3f);
            if (world.SpotOffMines(s.Creature, target, s.Mines) is { } offMines) target = offMines;
            entry.State = 7;
        }
        Note(s.Creature, "walk", 0, entry.State, s.Creature.Position, target);
        s.Creature.Actions.AddFirst(new FollowWalkAction(target, null));
        entry.WalkLeaderPosition = s.Leader.Position;
        entry.ResetV = true;
        if (world.Trace || world.TraceFollowers)
            world.Log($"[follow] {s.Creature.Tag}: regroup walk to ({target.X:0.00}, {target.Y:0.00}) state {entry.State}");
    }

    /// <summary>The points a pinned member waits on: the leader plus the blockers within reach.</summary>
    private static Vector3 PinnedBy(CreatureObject creature, CreatureObject leader, List<CreatureObject> blockers)
    {
        // The sum of positions acts as a cheap fingerprint of the surroundings. It is only
        // compared with the stored sum, not used as a point.
        Vector3 sum = leader.Position;
        foreach (CreatureObject blocker in blockers)
            if (!ReferenceEquals(blocker, leader) && !ReferenceEquals(blocker, creature)
                && Vector3.DistanceSquared(blocker.Position, creature.Position) <= PinnedReach * PinnedReach)
                sum += blocker.Position;
        return sum;
    }

    private bool StaysPinned(StepContext s)
    {
        FollowEntry entry = s.Entry;
        if (!entry.Pinned) return false;
        // A member stays pinned until its mine count changes, or until the sum of the leader and
        // nearby blocker positions moves by more than 0.01 m.
        if (s.Mines.Count == entry.PinnedMines
            && Vector3.DistanceSquared(PinnedBy(s.Creature, s.Leader, s.Blockers), entry.PinnedBy) <= PinnedMove * PinnedMove)
            return true;
        entry.Pinned = false;
        return false;
    }

    private void CollectMines(CreatureObject creature, List<TriggerObject> mines)
    {
        mines.Clear();
        if (world.Traps.Count > 0 && !world.ScriptHolds(creature)) world.CollectMines(creature, mines);
    }

    /// <summary>Whether the way from one point to another comes within the creature's room of a mine and closes on it.</summary>
    internal static bool OnMine(StepContext s, Vector3 from, Vector3 to)
    {
        float room = s.Creature.PersonalSpace;
        foreach (TriggerObject mine in s.Mines)
        {
            Vector2[] polygon = mine.Area.Polygon;
            float along = MineGeometry.Distance(polygon, GameGeometry.Flat(from), GameGeometry.Flat(to));
            if (along > room) continue;
            float atStart = MineGeometry.Distance(polygon, GameGeometry.Flat(from));
            // A mine counts when the path comes within the creature's personal space of it. A
            // creature that starts inside that space counts only if the path closes further on the
            // mine.
            if (atStart > room || along < atStart - 0.0001f) return true;
        }
        return false;
    }

    internal static bool InMine(List<TriggerObject> mines, CreatureObject creature, Vector3 point)
    {
        foreach (TriggerObject mine in mines)
            if (MineGeometry.Distance(mine.Area.Polygon, GameGeometry.Flat(point)) <= creature.PersonalSpace) return true;
        return false;
    }

    private static bool EntersMine(StepContext s, Vector3 from, Vector3 to)
    {
        foreach (TriggerObject mine in s.Mines)
        {
            Vector2[] polygon = mine.Area.Polygon;
            // A mine is entered when the segment touches the polygon and the start point lies
            // outside it.
            if (MineGeometry.Distance(polygon, GameGeometry.Flat(from), GameGeometry.Flat(to)) <= 0f
                && MineGeometry.Distance(polygon, GameGeometry.Flat(from)) > 0f) return true;
        }
        return false;
    }

    /// <summary>Whether the way from one point to another is held short: something stands on the line, or it closes on a mine.</summary>
    private bool HeldShort(StepContext s, Vector3 from, Vector3 to)
        => Line(s.Creature, from, to, MathF.Max(0f, s.Creature.PersonalSpace - 0.1f), s.Blockers) != FollowLine.Clear
            || OnMine(s, from, to);

    private bool LeaveTrail(StepContext s)
    {
        if (s.Entry.State != 1) return false;
        return MineAhead(s) is { } from && Detour(s, from);
    }

    /// <summary>Walk round a mine on the trail to the first clear trail entry past it.</summary>
    private bool Detour(StepContext s, int from)
    {
        FollowEntry entry = s.Entry;
        CreatureObject creature = s.Creature;
        AreaWalkmesh? walkmesh = world.Walkmesh;
        if (walkmesh is null) return false;
        // No clear rejoin entry, a walk retry still waiting, or a pin still holding keeps the
        // follower off the trail tick without starting a detour.
        if (RejoinEntry(s, from) is not { } rejoin || world.Time < entry.NextMineWalk || StaysPinned(s)) return true;
        (int index, Vector3 point) = rejoin;
        // Once the detour retry time has passed, a failed or too-long route holds off the next try
        // for 0.25 s. A route longer than 20 m counts as failed.
        if (world.Time < entry.NextMineDetour) return false;
        List<Vector3>? path = CreaturePathPlan.RoundMinesRoute(world, walkmesh, creature, creature.Position, point, null, null);
        if (path is null || Length(creature.Position, path) > MaxMineDetour)
        {
            entry.NextMineDetour = world.Time + MineDetourRetry;
            if (world.Trace || world.TraceFollowers)
                world.Log($"[follow] {creature.Tag}: no way round a mine to entry {index} at ({point.X:0.00}, {point.Y:0.00}) from ({creature.Position.X:0.00}, {creature.Position.Y:0.00})");
            return false;
        }
        entry.C = point;
        entry.CIndex = index;
        entry.State = 7;
        creature.Actions.AddFirst(new FollowWalkAction(point, path));
        entry.WalkLeaderPosition = s.Leader.Position;
        entry.ResetV = true;
        if (world.Trace || world.TraceFollowers)
            world.Log($"[follow] {creature.Tag}: round a mine to trail entry {index} at ({point.X:0.00}, {point.Y:0.00}), {path.Count} point(s)");
        return true;
    }

    /// <summary>The first standable trail entry clear of mines from <paramref name="from"/>, spaced past the first
    /// one found for the first follower.</summary>
    private (int Index, Vector3 Spot)? RejoinEntry(StepContext s, int from)
    {
        (int Index, Vector3 Spot)? found = null;
        Vector3 first = default;
        // Slot 1 rejoins at least 1.5 m past the first clear entry, so it does not land where slot
        // 2 would. Slot 2 takes the first clear entry.
        float spacing = s.Entry.Index == 1 ? RejoinSpacing : 0f;
        int step = 0;
        int i = from;
        // Trail walks stop after 256 steps or at the newest point, so a looped buffer cannot spin
        // forever.
        while (step < 256)
        {
            Vector3 sample = Trail[i].Position;
            if (!InMine(s.Mines, s.Creature, sample) && Standable(s.Creature, sample, out Vector3 spot))
            {
                if (found is null) first = spot;
                found = (i, spot);
                if (GameGeometry.Distance2D(first, spot) >= spacing) break;
            }
            if (i == Trail.Newest) break;
            step++;
            i = LeaderTrail.Wrap(i + 1);
        }
        return found;
    }

    /// <summary>The trail entry ahead of the follower whose approach enters a mine, within the look-ahead.</summary>
    private int? MineAhead(StepContext s)
    {
        FollowEntry entry = s.Entry;
        if (entry.State == 1 && (EntersMine(s, s.Creature.Position, entry.C) || InMine(s.Mines, s.Creature, entry.C)))
            return entry.CIndex;
        Vector3 point = entry.C;
        float run = 0f;
        int step = 0;
        int i = entry.CIndex;
        // The look-ahead walks along the trail from the current point up to 2 m, stopping at the
        // target or the newest point.
        while (step < 256 && run < MineLookAhead)
        {
            bool atTarget = i == entry.TIndex;
            Vector3 next = atTarget ? entry.T : Trail[i].Position;
            if (EntersMine(s, point, next)) return i;
            if (atTarget || i == Trail.Newest) break;
            run += Vector3.Distance(point, next);
            point = next;
            step++;
            i = LeaderTrail.Wrap(i + 1);
        }
        return null;
    }

    private static float Length(Vector3 from, List<Vector3> path)
    {
        float total = 0f;
        foreach (Vector3 point in path)
        {
            total += GameGeometry.Distance2D(from, point);
            from = point;
        }
        return total;
    }

    /// <summary>A new destination for a regroup walk once the leader has moved far from where the walk started.</summary>
    internal Vector3? WalkRetarget(CreatureObject creature)
    {
        CreatureObject? leader = world.Leader;
        if (leader is null || EntryOf(creature) is not { Index: > 0 } entry
            || Vector3.Distance(leader.Position, entry.WalkLeaderPosition) < FarBehind) return null;
        RecomputeTargets();
        entry.C = entry.T;
        entry.CIndex = entry.TIndex;
        CollectMines(creature, _stepMines);
        if (entry.State == 6 && Standable(creature, Floor(Trail.OffsetAt(entry.T, entry.TIndex, entry.Offset)), out Vector3 slot)
            && SlotReachable(creature, entry.T, slot) && !InMine(_stepMines, creature, slot)) return slot;
        if (!Standable(creature, entry.T, out Vector3 spot) || InMine(_stepMines, creature, spot)) return null;
        return spot;
    }

    /// <summary>End a regroup walk by joining the trail where the follower now is.</summary>
    internal bool JoinFromWalk(CreatureObject creature)
    {
        CreatureObject? leader = world.Leader;
        if (leader is null || ReferenceEquals(leader, creature) || EntryOf(creature) is not { Index: > 0 } entry
            || Trail.Count <= 4) return false;
        StepContext context = _walkContext;
        context.Creature = creature;
        context.Leader = leader;
        context.Entry = entry;
        context.Blockers = BlockersFor(creature, _walkBlockers);
        CollectMines(creature, _walkMines);
        context.Mines = _walkMines;
        RecomputeTargets();
        if (TrailFollower.FindJoin(context) is not { } join) return false;
        (Vector3 point, int index) = join;
        entry.C = point;
        entry.CIndex = index;
        TrailFollower.JoinAt(context);
        entry.TickBody = entry.ShownBody = creature.Position;
        entry.TickFacing = entry.ShownFacing = creature.Facing;
        entry.HasTickBody = true;
        entry.HasNext = false;
        entry.BodySpeed = MathF.Max(0f, FollowWalkAction.RegroupSpeed(world, creature) * creature.SpeedFactor);
        entry.Look = new Vector2(-MathF.Sin(creature.Facing), MathF.Cos(creature.Facing));
        entry.ResetV = false;
        Note(creature, "join", 6, 1, creature.Position, point);
        if (world.Trace || world.TraceFollowers)
            world.Log($"[follow] {creature.Tag}: regroup run joins the trail at ({point.X:0.00}, {point.Y:0.00})");
        return true;
    }

    /// <summary>A regroup walk ended short of its point: mark the follower stuck, and pinned if mines held it.</summary>
    internal void CheckPosition(CreatureObject creature, Vector3 point, double walked)
    {
        FollowEntry? entry = EntryOf(creature);
        // Ending within 0.51 m of the walk's point counts as arrival, and nothing is marked.
        if (entry is null || entry.Index <= 0 || GameGeometry.Distance2D(creature.Position, point) <= CheckPositionRadius) return;
        entry.State = 5;
        ArmStuck(creature, entry);
        // A walk of under a second with mines near means the mines held the member. Further walks
        // wait a second and the member is pinned to the present surroundings.
        if (walked < 1.0)
        {
            CollectMines(creature, _stepMines);
            if (_stepMines.Count > 0)
            {
                entry.NextMineWalk = world.Time + MineWalkRetry;
                if (world.Leader is { } leader)
                {
                    entry.Pinned = true;
                    entry.PinnedBy = PinnedBy(creature, leader, BlockersFor(creature, _stepBlockers));
                    entry.PinnedMines = _stepMines.Count;
                }
            }
        }
    }

    /// <summary>A standing follower looks towards the leader where its head can turn that far.</summary>
    internal void Standing(StepContext s, Vector3 body)
    {
        CreatureObject creature = s.Creature;
        Vector2 toLeader = GameGeometry.Flat(s.Leader.Position) - GameGeometry.Flat(body);
        if (toLeader.LengthSquared() > 1e-8f)
        {
            toLeader = Vector2.Normalize(toLeader);
            Vector2 facing = new(-MathF.Sin(creature.Facing), MathF.Cos(creature.Facing));
            if (LookTurnsToLeader(Vector2.Dot(toLeader, facing), creature.Presentation.HeadArc)) s.Entry.Look = toLeader;
        }
        world.SetHeadLookTarget(creature, s.Leader, 8f);
    }

    internal void SetClip(CreatureObject creature, float metres)
    {
        // The run animation is chosen when the step length reaches 60% of the run speed.
        bool run = metres >= 0.6f * creature.EffectiveRunSpeed;
        DriveParameters drive = DriveOf(creature);
        creature.SetMotion(metres <= 0f ? CreatureMotion.Idle : run ? CreatureMotion.Running : CreatureMotion.Walking,
            metres, run ? drive.AnimRun : drive.AnimWalk);
    }

    internal float TrailDistanceOf(Vector3 c, int ci, Vector3 t, int ti) => TrailDistance(c, ci, t, ti);

    /// <summary>The distance along the trail from one point to another; 0 where the second lies behind the first.</summary>
    private float TrailDistance(Vector3 c, int ci, Vector3 t, int ti)
    {
        int start = Trail.Sequence(ci);
        int end = Trail.Sequence(ti);
        // A target behind the current point gives zero, and the loop stops after 256 steps.
        if (end < start) return 0f;
        float total = 0f;
        Vector3 point = c;
        for (int i = ci, step = 0; Trail.Sequence(i) < end && step < 256; i = LeaderTrail.Wrap(i + 1), step++)
        {
            Vector3 next = Trail[i].Position;
            total += Vector3.Distance(point, next);
            point = next;
        }
        return total + Vector3.Distance(point, t);
    }

    internal DriveParameters DriveOf(CreatureObject creature)
    {
        // Drive parameters are loaded once per appearance type. A load failure caches the
        // defaults, so it is not retried each frame.
        if (!_drives.TryGetValue(creature.AppearanceType, out DriveParameters drive))
        {
            try
            {
                drive = DriveParameters.Load(world.Data, creature.AppearanceType, 1f);
            }
            catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException
                                                  or InvalidDataException or NullReferenceException)
            {
                drive = DriveParameters.Default;
            }
            _drives[creature.AppearanceType] = drive;
        }
        return drive;
    }

    private void TraceFollower(CreatureObject creature, CreatureObject leader, FollowEntry e)
    {
        bool notable = e.LastStepMs > 100f || GameGeometry.Distance2D(creature.Position, e.V) > 0.5f;
        if ((!world.Trace && !world.TraceFollowers) || (world.Time < e.NextTrace && !notable)) return;
        e.NextTrace = world.Time + 0.25;
        Vector3 slot = Trail.OffsetAt(e.T, e.TIndex, e.Offset);
        world.Log($"[follow] {creature.Tag} (slot {e.Index}): t {world.Time:0.000} step {e.LastStepMs:0} ms state {e.State} (trail {Trail.Count}{(e.LeaderChangeHold ? ", leader-change hold" : "")}) speed {e.Speed / 1000f:0.00} m/s "
                  + $"to slot {GameGeometry.Distance2D(creature.Position, slot):0.00} m, to V {GameGeometry.Distance2D(creature.Position, e.V):0.00} m, "
                  + $"leader {GameGeometry.Distance2D(creature.Position, leader.Position):0.00} m, C→T {Vector3.Distance(e.C, e.T):0.00} m, "
                  + $"pos ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) look ({e.Look.X:0.00}, {e.Look.Y:0.00}) {creature.Motion} loop {creature.Presentation.MotionLoopDistance:0.00} m (rate = speed × clip length / loop)");
    }

    internal FollowLine Line(CreatureObject mover, Vector3 from, Vector3 to, float radius, List<CreatureObject> blockers)
        => Line(mover, from, to, radius, blockers, out _);

    /// <summary>What stands between two points for a mover: a wall, a creature, a party member, or nothing.</summary>
    internal FollowLine Line(CreatureObject mover, Vector3 from, Vector3 to, float radius, List<CreatureObject> blockers,
        out CreatureObject? blocker)
    {
        blocker = null;
        LineTests++;
        AreaWalkmesh? walkmesh = world.Walkmesh;
        if (walkmesh is not null && GameGeometry.Distance2D(from, to) > 1e-5f)
        {
            Vector3 start = LineStart(walkmesh, from);
            Vector2 end = GameGeometry.Flat(to);
            // Walkmesh tests are skipped for a near-zero segment. A wall, a placed object or a
            // room wall each count as Wall.
            if (!walkmesh.LineWalkableIgnoringObjects(start, end, radius) || walkmesh.LineMeetsObject(start, end, radius)
                || walkmesh.PlannedLineMeetsRoomWall(from, end, radius, mover.Size.Height))
                return FollowLine.Wall;
        }
        if (CreatureCollision.Test(blockers, GameGeometry.Flat(from), GameGeometry.Flat(to), mover, null, null, false, false) is not { } hit)
            return FollowLine.Clear;
        blocker = hit.Blocker;
        // A creature blocker that is in the party or escorting reads as PartyMember, which Record
        // treats as clear.
        return world.IsPartyMember(hit.Blocker) || EscortFollowing.Escorting(hit.Blocker)
            ? FollowLine.PartyMember
            : FollowLine.Creature;
    }

    internal static Vector3 LineStart(AreaWalkmesh walkmesh, Vector3 point) => walkmesh.LineStart(point);

    /// <summary>Whether the creature can stand at the point: walkable and clear of other creatures; the spot is
    /// the point on the floor.</summary>
    private bool Standable(CreatureObject creature, Vector3 point, out Vector3 spot)
    {
        spot = point;
        AreaWalkmesh? walkmesh = world.Walkmesh;
        if (walkmesh is not null)
        {
            if (!walkmesh.IsPositionWalkable(GameGeometry.Flat(point), point.Z, creature.PersonalSpace, creature.Size.Height, out float floor))
                return false;
            spot = point with { Z = floor };
        }
        foreach (CreatureObject other in BlockersFor(creature, _standBlockers))
            if (GameGeometry.Distance2D(other.Position, point) < CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other))
                return false;
        return true;
    }

    private void PostBlocked(CreatureObject creature, CreatureObject? blocker)
        => PostBlockedBy(creature, blocker?.Id ?? GameWorld.Invalid);

    /// <summary>Fire the creature's blocked event shortly, unless it is gone or has become the leader.</summary>
    internal void PostBlockedBy(CreatureObject creature, uint id)
    {
        world.After(PinnedMove, () =>
        {
            if (!creature.Destroyed && !ReferenceEquals(creature, world.Leader))
                world.FireEvent(creature, "ScriptOnBlocked", new EventContext { BlockingDoor = id });
        });
    }

    private bool SlotReachable(CreatureObject creature, Vector3 t, Vector3 slot)
    {
        AreaWalkmesh? walkmesh = world.Walkmesh;
        // The slot is tested from the target with the personal space shrunk by 0.1 m, never below
        // zero.
        return walkmesh is null || GameGeometry.Distance2D(t, slot) <= 1e-5f
               || walkmesh.LineWalkable(t, GameGeometry.Flat(slot), MathF.Max(0f, creature.PersonalSpace - LeaderStillDistance));
    }

    internal Vector3 FloorAt(Vector3 point) => Floor(point);

    private Vector3 Floor(Vector3 point)
    {
        float floor = 0f;
        // Without a walkmesh, or with no floor found, the point is returned with its height
        // unchanged.
        if (world.Walkmesh?.TryFindFloor(GameGeometry.Flat(point), point.Z, out floor) != true) return point;
        return point with { Z = floor };
    }

    private static float Degrees(float radians)
        => KeyboardMovement.HeadingDegrees(new Vector2(-MathF.Sin(radians), MathF.Cos(radians)));

    internal bool StandableFor(CreatureObject creature, Vector3 point, out Vector3 spot) => Standable(creature, point, out spot);

    internal bool SlotReachableFor(CreatureObject creature, Vector3 t, Vector3 slot) => SlotReachable(creature, t, slot);

    internal void QueueWalkFor(StepContext s) => QueueWalk(s);

    internal bool StaysPinnedFor(StepContext s) => StaysPinned(s);

    internal void NoteFor(CreatureObject c, string kind, int from, int to, Vector3 a, Vector3 b, CreatureObject? blocker = null)
    {
        if (Noted is not null) Note(c, kind, from, to, a, b, 0f, FollowLine.Clear, blocker);
    }

    /// <summary>The leader's speed over the last <see cref="LeaderSpeedTicks"/> ticks.</summary>
    public float LeaderSpeed { get; private set; }

    /// <summary>Whether the leader has stayed within <see cref="LeaderStillDistance"/> for
    /// <see cref="LeaderStillTime"/>.</summary>
    public bool LeaderStopped => _stillTime >= LeaderStillTime - 0.0001f;

    /// <summary>The leader position of the last trail tick.</summary>
    internal Vector3 LeaderAtTick => _leaderLastTick;

    /// <summary>
    /// Credit one leader tick, capped at a metre, to the speed window and the still-time reading.
    /// </summary>
    private void LeaderMotion(Vector3 position)
    {
        // A step is capped at a metre so a jump or teleport cannot spike the speed reading. The
        // window is 8 ticks of 1/30 s, so 8 steps of 0.05 m give 0.4 m over about 0.267 s, a speed
        // of 1.5 m/s.
        float step = MathF.Min(GameGeometry.Distance2D(position, _leaderLastTick), 1f);
        _leaderLastTick = position;
        _leaderSteps[_leaderStepAt] = step;
        _leaderStepAt = (_leaderStepAt + 1) % LeaderSpeedTicks;
        float total = 0f;
        foreach (float each in _leaderSteps) total += each;
        LeaderSpeed = total / (LeaderSpeedTicks * TickSeconds);

        if (GameGeometry.Distance2D(position, _stillFrom) > LeaderStillDistance)
        {
            _stillFrom = position;
            _stillTime = 0f;
        }
        else _stillTime += TickSeconds;
    }

    /// <summary>
    /// Restart the speed window at the given position, with the leader reading as stopped.
    /// </summary>
    private void ResetLeaderMotion(Vector3 position)
    {
        Array.Clear(_leaderSteps);
        LeaderSpeed = 0f;
        _leaderLastTick = _stillFrom = position;
        // Still time starts full, so the leader reads as stopped straight after a reset.
        _stillTime = LeaderStillTime;
    }

    /// <summary>
    /// Detect the leader turning back on two followers: the rear one far behind, no conversation running, and the
    /// front one looking against the trail. The onset flags both for shortcut tests.
    /// </summary>
    private void TurnaroundCheck(CreatureObject leader)
    {
        RecomputeTargets();
        List<FollowEntry> followers = Followers.CopyTo(_updateFollowers);
        // The turnaround needs exactly two followers, the rear one 7 m or more from the leader, no
        // open conversation, and the front one looking against the newest trail heading. Only the
        // onset flags shortcut tests.
        bool swap = followers.Count == 2 && Rear() is var rear && Front() is var front
                    && Vector3.DistanceSquared(rear.C, leader.Position) >= FarBehind * FarBehind
                    && world.Conversation is not { Ended: false }
                    && Vector2.Dot(front.Look, LeaderTrail.Direction(Trail[Trail.Newest].Heading)) < 0;
        if (swap && !_swapMoment)
        {
            foreach (FollowEntry entry in followers) entry.ShortcutNow = true;
            if (world.Trace || world.TraceFollowers) world.Log("[follow] turnaround: shortcut tests");
        }
        _swapMoment = swap;
        LastResortWatch(leader);
    }

    /// <summary>
    /// The camera distance of a camera style row, or the default where the table has none.
    /// </summary>
    public static float ChaseDistanceOf(GameData data, int row)
    {
        try
        {
            TwoDATable table = data.Get2DA("camerastyle");
            // A row out of range falls back to row 0. A missing or non-positive distance uses
            // 6.25.
            if (row < 0 || row >= table.RowCount) row = 0;
            return table.GetFloat(row, "distance") is { } value && value > 0f ? value : DefaultChaseDistance;
        }
        catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return DefaultChaseDistance;
        }
    }

    /// <summary>
    /// Arm progress-based stuck detection: measured from here.
    /// </summary>
    internal void ArmStuck(CreatureObject creature, FollowEntry e)
    {
        if (e.StuckArmed) return;
        e.StuckArmed = true;
        e.StuckBest = GameGeometry.Distance2D(creature.Position, e.T);
        e.StuckTime = 0f;
    }

    /// <summary>
    /// Count the last-resort timers: time spent far from the leader and time without progress towards the
    /// target, paused during dialog, and flag the member once either reaches <see cref="LastResortTime"/>.
    /// </summary>
    private void LastResortWatch(CreatureObject leader)
    {
        // Timers pause during dialog. A member not following is reset even then.
        bool gated = world.DialogState || world.Conversation is { Ended: false };
        foreach (FollowEntry entry in Followers.CopyTo(_watchFollowers))
        {
            CreatureObject? creature = world.Get<CreatureObject>(entry.Id);
            if (creature is null || creature.IsDead
                || creature.Actions.First?.Value is not (FollowLeaderAction or FollowWalkAction))
            {
                entry.FarTime = entry.StuckTime = 0f;
                entry.StuckArmed = false;
                continue;
            }
            if (gated) continue;
            entry.FarTime = Vector3.DistanceSquared(creature.Position, leader.Position) > LastResortFar * LastResortFar
                ? entry.FarTime + TickSeconds : 0f;
            if (entry.StuckArmed)
            {
                float toPoint = GameGeometry.Distance2D(creature.Position, entry.T);
                // Coming within 3 m of the target disarms stuck detection. Progress counts only
                // when the distance drops by more than a metre below the best so far.
                if (toPoint <= StuckClose) entry.StuckArmed = false;
                else if (toPoint < entry.StuckBest - StuckProgress) { entry.StuckBest = toPoint; entry.StuckTime = 0f; }
                else entry.StuckTime += TickSeconds;
            }
            if (entry.FarTime >= LastResortTime - 0.0001f
                || (entry.StuckArmed && entry.StuckTime >= LastResortTime - 0.0001f)) entry.LastResortDue = true;
        }
    }

    /// <summary>The last-resort spot: the newest trail point, nearer the leader than the creature is, that lies
    /// past the chase distance both along the trail and from the leader, standable and clear of mines.</summary>
    internal (Vector3 Point, int Index)? LastResortSpot(CreatureObject creature, CreatureObject leader,
        List<TriggerObject> mines)
    {
        // Clear distance is the chase distance plus 1 m, 7.25 m by default. A spot must be further
        // than that both along the trail and in a straight line from the leader.
        float clear = ChaseDistance + LastResortBehind;
        float halfway = GameGeometry.Distance2D(creature.Position, leader.Position);
        Vector3 point = leader.Position;
        float run = 0f;
        for (int step = 0, i = Trail.Newest; step < Trail.Count; step++)
        {
            Vector3 sample = Trail[i].Position;
            run += GameGeometry.Distance2D(point, sample);
            point = sample;
            // The search walks back from the newest point and stops at the first point as far from
            // the leader as the creature is, so the spot is never further back than the member.
            if (GameGeometry.Distance2D(sample, leader.Position) >= halfway) break;
            if (run > clear && GameGeometry.Distance2D(sample, leader.Position) > clear
                && Standable(creature, sample, out var spot) && !InMine(mines, creature, spot)) return (spot, i);
            if (Trail.Sequence(i) == 0) break;
            i = LeaderTrail.Wrap(i - 1);
        }
        return null;
    }

    /// <summary>Place every member flagged for the last resort onto the trail and rejoin it there.</summary>
    private void PlaceDue(CreatureObject leader, List<FollowEntry> followers)
    {
        // No placements happen during dialog, and flags stay set until it ends.
        if (world.DialogState || world.Conversation is { Ended: false }) return;
        foreach (FollowEntry entry in followers)
        {
            if (!entry.LastResortDue) continue;
            // The flag is cleared before the checks, so a member with no usable spot must build up
            // the timer again.
            entry.LastResortDue = false;
            CreatureObject? creature = world.Get<CreatureObject>(entry.Id);
            if (creature is null || creature.Actions.First?.Value is not (FollowLeaderAction or FollowWalkAction)
                || Trail.Count <= 4) continue;
            CollectMines(creature, _walkMines);
            if (LastResortSpot(creature, leader, _walkMines) is not { } found) continue;
            (Vector3 spot, int index) = found;
            // A regroup walk at the head of the queue is dropped, because the member is now on the
            // trail.
            if (creature.Actions.First?.Value is FollowWalkAction walk) creature.Actions.Remove(walk);
            Vector3 from = creature.Position;
            creature.Position = spot;
            creature.Placed();
            StepContext context = _walkContext;
            context.Creature = creature;
            context.Leader = leader;
            context.Entry = entry;
            context.Blockers = BlockersFor(creature, _walkBlockers);
            context.Mines = _walkMines;
            RecomputeTargets();
            entry.C = Trail[index].Position;
            entry.CIndex = index;
            entry.Settle = 0;
            TrailFollower.JoinAt(context);
            entry.HasNext = false;
            entry.BodySpeed = 0f;
            entry.FarTime = entry.StuckTime = 0f;
            entry.StuckArmed = false;
            entry.Look = LeaderTrail.Direction(Trail[index].Heading);
            Note(creature, "lastresort", entry.State, 1, from, spot);
            if (world.Trace || world.TraceFollowers)
                world.Log($"[follow] {creature.Tag}: last resort: placed on the trail at ({spot.X:0.00}, {spot.Y:0.00}) from ({from.X:0.00}, {from.Y:0.00}), {GameGeometry.Distance2D(spot, leader.Position):0.0} m behind the leader");
        }
    }

    internal TrailFollower TrailFollower => _trailFollower ??= new TrailFollower(this);

    /// <summary>The formation offsets of the two follower slots.</summary>
    public static readonly Vector2 Slot1Offset = new(1.5f, -0.7f);
    public static readonly Vector2 Slot2Offset = new(-1.5f, 0.8f);

    /// <summary>The occupied follower slots of the line, enumerated without allocation.</summary>
    private readonly struct FollowerEntries(FollowEntry[] entries)
    {
        private readonly FollowEntry[] _slots = entries;

        public Enumerator GetEnumerator() => new(_slots);

        public List<FollowEntry> CopyTo(List<FollowEntry> list)
        {
            list.Clear();
            foreach (FollowEntry entry in this) list.Add(entry);
            return list;
        }

        public struct Enumerator(FollowEntry[] entries)
        {
            private FollowEntry[] _slots = entries;
            private int _index;

            public readonly FollowEntry Current => _slots[_index];

            public bool MoveNext()
            {
                // The index starts at 0 and is pre-incremented, so slot 0, the leader, is always
                // skipped.
                while (++_index < _slots.Length)
                    if (_slots[_index].Occupied) return true;
                return false;
            }
        }
    }

    /// <summary>One follow decision, for the observers to record and display.</summary>
    internal readonly record struct FollowNote(CreatureObject Creature, string Kind, int From, int To, Vector3 A,
        Vector3 B, float Radius, FollowLine Line, CreatureObject? Blocker, int Skip = 0);

    /// <summary>A follower's per-step context, reused rather than allocated per step.</summary>
    internal sealed class StepContext
    {
        public CreatureObject Creature = null!;
        public CreatureObject Leader = null!;
        public FollowEntry Entry = null!;
        public List<CreatureObject> Blockers = null!;
        public List<TriggerObject> Mines = null!;
    }
}
