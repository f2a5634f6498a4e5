using System.Numerics;

namespace Pelbenia.Core.Audio;

/// <summary>The three things a listener-to-source ray can stop at.</summary>
public enum SoundBlockerKind
{
    Wall,
    Placeable,
    Door,
}

/// <param name="Object">The non-zero identity of a door or placeable; zero for a wall.</param>
public readonly record struct SoundBlock(SoundBlockerKind Kind, uint Object, Vector3 Point);

/// <summary>The first blocker on the segment, skipping <paramref name="ignore"/>; null when clear.</summary>
public delegate SoundBlock? SoundSegmentTest(Vector3 from, Vector3 to, uint ignore);

/// <summary>
/// The obstruction along the ray from a source to the listener: the weights of the
/// blockers it passes, capped at <see cref="Limit"/>.
/// </summary>
public static class SoundObstruction
{
    public const float WallWeight = 0.4f;
    public const float PlaceableWeight = 0.4f;
    public const float DoorWeight = 0.55f;

    /// <summary>The cap on the summed weights.</summary>
    public const float Limit = 1f;

    /// <summary>How far past a blocker the next segment starts.</summary>
    public const float Step = 0.1f;

    public const int MaxSegments = 64;

    public static float Weight(SoundBlockerKind kind) => kind switch
    {
        SoundBlockerKind.Wall => WallWeight,
        SoundBlockerKind.Placeable => PlaceableWeight,
        SoundBlockerKind.Door => DoorWeight,
        _ => 0f,
    };

    /// <summary>Walks the ray blocker by blocker; a listener at the origin gives no obstruction.</summary>
    public static float Compute(Vector3 source, Vector3 listener, SoundSegmentTest test)
    {
        // A listener exactly at the origin is treated as having no listener.
        if (listener == Vector3.Zero)
        {
            return 0f;
        }

        float total = 0f;
        Vector3 from = source;
        uint ignore = 0;
        // The segment cap bounds the walk if the test keeps reporting hits.
        for (int segment = 0; segment < MaxSegments; segment++)
        {
            if (test(from, listener, ignore) is not SoundBlock block)
            {
                return total;
            }

            total += Weight(block.Kind);
            // For example, three walls sum to 1.2 and return 1. Two walls plus a door sum to 1.35
            // and also return 1.
            if (total > Limit)
            {
                return Limit;
            }

            Vector3 rest = listener - block.Point;
            float length = rest.Length();
            // The next segment starts 0.1 past the hit so the same wall is not found again.
            from = length > 0f ? block.Point + rest / length * Step : block.Point;
            // Doors and placeables are skipped by identity on the next test. Walls have no
            // identity, so only the step moves past them.
            ignore = block.Kind == SoundBlockerKind.Wall ? 0u : block.Object;
        }

        return total;
    }
}

/// <summary>
/// Obstruction values per playing sound: recent solves near the same source and
/// listener are shared, and retraced sounds are re-solved within a frame budget.
/// </summary>
public sealed class SoundObstructionCache
{
    /// <summary>3 ms per update pass.</summary>
    public const double FrameBudgetMs = 3;

    /// <summary>A solve is shared within 175 ms and 0.5 units of source and listener.</summary>
    public const float ShareSeconds = 0.175f, ShareDistance = 0.5f;

    private readonly List<SoundObstructionSlot> _playing = [];
    private readonly List<SoundObstructionSlot> _order = [];
    private int _cursor;

    /// <summary>The ray solve from source to listener.</summary>
    public Func<Vector3, Vector3, float>? Trace { get; set; }

    public int Playing => _playing.Count;

    /// <summary>Milliseconds; a Stopwatch timestamp unless a trace replays clocks.</summary>
    public Func<double> Clock { get; set; } = () => System.Diagnostics.Stopwatch.GetTimestamp() * 1000d / System.Diagnostics.Stopwatch.Frequency;

    public SoundObstructionSlot Start(float now, Vector3 source, Vector3 listener, bool retraced = false, bool stream = false, Func<(Vector3 Source, Vector3 Listener)?>? where = null)
    {
        var slot = new SoundObstructionSlot(retraced, stream, where);
        Compute(slot, now, source, listener);
        _playing.Add(slot);
        return slot;
    }

