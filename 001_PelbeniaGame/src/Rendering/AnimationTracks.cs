using System;
using System.Collections.Generic;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Drives an instanced model's controller-animated properties off one time cursor: emitter light colours, node key
/// channels (position offsets from the rest position and orientations), node scales, and per-mesh fade/illumination
/// (<see cref="MeshFade"/>, <see cref="MeshIllum"/>). The cursor advances by the frame delta since <see cref="Start"/>;
/// with a positive loop length it wraps there, otherwise processing stops once it passes the latest controller key.
/// </summary>
public partial class AnimationTracks : Node
{
    /// <summary>Per-mesh alpha writer: a blended mesh gets the sampled alpha, relative to the material's rest alpha, through its per-instance
    /// uniform with the instance transparency held at zero; any other mesh gets it through the instance transparency. The mesh is hidden
    /// while the alpha is (near) zero, unless it has children.</summary>
    public sealed class MeshFade
    {
        private bool _blended;
        private readonly float _materialAlpha;
        private float _alpha;

        public MeshFade(GeometryInstance3D mesh, float restAlpha, bool blended)
        {
            // A rest alpha at or below 0.001 counts as 1, which avoids dividing by zero. With rest
            // 0.5, a sampled alpha of 0.25 gives fade 0.5.
            _materialAlpha = restAlpha > 0.001f ? restAlpha : 1f;
            _alpha = float.NaN;  //  forces the first apply
            Mesh = mesh;
            _blended = blended;
        }

        public GeometryInstance3D Mesh { get; }

        public void Apply(float alpha)
        {
            // Exact float compare. NaN never equals itself, so the first call always applies, and
            // a repeated identical sample writes nothing.
            if (alpha == _alpha || !GodotObject.IsInstanceValid(Mesh))
            {
                return;
            }
            _alpha = alpha;
            var fade = Math.Clamp(alpha / _materialAlpha, 0f, 1f);
            if (_blended)
            {
                // Only writes when the value differs, so a property that is already zero is not
                // set again each change.
                if (Mesh.Transparency != 0f)
                {
                    Mesh.Transparency = 0f;
                }
                InstanceUniforms.Set(Mesh, MaterialFactory.AnimAlphaParam, fade);
            }
            else
            {
                // Non-blended meshes fade through instance transparency, so fade 0.8 gives
                // transparency 0.2.
                Mesh.Transparency = 1f - fade;
            }
            var visible = alpha > 0.001f || Mesh.GetChildCount() > 0;  //  never hide a mesh that has children
            if (Mesh.Visible != visible)
            {
                Mesh.Visible = visible;
            }
        }
    }

    /// <summary>Illumination writer: sets a mesh's animated-illumination uniform to the sampled colour - cached like
    /// <see cref="MeshFade"/>, NaN start forcing the first apply.</summary>
    public sealed class MeshIllum
    {
        private System.Numerics.Vector3 _value;

        public MeshIllum(GeometryInstance3D mesh)
        {
            _value = new System.Numerics.Vector3(float.NaN);
            Mesh = mesh;
        }

        public GeometryInstance3D Mesh { get; }

        public void Apply(System.Numerics.Vector3 value)
        {
            // Vector equality with NaN components is false, so the first value always applies.
            if (value == _value || !GodotObject.IsInstanceValid(Mesh))
            {
                return;
            }
            _value = value;
            //  alpha 1 = animated
            InstanceUniforms.Set(Mesh, SceneLighting.AnimIllumParam, new Vector4(value.X, value.Y, value.Z, 1f));
        }
    }

