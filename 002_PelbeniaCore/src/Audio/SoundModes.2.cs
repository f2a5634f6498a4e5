using Pelbenia.Core.World;

namespace Pelbenia.Core.Audio;

/// <summary>
/// Holds a sound that a sound mode cut off while it played, and releases it when the
/// mode allows its group again.
/// </summary>
public sealed class SoundModeHold
{
    public bool Held { get; private set; }

    /// <summary>Whether the sound plays once.</summary>
    public bool OneShot { get; init; }

    /// <summary>
    /// A one-shot sound that a mode holds.
    /// </summary>
    public bool Cut => OneShot && Held;

    /// <summary>One mode's update: <paramref name="allowed"/> is whether the group
    /// plays here, <paramref name="playing"/> whether the sound is started, and
    /// <paramref name="paused"/> the pause's own state. Returns whether the sound
    /// stays paused.</summary>
    public bool Apply(bool allowed, bool playing, bool paused)
    {
        // A started sound that the mode disallows is held and stays paused.
        if (!allowed && playing)
        {
            Held = true;
            return true;
        }

        // Only a sound this hold paused is released. Otherwise the caller's own pause state passes
        // through unchanged.
        if (allowed && Held)
        {
            Held = false;
            return false;
        }

        return paused;
    }

    public void Reset() => Held = false;
}

public enum SoundMode
{
    Normal,
    Menu,
    Paused,
    Loading,
}

/// <summary>
/// The stack of sound modes that decides which groups play.
/// </summary>
public sealed class SoundModes
{
    /// <summary>
    /// An entry without an owner comes from the plain Push. An owned entry belongs to whoever holds
    /// it.
    /// </summary>
    private readonly List<(SoundMode, object?)> _stack = [];

    public SoundMode Current => _stack.Count == 0 ? SoundMode.Normal : _stack[^1].Item1;
    public IReadOnlyList<SoundMode> Stack => _stack.Select(e => e.Item1).ToList();

    public event Action? Changed;

    public void Push(SoundMode mode)
    {
        // Normal is the empty-stack default and is never stored. Pushing the mode already on top
        // is a no-op.
        if (mode == SoundMode.Normal || Current == mode)
        {
            return;
        }

        _stack.Add((mode, null));
        Changed?.Invoke();
    }

    public void Pop(SoundMode mode)
    {
        for (int i = _stack.Count - 1; i >= 0; i--)
        {
            // Only ownerless entries are popped here, so owned entries survive this call.
            if (_stack[i].Item1 == mode && _stack[i].Item2 is null)
            {
                RemoveAt(i);
                return;
            }
        }
    }

    // The owners of the modes that follow the pause state.
    private readonly object _pauseOwner = new();
    private readonly object _menuOwner = new();

    public void Push(SoundMode mode, object owner)
    {
        // Each owner has at most one entry; a second push from the same owner is ignored.
        if (mode == SoundMode.Normal || Holds(owner))
        {
            return;
        }

        var before = Current;
        _stack.Add((mode, owner));
        // Changed fires only when the top mode actually changes.
        if (Current != before)
        {
            Changed?.Invoke();
        }
    }

    public void Release(object owner)
    {
        for (int i = _stack.Count - 1; i >= 0; i--)
        {
            if (_stack[i].Item2 == owner)
            {
                RemoveAt(i);
                return;
            }
        }
    }

    public bool Holds(object owner) => _stack.Any(e => e.Item2 == owner);

    private void RemoveAt(int index)
    {
        var before = Current;
        _stack.RemoveAt(index);
        if (Current != before)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Whether any entry of the stack is <paramref name="mode"/>.
    /// </summary>
    public bool Contains(SoundMode mode) => _stack.Exists(e => e.Item1 == mode);

    // The pause sources that put the sounds in the paused and the menu mode.
    private const PauseSource PausedSources = PauseSource.Player | PauseSource.Script
        | PauseSource.AutoPause | PauseSource.Tutorial | PauseSource.StatusSummary
        | PauseSource.Store | PauseSource.GalaxyMap | PauseSource.Datapad | PauseSource.MessageBox;

    /// <summary>
    /// Store and GalaxyMap are in both sets, so they push Paused and Menu together.
    /// </summary>
    private const PauseSource MenuSources = PauseSource.Menu | PauseSource.Store
        | PauseSource.Upgrade | PauseSource.GalaxyMap;

    /// <summary>Whether a group can start in the current mode.</summary>
    public bool Plays(SoundGroup group) => Plays(Current, group);

    public bool StartsPaused(SoundGroup group) => !Plays(group);

    public static bool StartsPaused(SoundMode mode, SoundGroup group) => !Plays(mode, group);

    /// <summary>
    /// The per-mode gate: Paused keeps chat, area-wide ambience and the GUI; Menu keeps
    /// chat and the GUI; Loading keeps nothing.
    /// </summary>
    public static bool Plays(SoundMode mode, SoundGroup group) => mode switch
    {
        SoundMode.Paused => group is SoundGroup.PlayerChat or SoundGroup.NonPlayerChat
            or SoundGroup.AreaWideAmbient or SoundGroup.Gui,
        SoundMode.Loading => false,
        SoundMode.Menu => group is SoundGroup.PlayerChat or SoundGroup.NonPlayerChat or SoundGroup.Gui,
        _ => true,
    };

    public void Follow(PauseSource pausedBy)
    {
        bool pausedBefore = Holds(_pauseOwner);
        // TutorialHold counts only when it is the sole pause source.
        Set(SoundMode.Paused, _pauseOwner, (pausedBy & PausedSources) != 0
            || pausedBy == PauseSource.TutorialHold);
        if (!pausedBefore && Holds(_pauseOwner))
        {
            Release(_menuOwner);
        }
        // This runs after Paused, so when both apply Menu ends up on top.
        Set(SoundMode.Menu, _menuOwner, (pausedBy & MenuSources) != 0);
    }

    private void Set(SoundMode mode, object owner, bool on)
    {
        if (on)
        {
            Push(mode, owner);
        }
        else
        {
            Release(owner);
        }
    }
}
