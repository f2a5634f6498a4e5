using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Tells whether the game is running on Godot's Compatibility renderer, the OpenGL 3 path Godot falls back to where it
/// cannot create a Vulkan or Direct3D device (Metal on macOS, OpenGL drivers). The Forward+ features (the SMAA
/// compositor effect, SSAO, the full-screen screen-space effects) are Vulkan or Direct3D 12 compute shaders and are
/// unavailable there; everything else is portable.
/// </summary>
public static class RenderPath
{
    /// <summary>
    /// Cached on first read: the rendering method cannot change while the game runs, so the server
    /// is asked once.
    /// </summary>
    private static bool? _compatibility;

    /// <summary>
    /// A missing rendering device also counts as Compatibility, since every option listed below
    /// needs one.
    /// </summary>
    public static bool Compatibility =>
        _compatibility ??= RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility"
            || RenderingServer.GetRenderingDevice() == null;

    /// <summary>True when, on the Compatibility path, this option has no implementation: the SMAA compositor effect,
    /// SSAO, and the full-screen screen-space effects. False (so to be offered) anywhere else.</summary>
    public static bool Unavailable(OptionKey key) =>
        Compatibility && Array.IndexOf(CompatibilityUnavailable, key) >= 0;

    /// <summary>Describes the renderer and its driver.</summary>
    public static string Describe() =>
        RenderingServer.GetCurrentRenderingMethod() + " (" + RenderingServer.GetCurrentRenderingDriverName() + ")"
        + (Compatibility ? ": Compatibility path (no compositor effects, a small instance uniform buffer)" : "");

    /// <summary>
    /// A linear search is enough for a list of seven keys that is read only when options are
    /// offered.
    /// </summary>
    private static readonly OptionKey[] CompatibilityUnavailable =
        [OptionsSchema.Smaa, OptionsSchema.Ssao, OptionsSchema.ForceSpeed, OptionsSchema.Water,
            OptionsSchema.Weather, OptionsSchema.FireEffects, OptionsSchema.Haze];
}
