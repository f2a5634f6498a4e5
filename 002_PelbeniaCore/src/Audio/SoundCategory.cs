/*
 * Sound categories: effects, music and voice, numbered 0 to 2.
 */
namespace Pelbenia.Core.Audio
{
    public enum SoundCategory
    {
        Effects,
        Music,
        Voice
    }
}
