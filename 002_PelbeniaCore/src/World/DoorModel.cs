using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>The door-specific reading of a model: which nodes belong to the "trans" branch.</summary>
public static class DoorModel
{
    /// <summary>
    /// The name is compared case-insensitively.
    /// </summary>
    public const string TransNode = "trans";

    /// <summary>Whether the node or one of its ancestors is named "trans".</summary>
    public static bool InTransSubtree(MdlNode node)
    {
        // Walks up to the root, so a node anywhere below a "trans" node counts, including the
        // "trans" node itself.
        for (MdlNode? current = node; current != null; current = current.Parent)
        {
            if (current.Name.Equals(TransNode, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
