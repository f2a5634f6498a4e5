using Pelbenia.Core.Animation;
using Pelbenia.Core.Lighting;
using Godot;
using NQuaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// How the model is drawn over its materials (the stealth coat, the Force Sight look, the hologram set) and the
/// head look that turns one of its bones toward a target.
/// </summary>
public partial class AnimatedModel
{
    private ForceSightLook _sightLook = ForceSightLook.Plain;
    private Vector4 _sightColour;
    private MaterialFactory? _sightMaterials;
    private HeadLookController? _look;
    private int _lookBone = -1;
    private Func<Vector3?>? _lookTarget;
    private NQuaternion _lookLocal;
    private bool _lookStarted;

    /// <summary>Narrates the models' looks starting and ending (the world's follower trace).</summary>
    public static bool TraceLook { get; set; }

    /// <summary>The name the look trace gives the model.</summary>
    public string? LookLabel { get; set; }

    /// <summary>Whether the model draws the stealth coat.</summary>
    public bool StealthDraw { get; private set; }

    /// <summary>The hologram set the model's meshes draw in; null outside any.</summary>
    internal HologramDrawing.Group? Hologram { get; set; }

    /// <summary>
    /// Switches the model between its materials and the stealth coat: its meshes, its emitters and its followers;
    /// its shadow casters leave the shadow layer while the coat is on.
    /// </summary>
    public void SetStealthDraw(bool on, MaterialFactory materials)
    {
        if (StealthDraw == on)
            return;
        StealthDraw = on;
        foreach (var built in _built)
            StealthDrawing.SetMesh(built.Instance, on, materials);
        foreach (var (_, emitter) in _emitters)
            if (IsInstanceValid(emitter))
                emitter.SetStealthDraw(on);
        foreach (var child in Skeleton.GetChildren())
            if (child is MeshInstance3D caster && ShadowCasterMesh.Is(caster))
                StealthDrawing.SetCaster(caster, on);
        foreach (var attachment in _attachments)
            if (attachment is not null && IsInstanceValid(attachment))
                foreach (var child in attachment.GetChildren())
                    if (child is MeshInstance3D caster && ShadowCasterMesh.Is(caster))
                        StealthDrawing.SetCaster(caster, on);
        foreach (var caster in _danglyCasters)
            StealthDrawing.SetCaster(caster, on);
        StealthDrawing.Register(this, on);
        foreach (var follower in _followers)
            if (IsInstanceValid(follower))
                follower.SetStealthDraw(on, materials);
    }

    /// <summary>
    /// The look the model takes while Force Sight is on, and its colour; the followers take it too. With the sight
    /// on it shows at once, otherwise its materials are made ready.
    /// </summary>
    public void SetForceSightLook(ForceSightLook look, Vector4 colour, MaterialFactory materials)
    {
        _sightLook = look;
        _sightColour = colour;
        _sightMaterials = materials;
        bool tracked = look != ForceSightLook.Plain;
        ForceSightDrawing.Track(this, tracked);
        if (tracked && ForceSightDrawing.Active)
            ApplyForceSight(true);
        else if (tracked)
            foreach (var built in _built)
                ForceSightDrawing.Prepare(built.Instance, look, colour, materials);
        foreach (var follower in _followers)
            if (IsInstanceValid(follower))
                follower.SetForceSightLook(look, colour, materials);
    }

    /// <summary>Draws the meshes in the model's Force Sight look, or back in their materials.</summary>
    internal void ApplyForceSight(bool on)
    {
        if (_sightMaterials is not { } materials)
            return;
        foreach (var built in _built)
            ForceSightDrawing.SetMesh(built.Instance, on && !StealthDraw, _sightLook, _sightColour, materials);
    }

    /// <summary>Brings a mesh whose material changed back into the Force Sight look while the sight is on.</summary>
    public void RefreshForceSight(MeshInstance3D mesh)
    {
        if (_sightMaterials is { } materials && _sightLook != ForceSightLook.Plain && ForceSightDrawing.Active)
            ForceSightDrawing.SetMesh(mesh, true, _sightLook, _sightColour, materials);
    }

    /// <summary>Lays the hologram look over the meshes again after their materials changed.</summary>
    public void RefreshOverlay() => Hologram?.AddModel(this);

    /// <summary>
    /// Turns a bone toward a target within an arc (degrees each way), eased; the target is asked each frame, and
    /// while it answers null the bone eases back to the clips' pose.
    /// </summary>
    public void LookAt(string bone, float arcH, float arcV, Func<Vector3?> target)
    {
        _lookBone = FindBone(bone is { Length: > 0 } ? bone : HeadLook.DefaultBone);
        if (_lookBone < 0)
        {
            StopLooking();
            return;
        }
        _look = new HeadLookController(arcH, arcV);
        _lookTarget = target;
        _lookStarted = false;
        if (TraceLook)
            ConsoleLog.Print($"look: {LookLabel ?? Name} turns {Skeleton.GetBoneName(_lookBone)} within {_look.ArcH:0}/{_look.ArcV:0} degrees");
    }

    /// <summary>Eases the looking bone back to the clips' pose.</summary>
    public void StopLooking()
    {
        if (_look is { Stopping: false } look)
        {
            look.Stop();
            if (TraceLook)
                ConsoleLog.Print($"look: {LookLabel ?? Name} stops looking");
        }
    }

    /// <summary>Turns the looking bone over the clips' pose (in the pose arrays, before they reach the skeleton).</summary>
    private void ApplyLook(float dt)
    {
        if (_look is not { } look || _lookBone < 0)
            return;
        int bone = _lookBone;
        var clips = _rotation[bone];
        if (!_lookStarted)
        {
            _lookLocal = clips;
            _lookStarted = true;
        }
        Vector3? target = look.Stopping ? null : _lookTarget?.Invoke();
        if (target is { } point)
        {
            // The bone's parent in the world, in the game's space, with the bone's local pose on it.
            var parent = Skeleton.GetBoneParent(bone);
            var parentPose = parent >= 0 ? Skeleton.GetBoneGlobalPose(parent) : Transform3D.Identity;
            var toGame = new Transform3D(GameSpace.RootRotation, Godot.Vector3.Zero).AffineInverse();
            var world = toGame * Skeleton.GlobalTransform * parentPose
                * new Transform3D(new Basis(GameSpace.Q(_lookLocal)), GameSpace.V(_position[bone]));
            var boneWorld = Unit(GameSpace.N(world.Basis.GetRotationQuaternion()));
            _lookLocal = look.Look(_lookLocal, boneWorld, GameSpace.N(world.Origin), point, dt);
        }
        else if (!look.Stopping)
        {
            // No target for now (out of range): ease back to the clips' pose, ready to turn again.
            _lookLocal = HeadLook.Ease(_lookLocal, clips, dt);
        }
        else
        {
            _lookLocal = look.Fade(_lookLocal, clips, dt);
            if (look.Done)
            {
                _look = null;
                _lookTarget = null;
                return;
            }
        }
        _rotation[bone] = _lookLocal;
    }
}
