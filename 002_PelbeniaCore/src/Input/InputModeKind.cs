/*
 * Active input mode: mouse and keyboard, or a pad.
 */
namespace Pelbenia.Core.Input
{
    public enum InputModeKind
    {
        MouseKeyboard,
        Pad
    }
}
