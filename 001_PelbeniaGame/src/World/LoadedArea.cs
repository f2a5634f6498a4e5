using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Bif;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Key;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>A loaded area plus the Godot scene content built from it.</summary>
public sealed record LoadedArea(
    Node3D Root,
    Node3D WalkmeshDebug,
    Pelbenia.Core.Formats.Walkmesh.AreaWalkmesh? Walkmesh,
    global::Pelbenia.Core.World.GameWorld World,
    ModuleInfo Module,
    AreaInfo Area,
    GitFile Git,
    IReadOnlyList<Door> Doors,
    IReadOnlyList<Interactable> Interactables,
    IReadOnlyDictionary<ulong, global::Pelbenia.Core.World.GameObject> ObjectsByCollider,
    IReadOnlyList<PickBody> PickBodies,
    IReadOnlyList<CreatureView> Creatures,
    string ModuleName,
    string AreaName,
    int RoomCount,
    int ObjectCount,
    AreaLoader Loader,
    Pelbenia.Game.Rendering.SceneLighting Lighting,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Which room a pick landed in — finds the floor body hit under a moving actor (see <see
    /// cref="PickBodies"/>'s floor entries). Empty when the area has no loadable geometry.</summary>
    public RoomPickGeometry RoomPick { get; init; } = RoomPickGeometry.Empty;

    /// <summary>The module's terrain ground plane, or null for cave / underwater modules with no terrain.</summary>
    public GroundSurface? Ground { get; init; }

    /// <summary>The area's decorative grass, or null when the area places none.</summary>
    public GrassField? Grass { get; init; }

    /// <summary>Room visibility — a room's container is hidden when its portal-visibility cannot contain
    /// the camera. Empty (nothing culled) when the area has no loadable geometry.</summary>
    public RoomVisibility Visibility { get; init; } =
        new(Array.Empty<string>(), Array.Empty<(System.Numerics.Vector3, System.Numerics.Vector3)?>(), null);

    /// <summary>Per-room container nodes, index-aligned with <see cref="Visibility"/>'s rooms.</summary>
    public IReadOnlyList<Node3D> RoomNodes { get; init; } = Array.Empty<Node3D>();

    /// <summary>Placeable / prefab-copy roots — not <see cref="RoomNodes"/>, so they are never culled.</summary>
    public IReadOnlyList<Node3D> FurnitureRoots { get; init; } = Array.Empty<Node3D>();

    /// <summary>Maze-mode dart + maze render, or null outside maze mode.</summary>
    public MiniGameView? MiniGame { get; init; }

    /// <summary>The module lightmap array + probe grid, for dynamic actors (see <see cref="Pelbenia.Game.Rendering.LightFieldView"/>).</summary>
    public Pelbenia.Game.Rendering.LightFieldView? LightField { get; init; }
}
