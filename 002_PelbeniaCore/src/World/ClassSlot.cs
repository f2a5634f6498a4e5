namespace Pelbenia.Core.World;

/// <summary>One of the class choices, at <see cref="Slot"/>.</summary>
public sealed record ClassSlot(
    int Slot, int ClassId, int Gender, int SoundSet, int DescriptionStrRef);
