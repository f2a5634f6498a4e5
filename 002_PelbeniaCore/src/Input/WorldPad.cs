namespace Pelbenia.Core.Input;

/// <summary>
/// The fixed world-context action of each pad button.
/// </summary>
public static class WorldPad
{
    public static WorldPadAction For(PadButton button) => button switch
    {
        PadButton.South => WorldPadAction.Use,
        PadButton.West => WorldPadAction.Queue,
        PadButton.North => WorldPadAction.FlourishOrUnqueue,
        PadButton.East => WorldPadAction.Cancel,
        PadButton.LeftTrigger => WorldPadAction.PrevTarget,
        PadButton.RightTrigger => WorldPadAction.NextTarget,
        PadButton.LeftBumper => WorldPadAction.Pause,
        PadButton.RightBumper => WorldPadAction.ChangeLeader,
        PadButton.Select => WorldPadAction.Solo,
        PadButton.Start => WorldPadAction.Menu,
        PadButton.DpadLeft => WorldPadAction.BarLeft,
        PadButton.DpadRight => WorldPadAction.BarRight,
        PadButton.DpadUp => WorldPadAction.BarUp,
        PadButton.DpadDown => WorldPadAction.BarDown,
        _ => WorldPadAction.None,
    };

    /// <summary>
    /// The button that drives <paramref name="action"/>, if any button does, searched in
    /// the order of <see cref="PadSchemes.Buttons"/>.
    /// </summary>
    public static PadButton? ButtonFor(WorldPadAction action)
    {
        // When two buttons map to the same action, the earlier one in Buttons is returned.
        foreach (var button in PadSchemes.Buttons)
            if (For(button) == action)
                return button;
        return null;
    }
}

/// <summary>
/// The pad button schemes. The party-bumpers scheme moves the leader change, pause and
/// solo onto other buttons; every other button, and every other scheme, reads the
/// classic world mapping.
/// </summary>
public static class PadSchemes {
    /// <summary>
    /// Only three buttons differ under PartyBumpers; all others defer to WorldPad, so a change
    /// there affects both schemes.
    /// </summary>
    public static WorldPadAction For(PadScheme scheme, PadButton button) => scheme switch
    {
        PadScheme.PartyBumpers => button switch
        {
            PadButton.LeftBumper => WorldPadAction.PrevLeader,
            PadButton.Select => WorldPadAction.Pause,
            PadButton.LeftStickPress => WorldPadAction.Solo,
            _ => WorldPad.For(button),
        },
        _ => WorldPad.For(button),
    };

    /// <summary>
    /// The button the scheme binds to <paramref name="action"/>, if any does.
    /// </summary>
    public static PadButton? ButtonFor(PadScheme scheme, WorldPadAction action)
    {
        // LeftStickPress is last in the list, so it is found only when no earlier button gives the
        // action.
        foreach (var button in Buttons)
            if (For(scheme, button) == action)
                return button;
        return null;
    }

    /// <summary>
    /// Every button a scheme can be asked about, in the order they are searched and listed.
    /// </summary>
    public static readonly IReadOnlyList<PadButton> Buttons =
    [
        PadButton.South, PadButton.East, PadButton.West, PadButton.North,
        PadButton.LeftBumper, PadButton.RightBumper, PadButton.LeftTrigger, PadButton.RightTrigger,
        PadButton.DpadUp, PadButton.DpadDown, PadButton.DpadLeft, PadButton.DpadRight,
        PadButton.Select, PadButton.Start, PadButton.LeftStickPress,
    ];
}
