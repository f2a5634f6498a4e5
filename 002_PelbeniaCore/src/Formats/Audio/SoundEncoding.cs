/*
 * Encoding of sound data: PCM or MP3, numbered 0 and 1.
 */
namespace Pelbenia.Core.Formats.Audio
{
    public enum SoundEncoding
    {
        Pcm,
        Mp3
    }
}
