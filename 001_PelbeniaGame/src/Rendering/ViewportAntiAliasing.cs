using Pelbenia.Core.Lighting;
using System;
using Godot;

namespace Pelbenia.Game.Rendering;

public static class ViewportAntiAliasing
{
    /// <summary>Menu sample units → Godot MSAA level; the value is normalized.</summary>
    public static Viewport.Msaa ToGodot(int samples) =>
        AntiAliasing.MsaaSamples(samples) switch
        {
            2 => Viewport.Msaa.Msaa2X,
            4 => Viewport.Msaa.Msaa4X,
            8 => Viewport.Msaa.Msaa8X,
            _ => Viewport.Msaa.Disabled,
        };

    /// <summary>Applies the current settings to a viewport (Main, the effects' SubViewports).</summary>
    public static void Apply(Viewport viewport) => Apply(viewport, Current);

    /// <summary>The anisotropy level as an index 0–4 (off/2x/4x/8x/16x); clamped when applied.</summary>
    public static int AnisotropyLevel { get; set; } = 0;

    public static void Apply(Viewport viewport, AntiAliasing settings)
    {
        var comp = RenderPath.Compatibility;
        // Only offscreen effect viewports lose multisampling here; the main viewport still follows
        // the menu.
        viewport.Msaa3D = comp && viewport is SubViewport
            // No MSAA on SubViewports in the Compatibility path —
            // the main viewport keeps its value from the menu.
            ? Viewport.Msaa.Disabled
            : ToGodot(settings.Samples);
        // Out-of-range levels are clamped to the enum's range, so a stored 7 becomes 16x and a
        // negative value turns filtering off.
        viewport.AnisotropicFilteringLevel = (Viewport.AnisotropicFiltering)System.Math.Clamp(AnisotropyLevel, 0, (int)Viewport.AnisotropicFiltering.Anisotropy16X);
        // Edge smoothing is off on every viewport under the compatibility path, including the main
        // one, even when the settings ask for SMAA.
        viewport.ScreenSpaceAA = settings.Smaa && !comp ? Viewport.ScreenSpaceAAEnum.Smaa : Viewport.ScreenSpaceAAEnum.Disabled;
    }

    /// <summary>
    /// The default means no multisampling and no SMAA until settings are assigned.
    /// </summary>
    public static AntiAliasing Current { get; set; } = new(0, false);
}
