/*
 * Lightsaber blade drawing mode: original or round.
 */
namespace Pelbenia.Core.Game
{
    public enum LightsaberBladeMode
    {
        Original,
        Round
    }
}
