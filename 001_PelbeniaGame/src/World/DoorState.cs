namespace Pelbenia.Game.World;

/// <summary>A door's open state as <see cref="Pelbenia.Core.World.DoorObject.OpenState"/> numbers it: 0 closed, 1 and 2 open
/// to either side, 3 destroyed.</summary>
public enum DoorState
{
    Closed = 0,
    Open1 = 1,
    Open2 = 2,
    Destroyed = 3,
}
