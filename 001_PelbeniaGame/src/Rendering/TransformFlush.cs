using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Pushes pending transform changes to the rendering server at once, ahead of a forced draw: a node moved or shown
/// this frame otherwise reaches the server only when the tree next processes its transform notifications.
/// </summary>
public static class TransformFlush
{
    /// <summary>Flushes every 3D node under <paramref name="root"/>, itself included; returns how many there were.</summary>
    public static int Subtree(Node root)
    {
        int flushed = 0;
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is Node3D spatial && spatial.IsInsideTree())
            {
                spatial.ForceUpdateTransform();
                flushed++;
            }
            foreach (var child in node.GetChildren(true))
                stack.Push(child);
        }
        return flushed;
    }

    /// <summary>Flushes one 3D node.</summary>
    public static void Node(Node3D node)
    {
        if (node.IsInsideTree())
            node.ForceUpdateTransform();
    }
}
