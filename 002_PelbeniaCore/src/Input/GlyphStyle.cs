/*
 * Button glyph style: Auto first, then one of four named pad styles.
 */
namespace Pelbenia.Core.Input
{
    public enum GlyphStyle
    {
        Auto,
        Xbox,
        PlayStation,
        Nintendo,
        SteamDeck
    }
}
