/*
 * When reply numbers show: never, on keyboard, or always.
 */
namespace Pelbenia.Core.Game
{
    public enum ReplyNumbersMode
    {
        Never,
        OnKeyboard,
        Always
    }
}
