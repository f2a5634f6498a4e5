using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// The animated keyframes of one node inside a compiled clip tree, reduced to the channels
/// that drive a posed body and a lit model: translation, rotation, self-illumination and alpha.
/// </summary>
public sealed class NodeTrack
{
    public NodeTrack(
        string nodeName,
        MdlController? position,
        MdlController? orientation,
        MdlController? selfIllum = null,
        MdlController? alpha = null)
    {
        NodeName = nodeName;
        // Controllers with no rows, or too few columns, are dropped here, so the samplers never
        // read short rows.
        Position = position != null && position.RowCount > 0 && position.Columns >= 3 ? position : null;
        // Orientation must have exactly four columns, one for each quaternion component.
        Orientation = orientation != null && orientation.RowCount > 0 && orientation.Columns == 4 ? orientation : null;
        SelfIllum = selfIllum != null && selfIllum.RowCount > 0 && selfIllum.Columns >= 3 ? selfIllum : null;
        Alpha = alpha != null && alpha.RowCount > 0 && alpha.Columns >= 1 ? alpha : null;
    }

    public string NodeName { get; }
    public MdlController? Position { get; }
    public MdlController? Orientation { get; }

    /// <summary>Self-illumination keys, when the node has any.</summary>
    public MdlController? SelfIllum { get; }

    /// <summary>Alpha keys, when the node has any.</summary>
    public MdlController? Alpha { get; }

    /// <summary>The alpha this track holds at a time; null when the node has no alpha keys.</summary>
    public float? SampleAlpha(float time) => Alpha?.SampleScalar(time);

    /// <summary>Translation offset at a time; null when the node has no position keys.</summary>
    public Vector3? SamplePositionOffset(float time) => Position?.SampleVector3(time);

    /// <summary>
    /// Orientation at a time, as a unit quaternion. Null when the node has no orientation keys.
    /// </summary>
    public Quaternion? SampleOrientation(float time)
    {
        if (Orientation is not { } controller) return null;
        var (lower, upper, t) = Locate(controller.Times, time);
        // Slerp of two keys is normalized again, so an unnormalized or zero key never scales the
        // pose.
        return Unit(Quaternion.Slerp(controller.RowQuaternion(lower), controller.RowQuaternion(upper), t));
    }

    /// <summary>Translation at a clip key, clamped to the keys there are.</summary>
    public Vector3? KeyPositionOffset(int key) => Position?.RowVector3(Math.Clamp(key, 0, Position.RowCount - 1));

    /// <summary>Orientation at a clip key, normalized like the sampled one.</summary>
    public Quaternion? KeyOrientation(int key) =>
        Orientation is { } controller ? Unit(controller.RowQuaternion(Math.Clamp(key, 0, controller.RowCount - 1))) : null;

    /// <summary>A rotation with no length at all, or one that isn't finite, is taken as no rotation.</summary>
    /// <remarks>
    /// A non-unit quaternion rotates <i>and</i> scales a sandwiched point, so every other one is
    /// normalized.
    /// </remarks>
    internal static Quaternion Unit(Quaternion q)
    {
        float length = q.LengthSquared();
        return length > 1e-12f && float.IsFinite(length) ? Quaternion.Normalize(q) : Quaternion.Identity;
    }

    /// <summary>
    /// Where this node's <i>self-illumination</i> is at a time; null when the node has no such keys.
    /// </summary>
    public Vector3? SampleSelfIllum(float time) => SelfIllum?.SampleVector3(time);

    /// <summary>
    /// The two keys around <paramref name="time"/> and how far it lies between them. Before the
    /// first key, after the last, or exactly on one, both keys are the same.
    /// </summary>
    internal static (int Lower, int Upper, float T) Locate(float[] times, float time)
    {
        // A single key, or a time at or before the first key, gives key 0. The Times are assumed
        // to be in ascending order for the binary search below.
        if (times.Length == 1 || time <= times[0]) return (0, 0, 0);
        int last = times.Length - 1;
        if (time >= times[last]) return (last, last, 0);

        int index = Array.BinarySearch(times, time);
        if (index >= 0) return (index, index, 0);

        // No exact match here: ~index is the first key later than time, and since time lies
        // strictly inside the range, lower is between 0 and last-1.
        int lower = ~index - 1;
        float span = times[lower + 1] - times[lower];
        // Two keys at the same time would give a zero span, so the weight is taken as 0 rather
        // than divided by zero.
        return (lower, lower + 1, span > 0 ? (time - times[lower]) / span : 0);
    }
}
