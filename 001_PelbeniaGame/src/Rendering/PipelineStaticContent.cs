using System;
using System.Collections.Generic;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Which instances of an area's furniture its warm-up put on screen, and what materials were on
/// each of their surfaces then. An instance whose surfaces still carry those materials counts as
/// static.
/// </summary>
public static class PipelineStaticContent
{
    /// <summary>Instance id → the surface materials it showed when noted, plus its overlay's id in the trailing slot. <see cref="Clear"/>ed when the area is left.</summary>
    private static readonly Dictionary<ulong, ulong[]> Noted = [];

    /// <summary>Entries held.</summary>
    public static int Count => Noted.Count;

    /// <summary>
    /// Notes the materials of every geometry instance under the area's furniture roots, replacing
    /// whatever was noted before.
    /// </summary>
    public static void NoteLoaded(LoadedArea area)
    {
        // Clearing first means instances from a previous area cannot match reused instance ids.
        Noted.Clear();
        foreach (Node3D furniture in area.FurnitureRoots)
            if (GodotObject.IsInstanceValid(furniture))
                NoteUnder(furniture);
    }

    /// <summary>Forgets every entry; instance ids of a freed area may be reused.</summary>
    public static void Clear() => Noted.Clear();

    private static void NoteUnder(Node node)
    {
        if (node is GeometryInstance3D instance)
        {
            // A null result means there is no mesh, and such an instance is never noted, so
            // IsStatic falls through to the name and ancestor checks.
            ulong[]? materials = Materials(instance);
            if (materials is not null)
                Noted[instance.GetInstanceId()] = materials;
        }
        for (int child = node.GetChildCount(), index = 0; index < child; index++)
            NoteUnder(node.GetChild(index));
    }

    /// <summary>
    /// The surface materials' ids — the overlay's after them (zero where there is none).
    /// <c>null</c> where there is no mesh.
    /// </summary>
    private static ulong[]? Materials(GeometryInstance3D instance)
    {
        Mesh? mesh = instance switch
        {
            MeshInstance3D m => m.Mesh,
            MultiMeshInstance3D multiMesh => multiMesh.Multimesh?.Mesh,
            _ => null,
        };
        if (mesh is null)
            return null;
        int surfaces = mesh.GetSurfaceCount();
        // The trailing slot holds the overlay, so an overlay change also breaks the match.
        ulong[] materials = new ulong[surfaces + 1];
        for (int index = 0; index < surfaces; index++)
        {
            // A multimesh instance has no per-surface override, so the instance override comes
            // first and otherwise the mesh's own surface material is used.
            Material? material = instance is MeshInstance3D meshInstance
                ? meshInstance.GetActiveMaterial(index)
                : instance.MaterialOverride ?? mesh.SurfaceGetMaterial(index);
            materials[index] = material is null ? 0 : material.GetInstanceId();
        }
        materials[surfaces] = instance.MaterialOverlay is { } overlay ? overlay.GetInstanceId() : 0;
        return materials;
    }

    /// <summary>Whether <paramref name="instance"/> still shows what it showed when noted; a "WaterUnderside" child goes by its parent, and anything under a <see cref="GrassView"/> is static.</summary>
    public static bool IsStatic(GeometryInstance3D instance)
    {
        if (Noted.TryGetValue(instance.GetInstanceId(), out ulong[]? noted))
        {
            ulong[]? current = Materials(instance);
            // Any change in surface count, surface material or overlay makes the sequences differ,
            // and the instance is no longer static.
            return current is not null && current.AsSpan().SequenceEqual(noted);
        }
        // A child the warm-up never saw shares its parent instance's surfaces.
        if (instance.Name == "WaterUnderside")
            return instance.GetParent() is GeometryInstance3D above && IsStatic(above);
        // Grass patches are built at warm-up without being noted, so any descendant of a GrassView
        // is treated as static.
        for (Node? node = instance.GetParent(); node is not null; node = node.GetParent())
            if (node is GrassView)
                return true;
        return false;
    }
}
