namespace Pelbenia.Core.World.MiniGames;

using System.Numerics;

using Pelbenia.Core.Formats.Mdl;

/// <summary>
/// A model's culling sphere, built from its nodes' spheres and inflated by
/// <see cref="Scale"/>.
/// </summary>
public readonly record struct ModelSphere(Vector3 Centre, float Radius)
{
    public const float Scale = 1.35f;

    /// <summary>The sphere used when the model yields none of its own.</summary>
    public static readonly ModelSphere Initial = new(Vector3.Zero, 1.0f);

    /// <summary>
    /// An empty model, or one with no mesh or counted emitter, falls back to Initial. The part
    /// sphere is moved by the root position only and never rotated by it.
    /// </summary>
    public static ModelSphere Of(MdlModel model, MdlAnimation? playing = null)
    {
        // Nodes with controllers in the playing animation use the targeted emitter radius.
        var keyed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Node names are matched without regard to case, so names that differ only in case share
        // one entry.
        if (playing != null)
        {
            foreach (MdlNode node in playing.Root.DescendantsAndSelf())
            {
                if (node.Controllers.Count > 0)
                {
                    keyed.Add(node.Name);
                }
            }
        }

        // Emitters only count for effect models.
        bool effect = (model.Classification & MdlClassification.Effect) != 0;
        MdlNode root = model.Root;
        return PartSphere(root, effect, keyed) is { } part
            ? new ModelSphere(part.Centre + root.Position, part.Radius * Scale)
            : Initial;
    }

    /// <summary>
    /// This returns null when neither this node nor anything visited below it adds a sphere.
    /// Emitter spheres sit at the node origin.
    /// </summary>
    private static ModelSphere? PartSphere(MdlNode node, bool effect, HashSet<string> keyed)
    {
        ModelSphere? own = null;
        if (node.Mesh is { } mesh)
        {
            own = new ModelSphere(mesh.AveragePoint, mesh.SphereRadius);
        }
        else if (effect && node.Emitter != null)
        {
            own = new ModelSphere(Vector3.Zero, keyed.Contains(node.Name)
                ? EmitterCullRadius.WithTarget(node, 0.0f)
                : EmitterCullRadius.FromParameters(node, 0.0f));
        }

        // Children are only visited when a mesh lies somewhere below this node.
        if (!HasMeshBelow(node))
        {
            return own;
        }

        foreach (MdlNode child in node.Children)
        {
            if (PartSphere(child, effect, keyed) is not { } childSphere)
            {
                continue;
            }

            // Each child sphere is mapped through the child's rotation, then its translation.
            ModelSphere mapped = new(Vector3.Transform(childSphere.Centre, child.Orientation) + child.Position, childSphere.Radius);
            // The first child sphere found seeds the result when this node has none of its own.
            own = own is { } acc ? Merge(acc, mapped) : mapped;
        }

        return own;
    }

    private static bool HasMeshBelow(MdlNode node)
    {
        foreach (MdlNode child in node.Children)
        {
            if (child.Mesh != null || HasMeshBelow(child))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The smallest sphere enclosing both spheres.</summary>
    public static ModelSphere Merge(ModelSphere a, ModelSphere b)
    {
        // One sphere already contains the other.
        float gap = Vector3.Distance(a.Centre, b.Centre);
        // This test covers equal centres, so the division by gap below never sees a zero gap.
        if (gap + b.Radius <= a.Radius)
        {
            return a;
        }
        if (gap + a.Radius <= b.Radius)
        {
            return b;
        }

        // Example: centres 4 apart with radii 1 and 1 give reach 3, and the centre lies 2 from a.
        float reach = (gap + a.Radius + b.Radius) * 0.5f;
        return new ModelSphere(a.Centre + ((b.Centre - a.Centre) / gap * (reach - a.Radius)), reach);
    }
}
