namespace Pelbenia.Core.World;

/// <summary>
/// What the world does around a creature's heartbeat script, one per world. The code base names no
/// work for either side yet, so both leave the creature as it is.
/// </summary>
public sealed class StateScripts
{
    public StateScripts(GameWorld world)
    {
    }

    /// <summary>Runs just before the creature's heartbeat script.</summary>
    public void BeforeHeartbeat(CreatureObject creature)
    {
    }

    /// <summary>Runs just after the creature's heartbeat script.</summary>
    public void AfterHeartbeat(CreatureObject creature)
    {
    }
}
