using Pelbenia.Core.Game;

namespace Pelbenia.Core.Input;

/// <summary>
/// One label in a prompts HUD box, showing the control as a glyph rather than naming its key or button.
/// </summary>
/// <param name="Label">The plain text, used for anything that has no glyph.</param>
/// <param name="Pad">The controller button, run through the active pad family’s table.</param>
/// <param name="KeyAction">A key action from <c>key_mapping.xml</c>, shown with the key bound to it.</param>
/// <param name="Context">Which key set the row reads from (the photo prompt reads the Photo set).</param>
/// <param name="Key">A fixed glyph stem, for keys no action names (the text-input Enter prompt).</param>
/// <param name="Mouse">A mouse control, which is a game input too but names no key or button.</param>
public sealed record Prompt(
    string Label,
    PadButton? Pad = null,
    string KeyAction = null,
    InputContexts Context = InputContexts.PCGUI,
    string Key = null,
    MouseInput? Mouse = null)
{
    /// <summary>Shown greyed out.</summary>
    public bool Disabled { get; init; }
}
