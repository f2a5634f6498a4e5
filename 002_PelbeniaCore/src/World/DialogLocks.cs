namespace Pelbenia.Core.World;

/// <summary>
/// The dialogue locks (head-tracking.md 8): an object that may not turn, or whose head may not
/// follow, in a conversation. An object's lock belongs to the module's world it was set in and
/// lapses with it; the player character's is keyed by its original player id and outlives the
/// module. The game hands one catalogue to each module's world in turn.
/// </summary>
public sealed class DialogLocks
{
    private readonly List<(DialogLock List, GameObject Object, GameWorld? World)> _objects = new();
    private readonly HashSet<(DialogLock List, uint PlayerId)> _players = new();
    private uint _switchedPlayerIds;

    /// <summary>Whether the object is locked: by the player id when one is given, else by the object itself.</summary>
    public bool Contains(DialogLock list, GameObject obj, uint? playerId)
        => playerId is uint id ? _players.Contains((list, id)) : _objects.Exists(e => e.List == list && e.Object == obj);

    /// <summary>Locks or unlocks the object, by the player id when one is given.</summary>
    public void Set(DialogLock list, GameObject obj, uint? playerId, bool locked)
    {
        if (playerId is uint id)
        {
            SetPlayer(list, id, locked);
            return;
        }
        _objects.RemoveAll(e => e.List == list && e.Object == obj);
        if (locked) _objects.Add((list, obj, obj.World));
    }

    /// <summary>Locks or unlocks the player character by its id.</summary>
    public void SetPlayer(DialogLock list, uint playerId, bool locked)
    {
        if (locked) _players.Add((list, playerId));
        else _players.Remove((list, playerId));
    }

    /// <summary>The catalogue is handed to a world: the object locks of any other world lapse, and are returned.</summary>
    public List<(DialogLock, GameObject)> BeginVisit(GameWorld world) => Lapse(e => e.World != world);

    /// <summary>The world's module ends: its object locks lapse, and are returned.</summary>
    public List<(DialogLock, GameObject)> EndVisit(GameWorld world) => Lapse(e => e.World == world);

    /// <summary>A new original player id for the main character brought back, so no lock of the old one applies to it.</summary>
    public uint NextSwitchedPlayerId() => ++_switchedPlayerIds;

    private List<(DialogLock, GameObject)> Lapse(Predicate<(DialogLock List, GameObject Object, GameWorld? World)> lapses)
    {
        var lapsed = _objects.FindAll(lapses).ConvertAll(e => (e.List, e.Object));
        _objects.RemoveAll(lapses);
        return lapsed;
    }
}
