using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The combat rules the world, the actions and the views share: the weapons in hand and their
/// class, the animation rows and clips a creature shows, reach, the attack roll, deflection and
/// damage. Each is a function of the loaded tables and the creatures; the world keeps the state.
/// </summary>
public static class CombatRules
{
    /// <summary>Below this fraction of its hit points a creature counts as injured.</summary>
    private const float InjuredFraction = 0.5f;

    /// <summary>Item properties the rolls read (itempropdef.2da rows): enhancement and keen.</summary>
    private const int EnhancementProperty = ItemPropertyRows.Enhancement, KeenProperty = 28;

    /// <summary>The default Listen check a perception roll adds for mods.</summary>
    public const int ModListenCheck = 0;

    /// <summary>
    /// Attack results: 1 hit, 2 critical hit, 3 automatic hit, 4 miss. 8 and 9 (deflected away,
    /// deflected back) come from <see cref="DeflectionResults"/>; 10 is a shield hit.
    /// </summary>
    public static readonly HookEnum AttackResults = HookParts.Values("attack-results", "Attack results",
        (1, "hit"), (2, "critical hit"), (3, "automatic hit"), (4, "miss"));

    /// <summary>What a deflection roll ends in: 0 not deflected, 8 deflected away, 9 deflected back.</summary>
    public static readonly HookEnum DeflectionResults = HookParts.Values("deflection-results", "Deflection results",
        (0, "not deflected"), (8, "deflected away"), (9, "deflected back"));

    /// <summary>One attack roll: the d20, the attack modifier against the defense, and the result.</summary>
    public sealed record AttackRoll(int Result, int Roll, int Modifier, int Defense)
    {
        /// <summary>A natural 20: the attack hits whatever the defense.</summary>
        public bool AutoHit { get; init; }
        /// <summary>A natural 1: the attack misses whatever the modifier.</summary>
        public bool AutoMiss { get; init; }
        /// <summary>A confirmed critical on a target immune to criticals; the hit stays a plain hit.</summary>
        public bool CriticalImmune { get; init; }
        /// <summary>The deflection the target rolled against a ranged attack, null when none.</summary>
        public Deflection? Deflection { get; init; }
        /// <summary>Whether the roll counts for the round's force and aggressive records.</summary>
        public bool ForceRecord { get; init; }
        public bool AggressiveRecord { get; init; }

        /// <summary>Sets the round's record flags from this roll and returns it unchanged.</summary>
        public AttackRoll WithRecordFlags(ref bool force, ref bool aggressive)
        {
            force |= ForceRecord;
            aggressive |= AggressiveRecord;
            return this;
        }
    }

    /// <summary>A deflection roll against a ranged attack, with each bonus that went into it.</summary>
    public sealed class Deflection
    {
        public bool Rolled { get; init; }
        public int Roll { get; init; }
        public int Attack { get; init; }
        public int Feat { get; init; }
        public int FeatBonus { get; init; }
        public int DeflectBonus { get; init; }
        public int PreciseShot { get; init; }
        public int PreciseShotFeat { get; init; }
        public int Redirection { get; init; }
        public int Form { get; init; }
        public int FormBonus { get; init; }
        public int BaseAttackBonus { get; init; }
        public int ItemBonus { get; init; }
        public int Result { get; init; }
        public int Total => Rolled ? Roll + FeatBonus + DeflectBonus - PreciseShot + Redirection + FormBonus + BaseAttackBonus + ItemBonus : 0;
    }

    // ---- weapons in hand ----

    /// <summary>The item in the right hand, or in the left one for the off hand.</summary>
    public static ItemObject? Weapon(CreatureObject creature, bool offHand = false)
        => creature.Equipment.GetValueOrDefault(offHand ? InventorySlots.LeftWeapon : InventorySlots.RightWeapon);

    /// <summary>The weapon a hand attacks with: the off hand of a double weapon is the weapon itself.</summary>
    public static ItemObject? HandAttackWeapon(GameWorld world, CreatureObject creature, bool offHand)
        => offHand && IsDouble(world, Weapon(creature)) ? Weapon(creature) : Weapon(creature, offHand);

    /// <summary>The weapon an attack is made with, as the rule hooks see it.</summary>
    public static ItemObject? AttackWeapon(GameWorld world, CreatureObject creature, bool offHand)
        => HandAttackWeapon(world, creature, offHand);

    /// <summary>The weapon whose on-hit properties a hit carries.</summary>
    public static ItemObject? OnHitWeapon(GameWorld world, CreatureObject creature, bool offHand)
        => HandAttackWeapon(world, creature, offHand);

