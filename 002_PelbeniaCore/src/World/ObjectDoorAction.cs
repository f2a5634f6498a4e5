/*
 * Toggles a door from a non-walking owner once, then holds the action until a half-second wait has
 * passed.
 */
using System;

namespace Pelbenia.Core.World;

/// <summary>An object opening or closing a door in place, then waiting out the open or close.</summary>
public sealed class ObjectDoorAction : ObjectAction
{
    private DoorObject door;
    private bool open;
    /// <summary>Seconds waited after the door is toggled.</summary>
    public const float OpenWait = 0.5f;
    private bool _opened;

    public ObjectDoorAction(DoorObject door, bool open)
    {
        this.door = door;
        this.open = open;
    }

    internal override int ActionId => open ? 20 : 21;
    internal override uint TargetObject => door.Id;
    internal bool Opens => open;

    internal override SavedAction Save(GameWorld world) => Node(ActionId,
        ActionParameter.Object(door.Id), ActionParameter.Int(Saved?.Int(1) ?? 0));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // _opened limits the toggle to one call across the repeated updates of the wait.
        if (!_opened)
        {
            if (open)
            {
                // The open is deferred and checks again at run time that the door still exists;
                // the close happens immediately.
                world.Defer(() => { if (!door.Destroyed) world.OpenDoor(door, self, door.OpenSideFor(self.Position)); });
            }
            else
            {
                world.CloseDoor(door, self);
            }
            _opened = true;
        }
        // The wait is rounded up to whole grid ticks.
        return ReachedTick(world, ReferenceFrameGrid.TicksAtLeast(ReferenceFrameGrid.Ms(OpenWait)));
    }
}
