/*
 * Godot compositor effect that, after transparent geometry is drawn, hands each frame's render
 * data to a shared ambient occlusion pass, capturing either its mask or its objects according to a
 * flag fixed at construction.
 */
using Godot;

namespace Pelbenia.Game.Rendering;

public partial class AmbientOcclusionMaskCapture : CompositorEffect
{
    private readonly AmbientOcclusionPass _pass;
    private readonly bool _emissive;

    /// <summary>
    /// With this constructor the pass stays null, so every render callback returns without doing
    /// anything.
    /// </summary>
    public AmbientOcclusionMaskCapture()
    {
    }

    public AmbientOcclusionMaskCapture(AmbientOcclusionPass pass, bool emissive)
    {
        _pass = pass;
        _emissive = emissive;
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Skips callbacks from any other stage, and instances with no pass attached.
        if (effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent || _pass == null)
        {
            return;
        }
        // Emissive instances capture the mask; the others capture objects.
        if (_emissive)
        {
            _pass.CaptureMask(renderData);
        }
        else
        {
            _pass.CaptureObjects(renderData);
        }
    }
}