    /// <summary>What the creature's last weapon used becomes after a swing: the hand's item, null unarmed.</summary>
    public static ItemObject? LastWeaponSlotItem(GameWorld world, CreatureObject creature, bool offHand)
        => HandAttackWeapon(world, creature, offHand);

    /// <summary>Lightsabers are base items 8 to 10.</summary>
    public static bool IsLightsaber(ItemObject item) => item.BaseItem is >= 8 and <= 10;

    public static bool HoldsLightsaber(CreatureObject creature)
        => Weapon(creature) is { } right && IsLightsaber(right) || Weapon(creature, true) is { } left && IsLightsaber(left);

    /// <summary>A double weapon: <c>weaponwield</c> 3, both ends in the one hand.</summary>
    public static bool IsDouble(GameWorld world, ItemObject? item) => item?.BaseInt(world.Data, "weaponwield") == 3;

    private static bool IsRangedItem(GameWorld world, ItemObject? item) => (item?.BaseInt(world.Data, "rangedweapon") ?? 0) != 0;

    /// <summary>Whether the main hand holds a ranged weapon.</summary>
    public static bool IsRanged(GameWorld world, CreatureObject creature) => IsRangedItem(world, Weapon(creature));

    /// <summary>
    /// The animation weapon class: 1 unarmed, 2 one melee weapon, 3 a double weapon, 4 melee in
    /// both hands, 5 one pistol, 6 pistols in both hands, 7 a rifle, 8 a heavy weapon (as
    /// HitVisualRules, the assassin protocol and the flourish read them).
    /// </summary>
    public static int WeaponClass(GameWorld world, CreatureObject creature)
    {
        var right = Weapon(creature);
        if (right is null) return 1;
        var left = Weapon(creature, true);
        int wield = right.BaseInt(world.Data, "weaponwield") ?? 0;
        if (IsRangedItem(world, right))
            return wield switch { 5 => 7, 6 => 8, _ => IsRangedItem(world, left) ? 6 : 5 };
        if (wield == 3) return 3;
        return left is not null && (left.BaseInt(world.Data, "weapontype") ?? 0) != 0 ? 4 : 2;
    }

    /// <summary>The attack type a swing records (<see cref="ClipAttack"/>): on hand, off hand, or unarmed.</summary>
    public static int AttackType(GameWorld world, CreatureObject attacker, bool offHand = false)
        => HandAttackWeapon(world, attacker, offHand) is null ? ClipAttack.Unarmed
            : offHand ? ClipAttack.OffHand : ClipAttack.OnHand;

    /// <summary>The damage flags of the hand's weapon: its <c>damageflags</c>, 8 when unset, 1 unarmed.</summary>
    public static int WeaponDamageType(GameWorld world, CreatureObject attacker, bool offHand)
        => HandAttackWeapon(world, attacker, offHand) is { } weapon
            ? weapon.BaseInt(world.Data, "damageflags") is int flags && flags != 0 ? flags : 8
            : 1;

    /// <summary>The ammunitiontypes.2da row a hand's ranged weapon fires, null for none.</summary>
    public static int? AmmunitionType(GameWorld world, CreatureObject shooter, bool leftHand)
        => HandAttackWeapon(world, shooter, leftHand) is { } weapon && IsRangedItem(world, weapon)
            ? weapon.BaseInt(world.Data, "ammunitiontype") : null;

    /// <summary>Whether the hand's weapon cuts through a door or placeable: a lightsaber or a door-cutting item.</summary>
    public static bool CutsDoor(GameWorld world, CreatureObject attacker, bool offHand, GameObject target)
        => target is SituatedObject && HandAttackWeapon(world, attacker, offHand) is { } weapon
            && (IsLightsaber(weapon) || weapon.DoorCutting);

    public static bool KnowsPower(CreatureObject creature, int power)
        => creature.KnownPowers.Values.Any(powers => powers.Contains(power));

    /// <summary>Below half its hit points, a living creature is injured.</summary>
    public static bool Injured(GameWorld world, CreatureObject creature)
        => !creature.IsDead && creature.MaxHitPoints > 0 && creature.CurrentHitPoints < creature.MaxHitPoints * InjuredFraction;

    /// <summary>A creature whose model type is not the weapon-holding <c>B</c> fights with its own body.</summary>
    public static bool IsNonHumanoid(GameWorld world, CreatureObject creature)
        => !(world.Data.Get2DA("appearance").GetString(creature.AppearanceType, "modeltype") ?? "")
            .StartsWith('B');

    // ---- animation rows and clips ----

