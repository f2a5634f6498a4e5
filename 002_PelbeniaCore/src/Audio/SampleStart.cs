/*
 * Byte-sized result of starting a sample: dropped, started or rewound.
 */
namespace Pelbenia.Core.Audio
{
    public enum SampleStart : byte
    {
        Dropped,
        Started,
        Rewound
    }
}
