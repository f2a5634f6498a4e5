using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The give actions (K1/TSL Action_GiveItem): approach, then give the item at place into the container.</summary>
public sealed class GiveItemAction : CreatureAction
{
    private ItemObject _item;
    private readonly PlaceableObject _container;

    private readonly int _count;
    private MoveAction? _approach;

    public GiveItemAction(ItemObject item, PlaceableObject container, int count)
    {
        _item = item;
        _container = container;
        _count = count;
    }

    internal override int ActionId => 34;

    /// <summary>The held item.</summary>
    public ItemObject Item => _item;

    internal override SavedAction Save(GameWorld world) => Node(
        34,
        ActionParameter.Object(_item.Id),
        ActionParameter.Object(_container.Id),
        ActionParameter.Int(_count),
        ActionParameter.Int(Saved?.Int(3, 1) ?? 1));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // A destroyed item or container ends the action without a give.
        if (_item.Destroyed || _container.Destroyed)
        {
            return true;
        }
        // The container's height is used for both points, so only ground distance counts against
        // the 3.0 range.
        var offset = _container.Position - new System.Numerics.Vector3(creature.Position.X, creature.Position.Y, _container.Position.Z);
        // Once an approach starts it runs to completion even after entering range, stopping at 2.5
        // inside the 3.0 range.
        if (_approach != null || offset.Length() > ContainerRules.GiveRange)
        {
            // Run to within 2.5 of the container (K1/TSL Action_GiveItem), and keep running once started,
            // the range being tested on the ground plane.
            _approach ??= new MoveAction(_container.Position, run: true, stopDistance: 2.5f, null, null, null, false, false);
            if (!_approach.Update(world, creature, dt))
            {
                return false;
            }
        }
        // The give happens on the same update the approach finishes.
        world.PutItem(_container, _item, creature, _count);
        return true;
    }
}
