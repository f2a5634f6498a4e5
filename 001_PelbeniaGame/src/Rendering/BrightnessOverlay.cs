/*
 * Applies display gamma to the finished frame: `_Ready` builds a hidden full-screen rect on a high
 * canvas layer, whose shader raises each screen pixel to a gamma power. `Apply` then sets that
 * gamma from a brightness level and shows the rect only when the curve changes the image.
 */
using Pelbenia.Core.Game;
using Godot;
using Godot.Bridge;

namespace Pelbenia.Game.Rendering;

/// <summary>Full-screen display gamma: one ColorRect whose canvas_item shader reads the finished backbuffer
/// (hint_screen_texture) and writes color^gamma. Screen-space, so everything drawn below it takes it.</summary>
public partial class BrightnessOverlay : CanvasLayer
{
    private const string ShaderCode = """
        shader_type canvas_item;
        uniform sampler2D screen_tex : hint_screen_texture, filter_nearest;
        uniform float gamma = 1.0;
        void fragment() {
            vec3 c = texture(screen_tex, SCREEN_UV).rgb;
            COLOR = vec4(pow(max(c, vec3(0.0)), vec3(gamma)), 1.0);
        }
        """;

    private ShaderMaterial _material = null!;
    private ColorRect _rect = null!;

    public override void _Ready()
    {
        // The high layer number draws this above lower layers, so their output is already in the
        // screen texture.
        Layer = 128;
        ProcessMode = ProcessModeEnum.Always;
        _material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        _rect = new ColorRect
        {
            Name = "Brightness",
            Material = _material,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        _rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_rect);
    }

    public void Apply(int brightness)
    {
        // `_rect` stays null until `_Ready` runs, so a call made before then is dropped rather
        // than throwing.
        if (_rect is null)
        {
            return;
        }

        _material.SetShaderParameter("gamma", BrightnessCurve.Gamma(brightness));
        // At an identity curve the rect is hidden, which skips the full-screen pass entirely.
        _rect.Visible = !BrightnessCurve.IsIdentity(brightness);
    }
}
