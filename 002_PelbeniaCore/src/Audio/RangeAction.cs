/*
 * What to do with a sound: play, silence, park or stop.
 */
namespace Pelbenia.Core.Audio
{
    public enum RangeAction
    {
        Play,
        Silent,
        Park,
        Stop
    }
}
