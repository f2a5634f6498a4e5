/*
 * Tracks the active sound mode and which sound groups may play in it. SoundModes keeps a stack of
 * modes, optionally tied to owner objects, and its top entry is the current mode. Changed fires
 * when a push or removal alters that top. Follow maps pause-source flags onto private Paused and
 * Menu owners. SoundModeHold lets one sound remember that a mode stopped it, so it can resume
 * later.
 */
using Pelbenia.Core.World;

namespace Pelbenia.Core.Audio;

public sealed class SoundModeHold
{
    public bool OneShot { get; init; }
    public bool Held { get; private set; }

    public bool Cut => OneShot && Held;

    /// <summary>
    /// Returns the paused state to apply. A playing sound that is no longer allowed is held and
    /// paused; a held one is released and resumed once allowed; otherwise the given value is kept.
    /// </summary>
    public bool Apply(bool allowed, bool playing, bool paused)
    {
        if (!allowed && playing)
        {
            Held = true;
            return true;
        }
        if (allowed && Held)
        {
            Held = false;
            return false;
        }
        return paused;
    }

    public void Reset() => Held = false;
}

public sealed class SoundModes
{
    private readonly List<(SoundMode Mode, object? Owner)> _stack = new();
    private readonly object _pauseOwner = new();
    private readonly object _menuOwner = new();

    public SoundMode Current => _stack.Count == 0 ? SoundMode.Normal : _stack[^1].Mode;

    public IReadOnlyList<SoundMode> Stack => _stack.Select(e => e.Mode).ToList();

    public event Action? Changed;

    public void Push(SoundMode mode)
    {
        // The new top always differs from the old one, so Changed always fires.
        if (mode == SoundMode.Normal || Current == mode)
            return;
        _stack.Add((mode, null));
        Changed?.Invoke();
    }

    public void Pop(SoundMode mode)
    {
        // Removes only the topmost ownerless entry of that mode; entries pushed with an owner are
        // untouched.
        for (var i = _stack.Count - 1; i >= 0; i--)
            if (_stack[i].Mode == mode && _stack[i].Owner is null)
            {
                RemoveAt(i);
                return;
            }
    }

    public void Push(SoundMode mode, object owner)
    {
        // Each owner holds at most one entry. Pushing the mode already on top raises no event.
        if (mode == SoundMode.Normal || Holds(owner))
            return;
        var before = Current;
        _stack.Add((mode, owner));
        if (Current != before)
            Changed?.Invoke();
    }

    public void Release(object owner)
    {
        for (var i = _stack.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_stack[i].Owner, owner))
            {
                RemoveAt(i);
                return;
            }
    }

    public bool Holds(object? owner)
    {
        // Passing null matches the ownerless entries.
        foreach (var entry in _stack)
            if (ReferenceEquals(entry.Owner, owner))
                return true;
        return false;
    }

    private void RemoveAt(int index)
    {
        var before = Current;
        _stack.RemoveAt(index);
        // Removing an entry below the top, or a top that repeats the mode beneath it, is silent.
        if (Current != before)
            Changed?.Invoke();
    }

    public bool Contains(SoundMode mode) => _stack.Exists(e => e.Mode == mode);

    public bool Plays(SoundGroup group) => Plays(Current, group);

    public bool StartsPaused(SoundGroup group) => !Plays(group);

    public static bool StartsPaused(SoundMode mode, SoundGroup group) => !Plays(mode, group);

    public static bool Plays(SoundMode mode, SoundGroup group) => mode switch
    {
        SoundMode.Paused => group is SoundGroup.PlayerChat or SoundGroup.NonPlayerChat
            or SoundGroup.AreaWideAmbient or SoundGroup.Gui,
        SoundMode.Loading => false,
        SoundMode.Menu => group is SoundGroup.PlayerChat or SoundGroup.NonPlayerChat
            or SoundGroup.Gui,
        _ => true,
    };

    private const PauseSource PausedSources = PauseSource.Player | PauseSource.Script
        | PauseSource.AutoPause | PauseSource.Tutorial | PauseSource.StatusSummary
        | PauseSource.Store | PauseSource.GalaxyMap | PauseSource.Datapad
        | PauseSource.MessageBox | PauseSource.Archetype;

    private const PauseSource MenuSources = PauseSource.Menu | PauseSource.Store
        | PauseSource.Upgrade | PauseSource.GalaxyMap | PauseSource.Archetype;

    /// <summary>
    /// Each mode has its own private owner, so repeated calls are idempotent. Store, GalaxyMap and
    /// Archetype turn on both modes, and when both are on Menu sits above Paused.
    /// TutorialHold pauses only when it is the sole flag.
    /// </summary>
    public void Follow(PauseSource pausedBy)
    {
        var pausedBefore = Holds(_pauseOwner);
        Set(SoundMode.Paused, _pauseOwner,
            (pausedBy & PausedSources) != 0 || pausedBy == PauseSource.TutorialHold);
        // A pause that starts under a held Menu must not cover it: Menu is pushed again above it.
        if (!pausedBefore && Holds(_pauseOwner))
            Release(_menuOwner);
        // When a pause begins under a held Menu, Changed fires twice: once as Paused covers Menu,
        // and again as Menu returns on top.
        Set(SoundMode.Menu, _menuOwner, (pausedBy & MenuSources) != 0);
    }

    private void Set(SoundMode mode, object owner, bool on)
    {
        if (on)
            Push(mode, owner);
        else
            Release(owner);
    }
}
