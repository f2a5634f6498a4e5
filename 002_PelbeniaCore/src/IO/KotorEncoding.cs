using System.Text;

namespace Pelbenia.Core.IO;

/// <summary>
/// Text encodings for text the game decodes, chosen by game language or code page.
/// </summary>
public static class KotorEncoding
{
    /// <summary>
    /// Resolved once.
    /// </summary>
    private static readonly Encoding _default = Initialize();

    public static Encoding Default => _default;

    public static Encoding ForLanguage(int languageId)
    {
        return ForCodePage(CodePageOf(languageId));
    }

    /// <summary>
    /// The Windows code page used for a game language id.
    /// </summary>
    public static int CodePageOf(int languageId)
    {
        // Unknown ids fall back to 1252 rather than throwing.
        return languageId switch
        {
            5 => 1250,    // Central and Eastern Europe
            0x80 => 949,  // Korean
            0x81 => 950,  // Chinese traditional
            0x82 => 936,  // Chinese simplified
            0x83 => 932,  // Japanese
            _ => 1252,    // Western, and anything unrecorded
        };
    }

    public static Encoding ForCodePage(int codePage)
    {
        // 1252 reuses the cached instance. Every other page needs the provider that Initialize
        // registers.
        return codePage == 1252 ? _default : Encoding.GetEncoding(codePage);
    }

    /// <summary>
    /// Whether a character can be represented at all. Defaults to the Western page; pass a
    /// loaded TextCodePage to check against another.
    /// </summary>
    public static bool CanStore(char c, TextCodePage? page = null)
    {
        return (page ?? TextCodePage.Western).Holds(c);
    }

    private static Encoding Initialize()
    {
        // Windows code pages are only available on .NET once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        return Encoding.GetEncoding(1252);
    }
}
