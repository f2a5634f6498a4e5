namespace Pelbenia.Core.Game;

/// <summary>
/// Radii and height used for collision tests when placing a creature in the world.
/// </summary>
public readonly record struct CollisionSize(float PersonalSpace, float CreaturePersonalSpace, float Height,
    float? CameraSpaceCell = null)
{
    /// <summary>Camera space value, falling back to the creature personal space when none is set.</summary>
    public float CameraSpace => CameraSpaceCell ?? CreaturePersonalSpace;

    /// <summary>Baseline used when no specific size is known.</summary>
    public static readonly CollisionSize Default = new(PersonalSpace: 0.6f, CreaturePersonalSpace: 0.6f, Height: 1f);
}
