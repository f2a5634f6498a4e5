/*
 * Adapts queued object actions to creatures, treating any non-creature object as an already
 * finished action.
 */
namespace Pelbenia.Core.World;

public abstract class CreatureAction : ObjectAction
{
    public abstract bool Update(GameWorld world, CreatureObject creature, float dt);

    public sealed override bool Update(GameWorld world, GameObject self, float dt)
        => self is not CreatureObject creature || Update(world, creature, dt);
}
