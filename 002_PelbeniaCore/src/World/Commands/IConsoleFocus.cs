namespace Pelbenia.Core.World.Commands;

/// <summary>
/// What AttachConsoleToTargeted's client half needs from the level.  Kept narrow so Pelbenia.Core stays free of the
/// object store it never built.
/// </summary>
public interface IConsoleFocus
{
    /// <summary>The player's Possessed kind-mask object, null on a plurality.</summary>
    GameObject? Focused(GameWorld world);

    /// <summary>
    /// Like Focused, this may return null when nothing qualifies.
    /// </summary>
    GameObject? Hovered(GameWorld world);

    /// <summary>Queues the one-shot TARGETED_POSSESS_TOKEN wire set; the message names the result.</summary>
    string Focus(GameWorld world, GameObject target);
}
