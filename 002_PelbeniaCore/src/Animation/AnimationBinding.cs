using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// How a model <em>uses</em> a clip, resolved once rather than searched for on every node on
/// every frame: which of the clip's tracks animates each of the model's nodes.
/// </summary>
/// <remarks>
/// The clip's tree and the model's tree are walked together from the model's animation root
/// down. A model node is paired with the clip child that has the same node number, looked for
/// first at the same index and then on round the list; a node with no match keeps no track.
/// </remarks>
public sealed class AnimationBinding
{
    private readonly AnimationClip _clip;
    private readonly MdlModel _model;

    private AnimationBinding(MdlModel model, AnimationClip clip)
    {
        _model = model;
        _clip = clip;

        IReadOnlyList<MdlNode> nodes = model.NodeList;
        TrackOfNode = new int[nodes.Count];
        // -1 marks nodes that Bind doesn't reach or that the clip gives no track.
        Array.Fill(TrackOfNode, -1);
        foreach ((MdlNode node, MdlNode animationNode) in Bind(model, clip.Root))
            TrackOfNode[model.IndexOf(node)] = clip.TrackOf(animationNode);
    }

    /// <summary>
    /// The clip's track for each of the model's nodes, by index into <c>NodeList</c> — or <c>-1</c>
    /// where that node isn't one its clip animates.
    /// </summary>
    public int[] TrackOfNode { get; }

    /// <summary>The track animating <paramref name="node"/>, or null where the clip doesn't.</summary>
    public NodeTrack? TrackFor(MdlNode node)
    {
        int index = _model.IndexOf(node);
        // A node not in this model gives index -1 and so no track.
        int track = index >= 0 ? TrackOfNode[index] : -1;
        return track < 0 ? null : _clip.Tracks[track];
    }

    /// <summary>
    /// Weak on both keys, so a binding lives only as long as both its model and its clip.
    /// </summary>
    private static readonly ConditionalWeakTable<MdlModel, ConditionalWeakTable<AnimationClip, AnimationBinding>> Cache = new();

    /// <summary>Bound once per model and clip pair.</summary>
    public static AnimationBinding For(MdlModel model, AnimationClip clip) =>
        Cache.GetValue(model, _ => new ConditionalWeakTable<AnimationClip, AnimationBinding>())
             .GetValue(clip, c => new AnimationBinding(model, c));

    /// <summary>
    /// The (model node, clip node) pairs a clip drives, in model order.
    /// </summary>
    public static List<(MdlNode Node, MdlNode Animation)> Bind(MdlModel model, MdlNode animationRoot)
    {
        List<(MdlNode, MdlNode)> pairs = [];
        Walk(model.Root, animationRoot, model.AnimationRootNode ?? model.Root, false, pairs);
        return pairs;
    }

    private static void Walk(MdlNode node, MdlNode animationNode, MdlNode keyRoot, bool keyed,
        List<(MdlNode, MdlNode)> pairs)
    {
        // Once the walk reaches the key root, every node below it is paired too; nodes above it
        // are walked only to find their children.
        keyed |= node == keyRoot;
        if (keyed) pairs.Add((node, animationNode));

        List<MdlNode> children = animationNode.Children;
        int count = children.Count;
        if (count == 0) return;

        for (int i = 0; i < node.Children.Count; i++)
        {
            MdlNode child = node.Children[i];
            int wanted = child.NodeNumber;
            // A child with a negative node number is never matched, and nor is its subtree.
            if (wanted < 0) continue;
            // Trying the same index first makes matching trees cost one compare per child.
            // Example: with count 3 and i 4, the search starts at 1, then tries 2, then 0.
            int start = i % count;
            for (int j = 0; j < count; j++)
            {
                int c = start + j;
                if (c >= count) c -= count;
                if (children[c].NodeNumber != wanted) continue;
                Walk(child, children[c], keyRoot, keyed, pairs);
                break;
            }
        }
    }
}
