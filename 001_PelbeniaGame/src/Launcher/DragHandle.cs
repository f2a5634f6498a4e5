using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The dots at a card's left edge, marking it as something that moves.
/// <para>
/// Drawn rather than shown as a glyph: the project font has no dots mapping, so a
/// <c>"::"</c> label there rendered as a box.
/// </para>
/// </summary>
public partial class DragHandle : Control
{
    public DragHandle()
    {
        CustomMinimumSize = new Vector2(10f, 16f);
        // It ignores the mouse, so presses pass through to the card that owns the drag.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        for (var column = 0; column < 2; column++)
        {
            // Two columns 6px apart and three rows 5px apart give a 6-dot grip centred vertically.
            // Flooring the centre keeps the dots on whole pixels.
            for (var row = 0; row < 3; row++)
                DrawCircle(new Vector2(2f + column * 6f, Mathf.Floor(Size.Y / 2f) + (row - 1) * 5f), 1.4f,
                    LauncherTheme.Muted, antialiased: true);
        }
    }
}
