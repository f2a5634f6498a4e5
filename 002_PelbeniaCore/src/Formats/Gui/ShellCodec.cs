using System.Numerics;

namespace Pelbenia.Core.Formats.Gui;

public enum GuiBlend
{
    Normal,
    Additive,
    Punchthrough
}

/// <summary>
/// Border art of a control: corner, edge and fill textures, the fill style,
/// the border's dimension and inner offset, its colour and whether it pulses.
/// </summary>
public sealed record GuiBorder(
    string Corner,
    string Edge,
    string Fill,
    int FillStyle,
    int Dimension,
    int InnerOffset,
    Vector3 Color,
    bool Pulsing)
{
    /// <summary>
    /// An empty string counts as no texture; any one texture name is enough.
    /// </summary>
    public bool HasTextures => Corner.Length > 0 || Edge.Length > 0 || Fill.Length > 0;
}
