/*
 * Immutable record of one queued cast order: the spell, class slot, and target object or point,
 * plus optional path, flags, metamagic, feat and caster level.
 */
using System.Numerics;

namespace Pelbenia.Core.World;

// A queued cast order.
public sealed record SpellCast(int Spell, int ClassSlot, GameObject? Target, Vector3 Point, bool Fake = false,
    int PathType = 0, bool Instant = false, int DomainLevel = 0, int MetaMagic = 0, bool Spontaneous = false,
    int Feat = -1, int CasterLevel = 0, bool TalentOrder = false)
{
    public const int NoClass = 255;
    public const int SpecialAbility = 254;
}
