namespace Pelbenia.Core.World.Commands;

/// What the console hands to its members while it is open and pausing: a way to defer
/// work until the console closes.
public sealed class ConsoleContext
{
    /// <summary>
    /// Appends to the session's deferred list; the work runs, in order, only when the console
    /// closes.
    /// </summary>
    public Action<Func<ConsoleResult>> Defer { get; init; }
}
