using System.Diagnostics;
using System.Numerics;

namespace Pelbenia.Core.Audio;

/// <summary>
/// Obstruction and occlusion as pure rules: how much the things between a source and the
/// listener take away.
/// </summary>
public static class SoundObstruction
{
    public const float WallWeight = 0.4f;
    public const float PlaceableWeight = 0.4f;

    /// <summary>
    /// Between walls with a door shut: quieter than around a wall, not cut off.
    /// </summary>
    public const float DoorWeight = 0.55f;

    /// <summary>
    /// The cap on the summed weights: two walls and a shut door come to 0.4 + 0.4 + 0.55 = 1.35,
    /// which is reported as 1.
    /// </summary>
    public const float Limit = 1;
    /// <summary>
    /// How far past a struck point the next segment starts, towards the listener, so the same
    /// surface is not struck again.
    /// </summary>
    public const float Step = 0.1f;
    /// <summary>
    /// Bounds the walk, so a test that keeps reporting hits cannot loop for ever.
    /// </summary>
    public const int MaxSegments = 64;

    public static float Weight(SoundBlockerKind kind) => kind switch
    {
        SoundBlockerKind.Wall      => WallWeight,
        SoundBlockerKind.Placeable => PlaceableWeight,
        SoundBlockerKind.Door      => DoorWeight,
        _                          => 0
    };

    /// <summary>
    /// Obstruction plus occlusion, capped at <see cref="Limit"/>. Walks from the source to the
    /// listener and steps past whatever it struck towards the listener, so it collects once per
    /// thing passed through. Zero when the listener is at the origin.
    /// </summary>
    public static float Compute(Vector3 source, Vector3 listener, SoundSegmentTest test)
    {
        if (listener == Vector3.Zero) return 0;

        float value = 0;
        Vector3 start = source;
        uint skip = 0;
        for (int n = 0; n < MaxSegments; n++)
        {
            // No hit means the rest of the way is clear, and the sum so far stands.
            if(test(start, listener, skip) is not { } block) return value;
            value += Weight(block.Kind);
            if (value > Limit) return Limit;

            Vector3 step = listener - block.Point;
            float dist = step.Length();
            // If the hit lies on the listener itself, there is no direction to step in, so the
            // walk restarts from that point.
            start = dist > 0 ? block.Point + step / dist * Step : block.Point;
            // Walls always pass 0. A door or placeable passes its object id, which the test is
            // given for the next segment.
            skip = block.Kind == SoundBlockerKind.Wall ? 0 : block.Object;
        }
        // Reached only after MaxSegments hits that stayed below the cap.
        return value;
    }
}

/// <summary>
/// One playing thing's obstruction, as seen by the cache below.
/// </summary>
public sealed class SoundObstructionSlot
{
    internal SoundObstructionSlot(
        bool retraced,
        bool stream,
        Func<(Vector3 Source, Vector3 Listener)?> where)
    {
        Retraced = retraced;
        Stream = stream;
        Where = where;
    }

    /// <summary>
    /// Where it was traced from, and the listener the value belongs to.
    /// </summary>
    public Vector3 Source { get; internal set; }
    public Vector3 Listener { get; internal set; }
    public float Time { get; internal set; }
    public float Value { get; internal set; }
    public bool Computed { get; internal set; }
    public bool Retraced { get; }
    public bool Stream { get; }
    internal Func<(Vector3 Source, Vector3 Listener)?> Where { get; }

    /// <summary>
    /// Called with the new obstruction whenever a retrace changes it; the engine is left alone
    /// while the value is where it was.
    /// </summary>
    public Action<float>? Changed { get; set; }
}

/// <summary>
/// Who gets traced, and on what budget.
/// </summary>
public sealed class SoundObstructionCache
{
    /// <summary>
    /// A value traced this recently, for a source and a listener each this close, is shared
    /// rather than traced again.
    /// </summary>
    public const float ShareSeconds = .175f;
    public const float ShareDistance = .5f;

    /// <summary>
    /// How long one frame's background work may take.
    /// </summary>
    public const double FrameBudgetMs = 3;

    public Func<Vector3, Vector3, float>? Trace { get; set; }

    /// <summary>
    /// The engine's millisecond clock — <see cref="Stopwatch"/> by default.
    /// </summary>
    public Func<double> Clock { get; set; } = () => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    private readonly List<SoundObstructionSlot> _playing = new();
    private readonly List<SoundObstructionSlot> _order = new();
    private int _cursor;

