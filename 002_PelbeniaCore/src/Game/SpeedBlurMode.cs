/*
 * Speed blur setting: off, original or Pelbenia.
 */
namespace Pelbenia.Core.Game
{
    public enum SpeedBlurMode
    {
        Off,
        Original,
        Pelbenia
    }
}
