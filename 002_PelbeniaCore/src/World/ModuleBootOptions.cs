using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Everything <see cref="GameWorld.BootModule"/> needs that the module's own
/// files don't carry.
/// </summary>
public sealed record ModuleBootOptions
{
    /// <summary>The campaign the module is booted in.</summary>
    public Campaign? Campaign { get; init; }

    /// <summary>
    /// A debug start: the PC level and alignment a fresh campaign starts with.
    /// </summary>
    public (int Level, int GoodEvil)? DebugStart { get; init; }

    /// <summary>Progress lines.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>The random source.</summary>
    public Random? Random { get; init; }

    /// <summary>The engine function table.</summary>
    public EngineFunctionTable? Functions { get; init; }

    /// <summary>Turns tracing on.</summary>
    public bool Trace { get; init; }

    /// <summary>Whether the rooms' loops run.</summary>
    public bool RoomLoops { get; init; }

    /// <summary>Whether the module is started once booted.</summary>
    public bool Start { get; init; }
}
