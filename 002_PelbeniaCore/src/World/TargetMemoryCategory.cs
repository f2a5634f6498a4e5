namespace Pelbenia.Core.World;

/// <summary>CExoAppInternal::DoGroundSelect's four-bit result, reduced to the class the callback actually shows.</summary>
public enum TargetMemoryCategory
{
    /// <summary>
    /// DoorOrContainer is zero; None comes last, so default(TargetMemoryCategory) is not None.
    /// </summary>
    DoorOrContainer,
    Mine,
    Other,

    // A hostile may be dead or stealthed before the client knows, so no progress check separates the two cases.
    Hostile,
    None,
}
