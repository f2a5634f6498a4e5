using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// The wrap mode of a texture's U and V axes: repeat by default, with a flag per clamped axis.
/// </summary>
public enum TextureWrap
{
    Repeat = 0,
    ClampU = 1,
    ClampV = 2,
    Clamp = 3,
}

public static class TextureWraps
{
    /// <summary>Slack for authored boundary pixels just outside 0/1 in UV range tests.</summary>
    public const float UvRangeTolerance = 0.001f;

    /// <summary>
    /// The TXI clamp value: 0x1 clamps U, 0x2 clamps V; no value repeats.
    /// </summary>
    public static TextureWrap FromTxi(TxiFile? txi)
    {
        // Only the low two bits are kept, so any clamp value maps onto one of the four wrap modes.
        return (TextureWrap)((txi?.GetInt("clamp") ?? 0) & 3);
    }

    /// <summary>
    /// An axis is flagged clampable when every UV's component on it lies in [0, 1] (within
    /// <see cref="UvRangeTolerance"/>). An empty set repeats.
    /// </summary>
    public static TextureWrap ForUvRange(ReadOnlySpan<Vector2> uv)
    {
        if (uv.IsEmpty) return TextureWrap.Repeat;
        bool u = true, v = true;
        foreach (var pair in uv)
        {
            u &= pair.X >= -UvRangeTolerance && pair.X <= 1 + UvRangeTolerance;
            v &= pair.Y >= -UvRangeTolerance && pair.Y <= 1 + UvRangeTolerance;
            // Once both axes have failed no later UV can change the result.
            if (!u && !v) break;
        }
        // Both axes passing combine to Clamp (3).
        return (u ? TextureWrap.ClampU : TextureWrap.Repeat) | (v ? TextureWrap.ClampV : TextureWrap.Repeat);
    }
}
