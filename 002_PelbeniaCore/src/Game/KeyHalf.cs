/*
 * Key half: Single, or half A or half B.
 */
namespace Pelbenia.Core.Game
{
    public enum KeyHalf
    {
        Single,
        A,
        B
    }
}
