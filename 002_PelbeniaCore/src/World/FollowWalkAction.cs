using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.World.Pathfinding;

namespace Pelbenia.Core.World;

/// <summary>A follower walking after the player. While walking it keeps looking at where the player has settled and retargets;
/// when the straight line there is blocked it plans a route and switches to it once ready.</summary>
public sealed class FollowWalkAction : CreatureAction
{
    /// <summary>
    /// Seconds of game time after the follower's move starts before it stops walking and jumps to
    /// the player (the move's deadline; a visible creature still walking waits); this class never
    /// compares against it itself.
    /// </summary>
    public const float Timeout = 30f;

    /// <summary>Seconds between looks at the player's position.</summary>
    public const float LookEvery = 0.25f;

    /// <summary>Seconds to wait before looking again after a route could not be planned.</summary>
    public const float ReplanRetry = 1f;

    private readonly MoveAction _move;
    /// <summary>
    /// Game time of the first update, not of construction, so time spent queued behind other
    /// actions does not count.
    /// </summary>
    private double? _started;
    private CreaturePathPlan? _pending;
    private Vector3 _pendingTo;
    private float _pendingElapsed;
    private int _pendingSteps;
    private double _nextLook;
    /// <summary>
    /// Kept empty and passed to every line test, so no creature is ignored as a blocker.
    /// </summary>
    private readonly List<CreatureObject> _noBlockers = new();

    public FollowWalkAction(Vector3 player, List<Vector3>? path)
    {
        Destination = player;
        _move = new MoveAction(player, true, 0f, null, Timeout, RegroupSpeed) { Regroup = true, GivenPath = path };
    }

    internal override int ActionId => 1;

    public Vector3 Destination { get; private set; }

    public MoveAction Move => _move;

    public override bool EndsUpdate => _move.EndsUpdate;

    internal override void DropPath() => _move.DropPath();

    /// <summary>Pace when a follower has to regroup: at least its own run speed and the leader's drive speed, scaled up the further
    /// behind the leader it is.</summary>
    public static float RegroupSpeed(GameWorld world, CreatureObject creature)
    {
        var speed = creature.EffectiveRunSpeed;
        var leader = world.Leader;
        if (leader == null || ReferenceEquals(leader, creature))
            return speed;
        speed = MathF.Max(speed, leader.DriveSpeed);
        // faster the further behind the leader
        var d2 = Vector3.DistanceSquared(creature.Position, leader.Position);
        // Squared distances: within 1 m the pace drops to 0.9x, within 15 m it is 1.2x, beyond
        // that 1.5x; a run speed of 5 at 20 m behind gives 7.5.
        return speed * (d2 <= 1f ? 0.9f : d2 <= 15f * 15f ? 1.2f : 1.5f);
    }

    /// <summary>When set, the walk does not look at the player to retarget or join.</summary>
    internal bool Detour { get; init; }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Set once; later updates keep the first time.
        _started ??= world.Time;
        // Look at the player first (retarget, join or replan), then walk the current route.
        if (Walk(world, creature, dt))
            return true;
        // When the move reports done, the position check runs only then, with the walk's full
        // duration.
        if (!_move.Update(world, creature, dt))
            return false;
        world.Following.CheckPosition(creature, Destination, world.Time - _started.Value);
        return true;
    }

    /// <summary>Advances a pending route plan and, every <see cref="LookEvery"/> seconds while walking, retargets towards where the
    /// player has settled: straight there when the line is clear, otherwise by planning a route. Returns true when the follower joined.</summary>
    private bool Walk(GameWorld world, CreatureObject creature, float dt)
    {
        // Are we waiting for a planned route?
        if (_pending != null)
        {
            _pendingElapsed += dt;
            var status = PathStatus.InProgress;
            // Plan steps are metered by elapsed time, so a long frame runs several steps and a
            // short one may run none; the loop stops on the first result that is not in progress.
            while (MoveAction.PlanStepDue(_pendingSteps, _pendingElapsed))
            {
                status = _pending.Step();
                _pendingSteps++;
                if (status != PathStatus.InProgress)
                    break;
            }

            if (status == PathStatus.Ready)
            {
                // Still walking: take the planned route.
                if (_move.Walking) 
                {
                    var points = _pending.Points;
                    if (points is { Count: > 0 })
                    {
                        _move.SwitchRoute(world, creature, _pendingTo, points);
                        Destination = _pendingTo;
                        if (world.Trace || world.TraceFollowers)
                            world.Log($"[follow] {creature.Tag}: regroup run switches to its new plan to ({_pendingTo.X:0.00}, {_pendingTo.Y:0.00}) after {_pendingSteps} step(s)");
                    }
                }
                _pending = null;
            }
            else if (status != PathStatus.InProgress)
            {
                // No route could be planned: retry in a bit.
                _pending = null;
                // A failed plan delays the next look by a second instead of the usual quarter, so
                // an unreachable spot is not replanned every look.
                _nextLook = world.Time + ReplanRetry;
            }
        }
        
        // Only look while walking, with no plan pending, and when the next look is due.
        if (!_move.Walking || _pending != null || world.Time < _nextLook)
            return false;
        
        // Scheduled before the Detour check, so a detour still spends its looks without acting on
        // them.
        _nextLook = world.Time + LookEvery;
        if (Detour)
            return false;
        // Join if the player has come to rest beside us.
        if (world.Time - _started!.Value >= LookEvery && world.Following.JoinFromWalk(creature))
            return true;
        var settled = world.Following.WalkRetarget(creature);
        Vector3 target;
        // Retarget only when the player's spot has moved far enough from our destination.
        if (settled is { } s && !(Vector3.Distance(s, Destination) < 0.51f))
            target = s;
        else
            return false;

        var mesh = world.Walkmesh;
        // Keep walking straight there if the line is clear at our personal space distance.
        if (mesh == null || world.Following.Line(creature, creature.Position, target, MathF.Max(0f, creature.PersonalSpace - 0.1f), _noBlockers) == default (FollowLine))
        {
            _move.SwitchRoute(world, creature, target, [target]);
            Destination = target;
            return false;
        }

        // The line is blocked: start planning a route there.
        _pending = new CreaturePathPlan(world, mesh, creature, creature.Position, target,
            null, null, 0f, PathRequestFlags.None, world.PlansRoundMines(creature), 20f);
        _pendingTo = target;
        _pendingElapsed = 0;
        // Step count and elapsed time restart with each plan, since PlanStepDue meters from zero.
        _pendingSteps = 0;
        return false;
    }
}

/// <summary>Leader walking after a joinable follower.</summary>
internal sealed class JoinApproach
{
    public JoinApproach(GameObject target, Vector3 mark, double markTime)
    {
        Target = target;
        Mark = mark;
        MarkTime = markTime;
    }

    public GameObject Target { get; }

    /// <summary>Target's position when planned.</summary>
    public Vector3 Mark { get; set; }

    public double MarkTime { get; set; }

    public JoinPlanning? Planning { get; set; }
}
