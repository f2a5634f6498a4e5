using Pelbenia.Core.Game;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The graphics settings that make a frame's GPU work data-dependent.
/// </summary>
/// <param name="FrameBuffer">
/// Whether the frame buffer's bright part is read back and blurred into the
/// renderer's glow. Off is one fixed full-scene pass fewer.
/// </param>
/// <param name="Shadows">
/// Whether the spotlight shadow maps are rendered at all.
/// </param>
/// <param name="SoftShadows">
/// The spotlight shadow maps' soft filtering, off to the map's single
/// hardware depth compare.
/// </param>
public sealed record GraphicsOptions(bool FrameBuffer = true, bool Shadows = true, bool SoftShadows = true)
{
    /// <summary>Loads the glow, shadow and soft shadow toggles from <paramref name="options"/>.</summary>
    public static GraphicsOptions Load(GameOptions options) =>
        new(options.Graphics.FrameBuffer, options.Graphics.Shadows, options.Graphics.SoftShadows);
}
