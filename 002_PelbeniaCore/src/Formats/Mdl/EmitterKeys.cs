using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>The emitter's keyframed controllers, sampled at a time. Reads are cached per controller
/// id until the pose changes.</summary>
public sealed class EmitterKeys
{
    private readonly IReadOnlyList<MdlController> _rest;
    private IReadOnlyList<MdlController> _pose = Array.Empty<MdlController>();
    /// <summary>
    /// Values held over from a pose that has since been replaced, keyed by controller type.
    /// </summary>
    private readonly Dictionary<uint, float[]> _held = new();
    /// <summary>
    /// A cache of which source answers each id. It must be cleared whenever _pose or _held changes.
    /// </summary>
    private readonly Dictionary<uint, (MdlController Live, float[] Held)> _lookup = new();

    public EmitterKeys(IReadOnlyList<MdlController> rest)
    {
        _rest = rest;
    }

    /// <summary>The time the controllers are sampled at. Negative holds the pose's first key.</summary>
    public float Time { get; set; } = -1f;

    public bool Animating => Time >= 0f;

    /// <summary>The live pose the cache was built from.</summary>
    public IReadOnlyList<MdlController> Pose => _pose;

    /// <summary>Point at a new pose outright. No keys are held over from the one replaced.</summary>
    public void Set(IReadOnlyList<MdlController> pose, float time)
    {
        _pose = pose;
        // Set clears the held values, unlike Drive, so no old pose leaks through.
        _held.Clear();
        _lookup.Clear();
        Time = time;
    }

    /// <summary>Point the bindings at a new pose. A controller the new pose does not animate keeps the
    /// last value it had in the old one.</summary>
    public void Drive(IReadOnlyList<MdlController> pose, float time)
    {
        // Re-driving the same pose list only moves the time and keeps the cache.
        if (!ReferenceEquals(pose, _pose))
        {
            for (int i = 0; i < _pose.Count; i++)
            {
                MdlController c = _pose[i];
                // A controller with no rows has no value to hold.
                if (c.RowCount == 0)
                {
                    continue;
                }

                // The array is reused unless the column count changed.
                if (!_held.TryGetValue((uint)c.Type, out float[] held) || held.Length != c.Columns)
                {
                    _held[(uint)c.Type] = held = new float[c.Columns];
                }

                for (int col = 0; col < c.Columns; col++)
                {
                    // Values are sampled at the old Time, so they are read before Time is moved.
                    held[col] = Sample(c, col, Time);
                }
            }

            _pose = pose;
            // The held values changed, so cached lookups may now point at the wrong source.
            _lookup.Clear();
        }

        Time = time;
    }

    /// <summary>Whether controller <paramref name="id"/> has a value: from the live pose, a held value,
    /// or the rest pose.</summary>
    public bool Has(uint id)
    {
        var (live, held) = Lookup(id);
        return live != null || held != null;
    }

    /// <summary>Number of columns on controller <paramref name="id"/>, 0 when it has none.</summary>
    public int Columns(uint id)
    {
        var (live, held) = Lookup(id);
        return live != null ? live.Columns : held != null ? held.Length : 0;
    }

    /// <summary>Column <paramref name="column"/> of controller id at this time, <paramref name="fallback"/>
    /// when it is absent or too short.</summary>
    public float Value(uint id, int column = 0, float fallback = 0f)
    {
        var (live, held) = Lookup(id);
        if (live != null)
        {
            return column < live.Columns ? Sample(live, column, Time) : fallback;
        }

        return held != null
            ? (column < held.Length ? held[column] : fallback)
            : fallback;
    }

    /// <summary>Which pose supplies this controller: the live pose first, then the held values, then
    /// the rest pose.</summary>
    private (MdlController Live, float[] Held) Lookup(uint id)
    {
        if (_lookup.TryGetValue(id, out var cached))
        {
            return cached;
        }

        // Live pose first, then held values, then the rest pose. Only controllers with rows count
        // as found.
        MdlController live = Find(_pose, id);
        (MdlController Live, float[] Held) result = live != null
            ? (live, null)
            : _held.TryGetValue(id, out float[] held)
                ? (null, held)
                : (Find(_rest, id), null);
        // A miss is cached as well, so an absent id is not searched again until the pose changes.
        _lookup[id] = result;
        return result;
    }

    private static MdlController Find(IReadOnlyList<MdlController> controllers, uint id)
    {
        for (int i = 0; i < controllers.Count; i++)
        {
            if ((uint)controllers[i].Type == id && controllers[i].RowCount > 0)
            {
                return controllers[i];
            }
        }

        return null;
    }

    /// <summary>Hold outside the keyed range, lerp inside it. The rows are walked linearly rather than
    /// bisected.</summary>
    public static float Sample(MdlController c, int column, float time)
    {
        // A negative time, a single key, or a time before the first key reads row 0. Index 0 needs
        // RowCount of at least 1, which Find ensures.
        if (time < 0f || c.RowCount == 1 || time <= c.Times[0])
        {
            return c.Row(0)[column];
        }

        int last = c.RowCount - 1;
        if (time >= c.Times[last])
        {
            return c.Row(last)[column];
        }

        int r = 0;
        // This ends before the last key because the case at or past the last key returned above.
        while (c.Times[r + 1] <= time)
        {
            r++;
        }

        float span = c.Times[r + 1] - c.Times[r];
        // Two keys at the same time give a zero span; the later key is used instead of dividing by
        // zero.
        float t = span > 0f ? (time - c.Times[r]) / span : 1f;
        return c.Row(r)[column] + ((c.Row(r + 1)[column] - c.Row(r)[column]) * t);
    }
}
