using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// What a model's layer stack came to this frame, resolved per node (MINIGAMES.md P8): its offset, turn, alpha and
/// self-illumination blended by the weights (G.374-G.380), and its particle emitters with their loop cycle (G.312-G.315).
/// <see cref="Stamp"/> counts the passes; a node not written in a pass keeps its earlier state.
/// </summary>
public sealed class MiniModelPose
{
    private readonly MdlModel _model;
    private readonly Vector3[] _rest;

    // pacing: a track whose share of a node's blend has dropped is read a step back, so it leaves at what it wrote
    // (G.376, G.379, G.380)
    private const int Channels = 5;
    /// <summary>
    /// One entry per node and channel; it holds the pass that last touched it, so the per-pass data
    /// needs no clearing.
    /// </summary>
    private readonly int[] _touchedAt;
    private readonly float[] _heldShare;
    /// <summary>
    /// _heldShare multiplies the raw weights; this one multiplies the blend curve's shares for the
    /// same touches.
    /// </summary>
    private readonly float[] _heldShareRef;
    private readonly Vector3[] _heldPosition;
    private readonly Vector3[] _heldIllum;
    private readonly Vector3[] _heldColor;
    private readonly Quaternion[] _heldOrientation;
    private readonly float[] _heldAlpha;

    public Matrix4x4 World { get; private set; } = Matrix4x4.Identity;

