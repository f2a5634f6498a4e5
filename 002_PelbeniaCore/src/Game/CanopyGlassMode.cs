/*
 * Canopy glass setting: off, original or enhanced.
 */
namespace Pelbenia.Core.Game
{
    public enum CanopyGlassMode
    {
        Off,
        Original,
        Enhanced
    }
}
