using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Sneak Attack: ten feats, each one more d6 of bonus damage, on a strike against a defender who is
/// debilitated, has not seen the attacker, or is struck from outside her front arc; ranged strikes
/// only within RangedLimit. Mod scripts may override whether it applies and how many dice roll.
/// </summary>
public static class SneakAttacks
{
    public const int FirstFeat = 60;
    public const int LastFeat = 69;
    public const float RangedLimit = 10f;

    /// <summary>Cosine bounding the defender's front arc: an attacker inside it is not flanking.</summary>
    public const float FrontCosine = 0.707f;

    public const uint SummaryStrRef = 1459;

    /// <summary>The attacker's die count: the highest sneak attack feat she holds.</summary>
    public static int Dice(CreatureObject attacker)
    {
        for (int feat = LastFeat; feat >= FirstFeat; feat--)
            if (attacker.HasFeat(feat)) return feat - (FirstFeat - 1);
        return 0;
    }

    /// <summary>Which condition lets a strike sneak.</summary>
    public enum SneakPath
    {
        [HookLabel("none")] None,
        [HookLabel("debilitated")] Debilitated,
        [HookLabel("unseen")] Unseen,
        [HookLabel("flanked")] Flanked
    }

    /// <summary>
    /// The strike's path: debilitated, else unseen (within range when ranged), else flanked (outside
    /// the front arc, within range when ranged).
    /// </summary>
    public static SneakPath PathOf(GameWorld world, CreatureObject attacker, GameObject target, bool ranged)
    {
        if (target is not CreatureObject defender || Dice(attacker) == 0)
            return SneakPath.None;
        // Melee strikes always pass the range check; ranged strikes must be within RangedLimit.
        bool inRange =
            !ranged || Vector3.Distance(attacker.Position, defender.Position) <= RangedLimit;

        // Debilitated is tested before range, so a ranged strike from any distance sneaks against
        // a debilitated defender.
        if (CharacterRules.IsDebilitated(world, defender))
            return SneakPath.Debilitated;
        // A defender with no perception entry for the attacker counts as not having seen them.
        if (!(defender.Perception.TryGetValue(attacker.Id, out var state) && state.Seen) && inRange)
            return SneakPath.Unseen;

        var delta = attacker.Position - defender.Position;
        Vector3 front = Targeting.FacingVector(defender);
        // An attacker standing on the defender gives a zero vector, and a dot product of 0 falls
        // outside the front arc.
        Vector3 toward = delta.LengthSquared() > 0f ? Vector3.Normalize(delta) : Vector3.Zero;
        // 0.707 is about cos 45°, so the front arc covers about 45° on each side of the facing.
        if (Vector3.Dot(toward, front) >= FrontCosine)
            return SneakPath.None;
        return !inRange ? SneakPath.None : SneakPath.Flanked;
    }

    /// <param name="Sets">the strike is a sneak attack</param>
    /// <param name="Immune">the defender's immunity negated the strike</param>
    public readonly record struct Test(bool Sets, bool Immune, SneakPath Path);

    /// <summary>
    /// The strike's shape: the path, negated when a debilitated or unseen defender is immune; a
    /// SneakAttack script may override the answer.
    /// </summary>
    public static Test Resolve(GameWorld world, CreatureObject attacker, GameObject target,
        bool offHand, bool ranged, int feat)
    {
        if (target is not CreatureObject defender || Dice(attacker) == 0)
            return default;
        SneakPath path = PathOf(world, attacker, defender, ranged);
        // Immunity is only checked on the debilitated and unseen paths; flanking is never negated
        // by it.
        bool immune = path is SneakPath.Debilitated or SneakPath.Unseen
            && (world.IsImmune(defender, ImmunityTypes.SneakAttack, attacker)
                || world.IsImmune(defender, ImmunityTypes.CriticalHit, attacker));
        bool sets = path != SneakPath.None && !immune;
        if (world.RuleHooked("SneakAttack"))
        {
            var inputs = Inputs(world, attacker, defender, offHand, ranged, feat)
                .Int("path", (int)path).Int("immune", immune ? 1 : 0);
            // The script receives the computed answer as its default and may turn a sneak on or
            // off.
            sets = world.RunRuleHook("SneakAttack", inputs, sets ? 1 : 0) != 0;
        }
        // Immune is reported only when the strike did not sneak, so a script override clears it.
        return new Test(sets, immune && !sets, path);
    }

    /// <summary>
    /// The strike's rolled bonus: one d6 per die, the count overridable by a SneakAttackDice script.
    /// </summary>
    public static int Roll(GameWorld world, CreatureObject attacker, GameObject target, bool offHand, bool ranged, int feat)
    {
        int dice = Dice(attacker);
        if (world.RuleHooked("SneakAttackDice"))
        {
            var inputs = Inputs(world, attacker, target, offHand, ranged, feat).Int("dice", dice);
            // A negative dice count from a script is clamped to 0, giving no bonus.
            dice = Math.Max(0, world.RunRuleHook("SneakAttackDice", inputs, dice));
        }
        int bonus = 0;
        // Next(1, 7) is a d6, with 7 as the exclusive upper bound.
        for (int i = 0; i < dice; i++) bonus += world.Random.Next(1, 7);
        return bonus;
    }

    private static RuleInputs Inputs(GameWorld world, CreatureObject attacker, GameObject? target, bool offHand, bool ranged, int feat) =>
        new RuleInputs().Object("attacker", attacker.Id).Object("target", target?.Id ?? GameWorld.Invalid)
            .Object("weapon", CombatRules.AttackWeapon(world, attacker, offHand)?.Id ?? GameWorld.Invalid)
            .Int("offHand", offHand ? 1 : 0).Int("ranged", ranged ? 1 : 0)
            .Int("feat", feat > 0 ? feat : -1).Int("round", GameWorld.RoundNumber(attacker));
}

/// <summary>Makes a creature other than a player character surrender.</summary>
public sealed class SurrenderAction : CreatureAction
{
    internal override int ActionId => 65;
    internal override SavedAction Save(GameWorld world) => Node(65);

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Player characters are ignored, but the action still reports itself finished.
        if (!creature.IsPC) world.Surrender(creature, false);
        return true;
    }
}
