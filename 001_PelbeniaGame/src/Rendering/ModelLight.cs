using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// One placement of a scene light: registers with its model's scene lighting while in the tree.
/// </summary>
public partial class ModelLight : Godot.Node3D
{
    public required SceneLight Light { get; init; }

    private SceneLighting _owner;

    /// <summary>
    /// Registration goes through Attach's callback, so _owner is set only once a lighting has been
    /// found.
    /// </summary>
    public override void _EnterTree() => SceneLighting.Attach(this, lighting =>
    {
        _owner = lighting;
        lighting.AddLight(this);
    });

    public override void _ExitTree()
    {
        // _owner is null if Attach never called back, so there is nothing to remove.
        _owner?.RemoveLight(this);
        _owner = null;
        SceneLighting.Detach(this);
    }
}
