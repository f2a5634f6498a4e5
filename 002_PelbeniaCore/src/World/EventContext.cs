/*
 * Immutable record of the data a script event carries: the objects behind an open, damage, attack,
 * kill, close or use, the items gained, activated or lost, perception flags, and the conversation
 * and listen state. Its properties are init-only, so a context is built with an object initializer
 * or a `with` copy, and any property not set keeps its default.
 */
namespace Pelbenia.Core.World;

/// <summary>Holds the context for the current script event.</summary>
/// <remarks>Object fields default to the invalid object id (0x7F000000).</remarks>
public sealed record EventContext
{
    /// <summary>
    /// One shared instance with every default. A `with` copy of it keeps the same ScriptParameters
    /// array unless that property is replaced.
    /// </summary>
    public static readonly EventContext None = new();

    public uint LastOpenedBy { get; init; } = GameWorld.Invalid;
    public uint LastDamager { get; init; } = GameWorld.Invalid;
    public uint LastAttacker { get; init; } = GameWorld.Invalid;
    public uint LastKiller { get; init; } = GameWorld.Invalid;
    public uint LastClosedBy { get; init; } = GameWorld.Invalid;
    public uint LastUsedBy { get; init; } = GameWorld.Invalid;

    public int UserDefinedEventNumber { get; init; }
    public uint BlockingDoor { get; init; } = GameWorld.Invalid;
    /// <summary>
    /// Each new instance gets five zeroed slots. Record equality compares this array by reference,
    /// not by its contents.
    /// </summary>
    public int[] ScriptParameters { get; init; } = new int[5];
    public string ScriptStringParameter { get; init; } = "";

    /// <summary>Represents the active conversation context.</summary>
    /// <remarks>May be <see langword="null"/>.</remarks>
    public Conversation? Conversation { get; init; }
    public int ListenPatternNumber { get; init; } = -1;
    public uint LastSpeaker { get; init; } = GameWorld.Invalid;

    public uint ItemAcquired { get; init; } = GameWorld.Invalid;
    public uint ItemAcquiredFrom { get; init; } = GameWorld.Invalid;
    public uint ItemActivated { get; init; } = GameWorld.Invalid;
    public uint ItemActivator { get; init; } = GameWorld.Invalid;
    public uint ItemActivatedTarget { get; init; } = GameWorld.Invalid;
    public uint ItemLost { get; init; } = GameWorld.Invalid;
    public uint ItemLostBy { get; init; } = GameWorld.Invalid;
    public uint LastPerceived { get; init; } = GameWorld.Invalid;
    /// <summary>
    /// These four flags default to false and are set independently. Nothing here keeps them
    /// mutually exclusive.
    /// </summary>
    public bool PerceptionSeen { get; init; }
    public bool PerceptionHeard { get; init; }
    public bool PerceptionVanished { get; init; }
    public bool PerceptionInaudible { get; init; }
}