    internal MiniModelPose(MdlModel model)
    {
        _model = model;
        var nodes = model.NodeList;
        int count = nodes.Count;
        _rest = new Vector3[count];
        Position = new Vector3[count];
        Orientation = new Quaternion[count];
        Alpha = new float[count];
        Illum = new Vector3[count];
        IllumKeyed = new bool[count];
        LightColor = new Vector3[count];
        LightKeyed = new bool[count];
        ChangedAt = new int[count];
        EmitterTop = new ClipRecord[count];
        EmitterControllers = new IReadOnlyList<MdlController>[count];
        EmitterLoop = new float[count];
        // Channels per node are 0 position, 1 orientation, 2 alpha, 3 self-illumination and 4
        // light color, at index node*5+channel.
        _touchedAt = new int[count * Channels];
        _heldShare = new float[count * Channels];
        _heldShareRef = new float[count * Channels];
        _heldPosition = new Vector3[count];
        _heldOrientation = new Quaternion[count];
        _heldAlpha = new float[count];
        _heldIllum = new Vector3[count];
        _heldColor = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            var node = nodes[i];
            _rest[i] = node.Position;
            Position[i] = node.Position;
            Orientation[i] = node.Orientation;
            Alpha[i] = RestAlpha(node);
        }
    }

    /// <summary>A node's rest alpha: its first alpha sample, or 1 without one.</summary>
    public static float RestAlpha(MdlNode node)
    {
        var controller = node.GetController(MdlControllerType.MeshAlpha);
        return controller is { RowCount: > 0 } ? controller.Values[0] : 1f;
    }

    /// <summary>The pass this pose was last written under.</summary>
    public int Stamp { get; private set; }
    public Vector3[] Position { get; }
    public Quaternion[] Orientation { get; }
    public float[] Alpha { get; }
    public Vector3[] Illum { get; }
    public bool[] IllumKeyed { get; }
    /// <summary>Light node: linear color.</summary>
    public Vector3[] LightColor { get; }
    public bool[] LightKeyed { get; }
    public int[] ChangedAt { get; }
    public ClipRecord?[] EmitterTop { get; }
    public IReadOnlyList<MdlController>?[] EmitterControllers { get; }
    public float[] EmitterLoop { get; }
    public int Detonations { get; private set; }

    /// <summary>Only the world matrix, once a pose has been captured.</summary>
    internal void CaptureWorld(Matrix4x4 world)
    {
        // Before the first capture the pose holds no layers, so a world move alone is not stamped.
        if (Stamp == 0 || World == world) return;
        Stamp++;
        World = world;
    }

    internal void Capture(IReadOnlyList<ClipRecord> layers, Matrix4x4 world, int detonations)
    {
        Stamp++;
        World = world;
        Detonations = detonations;
        // Emitters are owned afresh each pass; a node no layer writes this pass has no emitter
        // owner.
        Array.Clear(EmitterTop);
        _touched.Clear();
        // Applied bottom layer to top, so the top layer blends last and weighs most.
        for (int i = layers.Count - 1; i >= 0; i--) ApplyWithEvicted(layers[i]);
        PaceHeldShares();                             // a track that no longer provides holds at its pass's turn
    }

    /// <summary>Evicted layers are applied first, so the layer that replaced them blends over them (G.238).</summary>
    private void ApplyWithEvicted(ClipRecord record)
    {
        if (record.Evicted is { } evicted) ApplyWithEvicted(evicted);
        // A queued layer is not shown, but the layers it evicted still are.
        if ((record.Flags & ClipFlags.Queue) == 0) Apply(record);
    }

    /// <summary>First touch of a node's channel this pass; every touch counts into how much the channel still holds.</summary>
    private void Touch(int i, int channel, float w, float f)
    {
        int k = i * Channels + channel;
        // The first touch in a pass saves the value the pass started from, to blend back toward
        // later.
        if (_touchedAt[k] != Stamp)
        {
            _touchedAt[k] = Stamp;
            _heldShare[k] = 1f;
            _heldShareRef[k] = 1f;
            _touched.Add(k);
            switch (channel)
            {
                case 0: _heldPosition[i] = Position[i]; break;
                case 1: _heldOrientation[i] = Orientation[i]; break;
                case 2: _heldAlpha[i] = Alpha[i]; break;
                case 3: _heldIllum[i] = Illum[i]; break;
                default: _heldColor[i] = LightColor[i]; break;
            }
        }
        // After touches at weights 0.5 and 0.5 the share left is 0.25.
        _heldShare[k] *= 1f - w;
        _heldShareRef[k] *= 1f - f;
    }

    /// <summary>
    /// Closes the pass (G.376, G.379, G.380): a channel whose share has fallen is read a step back, so a layer fading
    /// or winding out holds at what it wrote rather than sliding to the layers that still take turns.
    /// </summary>
    private void PaceHeldShares()
    {
        // With one touch (alone at a full weight, or against the rest pose) the pass already reads from the track.
        for (int t = 0; t < _touched.Count; t++)
        {
            int k = _touched[t];
            float share = _heldShare[k];
            float reference = _heldShareRef[k];
            // Skipped where nothing is left of the old value, where curve and weight agree, or
            // where nothing blended at all.
            if (share <= 0 || share == reference || 1 - share < 1e-6f) continue;
            // For one touch at weight 0.5 with a curve share of 0.25, share is 0.5 and reference
            // 0.75, so e is 0.5 and the net move is a quarter.
            float e = (1 - reference) / (1 - share);     // (1-held)/(1-now) (G.376, G.379)
            int i = k / Channels;
            switch (k % Channels)
            {
                case 0: Position[i] = Vector3.Lerp(_heldPosition[i], Position[i], e); break;
                case 1: Orientation[i] = Quaternion.Normalize(Quaternion.Slerp(_heldOrientation[i], Orientation[i], e)); break;
                case 2: Alpha[i] = Math.Clamp(_heldAlpha[i] + (Alpha[i] - _heldAlpha[i]) * e, 0f, 1f); break;
                case 3: Illum[i] = Vector3.Lerp(_heldIllum[i], Illum[i], e); break;
                default: LightColor[i] = Vector3.Lerp(_heldColor[i], LightColor[i], e); break;
            }
        }
    }

    private void Apply(ClipRecord record)
    {
        var binding = BindingOf(record.Clip.Animation);
        float time = record.Time;
        // A layer at weight 0 or below writes nothing and owns no emitter.
        float w = Math.Clamp(record.Weight, 0f, 1f);
        if (w <= 0) return;
        // the blend curve's share for this frame's change of weight
        float f = w >= 1f ? 1f : (record.PreviousWeight < w ? BlendCurve.Step(record.Transition, record.PreviousWeight, w)
            : record.PreviousWeight > w ? BlendCurve.FadeStep(record.Transition, record.FadeFrom, record.PreviousWeight, w) : w);

        var nodes = binding.Nodes;
        for (int t = 0; t < nodes.Length; t++)
        {
            int i = nodes[t];
            var track = binding.Tracks[t];
            if (track != null)
            {
                if (track.SamplePositionOffset(time) is { } offset)
                {
                    Touch(i, 0, w, f);
                    var target = _rest[i] + offset;
                    Position[i] = w >= 1f ? target : Vector3.Lerp(Position[i], target, w);
                    ChangedAt[i] = Stamp;
                }
                if (track.SampleOrientation(time) is { } orientation)
                {
                    Touch(i, 1, w, f);
                    Orientation[i] = w >= 1f ? orientation : Quaternion.Normalize(Quaternion.Slerp(Orientation[i], orientation, w));
                    ChangedAt[i] = Stamp;
                }
                if (track.SampleSelfIllum(time) is { } illum)
                {
                    // A node's first illumination or light color has nothing real to blend from,
                    // so it is taken whole.
                    bool fresh = !IllumKeyed[i];             // a first reading is taken whole
                    Touch(i, 3, fresh ? 1f : w, fresh ? 1f : f);
                    Illum[i] = fresh || w >= 1f ? illum : Vector3.Lerp(Illum[i], illum, w);
                    IllumKeyed[i] = true;
                }
            }
            if (binding.Alphas[t] is { } alphaController)
            {
                // Alpha keyframes (MdlControllerType.MeshAlpha) are opacity samples 0..1.
                Touch(i, 2, w, f);
                float s = Math.Clamp(alphaController.SampleScalar(time), 0f, 1f);
                Alpha[i] = w >= 1f ? s : Alpha[i] + (s - Alpha[i]) * w;
            }
            if (binding.Colors[t] is { } lightColor)
            {
                bool fresh = !LightKeyed[i];
                Touch(i, 4, fresh ? 1f : w, fresh ? 1f : f);
                var c = lightColor.SampleVector3(time);
                LightColor[i] = fresh || w >= 1f ? c : Vector3.Lerp(LightColor[i], c, w);
                LightKeyed[i] = true;
            }
        }

        // a one-shot emitter has no loop; a looping one cycles over the clip's length (G.312)
        float loop = (record.Flags & ClipFlags.FireAndForget) != 0 ? 0f : record.Clip.Length;
        for (int t = 0; t < binding.EmitterNodes.Length; t++)
        {
            int i = binding.EmitterNodes[t];
            // the last layer applied over this node owns its emitter
            EmitterTop[i] = record;
            EmitterControllers[i] = binding.EmitterControllers[t];
            EmitterLoop[i] = loop;
        }
    }

    /// <summary>
    /// A node's animated world matrix: its posed transform composed up the hierarchy; nodes outside the model's
    /// node list keep their rest transform.
    /// </summary>
    public Matrix4x4 NodeTransform(MdlNode node)
    {
        var world = Matrix4x4.Identity;
        // Each step puts the child's matrix before its parent's, so the product maps from the node
        // to the model root.
        for (var n = node; n != null; n = n.Parent)
        {
            int i = _model.IndexOf(n);
            var p = i >= 0 ? Position[i] : n.Position;
            var o = i >= 0 ? Orientation[i] : n.Orientation;
            world *= Matrix4x4.CreateFromQuaternion(o) * Matrix4x4.CreateTranslation(p);
        }
        return world;
    }

    private Binding BindingOf(MdlAnimation animation)
    {
        if (_bindings.TryGetValue(animation, out var existing)) return existing;

        // The clip made from an animation is cached with it, so its track slots stay valid for the
        // binding.
        if (!_clips.TryGetValue(animation, out var clip)) _clips[animation] = clip = new(animation);

        var nodes = new List<int>();
        var tracks = new List<NodeTrack?>();
        var alphas = new List<MdlController?>();
        var colors = new List<MdlController?>();
        var emitterNodes = new List<int>();
        var emitterControllers = new List<IReadOnlyList<MdlController>>();
        foreach (var (node, binding) in AnimationBinding.Bind(_model, animation.Root))
        {
            int i = _model.IndexOf(node);
            // Nodes outside the model's node list, and bindings with no controllers, are passed
            // over.
            if (i < 0 || binding.Controllers.Count == 0) continue;
            int slot = clip.TrackOf(binding);
            var alpha = binding.GetController(MdlControllerType.MeshAlpha) is { RowCount: > 0 } a ? a : null;
            // Light color is used only on light nodes, and only when it has at least three
            // columns.
            var color = node.Light is not null && binding.GetController(MdlControllerType.LightColor) is { RowCount: > 0 } lc && lc.Columns >= 3 ? lc : null;
            if (slot >= 0 || alpha != null || color != null)
            {
                nodes.Add(i);
                tracks.Add(slot >= 0 ? clip.Tracks[slot] : null);
                alphas.Add(alpha);
                colors.Add(color);
            }
            if (node.Emitter != null)
            {
                emitterNodes.Add(i);
                emitterControllers.Add(binding.Controllers);
            }
        }
        return _bindings[animation] = new()
        {
            Nodes = nodes.ToArray(),
            Tracks = tracks.ToArray(),
            Alphas = alphas.ToArray(),
            Colors = colors.ToArray(),
            EmitterNodes = emitterNodes.ToArray(),
            EmitterControllers = emitterControllers.ToArray(),
        };
    }

    private readonly Dictionary<MdlAnimation, Binding> _bindings = new();
    private readonly Dictionary<MdlAnimation, AnimationClip> _clips = new();
    private readonly List<int> _touched = new();                    // the channels touched this pass (each at most once)

    private sealed class Binding
    {
        public required int[] Nodes;
        public required NodeTrack?[] Tracks;
        public required MdlController?[] Alphas;
        public required MdlController?[] Colors;
        public required int[] EmitterNodes;
        public required IReadOnlyList<MdlController>[] EmitterControllers;
    }
}
