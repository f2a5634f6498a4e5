using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Counts the geometry instances in this process that hold instance shader parameters.
/// </summary>
/// <remarks>
/// Every holder keeps its entry for its lifetime regardless of visibility, so this walks the
/// SceneTree and the orphan nodes and counts every <c>GeometryInstance3D</c> that holds one.
/// </remarks>
public static class InstanceUniformCensus
{
    /// <summary><c>rendering/limits/global_shader_variables/buffer_size</c>.</summary>
    public static int BufferSlots => Godot.ProjectSettings.GetSetting("rendering/limits/global_shader_variables/buffer_size", 65536).AsInt32();

    /// <summary>Slots one instance is counted as holding in the buffer.</summary>
    public const int SlotsPerInstance = 16;

    /// <summary>What one census of the tree found.</summary>
    /// <param name="InTree">Holders counted in the tree.</param>
    /// <param name="Queued">Of those, the ones queued for deletion, themselves or through an ancestor.</param>
    /// <param name="Orphans">Holders alive but attached to nothing, so the tree walk cannot see them.</param>
    public readonly record struct Census(int InTree, int Queued, int Orphans)
    {
        /// <summary>Every holder alive.</summary>
        public int Total => InTree + Orphans;

        /// <summary>The buffer slots they occupy.</summary>
        public int Slots => Total * SlotsPerInstance;

        /// <summary>Total / in tree / queued / orphans, and the slot count and budget.</summary>
        public string Describe() =>
            $"{Total} instances ({InTree} in the tree, {Queued} of them queued for deletion, {Orphans} orphans), {Slots}/{BufferSlots} slots";
    }

    /// <summary>Take one census. Walks the tree and the orphan nodes.</summary>
    public static Census Take(Godot.SceneTree tree)
    {
        int inTree = 0, queued = 0;
        var stack = new System.Collections.Generic.Stack<Godot.Node>();
        // An explicit stack rather than recursion, so a deep tree cannot overflow the call stack.
        stack.Push(tree.Root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is Godot.GeometryInstance3D geometry && HoldsBlock(geometry))
            {
                inTree++;
                // A node queued for deletion still holds its entry until it is actually freed, so
                // it counts toward the total as well.
                if (IsQueuedForDeletionUp(geometry)) queued++;
            }
            // Passing true includes internal children, which can also hold instance parameters.
            for (int i = 0, count = node.GetChildCount(true); i < count; i++) stack.Push(node.GetChild(i, true));
        }

        // Nodes outside the tree still hold their entries, and the tree walk cannot see them.
        int orphans = 0;
        foreach (Godot.Variant id in (Godot.Collections.Array)Godot.Node.GetOrphanNodeIds())
        {
            // The typed array would read each id as a 32-bit int and cut it, so the ids are read
            // untyped with all 64 bits; a freed id gives null and fails the type test.
            if (Godot.GodotObject.InstanceFromId(id.AsUInt64()) is Godot.GeometryInstance3D geometry && HoldsBlock(geometry)) orphans++;
        }

        return new Census(InTree: inTree, Queued: queued, Orphans: orphans);
    }

    /// <summary>Whether the node or any of its ancestors is queued for deletion.</summary>
    private static bool IsQueuedForDeletionUp(Godot.Node node)
    {
        // The walk ends at the root, whose parent is null; one queued ancestor is enough to free
        // the node with it.
        for (Godot.Node ancestor = node; ancestor is not null; ancestor = ancestor.GetParent())
        {
            if (ancestor.IsQueuedForDeletion()) return true;
        }
        return false;
    }

    /// <summary>Holds at least one shader instance parameter.</summary>
    private static bool HoldsBlock(Godot.GeometryInstance3D geometry)
    {
        // A node with no render instance yet has an invalid RID; it is skipped before the server
        // is asked for its parameter list.
        var rid = geometry.GetInstance();
        return rid.IsValid && Godot.RenderingServer.InstanceGeometryGetShaderParameterList(rid).Count > 0;
    }
}
