using System.Collections.Generic;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Builds the nested models a model declares: for a node that references another model, the
/// builder's root for that model hangs under it. A model with a default clip is built animated
/// and played with a randomised phase and rate. Recursion is bounded by <see cref="MaxDepth"/>,
/// which also stops cycles, and a model that draws nothing builds nothing.
/// </summary>
public sealed class ReferencedModelBuilder(ModelBuilder builder, System.Func<string, Pelbenia.Core.Formats.Mdl.MdlModel?> load, System.Func<MdlModel, ClipBinding?> defaultClip, System.Random? random = null)
{
    /// <summary>
    /// How deep references nest before a reference builds nothing.
    /// </summary>
    public const int MaxDepth = 8;

    /// <summary>The animated instances built under <see cref="Build"/> when <see cref="CollectAnimated"/> is on.</summary>
    internal List<AnimatedModel> Animated { get; } = [];

    /// <summary>Models built, counting repeats.</summary>
    public int Built { get; private set; }

    /// <summary>Whether <see cref="Build"/> collects the animated instances into <see cref="Animated"/>.</summary>
    internal bool CollectAnimated { get; set; }

    internal Godot.Node3D? Build(string resRef)
    {
        // The depth check comes first, so a model that references itself stops at MaxDepth without
        // being loaded again.
        if (_depth >= MaxDepth || _load.Invoke(resRef) is not { } model || !DrawsSomething(model))
            return null;
        _depth++;
        try
        {
            // Built is counted before the build, so a build that throws is still counted.
            Built++;
            if (_defaultClip.Invoke(model) is { } playback)
            {
                var animated = _builder.BuildAnimated(model);
                (float rate, float offset) = ReferenceNodes.ClipTiming(_random);
                animated.Play(playback.Clip, true, playback.PositionScale);
                // Play starts from zero, so Seek has to follow it to apply the random phase; then
                // the rate is set.
                animated.Seek(offset);
                animated.PlaybackRate = rate;
                if (CollectAnimated)
                    Animated.Add(animated);
                return animated;
            }
            var node3d = _builder.Build(model);
            node3d.RemoveMeta("mdl_node"); // its node indexes address its own model, not the caller's
            return node3d;
        }
        finally
        {
            // The depth is lowered in finally, so an exception while building does not leave later
            // calls limited.
            _depth--;
        }
    }

    /// <remarks>A model draws something when a node carries faces, a light, an emitter or a model reference. Memoised per model.</remarks>
    private bool DrawsSomething(MdlModel model)
    {
        // A negative result is memoised too, so a model that draws nothing is scanned once per
        // builder.
        if (_drawsSomething.TryGetValue(model, out bool memo))
            return memo;
        foreach (MdlNode node in model.NodeList)
            if (node.Mesh is { Faces.Length: > 0 } || node.Light is not null || node.Emitter is not null || ReferenceNodes.HasModel(node))
                return _drawsSomething[model] = true;
        return _drawsSomething[model] = false;
    }

    private readonly Dictionary<MdlModel, bool> _drawsSomething = [];
    private readonly ModelBuilder _builder = builder;
    private readonly System.Func<string, MdlModel?> _load = load;
    private readonly System.Func<MdlModel, ClipBinding?> _defaultClip = defaultClip;
    private readonly System.Random _random = random ?? new();
    private int _depth;
}
