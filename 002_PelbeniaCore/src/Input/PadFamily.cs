/*
 * Pad hardware family: Generic first, then four named families.
 */
namespace Pelbenia.Core.Input
{
    public enum PadFamily
    {
        Generic,
        Xbox,
        PlayStation,
        Nintendo,
        SteamDeck
    }
}
