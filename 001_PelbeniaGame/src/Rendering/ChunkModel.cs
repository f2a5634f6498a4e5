using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Godot;
using MdlNode = Pelbenia.Core.Formats.Mdl.MdlNode;
using Quaternion = System.Numerics.Quaternion;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// One live impact chunk: a built model with its own impact-animation sampler, placed and scaled per spawn, fading out over the
/// animation's length.
/// </summary>
public sealed class ChunkModel
{
    private readonly Track[] _tracks;
    private readonly GeometryInstance3D[] _meshes;
    // The model animation's own mesh alpha, folded into each mesh's transparency with the chunk's opacity.
    private readonly float[] _meshAlpha;
    private readonly float[] _meshTransparency;
    // The impact animation's length and transition time; -1 when the model carries no impact animation.
    private readonly float _length;
    private readonly float _transition;
    private readonly Dictionary<GeometryInstance3D, int> _meshIndex = new();
    private float _time;
    /// <summary>
    /// -1 means not yet sampled, which is different from 0 (fully faded). Advance stops only at
    /// exactly 0, and Place shows the chunk only when opacity is above 0.
    /// </summary>
    private float _opacity = -1;
    // An unplaced chunk stays hidden. Once the opacity reaches zero the meshes were written fully transparent on that sample,
    // so further advances return early.
    public bool Placed;
    /// <summary>
    /// This starts true so that the first Show(false) in Start really hides a freshly built root;
    /// Show only writes when the flag changes.
    /// </summary>
    private bool _shown = true;

    /// <param name="name">The .mdl's basename (the pool keys its free lists on it).</param>
    public ChunkModel(string name, StaticModel model)
    {
        Name = name;
        Model = model;
        List<GeometryInstance3D> meshes = [];
        Collect(model.Root, meshes);
        _meshes = [.. meshes];
        _meshAlpha = new float[_meshes.Length];
        _meshTransparency = new float[_meshes.Length];
        for (var i = 0; i < _meshes.Length; i++)
        {
            _meshIndex[_meshes[i]] = i;
        }

        List<Track> tracks = [];
        var impact = model.Model.Animations.FirstOrDefault(a => a.Name.Equals("impact", StringComparison.OrdinalIgnoreCase));
        if (impact is not null)
        {
            HasImpact = true;
            _length = impact.Length;
            _transition = impact.TransitionTime;
            var nodes = ModelBuilder.MapNodes(model.Model, model.Root);
            foreach (var (mn, animated) in AnimationBinding.Bind(model.Model, impact.Root))
            {
                // Only controllers with more than one row animate anything.
                MdlController? BindController(MdlControllerType type)
                    => animated.GetController(type) is { RowCount: > 1 } c ? c : null;
                if (!nodes.TryGetValue(mn, out var node))
                {
                    continue;
                }

                Track track = new(
                    node, mn,
                    node as GeometryInstance3D,
                    BindController(MdlControllerType.Position),
                    BindController(MdlControllerType.Orientation),
                    BindController(MdlControllerType.Scale),
                    BindController(MdlControllerType.MeshAlpha),
                    BindController(MdlControllerType.MeshSelfIllumColor));
                // A node carrying no controller at all sits at its rest pose: leaving it off the list keeps it out of the
                // per-frame pass.
                if (track.Position is not null || track.Orientation is not null || track.Scale is not null || track.Alpha is not null || track.Illum is not null)
                {
                    tracks.Add(track);
                }
            }
        }
        else
        {
            _length = -1;
        }

        _tracks = [.. tracks];
    }

    /// <summary>The .mdl's basename; the pool keys its free lists on it.</summary>
    public string Name { get; }

    public StaticModel Model { get; }
    public Node3D Root => Model.Root;
    /// <summary>False only for a model carrying no impact animation at all.</summary>
    public bool HasImpact { get; }

    public Quaternion Orientation = Quaternion.Identity;
    public float Scale = 1;

    /// <summary>Arms the chunk at its spawn scale (position is Place's).</summary>
    public void Start(float scale)
    {
        Scale = scale;
        Orientation = Quaternion.Identity;
        Placed = false;
        // The chunk is hidden until Place gives it a transform, so a rewound chunk never draws for
        // a frame at its old spot.
        Show(false);
        _time = 0;
        _opacity = -1;
        Model.Play("impact", false, false);
        // Sampling at time zero right away writes rest offsets and the starting transparency, so
        // Place sees a real opacity.
        Sample();
    }

    /// <summary>Places it once the caller has worked out where it should go.</summary>
    public void Place(System.Numerics.Vector3 position)
    {
        // Scale goes into the root basis uniformly; the per-node scale controllers act below it.
        var basis = new Basis(GameSpace.Q(Orientation)).Scaled(new Vector3(Scale, Scale, Scale));
        Root.Transform = new Transform3D(basis, GameSpace.V(position));
        Placed = true;
        Show(_opacity > 0);
    }

