namespace Pelbenia.Core.World;

/// <summary>
/// The camera the module's scripts drive, one per world. The world makes it on first use; nothing
/// reads it yet.
/// </summary>
public sealed class ScriptCamera
{
    public ScriptCamera(GameWorld world)
    {
    }
}
