namespace Pelbenia.Core.Movies;

/// <summary>One cinematic, its path as the engine built it.</summary>
/// <param name="Skippable">Whether a skip may pass over it.</param>
/// <param name="Name">The movie's name.</param>
public sealed record Movie(string Name, string Path, bool Skippable = true);
