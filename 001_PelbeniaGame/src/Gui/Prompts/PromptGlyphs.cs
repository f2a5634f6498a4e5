using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Godot;

namespace Pelbenia.Game.Gui.Prompts;

/// <summary>Resolves a prompt to its glyph for the reader's current pad and input mode, raising
/// <see cref="Changed"/> when either, a binding or a glyph option changes. One instance per controls
/// widget, disposed with it.</summary>
public sealed class PromptGlyphs : IDisposable
{
    private readonly GameData _data;
    private readonly GameOptions _options;
    private readonly PromptResolver _resolver;
    private InputMode? _input;

    /// <summary>Attaches to the <see cref="InputMode.Instance"/> input mode now,
    /// or as soon as a node reports in if there is none yet.</summary>
    public PromptGlyphs(GameData data, InputMode? input = null)
    {
        _data = data;
        _options = data.Options;
        // With no node yet, this subscribes to Entered and attaches later.
        _input = input ?? InputMode.Instance;
        var keys = BindableKeys.Load(data);
        var godotKeys = GodotKeys.For(data);
        _resolver = new PromptResolver(data.KeyMap, keys, id => godotKeys.Name(id, keys));

        switch (_input)
        {
            case null:
                // Static event: Dispose must unsubscribe, or this instance stays alive and keeps
                // being raised.
                InputMode.Entered += AttachInput;
                break;
            case var inputMode:
                inputMode.Changed += RaiseChanged;
                break;
        }
        data.KeyMap.Changed += RaiseChanged;
        _options.Changed += OnOptionChanged;
    }

    /// <summary>Fires when any resolved glyph or label may have changed: a new mode or pad, a rebind, or the
    /// player's own glyph set.</summary>
    public event Action? Changed;

    /// <summary>The glyph for <paramref name="prompt"/>, <paramref name="pixels"/> across, or null.</summary>
    public Texture2D? Texture(Prompt prompt, int pixels)
    {
        var file = Resolve(prompt).File;
        return file is null ? null : GlyphTextures.Get(file, pixels);
    }

    /// <summary>The controller's own mark for one of its buttons at <paramref name="pixels"/> across,
    /// regardless of the input mode.</summary>
    public Texture2D? PadTexture(PadButton button, int pixels) => GlyphTextures.Get(Glyphs.PadFile(Family, button), pixels);

    public void Dispose()
    {
        if (_input is { } input) input.Changed -= RaiseChanged;
        // Removed even when already attached; removing an absent handler does nothing.
        InputMode.Entered -= AttachInput;
        _data.KeyMap.Changed -= RaiseChanged;
        _options.Changed -= OnOptionChanged;
        // Dropping subscribers means a late event from a source never reaches a disposed widget.
        Changed = null;
    }

    /// <summary>The mode the glyphs follow: the override, else the tracker's, else the keyboard.</summary>
    public InputModeKind Mode => ModeOverride ?? _input?.Mode ?? InputModeKind.MouseKeyboard;

    /// <summary>Held still, overriding the tracker's last mode: <see cref="InputMode.Pinned"/> for a widget.</summary>
    public InputModeKind? ModeOverride { get; set; }

    /// <summary>The glyph set in effect: the reader's own pick thrown over their pad's mark
    /// (<see cref="PadFamilies.ForGlyphs"/>), or pinned outright by a widget.</summary>
    public PadFamily Family => FamilyOverride ?? PadFamilies.ForGlyphs(_options.Pelbenia.GlyphStyle, _input?.Family ?? PadFamily.Generic);

    /// <summary>See <see cref="ModeOverride"/>; likewise for the pad family.</summary>
    public PadFamily? FamilyOverride { get; set; }

    /// <summary>The resolved mark for <paramref name="prompt"/> with the reader's current bindings and glyph set.</summary>
    public PromptGlyph Resolve(Prompt prompt) => _resolver.Resolve(prompt, Mode, Family);

    /// <summary>The mark and name for <paramref name="keyId"/>.</summary>
    public PromptGlyph ResolveKey(int keyId) => _resolver.ResolveKey(keyId);

    private void OnOptionChanged(OptionKey key)
    {
        // Which glyph set applies, or which glyphs a pad carries: anything else is no business of a prompt.
        if (key == OptionsSchema.GlyphStyle || key == OptionsSchema.ControllerScheme) RaiseChanged();
    }

    private void AttachInput()
    {
        InputMode.Entered -= AttachInput;
        // Attaches only once, and only if a live instance is really there.
        if (_input is not null || InputMode.Instance is not { } input) return;
        _input = input;
        input.Changed += RaiseChanged;
        // Prompts drawn before attaching used keyboard defaults, so they are redrawn at once.
        RaiseChanged();
    }

    private void RaiseChanged() => Changed?.Invoke();
}
