using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Input;

/// <summary>
/// The packed glyph set Pelbenia draws its prompts from.
/// </summary>
/// <remarks>
/// Every family's table follows the order of <see cref="PadButton"/>; keyboard keys are looked up
/// by Moonfall's key names.
/// </remarks>
public static class Glyphs
{
    /// <summary>A family’s folder inside the glyph pack.</summary>
    public static string Folder(PadFamily family)
    {
        return family switch
        {
            PadFamily.PlayStation => "playstation",
            PadFamily.Nintendo => "switch",
            PadFamily.SteamDeck => "steamdeck",
            _ => "xbox",
        };
    }

    /// <summary>The glyph for a button on a family.</summary>
    public static string PadFile(PadFamily family, PadButton button)
    {
        // Indexing by the enum value relies on every table following the order of PadButton, which
        // Prefixed checks.
        return Paths(family)[(int)button];
    }

    /// <summary>The glyph for a mouse control.</summary>
    public static string MouseFile(MouseInput input)
    {
        return MousePaths[(int)input];
    }

    /// <summary>The glyph for a key, or <c>null</c> to name it in words.</summary>
    /// <remarks>
    /// <paramref name="keyName"/> is Moonfall’s spelling (<c>KEYBOARD_RETURN</c>, <c>KEYBOARD_BACK</c>,
    /// <c>KEYBOARD_LEFT_ARROW</c>), because that is what the bindings record; <paramref name="label"/>
    /// is what the game says for them, and a single letter or digit there is used as itself.
    /// </remarks>
    public static string KeyFile(string keyName, string label = null)
    {
        // A one-character label that is a letter or digit takes priority over the key name.
        if (label is { Length: 1 } && char.IsAsciiLetterOrDigit(label[0]))
        {
            return KeyPath(char.ToLowerInvariant(label[0]).ToString());
        }

        // The 9 skips the "KEYBOARD_" prefix, which is 9 characters long, and the prefix is
        // matched without regard to case.
        var name = keyName.StartsWith("KEYBOARD_", StringComparison.OrdinalIgnoreCase) ? keyName[9..] : keyName;

        // Moonfall writes one letter per key; the pack writes one file per letter or digit.
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]))
        {
            return KeyPath(name.ToLowerInvariant());
        }

        // Only F1 to F12 have drawings, so for example "F13" falls through to the name table.
        if (name.Length >= 2 && name[0] is 'F' or 'f' && int.TryParse(name.AsSpan(1), out var function) && function is >= 1 and <= 12)
        {
            return KeyPath("f" + function);
        }

        if (!KeyNames.TryGetValue(name, out var glyph))
        {
            return null; // A key with no drawing says its own name.
        }

        return KeyPath(glyph);
    }

    /// <summary>Every file in the pack.</summary>
    public static IEnumerable<string> All()
    {
        // Families are listed explicitly, so a new PadFamily member needs adding here to have its
        // files listed.
        foreach (var family in new[] { PadFamily.Xbox, PadFamily.PlayStation, PadFamily.Nintendo, PadFamily.SteamDeck })
        {
            foreach (var path in Paths(family))
            {
                yield return path;
            }
        }

        foreach (var path in MousePaths)
        {
            yield return path;
        }

        // Several key names share a drawing (both shift keys, for instance), so the set lists each
        // file only once.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var c = 'a'; c <= 'z'; c++)
        {
            keys.Add(KeyPath(c.ToString()));
        }

        for (var c = '0'; c <= '9'; c++)
        {
            keys.Add(KeyPath(c.ToString()));
        }

        for (var f = 1; f <= 12; f++)
        {
            keys.Add(KeyPath("f" + f));
        }

        foreach (var glyph in KeyNames.Values)
        {
            keys.Add(KeyPath(glyph));
        }

        foreach (var path in keys)
        {
            yield return path;
        }
    }

    /// <summary>The pack path of a keyboard drawing.</summary>
    private static string KeyPath(string glyph)
    {
        return "keyboard/keyboard_" + glyph + ".svg";
    }

    /// <summary>One family’s table.</summary>
    private static string[] Paths(PadFamily family)
    {
        return family switch
        {
            PadFamily.PlayStation => FamilyPaths[1],
            PadFamily.Nintendo => FamilyPaths[2],
            PadFamily.SteamDeck => FamilyPaths[3],
            _ => FamilyPaths[0],
        };
    }

    /// <summary>Prefixes every name and checks the table is complete.</summary>
    private static string[] Prefixed(string folder, string[] names)
    {
        // The keyboard folder holds the mouse drawings, which do not follow the order of
        // PadButton, so their count is not checked.
        if (folder != "keyboard" && names.Length != Order.Length)
        {
            throw new InvalidOperationException($"glyph table {folder} has {names.Length} entries, not {Order.Length}");
        }

        // For example, "xbox_lb" in the "xbox" folder becomes "xbox/xbox_lb.svg".
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(names, n => folder + "/" + n + ".svg"));
    }

    /// <summary>The order of <see cref="PadButton"/>, which every family table follows.</summary>
    private static readonly string[] Order =
    [
        "South", "East", "West", "North", "LB", "RB", "LT", "RT", "LS", "RS",
        "LSPress", "RSPress", "LSH", "LSV", "RSH", "RSV", "Up", "Down", "Left", "Right",
        "Dpad", "DpadV", "DpadH", "Start", "Select",
    ];

    private static readonly string[] Xbox =
    [
        "xbox_button_color_a", "xbox_button_color_b", "xbox_button_color_x", "xbox_button_color_y",
        "xbox_lb", "xbox_rb", "xbox_lt", "xbox_rt", "xbox_stick_l", "xbox_stick_r",
        "xbox_stick_l_press", "xbox_stick_r_press", "xbox_stick_l_horizontal", "xbox_stick_l_vertical", "xbox_stick_r_horizontal", "xbox_stick_r_vertical",
        "xbox_dpad_up", "xbox_dpad_down", "xbox_dpad_left", "xbox_dpad_right", "xbox_dpad", "xbox_dpad_vertical", "xbox_dpad_horizontal",
        "xbox_button_menu", "xbox_button_view",
    ];

    // Start and Select are Options and Create on a DualSense.
    private static readonly string[] PlayStation =
    [
        "playstation_button_color_cross", "playstation_button_color_circle", "playstation_button_color_square", "playstation_button_color_triangle",
        "playstation_trigger_l1", "playstation_trigger_r1", "playstation_trigger_l2", "playstation_trigger_r2", "playstation_stick_l", "playstation_stick_r",
        "playstation_stick_l_press", "playstation_stick_r_press", "playstation_stick_l_horizontal", "playstation_stick_l_vertical", "playstation_stick_r_horizontal", "playstation_stick_r_vertical",
        "playstation_dpad_up", "playstation_dpad_down", "playstation_dpad_left", "playstation_dpad_right", "playstation_dpad", "playstation_dpad_vertical", "playstation_dpad_horizontal",
        "playstation5_button_options", "playstation5_button_create",
    ];

    /// <summary>
    /// The Nintendo face buttons are listed by position, so South is B and East is A.
    /// </summary>
    private static readonly string[] Switch =
    [
        "switch_button_b", "switch_button_a", "switch_button_y", "switch_button_x",
        "switch_button_l", "switch_button_r", "switch_button_zl", "switch_button_zr", "switch_stick_l", "switch_stick_r",
        "switch_stick_l_press", "switch_stick_r_press", "switch_stick_l_horizontal", "switch_stick_l_vertical", "switch_stick_r_horizontal", "switch_stick_r_vertical",
        "switch_dpad_up", "switch_dpad_down", "switch_dpad_left", "switch_dpad_right", "switch_dpad", "switch_dpad_vertical", "switch_dpad_horizontal",
        "switch_button_plus", "switch_button_minus",
    ];

    // The Deck's glyphs are its own rather than another family’s.
    private static readonly string[] SteamDeck =
    [
        "steamdeck_button_a", "steamdeck_button_b", "steamdeck_button_x", "steamdeck_button_y",
        "steamdeck_button_l1", "steamdeck_button_r1", "steamdeck_button_l2", "steamdeck_button_r2", "steamdeck_stick_l", "steamdeck_stick_r",
        "steamdeck_stick_l_press", "steamdeck_stick_r_press", "steamdeck_stick_l_horizontal", "steamdeck_stick_l_vertical", "steamdeck_stick_r_horizontal", "steamdeck_stick_r_vertical",
        "steamdeck_dpad_up", "steamdeck_dpad_down", "steamdeck_dpad_left", "steamdeck_dpad_right", "steamdeck_dpad", "steamdeck_dpad_vertical", "steamdeck_dpad_horizontal",
        "steamdeck_button_options", "steamdeck_button_view",
    ];

    /// <summary>
    /// Keys are matched without regard to case, and several keys may share one drawing.
    /// </summary>
    private static readonly Dictionary<string, string> KeyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RETURN"] = "enter", ["LEFT_ARROW"] = "arrow_left", ["RIGHT_ARROW"] = "arrow_right", ["UP_ARROW"] = "arrow_up", ["DOWN_ARROW"] = "arrow_down",
        ["LEFTSHIFT"] = "shift", ["RIGHTSHIFT"] = "shift", ["LEFTALT"] = "alt", ["RIGHTALT"] = "alt", ["LEFTCTRL"] = "ctrl", ["RIGHTCTRL"] = "ctrl",
        ["TAB"] = "tab", ["ESC"] = "escape", ["HOME"] = "home", ["END"] = "end",
        ["PAGEUP"] = "page_up", ["PAGEDOWN"] = "page_down", ["INSERT"] = "insert", ["DELETE"] = "delete",
        ["PRINTSCREEN"] = "printscreen", ["SPACE"] = "space", ["CAPSLOCK"] = "capslock", ["PAUSE"] = "pause",
        ["MINUS"] = "minus", ["EQUALS"] = "equals", ["BACK"] = "backspace", ["LBRACKET"] = "bracket_open", ["RBRACKET"] = "bracket_close",
        ["SEMICOLON"] = "semicolon", ["APOSTROPHE"] = "apostrophe", ["GRAVE"] = "tilde", ["BACKSLASH"] = "slash_back", ["COMMA"] = "comma", ["PERIOD"] = "period", ["SLASH"] = "slash_forward",
        ["NUMPADENTER"] = "numpad_enter", ["NUMPADPLUS"] = "numpad_plus", ["MULTIPLY"] = "asterisk",
    };

    private static readonly string[] Mouse = ["mouse_left", "mouse_right", "mouse_scroll", "mouse_scroll_up", "mouse_scroll_down", "mouse_scroll_vertical", "mouse_move"];

    /// <summary>
    /// This field is initialised after the tables above it, in textual order, so the tables must
    /// stay declared before it or Prefixed would see nulls. A short table throws here, when the
    /// type is first used.
    /// </summary>
    private static readonly string[][] FamilyPaths =
    [
        Prefixed("xbox", Xbox),
        Prefixed("playstation", PlayStation),
        Prefixed("switch", Switch),
        Prefixed("steamdeck", SteamDeck),
    ];

    /// <summary>
    /// The mouse drawings live in the keyboard folder, which is exempt from the count check.
    /// </summary>
    private static readonly string[] MousePaths = Prefixed("keyboard", Mouse);
}
