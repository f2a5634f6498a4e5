/*
 * Mouse inputs: three buttons, wheel directions and move, with None last at 7.
 */
namespace Pelbenia.Core.Input
{
    public enum MouseInput
    {
        Left,
        Right,
        Middle,
        WheelUp,
        WheelDown,
        Wheel,
        Move,
        None
    }
}
