using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Godot;
using Quaternion = System.Numerics.Quaternion;
using Rid = Godot.Rid;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The GPU half of <see cref="DanglyMeshUpdater"/> and the consumer of <see cref="DanglySimulation"/>.
/// </summary>
public partial class DanglyMeshNode : Node
{
    /// <summary>
    /// The simulation owns the vertex positions; both surfaces are filled from its Positions array.
    /// </summary>
    private readonly DanglySimulation _simulation;
    private readonly DanglyStepper _stepper = new();
    private readonly MeshInstance3D _target;
    private readonly Skeleton3D _skeleton;
    private readonly int _bone;
    private readonly bool _room;
    private Surface _draw;
    private Surface? _shadow;
    private readonly MeshInstance3D? _shadowCaster;

    private bool _mainScene;
    private bool _drawDirty;
    private bool _shadowDirty;

    /// <summary>The mesh's AABB grown by its extra cull margin and <see cref="FrustumSlack"/>, held
    /// as a sphere about its centre, so a sphere that contains it contains every vertex the wind can
    /// move.</summary>
    private readonly Godot.Vector3 _boundsCentre;
    private readonly float _boundsRadius;

    /// <summary>Where that sphere was last placed in the world.</summary>
    private Vector3 _worldCentre;
    private float _worldRadius;
    private bool _placed;

    private Vector3 _position;
    private Quaternion _orientation;

    /// <summary>Extra margin on the bounds, so a node whose box just left the frustum still flushes
    /// and a vertex mid-swing is already uploaded when it comes back on screen.</summary>
    private const float FrustumSlack = 1f;
    private bool _targetVisible;
    private bool _casterVisible;
    private int _index = -1;

    public DanglyMeshNode(MdlMesh mesh, MeshInstance3D target, Skeleton3D skeleton, int bone, bool room,
                          MeshInstance3D? shadow)
    {
        Name = "dangly";
        _simulation = new DanglySimulation(mesh.Dangly, mesh.Positions);
        _target = target;
        _skeleton = skeleton;
        _bone = bone;
        _room = room;
        _draw = Surface.Of((ArrayMesh)target.Mesh);
        _shadowCaster = shadow;
        _shadow = shadow is null ? null : Surface.Of((ArrayMesh)shadow.Mesh);

        // Only ever grows the margin, so a larger margin set elsewhere is kept; the wind can push
        // vertices up to 1.75 times the displacement.
        target.ExtraCullMargin = Math.Max(target.ExtraCullMargin, mesh.Dangly.Displacement * 1.75f);
        var box = target.Mesh.GetAabb().Grow(target.ExtraCullMargin + FrustumSlack);
        _boundsCentre = box.Position + box.Size * 0.5f;
        // Half the box diagonal: a 2 by 2 by 2 box gives a radius of about 1.73, enough to hold
        // every corner.
        _boundsRadius = box.Size.Length() * 0.5f;
    }

    internal DanglySimulation Simulation => _simulation;

    /// <summary>Rewrites the draw surface after the target's mesh resource is replaced.</summary>
    public void Rebind()
    {
        _draw = Surface.Of((ArrayMesh)_target.Mesh);
        // Writes straight away, since a new mesh holds none of the simulated positions.
        _draw.Write(_simulation.Positions);
        _drawDirty = false;
    }

    /// <summary>The dangly hung off a mesh instance, or null if nothing was hung.</summary>
    public static DanglyMeshNode? Of(MeshInstance3D instance)
    {
        foreach (var child in instance.GetChildren())
            if (child is DanglyMeshNode node)
                return node;
        return null;
    }

    public override void _EnterTree()
    {
        // Only a node drawn into the window is culled against the main camera; nodes in
        // sub-viewports always upload.
        _mainScene = GetViewport() is Window;
        // The world sphere is stale until the next step, so the first flush after entering skips
        // the frustum test.
        _placed = false;
        // The index is kept so that exit can remove this node in constant time.
        _index = Live.Count;
        Live.Add(this);
        // Entering the tree is what brings up the updater, so one is created by the first node to
        // enter.
        DanglyMeshUpdater.Ensure(this);
        // Visibility is cached here and kept current by the signal, so a flush need not walk the
        // tree.
        _targetVisible = _target.IsVisibleInTree();
        _target.VisibilityChanged += OnTargetVisibility;
        if (_shadowCaster is not null)
        {
            _casterVisible = _shadowCaster.IsVisibleInTree();
            _shadowCaster.VisibilityChanged += OnCasterVisibility;
        }
    }

    private void OnTargetVisibility() => _targetVisible = _target.IsVisibleInTree();
    private void OnCasterVisibility() => _casterVisible = _shadowCaster!.IsVisibleInTree();

    public override void _ExitTree()
    {
        // Swap-remove, and only the node that moved in is repointed.
        var last = Live[^1];
        Live[_index] = last;
        last._index = _index;
        Live.RemoveAt(Live.Count - 1);
        _index = -1;
        _target.VisibilityChanged -= OnTargetVisibility;
        // The caster may already be freed when this node leaves, and a freed object's signal
        // cannot be disconnected.
        if (_shadowCaster is not null && GodotObject.IsInstanceValid(_shadowCaster))
            _shadowCaster.VisibilityChanged -= OnCasterVisibility;
    }

