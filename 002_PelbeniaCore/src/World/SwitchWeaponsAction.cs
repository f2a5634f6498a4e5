namespace Pelbenia.Core.World;

// switches a creature's weapons (actionid 71); saved only in TSL
public sealed class SwitchWeaponsAction : CreatureAction
{
    internal const int Id = 71;

    internal override int ActionId => Id;

    /// <summary>
    /// Outside TSL nothing is saved, so the action is dropped from saves.
    /// </summary>
    internal override SavedAction? Save(GameWorld world)
        => world.IsTsl ? Node(Id) : null;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        world.SwitchWeapons(creature);
        // Returning true after one switch means the action finishes in a single update.
        return true;
    }
}
