namespace Pelbenia.Core.World.Commands;

/// A named reference the console can address.  Resolution happens at call time against
/// the current world, and nothing is cached.
public sealed class ConsoleHandle
{
    /// <summary>
    /// Name is matched by the console; Resolve runs on every use, so a handle whose object is gone
    /// yields null rather than a stale reference.
    /// </summary>
    public required string Name { get; init; }

    /// The object behind the name, or null when there is nothing to hold right now.  The
    /// caller supplies the current world, which can be null.
    public required Func<GameWorld?, GameObject?> Resolve { get; init; }

    /// <summary>
    /// Help text shown for the handle; empty when none was given.
    /// </summary>
    public string Help { get; set; } = "";

    /// The kind of object behind the name.
    public ObjectKinds Kind { get; set; }

    /// How `handle = ...` behaves; null when the handle cannot be assigned.
    public Func<ConsoleCall, string>? Assign { get; set; }
}
