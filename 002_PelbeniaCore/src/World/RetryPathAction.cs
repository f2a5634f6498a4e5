namespace Pelbenia.Core.World;

/// <summary>Queued right after a jump: drops the path of the creature and of every queued action,
/// then waits <see cref="Wait"/> seconds before the queue goes on.</summary>
public sealed class RetryPathAction : CreatureAction
{
    /// <summary>Seconds waited after the path is dropped.</summary>
    public const float Wait = 0.75f;

    internal override SavedAction Save(GameWorld world) => Node(4);

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Every queued action drops its path too, since each was planned from the spot before the
        // jump.
        creature.StopPathRequest();
        foreach (var action in creature.Actions)
            action.DropPath();
        // The wait goes in front of the remaining queue, so it runs next after this action
        // returns.
        creature.Actions.AddFirst(new WaitAction(Wait));
        creature.Motion = CreatureMotion.Idle;
        if (world.Trace || world.TraceFollowers)
            world.Log($"{creature}: t {world.Time:0.000} after the jump, waiting {Wait} s");
        return true;
    }
}
