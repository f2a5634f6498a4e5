/*
 * Eleven plain object kinds, numbered 0 to 10; Module is zero, the default.
 */
namespace Pelbenia.Core.World;

public enum ObjectKind
{
    Module,
    Area,
    Creature,
    Item,
    Trigger,
    Placeable,
    Door,
    Waypoint,
    Sound,
    Store,
    Encounter,
}
