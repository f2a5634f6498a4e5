using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Renders a SubViewport's first frame by hand. A viewport that nothing on screen draws yet can
/// stay blank until some later event forces a redraw, so it starts at Always and goes back to
/// WhenVisible once a frame has been drawn — unless its mode was changed in the meantime.
/// </summary>
public static class SubViewportFirstFrame
{
    public static void Render(SubViewport viewport)
    {
        // Always forces a render even while nothing on screen samples the viewport.
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        // OneShot disconnects after the first post-draw, so at most one frame runs at Always.
        RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw,
            Callable.From(() =>
            {
                // Only Always is reset: a mode someone changed in the meantime stays, and a freed
                // viewport is skipped.
                if (GodotObject.IsInstanceValid(viewport) &&
                    viewport.RenderTargetUpdateMode == SubViewport.UpdateMode.Always)
                    viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible;
            }), (uint)GodotObject.ConnectFlags.OneShot);
    }
}
