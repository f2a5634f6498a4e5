using System;
using System.Collections.Generic;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game;

// Updates the animated models and emitters of one process group. An owner that runs on its own
// process thread gets one of these as an internal child, and every model and emitter under it
// updates here instead of through its own _Process.
//
// Each member removes itself before its owner frees it, so the lists never hold an object Godot
// has freed.
public sealed partial class GroupUpdater : Node
{
    // Under the owner, so it goes when the owner goes.
    static readonly NodePath PathFromOwner = new("GroupUpdater");

    /// <summary>
    /// Only one updater per owner; a second call while one already exists does nothing.
    /// </summary>
    internal static void AddTo(Node owner)
    {
        if (owner.GetNodeOrNull(PathFromOwner) != null)
            return;
        owner.AddChild(new GroupUpdater(), false, InternalMode.Front);
    }

    /// <summary>
    /// The updater belongs to the nearest ancestor with its own process thread group; a member
    /// under no such ancestor, or one with no updater added, gets null.
    /// </summary>
    internal static GroupUpdater For(Node member)
    {
        for (var node = member.GetParent(); node != null; node = node.GetParent())
            if (node.ProcessThreadGroup != Node.ProcessThreadGroupEnum.Inherit)
                return node.GetNodeOrNull<GroupUpdater>(PathFromOwner);
        return null;
    }

    readonly TreeOrderedNodes<AnimatedModel> _models = new();
    readonly TreeOrderedNodes<EmitterNode> _emitters = new();

    private GroupUpdater()
    {
        Name = "GroupUpdater";
        // Always, so the updater keeps running while paused; each member's own CanProcess decides
        // whether it updates.
        ProcessMode = ProcessModeEnum.Always;
    }

    bool HasMembers => _models.Count > 0 || _emitters.Count > 0;

    /// <summary>
    /// Starts off when no member has joined yet; Join turns processing back on.
    /// </summary>
    public override void _Ready() => SetProcess(HasMembers);

    internal void Join(AnimatedModel model) { _models.Add(model); SetProcess(true); }
    internal void Leave(AnimatedModel model) => _models.Remove(model);
    internal void Join(EmitterNode emitter) { _emitters.Add(emitter); SetProcess(true); }
    internal void Leave(EmitterNode emitter) => _emitters.Remove(emitter);

    public override void _Process(double delta)
    {
        // Each pass reads only the count of members present when it began, so a member that joins
        // during a pass first updates on the next frame.
        var models = _models.BeginPass();
        var emitters = _emitters.BeginPass();
        try
        {
            // A slot can read null when its member left during this pass; the remaining members
            // still run.
            for (var i = 0; i < models; i++)
            {
                var model = _models[i];
                if (model == null || !model.CanProcess())
                    continue;
                // One failing member must not stop the others.
                try { model.FrameUpdate(delta); }
                catch (Exception e) { GD.PushError($"AnimatedModel {model.Name}: {e}"); }
            }
            for (var i = 0; i < emitters; i++)
            {
                var emitter = _emitters[i];
                if (emitter != null && emitter.CanProcess())
                    try { emitter.GroupProcess(delta); }
                    catch (Exception e) { GD.PushError($"EmitterNode {emitter.Name}: {e}"); }
            }
        }
        finally
        {
            // EndPass runs even if a pass throws, so a pass is never left open into the next
            // frame.
            _models.EndPass();
            _emitters.EndPass();
        }

        // Nothing left to update: stay off until a member joins.
        if (!HasMembers)
            SetProcess(false);
    }
}
