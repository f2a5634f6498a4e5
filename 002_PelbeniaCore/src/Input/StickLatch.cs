namespace Pelbenia.Core.Input;

/// <summary>
/// Tracks, per device, whether the stick has moved since it was first seen.
/// </summary>
public sealed class StickLatch
{
    private readonly Dictionary<int, (float X, float Y, bool Counted)> _pads = new();

    /// <summary>
    /// Whether a stick reading counts. The first reading from a device is only recorded;
    /// after that, any change from it counts, and once a device has counted it keeps
    /// counting until it is forgotten.
    /// </summary>
    public bool Counts(int device, float x, float y)
    {
        if (!_pads.TryGetValue(device, out var last))
        {
            // The first reading is stored as the baseline, so a stick resting off-centre does not
            // count.
            _pads[device] = (x, y, false);
            return false;
        }
        if (last.Counted) return true;
        // Exact float comparison: any change at all from the baseline counts, however small.
        if (x == last.X && y == last.Y) return false;
        // The baseline is kept and only the counted flag changes; from then on readings count
        // without comparison.
        _pads[device] = (last.X, last.Y, true);
        return true;
    }

    /// <summary>
    /// Marks the device as centred and counted.
    /// </summary>
    public void Release(int device) => _pads[device] = (0f, 0f, true);

    public void Forget(int device) => _pads.Remove(device);
}
