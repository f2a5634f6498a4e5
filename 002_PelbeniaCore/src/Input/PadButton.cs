/*
 * Pad inputs numbered 0 to 24 in declared order. They cover face buttons, bumpers, triggers,
 * sticks with presses and axes, d-pad directions and combined d-pad entries, then Start and
 * Select.
 */
namespace Pelbenia.Core.Input
{
    public enum PadButton
    {
        South,
        East,
        West,
        North,
        LeftBumper,
        RightBumper,
        LeftTrigger,
        RightTrigger,
        LeftStick,
        RightStick,
        LeftStickPress,
        RightStickPress,
        LeftStickHorizontal,
        LeftStickVertical,
        RightStickHorizontal,
        RightStickVertical,
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        Dpad,
        DpadVertical,
        DpadHorizontal,
        Start,
        Select
    }
}
