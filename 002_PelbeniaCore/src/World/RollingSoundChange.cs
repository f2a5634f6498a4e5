using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Graphics;

namespace Pelbenia.Core.World;

/// <summary>One creature's rolling-loop change for the frame, write-only from <see cref="Footsteps.Update"/>.</summary>
public readonly record struct RollingSoundChange(
    CreatureObject Creature, string ResRef, RollSpeed Speed, float FixedVariance, SoundGroup Group);
