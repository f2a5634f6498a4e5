using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// A spell impact waiting for its delay: when it is due, the caster, spell, target and item by id,
/// the point, the impact script, and its post order. Live keeps the objects of an impact posted in
/// this session; a restored one has only the ids. Removing it from the world's list cancels it.
/// </summary>
public sealed record PendingSpellImpact(double Time, uint CasterId, int Spell, uint TargetId, Vector3 Point,
    uint ItemId, string? Script, long Seq)
{
    public (GameObject Caster, GameObject? Target, ItemObject? Item)? Live { get; init; }

    /// <summary>The force points the impact takes, worked out when it was posted.</summary>
    public int FinalForceCost { get; init; }
}
