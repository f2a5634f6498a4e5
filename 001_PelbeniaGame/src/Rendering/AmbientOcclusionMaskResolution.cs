namespace Pelbenia.Game.Rendering;

/// <summary>The resolution the ambient occlusion's mask views render at (view.aomask).</summary>
public enum AmbientOcclusionMaskResolution
{
    /// <summary>Both masks at the window's size.</summary>
    Full,
    /// <summary>Both masks at half each way.</summary>
    Half,
    /// <summary>Both masks at half, each pixel read from the one texel it falls in.</summary>
    HalfNearest,
    /// <summary>The object mask at half, the light-source mask at the window's size.</summary>
    HalfObjects,
}