    /// <summary>The animations.2da row an animation id shows for the creature; ids below 10000 are rows already.</summary>
    public static int? AnimationRow(GameWorld world, CreatureObject creature, int id)
    {
        if (id < 10000) return id;
        int weaponClass = WeaponClass(world, creature);
        bool humanoid = !IsNonHumanoid(world, creature);
        return world.IsTsl
            ? AnimationIds.TslRow(id, weaponClass, humanoid, true, false)
            : AnimationIds.Row(id, weaponClass, humanoid);
    }

    /// <summary>The row whose name is the clip, null when none.</summary>
    public static int? AnimationRow(GameWorld world, string animation)
    {
        var table = world.Data.Get2DA("animations");
        for (int row = 0; row < table.RowCount; row++)
            if (string.Equals(table.GetString(row, "name"), animation, StringComparison.OrdinalIgnoreCase))
                return row;
        return null;
    }

    /// <summary>The clip name of an animations.2da row, null outside the table or when empty.</summary>
    public static string? AnimationName(GameWorld world, int row)
    {
        var table = world.Data.Get2DA("animations");
        return row >= 0 && row < table.RowCount && table.GetString(row, "name") is { Length: > 0 } name ? name : null;
    }

    /// <summary>The clip an animation id shows for the creature.</summary>
    public static string? Clip(GameWorld world, CreatureObject creature, int id)
        => AnimationRow(world, creature, id) is int row ? AnimationName(world, row) : null;

    /// <summary>The clip an id shows in the creature's stance: its weapon class, and in TSL its injury.</summary>
    public static string? StanceClip(GameWorld world, CreatureObject creature, int id)
    {
        if (id < 10000) return null;
        int weaponClass = WeaponClass(world, creature);
        bool humanoid = !IsNonHumanoid(world, creature);
        int? row = world.IsTsl
            ? AnimationIds.TslRow(id, weaponClass, humanoid, true, Injured(world, creature))
            : AnimationIds.Row(id, weaponClass, humanoid);
        return row is int found ? AnimationName(world, found) : null;
    }

    /// <summary>The clip a moving creature shows for an id, the weapon class's motion row.</summary>
    public static string? MotionClip(GameWorld world, CreatureObject creature, int id) => Clip(world, creature, id);

    /// <summary>The motion id: 10004 running, 10002 walking, the injured 10094 / 10093 while injured.</summary>
    public static int MotionAnimationId(GameWorld world, CreatureObject creature, bool running)
        => Injured(world, creature) ? (running ? 10094 : 10093) : running ? 10004 : 10002;

    /// <summary>The injured run or walk clip, when the creature is injured and its model has it.</summary>
    public static InjuredMotionClip? InjuredMotion(GameWorld world, CreatureObject creature, bool running, Func<string, bool> hasClip)
    {
        if (!Injured(world, creature)) return null;
        if (running && Clip(world, creature, 10094) is { } run && hasClip(run)) return new InjuredMotionClip(run, false);
        // An injured creature with no injured run limps on the injured walk, paced to the run.
        return Clip(world, creature, 10093) is { } walk && hasClip(walk) ? new InjuredMotionClip(walk, running) : null;
    }

    /// <summary>The rate a walk clip plays at to cover the run's ground: the run speed over the walk speed.</summary>
    public static float LimpRate(DriveParameters drive, float walkClipLength)
        => walkClipLength > 0f && drive.AnimWalk > 0f ? drive.AnimRun / drive.AnimWalk : 1f;

    /// <summary>Whether the row of the clip loops: column <c>looping</c>, or for the player any row that pauses.</summary>
    public static bool IsLoopingClip(GameWorld world, string clip, bool playerOverride = false)
    {
        if (AnimationRow(world, clip) is not int row) return false;
        var table = world.Data.Get2DA("animations");
        return table.GetInt(row, "looping") == 1 || playerOverride && table.GetInt(row, "pause") == 1;
    }

    /// <summary>Whether the clip's row plays as an overlay over the body's own clip.</summary>
    public static bool IsOverlayRow(GameWorld world, string clip)
        => AnimationRow(world, clip) is int row && world.Data.Get2DA("animations").GetInt(row, "overlay") == 1;

    /// <summary>Whether the creature shows a looping clip or none, so a queued clip may take over.</summary>
    public static bool ShowsLoopingClip(GameWorld world, CreatureObject creature)
        => creature.Animation is not { } clip || creature.AnimationLoops || IsLoopingClip(world, clip);

    /// <summary>Whether the creature plays a one-shot clip of its own.</summary>
    public static bool InBusyAnimation(GameWorld world, CreatureObject creature) => !ShowsLoopingClip(world, creature);

    /// <summary>Whether a draw blends on while the game is paused: only for a creature showing no clip of its own.</summary>
    public static bool DrawSettlesUnderPause(GameWorld world, CreatureObject creature)
        => creature.Animation is null || ShowsLoopingClip(world, creature);

