/*
 * Saber trail states: frozen, static or trailing.
 */
namespace Pelbenia.Core.Formats.Mdl
{
    public enum SaberTrailState
    {
        Frozen,
        Static,
        Trail
    }
}
