using System.Collections.Concurrent;
using System.Text;

namespace Pelbenia.Core.IO;

/// <summary>
/// A Windows code page the game's eight-bit text is stored in. One instance stands for each page,
/// so two pages compare by reference.
/// </summary>
public sealed class TextCodePage
{
    private static readonly ConcurrentDictionary<int, TextCodePage> _pages = new();

    /// <summary>Code page 1252, the game's own.</summary>
    public static TextCodePage Western => ForCodePage(1252);

    /// <summary>The Windows code page number.</summary>
    public int CodePage { get; }

    /// <summary>The encoding that reads and writes text in this page.</summary>
    public Encoding Encoding { get; }

    /// <summary>Drops a character the page lacks instead of writing a best-fit or '?' byte for it.</summary>
    private readonly Encoding _exact;

    private TextCodePage(int codePage)
    {
        CodePage = codePage;
        // Default is read first: it registers the provider every page but 1252 needs.
        Encoding = KotorEncoding.Default.CodePage == codePage ? KotorEncoding.Default : KotorEncoding.ForCodePage(codePage);
        _exact = Encoding.GetEncoding(codePage, new EncoderReplacementFallback(""), DecoderFallback.ReplacementFallback);
    }

    /// <summary>The page for a Windows code page number.</summary>
    public static TextCodePage ForCodePage(int codePage) => _pages.GetOrAdd(codePage, cp => new TextCodePage(cp));

    /// <summary>The page a game language id implies; with no language, the Western one.</summary>
    public static TextCodePage ForLanguage(int? languageId) => ForCodePage(KotorEncoding.CodePageOf(languageId ?? 0));

    /// <summary>
    /// Whether a text-encoding option value names a page the player chose; 0 is "Auto", where the
    /// page follows the install.
    /// </summary>
    public static bool Choosable(int codePage) => codePage is 1252 or 1251 or 1250;

    /// <summary>Whether the character has a byte sequence of its own in this page.</summary>
    public bool Holds(char c) => _exact.GetByteCount([c]) > 0;

    /// <summary>Whether the Unicode code point has a byte sequence of its own in this page.</summary>
    public bool Holds(int code) => code is >= 0 and <= char.MaxValue && Holds((char)code);

    /// <summary>The single byte the character is stored as, or -1 when the page has none for it.</summary>
    public int ByteOf(char c)
    {
        Span<byte> bytes = stackalloc byte[4];
        return _exact.GetBytes([c], bytes) == 1 ? bytes[0] : -1;
    }

    /// <summary>The text's bytes in this page.</summary>
    public byte[] Encode(string text) => Encoding.GetBytes(text);

    /// <summary>
    /// Text that was decoded in <paramref name="misread"/> though its bytes were in this page, read
    /// back into this page.
    /// </summary>
    public string Reread(string text, TextCodePage misread) => Encoding.GetString(misread.Encoding.GetBytes(text));

    public override string ToString() => CodePage switch
    {
        1252 => "Western (1252)",
        1251 => "Cyrillic (1251)",
        1250 => "Central European (1250)",
        _ => $"code page {CodePage}",
    };
}
