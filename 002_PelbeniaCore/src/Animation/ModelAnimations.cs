using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Where an animation lookup landed: the clip and the file that contains it, which may be an ancestor of
/// the model asked of.
/// </summary>
public sealed record ResolvedAnimation(MdlAnimation Animation, MdlModel Source);

/// <summary>
/// Finds an animation in a model or anywhere up its supermodel chain, and the ancestor's transform scales
/// across an indirection.
/// </summary>
public sealed class ModelAnimations
{
    /// <summary>
    /// A guard against a supermodel chain that is a cycle, set well clear of any real chain.
    /// </summary>
    private const int MaxChainLength = 16;

    private readonly Func<string, MdlModel?> _loadModel;

    public ModelAnimations(Func<string, MdlModel?> loadModel) => _loadModel = loadModel;

    /// <summary>
    /// The clip named by <paramref name="name"/> in this model or anywhere up its supermodel chain, and the
    /// file that contains it. <c>null</c> when nothing up the chain defines it. Case-insensitive.
    /// </summary>
    /// <remarks>
    /// Resolution is per animation, nearest-first, rather than per controller: a supermodel's animation
    /// supplies whole whenever the model's own did not define one of the name.
    /// </remarks>
    public ResolvedAnimation? Find(MdlModel model, string name)
    {
        foreach (var candidate in Chain(model))
        {
            // The first match in a model wins, even when a later model in the chain also defines
            // that name.
            var clip = candidate.Animations.FirstOrDefault(a =>
                a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (clip is not null) return new ResolvedAnimation(clip, candidate);
        }

        return null;
    }

    /// <summary>
    /// <see cref="Find"/>, then the root's <c>default</c> animation when that comes up empty. The root is
    /// only searched when the whole chain came up empty, and only when it names no supermodel of its own.
    /// </summary>
    public ResolvedAnimation? FindWithRootDefault(MdlModel model, string name)
    {
        if (Find(model, name) is { } resolved) return resolved;

        // The last model the chain reaches; one that still names a supermodel lost its root to a
        // reference that did not load.
        MdlModel? root = null;
        foreach (var candidate in Chain(model)) root = candidate;

        // A model that still names a supermodel here lost its parent to a failed load, so no
        // default is taken from it.
        if (root is null || root.HasSupermodel) return null;

        var defaultClip = root.Animations.FirstOrDefault(a =>
            a.Name.Equals("default", StringComparison.OrdinalIgnoreCase));
        return defaultClip is null ? null : new ResolvedAnimation(defaultClip, root);
    }

    /// <summary>
    /// The product of the animation scales of the models down the chain before the one the animation was
    /// resolved in.
    /// </summary>
    public float PositionScale(MdlModel model, ResolvedAnimation resolved)
    {
        var scale = 1f;

        foreach (var candidate in Chain(model))
        {
            // The source is matched by reference, so it has to be the same instance that Chain
            // yielded, which means the loader must return cached models.
            if (ReferenceEquals(candidate, resolved.Source)) return scale;

            // Only the models below the source contribute, and the source's own scale is left out.
            scale *= candidate.AnimationScale;
        }

        return scale;
    }

    /// <summary>
    /// <paramref name="model"/> and every supermodel above it, own file first. The walk stops at a missing
    /// parent, a repeated name, or <see cref="MaxChainLength"/>.
    /// </summary>
    public IEnumerable<MdlModel> Chain(MdlModel model)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Loading is lazy, so each supermodel is loaded only once enumeration reaches it; a
        // repeated name ends the walk before the model is yielded again.
        for (var current = model; current is not null && seen.Add(current.Name) && seen.Count <= MaxChainLength;
            current = current.HasSupermodel ? _loadModel(current.SupermodelName) : null)
        {
            yield return current;
        }
    }
}
