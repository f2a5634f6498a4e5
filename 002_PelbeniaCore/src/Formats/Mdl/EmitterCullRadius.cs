using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Culling radius an emitter's frustum test uses in place of a per-frame
/// volume, computed once from the emitter's parameters.
/// </summary>
public static class EmitterCullRadius
{
    /// <summary>A conservative bound from the emitter's controllers.</summary>
    /// <param name="wind">Wind strength; its magnitude widens the bound.</param>
    public static float FromParameters(MdlNode node, float wind = 0f)
    {
        // Missing controllers count as zero.
        float V(uint type) => node.GetController((MdlControllerType)type)?.SampleScalar(0f) ?? 0f;

        // These two are divided by 100; the others are used as sampled.
        float ex = V(172) / 100f;
        float ey = V(176) / 100f;

        float xy = MathF.Max(V(144), MathF.Max(V(148), V(232))) / 2f;
        float xz = MathF.Max(V(152), MathF.Max(V(156), V(236))) / 2f;
        // With no value on the second axis, the first is reused.
        if (xz <= 0f)
            xz = xy;
        float life = V(120);
        // Lifetime times (half the gravity drop over that life plus the speed terms and the wind's
        // magnitude).
        float gravity = life * (life * MathF.Abs(V(124) * -9.81f) / 2f + V(168) + V(140) + MathF.Abs(wind));

        // The sum of the reaches, padded by 15%.
        return (MathF.Sqrt(ex * ex + ey * ey) + MathF.Sqrt(xy * xy + xz * xz) + gravity) * 1.15f;
    }

    /// <summary>
    /// The Reference child of a P2P emitter node; null when the node is no
    /// P2P emitter or has no such child.
    /// </summary>
    public static MdlNode P2PTarget(MdlNode node)
    {
        MdlEmitter e = node.Emitter;
        if (e == null || (e.Flags & EmitterFlags.P2P) == 0)
            return null;

        foreach (MdlNode child in node.Children)
            if (child.Is(MdlNodeFlags.Reference))
                return child;
        return null;
    }

    /// <summary>
    /// The radius, or the P2P target's distance from the emitter when there
    /// is one.
    /// </summary>
    public static float WithTarget(MdlNode node, float wind = 0f)
    {
        MdlNode target = P2PTarget(node);
        // The target's position is relative to the emitter, so its length is the distance.
        return target == null ? FromParameters(node, wind) : target.Position.Length();
    }
}
