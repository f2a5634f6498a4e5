using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// Maps Godot keyboard events onto the stable key ids stored in BindableKeys. Key names may carry
/// a KEYBOARD_ prefix; letters, digits, numpad digits and F-keys follow a pattern, and the rest are
/// spelled out below.
/// </summary>
public sealed class GodotKeys
{
    /// <summary>
    /// The weak table drops an entry once its GameData is collected, so the cache never keeps a
    /// game alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GameData, GodotKeys> Cache = new();

    /// <summary>Cached per game, parsing BindableKeys once rather than on every scan.</summary>
    public static GodotKeys For(GameData data)
        => Cache.GetValue(data, d => new GodotKeys(BindableKeys.Load(d)));

    private readonly Dictionary<int, (Key key, KeyLocation loc)> _byId = new();
    private readonly Dictionary<(Key key, KeyLocation loc), int> _byKey = new();

    public GodotKeys(BindableKeys keys)
    {
        foreach (var k in keys.All)
        {
            // Names ToGodot cannot map, such as mouse ids or NUMPADCOMMA, are left out of both
            // maps, so IdOf, KeyOf and IsHeld treat them as unbound.
            if (ToGodot(k.KeyName) is not (var key, var loc))
                continue;
            _byId[k.Id] = (key, loc);
            // TryAdd keeps the first id seen for a (key, location) pair, so a later binding with
            // the same key and side never wins a reverse lookup; _byId still records every id.
            _byKey.TryAdd((key, loc), k.Id); // modifier left/right both exist
        }
    }

    /// <summary>The id bound to this event's key, or null if unbound.</summary>
    public int? IdOf(InputEventKey key)
    {
        // Media keys are dropped before any lookup so they never match a binding.
        if (IsMediaKey(key.Keycode))
            return null;
        // Physical keycodes keep bindings on the same key position across layouts; events that
        // carry no physical code fall back to the layout keycode.
        var physical = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        // Only modifiers are stored with a side; every other key is keyed with Unspecified, so the
        // location has to be normalised the same way or the lookup misses. A modifier of unknown
        // side counts as left.
        var loc = IsModifier(physical)
            ? (key.Location == KeyLocation.Right ? KeyLocation.Right : KeyLocation.Left)
            : KeyLocation.Unspecified;
        // Example: right Ctrl arrives as (Ctrl, Right) and matches only the id that was loaded
        // from RIGHTCTRL.
        return _byKey.TryGetValue((physical, loc), out var id) ? id : null;
    }

    /// <summary>The Godot key bound to an id, without the side a modifier is bound to.</summary>
    public Key? KeyOf(int id) => _byId.TryGetValue(id, out var k) ? k.key : null;

    /// <summary>Whether the bound key is physically down, on the bound side for a modifier. Keyboard
    /// only; mouse ids are not keys.</summary>
    public bool IsHeld(int id)
        => _byId.TryGetValue(id, out var k) && HeldInput.KeyHeld(k.key, k.loc);

    internal static bool IsModifier(Key key)
        => key is Key.Shift or Key.Ctrl or Key.Alt;

    /// <summary>
    /// Consumer-control keys that Godot folds into its Key enum (Back through LaunchF) stay out of
    /// the keyboard path entirely.
    /// </summary>
    private static bool IsMediaKey(Key key)
        => key is >= Key.Back and <= Key.Launchf;

    /// <summary>The text to show for a bound id — a fixed name where one exists, else the layout's label for the key.</summary>
    public string? Name(int id, BindableKeys keys)
    {
        var bindable = keys.Get(id);
        if (bindable == null || !_byId.TryGetValue(id, out var k))
            return null;
        // The prefix is stripped here with an ordinal, case-sensitive match, unlike ToGodot's
        // case-insensitive one, so FixedNames lookups only hit names already spelled in upper
        // case.
        var name = bindable.KeyName.StartsWith("KEYBOARD_", StringComparison.Ordinal)
            ? bindable.KeyName["KEYBOARD_".Length..] : bindable.KeyName;
        if (FixedNames.TryGetValue(name, out var fixedName))
            return fixedName;
        // This test is case-sensitive on a name that Name does not upper-case, whereas ToGodot
        // upper-cases first, so a lower-case "numpad5" maps to a key yet skips the "Num 5" label
        // and falls to the layout lookup.
        if (name.StartsWith("NUMPAD", StringComparison.Ordinal) && name.Length == 7 && char.IsDigit(name[6]))
            return "Num " + name[6];
        // Only the "F" plus an integer shape is checked here, not the 1-35 range ToGodot enforces,
        // but _byId already filtered out names with no Godot key, so any name reaching this line
        // has a mapping.
        if (name.Length >= 2 && name[0] == 'F' && int.TryParse(name.AsSpan(1), out _))
            return name;
        // Resolve from the physical key through the current layout — for letters this
        // yields "Q" on AZERTY where the physical key is A. Anything with no layout
        // mapping falls through to the keycode name.
        var label = DisplayServer.KeyboardGetLabelFromPhysical(k.key);
        // An empty string means the layout gave no usable label, which sends control to the
        // keycode name below.
        var text = label != Key.None ? OS.GetKeycodeString(label) : "";
        return text.Length > 0 ? text.ToUpperInvariant() : OS.GetKeycodeString(k.key);
    }

