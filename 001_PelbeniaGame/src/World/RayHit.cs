using System;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// The nearest hit of a ray: the hit point, the object it hit, that object's instance id and
/// its rid.
/// </summary>
public readonly record struct RayHit(Vector3 Position, GodotObject Collider, ulong ColliderId, Rid Rid);

/// <summary>
/// One reusable <see cref="RayCast3D"/> per caller: aims the node, forces the query, reads the
/// collider. When no node can be hosted, the space's own query is used instead.
/// </summary>
public sealed class RayCaster
{
    /// <summary>
    /// The rids are kept apart from the node so they can be applied again to a new node or to the
    /// fallback query.
    /// </summary>
    private readonly System.Collections.Generic.List<Rid> _excluded = [];
    private RayCast3D? _node;
    private PhysicsRayQueryParameters3D? _query;
    private Godot.Collections.Array<Rid>? _fallbackExclude;

    /// <summary>Clears the excluded rids. Returns itself for chaining.</summary>
    public RayCaster Reset()
    {
        if (_excluded.Count > 0)
        {
            _excluded.Clear();
            // The node's exceptions are cleared together with the list so the two stay the same.
            if (_node is not null && GodotObject.IsInstanceValid(_node))
            {
                _node.ClearExceptions();
            }
        }
        return this;
    }

    /// <summary>Adds a rid to the cast's exclusion list.</summary>
    public void Exclude(Rid rid)
    {
        _excluded.Add(rid);
        if (_node is not null && GodotObject.IsInstanceValid(_node))
        {
            _node.AddExceptionRid(rid);
        }
    }

    /// <summary>Casts the ray: the nearest hit under <paramref name="mask"/> with every
    /// excluded rid left out; no hit when the query finds no collider. When the node cannot be
    /// hosted, falls back on the space's own query.</summary>
    public RayHit? Cast(Node3D host, Vector3 from, Vector3 to, uint mask)
    {
        var caster = Node(host);
        if (caster is null)
        {
            // null: no node could be hosted under the host
            return host.GetWorld3D() is { } world ? FallbackCast(world.DirectSpaceState, from, to, mask) : null;
        }
        caster.Position = from;
        // TargetPosition is relative to the node, and TopLevel makes Position global, so the ray
        // runs from `from` to `to`.
        caster.TargetPosition = to - from;
        caster.CollisionMask = mask;
        // Forces the query at once, because the node is disabled and would otherwise not update.
        caster.ForceRaycastUpdate();
        return caster.IsColliding() && caster.GetCollider() is { } collider
            ? new RayHit(caster.GetCollisionPoint(), collider, collider.GetInstanceId(), caster.GetColliderRid())
            : null;
    }

    private RayCast3D? Node(Node3D host)
    {
        // The existing node is reused only while it is still in a tree in the host's world;
        // otherwise a node sitting in another world would cast against the wrong space.
        if (_node is not null && GodotObject.IsInstanceValid(_node)
            && _node.IsInsideTree() && _node.GetWorld3D() == host.GetWorld3D())
        {
            return _node;
        }
        if (_node is not null && GodotObject.IsInstanceValid(_node))
        {
            _node.QueueFree();
        }
        _node = null;
        if (!host.IsInsideTree())
        {
            return null;
        }
        var node = new RayCast3D
        {
            Name = "RayCaster",
            Enabled = false,
            TopLevel = true,
            ExcludeParent = false,
            CollideWithBodies = true,
            CollideWithAreas = false,
            HitFromInside = false,
            HitBackFaces = true
        };
        host.AddChild(node);
        // AddChild may fail to put the node in the tree; the node is freed at once so it is not
        // left orphaned.
        if (!node.IsInsideTree())
        {
            node.Free();
            return null;
        }
        // The new node starts with no exceptions, so the kept rids are added again.
        foreach (var rid in _excluded)
        {
            node.AddExceptionRid(rid);
        }
        return _node = node;
    }

    /// <summary>
    /// The space's own query, with the excluded rids, used when no node can be hosted.
    /// </summary>
    private RayHit? FallbackCast(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask)
    {
        _query ??= new PhysicsRayQueryParameters3D();
        _fallbackExclude ??= [];
        _query.From = from;
        _query.To = to;
        _query.CollisionMask = mask;
        // The exclusion array is refilled on each call so it matches the rids excluded at that
        // moment.
        _fallbackExclude.Clear();
        foreach (var rid in _excluded)
        {
            _fallbackExclude.Add(rid);
        }
        _query.Exclude = _fallbackExclude;
        // An empty result means no hit.
        using var result = space.IntersectRay(_query);
        if (result.Count == 0)
        {
            return null;
        }
        var collider = (GodotObject)result["collider"];
        return new RayHit((Vector3)result["position"], collider, collider.GetInstanceId(), (Rid)result["rid"]);
    }
}
