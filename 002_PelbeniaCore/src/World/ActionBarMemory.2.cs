using System.Collections.Concurrent;

namespace Pelbenia.Core.World;

/// <summary>
/// For each action-bar box, what the player last picked. Entries come and go, so it remembers which action the
/// player meant and shows it again - stepping left is how they get back what they had.
/// </summary>
public sealed class ActionBarMemory
{
    /// <summary>Spell keys and behaviour keys, boxed once each so equal entries share one key.</summary>
    private static readonly ConcurrentDictionary<int, object> SpellKeys = new();
    /// <summary>
    /// Each style is boxed once, so every call for the same style returns the same key object.
    /// </summary>
    private static readonly ConcurrentDictionary<int, object> BehaviourKeys = new();

    /// <summary>
    /// What identifies an entry, so the same action is recognised after the list around it changes.
    /// </summary>
    public static object KeyOf(ActionBarEntry entry) =>
        entry.Item is { } item ? item
        : entry.AiState is { } style ? BehaviourKey(style)
        : entry.ModEntry is (var action, _, _) ? action
        : SpellKeys.GetOrAdd(entry.Spell, static spell => (object)spell);

    /// <summary>
    /// The private record wraps the style so a behaviour key never equals a spell key with the same
    /// number.
    /// </summary>
    public static object BehaviourKey(int style) => BehaviourKeys.GetOrAdd(style, static s => new BehaviourStyle(s));
    private sealed record BehaviourStyle(int Style);

    private readonly HudMemory _memory;
    /// <summary>
    /// Six boxes. A box outside 0 to 5 throws in every method that takes a box.
    /// </summary>
    private readonly object?[] _remembered = new object?[6];
    /// <summary>
    /// Each stamp belongs to the key in the same slot of _remembered, and StampOf only reports it
    /// while that key is still there.
    /// </summary>
    private readonly long[] _stamp = new long[6];

    internal ActionBarMemory(HudMemory memory) { _memory = memory; }

    /// <summary>What box <paramref name="box"/> remembers, if it remembers anything.</summary>
    public object? Remembered(int box) => _remembered[box];

    /// <summary>When box <paramref name="box"/> last chose <paramref name="key"/>, or 0 when it did not.</summary>
    internal long StampOf(int box, object key) => Equals(_remembered[box], key) ? _stamp[box] : 0;

    /// <summary>Which of <paramref name="entries"/> is box <paramref name="box"/>'s remembered one, or -1.</summary>
    public int RememberedIndex(int box, IReadOnlyList<ActionBarEntry> entries)
    {
        // A box with nothing remembered matches no entry, even when the list is not empty.
        if (_remembered[box] is not { } wanted) { return -1; }
        for (var i = 0; i < entries.Count; i++)
        {
            // Keys are compared with Equals, so an entry is found again after it moves to another
            // position in the list.
            if (Equals(KeyOf(entries[i]), wanted)) { return i; }
        }
        return -1;
    }

    /// <summary>Which of <paramref name="entries"/> box <paramref name="box"/> shows now - its remembered one, else the first.</summary>
    public int ShownIndex(int box, IReadOnlyList<ActionBarEntry> entries)
    {
        var index = RememberedIndex(box, entries);
        // When the remembered entry is missing or nothing is remembered, the box falls back to the
        // first entry. An empty list gives -1.
        return index >= 0 ? index : (entries.Count > 0 ? 0 : -1);
    }

    /// <summary>Steps box <paramref name="box"/> to the entry before or after the one it remembers, and remembers that one.</summary>
    public bool Step(int box, IReadOnlyList<ActionBarEntry> entries, int direction)
    {
        // Stepping starts from the remembered index, which is -1 when the remembered entry is
        // gone. ActionBar.Step decides where that lands.
        var next = ActionBar.Step(entries.Count, RememberedIndex(box, entries), direction);
        // A negative result means there was nowhere to step, so nothing is remembered.
        if (next < 0) { return false; }

        Choose(box, KeyOf(entries[next]));
        return true;
    }

    /// <summary>Remembers the entry with this key for box <paramref name="box"/>.</summary>
    public void Choose(int box, object? key)
    {
        _remembered[box] = key;
        // The stamp lets pad columns pick the most recent choice. A later Choose always replaces
        // both the key and the stamp.
        _stamp[box] = _memory.Tick();
    }

    /// <summary>Remembers the player's current form for the form box.</summary>
    public bool PresetForm(int currentForm)
    {
        // A form of 0 or less means there is no form, so nothing is remembered.
        if (currentForm <= 0) { return false; }
        // The key is made the same way KeyOf makes a spell key, so the form entry is recognised in
        // box 4.
        Choose(4, SpellKeys.GetOrAdd(currentForm, static spell => (object)spell));
        return true;
    }
}
