namespace Pelbenia.Core.Ui;

/// <summary>A focus rectangle: an origin and a size, with its centre.</summary>
public readonly record struct FocusRect(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// For a rectangle at 10 with width 30, the centre is 25.
    /// </summary>
    public float CenterX => X + Width / 2;
    public float CenterY => Y + Height / 2;
}
