/*
 * Object kinds, numbered from Creature 0 to Item 8.
 */
namespace Pelbenia.Core.Game
{
    public enum GitObjectKind
    {
        Creature,
        Door,
        Placeable,
        Waypoint,
        Trigger,
        Sound,
        Store,
        Encounter,
        Item
    }
}
