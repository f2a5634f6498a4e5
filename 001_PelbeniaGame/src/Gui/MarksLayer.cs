using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The layer over a <see cref="MapCanvas"/> that draws its marks while the canvas has
/// <see cref="MapCanvas.DrawnMarks"/> on, so that they lie above anything drawn on the canvas.
/// </summary>
public partial class MarksLayer : Control
{
    private readonly MapCanvas _canvas;

    public MarksLayer(MapCanvas canvas)
    {
        _canvas = canvas;
    }

    public override void _Draw() => _canvas.DrawMarksOn(this);
}
