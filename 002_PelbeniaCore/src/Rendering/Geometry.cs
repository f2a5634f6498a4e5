namespace Pelbenia.Core.Rendering;

/// <summary>Angle units shared by the placement code.</summary>
public static class Geometry
{
    /// <summary>Radians in one degree.</summary>
    public const float Deg2Rad = MathF.PI / 180f;
}
