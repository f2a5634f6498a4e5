/*
 * Completes a container open that is still pending when the creature's queue reaches this action.
 * It passes the stored lid, sound and wait values to the world, and returns true after a single
 * update.
 */
namespace Pelbenia.Core.World
{
    /// <summary>
    /// Finishes a container's pending open.
    /// </summary>
    public sealed class ContainerOpenPassAction : CreatureAction
    {
        private PlaceableObject _container;
        private float _lid;
        private float _sound;
        private float _wait;

        public ContainerOpenPassAction(PlaceableObject container, float lid, float sound, float wait)
        {
            _container = container;
            _lid = lid;
            _sound = sound;
            _wait = wait;
        }

        internal override int ActionId => 40;
        internal override uint TargetObject => _container.Id;

        public PlaceableObject Container => _container;

        internal override SavedAction Save(GameWorld world) => null;

        public override bool Update(GameWorld world, CreatureObject creature, float dt)
        {
            // If the container's open is no longer pending, the action does nothing and still
            // ends.
            if (_container.PendingOpen)
                world.FinishContainerOpen(_container, creature, _lid, _sound, _wait);
            return true;
        }
    }
}