    /// <summary>Steps the simulation by a frame at the mesh's world transform (in the game's space), under the
    /// wind, and marks the surfaces for the next flush when a vertex moved; the bounding sphere follows the mesh.</summary>
    internal void Step(float dt, WindField? wind)
    {
        if (!_target.IsInsideTree())
            return;
        var world = _target.GlobalTransform;
        var game = new Transform3D(GameSpace.RootRotation, Godot.Vector3.Zero).AffineInverse() * world;
        _position = GameSpace.N(game.Origin);
        _orientation = GameSpace.N(game.Basis.GetRotationQuaternion());
        if (_stepper.Advance(_simulation, dt, _position, _orientation, wind))
        {
            _drawDirty = true;
            _shadowDirty = _shadow is not null;
        }
        var scale = world.Basis.Scale;
        _worldCentre = GameSpace.N(world * _boundsCentre);
        _worldRadius = _boundsRadius * Math.Max(scale.X, Math.Max(scale.Y, scale.Z));
        _placed = true;
    }

    /// <summary>Uploads the vertices a changed dirty flag asks for, once the frustum has been
    /// resolved.</summary>
    /// <remarks>A placed node in the main scene whose sphere is outside the frustum is not
    /// uploaded.</remarks>
    internal void Flush(in DanglyFrustum frustum)
    {
        // The flag stays set while the node is off screen, so the upload happens once it comes
        // back into view.
        if (_drawDirty && _targetVisible
            && (!_mainScene || !_placed || frustum.Contains(_worldCentre, _worldRadius)))
        {
            _draw.Write(_simulation.Positions);
            _drawDirty = false;
        }
        // The shadow is drawn from the light, which the camera's frustum says nothing about.
        if (_shadowDirty && _casterVisible)
        {
            // Non-null because _shadowDirty is only meaningful when a shadow caster was given.
            _shadow!.Value.Write(_simulation.Positions);
            _shadowDirty = false;
        }
    }

    internal static readonly List<DanglyMeshNode> Live = [];

    /// <summary>One mesh instance's surface, owning the three things the upload shortcuts on: the
    /// raw vertex bytes, so the fill is one copy; the vertex stride, so interleaved formats land
    /// on real vertices; and the region offset into the vertex buffer.</summary>
    /// <remarks>When the stride is not 12 bytes the other attributes are interleaved with the
    /// positions, so the live surface's vertex data is read back once here and only the positions
    /// are overwritten on each write.</remarks>
    private readonly struct Surface
    {
        private readonly Rid _mesh;
        private readonly int _offset;
        private readonly int _stride;
        private readonly int _count;

        private readonly byte[] _buffer;

        private Surface(Rid mesh, int offset, int stride, int count, byte[] buffer)
        {
            _mesh = mesh;
            _offset = offset;
            _stride = stride;
            _count = count;
            _buffer = buffer;
        }

        public static Surface Of(ArrayMesh mesh)
        {
            var format = mesh.SurfaceGetFormat(0);
            var count = mesh.SurfaceGetArrayLen(0);
            // Compressed attributes do not store positions as three floats, so the 12-byte writes
            // below would corrupt them.
            if ((format & Mesh.ArrayFormat.FlagCompressAttributes) != 0)
                throw new InvalidOperationException("a dangly mesh must keep float positions");
            var offset = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, count, 0);
            var stride = (int)RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)format, count);
            // Positions alone take 12 bytes a vertex, so the buffer is just the packed positions
            // and needs no read-back.
            if (stride == 12)
                return new Surface(mesh.GetRid(), offset, stride, count, new byte[count * 12]);

            // The copy runs from the first position to the end of the last one.
            using var surface = RenderingServer.MeshGetSurface(mesh.GetRid(), 0);
            var data = surface["vertex_data"].AsByteArray();
            return new Surface(mesh.GetRid(), offset, stride, count,
                data[offset..(offset + (count - 1) * stride + 12)]);
        }

        public void Write(Vector3[] positions)
        {
            // If the simulation has fewer vertices than the surface, the rest of the buffer keeps
            // its earlier bytes.
            var n = Math.Min(positions.Length, _count);
            if (_stride == 12)
            {
                var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(positions.AsSpan(0, n));
                bytes.CopyTo(_buffer.AsSpan());
            }
            else
            {
                var span = _buffer.AsSpan();
                // Each write replaces only the first 12 bytes of a vertex, leaving the interleaved
                // attributes after it untouched.
                for (var vertex = 0; vertex < n; vertex++)
                    System.Runtime.InteropServices.MemoryMarshal
                        .Write(span.Slice(vertex * _stride, 12), in positions[vertex]);
            }
            RenderingServer.MeshSurfaceUpdateVertexRegion(_mesh, 0, _offset, _buffer);
        }
    }
}
