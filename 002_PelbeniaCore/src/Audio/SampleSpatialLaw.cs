/*
 * Spatial law for samples: a fast 2D mode or a nine-speaker mode.
 */
namespace Pelbenia.Core.Audio
{
    public enum SampleSpatialLaw
    {
        MilesFast2D,
        Miles9Speakers
    }
}