    /// <summary>The reaction clip a defender plays: its own row for the reaction id, else the swing row's.</summary>
    public static string? ReactionClip(GameWorld world, int animationRow, int reaction, CreatureObject defender)
        => Clip(world, defender, reaction) ?? AnimationName(world, animationRow);

    /// <summary>The swing's animation row: the attack id's row, moved on by a special attack's modifier.</summary>
    public static int AttackAnimationRow(GameWorld world, CreatureObject attacker, GameObject target, int attackId, int modifier)
        => (AnimationRow(world, attacker, attackId) ?? 0) + modifier;

    /// <summary>The row the swing sounds and hit times are read from: the special attack's own row, else the swing's.</summary>
    public static int SwingAttackRow(GameWorld world, CreatureObject attacker, GameObject target, int attackId,
        (int Instance, int Modifier) special, int instance)
        => special.Instance > 0 && AnimationRow(world, attacker, special.Instance) is int row ? row : instance;

    /// <summary>
    /// The animation id and row modifier a special attack feat swings with: a ranged feat swings
    /// as its melee tier, each tier one row on; (0, 0) for a plain attack.
    /// </summary>
    public static (int Instance, int Modifier) SpecialAttackFeats(CreatureObject attacker, int feat)
    {
        int melee = SpecialAttacks.MeleeClipEquivalent(feat);
        foreach (var group in SpecialAttacks.Melee)
            if (group.IndexOf(melee) is int tier and >= 0) return (10009, tier + 1);
        return (0, 0);
    }

    /// <summary>A clip 1.5 s long plays at rate 1; longer or shorter clips are scaled to that length.</summary>
    public static float AttackClipRate(float clipLength) => clipLength > 0f ? clipLength / 1.5f : 1f;

    /// <summary>The seconds into a swing row its shots fire: columns <c>hit0</c> onwards that are set.</summary>
    public static float[] ShotTimes(GameWorld world, CreatureObject attacker, int swingRow)
    {
        var table = world.Data.Get2DA("animations");
        var times = new List<float>();
        for (int i = 0; table.GetFloat(swingRow, "hit" + i) is float t && t > 0f; i++) times.Add(t);
        return times.ToArray();
    }

    /// <summary>Whether a shot of a swing is fired from the left hand: the odd shots of a two-pistol swing.</summary>
    public static bool ShotFromLeftHand(GameWorld world, CreatureObject attacker, int swingRow, int shot)
        => WeaponClass(world, attacker) == 6 && shot % 2 == 1;

    /// <summary>The milliseconds into a row its hit lands: column <c>hit</c> index, 0 when unset.</summary>
    public static float HitTimeMs(GameWorld world, int row, int index)
        => (world.Data.Get2DA("animations").GetFloat(row, "hit" + index) ?? 0f) * 1000f;

    // ---- reach ----

    /// <summary>The melee reach between two creatures: both personal spaces and the weapon's length.</summary>
    public static float MeleeAttackRange(GameWorld world, CreatureObject attacker, CreatureObject target, bool engaged = false)
        => attacker.PersonalSpace + target.PersonalSpace + (engaged ? 0.5f : 1f);

    /// <summary>Whether the attacker closes in to melee the target: both unarmed or melee, the target a creature.</summary>
    public static bool MeleeEngaged(GameWorld world, CreatureObject attacker, GameObject target)
        => target is CreatureObject defender && !IsRanged(world, attacker) && !IsRanged(world, defender);

    /// <summary>
    /// How near the attacker must be: a ranged weapon's <c>maxattackrange</c> (halved unless
    /// <paramref name="maximum"/>), else the melee reach.
    /// </summary>
    public static float AttackRange(GameWorld world, CreatureObject attacker, GameObject target, bool maximum = false, bool engaged = false)
    {
        if (IsRanged(world, attacker) && Weapon(attacker) is { } gun)
        {
            float range = world.Data.Get2DA("baseitems").GetFloat(gun.BaseItem, "maxattackrange") ?? 0f;
            return maximum ? range : range * 0.5f;
        }
        return target is CreatureObject creature ? MeleeAttackRange(world, attacker, creature, engaged) : attacker.PersonalSpace + 1f;
    }

    /// <summary>How near a mover comes to a creature it approaches: their two personal spaces.</summary>
    public static float CreatureApproachRange(CreatureObject mover, CreatureObject creature)
        => mover.PersonalSpace + creature.PersonalSpace;

    // ---- attacks per round ----

