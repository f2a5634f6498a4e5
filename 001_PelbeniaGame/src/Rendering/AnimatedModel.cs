using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Godot;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// An animatable model as <see cref="ModelBuilder.BuildAnimated"/> makes it: one Skeleton3D bone per MDL node (bone
/// i is the model's node i), the meshes skinned to the skeleton or hung on their bone's attachment, and the clips,
/// overlays, look and looks (stealth, Force Sight, hologram) that pose and draw it. The bones hold the model's own
/// Z-up space; the node is placed like any other model root.
/// </summary>
public partial class AnimatedModel : Node3D
{
    /// <summary>A mesh the builder made for a node, kept for retexturing and the looks.</summary>
    public readonly record struct BuiltMesh(MdlNode Node, MeshInstance3D Instance, bool AlphaOne);

    private readonly List<BuiltMesh> _built = [];
    private readonly List<(int Bone, EmitterNode Emitter)> _emitters = [];
    private readonly List<MeshInstance3D> _danglyCasters = [];
    private readonly List<(int Bone, AnimationTracks.MeshFade Fade)> _fades = [];
    private readonly List<(int Bone, AnimationTracks.MeshIllum Illum)> _illums = [];
    private readonly List<AnimatedModel> _followers = [];
    private readonly Dictionary<string, int> _boneOf = new(StringComparer.OrdinalIgnoreCase);
    private BoneAttachment3D?[] _attachments = [];
    private IReadOnlyList<MdlNode> _nodes = [];
    private GroupUpdater? _group;
    private StaticModel? _hungItem;
    private bool _posed;

    /// <summary>The compiled model the bones stand for.</summary>
    public MdlModel Model { get; private set; } = null!;

    /// <summary>The skeleton, one bone per model node.</summary>
    public Skeleton3D Skeleton { get; private set; } = null!;

    /// <summary>The texture that replaces the model's own; <see cref="ModelBuilder.Retexture"/> changes it.</summary>
    public string? TextureOverride { get; set; }

    /// <summary>The environment map that replaces the model's own.</summary>
    public string? EnvOverride { get; init; }

    /// <summary>The shading scope the meshes were built with.</summary>
    public ObjectShadingScope Shading { get; init; }

    /// <summary>The part tint the meshes were built with; null keeps the textures' colours.</summary>
    public Vector3? Tint { get; init; }

    /// <summary>The field kind the meshes were built with.</summary>
    public ObjectFieldKind Field { get; init; }

    /// <summary>The meshes built for the model's nodes.</summary>
    public IReadOnlyList<BuiltMesh> BuiltMeshes => _built;

    /// <summary>The emitters hung on the bones.</summary>
    public IReadOnlyList<(int Bone, EmitterNode Emitter)> Emitters => _emitters;

    /// <summary>The models that follow this one's clips (a creature's head).</summary>
    public IReadOnlyList<AnimatedModel> Followers => _followers;

    /// <summary>Whether the model is in the tree with no pose written since it entered (it draws the bind pose).</summary>
    public bool PosePending => IsInsideTree() && !_posed;

    /// <summary>Whether the model holds its pose, its clocks standing, while it is not drawn.</summary>
    public bool HoldsPoseWhenUndrawn { get; private set; }

    /// <summary>Whether the model held its pose at its last frame, not being drawn.</summary>
    public bool HoldingPose { get; private set; }

    /// <summary>How a follower finds its own clip of a name the model it follows plays; null plays nothing on it.</summary>
    public Func<string, Pelbenia.Game.World.ClipBinding?>? ResolveOwnClip { get; set; }

    /// <summary>Takes the skeleton the builder made, with the model's node names in bone order.</summary>
    internal void Initialize(MdlModel model, Skeleton3D skeleton, List<string> boneNames)
    {
        Model = model;
        Skeleton = skeleton;
        _nodes = model.NodeList;
        _attachments = new BoneAttachment3D?[boneNames.Count];
        // The first bone of a name wins, as the model's own node lookup does.
        for (int bone = 0; bone < boneNames.Count; bone++)
            _boneOf.TryAdd(boneNames[bone], bone);
        InitializeClips();
    }