    public int Playing => _playing.Count;

    /// <summary>
    /// The slot for something playing now, its obstruction worked out at once.
    /// </summary>
    public SoundObstructionSlot Start(
        float now, Vector3 source, Vector3 listener,
        bool retraced = false, bool stream = false,
        Func<(Vector3 Source, Vector3 Listener)?>? where = null)
    {
        var slot = new SoundObstructionSlot(retraced, stream, where);
        Compute(slot, now, source, listener);
        _playing.Add(slot);
        return slot;
    }

    public void Stop(SoundObstructionSlot slot)
    {
        int n = _playing.IndexOf(slot);
        if (n < 0) return;
        _playing.RemoveAt(n);
    }

    /// <summary>
    /// This source and listener's obstruction, traced or shared. The source is always kept up
    /// to date.
    /// </summary>
    public float Compute(SoundObstructionSlot slot, float now, Vector3 source, Vector3 listener)
    {
        slot.Source = source;
        // During Update the slot is itself in this list. Its own trace, if under ShareSeconds old
        // and with the listener within ShareDistance, is then reused.
        foreach (var other in _playing)
        {
            if (other.Computed && now - other.Time < ShareSeconds
                && Vector3.Distance(other.Source, source) < ShareDistance
                && Vector3.Distance(other.Listener, listener) < ShareDistance)
            {
                slot.Value = other.Value;
                // The listener and time are copied as well, so a shared value ages from when it
                // was traced, not from now.
                slot.Listener = other.Listener;
                slot.Time = other.Time;
                slot.Computed = true;
                return slot.Value;
            }
        }
        // With no Trace set, every fresh value is 0.
        slot.Value = Trace?.Invoke(source, listener) ?? 0;
        slot.Listener = listener;
        slot.Time = now;
        slot.Computed = true;
        return slot.Value;
    }

    /// <summary>
    /// One frame's background retracing: retraced samples first, then retraced streams, within
    /// the frame budget, from the slot the last frame reached.
    /// </summary>
    public void Update(float now)
    {
        // One list is reused every frame rather than allocated.
        var sequence = _order;
        sequence.Clear();
        foreach (var slot in _playing)
        {
            if (slot.Retraced && !slot.Stream) sequence.Add(slot);
        }
        foreach (var slot in _playing)
        {
            if (slot.Retraced && slot.Stream) sequence.Add(slot);
        }
        if (sequence.Count == 0) return;

        double start = Clock();
        // The cursor wraps when slots have stopped since the last frame and the list is shorter.
        if (_cursor >= sequence.Count) _cursor = 0;
        for(int n = 0; n < sequence.Count; n++)
        {
            // The first slot runs even with the budget spent, so every frame retraces at least
            // one.
            if (n > 0 && Clock() - start >= FrameBudgetMs) break;

            var slot = sequence[_cursor];
            // The cursor advances before the skip below, so a slot with no position does not stall
            // later frames.
            _cursor = (_cursor + 1) % sequence.Count;
            if(slot.Where?.Invoke() is not (var o, var l)) continue;

            float was = slot.Value;
            Compute(slot, now, o, l);
            // Fires only when the value differs, whether it was shared or traced.
            if (slot.Value != was) slot.Changed?.Invoke(slot.Value);
        }
        sequence.Clear();
    }
}

/// <summary>
/// Whether a voice is currently wanted, and what happens for not being.
/// </summary>
public enum RangeAction { Play, Silent, Park, Stop }

public static class SoundRange
{
    /// <summary>
    /// Whether a sound at this distance is within its maximum.
    /// </summary>
    public static bool InRange(float distance, float max) => distance <= max;

    /// <summary>
    /// Streams have no Stop: a looping one being moved away from is parked beyond max, to go on
    /// from where it left off and count for nothing at all while it is out there.
    /// </summary>
    public static RangeAction Stream(bool looping, float distance, float max) => (looping, distance >= max) switch
    {
        (true, _) => InRange(distance, max) ? RangeAction.Play : RangeAction.Park,
        (false, true) => RangeAction.Silent,
        _ => RangeAction.Play,
    };

    /// <summary>
    /// A sample out of range is stopped, or parked when it loops.
    /// </summary>
    public static RangeAction Sample(bool looping, float distance, float max) => InRange(distance, max) ? RangeAction.Play
        : looping ? RangeAction.Park
        : RangeAction.Stop;
}
