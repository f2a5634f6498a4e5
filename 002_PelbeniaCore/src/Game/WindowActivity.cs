/*
 * Window state: focused, unfocused or minimized.
 */
namespace Pelbenia.Core.Game
{
    public enum WindowActivity
    {
        Focused,
        Unfocused,
        Minimized
    }
}
