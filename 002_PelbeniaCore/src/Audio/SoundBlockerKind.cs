/*
 * Kind of thing blocking sound: wall, placeable, door or other.
 */
namespace Pelbenia.Core.Audio
{
    public enum SoundBlockerKind
    {
        Wall,
        Placeable,
        Door,
        Other
    }
}
