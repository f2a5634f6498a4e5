// Stand-in for Godot 4.5's Node.GetOrphanNodeIds, which the Godot 4.4.1 C# API this game builds against
// lacks. The 4.4.1 engine lists orphan nodes only to its log (Node.PrintOrphanNodes) and hands no ids to C#,
// so this stand-in reports none: the instance-uniform census then counts the nodes in the tree alone.
// Drop this file when the game builds against Godot 4.5.
namespace Godot;

public static class NodeOrphanIds
{
    extension(Node)
    {
        /// <summary>The instance ids of the nodes outside the tree; none on Godot 4.4.1.</summary>
        public static Godot.Collections.Array<int> GetOrphanNodeIds() => new();
    }
}
