using System.Collections.Generic;
using Pelbenia.Core.Formats.Textures;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Control node which tiles an animated filling static/noise texture inside of it.
/// </summary>
public partial class ComputerStaticFill : Control
{
    /// <summary>
    /// Gets the animation cycle describing how the static changes over time.
    /// </summary>
    public FixedRateCycle? Cycle { get; set; }

    /// <summary>
    /// Gets the set of frames to animate between.
    /// </summary>
    public Texture2D[] Frames { get; set; } = [];

    /// <summary>
    /// Gets the parent label node which determines the border style/configuration.
    /// </summary>
    public GuiControlNode? Label { get; set; }

    /// <inheritdoc />
    public override void _Draw()
    {
        // An empty frame set draws nothing, which also keeps the modulo below from dividing by
        // zero.
        if (Frames.Length == 0)
        {
            return;
        }

        // The modulo keeps any frame count from the cycle inside the array, so a cycle longer than
        // the frame set wraps around; with no cycle the first frame is shown.
        var texture = Frames[(Cycle?.Frame ?? 0) % Frames.Length];
        var textureSize = texture.GetSize();
        GuiControlNode.FillRects(textureSize, Label?.Definition.Border?.FillStyle ?? 0, new Rect2(Vector2.Zero, Size), Label?.Scale ?? 1, _pieces);
        foreach (var piece in _pieces)
        {
            DrawTextureRect(texture, piece, false);
        }
        // The list is reused across draws to avoid allocating, so it must be emptied or the next
        // draw would repeat stale rectangles.
        _pieces.Clear();
    }

    private readonly List<Rect2> _pieces = [];
}