    public void Stop(SoundObstructionSlot slot)
    {
        int index = _playing.IndexOf(slot);
        if (index < 0)
        {
            return;
        }

        _playing.RemoveAt(index);
    }

    /// <summary>
    /// Solves a slot, taking an earlier playing sound's value when it was solved within
    /// <see cref="ShareSeconds"/> with source and listener each within
    /// <see cref="ShareDistance"/>.
    /// </summary>
    public float Compute(SoundObstructionSlot slot, float now, Vector3 source, Vector3 listener)
    {
        slot.Source = source;
        foreach (SoundObstructionSlot earlier in _playing)
        {
            // The first earlier slot close enough in time and position wins. Its time is copied
            // too, so sharing never extends a value's lifetime.
            if (earlier.Computed && now - earlier.Time < ShareSeconds
                && Vector3.Distance(earlier.Source, source) < ShareDistance
                && Vector3.Distance(earlier.Listener, listener) < ShareDistance)
            {
                slot.Value = earlier.Value;
                slot.Listener = earlier.Listener;
                slot.Time = earlier.Time;
                slot.Computed = true;
                return slot.Value;
            }
        }

        // Without a trace, the obstruction is 0.
        slot.Value = Trace?.Invoke(source, listener) ?? 0f;
        slot.Listener = listener;
        slot.Time = now;
        slot.Computed = true;
        return slot.Value;
    }

    /// <summary>
    /// Re-solves the retraced sounds, samples before streams, round-robin from where the
    /// last pass stopped and within <see cref="FrameBudgetMs"/>. A changed value goes to
    /// the slot's <see cref="SoundObstructionSlot.Changed"/>.
    /// </summary>
    public void Update(float now)
    {
        // The list is reused each pass to avoid allocating.
        List<SoundObstructionSlot> due = _order;
        due.Clear();
        foreach (SoundObstructionSlot slot in _playing)
        {
            if (slot.Retraced && !slot.Stream)
            {
                due.Add(slot);
            }
        }
        foreach (SoundObstructionSlot slot in _playing)
        {
            if (slot.Retraced && slot.Stream)
            {
                due.Add(slot);
            }
        }
        if (due.Count == 0)
        {
            return;
        }

        double start = Clock();
        // The cursor is reset when slots stopped since the last pass leave it out of range.
        if (_cursor >= due.Count)
        {
            _cursor = 0;
        }
        for (int visited = 0; visited < due.Count; visited++)
        {
            // The first slot is always solved, so at least one retrace happens per pass even when
            // over budget.
            if (visited > 0 && Clock() - start >= FrameBudgetMs)
            {
                break;
            }

            SoundObstructionSlot slot = due[_cursor];
            // The cursor advances before a skip, so a slot whose position is unavailable does not
            // stall the rotation.
            _cursor = (_cursor + 1) % due.Count;
            (Vector3 source, Vector3 listener)? at = slot.Where?.Invoke();
            if (at is null)
            {
                continue;
            }
            float value = slot.Value;
            Compute(slot, now, at.Value.source, at.Value.listener);
            if (slot.Value != value)
            {
                slot.Changed?.Invoke(slot.Value);
            }
        }
        due.Clear();
    }
}

/// <summary>
/// One playing sound's obstruction value and where it was solved.
/// </summary>
public sealed class SoundObstructionSlot
{
    internal SoundObstructionSlot(bool retraced, bool stream, Func<(Vector3 Source, Vector3 Listener)?>? where)
    {
        Retraced = retraced;
        Stream = stream;
        Where = where;
    }

    public Vector3 Source { get; internal set; }
    public Vector3 Listener { get; internal set; }
    public float Time { get; internal set; }
    public float Value { get; internal set; }
    public bool Computed { get; internal set; }
    public bool Retraced { get; }

    /// <summary>Whether the slot belongs to a stream; streams are retraced after samples.</summary>
    public bool Stream { get; }

    internal Func<(Vector3 Source, Vector3 Listener)?>? Where { get; }

    /// <summary>Called with the new value when a retrace changes it.</summary>
    public Action<float>? Changed { get; set; }
}
