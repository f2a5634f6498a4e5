namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Whether a walk to a door or a trigger has arrived: complete once the walker is in range of
    /// it (inside a transition trigger, at a door's use point), before it sets off or at a step of
    /// the way.
    /// </summary>
    internal ObjectArrival MoveArrival(CreatureObject creature, GameObject target, bool stepping)
    {
        if (target.Destroyed || !InRangeOfObject(creature, target)) return ObjectArrival.None;
        if (TraceMoveTag is { } tag && creature.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            Log($"move: {creature} t {Time:0.000} arrived at {target}{(stepping ? " on the way" : "")}");
        return ObjectArrival.Complete;
    }
}
