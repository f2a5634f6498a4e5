using System.Collections.Generic;
using Godot;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

/// <summary>
/// Hides a figure's head and head item from the free-look camera while they keep casting shadows.
///
/// The hidden state stays put while the head and head item are unchanged, and is restored before a
/// different head is hidden. Restoring only puts back what is still hidden as it was left.
/// </summary>
internal sealed class FreeLookHead
{
    Node3D _head;
    Node3D _headItem;
    readonly List<(GeometryInstance3D Geometry, GeometryInstance3D.ShadowCastingSetting Shadows, uint Layers)> _changed = new();

    /// <summary>Number of geometry instances currently hidden.</summary>
    public int HiddenCount => _changed.Count;

    /// <summary>Hide the creature's head and head item, unless they are the ones already hidden.</summary>
    public void Hide(Creature creature)
    {
        AnimatedModel head = creature.Head;
        Node3D headItem = creature.HeadItem?.Root;
        // This runs every frame, so the tree is only walked again when the head or head item
        // changes.
        if (head == _head && headItem == _headItem)
            return;

        // Undo the previous head's hiding before recording a new one.
        Restore();
        _head = head;
        _headItem = headItem;

        if (head != null && GodotObject.IsInstanceValid(head))
            HideTree(head);
        // Skip a head item under the head, because the head walk already reached it.
        if (headItem != null && GodotObject.IsInstanceValid(headItem) && (head == null || !head.IsAncestorOf(headItem)))
            HideTree(headItem);
    }

    /// <summary>Restore everything hidden so the camera leaves the body visible (and its shadows correct).</summary>
    public void Restore()
    {
        foreach ((GeometryInstance3D geometry, GeometryInstance3D.ShadowCastingSetting shadows, uint layers) in _changed)
        {
            if (!GodotObject.IsInstanceValid(geometry))
                continue;
            // Only undo our own hiding, and only what is still hidden.
            if (shadows != GeometryInstance3D.ShadowCastingSetting.Off)
            {
                if (geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                    geometry.CastShadow = shadows;
            }
            else if (geometry.Layers == 0)
                geometry.Layers = layers;
        }
        _changed.Clear();
        _head = null;
        _headItem = null;
    }

    /// <summary>
    /// Kept as a field so repeated walks reuse the same stack.
    /// </summary>
    readonly Stack<Node> _walk = new();

    // Iterative rather than recursive.
    void HideTree(Node root)
    {
        _walk.Clear();
        _walk.Push(root);
        while (_walk.Count > 0)
        {
            Node node = _walk.Pop();
            if (node is GeometryInstance3D geometry)
            {
                GeometryInstance3D.ShadowCastingSetting shadows = geometry.CastShadow;
                // Geometry that is already ShadowsOnly, or shadowless with zero layers, is already
                // invisible and is not recorded. Shadowless geometry has no shadow to keep, so it
                // is hidden by clearing its render layers instead.
                if (shadows != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                {
                    if (shadows != GeometryInstance3D.ShadowCastingSetting.Off)
                    {
                        _changed.Add((geometry, shadows, geometry.Layers));
                        geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
                    }
                    else if (geometry.Layers != 0)
                    {
                        _changed.Add((geometry, shadows, geometry.Layers));
                        geometry.Layers = 0;
                    }
                }
            }

            int nodeCount = node.GetChildCount();
            for (int i = 0; i < nodeCount; i++)
                _walk.Push(node.GetChild(i));
        }
    }
}
