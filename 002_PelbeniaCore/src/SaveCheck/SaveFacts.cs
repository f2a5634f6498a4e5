using Pelbenia.Core.Game;

namespace Pelbenia.Core.SaveCheck;

/// <summary>
/// Facts read out of a save's Table of Contents.
/// </summary>
/// <param name="Game">Which engine these came from.</param>
/// <param name="LastModule">The last module recorded in the save.</param>
/// <param name="Members">The player's party members.</param>
/// <param name="Replaced">The objects this save replaced, if known.</param>
public sealed record SaveFacts(GameKind Game, string LastModule,
    IReadOnlySet<int> Members, ReplacedObjects? Replaced = null);

/// <summary>
/// The objects a save replaced wholesale, and their replacements, keyed by
/// their per-save identity.
/// </summary>
/// <param name="Destroyed">Identities that were removed.</param>
/// <param name="Created">Identities that were newly created.</param>
public sealed record ReplacedObjects(
    IReadOnlySet<uint> Destroyed,
    IReadOnlySet<uint> Created);
