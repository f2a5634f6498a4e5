namespace Pelbenia.Core.Game;

/// <summary>
/// A rectangle on screen.
/// </summary>
public readonly record struct ScreenRect(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// The bottom edge.
    /// </summary>
    public float Bottom => Y + Height;

    /// <summary>
    /// The right edge.
    /// </summary>
    public float Right => X + Width;
}
