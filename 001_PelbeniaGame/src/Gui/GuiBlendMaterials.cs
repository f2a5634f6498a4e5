using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The canvas materials behind the <see cref="GuiBlend"/> modes. Kept apart from
/// <see cref="GuiBlendedControl"/> so screens that don't draw .gui art can share them
/// through <see cref="GuiBlendCanvas"/> without deriving from it.
/// </summary>
public static class GuiBlendMaterials
{
    /// <summary>Replaces the source-alpha canvas mode with additive blending for the draws
    /// that follow.</summary>
    public static readonly CanvasItemMaterial Additive = new()
    {
        BlendMode = CanvasItemMaterial.BlendModeEnum.Add,
    };

    static private ShaderMaterial _punchthrough;

    /// <summary>Result-alpha marker. Godot's alpha compositing — source over destination —
    /// does not let a sprite cut the backdrop back out: the destination alpha still survives
    /// where the sprite is opaque. The art tags it instead, and this keeps the marked pixels
    /// without compositing them; unmarked pixels are dropped before the blend to keep.</summary>
    public static ShaderMaterial Punchthrough
    {
        get
        {
            // Built lazily once and shared by every control. The shader is compiled on first use
            // only.
            if (_punchthrough == null)
            {
                _punchthrough      = new ShaderMaterial();
                _punchthrough.Shader = new Shader { Code =
                    "shader_type canvas_item;\r\n" +
                    "render_mode blend_disabled;\r\n" +
                    "void fragment() {\r\n" +
                    "    if (COLOR.a <= 0.35)\r\n" +
                    "        discard;\r\n" +
                    "}" };
            }
            return _punchthrough;
        }
    }

    /// <summary>The canvas material for <paramref name="blend"/>, or null where the
    /// owner's own material is left in place.</summary>
    public static Material For(GuiBlend blend)
        => blend switch
        {
            GuiBlend.Additive      => Additive,
            GuiBlend.Punchthrough  => Punchthrough,
            _                      => null,
        };
}
