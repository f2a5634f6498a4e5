using System;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The model a floor item shows under, with the two baseitems columns that shape how
/// it's placed.</summary>
/// <param name="Model">The model's ResRef.</param>
/// <param name="RotateOnGround">baseitems <c>rotateonground</c>: 0 lies flat, 1 and 2 stand up two ways</param>
/// <param name="PartEnvMap">baseitems <c>partenvmap</c>: whether the model uses an environment map.</param>
public sealed record FloorItemLook(string Model, int RotateOnGround, bool PartEnvMap);

/// <summary>
/// Items in the world: placing one on the ground, and the model, position and rotation it's
/// drawn with there.
/// </summary>
public static class FloorItems
{
    /// <summary>How far above the walkmesh an item rests.</summary>
    public const float FloorOffset = 0.1f;

    /// <summary>
    /// Puts a new item from a template on the ground in the current area and raises its spawn.
    /// Returns null for an unknown template or no area to stand it in.</summary>
    public static ItemObject? Create(GameWorld world, string templateResRef, Vector3 position, float facing)
    {
        var area = world.Area;
        // The area is checked first, so no item is created when there's nowhere to put it.
        if (area is null || ItemRules.Create(world, templateResRef, 0, null) is not { } item)
            return null;
        PutDown(item, area.Id, position, facing);
        // Spawn is raised only here; items loaded from a GIT don't raise it.
        world.RaiseSpawned(item);
        return item;
    }

    /// <summary>Puts an item from an area's GIT on the ground: from the saved instance for a
    /// saved game, else from its template. Returns null when neither yields an item.</summary>
    internal static ItemObject? FromGit(GameWorld world, GitObject instance, bool saved, uint areaId)
    {
        var item = saved
            ? ItemRules.FromInstance(world, instance.Data, instance.TemplateResRef)
            : ItemRules.Create(world, instance.TemplateResRef, 0, null);
        if (item is null)
            return null;
        PutDown(item, areaId, instance.Position, instance.Facing);
        return item;
    }

    /// <summary>Places an item nobody possesses on the floor of an area.</summary>
    private static void PutDown(ItemObject item, uint areaId, Vector3 position, float facing)
    {
        // 0x7F000000 is the possessor value PutDown requires; an item with any other possessor
        // throws instead of being placed.
        if (item.Possessor != GameWorld.Invalid)
            throw new InvalidOperationException($"{item} has a possessor and can't lie on the floor");
        item.Position = position;
        item.Facing = facing;
        item.AreaId = areaId;
        item.OnFloor = true;
    }

    /// <summary>The floor model an item shows under right now, or null when its baseitems row
    /// names none.</summary>
    public static FloorItemLook? Look(GameData data, ItemObject item)
    {
        string? model = ItemRules.ClientModel(data, item.BaseItem, item.ModelVariation, false);
        if (model is null)
            return null;
        var baseitems = data.Get2DA("baseitems");
        int row = item.BaseItem;
        return new FloorItemLook(
            model,
            baseitems.GetInt(row, "rotateonground") ?? 0,
            (baseitems.GetInt(row, "partenvmap") ?? 0) != 0);
    }

    /// <summary>Where the model is drawn: the item's point on the walkmesh plus
    /// <see cref="FloorOffset"/>.</summary>
    public static Vector3 ModelPosition(GameWorld world, ItemObject item)
    {
        var position = item.Position;
        // X and Y are kept; Z is the floor height near the stored Z, raised by FloorOffset, e.g.
        // floor 2.0 gives 2.1.
        position.Z = world.FloorHeight(new(item.Position.X, item.Position.Y), item.Position.Z) + FloorOffset;
        return position;
    }

    /// <summary>The model's rotation: its facing, then a quarter turn about Y or X when
    /// <paramref name="rotateOnGround"/> is 1 or 2.</summary>
    public static Quaternion ModelRotation(float facing, int rotateOnGround)
    {
        var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, facing);
        return rotateOnGround switch
        {
            1 => Quaternion.Multiply(rotation, Quaternion.CreateFromAxisAngle(Vector3.UnitY, float.Pi / 2)),
            2 => Quaternion.Multiply(rotation, Quaternion.CreateFromAxisAngle(Vector3.UnitX, float.Pi / 2)),
            _ => rotation,
        };
    }
}
