/*
 * Forwards each post-opaque compositor callback to an ambient occlusion pass so it captures depth
 * before transparent surfaces draw. The parameterless constructor leaves the pass null, making the
 * callback do nothing.
 */
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Captures the opaque depth before anything transparent is drawn.
/// </summary>
public partial class AmbientOcclusionOpaqueCapture : CompositorEffect
{
    readonly AmbientOcclusionPass _pass;

    public AmbientOcclusionOpaqueCapture() { }

    public AmbientOcclusionOpaqueCapture(AmbientOcclusionPass pass)
    {
        _pass = pass;
        // Running after opaque geometry keeps transparent surfaces out of the captured depth.
        EffectCallbackType = EffectCallbackTypeEnum.PostOpaque;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (effectCallbackType == (int)EffectCallbackTypeEnum.PostOpaque)
        {
            _pass?.CaptureOpaque(renderData);
        }
    }
}
