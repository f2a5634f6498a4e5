/*
 * Byte-sized voice type: 3D sample, 2D sample or stream.
 */
namespace Pelbenia.Core.Audio
{
    public enum VoiceKind : byte
    {
        Sample3D,
        Sample2D,
        Stream
    }
}
