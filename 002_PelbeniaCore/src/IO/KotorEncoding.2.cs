using System.Text;

namespace Pelbenia.Core.IO;


/// <summary>
/// Text in KOTOR resources is an eight-bit ANSI string in the game language's code page.
/// </summary>
public static class KotorEncoding
{
	// Fails loudly when the ANSI code page is missing instead of yielding garbled text in the middle of decoding
	// an unrelated resource.
	private static readonly Encoding _default = Initialize();

	public static Encoding Default => _default;

	public static Encoding ForLanguage(int languageId) => ForCodePage(CodePageOf(languageId));

	/// <summary>
	/// Any language id not listed falls back to code page 1252.
	/// </summary>
	public static int CodePageOf(int languageId) => languageId switch
	{
		5 => 1250,
		128 => 949,
		129 => 950,
		130 => 936,
		131 => 932,
		_ => 1252,
	};

	/// <summary>
	/// Code page 1252 reuses the cached encoding; other pages depend on the provider registered in
	/// Initialize.
	/// </summary>
	public static Encoding ForCodePage(int codePage) => codePage is 1252 ? _default : Encoding.GetEncoding(codePage);

	/// <summary>Whether a character has a byte in the given code page; with no page, in the <see
	/// cref="TextCodePage.Western" /> one, the game's own.</summary>
	public static bool CanStore(char c, TextCodePage? page = null)
		=> (page ?? TextCodePage.Western).Holds(c);

	private static Encoding Initialize()
	{
		// Must run before the first GetEncoding(1252): .NET ships no single-byte tables in the box.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		return Encoding.GetEncoding(1252);
	}
}
