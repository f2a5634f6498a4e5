using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// Which entry each action-bar box last settled on, with the stamp of when it was chosen.
/// Keys are the item itself, the mod action, a shared boxed number for spells and a shared
/// record for behaviours, so the same choice always gives the same key.
/// </summary>
public sealed class ActionBarMemory
{
    /// <summary>
    /// An item wins over everything else, then a behaviour, then a mod action. A spell maps to one
    /// shared boxed number per value, so the same spell gives the same key object each time.
    /// </summary>
    public static object KeyOf(ActionBarEntry entry) => entry.Item switch
    {
        { } item               => item,
        _ when entry.AiState is { } state
                               => BehaviourKey(state),
        _ when entry.ModEntry is { } mod
                               => mod.Item1,
        _                      => SpellKeys.GetOrAdd(entry.Spell, s => s),
    };

    /// <summary>
    /// Wrapped in a record so a behaviour style never equals a spell with the same number.
    /// </summary>
    public static object BehaviourKey(int style) =>
        BehaviourKeys.GetOrAdd(style, s => new BehaviourStyle(s));

    private static readonly ConcurrentDictionary<int, object> SpellKeys = new();
    private static readonly ConcurrentDictionary<int, object> BehaviourKeys = new();

    private sealed record BehaviourStyle(int Style);

    private readonly HudMemory _memory;
    /// <summary>
    /// Six boxes, so a box must be 0 to 5.
    /// </summary>
    private readonly object?[] _remembered = new object?[6];
    private readonly long[] _stamp = new long[6];

    internal ActionBarMemory(HudMemory memory) => _memory = memory;

    public object? Remembered(int box) => _remembered[box];
    /// <summary>
    /// 0 when this box remembers another key. Callers treat 0 as never chosen.
    /// </summary>
    internal long StampOf(int box, object key) =>
        Equals(_remembered[box], key) ? _stamp[box] : 0;

    /// <summary>The remembered key's position among the current entries, -1 when it is gone.</summary>
    public int RememberedIndex(int box, IReadOnlyList<ActionBarEntry> entries)
    {
        if (_remembered[box] is not { } key) return -1;
        for (var i = 0; i < entries.Count; i++)
            if (Equals(KeyOf(entries[i]), key)) return i;
        return -1;
    }

    /// <summary>What is shown when nothing was chosen yet here: the first entry. Not remembered.</summary>
    public int ShownIndex(int box, IReadOnlyList<ActionBarEntry> entries)
    {
        var at = RememberedIndex(box, entries);
        return at >= 0 ? at : entries.Count > 0 ? 0 : -1;
    }

    /// <summary>Move through the entries one step and remember the one reached. False if there are none.</summary>
    public bool Step(int box, IReadOnlyList<ActionBarEntry> entries, int direction)
    {
        // With nothing remembered, -1 is passed as the current index. A negative result means
        // there is nothing to step to.
        var next = ActionBar.Step(entries.Count, RememberedIndex(box, entries), direction);
        if (next < 0) return false;
        Choose(box, KeyOf(entries[next]));
        return true;
    }

    public void Choose(int box, object key)
    {
        _remembered[box] = key;
        _stamp[box] = _memory.Tick();
    }

    /// <summary>Remember the current form in the form box; false when no form is active.</summary>
    public bool PresetForm(int currentForm)
    {
        if (currentForm <= 0) return false;
        // Box 4 is the form box. The key comes from the same spell table as KeyOf, so the matching
        // entry is found again.
        Choose(4, SpellKeys.GetOrAdd(currentForm, s => s));
        return true;
    }
}