    /// <summary>The bone of a node name, ignoring case; -1 when the model has no such node.</summary>
    public int FindBone(string name) => _boneOf.TryGetValue(name, out int bone) ? bone : -1;

    /// <summary>The node that follows a bone, made on first use: what hangs on the bone hangs under it.</summary>
    public Node3D GetAttachment(int bone)
    {
        if (_attachments[bone] is { } attachment && IsInstanceValid(attachment))
            return attachment;
        attachment = new BoneAttachment3D { Name = Skeleton.GetBoneName(bone), BoneIdx = bone };
        Skeleton.AddChild(attachment);
        return _attachments[bone] = attachment;
    }

    /// <summary>The attachment of a named node; null when the model has no such node.</summary>
    public Node3D? GetAttachment(string name) => FindBone(name) is var bone and >= 0 ? GetAttachment(bone) : null;

    /// <summary>
    /// Registers a mesh hung on a bone: one that <paramref name="fades"/> takes its node's alpha keys (relative to its
    /// <paramref name="partAlpha"/>, through its per-instance alpha when <paramref name="blended"/>) and its
    /// self-illumination keys; <paramref name="alpha"/> is where it starts.
    /// </summary>
    internal void AddMesh(int bone, MeshInstance3D instance, bool fades, float alpha, bool blended, float partAlpha)
    {
        if (!fades)
            return;
        var fade = new AnimationTracks.MeshFade(instance, partAlpha, blended);
        fade.Apply(alpha);
        _fades.Add((bone, fade));
        _illums.Add((bone, new AnimationTracks.MeshIllum(instance)));
    }

    /// <summary>Records a mesh built for a node.</summary>
    internal void AddBuiltMesh(MdlNode node, MeshInstance3D instance, bool alphaOne) => _built.Add(new(node, instance, alphaOne));

    /// <summary>Records an emitter hung on a bone; the clips drive its keys.</summary>
    internal void AddEmitter(int bone, EmitterNode emitter) => _emitters.Add((bone, emitter));

    /// <summary>Records the shadow caster of a dangly mesh, which the stealth look takes off the shadow layer.</summary>
    internal void AddDanglyCaster(MeshInstance3D caster) => _danglyCasters.Add(caster);

    /// <summary>Makes <paramref name="follower"/> play its own clip of each name this model plays.</summary>
    public void AddFollower(AnimatedModel follower)
    {
        if (!_followers.Contains(follower))
            _followers.Add(follower);
    }

    /// <summary>
    /// Hangs an item model on this one (the head's item): it plays its own animation of each clip this model plays,
    /// where it has one.
    /// </summary>
    public void SetHungItem(StaticModel? item)
    {
        _hungItem = item;
        if (item is not null && CurrentAnimation is { } playing && item.Has(playing))
            item.Play(playing, _base?.Loop ?? false);
    }

    /// <summary>From now on the model holds its pose, its clocks standing, while it is not drawn.</summary>
    public void HoldPoseWhenUndrawn() => HoldsPoseWhenUndrawn = true;

    /// <summary>The model's dangly meshes, and the farthest any of their vertices stands from its rest place.</summary>
    public (int Count, float Offset) DanglyState()
    {
        int count = 0;
        float offset = 0f;
        foreach (var built in _built)
        {
            if (!IsInstanceValid(built.Instance) || DanglyMeshNode.Of(built.Instance) is not { } dangly)
                continue;
            count++;
            var simulation = dangly.Simulation;
            var rest = simulation.Rest;
            for (int i = 0; i < rest.Length && i < simulation.Positions.Length; i++)
                offset = Math.Max(offset, Vector3.Distance(simulation.Positions[i], rest[i]));
        }
        return (count, offset);
    }

