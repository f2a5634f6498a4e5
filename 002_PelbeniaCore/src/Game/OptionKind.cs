/*
 * Value kinds an option can hold, from Int 0 to Level3 5.
 */
namespace Pelbenia.Core.Game
{
    public enum OptionKind
    {
        Int,
        Flag,
        Bool,
        Byte,
        Float,
        Level3
    }
}
