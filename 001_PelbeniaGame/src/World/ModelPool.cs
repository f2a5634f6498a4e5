using System;
using System.Collections.Generic;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>Parked models, keyed by the model they were built from. A key is the
/// model's own name, or — for a hashed set's nth carrier — the name it opens as
/// plus its variant: a carrier adopted its set's drawables in place, so it differs
/// from a plain <c>weapon_1_po</c>, and adoption leaves that plain model bare
/// forever (it is the model's one cached node tree), so the two module families
/// must never share a lineage. The take itself stays a plain name built through
/// <c>make</c>: the decode is cached and the node data is shared, so any lineage
/// can be rebuilt from any seed.</summary>
public sealed class ModelPool
{
    private Node? _owner;
    private Func<string, StaticModel>? _build;
    private int _limit;

    /// <summary>Parked instances per key, matched case-insensitively.</summary>
    private readonly Dictionary<string, Stack<StaticModel>> _pool;

    public ModelPool(Node owner, Func<string, StaticModel> build, int limit = 16)
    {
        _pool = new Dictionary<string, Stack<StaticModel>>(StringComparer.OrdinalIgnoreCase);
        _owner = owner;
        _build = build;
        _limit = limit;
    }

    /// <summary>
    /// Falls back to the build delegate given to the constructor when nothing valid is parked under
    /// the name.
    /// </summary>
    public StaticModel Take(string name, out bool pooled)
    {
        StaticModel? reused = Pop(name);
        pooled = reused != null;
        return reused ?? _build!(name);
    }

    public StaticModel Take(string key, Func<StaticModel> make, out bool pooled)
    {
        StaticModel? reused = Pop(key);
        pooled = reused != null;
        return reused ?? make();
    }

    private StaticModel? Pop(string key)
    {
        if (_pool.TryGetValue(key, out Stack<StaticModel>? stack))
        {
            // Entries whose root was freed while parked are dropped for good as the stack is
            // searched.
            while (stack.Count > 0)
            {
                StaticModel reused = stack.Pop();
                if (GodotObject.IsInstanceValid(reused.Root))
                    return reused;
            }
        }
        return null;
    }

    /// <summary>Parks an instance for reuse, deferred to the end of the frame. A
    /// pool whose owner is gone or out of the tree, or whose key is full, frees
    /// the instance instead.</summary>
    public void Return(string name, StaticModel model)
    {
        // Deferred, so the instance leaves its parent only after the current frame's processing
        // finishes.
        Callable.From(() => Park(name, model)).CallDeferred();
    }

    private void Park(string name, StaticModel model)
    {
        Node3D root = model.Root;
        if (!GodotObject.IsInstanceValid(root))
            return;
        if (!GodotObject.IsInstanceValid(_owner))
        {
            root.QueueFree();
            return;
        }
        // The stack is created before the limit check, so a return that ends up freed still leaves
        // an empty entry for its key.
        if (!_pool.TryGetValue(name, out Stack<StaticModel>? stack))
            _pool[name] = stack = new Stack<StaticModel>();
        // Out of tree or full, the instance is freed, not parked; a limit of 0 frees every return.
        if (!_owner!.IsInsideTree() || stack.Count >= _limit)
        {
            root.QueueFree();
            return;
        }
        // Detached parked roots are held only by the pool, which is why Clear frees them
        // explicitly.
        root.GetParent()?.RemoveChild(root);
        stack.Push(model);
    }

    /// <summary>Parked instances are off the scene; everything parked for the
    /// place being left goes, so the next place's cache share can reclaim its
    /// nodes. Anything back in a tree by now is live again and left alone.</summary>
    public void Clear()
    {
        foreach (Stack<StaticModel> stack in _pool.Values)
            foreach (StaticModel reused in stack)
                if (GodotObject.IsInstanceValid(reused.Root) && !reused.Root.IsInsideTree())
                    reused.Root.Free();
        _pool.Clear();
    }
}
