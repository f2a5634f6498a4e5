using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// A parsed .mdl model: the model header with its node tree, and every
/// animation included with the model. Section offsets become direct
/// references; the .mdx sibling is already merged onto the meshes.
/// </summary>
public sealed class MdlModel
{
    /// <summary>The model name.</summary>
    public required string Name { get; init; }

    /// <summary>Empty when the model has no supermodel.</summary>
    public required string SupermodelName { get; init; }

    public required MdlClassification Classification { get; init; }

    /// <summary>The model subclassification.</summary>
    public byte Subclassification { get; init; }

    /// <summary>Whether the model was read as a TSL model.</summary>
    public required bool IsTsl { get; init; }

    public required Vector3 BoundsMin { get; init; }

    public required Vector3 BoundsMax { get; init; }

    public required float Radius { get; init; }

    public required float AnimationScale { get; init; }

    public required MdlNode Root { get; init; }

    public required IReadOnlyList<MdlAnimation> Animations
    {
        get => _animations;
        // A List passed in is kept by reference, so AddAnimation also appends to the caller's
        // list; any other sequence is copied.
        init => _animations = value as List<MdlAnimation> ?? value.ToList();
    }

    /// <summary>
    /// The only way to grow the clip list after construction.
    /// </summary>
    internal void AddAnimation(MdlAnimation clip)
    {
        _animations.Add(clip);
    }

    /// <summary>
    /// The geometry root the animations' lengths were derived from.
    /// </summary>
    public MdlNode AnimationRootNode { get; init; }

    /// <summary>
    /// Built lazily on first use; nodes added to the tree after that are not seen by NodeList,
    /// IndexOf or FindNode.
    /// </summary>
    private MdlNode[] _nodes;

    /// <summary>
    /// Every node in <see cref="AllNodes"/> order - the numbering
    /// <see cref="MdlSkin.BoneNodeNumbers"/> and the animation events
    /// address nodes by.
    /// </summary>
    public IReadOnlyList<MdlNode> NodeList => _nodes
        ??= AllNodes.ToArray();
    /// <summary>
    /// Keyed by reference, since MdlNode does not override equality.
    /// </summary>
    private Dictionary<MdlNode, int> _nodeIndex;

    /// <summary>The position of <paramref name="node"/> in <see cref="NodeList"/>, -1 when absent.</summary>
    public int IndexOf(MdlNode node)
    {
        // Built once from NodeList, so it shares NodeList's snapshot.
        _nodeIndex ??= NodeList.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i);
        return _nodeIndex.TryGetValue(node, out var i) ? i : -1;
    }

    /// <summary>
    /// The bone node a skin entry names: the node number the skin carries
    /// for the slot. Null when the slot or that number lies outside the
    /// tables.
    /// </summary>
    public MdlNode SkinBoneNode(MdlSkin skin, int slot)
    {
        // A slot outside the number table gives null instead of throwing.
        if (slot < 0 || slot >= skin.BoneNodeNumbers.Length)
            return null;

        var number = skin.BoneNodeNumbers[slot];
        // Node numbers are positions in NodeList, the pre-order walk, and not the nodes' own
        // NodeNumber.
        return number >= 0 && number < NodeList.Count ? NodeList[number] : null;
    }

    /// <summary>
    /// A literal "NULL", in any case, also counts as having no supermodel.
    /// </summary>
    public bool HasSupermodel
        => !string.IsNullOrEmpty(SupermodelName)
        && !SupermodelName.Equals("NULL", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every node in the tree, in pre-order.</summary>
    public IEnumerable<MdlNode> AllNodes => Root.DescendantsAndSelf();

    /// <summary>The first node carrying <paramref name="name"/>, case-insensitively.</summary>
    public MdlNode FindNode(string name)
    {
        var nodes = NodeList;
        for (int i = 0; i < nodes.Count; i++)
        {
            // Linear scan in NodeList order, so with duplicate names the first in pre-order wins.
            if (nodes[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return nodes[i];
        }

        return null;
    }

    /// <summary>
    /// The rest-pose bounding box in model space, accumulated from every
    /// rendered mesh through its node's world transform. Null when no
    /// geometry is rendered.
    /// </summary>
    public (Vector3 Min, Vector3 Max)? ComputeRestBounds()
    {
        // Seeded with extreme values so the first point sets both corners; they stay unused when
        // no point is found.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var any = false;

        void Walk(MdlNode node, Matrix4x4 parent)
        {
            // Local rotation and translation, then the parent's transform.
            var world = Matrix4x4.CreateFromQuaternion(node.Orientation)
                      * Matrix4x4.CreateTranslation(node.Position) * parent;

            // Aabb nodes are left out even when their mesh renders; their children are still
            // walked.
            if (node.Mesh is { Render: true } mesh && !node.Is(MdlNodeFlags.Aabb))
            {
                foreach (var p in mesh.Positions)
                {
                    var v = Vector3.Transform(p, world);
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                    // Set per point, so a rendered mesh with no positions adds nothing.
                    any = true;
                }
            }

            // Children take this node's world matrix as their parent transform.
            foreach (var child in node.Children)
                Walk(child, world);
        }

        Walk(Root, Matrix4x4.Identity);
        // Null rather than the inverted seed box when no point was found.
        return any ? (min, max) : null;
    }

    /// <summary>Whether scene fog is applied on render.</summary>
    public bool AffectedByFog { get; init; } = true;

    private readonly List<MdlAnimation> _animations = [];
}
