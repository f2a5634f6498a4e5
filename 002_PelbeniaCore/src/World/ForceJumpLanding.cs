using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// The landing spots Force Jumps have reserved around their victims, so two jumpers never land on
/// one spot. A spot is kept from the jump's start until the jumper is released.
/// </summary>
public sealed class ForceJumpLanding(GameWorld world)
{
    private readonly Dictionary<uint, (uint Victim, Vector3 Spot)> _reserved = new();

    /// <summary>
    /// A free spot for the attacker to land beside the victim: melee range short of it on the line
    /// from the attacker, else the same distance turned around the victim in eighths of a circle.
    /// </summary>
    public bool Choose(CreatureObject attacker, CreatureObject victim, out Vector3 spot)
    {
        Vector3 away = attacker.Position - victim.Position;
        away.Z = 0f;
        away = away == Vector3.Zero ? Vector3.UnitX : Vector3.Normalize(away);
        float range = CombatRules.MeleeAttackRange(world, attacker, victim, true);
        for (int turn = 0; turn < 8; turn++)
        {
            // Turns alternate sides: 0, +45, -45, +90, ... degrees.
            float angle = (turn + 1) / 2 * MathF.PI / 4f * (turn % 2 == 0 ? -1f : 1f);
            Vector3 dir = Vector3.Transform(away, Matrix4x4.CreateRotationZ(angle));
            spot = victim.Position + dir * range;
            if (Free(attacker, spot)) return true;
        }
        spot = default;
        return false;
    }

    public void Reserve(CreatureObject attacker, CreatureObject victim, Vector3 spot) => _reserved[attacker.Id] = (victim.Id, spot);

    /// <summary>The spot the jumper reserved beside this victim, if any.</summary>
    public bool ForLeap(CreatureObject jumper, CreatureObject victim, out Vector3 spot)
    {
        bool found = _reserved.TryGetValue(jumper.Id, out var reserved) && reserved.Victim == victim.Id;
        spot = found ? reserved.Spot : default;
        return found;
    }

    public void Release(CreatureObject creature) => _reserved.Remove(creature.Id);

    private bool Free(CreatureObject attacker, Vector3 spot)
    {
        foreach (var (jumper, reserved) in _reserved)
            if (jumper != attacker.Id && Vector3.Distance(reserved.Spot, spot) < attacker.PersonalSpace * 2f) return false;
        return true;
    }
}
