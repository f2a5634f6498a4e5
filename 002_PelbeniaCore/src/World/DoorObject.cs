using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

// A door on the running simulation: a situated instance joined with its template row, its
// walkmesh footprints, and its lock and open states.
public sealed class DoorObject : SituatedObject
{
    public const int DestroyedState = 3;
    public const int AnimationDamage = 10014;
    public const int AnimationDead = 10072;

    public DoorObject(uint id, string tag) : base(id, ObjectKind.Door, tag, 1)
    {
    }

    protected override bool TemplatePlot => Template?.Plot ?? false;

    public event Action<DoorObject, int> AnimationRequested;
    internal void RequestAnimation(int id) => AnimationRequested?.Invoke(this, id);

    public int Faction { get; set; }

    public DoorTemplate Template { get; init; }

    // ---- area transitions ----
    public string TransitionDestination { get; init; } = "";

    internal uint LinkedTargetCache { get; set; } = GameWorld.Invalid;

    /// <summary>
    /// The door's model resref.
    /// </summary>
    public string Model { get; internal set; } = "";

    // The link row the module keyed this door's destination from. Null for a door keyed to no link.
    public TransitionLink Link { get; init; }

    public TransitionLink LinkTarget { get; init; }

    // Read once from the generic-doors table for a door without an appearance row.
    public bool PreciseUse
    {
        // The first read caches even a false result taken before World is set, so a door read
        // early stays false.
        get => _preciseUse ?? (_preciseUse = ReadPreciseUse()).GetValueOrDefault();
        set => _preciseUse = value;
    }
    bool? _preciseUse;

    bool ReadPreciseUse()
    {
        var w = World;
        if (w == null || Template == null || Template.Appearance != 0) return false;
        // Any nonzero value, negative included, counts as precise use; a null cell counts as
        // false.
        try { return w.Data.Get2DA("genericdoors").GetInt(Template.GenericType, "PreciseUse") is not (null or 0); }
        catch (Exception e) when (e is FileNotFoundException or KeyNotFoundException or InvalidDataException) { return false; }
    }

    // Read once from the door-types row for an appearance, the generic-doors row otherwise;
    // a missing value blocks sight.
    bool? _blocksSight;
    /// <summary>
    /// Without World or Template this caches true, and the cache is never reset by later
    /// attachment.
    /// </summary>
    public bool BlocksSight => _blocksSight ?? (_blocksSight = World is { } w && Template != null ? BlocksSightFor(w.Data, Template) : true).GetValueOrDefault();

    public static bool BlocksSightFor(GameData data, DoorTemplate template) =>
        (template.Appearance != 0 ? data.Get2DA("doortypes").GetInt(template.Appearance, "BlockSight") : data.Get2DA("genericdoors").GetInt(template.GenericType, "BlockSight")) is not 0;


    public bool IsAreaTransition => Link is { IsDoorTransition: true };


    public Vector2[] Footprint { get; set; }

    internal (Vector2 a, Vector2 b)? WidthSegment { get; set; }
    internal bool WidthResolved { get; set; }

    public bool Locked 
    {
        get => _locked;
        set { _locked = value; Changed?.Invoke(this); } 
    }
    bool _locked;

    /// <summary>Door-states: 0 closed, 1/2 open, 3 destroyed.</summary>
    public int OpenState
    {
        get => _openState;
        set
        {
            // The previous state is kept so Moving's setter can roll the committed state back to
            // it.
            _previousState = _openState;
            _openState = value;
            // Destroyed is never committed, so the walkmesh and loop state keep describing the
            // last real open state.
            if (value != DestroyedState) _committedState = LoopState = value;
            StateVersion++;
            Changed?.Invoke(this);
        }
    }
    private int _openState;
    private int _previousState;
    private int _committedState;
    private bool _unblocked;
    private bool _snap;
    private AreaWalkmesh _walkmesh;

    /// <summary>Sets the goal state without committing it.</summary>
    internal void SetPending(int state)
    {
        // Only the goal changes; _committedState stays, which is what makes Moving true until
        // Commit.
        _openState = state;
        StateVersion++;
        Changed?.Invoke(this);
    }

    public bool IsOpen => _openState != 0;
    public bool IsDestroyedState => _openState == DestroyedState;
    /// <summary>The state the committed work describes (walkmesh and blockers).</summary>
    public int CommittedOpenState => _committedState;
    /// <summary>Goal and committed state differ.</summary>
    public bool Moving
    {
        get => !IsDestroyedState && _openState != _committedState;
        internal set
        {
            // Setting Moving true rewinds the commit to the state before the last OpenState set;
            // false commits the goal.
            _committedState = value ? _previousState : _openState;
            StateVersion++;
        }
    }