    /// <summary>Where a named node is in the world now (Godot space); null when the model has no such node.</summary>
    public Godot.Vector3? NodeGlobalPosition(string name)
    {
        int bone = FindBone(name);
        if (bone < 0)
            return null;
        return Skeleton.GlobalTransform * Skeleton.GetBoneGlobalPose(bone).Origin;
    }

    /// <summary>Every bone's posed transform in the skeleton's space, by bone.</summary>
    public Matrix4x4[] PosedBoneGlobals()
    {
        var bones = new Matrix4x4[Skeleton.GetBoneCount()];
        for (int bone = 0; bone < bones.Length; bone++)
            bones[bone] = GameSpace.M(Skeleton.GetBoneGlobalPose(bone));
        return bones;
    }

    /// <summary>
    /// Where node <paramref name="to"/> stands in node <paramref name="from"/>'s frame at a time of a clip (its
    /// translation keys scaled by <paramref name="positionScale"/>), whatever the model plays now; null when the model
    /// lacks either node.
    /// </summary>
    public Transform3D? SampleRelative(Pelbenia.Core.Animation.AnimationClip clip, float time, float positionScale, string from, string to)
    {
        int a = FindBone(from), b = FindBone(to);
        if (a < 0 || b < 0)
            return null;
        var binding = Pelbenia.Core.Animation.AnimationBinding.For(Model, clip);
        Matrix4x4 Global(int bone)
        {
            var world = Matrix4x4.Identity;
            for (MdlNode? node = _nodes[bone]; node != null; node = node.Parent)
            {
                var track = binding.TrackFor(node);
                var position = node.Position + (track?.SamplePositionOffset(time) ?? Vector3.Zero) * positionScale;
                var orientation = track?.SampleOrientation(time) ?? node.Orientation;
                world *= Matrix4x4.CreateFromQuaternion(orientation) * Matrix4x4.CreateTranslation(position);
            }
            return world;
        }
        if (!Matrix4x4.Invert(Global(a), out var inverse))
            return null;
        return GameSpace.T(Global(b) * inverse);
    }

    public override void _EnterTree()
    {
        _posed = false;
        _group = GroupUpdater.For(this);
        _group?.Join(this);
        // With a group the group drives the model; without one its own _Process does.
        SetProcess(_group == null);
        UndrawnPoseLatePass.Ensure(this);
    }

    public override void _ExitTree()
    {
        _group?.Leave(this);
        _group = null;
    }

    public override void _Process(double delta) => FrameUpdate(delta);

    /// <summary>
    /// One frame: the clocks, weights and events advance; the skeleton is posed now when the model may be seen (or
    /// a forced clip plays), otherwise the model queues for the late gate, which poses it only if the camera has
    /// turned to it by then.
    /// </summary>
    internal void FrameUpdate(double delta)
    {
        if (Model is null)
            return;
        HoldingPose = HoldsPoseWhenUndrawn && !IsVisibleInTree();
        if (HoldingPose)
            return;
        float dt = (float)delta;
        Advance(dt);
        _poseSeconds += dt;
        if (_forced || InView(false))
            PoseNow();
        else if (IsVisibleInTree())
            UndrawnPoseLatePass.Add(this);
    }

    /// <summary>The late gate: poses a model that was out of view earlier in the frame, if it is in view now.</summary>
    internal void LateGate()
    {
        if (InView(true))
            PoseNow();
    }

    /// <summary>Whether the model is drawn and its bounding sphere meets the camera's frustum.</summary>
    private bool InView(bool late)
    {
        if (!IsVisibleInTree())
            return false;
        if (UndrawnPoseLatePass.Frustum(this, late) is not { } frustum)
            return true;
        var scale = GlobalTransform.Basis.Column0.Length();
        return frustum.Contains(GameSpace.N(GlobalPosition), Model.Radius * scale + 1f);
    }
}
