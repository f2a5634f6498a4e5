using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>A localized string field: a TLK reference plus per-language/gender substrings.
/// Substring IDs are <c>languageId * 2 + gender</c> (gender 0 = masculine, 1 = feminine).</summary>
public sealed class LocString
{
    /// <summary>The "no reference" TLK reference value.</summary>
    public const uint NoStrRef = 0xFFFFFFFF;

    public LocString() { }

    /// <summary>The TLK string reference, or <see cref="NoStrRef"/> when absent.</summary>
    public uint StringRef { get; set; } = NoStrRef;

    /// <summary>Translations keyed by substring ID.</summary>
    public Dictionary<int, string> Substrings { get; } = new();

    /// <summary>The raw substring ID for a language and gender.</summary>
    public static int SubstringId(int languageId, bool feminine = false) =>
        languageId * 2 + (feminine ? 1 : 0);

    /// <summary>Canonicalizes a raw substring ID: language 0 always maps to id 0.</summary>
    public static int KeyOf(int rawId)
    {
        int language = rawId / 2;
        // Language 0 has no gendered form: ids 0 and 1 both map to 0, while id 7 stays 7.
        return language * 2 + (language == 0 ? 0 : rawId % 2);
    }

    /// <summary>The canonical key to store a translation under.</summary>
    public static int KeyFor(int languageId, bool feminine = false) =>
        SubstringId(languageId, feminine && languageId != 0);

    /// <summary>The substring for a language, matching IDs by their canonical key; when several
    /// match, the last one wins.</summary>
    public bool TryGetSubstring(int languageId, bool feminine, out string text)
    {
        int key = KeyFor(languageId, feminine);
        bool found = false;
        text = "";
        // Every entry is scanned rather than looked up directly, because a stored raw id such as 1
        // must still match key 0.
        foreach (var (rawId, value) in Substrings)
        {
            if (KeyOf(rawId) == key)
            {
                text = value;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Whether a substring exists for a language and gender.</summary>
    public bool HasSubstring(int languageId, bool feminine = false) => TryGetSubstring(languageId, feminine, out _);

    /// <summary>Resolves to display text: the language substring first, then the TLK reference.</summary>
    public string Resolve(TlkFile? tlk, int languageId = 0, bool feminine = false)
    {
        if (TryGetSubstring(languageId, feminine, out string sub))
            return sub;
        // An empty string means neither a substring nor a usable reference was found.
        return tlk == null || StringRef == NoStrRef ? "" : tlk.GetString(StringRef);
    }
}
