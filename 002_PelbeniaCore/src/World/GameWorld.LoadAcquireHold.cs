/*
 * Disposing the scope clears the world's load-acquire holding flag; constructing it only stores
 * the world and sets nothing.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    internal readonly struct LoadAcquireHold : IDisposable
    {
        private readonly GameWorld _world;
        public LoadAcquireHold(GameWorld world) => _world = world;
        public void Dispose() => _world._holdingLoadAcquires = false;
    }
}
