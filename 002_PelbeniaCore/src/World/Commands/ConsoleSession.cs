using System;
using System.Collections.Generic;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The in-game console as a state machine — separate from ConsoleRegistry, which is the
/// command table.  It tracks whether the console is open, holds the console's pause on
/// the world it was opened over, and runs work deferred by members when it closes.
/// A console opened during a mini-game does not pause.
/// </summary>
public sealed class ConsoleSession
{
    /// <summary>
    /// Cleared on close and on Forget, so a closed console holds no world.
    /// </summary>
    private GameWorld? _world;
    /// <summary>
    /// Set per opening: a mini-game exemption lasts only until the next Open.
    /// </summary>
    private bool _exempt;

    public bool IsOpen { get; private set; }
    public GameWorld? World => _world;

    /// Whether the open console is holding the simulation.
    public bool Pausing { get; private set; }

    /// The hovered object captured the moment the console opened.
    public GameObject? HoveredAtOpen { get; private set; }

    /// Whether opening the console is allowed to pause the game at all.
    public bool PauseEnabled { get; private set; } = true;

    /// Post-exit work, in order, performed once when the console closes.
    private readonly List<Func<ConsoleResult>> _deferred = [];

    /// The context handed to members while the console is pausing, and null otherwise.
    public ConsoleContext? Context { get; private set; }

    /// <summary>
    /// Work still queued for the next close; Forget on the console's world empties it.
    /// </summary>
    public int DeferredCount => _deferred.Count;

    /// Opens the console over `world`.  `hovered` is the hover at the moment the console
    /// appeared; `inMiniGame` exempts this opening from the pause.
    public void Open(GameWorld world, GameObject? hovered, bool inMiniGame)
    {
        // All state is set before Apply so the pause decision sees the new world and exemption.
        if (Pausing && !ReferenceEquals(_world, world))
            _world?.Unpause(PauseSource.Console);
        IsOpen = true;
        _world = world;
        _exempt = inMiniGame;
        HoveredAtOpen = hovered;
        Apply();
    }

    /// Closes the console and returns what its deferred work produced, in the order it was
    /// deferred.
    public IReadOnlyList<ConsoleResult> Close()
    {
        // Apply must run while _world is still set, or the console's pause on that world would
        // never be released.
        IsOpen = false;
        Apply();
        _world = null;
        if (_deferred.Count == 0) return [];
        // Each work item runs exactly once; the list is cleared before running, so a throwing item
        // loses the rest of this batch.
        var run = _deferred.ToArray();   // snapshot first, so a defer made while running waits for the next close
        _deferred.Clear();
        var results = new List<ConsoleResult>(run.Length);
        foreach (var work in run)
            results.Add(work());
        return results;
    }

    /// Sets whether opening the console may pause the game; takes effect at once.
    public void SetPauseEnabled(bool enabled)
    {
        // Applies immediately, so disabling while open releases the pause and drops the context at
        // once.
        PauseEnabled = enabled;
        Apply();
    }

    /// Drops the console's hold on `world`'s pause and detaches it if it is the one the
    /// console is over, and forgets a hover that belongs to it.
    public void Forget(GameWorld world)
    {
        if (ReferenceEquals(_world, world))
        {
            // Released directly since Apply would no longer see this world; deferred work is
            // dropped because it targets a world going away.
            _world.Unpause(PauseSource.Console);
            _world = null;
            Pausing = false;
            Context = null;
            _deferred.Clear();
        }
        // Cleared separately: the hover may belong to a world other than the one the console is
        // over.
        if (ReferenceEquals(HoveredAtOpen?.World, world))
            HoveredAtOpen = null;
    }

    private void Apply()
    {
        // Pausing needs all four: open, enabled, not a mini-game opening, and a world to pause.
        bool pause = IsOpen && PauseEnabled && !_exempt && _world != null;
        if (pause)
            _world!.Pause(PauseSource.Console);
        else
            _world?.Unpause(PauseSource.Console);
        Pausing = pause;
        // A fresh context per Apply; members handed an older one still defer into the same list.
        Context = pause ? new ConsoleContext { Defer = _deferred.Add } : null;
    }
}
