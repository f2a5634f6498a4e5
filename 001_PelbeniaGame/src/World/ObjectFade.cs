using System;
using System.Collections.Generic;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>A visual's fade-out, driven off the world clock each rendered frame,
/// after an optional delay. Child of the visual it fades; when the fade is done
/// it hides the visual, frees it if asked to, and frees itself.</summary>
public partial class ObjectFade : Node
{
    private readonly Node3D _visual;
    private readonly GameWorld _world;
    private readonly double _start;
    private readonly float _delay;
    private readonly float _duration;
    private readonly bool _freeWhenDone;
    private readonly List<FadeMesh> _meshes = new();

    /// <summary>
    /// The parameterless form exists for Godot's own construction; with no world, the first
    /// _Process frees the node.
    /// </summary>
    public ObjectFade() : this(null!, null!, 0f, false) { }

    public ObjectFade(Node3D visual, GameWorld world, float duration, bool freeWhenDone = false, float delay = 0f)
    {
        _visual = visual;
        _world = world;
        _duration = duration;
        _delay = Math.Max(0f, delay);
        _freeWhenDone = freeWhenDone;
        if (world == null || visual == null)
            return;
        // Start time and delay are in world time, so the fade follows the world clock and not
        // frame delta.
        _start = world.Time;
        Name = "Fade";
        // Meshes are collected once here, so geometry added to the visual afterwards is not faded.
        CollectMeshes(visual);
    }

    /// <summary>Gathers every geometry node below the visual, each with the way
    /// its alpha is written (see <see cref="FadeMesh"/>).</summary>
    private void CollectMeshes(Node node)
    {
        int count = node.GetChildCount();
        for (int i = 0; i < count; i++)
        {
            Node child = node.GetChild(i);
            if (child is GeometryInstance3D geom)
                _meshes.Add(FadeMesh.Of(geom));
            CollectMeshes(child);
        }
    }

    public override void _Process(double delta)
    {
        if (_world == null || !GodotObject.IsInstanceValid(_visual))
        {
            QueueFree();
            return;
        }
        double elapsed = _world.Time - _start - _delay;
        if (elapsed <= 0)
            return;
        // A zero or negative duration finishes on the first frame past the delay.
        float t = _duration > 0 ? (float)Math.Clamp(elapsed / _duration, 0, 1) : 1f;
        if (t >= 1f)
        {
            // At completion the visual is hidden, not left at full transparency; meshes never get
            // a final t=1 write.
            _visual.Visible = false;
            if (_freeWhenDone)
                _visual.QueueFree();
            QueueFree();
            return;
        }
        foreach (FadeMesh mesh in _meshes)
            mesh.Set(t);
    }
}

/// <summary>How a mesh's alpha is written: emitter nodes through their
/// <see cref="EmitterNode.FadeAlpha"/>, meshes whose material fades through
/// <c>AnimAlpha</c> through that instance uniform, scaled down from its value
/// at the start, and everything else through the mesh transparency.</summary>
internal readonly struct FadeMesh
{
    private readonly GeometryInstance3D _mesh;
    private readonly bool _viaAnimAlpha;
    private readonly float _startAlpha;

    private FadeMesh(GeometryInstance3D mesh, bool viaAnimAlpha, float startAlpha)
    {
        _mesh = mesh;
        _viaAnimAlpha = viaAnimAlpha;
        _startAlpha = startAlpha;
    }

    public static FadeMesh Of(GeometryInstance3D mesh)
    {
        if (mesh is not EmitterNode && mesh is MeshInstance3D mi
            && MaterialFactory.FadesThroughAnimAlpha(mi.MaterialOverride ?? mi.GetActiveMaterial(0)))
        {
            Variant current = InstanceUniforms.Get(mesh, MaterialFactory.AnimAlphaParam);
            // The fade scales the current AnimAlpha value; when no instance uniform is set yet, 1
            // is assumed.
            return new FadeMesh(mesh, true, current.VariantType == Variant.Type.Nil ? 1f : current.AsSingle());
        }
        return new FadeMesh(mesh, false, 1f);
    }

    public void Set(float t)
    {
        if (!GodotObject.IsInstanceValid(_mesh))
            return;
        if (_mesh is EmitterNode emitter)
            emitter.FadeAlpha = 1f - t;
        else if (_viaAnimAlpha)
            InstanceUniforms.Set(_mesh, MaterialFactory.AnimAlphaParam, _startAlpha * (1f - t));
        else
            _mesh.Transparency = t;
    }
}