    /// <summary>Flurry and rapid shot add one attack to the round, their top tier two.</summary>
    public static int SpecialAttackExtraAttacks(int feat)
        => SpecialAttacks.Flurry.IndexOf(feat) is int flurry and >= 0 ? (flurry == 0 ? 2 : 1)
            : SpecialAttacks.RapidShot.IndexOf(feat) is int rapid and >= 0 ? (rapid == 0 ? 2 : 1) : 0;

    /// <summary>The extra on-hand attack the current lightsaber form grants, 0 outside one.</summary>
    public static int FormExtraAttacks(GameWorld world, CreatureObject creature)
        => Forms.Current(world, creature) is int form && Forms.IsLightsaberForm(form) && Forms.Applies(world, creature, form) ? 1 : 0;

    /// <summary>One off-hand attack with a weapon in the left hand or a double weapon, else none.</summary>
    public static int OffHandAttacks(GameWorld world, CreatureObject creature)
        => !IsRanged(world, creature) && HandAttackWeapon(world, creature, true) is not null || WeaponClass(world, creature) == 6 ? 1 : 0;

    // ---- the roll ----

    public static bool Hits(int result) => result is 1 or 2 or 3 or 5;

    public static int BaseAttackBonus(GameWorld world, CreatureObject creature)
        => creature.Classes.Sum(c => CharacterRules.ClassBab(world.Data, c.Class, c.Level));

    /// <summary>
    /// The attack modifier: base attack bonus, the autobalance attack term, Strength (Dexterity for
    /// ranged or finesse), the attacker's attack increases less its decreases that take this attack
    /// (hand code Ints[1], race and alignment group as <see cref="DamageEffects.Takes"/> matches
    /// them; an equipped weapon's enhancement and attack bonus properties come in as such effects),
    /// minus two for each hand when fighting with two, and what mods add.
    /// </summary>
    public static int AttackModifier(GameWorld world, CreatureObject attacker, GameObject? target, bool offHand = false, int feat = -1, bool forEquip = true)
    {
        var weapon = HandAttackWeapon(world, attacker, offHand);
        bool ranged = IsRangedItem(world, weapon);
        int strength = CharacterRules.Modifier(attacker, Ability.Strength);
        int dexterity = CharacterRules.Modifier(attacker, Ability.Dexterity);
        bool useDexterity = ranged || ModRuleTerms.UsesDexterity(world, attacker, target, weapon, offHand, forEquip,
            dexterity, strength, finesse: false, feat);
        int total = BaseAttackBonus(world, attacker) + Autobalance.AttackTerm(world.Data, attacker) + (useDexterity ? dexterity : strength);
        foreach (var effect in attacker.Effects)
            if (effect.Type is EffectTypes.AttackIncrease or EffectTypes.AttackDecrease
                && DamageEffects.Takes(world, effect, effect.Ints[1], offHand ? 2 : 1, target))
                // Item penalties store the amount negative, script ones positive.
                total += effect.Type == EffectTypes.AttackIncrease ? effect.Ints[0] : -Math.Abs(effect.Ints[0]);
        if (OffHandAttacks(world, attacker) > 0) total -= offHand ? 4 : 2;
        return total + ModRuleTerms.Attack(world, attacker, target, weapon, offHand, ranged, forEquip, total, feat);
    }

    /// <summary>
    /// Rolls one attack: a d20 plus the modifier against the defense the target has against this
    /// attacker. A natural 20 always hits, a natural 1 always misses; a roll in the weapon's threat
    /// range is a critical, which a critical-immune target takes as a plain hit. A coup de grace
    /// always hits and criticals.
    /// A ranged attack that hits a creature may be deflected. The creature's forced roll (the
    /// console's attackroll) makes every attack a sure hit (no roll, no deflection, no critical) or
    /// a natural 1.
    /// </summary>
    public static AttackRoll RollAttack(GameWorld world, CreatureObject attacker, GameObject target, bool offHand, int feat, bool coupDeGrace = false)
    {
        bool sure = attacker.ForcedAttackRoll == ForcedAttackRoll.Hit;
        int roll = sure ? 0 : attacker.ForcedAttackRoll == ForcedAttackRoll.Miss ? 1 : world.Random.Next(1, 21);
        int modifier = AttackModifier(world, attacker, target, offHand, feat, forEquip: false);
        int defense = target is CreatureObject defender ? CharacterRules.DefenseBreakdown(world, defender, attacker).Total : 5;
        bool autoHit = roll == 20, autoMiss = roll == 1;
        bool hit = sure || coupDeGrace || autoHit || !autoMiss && roll + modifier >= defense;
        int result = hit ? 1 : 4;
        bool criticalImmune = false;
        if (hit && !sure && (coupDeGrace || roll >= CriticalThreat(world, attacker, offHand, feat)))
        {
            criticalImmune = target is CreatureObject immune && world.IsImmune(immune, ImmunityTypes.CriticalHit, attacker);
            result = criticalImmune ? 1 : 2;
        }
        Deflection? deflection = null;
        if (hit && !sure && !coupDeGrace && IsRangedItem(world, HandAttackWeapon(world, attacker, offHand)) && target is CreatureObject deflector)
        {
            deflection = RollDeflection(world, attacker, deflector, roll + modifier, offHand);
            if (deflection.Result != 0) result = deflection.Result;
        }
        return new AttackRoll(result, roll, modifier, defense)
        {
            AutoHit = autoHit, AutoMiss = autoMiss, CriticalImmune = criticalImmune, Deflection = deflection,
            ForceRecord = feat > 0, AggressiveRecord = hit,
        };
    }

