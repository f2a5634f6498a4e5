namespace Pelbenia.Core.Game;

/// <summary>An object's personal space, creature personal space, height and camera space, appearance.2da's <c>perspace</c>, <c>creperspace</c>, <c>height</c> and <c>cameraspace</c>.</summary>
public readonly record struct CollisionSize(float PersonalSpace, float CreaturePersonalSpace, float Height, float? CameraSpace)
{
    /// <summary>What a creature's collision is when its row gives none: 0.6, 0.6, 1.0 and 120.0.</summary>
    public static readonly CollisionSize Default = new(0.6f, 0.6f, 1.0f, 120.0f);
}
