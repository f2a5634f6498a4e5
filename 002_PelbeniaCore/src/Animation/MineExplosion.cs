using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// An exploding model's animation variant that detonates where the model stands.
/// </summary>
/// <remarks>
/// The rising frame is carried by the nodes that emit the blast: a branch holding an emitter or a light.
/// Their position keys that climb are held at the first key's height; every other controller passes
/// through unchanged.
/// </remarks>
public static class MineExplosion
{
    /// <summary>
    /// The animation with the rising position controllers' keys pinned at their ground. Only the
    /// controller's key values are replaced; the shared instance keeps the climb.
    /// </summary>
    public static MdlAnimation AtTheMine(MdlModel model, MdlAnimation clip)
    {
        // The nodes that carry a blast: every node below the root with an emitter or a light in its branch.
        var carriers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in model.Root.DescendantsAndSelf()) {
            // The root is skipped, so a root-level emitter never causes its whole model to be
            // held.
            if (node.Parent is null || !CarriesEffects(node)) continue;
            carriers.Add(node.Name);
        }

        // An animation in which no carrier rises plays as authored.
        if (!Rises(clip.Root, carriers)) return clip;

        return new MdlAnimation
        {
            Name = clip.Name,
            Length = clip.Length,
            TransitionTime = clip.TransitionTime,
            AnimationRoot = clip.AnimationRoot,
            Events = clip.Events,
            Root = Copy(clip.Root, null, carriers)
        };
    }

    /// <summary>
    /// Whether this node's branch holds a blast: an emitter or a light.
    /// </summary>
    private static bool CarriesEffects(MdlNode node)
    {
        foreach (var n in node.DescendantsAndSelf())
            if (n.Emitter is not null || n.Light is not null)
                return true;
        return false;
    }

    private static bool Rises(MdlNode node, HashSet<string> carriers)
    {
        if (carriers.Contains(node.Name) &&
            node.GetController(MdlControllerType.Position) is { } position &&
            position.RowCount > 0 && Rises(position))
            return true;

        foreach (var child in node.Children)
            if (Rises(child, carriers)) return true;
        return false;
    }

    private static bool Rises(MdlController position)
    {
        // Column 2 is Z. A controller rises when any later key sits higher than the first key.
        var lowest = position.Row(0)[2];
        for (var row = 1; row < position.RowCount; row++)
            if (position.Row(row)[2] > lowest) return true;
        return false;
    }

    /// <summary>
    /// A copy of everything the resolver reads, with <paramref name="carriers"/>' rising control held.
    /// </summary>
    private static MdlNode Copy(MdlNode node, MdlNode? parent, HashSet<string> carriers)
    {
        var copy = new MdlNode
        {
            Name = node.Name,
            NodeNumber = node.NodeNumber,
            NameIndex = node.NameIndex,
            Flags = node.Flags,
            Position = node.Position,
            Orientation = node.Orientation,
            Mesh = node.Mesh,
            Light = node.Light,
            Emitter = node.Emitter,
            ReferenceModel = node.ReferenceModel,
            Reattachable = node.Reattachable,
            Parent = parent
        };

        // Nodes are matched by name without regard to case, the same way the carrier set was
        // built.
        var held = carriers.Contains(node.Name);

        foreach (var controller in node.Controllers)
            copy.Controllers.Add(held && controller.Type == MdlControllerType.Position &&
                controller.RowCount > 0 && Rises(controller) ? Held(controller) : controller);

        foreach (var child in node.Children)
            copy.Children.Add(Copy(child, copy, carriers));

        return copy;
    }

    private static MdlController Held(MdlController position)
    {
        var values = (float[])position.Values.Clone();
        var ground = values[2];

        for (var row = 0; row < position.RowCount; row++)
        {
            var z = row * position.Stride + 2;
            // Only keys above the first key's height are lowered; keys below it stay where they
            // are.
            values[z] = Math.Min(values[z], ground);
        }

        return new MdlController
        {
            Type = position.Type,
            Columns = position.Columns,
            Bezier = position.Bezier,
            Times = position.Times,
            Values = values
        };
    }
}
