using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Steps every enrolled emitter once per frame, in the order they enrolled.
/// </summary>
public partial class EmitterPass : Node
{
    /// <summary>
    /// Pending and PendingDelta are parallel lists: index i of one always pairs with index i of the
    /// other, so they are added to and cleared together.
    /// </summary>
    private static readonly List<EmitterNode> Pending = new();
    private static readonly List<double> PendingDelta = new();
    private static EmitterPass _instance;

    // Set in _EnterTree, cleared in _ExitTree.
    private static bool _inTree;

    private EmitterPass()
    {
        Name = "EmitterPass";
        // Runs whatever the pause state; FrameOrder fixes where it ticks in the frame.
        ProcessMode = ProcessModeEnum.Always;
        FrameOrder.Place(this, FrameOrder.EmitterPass);
    }

    /// <summary>
    /// Queue one emitter for the next pass with the delta it was due. Returns false, and sets the
    /// pass up, when the pass is not in the tree yet, so the caller keeps driving itself.
    /// </summary>
    internal static bool Enrol(EmitterNode emitter, double delta)
    {
        // While the pass is missing, freed or not yet entered, the caller steps itself this frame;
        // the deferred AddChild means enrolling starts only on a later frame.
        if (!_inTree || _instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            Ensure(emitter);
            return false;
        }

        Pending.Add(emitter);
        PendingDelta.Add(delta);
        return true;
    }

    private static void Ensure(Node from)
    {
        if (_instance != null && GodotObject.IsInstanceValid(_instance)) return;

        // A new instance is not in the tree until the deferred AddChild runs, so _inTree is reset
        // to keep Enrol refusing until _EnterTree.
        _inTree = false;
        _instance = new EmitterPass();
        // An emitter outside the tree has no SceneTree of its own, so the main loop's root is used
        // instead.
        var root = from.IsInsideTree() ? from.GetTree().Root : ((SceneTree)Engine.GetMainLoop()).Root;
        root.CallDeferred(Node.MethodName.AddChild, _instance);
    }

    public override void _EnterTree() => _inTree = true;

    public override void _ExitTree()
    {
        _inTree = false;
        // Queued emitters are dropped when the pass leaves the tree; their owners drive themselves
        // again through Enrol returning false.
        Pending.Clear();
        PendingDelta.Clear();
    }

    public override void _Process(double delta)
    {
        if (Pending.Count == 0) return;

        for (int i = 0; i < Pending.Count; i++)
        {
            var emitter = Pending[i];

            // Freed or taken out of the tree since enrolling.
            if (!GodotObject.IsInstanceValid(emitter)) continue;
            if (!emitter.IsInsideTree()) continue;

            emitter.PassUpdate(PendingDelta[i]);
        }

        // Every queue is one frame deep: emitters must enrol again each frame to be stepped.
        Pending.Clear();
        PendingDelta.Clear();
    }
}
