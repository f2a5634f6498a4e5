using System.Numerics;

namespace Pelbenia.Core.Audio;

/// <summary>
/// A dependency-free carrier for the blockers a level's geometry is made of (engine modelling
/// follows, beside it, in SoundModelling.cs).
/// </summary>
public readonly record struct SoundBlock(SoundBlockerKind Kind, uint Object, Vector3 Point);
