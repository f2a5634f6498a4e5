/*
 * Sound modes: Normal is 0, Paused 2, Loading 3 and Menu 4.
 */
namespace Pelbenia.Core.Audio
{
    public enum SoundMode
    {
        Normal,
        Paused = 2,
        Loading,
        Menu
    }
}
