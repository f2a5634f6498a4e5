using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>The deposit, drawn once opaque and translucent surfaces have resolved colour and depth.</summary>
public partial class AmbientOcclusionApply : CompositorEffect
{
    readonly AmbientOcclusionPass _pass;

    /// <summary>
    /// Without a pass the effect is inert, since the callback skips a null pass.
    /// </summary>
    public AmbientOcclusionApply() { }

    public AmbientOcclusionApply(AmbientOcclusionPass pass)
    {
        _pass = pass;
        // PostTransparent: after opaque and translucent surfaces, so a transparent surface is occluded by what
        // it passes over.
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Other stages are ignored; the deposit must only run once translucent colour and depth
        // are resolved.
        if (effectCallbackType == (int)EffectCallbackTypeEnum.PostTransparent)
        {
            // The opaque capture must already have run this frame, being registered for the
            // earlier stage.
            _pass?.ApplyAfterGlow(renderData);
        }
    }
}
