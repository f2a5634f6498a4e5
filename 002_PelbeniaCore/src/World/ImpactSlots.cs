namespace Pelbenia.Core.World;

/// <summary>
/// The slots impact bursts are drawn into. A slot is free until claimed and
/// again once its last burst has finished; a request finding no free slot
/// gets none.
/// </summary>
public sealed class ImpactSlots
{
    /// <summary>
    /// Each slot's end time is kept next to a used flag, so a slot never claimed is free at any
    /// time.
    /// </summary>
    private readonly double[] _busyUntil = new double[HitVisualRules.ImpactSlotCount];
    private readonly bool[] _used = new bool[HitVisualRules.ImpactSlotCount];

    /// <summary>
    /// Claims the first free slot for a <paramref name="length"/>-second burst
    /// starting at <paramref name="now"/>, or -1 when every slot is busy.
    /// </summary>
    public int Acquire(double now, float length)
    {
        // The lowest free index always wins, so low slots are reused first.
        for (int i = 0; i < _busyUntil.Length; i++)
        {
            // A slot whose burst ends exactly now counts as free.
            if (_used[i] && now < _busyUntil[i]) continue;

            _used[i] = true;
            // A later claim replaces the end time, so a burst still showing in a freed slot is no
            // longer tracked.
            _busyUntil[i] = now + length;
            return i;
        }
        return -1;
    }
}
