namespace Pelbenia.Game.World;

// A single (model, texture override) pair. `Creature` is set when the part is an animated creature
// rather than a static prop.
internal readonly record struct SpawnViewPart(string Model, string TextureOverride, bool Creature);
