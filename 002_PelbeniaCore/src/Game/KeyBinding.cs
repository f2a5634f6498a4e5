namespace Pelbenia.Core.Game;

/// <summary>A key bound to an input event, with an optional second key, and the contexts it applies in.</summary>
public sealed class KeyBinding(int inputEvent, int key, int? secondKey, InputContexts contexts)
{
    public int Event { get; } = inputEvent;

    public int Key { get; } = key;

    public int? SecondKey { get; } = secondKey;

    public InputContexts Contexts { get; } = contexts;

    /// <summary>The contexts it actually applies in.</summary>
    public InputContexts Active { get; internal set; }

    /// <summary>
    /// The primary key always comes first, with the second key after it when one is set.
    /// </summary>
    internal IEnumerable<int> Keys => SecondKey is { } second ? [Key, second] : [Key];
}
