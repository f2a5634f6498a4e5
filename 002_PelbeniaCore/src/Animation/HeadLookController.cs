using System.Numerics;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Drives the head bone's orientation (the local transform pushed each frame).
/// </summary>
/// <remarks>See <see cref="HeadLook.PartialFacing"/> for the turn past the arc.</remarks>
public sealed class HeadLookController
{
    private Quaternion _frozen;
    private bool _frozenSet;

    /// <param name="arcH">Maximum global yaw, degrees (clamped to <see cref="HeadLook.MaxArc"/>).</param>
    /// <param name="arcV">Maximum global pitch, degrees (clamped to <see cref="HeadLook.MaxArc"/>).</param>
    public HeadLookController(float arcH, float arcV)
    {
        ArcH = HeadLook.Arc(arcH);
        ArcV = HeadLook.Arc(arcV);
        Weight = 1.0f;
    }

    public float ArcH { get; }
    public float ArcV { get; }
    public bool Stopping { get; private set; }
    public float Weight { get; private set; }
    public float FadeFactor { get; private set; }

    public bool Done => Stopping && Weight <= 0f;

    /// <summary>
    /// The yaw/pitch actually applied this frame, clamped into the arc (degrees).
    /// </summary>
    public (float Yaw, float Pitch) Aim { get; private set; }

    public void Stop() => Stopping = true;

    /// <summary>
    /// Orients the head bone toward <paramref name="target"/>.
    /// <paramref name="local"/> is the bone's current local orientation.
    /// Returns the new local orientation, eased toward the look orientation by <see cref="HeadLook.Ease"/>;
    /// <c>dt</c> is the frame's step, so a frame's eased position is a property of the elapsed time rather
    /// than of how many frames elapsed.
    /// </summary>
    public Quaternion Look(Quaternion local, Quaternion boneWorld, Vector3 bonePosition, Vector3 target, float dt)
    {
        var (yaw, pitch) = HeadLook.Angles(local, boneWorld, bonePosition, target);
        // Aim records the clamped angles, while Orientation clamps again itself, so the two agree.
        Aim = (Math.Clamp(yaw, -ArcH, ArcH), Math.Clamp(pitch, -ArcV, ArcV));
        return HeadLook.Ease(local, HeadLook.Orientation(yaw, pitch, ArcH, ArcV), dt);
    }

    /// <summary>
    /// Post-playback fade: slerp the applied orientation from its frozen at-Stop value back toward the
    /// clips' own solved orientation. <c>clips</c> must be the orientation the clips produce for that node
    /// (from the solve with no overlay applied).
    /// </summary>
    public Quaternion Fade(Quaternion local, Quaternion clips, float dt)
    {
        // The first Fade call freezes the orientation at that moment; later calls slerp from it,
        // not from the moving local.
        if (!_frozenSet) { _frozen = local; _frozenSet = true; }

        var before = Weight;
        // The weight goes from 1 to 0 over FadeSeconds: a dt of 1/60 takes 0.133 off each frame,
        // so the fade takes about 8 frames.
        Weight = MathF.Max(0f, Weight - dt / HeadLook.FadeSeconds);
        FadeFactor = BlendCurve.FadeStep(HeadLook.EaseSeconds, 1f, before, Weight);
        return Quaternion.Normalize(Quaternion.Slerp(clips, _frozen, Weight));
    }
}
