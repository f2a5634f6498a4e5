using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// One node of the model tree. A node can carry any of a mesh (the "trimesh
/// family" - danglymesh, skin, saber), a light, an emitter, or a reference to
/// another model; <see cref="Flags"/> says which. The node's animations live
/// on <see cref="Controllers"/>.
/// </summary>
public sealed class MdlNode
{
    /// <summary>The node name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The node's own number - the number skins and animations address the
    /// node by.
    /// </summary>
    public required int NodeNumber { get; init; }

    /// <summary>
    /// The on-disk name table index.
    /// </summary>
    public required int NameIndex { get; init; }

    /// <summary>
    /// Several flags can be set together; a node may carry more than one kind of data.
    /// </summary>
    public required MdlNodeFlags Flags { get; init; }

    /// <summary>The parent node, null for the root.</summary>
    public MdlNode Parent { get; internal set; }

    /// <summary>The child nodes.</summary>
    public List<MdlNode> Children { get; } = [];

    /// <summary>Bind-pose translation, relative to the parent.</summary>
    public Vector3 Position { get; init; }

    /// <summary>Bind-pose orientation, relative to the parent.</summary>
    public Quaternion Orientation { get; init; } = Quaternion.Identity;

    /// <summary>The animated-node controllers of this node.</summary>
    public List<MdlController> Controllers { get; } = [];

    /// <summary>Set when <see cref="MdlNodeFlags.Trimesh"/> is set.</summary>
    public MdlMesh Mesh { get; init; }

    /// <summary>Set when <see cref="MdlNodeFlags.Light"/> is set.</summary>
    public MdlLight Light { get; init; }

    /// <summary>Set when <see cref="MdlNodeFlags.Emitter"/> is set.</summary>
    public MdlEmitter Emitter { get; init; }

    /// <summary>Set when <see cref="MdlNodeFlags.Reference"/> is set - the included model.</summary>
    public string ReferenceModel { get; init; }

    /// <summary>The reference node's reattachable flag.</summary>
    public bool Reattachable { get; init; }

    /// <summary>
    /// True only when every bit of flag is set, so a combined flag needs all its parts.
    /// </summary>
    public bool Is(MdlNodeFlags flag) => (Flags & flag) == flag;

    /// <summary>This node and every node below it, in pre-order.</summary>
    public IEnumerable<MdlNode> DescendantsAndSelf()
    {
        // Pre-order: the node comes before its children. NodeList numbering relies on this order.
        yield return this;
        foreach (var child in Children)
        {
            // Recursion nests one iterator per level, so a deep tree costs time in proportion to
            // its depth for each node.
            foreach (var node in child.DescendantsAndSelf())
                yield return node;
        }
    }

    /// <summary>The first controller of <paramref name="type"/>, or null.</summary>
    public MdlController GetController(MdlControllerType type)
    {
        // Returns the first match only; any later controller of the same type is ignored.
        var controllers = Controllers;
        for (int i = 0; i < controllers.Count; i++)
        {
            if (controllers[i].Type == type)
                return controllers[i];
        }

        return null;
    }

    public override string ToString() => $"{Name} ({Flags})";
}
