using System;

namespace Pelbenia.Core.Input;

/// <summary>
/// One button prompt: the art file to draw and the words to show beside it.
/// </summary>
public readonly record struct PromptGlyph(string File, string Text)
{
    /// <summary>
    /// The default glyph has both null, so this is how "no prompt" is told apart from a prompt with
    /// art but no words.
    /// </summary>
    public bool IsEmpty => File is null && Text is null;
}

/// <summary>
/// Turns a <see cref="Prompt"/> into art and words for the current input mode.
///
/// In pad mode the prompt is the pad button's art, or nothing when the prompt names no
/// button. Otherwise a key action is read from its first bound key, then a key named
/// directly, then a mouse input.
/// </summary>
public sealed class PromptResolver
{
    private readonly Game.KeyMap _map;
    private readonly Game.BindableKeys _keys;
    private readonly Func<int, string> _label;

    /// <param name="label">
    /// The player's wording of a key, or null to fall back to the key map's name for it.
    /// </param>
    public PromptResolver(Game.KeyMap map, Game.BindableKeys keys, Func<int, string> label = null)
        => (_map, _keys, _label) = (map, keys, label);

    public PromptGlyph Resolve(Prompt prompt, InputModeKind mode, PadFamily family)
    {
        // Pad mode never falls through to keys or mouse, even when the prompt names no pad button.
        if (mode == InputModeKind.Pad)
            return prompt.Pad is { } button
                ? new PromptGlyph(Glyphs.PadFile(family, button), null)
                : default;

        // A key action is shown as the key it is bound to, so rebinding changes the prompt.
        if (prompt.KeyAction is { } action && _map is not null)
        {
            // The scratch list is reused between calls, so the call is relied on to refill it;
            // only its first entry is shown.
            _map.BindableKeysFor(action, prompt.Context, _scratch);
            if (_scratch.Count > 0)
            {
                var bound = KeyGlyph(_scratch[0]);
                if (!bound.IsEmpty)
                    return bound;
            }
        }

        if (prompt.Key is { } key)
        {
            // A key the bindable set knows is drawn from it; any other is drawn by name.
            if (_keys?.IdOf(key) is { } id && KeyGlyph(id) is { IsEmpty: false } glyph)
                return glyph;
            return new PromptGlyph(Glyphs.KeyFile(key, null), Bare(key));
        }

        // MouseInput.None counts as no mouse input, the same as none being given.
        return prompt.Mouse is { } mouse and not MouseInput.None
            ? new PromptGlyph(Glyphs.MouseFile(mouse), null)
            : default;
    }

    /// <summary>
    /// The prompt for one bindable key, by its id.
    /// </summary>
    public PromptGlyph ResolveKey(int keyId)
        => KeyGlyph(keyId);

    private PromptGlyph KeyGlyph(int id)
    {
        // An id the bindable set does not know yields the empty glyph, which callers treat as a
        // miss.
        var key = _keys?.Get(id);
        if (key is null)
            return default;

        // The player's wording first, then the key map's name, then the bare key name.
        var text = _label?.Invoke(id) ?? _map?.KeyName(id) ?? Bare(key.KeyName);
        return new PromptGlyph(Glyphs.KeyFile(key.KeyName, text), text);
    }

    /// <summary>
    /// A key name with the device prefix off, which is how the player reads it.
    /// </summary>
    private static string Bare(string keyName)
        => keyName.StartsWith("KEYBOARD_", StringComparison.OrdinalIgnoreCase)
            ? keyName[9..]
            : keyName;

    // Filled from KeyMap.BindableKeysFor.
    private readonly System.Collections.Generic.List<int> _scratch = new();
}
