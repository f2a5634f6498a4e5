using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game;

// Held input that stops when the window loses focus.
//
// Godot's Input.IsKeyPressed and IsActionPressed report what the polled state says, and that
// state is not always told that the key came back up: a key taken by the window manager while
// pressed, or an Alt-Tab taken the same moment, can leave it reading pressed.
//
// So each check asks Godot and then asks whether that key was flushed and not seen since.
// Key events delivered while focused end the record of their own key.
public static class HeldInput
{
    static Key[] _allKeys;

    // Keys and buttons flushed while down; until one is seen again, every check of it answers
    // false even though the state says pressed.
    static readonly HashSet<Key> FlushedKeys = new();
    static readonly HashSet<MouseButton> FlushedButtons = new();

    // The sides of Shift, Ctrl and Alt seen down in key events, as the state reads only the key
    // and not its side. A modifier of unknown side counts as left, as GodotKeys.IdOf counts it.
    static readonly HashSet<(Key, KeyLocation)> SidesDown = new();

    // The text-entry line has the keyboard: held key checks answer up.
    public static bool TextFocus { get; set; }

    // Called for every input event; a key or button seen again ends its record.
    public static void OnEvent(InputEvent @event)
    {
        if (@event is InputEventKey sided
            && (sided.PhysicalKeycode != Key.None ? sided.PhysicalKeycode : sided.Keycode) is var modifier
            && GodotKeys.IsModifier(modifier))
        {
            var side = (modifier, sided.Location == KeyLocation.Right ? KeyLocation.Right : KeyLocation.Left);
            if (sided.Pressed) SidesDown.Add(side);
            else SidesDown.Remove(side);
        }
        // Echo events repeat a key that is still held and do not prove it was pressed again, so
        // only real press and release events end a record.
        if (FlushedKeys.Count > 0 && @event is InputEventKey key && !key.Echo)
            FlushedKeys.Remove(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
        else if (FlushedButtons.Count > 0 && @event is InputEventMouseButton mouse)
            FlushedButtons.Remove(mouse.ButtonIndex);
    }

    // Records every key and button the state reads as down, so each answers up until seen again.
    // The sides seen down are forgotten, as their releases may not come.
    public static void Flush()
    {
        SidesDown.Clear();
        _allKeys ??= System.Enum.GetValues<Key>();
        foreach (Key key in _allKeys)
            if (key != Key.None && Input.IsPhysicalKeyPressed(key))
                FlushedKeys.Add(key);
        foreach (MouseButton button in System.Enum.GetValues<MouseButton>())
            if (button != MouseButton.None && Input.IsMouseButtonPressed(button))
                FlushedButtons.Add(button);
    }

    // A side other than Unspecified asks for that side of a modifier, which must also have been
    // seen down.
    public static bool KeyHeld(Key key, KeyLocation side = KeyLocation.Unspecified)
    {
        if (TextFocus)
            return false;
        // Once Godot reads the key as up, the stale record is spent, and a later press counts
        // normally; so is a side whose release was never seen.
        if (!Input.IsPhysicalKeyPressed(key))
        {
            if (FlushedKeys.Count > 0)
                FlushedKeys.Remove(key);
            SidesDown.Remove((key, side));
            return false;
        }
        if (side != KeyLocation.Unspecified && !SidesDown.Contains((key, side)))
            return false;
        // Checking Count first skips the hash lookup in the usual case where nothing was flushed.
        return FlushedKeys.Count == 0 || !FlushedKeys.Contains(key);
    }

    /// <summary>
    /// TextFocus is not checked here, so mouse buttons still read while the text line has the
    /// keyboard.
    /// </summary>
    public static bool ButtonHeld(MouseButton button)
    {
        if (!Input.IsMouseButtonPressed(button))
        {
            if (FlushedButtons.Count > 0)
                FlushedButtons.Remove(button);
            return false;
        }
        return FlushedButtons.Count == 0 || !FlushedButtons.Contains(button);
    }
}
