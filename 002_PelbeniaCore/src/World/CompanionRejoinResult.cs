namespace Pelbenia.Core.World;

/// <summary>
/// What a companion's rejoin came to: the slot, the rebuilt creature (only when it stands in the
/// area), its name, level and experience, the items handed to the party, whether an archetype is
/// still to be chosen, the split it was given back (if any) and the gear put back on.
/// </summary>
public sealed record CompanionRejoinResult(int Slot, CreatureObject? Creature, string Name, int Level, int Experience,
    int ItemsToParty, bool ArchetypePending, string? Refitted, int Reequipped);
