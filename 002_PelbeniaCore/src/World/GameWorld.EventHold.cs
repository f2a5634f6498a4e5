namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Holds deferred events for the extent of the scope; they run once the
    /// outermost scope ends outside any script. Nested scopes are inert.
    /// </summary>
    internal readonly struct EventHold(GameWorld world, bool wasHeld) : IDisposable
    {
        public void Dispose()
        {
            // Restores the outer flag rather than clearing it, so an inner scope's end leaves an
            // outer hold in force.
            world._holdDeferred = wasHeld;
            // Deferred events run only at the outermost scope and never while a script is running.
            if (!wasHeld && world._scriptDepth == 0) world.RunDeferred();
        }
    }
}
