using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Rules for the combat attention line.
/// </summary>
internal static class CombatLineText
{
    /// <summary>
    /// The line's disengage prompt: the pad button bound to the CancleCombat
    /// action.
    /// </summary>
    public static Prompt DisengagePrompt(PadScheme scheme) =>
        new("Disengage",
            PadSchemes.ButtonFor(scheme, WorldPadAction.Cancel),
            "CancleCombat",
            InputContexts.PC);

    /// <summary>
    /// The StrRef to show for the line: once the line has been engaged at its
    /// own StrRef, 42475 is shown in its place.
    /// </summary>
    public static int ShownStrRef(HudMessageLine line) =>
        line.StrRef != 0 && line.StrRef == line.EngagedStrRef
            ? HudMessageLine.SharedEngagedStrRef
            : line.StrRef;

    /// <summary>
    /// Splits the line at its &lt;bbutton&gt; marker into the text before it, the
    /// prompt's glyph texture and the text after it. Without a texture the
    /// prompt's text is inlined; without a marker, glyphs or prompt text the raw
    /// line is returned as it is.
    /// </summary>
    public static (string Text, Texture2D Glyph, string Suffix) Build(
        string raw, PromptGlyphs glyphs, Prompt prompt, int glyphPixels)
    {
        const string Marker = "<bbutton>";
        // The marker is matched without regard to case, and only the first occurrence is split.
        int marker = raw.IndexOf(Marker, System.StringComparison.OrdinalIgnoreCase);
        if (glyphs != null && marker >= 0)
        {
            string prefix = raw[..marker];
            string suffix = raw[(marker + Marker.Length)..];
            PromptGlyph resolved = glyphs.Resolve(prompt);
            // A glyph file alone is not enough; the texture must load, or the prompt's text is
            // used instead.
            if (resolved.File != null)
            {
                Texture2D texture = glyphs.Texture(prompt, glyphPixels);
                if (texture != null)
                {
                    return (prefix, texture, suffix);
                }
            }

            if (resolved.Text is { } value)
            {
                // When the text is inlined, the suffix is already part of the text, so the
                // returned suffix is empty.
                return (prefix + value + suffix, null, "");
            }
        }

        // Without glyphs, without a marker, or with no usable texture or text, the marker stays in
        // the raw line.
        return (raw, null, "");
    }
}