    /// <summary>Bumped on every open-state change and swing commit.</summary>
    internal long StateVersion { get; private set; }

    /// <summary>
    /// A door removed from obstacles reads as open for pathing even when its committed state is
    /// closed.
    /// </summary>
    public bool SettledOpen => _unblocked || _committedState != 0;

    // The commit - true when the commit itself did work.
    internal bool Commit()
    {
        // Destroyed doors and already-committed goals do no work and raise no Changed.
        if (IsDestroyedState || _committedState == _openState) return false;
        _committedState = _openState;
        StateVersion++;
        ApplyFootprint();
        Changed?.Invoke(this);
        return true;
    }

    internal int LoopState { get; set; }

    /// <summary>
    /// The swing clip in flight.
    /// </summary>
    public string SwingClip { get; internal set; }

    // One queued swing at most, a second one replacing the first.
    internal (string next, string end)? QueuedSwing { get; set; }
    internal int SwingSerial { get; set; }

    public event Action<DoorObject, string> SwingStarted;
    internal void RaiseSwingStarted(string clip) => SwingStarted?.Invoke(this, clip);

    /// <summary>
    /// The open-state a swing clip ends in: closing clips 0, clips ending in '1' 1, others 2.
    /// </summary>
    public static int LoopAfter(string clip)
    {
        if (clip.StartsWith("closing", StringComparison.OrdinalIgnoreCase)) return 0;
        // Any clip not starting with "closing" and not ending in '1' ends open on side 2.
        return clip.EndsWith('1') ? 1 : 2;
    }

    internal void EnterDestroyedState()
    {
        if (IsDestroyedState) return;
        OpenState = DestroyedState;
    }

    internal void RemoveFromObstacles()
    {
        // Set before the faces go, so a later ApplyFootprint returns early and never re-enables
        // them.
        _unblocked = true;
        StateVersion++;
        if (Footprints is { } o && _walkmesh != null)
            foreach (int face in new[] { o.Closed, o.Open1, o.Open2 })
                if (face >= 0) _walkmesh.SetEnabled(face, false);
        World?.ObstaclesChanged();
    }

    public event Action<DoorObject> Changed;

    public DoorWalkmeshes Footprints { get; private set; }    // open1/open2 = -1 where absent

    public bool CanWalkThrough =>
        !IsOpen && !Moving && !Locked && !Template.Static && !IsAreaTransition;


    /// <summary>The side a door opens toward given the opener's position.</summary>
    public int OpenSideFor(Vector3 opener)
    {
        var toOpener = opener - Position;
        var frontward = new Vector3(-MathF.Sin(Facing), MathF.Cos(Facing), 0);
        // Facing 0 points the front along +Y; an opener exactly in line with the door plane gets
        // side 2.
        return Vector3.Dot(toOpener, frontward) > 0 ? 1 : 2;
    }

    public void CloseAtOnce() => SetAtOnce(0);

    /// <summary>Moves to the given open-state with none of the swing's work.</summary>
    internal void SetAtOnce(int state)
    {
        _snap = true;
        // Bumping the serial lets a swing callback tell it was superseded and drop its work.
        SwingSerial++;          // a swing in flight drops its wiring
        SwingClip = null;
        QueuedSwing = default;
        _previousState = _openState;
        // All three states are set together, so Moving is false right after a snap.
        _committedState = LoopState = _openState = state;
        StateVersion++;
        ApplyFootprint();
        Changed?.Invoke(this);
    }

    public bool TakeSnap()
    {
        bool snapped = _snap;
        _snap = false;
        return snapped;
    }

    /// <summary>Restored instances: state that already played.</summary>
    internal void InitializeState(bool locked, int openState)
    {
        _locked = locked;
        _openState = openState;
        _previousState = openState;
        // A door restored as destroyed commits as closed, keeping committed states in 0..2.
        _committedState = LoopState = openState == DestroyedState ? 0 : openState;
    }

    internal void AttachFootprints(AreaWalkmesh walkmesh, DoorWalkmeshes footprints)
    {
        Footprints = footprints;
        World?.ObstaclesChanged();
        // ObstaclesChanged runs before the walkmesh is stored, so any footprint work it triggers
        // sees no walkmesh yet.
        _walkmesh = walkmesh;
    }

    // Enables the footprint face of the committed state and disables the others.
    internal void ApplyFootprint()
    {
        if (Footprints is not { } o || _walkmesh == null || IsDestroyedState || _unblocked) return;
        foreach (var (face, index) in new (int, int)[] { (o.Closed, 0), (o.Open1, 1), (o.Open2, 2) })
            if (face >= 0) _walkmesh.SetEnabled(face, index == _committedState);
    }
}