    /// <summary>
    /// A touch attack from a script: 1 hit, 2 critical, 0 miss, rolled against the target's defense
    /// against this attacker less its armor; a forced roll makes it a sure hit or a natural 1.
    /// </summary>
    public static int TouchAttack(GameWorld world, CreatureObject attacker, GameObject target, bool ranged, bool feedback)
    {
        if (attacker.ForcedAttackRoll == ForcedAttackRoll.Hit) return 1;
        int roll = attacker.ForcedAttackRoll == ForcedAttackRoll.Miss ? 1 : world.Random.Next(1, 21);
        int modifier = BaseAttackBonus(world, attacker)
            + CharacterRules.Modifier(attacker, ranged ? Ability.Dexterity : Ability.Strength);
        int defense = target is CreatureObject defender && CharacterRules.DefenseBreakdown(world, defender, attacker) is var parts
            ? parts.Total - parts.Armor
            : 5;
        bool hit = roll == 20 || roll != 1 && roll + modifier >= defense;
        if (feedback) world.Log($"[combat] {attacker} touch attack on {target}: {roll} + {modifier} vs. {defense}: {(hit ? "hit" : "miss")}");
        return !hit ? 0 : roll >= CriticalThreat(world, attacker, false, -1) ? 2 : 1;
    }

    /// <summary>The lowest d20 that threatens a critical: 21 less the weapon's <c>critthreat</c>, doubled by keen.</summary>
    private static int CriticalThreat(GameWorld world, CreatureObject attacker, bool offHand, int feat)
    {
        var weapon = HandAttackWeapon(world, attacker, offHand);
        int threat = weapon?.BaseInt(world.Data, "critthreat") ?? 1;
        if (weapon is not null && weapon.Properties.Any(p => p.Property == KeenProperty)) threat *= 2;
        int lowest = 21 - Math.Max(1, threat);
        if (!world.RuleHooked("CriticalThreat")) return lowest;
        return world.RunRuleHook("CriticalThreat", Inputs(attacker, null, weapon, offHand, feat)
            .Int("threat", threat).Int("keen", threat > 1 && weapon!.Properties.Any(p => p.Property == KeenProperty) ? 1 : 0), lowest);
    }

    /// <summary>The weapon's <c>crithitmult</c>, at least 1, plus massive criticals, or what mods make of it.</summary>
    public static int CriticalMultiplier(GameWorld world, CreatureObject attacker, bool offHand, int feat, GameObject? target)
    {
        var weapon = HandAttackWeapon(world, attacker, offHand);
        int multiplier = Math.Max(1, weapon?.BaseInt(world.Data, "crithitmult") ?? 2);
        if (!world.RuleHooked("CriticalMultiplier")) return multiplier;
        return Math.Max(1, world.RunRuleHook("CriticalMultiplier", Inputs(attacker, target, weapon, offHand, feat), multiplier));
    }

