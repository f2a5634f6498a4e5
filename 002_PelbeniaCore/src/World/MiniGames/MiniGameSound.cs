using System.Numerics;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// A sound an object of the mini game plays.
/// </summary>
public sealed record MiniGameSound(
    TrackFollower Owner, string ResRef, MiniGameSoundKind Kind, int Group, int Volume, Vector3 Position, bool Positional = true);
