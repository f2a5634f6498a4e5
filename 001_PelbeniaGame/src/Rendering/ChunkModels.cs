using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Mdl;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>Pooled impact chunk instances: a freed instance's bookkeeping (and its per-mesh material transparency) is reset on reuse.</summary>
public sealed class ChunkModels(Node3D parent, Func<string, StaticModel?> build, int limit = 64)
{
    /// <summary>The grenade impact models and their instance counts, by archive basename.</summary>
    public static readonly (string Path, int Instances)[] GrenadeChunks = [("fx_part_04", 10), ("v_shockwave_imp", 1), ("v_bangs_imp", 4)];

    private readonly Dictionary<string, Stack<ChunkModel>> _pool = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hands out a parented chunk (rewound and restarted via ChunkModel.Start()), or null when its model won't load.</summary>
    public ChunkModel? Take(string name, float scale)
    {
        ChunkModel? chunk = null;
        if (_pool.TryGetValue(name, out var stack))
        {
            // Pooled chunks whose root Godot has already freed are popped and dropped until a live
            // one turns up.
            while (stack.Count > 0 && chunk is null)
            {
                var recycled = stack.Pop();
                if (GodotObject.IsInstanceValid(recycled.Root))
                {
                    chunk = recycled;
                }
            }
        }

        // Only a recycled chunk needs rewinding; a newly built one starts at the beginning anyway.
        var reused = chunk is not null;
        chunk ??= Build(name);
        if (chunk is null || !GodotObject.IsInstanceValid(parent))
        {
            // No model, or the parent is gone.
            return null;
        }

        // Return takes a pooled root out of the tree, so every chunk handed out is parented again
        // here.
        parent.AddChild(chunk.Root);
        if (reused)
        {
            chunk.Model.Rewind();
        }

        chunk.Start(scale);
        return chunk;
    }

    /// <summary>Builds one instance of a model; a model that fails to build is remembered and not tried again.</summary>
    private ChunkModel? Build(string name)
    {
        if (_missing.Contains(name))
        {
            return null;
        }

        var model = build(name);
        if (model is null)
        {
            // The failure is cached for good: later Take and Warm calls for this name return null
            // without calling build again.
            _missing.Add(name);
            return null;
        }

        return new(name, model);
    }

    /// <summary>Returns a chunk to its model's free list, or frees it when that list is full or the parent is gone.</summary>
    public void Return(ChunkModel chunk)
    {
        var root = chunk.Root;
        if (!GodotObject.IsInstanceValid(root))
        {
            return;
        }

        if (!_pool.TryGetValue(chunk.Name, out var stack))
        {
            // The free list is created on first return, so limit applies per model name, not to
            // the pool as a whole.
            _pool[chunk.Name] = stack = [];
        }

        // A full list or a dead parent means the chunk will not be reused, so its root is queued
        // for freeing instead of being kept.
        if (stack.Count >= limit || !GodotObject.IsInstanceValid(parent))
        {
            root.QueueFree();
            return;
        }

        // Out of tree while pooled.
        root.GetParent()?.RemoveChild(root);
        stack.Push(chunk);
    }

    /// <summary>Builds and pools instances of a model ahead of first use, until its free list holds <paramref name="count"/>.</summary>
    public void Warm(string name, int count)
    {
        if (!_pool.TryGetValue(name, out var stack))
        {
            _pool[name] = stack = [];
        }

        // Warmed chunks are never parented, so they sit out of the tree and Clear frees them. A
        // build failure ends the loop early, leaving fewer than count.
        while (stack.Count < count)
        {
            var chunk = Build(name);
            if (chunk is null)
            {
                break;
            }

            stack.Push(chunk);
        }
    }

    /// <summary>Frees every pooled instance that is out of the tree and empties the pool.</summary>
    public void Clear()
    {
        foreach (var stack in _pool.Values)
        {
            // Out-of-tree only: parented ones free with their parent.
            foreach (var chunk in stack)
            {
                if (GodotObject.IsInstanceValid(chunk.Root) && !chunk.Root.IsInsideTree())
                {
                    chunk.Root.Free();
                }
            }
        }

        _pool.Clear();
    }
}
