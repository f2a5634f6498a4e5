using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// One party member's place behind the leader: where it stands on the leader's trail,
/// its offset from it and the state of the body that walks there.
/// </summary>
public sealed class FollowEntry
{
    /// <summary>
    /// Only the slot, regroup distance and offset are given; every other field starts at its
    /// default until the conductor fills it.
    /// </summary>
    public FollowEntry(int index, float regroupDistance, Vector2 offset)
    {
        Index = index;
        RegroupDistance = regroupDistance;
        Offset = offset;
    }

    /// <summary>The follower's slot.</summary>
    public int Index { get; }

    /// <summary>The distance behind the leader this slot keeps.</summary>
    public float RegroupDistance { get; }

    /// <summary>The slot's position along the leader's line and the index it is bracketed against.</summary>
    public Vector3 C { get; set; }
    /// <summary>
    /// The trail slot C is bracketed against; IsAhead and Advance compare positions by this index.
    /// </summary>
    public int CIndex { get; set; }

    /// <summary>The slot's own point along the line.</summary>
    public Vector3 T { get; set; }
    public int TIndex { get; set; }

    /// <summary>This slot's offset from the line.</summary>
    public Vector2 Offset { get; set; }

    /// <summary>The applied walk speed.</summary>
    public float Speed { get; set; }

    /// <summary>The body's current velocity.</summary>
    public Vector3 V { get; set; }

    /// <summary>Whether the body loops the line.</summary>
    internal bool Looped { get; set; }

    /// <summary>The body as of the last AI step.</summary>
    internal Vector3 TickBody { get; set; }
    internal float TickFacing { get; set; }

    /// <summary>The body shown last.</summary>
    internal Vector3 ShownBody { get; set; }
    internal float ShownFacing { get; set; }

    /// <summary>Off until the AI's first step copies the body into the fields above.</summary>
    internal bool HasTickBody { get; set; }

    /// <summary>The speed, velocity and turn velocity the body is driven with.</summary>
    internal float BodySpeed { get; set; }
    internal Vector3 BodyVelocity { get; set; }
    internal float TurnVelocity { get; set; }

    /// <summary>Time since the AI last stepped the body.</summary>
    internal float SinceTick { get; set; }

    /// <summary>This step's settle state: which side the body merges in on, the lateral distance, and how much is held.</summary>
    internal float Side { get; set; }
    internal float Lateral { get; set; }
    internal float Held { get; set; }

    /// <summary>The line the slot's position is measured along, kept across ticks.</summary>
    internal FollowLine HeldBy { get; set; }

    /// <summary>The body's shortcut state along the line, kept across ticks.</summary>
    internal int ShortcutIn { get; set; }
    internal bool ShortcutNow { get; set; }

    /// <summary>The gap kept between ticks.</summary>
    internal float RideGap { get; set; }

    /// <summary>The body's next point along its line and the way it means to end the step facing.</summary>
    internal Vector3 NextBody { get; set; }
    internal float NextFacing { get; set; }
    internal bool HasNext { get; set; }

    /// <summary>The settle state of a body walking back onto its line.</summary>
    internal int Settle { get; set; }
    internal Vector3 SettleTo { get; set; }
    internal float SettleSide { get; set; }
    internal float SettleHeld { get; set; }

    /// <summary>The stuck guard's state: whether it is armed, the best distance to the leader, and the seconds it has been counting.</summary>
    internal bool StuckArmed { get; set; }
    internal float StuckBest { get; set; }
    internal float StuckTime { get; set; }
    /// <summary>
    /// Seconds the body has spent far from the leader, counted apart from StuckTime.
    /// </summary>
    internal float FarTime { get; set; }

    /// <summary>Whether the stuck guard's boost applies this tick.</summary>
    internal bool LastResortDue { get; set; }

    /// <summary>The conductor's object id; 0x7F000000 while the slot is empty.</summary>
    public uint Id { get; set; } = GameWorld.Invalid;
    /// <summary>
    /// Occupied only by comparison with the empty id; any other id, zero included, counts as
    /// occupied.
    /// </summary>
    public bool Occupied => Id != GameWorld.Invalid;

    /// <summary>
    /// Slot reset flags the conductor must honour.
    /// </summary>
    public bool ResetV { get; set; }
    public bool LeaderChangeHold { get; set; }

    /// <summary>Where the leader stood last tick.</summary>
    public Vector3 WalkLeaderPosition { get; set; }

    /// <summary>Whether the body stands within 5m of the leader.</summary>
    public bool Within5m { get; set; }

    /// <summary>The action the leader was doing when this body last assessed it.</summary>
    internal FollowLeaderAction Action { get; set; }

    /// <summary>Real-clock seconds at which the next trace may run.</summary>
    internal double NextTrace { get; set; }

    /// <summary>Real-clock seconds before which no mine detour may run.</summary>
    internal double NextMineDetour { get; set; }

    /// <summary>Real-clock deadline of the mine hold.</summary>
    internal double MineHoldUntil { get; set; }

    /// <summary>Real-clock deadline of the mine pass-through window.</summary>
    internal double MineThroughUntil { get; set; }

    /// <summary>Real-clock seconds at which the next mine walk retry runs.</summary>
    internal double NextMineWalk { get; set; }

    /// <summary>Whether the body's last path was pinned against an edge.</summary>
    internal bool Pinned { get; set; }

    /// <summary>The leader's position when the body was last pinned, and the mine count then.</summary>
    internal Vector3 PinnedBy { get; set; }
    internal int PinnedMines { get; set; }

    /// <summary>The duration of the member's last walk step, in milliseconds.</summary>
    internal float LastStepMs { get; set; }

    /// <summary>
    /// Returns the walking state to its start. The slot, regroup distance, offset, id, CIndex,
    /// stuck guard and timers are kept, and Look goes back to facing +Y.
    /// </summary>
    public void ResetFollow()
    {
        State = -1;
        // C and T go back to the zero vector, and TIndex to 0; CIndex is left as it was.
        C = T = default;
        TIndex = 0;
        Speed = 0f;
        Looped = default;
        HasTickBody = default;
        ResetV = default;
        TurnVelocity = SinceTick = BodySpeed = Lateral = Held = Side = 0f;
        BodyVelocity = default;
        Look = Vector2.UnitY;
        HeldBy = FollowLine.Clear;
        // Negative infinity puts both times always in the past, so any wait measured from them has
        // already run out.
        LaneClosedAt = MergingAt = double.NegativeInfinity;
        ShortcutIn = 0;
        ShortcutNow = HasNext = default;
        Settle = 0;
        SettleHeld = 0f;
        LastResortDue = default;
    }

    /// <summary>When the body's lane last closed.</summary>
    internal double LaneClosedAt { get; set; } = double.NegativeInfinity;

    /// <summary>When the body started merging onto its partner's line.</summary>
    internal double MergingAt { get; set; } = double.NegativeInfinity;
    /// <summary>
    /// -1 is the state the slot starts with and the one ResetFollow puts back.
    /// </summary>
    public int State { get; set; } = -1;
    /// <summary>
    /// Unit +Y, the way heading 0 faces in LeaderTrail.Direction.
    /// </summary>
    public Vector2 Look { get; set; } = Vector2.UnitY;
}
