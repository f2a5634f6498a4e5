/*
 * Maps the "blending" value of an optional texture info file to a blend mode; a null file or any
 * other value gives Normal.
 */
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Formats.Gui;

public static class GuiBlending
{
    public static GuiBlend FromTxi(TxiFile? txi)
    {
        return txi?.GetString("blending") switch
        {
            "additive" => GuiBlend.Additive,
            "punchthrough" => GuiBlend.Punchthrough,
            _ => GuiBlend.Normal
        };
    }
}
