using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// One impact burst played on a struck creature, for the renderer to show.
/// </summary>
public sealed record HitImpactPlayed(int Row, string Model, CreatureObject Target,
    int Slot, string Node, float Facing, float Yaw);

/// <summary>
/// One special-attack visual played on the attacker's model, for the
/// renderer to show.
/// </summary>
public sealed record SpecialAttackVisualPlayed(CreatureObject Attacker, int Row, string Model,
    string Hook, bool BothHands);
