using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Exploration fog drawn without the game's <c>blackdot</c> art: a soft round dot made here, tinted
/// with the colour asked for.
/// </summary>
internal sealed class DrawnFog
{
    private readonly GradientTexture2D _dot;

    public DrawnFog()
    {
        // Opaque in the middle, fading to nothing at the edge, so overlapping dots close up.
        var gradient = new Gradient();
        gradient.SetColor(0, Colors.White);
        gradient.SetColor(1, new Color(1f, 1f, 1f, 0f));
        _dot = new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Width = 32,
            Height = 32,
        };
    }

    public void Draw(CanvasItem item, AreaMap area, Vector2 origin, Color color) =>
        MapDrawing.DrawFog(item, area, _dot, origin, color);
}
