using System.Collections.Generic;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game;

// Reads keys through the player's key map, so a rebind reaches every check.
public sealed class KeyBindings
{
    public KeyBindings(GameData data)
    {
        _keys = data.KeyMap;
        _table = GodotKeys.For(data);
    }

    readonly KeyMap _keys;
    readonly GodotKeys _table;
    readonly List<int> _held = new();
    static readonly AltChords Chords = new();

    public KeyMap Map => _keys;

    public bool Is(InputEventKey key, string action, InputContexts context = InputContexts.PC)
    {
        // The key must map to a known id and pass the Alt chord filter before the binding is
        // compared.
        return _table.IdOf(key) is { } id && Chords.Allows(id, key.Pressed, key.Echo, key.AltPressed) && _keys.Matches(action, id, context);
    }

    public bool IsKey(InputEventKey key, int keyId)
    {
        return _table.IdOf(key) is { } id && id == keyId && Chords.Allows(id, key.Pressed, key.Echo, key.AltPressed);
    }

    // True for any key bound in a context.
    public bool IsBound(InputEventKey key, InputContexts context) => _table.IdOf(key) is { } id && _keys.UsesKey(id, context);

    public bool IsHeld(string action, InputContexts context = InputContexts.PC)
    {
        // _held is refilled on each call, so this is not reentrant and the class is not for use
        // from more than one thread at once.
        _keys.KeysFor(action, context, _held);
        for (int i = 0; i < _held.Count; i++)
            if (_table.IsHeld(_held[i]))
                return true;
        return false;
    }

    // A pressed key event for an action, from the first of its keys this keyboard has; null if none.
    public InputEventKey PressOf(string action, InputContexts context)
    {
        // Keys this keyboard cannot produce are skipped; the first one it can produce is used for
        // both Keycode and PhysicalKeycode.
        _keys.KeysFor(action, context, _held);
        for (int i = 0; i < _held.Count; i++)
            if (_table.KeyOf(_held[i]) is { } godot)
                return new InputEventKey { Keycode = godot, PhysicalKeycode = godot, Pressed = true };
        return null;
    }
}
