using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Godot;

namespace Pelbenia.Game.Rendering;

/// The static base-skin Godot tree of one compiled MDL, posed per-node from an animation's controllers.
public sealed class StaticModel
{
    private sealed record PoseTarget(MdlNode Rest, MdlNode Animated, Node3D Node,
        ModelLight[] Lights, EmitterNode[] Emitters, NodeTrack? Motion, AnimationTracks.MeshFade? Fade,
        AnimationTracks.MeshIllum? Illum);

    private Dictionary<MdlNode, Node3D>? _nodes;
    private ModelLight[]? _lights;
    private readonly Dictionary<MdlAnimation, PoseTarget[]> _targets = new();
    private int _plays;
    private MdlAnimation? _played;
    private List<EmitterNode>? _emitters;

    // The per-tick tracking and the play commit pass run at frame rate across a scene's bodies; these hold their buffers so both walk without allocating.
    private readonly List<(ModelLight Light, MdlController Color)> _lightTrackBuffer = new();
    private readonly List<AnimationTracks.NodeKeys> _nodeTrackBuffer = new();
    private readonly List<(Node3D Node, MdlController Scale)> _scaleTrackBuffer = new();
    private readonly List<(AnimationTracks.MeshFade Fade, MdlController Alpha)> _fadeTrackBuffer = new();
    private readonly List<(AnimationTracks.MeshIllum Illum, MdlController IllumColor)> _illumTrackBuffer = new();

    private AnimationTracks? _tracks;
    private AnimationTracks? _layerTracks;

    public StaticModel(MdlModel model, Node3D root, Dictionary<MdlNode, Node3D>? nodes = null)
    {
        Model = model;
        Root = root;
        _nodes = nodes;
    }
    
    /// The compiled model driving the root's pose.
    public MdlModel Model { get; }
    
    /// The model's base tree, independent of which animation poses it.
    public Node3D Root { get; }
	    
    /// Every light the model carries, searched once on first read.
    public ModelLight[] Lights => _lights ??= [..Root.FindChildren("*", "", recursive: true, owned: false).OfType<ModelLight>()];

    /// Publish a pose as the base tree's held state.
    public bool Pose(string animation)
    {
        _tracks?.Stop();
        _layerTracks?.Stop();
        return Pose(animation, false);
    }

    public bool PoseAt(string animation, float time)
    {
        _tracks?.Stop();
        _layerTracks?.Stop();
        return Pose(animation, false, time);
    }

    /// Whether the model has an animation by name, ignoring case.
    public bool Has(string animation) => Find(animation) is not null;

    /// Play an animation from its start: the driven nodes take its first keys at once, and a track node under the root
    /// drives the keyed ones on, round its length when looping. A layered play runs on a second track over the running
    /// one instead of replacing it. False when the model has no animation of the name.
    public bool Play(string animation, bool loop = false, bool layer = false)
    {
        MdlAnimation? anim = Find(animation);
        if (anim is null)
        {
            return false;
        }
        _plays++;
        AnimationTracks tracks = layer ? _layerTracks ??= new AnimationTracks() : _tracks ??= new AnimationTracks();
        if (tracks.GetParent() is null)
        {
            Root.AddChild(tracks);
        }
        float loopLength = loop ? anim.Length : 0f;
        Pose(anim, true, 0f, loopLength);
        tracks.Start(_lightTrackBuffer, _nodeTrackBuffer, _scaleTrackBuffer, _fadeTrackBuffer, _illumTrackBuffer, loopLength);
        // Start copies the lists, so the buffers are free for the next play.
        _lightTrackBuffer.Clear();
        _nodeTrackBuffer.Clear();
        _scaleTrackBuffer.Clear();
        _fadeTrackBuffer.Clear();
        _illumTrackBuffer.Clear();
        if (!layer)
        {
            _played = anim;
        }
        return true;
    }

