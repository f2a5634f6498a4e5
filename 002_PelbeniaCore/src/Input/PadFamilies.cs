using System;
using System.Globalization;

namespace Pelbenia.Core.Input;

/// <summary>
/// Names a controller from what it reports about itself (its name and its device GUID).
/// </summary>
public static class PadFamilies
{
    /// <summary>Vendor IDs (USB VID): Microsoft, Sony, Nintendo.</summary>
    public const int MicrosoftVendor = 0x045E, SonyVendor = 0x054C, NintendoVendor = 0x057E;

    /// <summary>Valve: Steam’s own virtual controllers, and the product the Steam Deck reports.</summary>
    public const int ValveVendor = 0x28DE, SteamDeckProduct = 0x1205;

    /// <summary>Which glyphs to draw, from what the controller calls itself.</summary>
    /// <remarks>Family from the name, then the vendor ID; a pad matching neither comes back as <see cref="PadFamily.Generic"/>, or as Xbox when Steam supplies it.</remarks>
    public static PadFamily Classify(string name, string guid, bool onSteamDeck = false)
    {
        // Names are lowercased so that the ordinal keyword checks ignore case. A null name counts
        // as empty.
        var text = (name ?? "").ToLowerInvariant();
        // A malformed GUID gives vendor zero, which matches no known vendor.
        var (vendor, product) = VendorProduct(guid);

        // The Deck first: by its name, or by Valve's vendor with the Deck's product ID.
        if (text.Contains("steam deck") || (vendor == ValveVendor && product == SteamDeckProduct))
        {
            return PadFamily.SteamDeck;
        }

        // The name is checked before the vendor, so a pad whose name says PlayStation is drawn as
        // one whatever vendor it reports. Short keywords such as "ps4" can match inside longer
        // words.
        var family =
            ContainsAny(text, "playstation", "dualshock", "dualsense", "ps3", "ps4", "ps5", "sony") ? PadFamily.PlayStation :
            ContainsAny(text, "nintendo", "switch", "joy-con", "joycon") ? PadFamily.Nintendo :
            ContainsAny(text, "xbox", "x-box", "xinput", "microsoft") ? PadFamily.Xbox :
            vendor switch
            {
                SonyVendor => PadFamily.PlayStation,
                NintendoVendor => PadFamily.Nintendo,
                MicrosoftVendor => PadFamily.Xbox,
                _ => PadFamily.Generic,
            };

        // On a Deck, an unknown pad or one Steam supplies is drawn with the Deck's glyphs.
        var viaSteam = vendor == ValveVendor || text.Contains("steam virtual");
        if (onSteamDeck && (family == PadFamily.Generic || viaSteam))
        {
            return PadFamily.SteamDeck;
        }

        // A pad Steam Input supplies and whose name says nothing is drawn with the Xbox layout.
        return family == PadFamily.Generic && viaSteam ? PadFamily.Xbox : family;
    }

    /// <summary>The family, where the setting overrides what the controller says.</summary>
    public static PadFamily ForGlyphs(GlyphStyle style, PadFamily connected)
    {
        return style switch
        {
            GlyphStyle.Xbox => PadFamily.Xbox,
            GlyphStyle.PlayStation => PadFamily.PlayStation,
            GlyphStyle.Nintendo => PadFamily.Nintendo,
            GlyphStyle.SteamDeck => PadFamily.SteamDeck,
            _ => connected == PadFamily.Generic ? PadFamily.Xbox : connected,
        };
    }

    /// <summary>The vendor and product in a 32-digit device GUID (<c>03000000 VID PID …</c>), or zeros.</summary>
    public static (int Vendor, int Product) VendorProduct(string guid)
    {
        // Only exactly 32 hex digits are read; anything else gives (0, 0).
        if (guid is not { Length: 32 } || !IsHex(guid))
        {
            return (0, 0);
        }

        // The vendor is taken from digits 8 to 11 and the product from 12 to 15 are skipped, so
        // product comes from digits 16 to 19.
        return (Word(guid, 8), Word(guid, 16));
    }

    /// <summary>A little-endian 16-bit value from four hex digits (the GUID stores each word low byte first).</summary>
    private static int Word(string hex, int at)
    {
        // For example, "5e04" reads as 0x5E | (0x04 << 8) = 0x045E.
        return int.Parse(hex.AsSpan(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) | (int.Parse(hex.AsSpan(at + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) << 8);
    }

    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ContainsAny(string text, params string[] words)
    {
        foreach (var word in words)
        {
            if (text.Contains(word, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
