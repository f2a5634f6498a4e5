/*
 * Pad layout scheme: Classic or PartyBumpers.
 */
namespace Pelbenia.Core.Input
{
    public enum PadScheme
    {
        Classic,
        PartyBumpers
    }
}
