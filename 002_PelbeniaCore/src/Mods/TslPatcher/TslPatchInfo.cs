using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// What changes.ini says of itself, before anything is applied.
public sealed record TslPatchInfo(string Caption, string Title, string Version, GameKind? Game);
