
namespace Pelbenia.Game.Rendering;

/// <summary>
/// A mesh registered against its model's scene lighting.
/// </summary>
/// <remarks>
/// The registration waits until the mesh is in the tree and under a model root, then attaches
/// to that model's scene lighting. Meshes outside a model are left untouched.
/// </remarks>
public static class LitMesh
{
    /// <summary>The node meta that marks a prop's head part.</summary>
    public static readonly Godot.StringName HeadPartMeta = "pelbenia_head_part";

    /// <summary>
    /// A new mesh instance, registered with its model's scene lighting once it enters the tree.
    /// </summary>
    public static Godot.MeshInstance3D Create()
    {
        var mesh = new Godot.MeshInstance3D();
        // A null caster registers the mesh itself instead of a shadow caster.
        LitMeshRegistration.Connect(mesh, null);
        return mesh;
    }

    /// <summary>
    /// Marks a mesh as a prop's head part.
    /// </summary>
    public static void SetHeadPart(Godot.MeshInstance3D mesh) => mesh.SetMeta(HeadPartMeta, true);

    /// <summary>True if the node carries the head part mark.</summary>
    public static bool IsHeadPart(Godot.Node node) => node.HasMeta(HeadPartMeta);
}

/// <summary>
/// The tree/model connection behind <see cref="LitMesh"/>: adds the mesh, or the shadow caster
/// when one is given, to the model's scene lighting on entering the tree and removes it on exit.
/// </summary>
internal sealed class LitMeshRegistration
{
    private readonly Godot.MeshInstance3D _mesh;
    private readonly ShadowCaster? _caster;
    private SceneLighting _owner;
    private Godot.Node3D _model;

    private LitMeshRegistration(Godot.MeshInstance3D mesh, ShadowCaster? caster)
    {
        _mesh = mesh;
        _caster = caster;
    }

    internal static void Connect(Godot.MeshInstance3D mesh, ShadowCaster? caster)
    {
        var registration = new LitMeshRegistration(mesh, caster);
        mesh.TreeEntered += registration.Entered;
        // TreeExiting fires while the mesh is still in the tree, so the removal happens before the
        // node leaves.
        mesh.TreeExiting += registration.Exiting;
    }

    private void Entered()
    {
        // This is resolved again on every entry, because a reparented mesh may sit under a
        // different model.
        _model = SceneLighting.ModelRootOf(_mesh);
        if (_model == null) return;
        SceneLighting.Attach(_mesh, Register);
    }

    private void Register(SceneLighting lighting)
    {
        _owner = lighting;
        if (_caster is { } caster) lighting.AddCaster(_model, _mesh, caster);
        else lighting.AddMesh(_model, _mesh);
    }

    private void Exiting()
    {
        // _model is kept from Entered, so removal uses the same model the mesh was added under,
        // even after reparenting.
        if (_model != null)
        {
            if (_owner != null)
            {
                if (_caster.HasValue) _owner.RemoveCaster(_model, _mesh);
                else _owner.RemoveMesh(_model, _mesh);
            }
        }
        _owner = null;
        // Detach runs even without an owner, to cancel an Attach that has not called back yet.
        SceneLighting.Detach(_mesh);
    }
}
