using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.World;

public static class JumpGhost
{
    // Fade length of the ghost left behind.
    public const float Duration = 0.3f;

    // A shot shorter than this is too short to follow the move with the eye.
    // Covers the whole fade.
    public const double MinShotSeconds = 0.3;

    // Distance between the previous camera position and the new one that
    // counts as a cut rather than a move: the follow cam closing in on a fight is
    // why this isn't zero. ~2m is past that small travel but under any jump.
    public const float CutDistance = 2f;

    // cos of the angle between the two look directions, about 45 degrees.
    public const float CutTurnCos = 0.7071f;

    // Leaves a duplicate of the model under `parent`, placed at `at`, that fades
    // out over Duration. The original stays the live object.
    public static Node3D Leave(Node3D model, Transform3D at, Node parent, GameWorld world)
    {
        // Either node may already have been freed; with nothing to copy or nowhere to put it, no
        // ghost is left and null comes back.
        if (!GodotObject.IsInstanceValid(model) || !GodotObject.IsInstanceValid(parent)) return null;
        using var scope = Profiler.Scope("JumpGhost.Leave");
        // Flags 0 copies the tree without signals, groups or scripts, so the copy runs none of the
        // model's behaviour.
        if (model.Duplicate(0) is not Node3D ghost) return null;

        // The copy keeps no collision, lights, sound or particles.
        Strip(ghost);
        ghost.Name = "JumpGhost";
        ghost.Visible = true;
        // The global transform is set only after AddChild, because it is resolved against the
        // parent chain the ghost has just joined.
        parent.AddChild(ghost);
        ghost.GlobalTransform = at;
        // The fade is a child of the ghost, so it goes when the ghost does.
        ghost.AddChild(new ObjectFade(ghost, world, Duration));

        return ghost;
    }

    private static void Strip(Node node)
    {
        // Backwards, so removing a child keeps the indices still to visit valid.
        for (var i = node.GetChildCount() - 1; i >= 0; i--)
        {
            var child = node.GetChild(i);
            if (child is CollisionObject3D or Light3D or AudioStreamPlayer3D
                or MultiMeshInstance3D or GpuParticles3D or CpuParticles3D)
            {
                node.RemoveChild(child);
                // Free rather than QueueFree: the stripped nodes are gone before the ghost enters
                // the tree and never spend a frame in it.
                child.Free();
            }
            else Strip(child);
        }
    }

    // Tracks when the view last cut: a change of camera, a jump in its position
    // or a sharp turn in its look direction.
    public sealed class CutClock
    {
        // The camera's change, measured between frames.
        private double _lastTime = double.NegativeInfinity;
        private ulong _cameraId;
        private Transform3D _last;
        private double _cutAt = double.NegativeInfinity;

        public void Update(Camera3D camera, double time)
        {
            // Time running backwards is a restart: forget the last cut.
            if (time < _lastTime) _cutAt = double.NegativeInfinity;
            _lastTime = time;

            if (camera == null)
            {
                // With no camera every frame counts as a cut, and the zero id makes the next real
                // camera one as well.
                _cameraId = 0;
                _cutAt = time;
                return;
            }
            // Switching to another camera is a cut on its own.
            var t = camera.GlobalTransform;
            var id = camera.GetInstanceId();
            // On the first camera _last is still the default transform, but the id change already
            // marks the cut.
            if (id != _cameraId
                || t.Origin.DistanceTo(_last.Origin) > CutDistance
                || (-t.Basis.Z).Dot(-_last.Basis.Z) < CutTurnCos) _cutAt = time;
            _cameraId = id;
            _last = t;
        }

        // Marks a cut from outside: the shot it describes is over.
        public void Cut(double time) => _cutAt = time;

        // Covers the whole fade: a shot younger than this is not settled.
        public bool Settled(double time) => time - _cutAt >= MinShotSeconds;
    }
}
