using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Minimal <see cref="CompositorEffect"/> whose only job is to fire its
/// render callback at the
/// <c>EFFECT_CALLBACK_TYPE_POST_OPAQUE</c> injection point, after the
/// opaque pass has been drawn. The callback hands the frame's render data
/// to its owning <see cref="MotionBlurPass"/>, which captures the opaque
/// depth from it. An instance created without an owner does nothing.
/// </summary>
public partial class MotionBlurDepthCapture : CompositorEffect
{
    private readonly MotionBlurPass _owner;

    /// <summary>
    /// Godot needs a parameterless constructor to create the effect; this instance leaves the owner
    /// null and the callback type at its default, so it never captures depth.
    /// </summary>
    public MotionBlurDepthCapture() { }

    internal MotionBlurDepthCapture(MotionBlurPass owner)
    {
        _owner = owner;
        EffectCallbackType = EffectCallbackTypeEnum.PostOpaque;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // The check guards against calls from any other injection point.
        if (effectCallbackType == (int)EffectCallbackTypeEnum.PostOpaque)
        {
            // The owner may be null here when the parameterless constructor was used.
            _owner?.CaptureOpaqueDepth(renderData);
        }
    }
}
