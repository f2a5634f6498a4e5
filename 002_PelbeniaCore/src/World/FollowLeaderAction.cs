namespace Pelbenia.Core.World;

/// <summary>A party member following the leader.</summary>
public sealed class FollowLeaderAction : CreatureAction
{
    internal override int ActionId => 61;
    internal override SavedAction Save(GameWorld world) => Node(61);

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        var leader = world.Leader;
        // The action ends for the leader itself, a creature that is down or immobile, or one no
        // longer in the party.
        if (leader == null || leader == creature || creature.Immobile || creature.IsDead
            || (creature.CurrentHitPoints < 1 && creature.MaxHitPoints > 0) || !world.IsPartyMember(creature))
            return true;
        // A creature that cannot move, or is held in a pose, stands idle and keeps the action.
        if (!creature.CanMove || creature.HeldPoseState != 0)
        {
            creature.Motion = CreatureMotion.Idle;
            return false;
        }
        // Following decides when the action is done.
        return world.Following.Step(creature, this, dt);
    }
}
