/*
 * Names the rule hooks scripts can register for and describes each one in Points: its inputs,
 * their value lists, and what its result means. The Attack, OnHit and Deflection builders put a
 * hook family's shared inputs first and then append that hook's own. All is projected from Points,
 * and Find matches a caller's spelling against All without regard to case. Static initializers run
 * top to bottom, so the value lists must stay above Points and All must stay below it, or they
 * would be read while still null.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using static Pelbenia.Core.World.SneakAttacks;

namespace Pelbenia.Core.Scripting;

// The hook names a script can register rules for
//
// Points gives each hook's inputs and what its result means. It sits next to
// the names so the two can't drift apart
public static class RuleNames
{
  /// <summary>
  /// Each constant's value is spelled exactly like its identifier. Each one also has one entry in
  /// Points, so Find returns these same strings.
  /// </summary>
  public const string XpAward = "XpAward";
  /// <summary>
  /// Its Points entry is marked with Game = GameKind.TSL, which sets it apart from the party-wide
  /// XpAward.
  /// </summary>
  public const string XpAwardCreature = "XpAwardCreature";
  public const string StoreBuyPrice = "StoreBuyPrice";
  public const string StoreSellPrice = "StoreSellPrice";
  public const string LevelUpPoints = "LevelUpPoints";
  public const string ItemPropertyAmount = "ItemPropertyAmount";
  public const string AttackBonus = "AttackBonus";
  public const string DamageBonus = "DamageBonus";
  public const string Defense = "Defense";
  public const string CriticalThreat = "CriticalThreat";
  public const string CriticalMultiplier = "CriticalMultiplier";
  public const string SavingThrow = "SavingThrow";
  public const string ForceCost = "ForceCost";
  public const string OnHitChance = "OnHitChance";
  public const string OnHitSaveDc = "OnHitSaveDc";
  /// <summary>
  /// Its Points entry overrides Value to HookType.Float, so the result is seconds as a float rather
  /// than an int.
  /// </summary>
  public const string OnHitDuration = "OnHitDuration";
  public const string SkillBonus = "SkillBonus";
  public const string CanLevelUp = "CanLevelUp";
  public const string LevelUpClassAllowed = "LevelUpClassAllowed";
  public const string AttackUsesDexterity = "AttackUsesDexterity";
  public const string DamageReduction = "DamageReduction";
  public const string ReflexAdjustedDamage = "ReflexAdjustedDamage";
  /// <summary>
  /// The entry's kind input uses the Hands list, so a rule is asked once for the on hand (0) and
  /// once for the off hand (1).
  /// </summary>
  public const string RoundAttacks = "RoundAttacks";
  public const string CanDeflect = "CanDeflect";
  public const string DeflectionTotal = "DeflectionTotal";
  public const string DeflectionResult = "DeflectionResult";
  /// <summary>
  /// kind uses DiceParts: 0 asks for the dice count and 1 for the sides, so one rule answers both
  /// halves of the dice.
  /// </summary>
  public const string UnarmedDamageDice = "UnarmedDamageDice";
  public const string ForceJumpAllowed = "ForceJumpAllowed";
  /// <summary>
  /// Like OnHitDuration, its entry sets Value to HookType.Float, because speeds are fractional
  /// metres per second.
  /// </summary>
  public const string MovementSpeed = "MovementSpeed";
  /// <summary>
  /// The entry sets ValueValues to CombatRules.AttackResults, so the result is read against that
  /// list, not as a plain number.
  /// </summary>
  public const string AttackResult = "AttackResult";
  public const string HitPointsAfterDamage = "HitPointsAfterDamage";
  public const string AttackAnimation = "AttackAnimation";
  public const string SneakAttack = "SneakAttack";
  public const string SneakAttackDice = "SneakAttackDice";
  public const string ArchetypeScore = "ArchetypeScore";

  // The inputs every attack hook starts with, followed by its own
  private static HookInput[] Attack(params HookInput[] more)
  {
    // The three shared inputs go in first, so every attack hook begins attacker, target, weapon in
    // that order.
    var inputs = new List<HookInput>
    {
      HookParts.Object("attacker"),
      HookParts.Object("target"),
      HookParts.Object("weapon")
    };
    // Extras are appended after the shared three. For example, ForceJumpAllowed's
    // Attack(leftWeapon) gives attacker, target, weapon, leftWeapon.
    inputs.AddRange(more);
    // The collection spread copies the list into a new array of exactly its length.
    return [.. inputs];
  }

  // The inputs OnHit fires with, written out once for every on-hit hook
  private static HookInput[] OnHit(params HookInput[] more)
  {
    // These seven inputs open every on-hit hook. subtype is annotated as an iprp_onhit row, and
    // offHand is carried as an int.
    var inputs = new List<HookInput>
    {
      HookParts.Object("attacker"),
      HookParts.Object("target"),
      HookParts.Object("item"),
      HookParts.Int("subtype", "iprp_onhit row"),
      HookParts.Int("costValue"),
      HookParts.Int("param1Value"),
      HookParts.Int("offHand")
    };
    // The hook's own inputs follow the seven. OnHitDuration, for example, adds rounds and then
    // seconds as its eighth and ninth inputs.
    inputs.AddRange(more);
    return [.. inputs];
  }

  /// <summary>
  /// Builds the inputs shared by CanDeflect, DeflectionTotal and DeflectionResult. Each starts with
  /// the shooter, the deflector, the hand and the round.
  /// </summary>
  private static HookInput[] Deflection(params HookInput[] more)
  {
    // The shooter comes before the deflector. CanDeflect then ends up as shooter, deflector,
    // offHand, round, canReflect.
    var inputs = new List<HookInput>
    {
      HookParts.Object("shooter"),
      HookParts.Object("deflector"),
      HookParts.Int("offHand"),
      HookParts.Int("round")
    };
    // Extras follow the four shared inputs. DeflectionResult appends attack, roll, total,
    // canReflect and result in that order.
    inputs.AddRange(more);
    return [.. inputs];
  }

  // The exact name for any spelling of one, or null -- hook names aren't
  // case sensitive
  public static string Find(string name)
  {
    // This is a linear, ordinal, case-insensitive scan of All, returning the stored spelling.
    // Find("xpaward") gives "XpAward". A null name matches no candidate, so the loop finishes.
    foreach (string candidate in All) if (candidate.Equals(name, StringComparison.OrdinalIgnoreCase)) return candidate;
    // This is reached for an unknown or null name. Callers must handle null rather than expect an
    // exception.
    return null;
  }

  // Value lists a hook's inputs point at
  private static readonly HookEnum SneakPaths = HookEnum.Of<SneakPath>("sneak-paths", "Sneak attack paths", false);
  /// <summary>
  /// These are the numbers a save-kind input carries. They start at 1 (Fortitude), so 0 names no
  /// kind in this list.
  /// </summary>
  private static readonly HookEnum SaveKinds = HookParts.Values("save-kinds", "Save kinds",
    (1, "Fortitude"), (2, "Reflex"), (3, "Will"));
  /// <summary>
  /// 0 means the spell has no side, and 1 and 2 mean light and dark. ReflexAdjustedDamage does not
  /// use this list; only SavingThrow's spellSide does.
  /// </summary>
  private static readonly HookEnum SpellSides = HookParts.Values("spell-sides", "Spell sides",
    (0, "none"), (1, "light"), (2, "dark"));
  /// <summary>
  /// This list is read by ReflexAdjustedDamage's saveResult input: 0 failed, 1 made, 2 immune.
  /// </summary>
  private static readonly HookEnum SaveResults = HookParts.Values("save-results", "Save results",
    (0, "failed"), (1, "made"), (2, "immune"));
  /// <summary>
  /// RoundAttacks reads this list through its kind input to tell which hand's attack count is being
  /// asked for.
  /// </summary>
  private static readonly HookEnum Hands = HookParts.Values("hands", "Hands",
    (0, "on hand"), (1, "off hand"));
  /// <summary>
  /// UnarmedDamageDice reads this list through its kind input: 0 asks for the count and 1 for the
  /// sides.
  /// </summary>
  private static readonly HookEnum DiceParts = HookParts.Values("dice-parts", "Dice parts", (0, "count"), (1, "sides"));

  // Every hook point, with its inputs and what its result means
  public static readonly IReadOnlyList<HookPoint> Points =
  [
    HookParts.Rule(XpAward, "Party XP about to be given",
      HookParts.Int("amount"), HookParts.Object("subject"), HookParts.Int("source", XpSources.Enum)),
    HookParts.Rule(XpAwardCreature, "One creature's own award",
      HookParts.Int("amount"),
      HookParts.Object("creature"), HookParts.Int("source", XpSources.Enum)) with { Game = GameKind.TSL },
    HookParts.Rule(StoreBuyPrice, "Price per unit charged",
      HookParts.Object("item"), HookParts.Object("store"),
      HookParts.Object("customer"), HookParts.Int("value"), HookParts.Int("markup", "%"),
      HookParts.Int("stack")),
    HookParts.Rule(StoreSellPrice, "Price per unit paid",
      HookParts.Object("item"), HookParts.Object("store"),
      HookParts.Object("customer"), HookParts.Int("value"), HookParts.Int("markdown", "%"),
      HookParts.Int("stack")),
    HookParts.Rule(LevelUpPoints, "One count a level gives",
      HookParts.Int("kind", LevelPointKinds.Enum), HookParts.Int("class"), HookParts.Int("classLevel"),
      HookParts.Int("totalLevel"), HookParts.Int("ruleLevel"),
      HookParts.Int("intelligence", "base"), HookParts.Int("path", LevelPointKinds.Paths),
      HookParts.Object("creature"), HookParts.String("group", "kind 5")),
    HookParts.Rule(ItemPropertyAmount, "An equipped property's amount (penalty negative)",
      HookParts.Int("property"), HookParts.Int("subtype"), HookParts.Int("costValue"),
      HookParts.Int("param1Value"), HookParts.Int("slot"),
      HookParts.Int("amount"), HookParts.Object("item"), HookParts.Object("creature")),

    HookParts.Rule(AttackBonus, "Extra bonus, starts at 0",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Int("sheet"),
        HookParts.Feat, HookParts.Int("round"), HookParts.Int("total"))),
    HookParts.Rule(DamageBonus, "Extra bonus, starts at 0",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Int("sheet"),
        HookParts.Feat, HookParts.Int("round"))),
    HookParts.Rule(Defense, "Extra defense, starts at 0",
      HookParts.Object("creature"), HookParts.Object("attacker"), HookParts.Int("round"),
      HookParts.Int("total")),
    HookParts.Rule(AttackUsesDexterity, "Melee attack may use Dexterity (1/0)",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Int("sheet"),
        HookParts.Feat, HookParts.Int("round"), HookParts.Int("dexterity", "modifier"),
        HookParts.Int("strength", "modifier"))),
    HookParts.Rule(CriticalThreat, "Lowest d20 that threatens",
      Attack(HookParts.Int("offHand"), HookParts.Feat, HookParts.Int("threat", "base range"),
        HookParts.Int("keen"))),
    HookParts.Rule(CriticalMultiplier, "Critical multiplier, at least 1",
      Attack(HookParts.Int("offHand"), HookParts.Feat)),
    HookParts.Rule(AttackResult, "A rolled attack's result",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Int("roll", "d20"),
        HookParts.Int("attack", "modifier"), HookParts.Int("defense"), HookParts.Feat,
        HookParts.Int("index"), HookParts.Int("round"),
        HookParts.Int("result", CombatRules.AttackResults, "1 to 4"))) with
      { ValueValues = CombatRules.AttackResults },
    HookParts.Rule(RoundAttacks, "A round's attack count, per hand",
      HookParts.Object("creature"), HookParts.Object("target"), HookParts.Int("kind", Hands),
      HookParts.Feat, HookParts.Int("count"), HookParts.Int("round")),
    HookParts.Rule(AttackAnimation, "A swing's animations.2da row",
      Attack(HookParts.Int("ranged"), HookParts.Int("engaged"), HookParts.Feat,
        HookParts.Int("onHand"), HookParts.Int("offHand"), HookParts.Int("swing", "0 first"),
        HookParts.Int("round"), HookParts.Int("row"), HookParts.String("clip"))),
    HookParts.Rule(SneakAttack, "Attack gets sneak attack dice (1/0)",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Feat, HookParts.Int("round"),
        HookParts.Int("path", SneakPaths), HookParts.Int("immune"))),
    HookParts.Rule(SneakAttackDice, "Sneak attack d6 count, at least 0",
      Attack(HookParts.Int("offHand"), HookParts.Int("ranged"), HookParts.Feat,
        HookParts.Int("round"), HookParts.Int("dice"))),
    HookParts.Rule(UnarmedDamageDice, "Unarmed dice count or sides",
      HookParts.Object("creature"), HookParts.Int("kind", DiceParts),
      HookParts.Int("count"), HookParts.Int("sides"), HookParts.Int("sheet")),
    HookParts.Rule(CanDeflect, "May try to deflect (1/0)",
      Deflection(HookParts.Int("canReflect"))),
    HookParts.Rule(DeflectionTotal, "Deflection roll's total",
      Deflection(HookParts.Int("attack"), HookParts.Int("roll", "d20"), HookParts.Int("total"))),
    HookParts.Rule(DeflectionResult, "Deflection roll's result",
      Deflection(HookParts.Int("attack"), HookParts.Int("roll", "d20"), HookParts.Int("total"),
        HookParts.Int("canReflect"),
        HookParts.Int("result", CombatRules.DeflectionResults))) with { ValueValues = CombatRules.DeflectionResults },

    HookParts.Rule(DamageReduction, "Damage reduction takes off",
      HookParts.Object("target"), HookParts.Object("attacker"), HookParts.Int("damage"),
      HookParts.Int("power"), HookParts.Int("level"), HookParts.Int("limit"), HookParts.Int("reduction")),
    HookParts.Rule(HitPointsAfterDamage, "Hit points after a damage",
      HookParts.Object("target"), HookParts.Object("source"), HookParts.Int("damage"),
      HookParts.Int("lost"), HookParts.Int("hitPoints", "before"), HookParts.Int("minimum")),
    HookParts.Rule(SavingThrow, "Extra save bonus, starts at 0",
      HookParts.Object("creature"), HookParts.Object("versus"), HookParts.Int("kind", SaveKinds),
      HookParts.Int("dc"), HookParts.Int("saveType"), HookParts.Int("spell"),
      HookParts.Int("spellSide", SpellSides), HookParts.Int("source", ModRuleTerms.SaveSources),
      HookParts.Int("sheet"), HookParts.Int("total")),
    HookParts.Rule(ReflexAdjustedDamage, "GetReflexAdjustedDamage's result",
      HookParts.Object("creature"), HookParts.Object("versus"), HookParts.Int("damage"),
      HookParts.Int("dc"), HookParts.Int("saveType"), HookParts.Int("spell"),
      HookParts.Int("saveResult", SaveResults)),
    HookParts.Rule(SkillBonus, "Extra skill rank, starts at 0",
      HookParts.Object("creature"), HookParts.Object("versus"),
      HookParts.Int("skill"), HookParts.Int("total")),
    HookParts.Rule(ForceCost, "Force points a power costs",
      HookParts.Object("caster"), HookParts.Int("spell"), HookParts.Int("partyMember"),
      HookParts.Int("cost")),
    HookParts.Rule(ForceJumpAllowed, "Force Jump weapon test (1/0)",
      Attack(HookParts.Object("leftWeapon"))),
    HookParts.Rule(OnHitChance, "On-hit chance (%)",
      OnHit(HookParts.Int("chance"))),
    HookParts.Rule(OnHitSaveDc, "On-hit save DC",
      OnHit(HookParts.Int("dc"), HookParts.Int("saveKind"), HookParts.Int("saveType"))),
    HookParts.Rule(OnHitDuration, "On-hit effect duration in seconds",
      OnHit(HookParts.Int("rounds"), HookParts.Float("seconds"))) with { Value = HookType.Float },
    HookParts.Rule(CanLevelUp, "May level up (1/0)",
      HookParts.Object("creature"), HookParts.Int("totalLevel"), HookParts.Int("class"),
      HookParts.Int("classLevel"), HookParts.Int("slot", "0 first"),
      HookParts.Int("experience"), HookParts.Int("needed")),
    HookParts.Rule(LevelUpClassAllowed, "Level-up may raise this class slot (1/0)",
      HookParts.Object("creature"), HookParts.Int("slot", "0 first"), HookParts.Int("class"),
      HookParts.Int("classLevel"),
      HookParts.Int("totalLevel")),
    HookParts.Rule(MovementSpeed, "Movement rate in m/s",
      HookParts.Object("creature"), HookParts.Int("kind", ModMovementSpeed.Kinds),
      HookParts.Float("speed")) with { Value = HookType.Float },
    HookParts.Rule(ArchetypeScore, "An archetype rebuild's ability score",
      HookParts.Object("creature"), HookParts.String("archetype"), HookParts.String("template"),
      HookParts.Int("ability", "0 to 5"), HookParts.Int("anchor"), HookParts.Int("score"))
  ];

  /// <summary>
  /// Hook names are listed in Points order and copied once into a list. This must stay below
  /// Points, because an initializer placed above it would run Select on a still-null Points and
  /// fail the type's initialization.
  /// </summary>
  public static readonly IReadOnlyList<string> All = Points.Select(p => p.Name).ToList();
}
