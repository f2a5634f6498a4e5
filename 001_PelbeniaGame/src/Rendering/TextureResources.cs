using Godot;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// A GPU texture bound to the data it was parsed from, travelling together to every Material
/// that samples it.
/// </summary>
public sealed record GameTexture(
    Texture2D Texture,
    TextureData Data,
    int Rank)
{
    /// <summary>True when the material needs the alpha/masked render path for this texture.</summary>
    public bool HasAlpha => Data.Format is TextureFormat.Rgba8 or TextureFormat.Dxt5;

    /// <summary>
    /// The animation stepping an animated texture on the session's pre-draw clock, null when it is
    /// static. One per cache entry: every material sharing the source shares the one clock.
    /// </summary>
    public TextureAnimation Animation { get; init; }

    /// <summary>
    /// Derived from the TXI on every read, so it always matches Data after a reload.
    /// </summary>
    public TextureWrap Wrap => TextureWraps.FromTxi(Data.Txi);
}

/// <summary>
/// A per-frame sprite pack bound to its TXI's animation keys.
/// </summary>
public sealed record FrameTexture(
    Texture2DArray Texture,
    int Frames,
    float Fps,
    string Blending);

/// <summary>A cube (or fallback 2D) environment texture.</summary>
public sealed record EnvironmentTexture(Texture Texture, bool IsCube);

/// <summary>
/// Animation is null for static bump textures; Txi defaults to null when none was parsed.
/// </summary>
public sealed record BumpTexture(Texture2D Texture, BumpKind Kind, TextureAnimation Animation, TxiFile Txi = null);