    /// <summary>
    /// Rolls the damage of a hit: the weapon's dice (unarmed ones through <see cref="UnarmedDice"/>),
    /// Strength on a melee weapon and what mods add, times the critical multiplier on a critical;
    /// a sneak swing's sneak attack dice and the fury bonus. A real hit (<paramref name="isTarget"/>)
    /// adds the attacker's damage effects (an equipped weapon's enhancement comes in as one). The
    /// total is scaled by the attacker's autobalance, at least 1; a real hit on a creature then goes
    /// through its damage immunity, resistance and reduction (the weapon's enhancement its power),
    /// except a bolt the target sends back (<paramref name="sentBack"/>), which the shooter's soak meets.
    /// The feedback, breakdown (the damage by type, slot 14 the total) and parts are filled when given.
    /// </summary>
    public static int RollDamage(GameWorld world, CreatureObject attacker, bool offHand, bool critical, int feat,
        GameObject? target, bool earnsCombatStateFeats = true, List<HitFeedbackLine>? feedback = null,
        int[]? breakdown = null, DamageBonusParts? parts = null, bool cdgSwing = false, bool? isRanged = null,
        bool sneakSwing = false, bool isTarget = true, bool sentBack = false)
    {
        var weapon = HandAttackWeapon(world, attacker, offHand);
        bool ranged = isRanged ?? IsRangedItem(world, weapon);
        int dice = weapon?.BaseInt(world.Data, "numdice") ?? 1, sides = weapon?.BaseInt(world.Data, "dietoroll") ?? 3;
        if (weapon is null) (dice, sides) = UnarmedDice(world, attacker, dice, sides, sheet: false);
        int rolled = 0;
        for (int i = 0; i < dice; i++) rolled += sides > 0 ? world.Random.Next(1, sides + 1) : 0;
        int strength = ranged ? 0 : CharacterRules.Modifier(attacker, Ability.Strength);
        if (offHand && strength > 0) strength /= 2;
        int enhancement = weapon?.Properties.Where(p => p.Property == EnhancementProperty).Sum(p => p.CostValue) ?? 0;
        int mods = ModRuleTerms.Damage(world, attacker, target, weapon, offHand, ranged, !isTarget, feat);
        int total = rolled + strength + mods;
        if (critical || cdgSwing) total *= CriticalMultiplier(world, attacker, offHand, feat, target);
        int sneak = sneakSwing && target is not null ? SneakAttacks.Roll(world, attacker, target, offHand, ranged, feat) : 0;
        int fury = GameWorld.FuryDamage(attacker, TslRules.Powers(world.Data));
        total += sneak + fury;
        int type = WeaponDamageType(world, attacker, offHand);
        if (breakdown is { Length: >= 15 }) DamageEffects.AddDamage(breakdown, DamageEffects.Bucket(DamageTypes.Correct(type)), total);
        int misc = isTarget ? DamageEffects.TotalBonus(world, attacker, DamageEffects.ModeHit, false, target, 0, offHand,
            critical || cdgSwing, ref total, out _, feedback, breakdown, feat) : 0;
        var (numerator, denominator) = Autobalance.DamageScale(world.Data, attacker);
        total = Math.Max(1, total * numerator / denominator);
        if (parts is not null)
        {
            parts.Roll = rolled;
            parts.Strength = strength;
            parts.Bonus = mods + fury;
            parts.SneakAttack = sneak;
            parts.MiscEffect = misc;
        }
        if (isTarget && !sentBack && target is CreatureObject defender)
        {
            total = world.DoDamageImmunity(defender, attacker, total, type, false, feedback);
            total = world.DoDamageResistance(defender, attacker, total, type, false, feedback, feat, parts);
            if ((type & 0x4007) != 0) total = world.DoDamageReduction(defender, attacker, total, enhancement, false, feedback);
        }
        if (breakdown is { Length: >= 15 }) breakdown[14] = total;
        feedback?.Add(new HitFeedbackLine($"{rolled} + {strength}{(mods != 0 ? ModRuleTerms.BreakdownTerm(mods) : "")}{(critical ? " (critical)" : "")} = {total}", true));
        return total;
    }

    /// <summary>The unarmed dice's count and sides, each as an UnarmedDamageDice script makes it.</summary>
    public static (int Count, int Sides) UnarmedDice(GameWorld world, CreatureObject creature, int count, int sides, bool sheet)
    {
        if (!world.RuleHooked("UnarmedDamageDice")) return (count, sides);
        RuleInputs Hook(int kind) => new RuleInputs().Object("creature", creature.Id).Int("kind", kind)
            .Int("count", count).Int("sides", sides).Int("sheet", sheet ? 1 : 0);
        return (world.RunRuleHook("UnarmedDamageDice", Hook(0), count), world.RunRuleHook("UnarmedDamageDice", Hook(1), sides));
    }

    // ---- deflection ----

