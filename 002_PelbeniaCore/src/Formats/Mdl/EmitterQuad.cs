/*
 * Works out how each particle's quad is laid out and ordered for drawing. Parse reads a
 * render-mode string into an EmitterRender, and Base picks the basis the quads face: the emitter's
 * axes, the world identity or the camera. Axes then builds a quad's right and up edges from that
 * basis, the spin angle and the particle's birth axes. DrawSlot sets the draw order, and StuckX
 * turns world X by the tilt that carries world Z onto a given normal.
 */
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

// Emitter quad orientation. Callers supply camera/node/frame basis vectors.

public static class EmitterQuad
{
    /// <summary>The draw slot of a particle: Linked and Motion_Blur draw in spawn order, the rest in
    /// reverse.</summary>
    public static int DrawSlot(EmitterRender mode, int index, int count)
    {
        // Example: with count 5, index 0 takes slot 4 in every mode except Linked and Motion_Blur.
        return mode is EmitterRender.Linked or EmitterRender.MotionBlur ? index : count - 1 - index;
    }

    public static EmitterRender Parse(string render)
    {
        // Each match is a case-insensitive prefix, so any text after a mode name is ignored, and a
        // string that matches none of them yields Normal.
        if (render.StartsWith("Linked", StringComparison.OrdinalIgnoreCase))
        {
            return EmitterRender.Linked;
        }
        if (render.StartsWith("Billboard_to_Local_Z", StringComparison.OrdinalIgnoreCase))
        {
            return EmitterRender.BillboardToLocalZ;
        }
        if (render.StartsWith("Billboard_to_World_Z", StringComparison.OrdinalIgnoreCase))
        {
            return EmitterRender.BillboardToWorldZ;
        }
        if (render.StartsWith("Aligned_to_World_Z", StringComparison.OrdinalIgnoreCase))
        {
            return EmitterRender.AlignedToWorldZ;
        }
        if (render.StartsWith("Aligned_to_Particle_Dir", StringComparison.OrdinalIgnoreCase))
        {
            return EmitterRender.AlignedToParticleDir;
        }
        return render.StartsWith("Motion_Blur", StringComparison.OrdinalIgnoreCase)
            ? EmitterRender.MotionBlur
            : EmitterRender.Normal;
    }

    public static EmitterAxes Base(EmitterRender mode, in EmitterAxes camera, in EmitterAxes emitter)
    {
        return mode == EmitterRender.BillboardToLocalZ
            ? emitter
            : mode == EmitterRender.BillboardToWorldZ
                ? EmitterAxes.Identity
                : camera;
    }

    public static Vector3 StuckX(Vector3 n)
    {
        float c = n.Z;
        var u = new Vector3(-n.Y, n.X, 0f);
        float uLength = u.Length();
        // When n lies along world Z, pointing up or down, there is no rotation axis, so X is
        // returned unturned.
        if (uLength < 0.000001f)
        {
            return Vector3.UnitX;
        }

        u /= uLength;
        var baseX = Vector3.UnitX;
        // This is Rodrigues' rotation of world X about u, using cos c = n.Z and sin uLength for a
        // unit-length n.
        return (baseX * c) + (Vector3.Cross(u, baseX) * uLength) + (u * (u.X * (1f - c)));
    }

    public static void Axes(EmitterRender mode, in EmitterAxes frame, float rotation,
        bool stuck, Vector3 birthX, Vector3 birthZ, Vector3 direction, bool splat, float cameraUpZ,
        out Vector3 right, out Vector3 up)
    {
        if (mode == EmitterRender.AlignedToParticleDir)
        {
            // The birth axes are used as they are, so the rotation has no effect.
            right = birthX;
            up = birthZ;
            return;
        }

        float c = MathF.Cos(rotation);
        float s = MathF.Sin(rotation);
        // Stuck particles spin about their birth Z, and all others spin within the frame's X–Y
        // plane.
        right = stuck
            ? (birthX * c) + (Vector3.Cross(birthZ, birthX) * s)
            : (frame.X * c) + (frame.Y * s);
        if (mode == EmitterRender.AlignedToWorldZ)
        {
            // Up points along world Z and is flipped when the camera's up vector points downward.
            up = new Vector3(0f, 0f, cameraUpZ < 0f ? -1f : 1f);
            return;
        }

        // Splat quads cross the right edge with the particle's direction instead of the frame's Z.
        up = Vector3.Cross(splat ? direction : frame.Z, right);
    }
}
