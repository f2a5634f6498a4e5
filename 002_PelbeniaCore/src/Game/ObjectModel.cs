namespace Pelbenia.Core.Game;

/// <summary>
/// Resolved 3D asset bundle for a creature, NPC, or item instance: primary model, optional overlays,
/// appearance row hints, and presentation flags.
/// </summary>
public sealed record ObjectModel(string Model, string? BodyTexture = null, string? HeadModel = null,
    string? EnvMap = null, string? HeadTexture = null, int AppearanceRow = -1, int HeadRow = -1,
    bool Armoured = false, int BodyVariation = 1);
