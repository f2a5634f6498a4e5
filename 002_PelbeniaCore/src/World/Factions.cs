using Pelbenia.Core.Nwn;

namespace Pelbenia.Core.World;

/// <summary>
/// Faction constants and the reputation functions. The reputation matrix itself belongs to the
/// world.
/// </summary>
public static class Factions
{
    public const int Player = 0;
    public const int Neutral = 5;
    /// <summary>
    /// Friend and Enemy are reputation levels used by IsFriend and IsEnemy, not faction indexes;
    /// Player is the faction index.
    /// </summary>
    public const int Friend = 90;
    public const int Enemy = 10;
    /// <summary>The faction a creature with an out-of-range faction index answers.</summary>
    public const int Hostile1 = 1;

    /// <summary>
    /// The reputation of <paramref name="source"/> towards <paramref name="target"/>: 100 for the
    /// same object or two party members, 50 when both are in the player faction, otherwise the
    /// faction matrix entry (row 0 when the target is in the player faction).
    /// </summary>
    public static int Reputation(GameWorld world, GameObject source, GameObject target)
    {
        // The identity and party checks come first, so they win over any faction matrix entry.
        if (ReferenceEquals(source, target))
            return 100;
        if (world.IsPartyMember(source) && world.IsPartyMember(target))
            return 100;

        int sourceFaction = FactionOf(world, source);
        int targetFaction = FactionOf(world, target);
        // This covers player-faction objects that are not both party members, such as the player
        // character with a non-party object.
        if (sourceFaction == 0 && targetFaction == 0)
            return 50;
        // Row 0 is indexed with the source faction as the second index, the reverse of the
        // (source, target) order used below.
        if (targetFaction == 0)
            return world.FactionMatrix.Get(0, sourceFaction);
        return world.FactionMatrix.Get(sourceFaction, targetFaction);
    }

    /// <summary>CreatureIsEnemy: reputation at or below <see cref="Enemy"/>.</summary>
    public static bool IsEnemy(GameWorld world, GameObject source, GameObject target) =>
        Reputation(world, source, target) <= Enemy;

    /// <summary>CreatureIsFriend: reputation at or above <see cref="Friend"/>.</summary>
    public static bool IsFriend(GameWorld world, GameObject source, GameObject target) =>
        Reputation(world, source, target) >= Friend;

    /// <summary>CreatureIsNeutral: reputation strictly between the enemy and friend levels.</summary>
    public static bool IsNeutral(GameWorld world, GameObject source, GameObject target)
    {
        int rep = Reputation(world, source, target);
        // With the current levels, 11 to 89 is neutral.
        return rep > Enemy && rep < Friend;
    }

    /// <summary>
    /// The faction index of an object. A player character, the leader, the player and any party
    /// member are faction 0; any other creature has its own faction, or <see cref="Hostile1"/> when
    /// that index is outside the faction matrix; doors, placeables, triggers and encounters have
    /// their own faction; anything else is -1.
    /// </summary>
    public static int FactionOf(GameWorld world, GameObject? obj)
    {
        switch (obj)
        {
            // Must come before the general creature case, or party members would report their own
            // faction.
            case CreatureObject creature when creature.IsPC || ReferenceEquals(creature, world.Leader)
                || ReferenceEquals(creature, world.Player) || world.IsPartyMember(creature):
                return Player;
            case CreatureObject creature:
                // The uint cast makes a negative faction out of range too, so it also answers
                // Hostile1.
                return (uint)creature.Faction < (uint)world.FactionMatrix.Count ? creature.Faction : Factions.Hostile1;
            case DoorObject door:
                return door.Faction;
            case PlaceableObject placeable:
                return placeable.Faction;
            case TriggerObject trigger:
                return trigger.Faction;
            case EncounterObject encounter:
                return encounter.Faction;
            default:
                return -1;
        }
    }
}
