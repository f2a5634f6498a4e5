using Pelbenia.Core.Audio;

namespace Pelbenia.Core.World;

/// <summary>The rolling loop that must follow a roll-sound evaluation.</summary>
/// <param name="Creature">The resolved loop emitter.</param>
/// <param name="ResRef">The idle loop clip.</param>
/// <param name="Speed">The roll speed.</param>
/// <param name="FixedVariance">The fixed variance.</param>
/// <param name="Group">The sound group.</param>
public readonly record struct RollingSoundChange(
    CreatureObject Creature,
    string ResRef,
    RollSpeed Speed,
    float FixedVariance,
    SoundGroup Group);
