using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Per-chunk helpers for chunk emitters.
/// <para>
/// A recycled emitter draws its chunks at a fixed spawn scale instead of the
/// owner's current scale, so chunks already flying are not resized.
/// </para>
/// </summary>
public static class EmitterChunks
{
    /// <summary>
    /// Fixed scale for chunks of recycled emitters.
    /// </summary>
    public const float SpawnScale = 1f;

    /// <summary>
    /// Scale applied to a chunk at draw. <paramref name="recycled"/> freezes
    /// it at the spawn value; otherwise <paramref name="ownerScale"/> is used.
    /// </summary>
    public static float ModelScale(bool recycled, float ownerScale)
        => recycled ? SpawnScale : ownerScale;

    /// <summary>
    /// A stuck chunk lifts sizeStart along its spawn normal so it sits off the
    /// surface.
    /// </summary>
    public static Vector3 StuckLift(Vector3 normal, float sizeStart)
        => normal * sizeStart;

    /// <summary>
    /// Orientation of a chunk about its normalised direction by the given
    /// rotation. Stuck chunks, chunks without rotation and a direction of
    /// (near) zero length keep identity and return false.
    /// </summary>
    public static bool Orientation(float particleRotation, bool stuck, Vector3 direction, float rotation, out Quaternion orientation)
    {
        orientation = Quaternion.Identity;
        // The non-short-circuit | evaluates both tests; either one keeps identity.
        if (particleRotation == 0f | stuck)
            return false;
        float speed = direction.Length();
        if (speed < 1e-06f)
            return false;
        orientation = Quaternion.CreateFromAxisAngle(direction / speed, rotation);
        return true;
    }

    /// <summary>
    /// Opacity of a chunk: full up to the emitter's length, then fading out
    /// over half the transition time. A negative length never fades.
    /// </summary>
    public static float Opacity(float time, float length, float transitionTime)
    {
        if (length < 0f || time <= length)
            return 1f;
        const float halfFade
         = 2f;
        // A transition time of 2 fades over 1 second past length.
        float halfTransition = transitionTime / halfFade;
        // Zero or negative transition means the chunk vanishes at once after length.
        if (halfTransition <= 0f)
            return 0f;
        return Math.Max(0f, 1f - (time - length) / halfTransition);
    }
}
