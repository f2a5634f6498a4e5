/*
 * Picks out nodes that name a reference model and draws random clip timing. It also counts a
 * room's reference nodes as animated or listed, by whether they sit under the animated part from
 * VisBoxes.AnimatedParts. Nodes under a dropped part are not counted at all.
 */
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Animation;

public static class ReferenceNodes
{
    public const string DefaultClip = "default";

    public static (float rate, float time) ClipTiming(int speedDraw, int startDraw)
    {
        // A speedDraw of 0 to 99 gives a rate from 0.95 to 1.049, so 70 gives 1.02; a startDraw of
        // 37 starts at time 0.37.
        return (1f + (speedDraw - 50) / 1000f, startDraw / 100f);
    }

    public static (float rate, float time) ClipTiming(System.Random random)
    {
        return ClipTiming(random.Next(100), random.Next(100));
    }

    public static bool HasModel(MdlNode node)
    {
        return node.ReferenceModel is { Length: > 0 };
    }

    public static IEnumerable<MdlNode> Of(MdlModel model)
    {
        foreach(var node in model.NodeList)
        {
            if(HasModel(node)) yield return node;
        }
    }

    public static (int animated, int listed) InRoom(MdlModel room, string roomModel)
    {
        var (model, dropped) = VisBoxes.AnimatedParts(room, roomModel);

        var listed = 0;
        var animated = 0;

        foreach(var node in Of(room))
        {
            if(IsDropped(node, dropped)) continue;

            if(model is not null && IsUnder(node, model)) animated++; else listed++;
        }

        return (animated, listed);
    }

    static bool IsDropped(MdlNode node, IReadOnlyList<MdlNode> dropped)
    {
        for(var i = 0; i < dropped.Count; i++)
        {
            if(IsUnder(node, dropped[i])) return true;
        }

        return false;
    }

    /// <summary>
    /// A node counts as under itself, so an animated or dropped node itself is matched too.
    /// </summary>
    static bool IsUnder(MdlNode node, MdlNode ancestor)
    {
        for(var n = node; n is not null; n = n.Parent)
        {
            if(ReferenceEquals(n, ancestor)) return true;
        }

        return false;
    }
}
