/*
 * Picks the mesh nodes that make up a model's head, starting from the node found under the name
 * head_g. A skinned mesh counts wherever it sits when more than half of its positive vertex weight
 * goes to bones in that node's subtree, and a mesh without skin counts only if it lies inside that
 * subtree. When no head node is found, the set is empty.
 */
namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Which mesh nodes of a model belong to its head.
/// </summary>
public static class ModelHeadParts
{
    public const string HeadNode = "head_g";

    public static HashSet<MdlNode> Of(MdlModel model)
    {
        var result = new HashSet<MdlNode>();
        var headNode = model.FindNode(HeadNode);
        if (headNode is null)
            return result;

        var underHead = new HashSet<MdlNode>(headNode.DescendantsAndSelf());
        foreach (var node in model.AllNodes)
        {
            var mesh = node.Mesh;
            if (mesh is null)
                continue;

            if (mesh.Skin is { } skin)
            {
                if (HeadWeightShare(model, skin, underHead) > 0.5f)
                    result.Add(node);
            }
            else if (underHead.Contains(node))
            {
                // Unweighted mesh under the head node.
                result.Add(node);
            }
        }

        return result;
    }

    /// <summary>
    /// Share of vertex weight influenced by bones belonging to <paramref name="underHead"/>.
    /// </summary>
    public static float HeadWeightShare(MdlModel model, MdlSkin skin, IReadOnlySet<MdlNode> underHead)
    {
        float total = 0f;
        float head = 0f;
        int boneCount = skin.BoneNodeNumbers.Length;
        // Bone membership is resolved once per slot, so the weight loop only has to index an
        // array.
        var boneUnderHead = new bool[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            var bone = model.SkinBoneNode(skin, i);
            boneUnderHead[i] = bone is not null && underHead.Contains(bone);
        }

        for (int i = 0; i < skin.BoneIndices.Length && i < skin.BoneWeights.Length; i++)
        {
            int pair = skin.BoneIndices[i];
            float weight = skin.BoneWeights[i];
            // Bone indices outside the slot range and non-positive weights count toward neither
            // sum. Example: weight 0.6 on a head bone and 0.4 elsewhere gives a share of 0.6.
            if (pair < 0 || pair >= boneCount || weight <= 0f)
                continue;
            total += weight;
            if (boneUnderHead[pair])
                head += weight;
        }

        return total > 0f ? head / total : 0f;
    }
}