    /// <summary>Maps a bindable key name onto a Godot key and location, or null if it has no
    /// keyboard equivalent. F1-F35, numpad digits and plain letters/digits follow a pattern so
    /// are handled outside the table.</summary>
    public static (Key key, KeyLocation loc)? ToGodot(string keyName)
    {
        // The prefix match ignores case and the name is then upper-cased, so "keyboard_tab" and
        // "TAB" map to the same key.
        var name = (keyName.StartsWith("KEYBOARD_", StringComparison.OrdinalIgnoreCase)
            ? keyName["KEYBOARD_".Length..] : keyName).ToUpperInvariant();

        const KeyLocation Unspecified = KeyLocation.Unspecified;
        // Letters rely on Key.A through Key.Z being contiguous: "C" gives Key.A + 2.
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
            return ((Key)((int)Key.A + (name[0] - 'A')), Unspecified);
        if (name.Length == 1 && char.IsAsciiDigit(name[0]))
            return (Key.Key0 + (name[0] - '0'), Unspecified);
        // "NUMPAD7" is seven characters long, and its digit at index 6 gives Key.Kp0 + 7.
        if (name.StartsWith("NUMPAD", StringComparison.Ordinal) && name.Length == 7 && char.IsDigit(name[6]))
            return ((Key)((int)Key.Kp0 + (name[6] - '0')), Unspecified);
        // F-keys outside 1-35 fall through to the table and end as null; "F12" gives Key.F1 + 11.
        if (name.Length >= 2 && name[0] == 'F' && int.TryParse(name.AsSpan(1), out var n) && n is >= 1 and <= 35)
            return ((Key)((int)Key.F1 + (n - 1)), Unspecified);

        // NUMPADCOMMA has no keyboard equivalent and falls through to null.
        return name switch
        {
            "RETURN" => (Key.Enter, Unspecified),
            "LEFT_ARROW" => (Key.Left, Unspecified),
            "RIGHT_ARROW" => (Key.Right, Unspecified),
            "UP_ARROW" => (Key.Up, Unspecified),
            "DOWN_ARROW" => (Key.Down, Unspecified),
            "NUMPADDECIMAL" => (Key.KpPeriod, Unspecified),
            "NUMPADMINUS" => (Key.KpSubtract, Unspecified),
            "NUMPADPLUS" => (Key.KpAdd, Unspecified),
            "NUMPADENTER" => (Key.KpEnter, Unspecified),
            "MULTIPLY" => (Key.KpMultiply, Unspecified),
            "DIVIDE" => (Key.KpDivide, Unspecified),
            "LEFTSHIFT" => (Key.Shift, KeyLocation.Left),
            "RIGHTSHIFT" => (Key.Shift, KeyLocation.Right),
            "LEFTALT" => (Key.Alt, KeyLocation.Left),
            "RIGHTALT" => (Key.Alt, KeyLocation.Right),
            "LEFTCTRL" => (Key.Ctrl, KeyLocation.Left),
            "RIGHTCTRL" => (Key.Ctrl, KeyLocation.Right),
            "TAB" => (Key.Tab, Unspecified),
            "ESC" => (Key.Escape, Unspecified),
            "HOME" => (Key.Home, Unspecified),
            "END" => (Key.End, Unspecified),
            "PAGEUP" => (Key.Pageup, Unspecified),
            "PAGEDOWN" => (Key.Pagedown, Unspecified),
            "INSERT" => (Key.Insert, Unspecified),
            "DELETE" => (Key.Delete, Unspecified),
            "PRINTSCREEN" => (Key.Print, Unspecified),
            "SPACE" => (Key.Space, Unspecified),
            "CAPSLOCK" => (Key.Capslock, Unspecified),
            "PAUSE" => (Key.Pause, Unspecified),
            "MINUS" => (Key.Minus, Unspecified),
            "EQUALS" => (Key.Equal, Unspecified),
            "BACK" => (Key.Backspace, Unspecified),
            "LBRACKET" => (Key.Bracketleft, Unspecified),
            "RBRACKET" => (Key.Bracketright, Unspecified),
            "SEMICOLON" => (Key.Semicolon, Unspecified),
            "APOSTROPHE" => (Key.Apostrophe, Unspecified),
            "GRAVE" => (Key.Quoteleft, Unspecified),
            "BACKSLASH" => (Key.Backslash, Unspecified),
            "COMMA" => (Key.Comma, Unspecified),
            "PERIOD" => (Key.Period, Unspecified),
            "SLASH" => (Key.Slash, Unspecified),
            _ => null,
        };
    }

    /// <summary>
    /// The game's own display names for keys where they differ from OS.GetKeycodeString.
    /// </summary>
    private static readonly Dictionary<string, string> FixedNames = new()
    {
        ["RETURN"] = "Enter", ["LEFT_ARROW"] = "Left", ["RIGHT_ARROW"] = "Right",
        ["UP_ARROW"] = "Up", ["DOWN_ARROW"] = "Down", ["NUMPADDECIMAL"] = "Num Del",
        ["NUMPADMINUS"] = "Num -", ["NUMPADPLUS"] = "Num +", ["NUMPADENTER"] = "Num Enter",
        ["MULTIPLY"] = "Num *", ["DIVIDE"] = "Num /", ["NUMPADCOMMA"] = "Num ,",
        ["LEFTSHIFT"] = "Shift", ["RIGHTSHIFT"] = "Right Shift",
        ["LEFTALT"] = "Alt", ["RIGHTALT"] = "Right Alt",
        ["LEFTCTRL"] = "Ctrl", ["RIGHTCTRL"] = "Right Ctrl",
        ["TAB"] = "Tab", ["ESC"] = "Esc", ["HOME"] = "Home", ["END"] = "End",
        ["PAGEUP"] = "Page Up", ["PAGEDOWN"] = "Page Down",
        ["INSERT"] = "Insert", ["DELETE"] = "Delete", ["PRINTSCREEN"] = "Prnt Scrn",
        ["SPACE"] = "Space", ["CAPSLOCK"] = "Caps Lock", ["PAUSE"] = "Pause",
        ["BACK"] = "Backspace",
    };
}
