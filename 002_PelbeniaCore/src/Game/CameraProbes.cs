using System.Numerics;

namespace Pelbenia.Core.Game;

/// <summary>
/// Keeps the chase camera's eye off a wall by probing around it, <see cref="ProbeOffset"/> to each side and above
/// and below the line from the focus.
/// </summary>
public static class CameraProbes
{
    public const float ProbeOffset = 0.35f;

    /// <summary>How far the eye is lifted along the up axis, scaled by the trim.</summary>
    public const float Lift = 0.5f;

    /// <summary>
    /// Trims <paramref name="eye"/> toward <paramref name="focus"/> by the deepest probe against <paramref name="cast"/>,
    /// then lifts it <see cref="Lift"/> times the trim along <paramref name="up"/>. A zero-length <paramref name="up"/>
    /// is <c>+Z</c>. Unobstructed geometry returns <paramref name="eye"/> unchanged.
    /// </summary>
    public static Vector3 Resolve<TCast>(Vector3 focus, Vector3 eye, Vector3 up, TCast cast) where TCast : ICameraCast
    {
        Vector3 drop = eye - focus;
        // This is the drop direction turned a quarter turn in the XY plane. For example, drop (0,
        // 3, 0) gives (3, 0, 0), which is scaled to (0.35, 0, 0).
        Vector3 right = new(drop.Y, -drop.X, 0f);
        float rightLength = right.Length();
        // A drop that is straight up or down has no horizontal part, so the side probes fall back
        // to the X axis.
        right = rightLength > 1e-9f ? right * (ProbeOffset / rightLength) : new Vector3(ProbeOffset, 0f, 0f);
        var top = new Vector3(0f, 0f, ProbeOffset);

        float deepest = 0f;
        // The non-short-circuit | makes all four probes run, so deepest sees every hit and not
        // just the first.
        bool blocked = Probe(focus, eye + right, cast, ref deepest)
            | Probe(focus, eye - right, cast, ref deepest)
            | Probe(focus, eye + top, cast, ref deepest)
            | Probe(focus, eye - top, cast, ref deepest);

        float distance = drop.Length();
        // A zero distance would divide by zero in the trim below.
        if (!blocked || distance <= 0f)
        {
            return eye;
        }

        float upLength = up.Length();
        Vector3 axis = upLength > 1e-9f ? up / upLength : Vector3.UnitZ;
        // Trim is a fraction of the drop. For example, deepest 0.6 over distance 3 gives trim 0.2,
        // so the eye moves 20% toward the focus and 0.1 along the up axis.
        float trim = deepest / distance;
        return eye - drop * trim + axis * (Lift * trim);
    }

    static bool Probe<TCast>(Vector3 focus, Vector3 end, TCast cast, ref float deepest) where TCast : ICameraCast
    {
        if (!cast.Cast(focus, end, out Vector3 hit))
        {
            return false;
        }

        float depth = Vector3.Distance(end, hit);
        // Depth is measured from the probe end back to the hit, so a hit nearer the focus is
        // deeper.
        if (depth >= deepest)
        {
            deepest = depth;
        }

        return true;
    }
}