    /// <summary>
    /// A lightsaber-holding creature with a Jedi Defense feat rolls d20 plus the feat's bonus, its
    /// base attack bonus, its weapon's enhancement and its items' blaster deflection increases less
    /// their decreases against the attack total: beating it deflects the shot away (8), beating it
    /// by ten or more sends it back (9). An assured deflection (the console's deflect) sends every
    /// shot it can deflect away, or back with reverse.
    /// </summary>
    private static Deflection RollDeflection(GameWorld world, CreatureObject shooter, CreatureObject defender, int attack, bool offHand)
    {
        var (feat, bonus) = DeflectFeat(defender);
        bool can = HoldsLightsaber(defender) && feat != 0 && !defender.IsDead;
        RuleInputs Hook() => new RuleInputs().Object("shooter", shooter.Id).Object("deflector", defender.Id)
            .Int("offHand", offHand ? 1 : 0).Int("round", GameWorld.RoundNumber(shooter));
        if (world.RuleHooked("CanDeflect"))
            can = world.RunRuleHook("CanDeflect", Hook().Int("canReflect", 1), can ? 1 : 0) != 0;
        if (!can)
            return new Deflection { Attack = attack };
        int roll = world.Random.Next(1, 21);
        int items = (Weapon(defender) is { } saber ? saber.Properties.Where(p => p.Property == EnhancementProperty).Sum(p => p.CostValue) : 0)
            + defender.Effects.Sum(e => e.Type == EffectTypes.BlasterDeflectionIncrease ? e.Ints[1] : e.Type == EffectTypes.BlasterDeflectionDecrease ? -e.Ints[1] : 0);
        var deflection = new Deflection
        {
            Rolled = true, Roll = roll, Attack = attack, Feat = feat, FeatBonus = bonus,
            BaseAttackBonus = BaseAttackBonus(world, defender), ItemBonus = items,
        };
        int total = deflection.Total;
        if (world.RuleHooked("DeflectionTotal"))
            total = world.RunRuleHook("DeflectionTotal", Hook().Int("attack", attack).Int("roll", roll).Int("total", total), total);
        int result = defender.AssuredDeflection ? (defender.AssuredDeflectionReverse ? 9 : 8)
            : total >= attack + 10 ? 9 : total >= attack ? 8 : 0;
        if (world.RuleHooked("DeflectionResult"))
            result = world.RunRuleHook("DeflectionResult", Hook().Int("attack", attack).Int("roll", roll).Int("total", total)
                .Int("canReflect", 1).Int("result", result), result);
        return new Deflection
        {
            Rolled = true, Roll = roll, Attack = attack, Feat = feat, FeatBonus = bonus,
            BaseAttackBonus = deflection.BaseAttackBonus, ItemBonus = items, Result = result,
        };
    }

    /// <summary>The best Jedi Defense feat the creature holds and its bonus: 0 none.</summary>
    private static (int Feat, int Bonus) DeflectFeat(CreatureObject creature)
        => creature.HasFeat(JediDefense[0]) ? (JediDefense[0], 9)
            : creature.HasFeat(JediDefense[1]) ? (JediDefense[1], 6)
            : creature.HasFeat(JediDefense[2]) ? (JediDefense[2], 3) : (0, 0);

    /// <summary>The Jedi Defense feats (feat.2da rows, as the console's feat help names them), strongest first.</summary>
    private static readonly int[] JediDefense = [55, 1, 24];

    /// <summary>A missed shot at a creature with a lightsaber and a deflect feat is shown deflected.</summary>
    public static bool JediDefenseDeflects(GameWorld world, CreatureObject shooter, CreatureObject defender, bool offHand)
        => IsRangedItem(world, HandAttackWeapon(world, shooter, offHand)) && HoldsLightsaber(defender)
            && DeflectFeat(defender).Feat != 0 && !defender.IsDead;

    /// <summary>In TSL a missed shot at an unarmed creature knowing a force deflection power is deflected too.</summary>
    public static bool TslForceDeflects(GameWorld world, CreatureObject shooter, CreatureObject defender, out int power)
    {
        power = KnowsPower(defender, 163) ? 163 : 0;
        return power != 0 && Weapon(defender) is null && !defender.IsDead;
    }

    // ---- the queue ----

    /// <summary>The queued-action icon of an entry: a decorator texture, when any, and the action's own.</summary>
    public static (string? Decorator, string Action) QueueIcon(GameWorld world, CombatQueueEntry entry) => entry.Kind switch
    {
        CombatQueueKind.Power => (null, world.Data.Get2DA("spells").GetString(entry.Id, "iconresref") ?? "i_attack"),
        CombatQueueKind.Feat => (null, world.Data.Get2DA("feat").GetString(entry.Id, "icon") ?? "i_attack"),
        CombatQueueKind.Item or CombatQueueKind.Equip or CombatQueueKind.Unequip when entry.Item is { } item
            => (null, world.Data.Get2DA("baseitems").GetString(item.BaseItem, "defaulticon") ?? "i_attack"),
        _ => (null, "i_attack"),
    };

    private static RuleInputs Inputs(CreatureObject attacker, GameObject? target, ItemObject? weapon, bool offHand, int feat)
        => new RuleInputs().Object("attacker", attacker.Id).Object("target", target?.Id ?? GameWorld.Invalid)
            .Object("weapon", weapon?.Id ?? GameWorld.Invalid).Int("offHand", offHand ? 1 : 0)
            .Int("feat", feat > 0 ? feat : -1);
}