    public void Start(List<(ModelLight Light, MdlController Controller)> lights, List<NodeKeys> nodes, List<(Node3D Node, MdlController Controller)> scales, List<(MeshFade Fade, MdlController Controller)> fades, List<(MeshIllum Illum, MdlController Controller)> illums, float loopLength)
    {
        _lights.Clear();
        _lights.AddRange(lights);
        _nodes.Clear();
        _nodes.AddRange(nodes);
        _scales.Clear();
        _scales.AddRange(scales);
        _fades.Clear();
        _fades.AddRange(fades);
        _illums.Clear();
        _illums.AddRange(illums);
        _time = 0f;
        _loop = loopLength;
        // _end is the latest last key across all channels, so a non-looping run stops only after
        // every channel has reached its final key.
        _end = 0f;
        foreach (var entry in _lights)
        {
            // Times[^1] assumes every controller has at least one key; an empty Times array throws
            // here.
            _end = Math.Max(_end, entry.Controller.Times[^1]);
        }
        foreach (var keys in _nodes)
        {
            if (keys.Track.Position is { } pos)
            {
                _end = Math.Max(_end, pos.Times[^1]);
            }
            if (keys.Track.Orientation is { } rot)
            {
                _end = Math.Max(_end, rot.Times[^1]);
            }
        }
        foreach (var scale in _scales)
        {
            _end = Math.Max(_end, scale.Controller.Times[^1]);
        }
        foreach (var fade in _fades)
        {
            _end = Math.Max(_end, fade.Controller.Times[^1]);
        }
        foreach (var illum in _illums)
        {
            _end = Math.Max(_end, illum.Controller.Times[^1]);
        }
        // Nothing to drive means no processing at all, so Running stays false.
        SetProcess(_lights.Count > 0 || _nodes.Count > 0 || _scales.Count > 0 || _fades.Count > 0 || _illums.Count > 0);
    }

    public void Stop()
    {
        _lights.Clear();
        _nodes.Clear();
        _scales.Clear();
        _fades.Clear();
        _illums.Clear();
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        var looping = _loop > 0f;
        if (looping && _time >= _loop)
        {
            // Modulo, not subtraction, so one long frame delta still lands inside the loop. With a
            // loop of 2 and a time of 5.3, the time becomes 1.3.
            _time %= _loop;
        }
        foreach (var (light, controller) in _lights)
        {
            if (GodotObject.IsInstanceValid(light))
            {
                light.Light.Color = controller.SampleVector3(_time);
            }
        }
        foreach (var (node, restEngine, track) in _nodes)
        {
            if (!GodotObject.IsInstanceValid(node))
            {
                continue;
            }
            if (track.SamplePositionOffset(_time) is { } position)
            {
                // Position keys are offsets from rest; the rest is added in source space before
                // the conversion to engine space.
                node.Position = GameSpace.V(restEngine + position);
            }
            if (track.SampleOrientation(_time) is { } orientation)
            {
                // Normalized so that interpolated keys do not hand Godot a non-unit quaternion.
                node.Quaternion = GameSpace.Q(orientation).Normalized();
            }
        }
        foreach (var (node, controller) in _scales)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                // Clamped to 1e-4 so a zero or negative key never gives a degenerate zero scale.
                node.Scale = Vector3.One * Math.Max(controller.SampleScalar(_time), 1e-4f);
            }
        }
        foreach (var (fade, controller) in _fades)
        {
            fade.Apply(controller.SampleScalar(_time));
        }
        foreach (var (illum, controller) in _illums)
        {
            illum.Apply(controller.SampleVector3(_time));
        }
        // The frame that reaches _end still samples and applies, so the last key values are
        // written before processing stops.
        if (!looping && _time >= _end)
        {
            SetProcess(false);
        }
    }

    public readonly record struct NodeKeys(Node3D Node, System.Numerics.Vector3 Rest, NodeTrack Track);

    private float _time;
    private float _end;
    private float _loop;
    private readonly List<(ModelLight Light, MdlController Controller)> _lights = new();
    private readonly List<NodeKeys> _nodes = new();
    private readonly List<(Node3D Node, MdlController Controller)> _scales = new();
    private readonly List<(MeshFade Fade, MdlController Controller)> _fades = new();
    private readonly List<(MeshIllum Illum, MdlController Controller)> _illums = new();

    public float Time => _time;
    public (int Fades, int Scales) Parts => (_fades.Count, _scales.Count);
    public bool Running => IsProcessing();
}
