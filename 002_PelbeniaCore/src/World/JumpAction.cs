using System;
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Jumps a creature to a location, or to the current position of an object.</summary>
public sealed class JumpAction : CreatureAction
{
    /// <summary>
    /// Object id saved when there is no area, the same marker used wherever an object reference is
    /// absent.
    /// </summary>
    private const uint InvalidObjectId = 0x7F000000;

    /// <summary>The point to jump to.</summary>
    private Vector3 destination;
    /// <summary>The facing to take on landing, if any.</summary>
    private float? facing;
    /// <summary>Room searched around the destination for a spot to stand.</summary>
    private float range;
    /// <summary>
    /// Passed through to the safe-location search; saved as 1 or 0.
    /// </summary>
    private bool lineBack;
    /// <summary>The object whose position the jump goes to, if any.</summary>
    private GameObject target;

    public JumpAction(Vector3 destination, float? facing, float range = 20f, bool lineBack = true, GameObject target = null)
    {
        this.destination = destination;
        this.facing = facing;
        this.range = range;
        this.lineBack = lineBack;
        this.target = target;
    }

    /// <summary>
    /// A jump to an object is saved as action 48, a jump to a point as action 5.
    /// </summary>
    internal override int ActionId => target != null ? 48 : 5;

    /// <summary>True once the creature is standing at its landing spot.</summary>
    public bool Jumped { get; private set; }
    public override bool EndsUpdate => Jumped;

    internal override SavedAction Save(GameWorld world)
    {
        // An object jump saves only the target id and the line flag; the point and facing are read
        // from the target at update time.
        if (target != null)
            return Node(48, ActionParameter.Object(target.Id), ActionParameter.Int(lineBack ? 1 : 0));
        var p = new System.Collections.Generic.List<ActionParameter>(8)
        {
            ActionParameter.Float(destination.X),
            ActionParameter.Float(destination.Y),
            ActionParameter.Float(destination.Z),
            ActionParameter.Object(world.Area?.Id ?? InvalidObjectId),
            ActionParameter.Int(lineBack ? 1 : 0),
            ActionParameter.Float(range)
        };
        // The facing is saved as a direction vector (-sin, cos) rather than an angle, and only
        // when one is set, so a saved node has six or eight parameters.
        if (facing is { } d)
        {
            p.Add(ActionParameter.Float(-MathF.Sin(d)));
            p.Add(ActionParameter.Float(MathF.Cos(d)));
        }
        return Node(5, p.ToArray());
    }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        if (target != null)
        {
            // A target that is destroyed or no longer in the world ends the action without a jump.
            if (target.Destroyed || world.Get(target.Id) == null)
                return true;
            destination = target.Position;
            facing = target.Facing;
        }
        // The action always finishes after one update, whether or not a spot was found; Jumped
        // records which.
        Jumped = Jump(world, creature, destination, facing, range, lineBack);
        if (Jumped)
            creature.ScriptJumpSerial++;
        creature.Motion = CreatureMotion.Idle;
        return true;
    }

    /// <summary>Where the jump would put the creature right now, and the facing it would take;
    /// false when the target object is gone or no safe spot is found.</summary>
    internal bool Landing(GameWorld world, CreatureObject creature, out Vector3 spot, out float landingFacing)
    {
        var point = destination;
        var direction = facing;
        if (target != null)
        {
            if (target.Destroyed || world.Get(target.Id) == null)
            {
                spot = creature.Position;
                landingFacing = creature.Facing;
                return false;
            }
            point = target.Position;
            direction = target.Facing;
        }
        landingFacing = direction ?? creature.Facing;
        // Uses the same search as Jump but moves nothing, so it can be asked ahead of time.
        return world.TrySafeLocation(point, creature.Size, creature, range, out spot, lineBack, null);
    }

    /// <summary>Puts the creature at a safe spot near the destination, turns it to the facing if
    /// one is given, tells the following of a leader's jump and queues a path retry first.</summary>
    public static bool Jump(GameWorld world, CreatureObject creature, Vector3 destination, float? facing, float range, bool lineBack)
    {
        if (!world.TrySafeLocation(destination, creature.Size, creature, range, out var landing, lineBack, null))
        {
            if (world.Trace)
                world.Log($"{creature}: jump to {destination} failed: no safe spot within {range} m");
            return false;
        }

        var from = creature.Position;
        // Position is set before Placed and the serial bump so both see the landing spot.
        creature.Position = landing;
        creature.Placed();
        creature.JumpSerial++;
        if (facing is { } turned)
            creature.Facing = turned;

        // Followers get the leader's old and new spots so they can reposition with it.
        if (creature == world.Leader)
            world.Following.LeaderJumped(from, landing, creature.Facing);

        // Queued at the front so it runs before anything else left in the queue, which may hold
        // paths from the old position.
        creature.Actions.AddFirst(new RetryPathAction());

        if (world.Trace || world.TraceFollowers)
            world.Log($"{creature}: t {world.Time:0.000} jumped from ({from.X:0.00}, {from.Y:0.00}) to ({landing.X:0.00}, {landing.Y:0.00})");
        return true;
    }
}