    private MdlAnimation? Find(string animation)
    {
        IReadOnlyList<MdlAnimation> all = Model.Animations;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].Name.Equals(animation, StringComparison.OrdinalIgnoreCase))
            {
                return all[i];
            }
        }
        return null;
    }

    /// The alpha fade of a mesh part whose animation keys an alpha controller.
    private static AnimationTracks.MeshFade? FadeOf(MdlNode rest, MdlNode animated, Node3D node)
    {
        if (animated.GetController(MdlControllerType.MeshAlpha) is { RowCount: > 0 } && node is MeshInstance3D mesh && mesh.Mesh is { } m && m.GetSurfaceCount() > 0)
        {
            return new(mesh, MaterialFactory.PartAlpha(rest), MaterialFactory.TakesAnimAlpha(m.SurfaceGetMaterial(0)));
        }
        return null;
    }

    /// The self-illumination of a mesh part whose animation keys a colour controller.
    private static AnimationTracks.MeshIllum? IllumOf(MdlNode animated, Node3D node)
    {
        // Fewer than three columns cannot form a colour, so such a controller gives the node no
        // illum track even when keyed.
        if (animated.GetController(MdlControllerType.MeshSelfIllumColor) is { RowCount: > 0 } illum && illum.Columns >= 3 && node is MeshInstance3D mesh && mesh.Mesh is not null)
        {
            return new(mesh);
        }
        return null;
    }

    /// A node's keyed position and quaternion controllers as one track, or null when neither has more than one key.
    private static NodeTrack? MotionOf(MdlNode animated)
    {
        MdlController? position = animated.GetController(MdlControllerType.Position);
        MdlController? quaternion = animated.GetController(MdlControllerType.Orientation);
        // A single key is a constant, already applied by Pose as the held first row, so only
        // controllers with two or more rows become motion tracks.
        bool keyedPosition = position is not null && position.RowCount > 1;
        bool keyedQuaternion = quaternion is not null && quaternion.RowCount > 1;
        if (!keyedPosition && !keyedQuaternion)
        {
            return null;
        }
        return new(animated.Name, keyedPosition ? position : null, keyedQuaternion ? quaternion : null, null, null);
    }

    // The nodes an animation drives, with what each holds, built once per animation and cached.
    private PoseTarget[] TargetsOf(MdlAnimation anim)
    {
        // Targets are keyed by the animation instance, so two distinct animation objects with the
        // same name each build and cache their own list.
        if (_targets.TryGetValue(anim, out PoseTarget[]? cached))
        {
            return cached;
        }
        // The node map is built lazily on first use when the constructor was given none, and is
        // kept for Detonate.
        _nodes ??= ModelBuilder.MapNodes(Model, Root);
        var buffer = new List<PoseTarget>();
        foreach ((MdlNode rest, MdlNode animated) in AnimationBinding.Bind(Model, anim.Root))
        {
            // Bound nodes with no controllers, or whose rest node has no built counterpart, are
            // left out, so they are never posed or tracked.
            if (animated.Controllers.Count != 0 && _nodes.TryGetValue(rest, out Node3D? node))
            {
                // Lights and emitters are read from the node's direct children only, and only when
                // the targets are first built; children added later are not seen by that
                // animation's cached targets.
                Godot.Collections.Array<Node> children = node.GetChildren();
                buffer.Add(new(rest, animated, node, [..children.OfType<ModelLight>()], [..children.OfType<EmitterNode>()], MotionOf(animated), FadeOf(rest, animated, node), IllumOf(animated, node)));
            }
        }
        // The list is copied into an array once, so later poses reuse it without allocating.
        return _targets[anim] = [..buffer];
    }

    private bool Pose(string animation, bool animate, float time = 0f)
    {
        MdlAnimation? anim = Find(animation);
        // An unknown name returns false and touches no node; a found animation always returns
        // true.
        return anim is not null && Pose(anim, animate, time, 0f);
    }

    /// Set every driven node to the animation's first keys, sampling fades, glow and scale at the given time, and gather the keyed tracks when animating.
    private bool Pose(MdlAnimation anim, bool animate, float time, float loopLength = 0f)
    {
        foreach (PoseTarget target in TargetsOf(anim))
        {
            MdlNode rest = target.Rest;
            MdlNode animated = target.Animated;
            Node3D node = target.Node;
            if (animate && target.Motion is not null)
            {
                // The rest position is passed along because position keys are offsets added to it,
                // as the held pose below does.
                _nodeTrackBuffer.Add(new AnimationTracks.NodeKeys(node, rest.Position, target.Motion));
            }
            if (target.Fade is not null && animated.GetController(MdlControllerType.MeshAlpha) is { } alpha)
            {
                target.Fade.Apply(alpha.SampleScalar(time));
                if (animate && alpha.RowCount > 1)
                {
                    _fadeTrackBuffer.Add((target.Fade, alpha));
                }
            }
            if (target.Illum is not null && animated.GetController(MdlControllerType.MeshSelfIllumColor) is { } illumColor)
            {
                target.Illum.Apply(illumColor.SampleVector3(time));
                if (animate && illumColor.RowCount > 1)
                {
                    _illumTrackBuffer.Add((target.Illum, illumColor));
                }
            }
            MdlController? position = animated.GetController(MdlControllerType.Position);
            if (position is { RowCount: > 0 })
            {
                node.Position = GameSpace.V(rest.Position + position.RowVector3(0));
            }
            MdlController? quaternion = animated.GetController(MdlControllerType.Orientation);
            if (quaternion is { RowCount: > 0 })
            {
                // Normalising guards against stored quaternions that are not unit length, which
                // would otherwise skew the node's scale.
                node.Quaternion = GameSpace.Q(quaternion.RowQuaternion(0)).Normalized();
            }
            MdlController? scale = animated.GetController(MdlControllerType.Scale);
            if (scale is { RowCount: > 0 })
            {
                // Scale is clamped to a small positive floor so a key of zero or below never
                // collapses or mirrors the node; a sample of 0 gives 0.0001 on every axis.
                node.Scale = Vector3.One * Math.Max(scale.SampleScalar(time), 0.0001f);
                if (animate && scale.RowCount > 1)
                {
                    _scaleTrackBuffer.Add((node, scale));
                }
            }
            MdlController? color = animated.GetController(MdlControllerType.LightColor);
            if (color is { RowCount: > 0 } && color.Columns >= 3)
            {
                System.Numerics.Vector3 tint = color.RowVector3(0);
                foreach (ModelLight light in target.Lights)
                {
                    light.Light.Color = tint;
                    // Each light on the node gets its own track entry sharing the one colour
                    // controller, so a node with two lights adds two entries.
                    if (animate && color.RowCount > 1)
                    {
                        _lightTrackBuffer.Add((light, color));
                    }
                }
            }
            foreach (EmitterNode emitter in target.Emitters)
            {
                if (animate)
                {
                    // Emitters get the whole controller set, not single tracks, so they drive
                    // their own keyed values over the loop length.
                    emitter.Animate(animated.Controllers, loopLength);
                }
                else
                {
                    emitter.Pose(animated.Controllers);
                }
            }
        }
        return true;
    }

    /// The keyed and total part counts of the running play, or zero when there is none.
    public (int Keyed, int Total) KeyedParts => _tracks?.Parts ?? (0, 0);

    /// Stop the running play and hold its emitters at their current state.
    public void Stop()
    {
        _tracks?.Stop();
        _layerTracks?.Stop();
        // Bumping the play counter marks any play still pending as outdated; Rewind bumps it the
        // same way.
        _plays++;
        // Only emitters of the last played animation are held, and any freed since are skipped to
        // avoid touching a disposed object.
        if (_played is not null)
        {
            foreach (PoseTarget target in TargetsOf(_played))
            {
                foreach (EmitterNode emitter in target.Emitters)
                {
                    if (GodotObject.IsInstanceValid(emitter))
                    {
                        emitter.Hold(target.Animated.Controllers);
                    }
                }
            }
        }
        _played = null;
    }

    /// Move the play's track nodes to the end of their parents' children.
    public void Raise()
    {
        Node? parent = _tracks?.GetParent();
        // Moving to index -1 places the node last among its parent's children; a track with no
        // parent is left where it is.
        parent?.MoveChild(_tracks!, -1);
        parent = _layerTracks?.GetParent();
        parent?.MoveChild(_layerTracks!, -1);
    }

    /// <summary>
    /// Null both when there is no track node and when it exists but is not running.
    /// </summary>
    public float? PlayingTime => _tracks is { } tracks && tracks.Running ? tracks.Time : null;

    /// Rewind every emitter in the model so the next play starts them afresh.
    public void Rewind()
    {
        _plays++;
        foreach (EmitterNode emitter in Emitters())
        {
            emitter.Rewind();
        }
    }

    /// Every emitter the model holds, searched once and cached.
    private List<EmitterNode> Emitters()
    {
        // The cache is filled on first call and never refreshed, so emitters added to the tree
        // afterwards are not rewound.
        return _emitters ??= [..Root.FindChildren("*", "", recursive: true, owned: false).OfType<EmitterNode>()];
    }

    /// Detonate every emitter in the model's tree and in the mapped nodes that sit outside it.
    private void Detonate()
    {
        // Shutdown may run after the tree is freed, so a disposed root ends it before any search.
        if (!GodotObject.IsInstanceValid(Root))
        {
            return;
        }
        // Unlike the cached Emitters list, this searches the tree afresh each time, so it also
        // reaches emitters added after the cache was filled.
        foreach (EmitterNode emitter in Root.FindChildren("*", "", recursive: true, owned: false).OfType<EmitterNode>())
        {
            emitter.Detonate();
        }
        if (_nodes is null)
        {
            return;
        }
        foreach (Node3D node in _nodes.Values)
        {
            // Mapped nodes under the root were already covered by the search above, so skipping
            // them keeps each emitter from detonating twice; only nodes moved outside the root are
            // walked here.
            if (ReferenceEquals(node, Root) || !GodotObject.IsInstanceValid(node) || Root.IsAncestorOf(node))
            {
                continue;
            }
            foreach (EmitterNode emitter in node.GetChildren().OfType<EmitterNode>())
            {
                emitter.Detonate();
            }
        }
    }
}