    /// <summary>Sets the root node's visibility, so a finished or not yet placed chunk is not drawn.</summary>
    private void Show(bool shown)
    {
        if (_shown != shown)
        {
            _shown = shown;
            Root.Visible = shown;
        }
    }

    /// <summary>Advances the clock and samples every animated controller at the new time.</summary>
    public void Advance(float dt)
    {
        if (_length < 0 || _opacity == 0)
        {
            // No impact animation, or fully faded: nothing left to write.
            return;
        }

        _time += dt;
        Sample();
    }

    private void Sample()
    {
        // Time is clamped to the animation length, so once the clock runs past the end the last
        // frame holds and only the opacity goes on changing.
        var time = Math.Min(_time, Math.Max(_length, 0));
        // A mesh's own alpha defaults to opaque; its alpha controller, if any, overrides it below.
        for (var i = 0; i < _meshAlpha.Length; i++)
        {
            _meshAlpha[i] = 1;
        }

        foreach (var t in _tracks)
        {
            if (t.Sampler.SamplePositionOffset(time) is { } off)
            {
                t.Node.Position = GameSpace.V(t.Rest.Position + off);
            }

            if (t.Sampler.SampleOrientation(time) is { } rot)
            {
                t.Node.Quaternion = GameSpace.Q(rot).Normalized();
            }

            if (t.Scale is MdlController scale)
            {
                // The floor of 0.0001 stops a zero-scale key from making the node's basis
                // singular.
                t.Node.Scale = Vector3.One * Math.Max(scale.SampleScalar(time), 0.0001f);
            }

            if (t.Alpha is MdlController alpha && t.Mesh is { } alphaMesh && _meshIndex.TryGetValue(alphaMesh, out var alphaIndex))
            {
                _meshAlpha[alphaIndex] = Math.Clamp(alpha.SampleScalar(time), 0, 1);
            }

            // An animated self-illumination controller sets its mesh's illumination.
            if (t.Illum is MdlController illum && t.Mesh is { } meshNode)
            {
                var c = illum.SampleVector3(time);
                InstanceUniforms.Set(meshNode, SceneLighting.AnimIllumParam, new Vector4(c.X, c.Y, c.Z, 1));
            }
        }

        // Opacity uses the unclamped clock, so the fade can go on past the animation's length.
        var opacity = EmitterChunks.Opacity(_time, _length, _transition);
        _opacity = opacity;
        for (var i = 0; i < _meshes.Length; i++)
        {
            // Transparency is the inverse of the combined alpha; only changed values are written.
            var visible = _meshAlpha[i] * opacity;
            // Full visibility maps to exactly 0 transparency. For example, alpha 0.5 with opacity
            // 0.8 gives 0.4 visible, so 0.6 transparent.
            var value = visible >= 1 ? 0 : 1 - visible;
            if (_meshTransparency[i] != value)
            {
                _meshTransparency[i] = value;
                _meshes[i].Transparency = value;
            }
        }

        if (opacity == 0)
        {
            Show(false);
        }
    }

    /// <summary>Gathers every mesh instance under the node, emitters excluded.</summary>
    private static void Collect(Node node, List<GeometryInstance3D> meshes)
    {
        if (node is GeometryInstance3D { } geometry and not EmitterNode)
        {
            meshes.Add(geometry);
        }

        foreach (var child in node.GetChildren())
        {
            Collect(child, meshes);
        }
    }

    /// <param name="node">The animated scene node.</param>
    /// <param name="rest">The node's rest transform (its animation offsets are taken off this).</param>
    /// <param name="mesh">Its mesh instance, when it has one.</param>
    /// <param name="position">Its position track's controller, when it has one.</param>
    /// <param name="orientation">Its orientation track's controller, when it has one.</param>
    /// <param name="scale">Its scale track's controller, when it has one.</param>
    /// <param name="alpha">Its alpha track's controller, when it has one.</param>
    /// <param name="illum">Its self-illumination track's controller, when it has one.</param>
    private sealed class Track(
        Node3D node, MdlNode rest, GeometryInstance3D? mesh,
        MdlController? position, MdlController? orientation, MdlController? scale, MdlController? alpha, MdlController? illum)
    {
        public readonly Node3D Node = node;
        public readonly MdlNode Rest = rest;
        public readonly GeometryInstance3D? Mesh = mesh;
        public readonly MdlController? Position = position;
        public readonly MdlController? Orientation = orientation;
        public readonly MdlController? Scale = scale;
        public readonly MdlController? Alpha = alpha;
        public readonly MdlController? Illum = illum;
        /// <summary>
        /// The scale and alpha controllers are sampled directly in Sample, so the sampler is given
        /// only position, orientation and illum.
        /// </summary>
        public readonly NodeTrack Sampler = new(rest.Name, position, orientation, illum, null!);
    }
}
