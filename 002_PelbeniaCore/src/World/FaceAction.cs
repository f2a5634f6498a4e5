namespace Pelbenia.Core.World;

/// <summary>The queued facing, set the moment its turn comes, with no turn animation and no wait.</summary>
public sealed class FaceAction : CreatureAction
{
    private float facing;

    /// <summary>FaceAction(direction in radians).</summary>
    public FaceAction(float facing) => this.facing = facing;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Takes effect at once, with no turning animation or wait.
        creature.Facing = facing;
        return true;
    }
}
