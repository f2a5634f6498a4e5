using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// A sound played at a point in the world: the resref, the loaded sound, the position and group, the object that sounded
/// it, whether it plays in 2D, and the event hook that named it.
public readonly record struct SoundAtPosition(string ResRef, SoundFile Sound, Vector3 Position, SoundGroup Group, GameObject? Source, bool TwoD = false, string? Hook = null);
/// Sound rows and positions for doors and placeables.
public static class ObjectSoundRules
{
    /// A door's sound plays this many meters above its position.
    public const float DoorSoundHeight = 1.5f;

    /// A door template's soundapptype row: the generic door's for appearance 0, else the door type's.
    public static int? DoorRow(GameData data, Game.DoorTemplate template)
        => template.Appearance == 0
            ? data.Get2DA("genericdoors").GetInt(template.GenericType, "soundapptype")
            : data.Get2DA("doortypes").GetInt(template.Appearance, "soundapptype");

    /// A placeable template's soundapptype row.
    public static int? PlaceableRow(GameData data, Game.PlaceableTemplate template)
        => data.Get2DA("placeables").GetInt(template.Appearance, "soundapptype");

    /// An object's soundapptype row, or null when it is neither a door nor a placeable.
    public static int? Row(GameData data, GameObject obj) => obj switch
    {
        DoorObject door => DoorRow(data, door.Template),
        PlaceableObject placeable => PlaceableRow(data, placeable.Template),
        _ => null,
    };

    /// The resref in a column of the placeableobjsnds row; null when there is no row.
    public static string? Sound(GameData data, int? row, string column)
        => row is not { } r ? null
            : data.Get2DA("placeableobjsnds").GetString(r, column);

    /// The sound column for a transition: 306 destroyed, 314 and 315 used; null for the rest.
    public static string? TransitionColumn(int row) => row switch
    {
        306 => "destroyed",
        314 or 315 => "used",
        _ => null,
    };

    /// <summary>
    /// Doors sound 1.5 m above their position; placeables sound at their position.
    /// </summary>
    public static Vector3 SoundPosition(GameObject obj) => obj is DoorObject
        ? obj.Position + new Vector3(0f, 0f, DoorSoundHeight)
        : obj.Position;
}
