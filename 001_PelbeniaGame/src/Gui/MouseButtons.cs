using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The player's mouse-button preference for in-game cursors.</summary>
public static class MouseButtons
{
    /// <summary>Left-hand mouse setup: right button selects, left button is secondary.</summary>
    public static bool Reversed { get; set; }
    /// <summary>
    /// Swapped only when Reversed is set; Primary and Secondary are always opposite buttons.
    /// </summary>
    public static MouseButton Primary => Reversed ? MouseButton.Right : MouseButton.Left;
    public static MouseButton Secondary => Reversed ? MouseButton.Left : MouseButton.Right;
}
