/*
 * Constants, value sets and two interfaces for world and character rules, with no logic of their
 * own. Most enums number members by position from 0; BoltPath and CombatQueueKind fix sparse
 * explicit values, and CastVisualKinds, HandChange and ItemStationTabs are bit flags. EffectTypes
 * and FeatIds hold raw integer ids as constants. IFeatSubject gathers what feat handling reads
 * from and writes to a character, and ISightingList exposes sightings by index.
 */
using System;
using System.Collections.Generic;

using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public enum AbilitiesView {
    Skills,
    Powers,
    Feats,
}

/// <summary>
/// Positions 0 to 5 run Strength to Charisma; inserting or reordering members changes the numbers
/// of those after it.
/// </summary>
public enum Ability {
    Strength,
    Dexterity,
    Constitution,
    Intelligence,
    Wisdom,
    Charisma,
}

public enum AutoPauseTrigger {
    EndOfCombatRound,
    EnemySighted,
    MineSighted,
    PartyKilled,
    ActionMenu,
    NewTargetSelected,
}

/// <summary>
/// Explicit values 1, 14, 15 and 16 with gaps; default(BoltPath) is 0, which names no member, and
/// casting any unlisted number gives an unnamed value.
/// </summary>
public enum BoltPath {
    Single = 1,
    DeflectAway = 14,
    DeflectBack = 15,
    Shield = 16,
}

public enum BreakdownFilter {
    All,
    Weapons,
    Armor,
    Useable,
    Misc,
}

/// <summary>
/// Bit flags where Both, 3, equals Conjure | Cast, so HasFlag(Cast) is true for Both too;
/// HasFlag(None) is true for every value, so test None with ==.
/// </summary>
[Flags]
public enum CastVisualKinds {
    None = 0,
    Conjure = 1,
    Cast = 2,
    Both = 3,
}

public enum ChainAcceptResult {
    Refused,
    BonusPass,
    Done,
}

public enum ChainStep {
    Left,
    Right,
    Up,
    Down,
}

public enum CharGenBack {
    SteppedBack,
    SteppedBackAndReset,
    QuickOrCustom,
}

public enum CharGenPanel {
    QuickOrCustom,
    Quick,
    Custom,
}

public enum CharGenStep {
    Portrait,
    Attributes,
    Skills,
    Feats,
    Name,
    Play,
}

/// <summary>
/// Values are fixed and sparse between 1 and 14; an unset field is 0, which names no kind.
/// </summary>
public enum CombatQueueKind {
    Attack = 1,
    Equip = 6,
    Unequip = 7,
    Power = 9,
    Item = 10,
    Feat = 11,
    SwitchWeapons = 14,
}

/// <summary>
/// Internal and byte-backed, so it is visible only inside this assembly and each value takes one
/// byte.
/// </summary>
internal enum CombatTrailKind : byte {
    RoundStart,
    RoundEnd,
    Event,
    Scheduled,
    Taken,
    AttackStarted,
    Cast,
    Cleared,
    ActionDone,
    Attacked,
}

internal enum CreatureForm {
    Area,
    Player,
    PartyNpc,
    SwappedPlayer,
    Puppet,
}

public enum CreatureMotion {
    Idle,
    Walking,
    Running,
}

public enum DefaultActionKind {
    Dialog,
    Attack,
    OpenDoor,
    Bash,
    OpenPlaceable,
    UsePlaceable,
    DisableMine,
    RecoverMine,
}

public enum DialogLock {
    Orientation,
    HeadFollow,
}

public enum EffectDuration {
    Instant,
    Temporary,
    Permanent,
    Equipped,
    Innate,
}

/// <summary>
/// Several separate number spaces share this class, so equal values do not mean the same thing:
/// Haste, ArmorClassNatural and StateConfused are all 1, and Invalid and ArmorClassDodge are both
/// 0. As consts, the values compile into callers.
/// </summary>
public static class EffectTypes {
    public const int Invalid = 0;
    public const int Haste = 1;
    public const int Slow = 3;
    public const int HasteInternal = 41;
    public const int SlowInternal = 42;
    public const int DamageResistance = 2;
    public const int Resurrection = 4;
    public const int Regenerate = 7;
    public const int SetState = 8;
    public const int CurrentState = 9;
    public const int AttackIncrease = 10;
    public const int AttackDecrease = 11;
    public const int DamageReduction = 12;
    public const int DamageIncrease = 13;
    public const int DamageDecrease = 14;
    public const int TemporaryHitpoints = 15;
    public const int TemporaryForcePoints = 91;
    public const int DamageImmunityIncrease = 16;
    public const int DamageImmunityDecrease = 17;
    public const int Entangle = 18;
    public const int Death = 19;
    public const int Knockdown = 20;
    public const int Immunity = 22;
    public const int AiRestriction = 23;
    public const int SavingThrowIncrease = 26;
    public const int SavingThrowDecrease = 27;
    public const int MovementSpeedIncrease = 28;
    public const int MovementSpeedDecrease = 29;
    public const int Visual = 30;
    public const int Beam = 32;
    public const int Damage = 38;
    public const int Heal = 39;
    public const int Link = 40;
    public const int Poison = 35;
    public const int ForceResistanceIncrease = 33;
    public const int ForceResistanceDecrease = 34;
    public const int ModifyAttacks = 44;
    public const int DamageForcePoints = 95;
    public const int HealForcePoints = 96;
    public const int BodyFuel = 98;
    public const int PsychicStatic = 99;
    public const int ForceResisted = 105;
    public const int ForceFizzle = 106;
    public const int AbilityIncrease = 36;
    public const int AbilityDecrease = 37;
    public const int ACIncrease = 48;
    public const int ACDecrease = 49;
    /// <summary>
    /// The ArmorClass constants run 0 to 4 on their own scale, overlapping Invalid, Haste,
    /// DamageResistance, Slow and Resurrection.
    /// </summary>
    public const int ArmorClassDodge = 0;
    public const int ArmorClassNatural = 1;
    public const int ArmorClassArmor = 2;
    public const int ArmorClassShield = 3;
    public const int ArmorClassDeflection = 4;
    public const int SkillIncrease = 55;
    public const int SkillDecrease = 56;
    public const int AnySkill = 255;
    public const int ResurrectionRemoved = 57;
    public const int Stealth = 59;
    public const int ForcePush = 60;
    public const int Disguise = 62;
    public const int Light = 54;
    public const int Icon = 67;
    public const int Deaf = 21;
    public const int SpellFailure = 25;
    public const int Silence = 46;
    public const int Invisibility = 47;
    public const int Sanctuary = 63;
    public const int Discarded69 = 69;
    public const int SeeInvisible = 70;
    public const int Ultravision = 71;
    public const int TrueSeeing = 72;
    public const int Blindness = 73;
    public const int Darkness = 74;
    public const int MissChance = 75;
    public const int BonusFeat = 83;
    public const int BlasterDeflectionIncrease = 92;
    public const int BlasterDeflectionDecrease = 93;
    public const int LightsaberThrow = 100;
    public const int LightSideMastery = 108;
    public const int DarkSideMastery = 109;
    public const int AssuredHit = 101;
    public const int ForceJump = 102;
    public const int ForceJumpLeap = 103;
    public const int AssuredDeflection = 104;
    public const int ForceShield = 107;
    /// <summary>
    /// Count is 110, the same as ForceBody; ids 110 to 117, ForceBody through AssassinProtocol, lie
    /// between Count and CountTsl, 118, which is one past AssassinProtocol.
    /// </summary>
    public const int Count = 110;
    public const int CountTsl = 118;
    public const int ForceBody = 110;
    public const int FactionModifierTsl = 115;
    public const int ShieldBreaker = 116;
    public const int AssassinProtocol = 117;
    public const int Fury = 111;
    public const int ForceSight = 114;
    public const int VitalityRegenModifier = 113;
    public const int ForceRegenModifier = 112;
    /// <summary>
    /// State values form their own scale from 1 to 19, listed out of order, with no constant for
    /// 11, 12, 14 or 17.
    /// </summary>
    public const int StateConfused = 1;
    public const int StateFrightened = 2;
    public const int StateDroidStun = 3;
    public const int StateStunned = 4;
    public const int StateParalyzed = 5;
    public const int StateSleep = 6;
    public const int StateChoke = 7;
    public const int StateDroidConfused = 16;
    public const int StateCrushed = 15;
    public const int StateMindTricked = 18;
    public const int StateDroidScrambled = 19;
    public const int StateHorrified = 8;
    public const int StateKnockedBack = 9;
    public const int StateWhirlwind = 10;
    public const int StateForceJumpHold = 13;
}

public enum EquipRowState {
    Usable,
    Equipped,
    CantEquip,
    Incompatible,
}

/// <summary>
/// Ranked feats use consecutive ids, so PreciseShot1 to PreciseShot5 are 240 to 244; for
/// UnarmedSpecialist only ranks 1 (212) and 8 (219) have constants, a span of eight ids counting
/// both ends.
/// </summary>
public static class FeatIds {
    public const int IncreaseCombatDamage1 = 153;
    public const int IncreaseCombatDamage2 = 154;
    public const int IncreaseCombatDamage3 = 155;
    public const int IncreaseMeleeDamage1 = 172;
    public const int IncreaseMeleeDamage2 = 173;
    public const int IncreaseMeleeDamage3 = 174;
    public const int PreciseShot1 = 240;
    public const int PreciseShot2 = 241;
    public const int PreciseShot3 = 242;
    public const int PreciseShot4 = 243;
    public const int PreciseShot5 = 244;
    public const int EchaniStrike1 = 209;
    public const int EchaniStrike2 = 210;
    public const int EchaniStrike3 = 211;
    public const int StealthRun = 197;
    public const int UnarmedSpecialist1 = 212;
    public const int UnarmedSpecialist8 = 219;
}

public enum FeatSlotState {
    Unavailable,
    Available,
    Chosen,
    Known,
    Granted,
    Listed,
}

public enum FloatingTextKind {
    Damage,
    Heal,
    Miss,
    Experience,
    Level,
    SneakAttack,
    Spotted,
}

public enum FollowLine {
    Clear,
    Wall,
    Creature,
    PartyMember,
}

public enum ForcedAttackRoll {
    None,
    Hit,
    Miss,
}

/// <summary>
/// Bit flags that combine with |; None is 0, so check it with == rather than HasFlag.
/// </summary>
[Flags]
public enum HandChange {
    None = 0,
    Instant = 1,
    SkipClip = 2,
    AiPick = 4,
}

public enum HudAttackGate {
    Send,
    AfterTutorial,
    Dropped,
}

public enum HudPadSource {
    Default,
    TargetBox,
    SelfBox,
    Stealth,
    NoAction,
    SwitchWeapons,
}

public enum HudPadUse {
    None,
    Entry,
    Stealth,
    DefaultAction,
    SwitchWeapons,
}

public enum HudTargetKind {
    None,
    Hostile,
    Creature,
    Door,
    Container,
    Placeable,
    Mine,
    Other,
}

public enum HudTargetRole {
    Other,
    Attack,
    Bash,
    DisableMine,
    RecoverMine,
    Security,
    PlantMine,
    SecurityTool,
    FollowLead,
    AreaTransition,
}

/// <summary>
/// Puts the read side (game data, class id, classes, abilities, skills, feats, slot counts, group
/// picks) and the write side (AddFeat, ClearFeats, AddGrantedFeats) in one contract. Feats is a
/// collection, not a list, so it gives callers no order or index. Classes is a list of unnamed int
/// pairs.
/// </summary>
public interface IFeatSubject {
    GameData Data { get; }
    int ClassId { get; }
    IReadOnlyList<(int, int)> Classes { get; }
    IReadOnlyList<int> Abilities { get; }
    IReadOnlyList<int> Skills { get; }
    IReadOnlyCollection<int> Feats { get; }
    int FeatSlots { get; }
    int BonusFeatSlots { get; }
    int GroupPicks(FeatGroup group);
    bool ClearsFeatsOnOpen { get; }
    string Tag { get; }
    IReadOnlyList<int> AddGrantedFeats();
    void AddFeat(int feat);
    void ClearFeats();
    List<int> RecommendedFeats(int normalSlots, int bonusSlots);
}

/// <summary>
/// Indexed view with no enumerator: an entry is read through KindAt and InSightAt with the same
/// index, so a loop runs from 0 to Count − 1.
/// </summary>
public interface ISightingList {
    int Count { get; }
    SightingKind KindAt(int index);
    bool InSightAt(int index);
}

public enum IdleRole {
    Keyboard,
    Follower,
    Other,
}

public enum InventoryFilter {
    All,
    New,
    Quest,
    Equippable,
    Utility,
    Useable,
    Datapads,
}

public enum InventoryUseRule {
    Use,
    Message,
    None,
}

public enum ItemCreationCheckKind {
    None,
    Proceed,
    SkillTooLow,
    NotEnough,
    HasUpgrades,
    Confirm,
}

public enum ItemCreationMode {
    Create,
    Breakdown,
}

public enum ItemStationKind {
    Workbench,
    Lab,
}

public enum ItemStationOrigin {
    Script,
    Terminal,
}

/// <summary>
/// CreateAndBreakdown, 6, is Create | Breakdown, and All, 7, sets all three bits; composite members
/// match HasFlag for each of their parts.
/// </summary>
[Flags]
public enum ItemStationTabs {
    None = 0,
    Upgrade = 1,
    Create = 2,
    Breakdown = 4,
    CreateAndBreakdown = 6,
    All = 7,
}

internal enum JoinPlanning {
    WithCreatures,
    ThroughCreatures,
    WithCreaturesAgain,
}

public enum JournalSort {
    OrderReceived,
    Name,
    Priority,
    Planet,
}

public enum JumpDraw {
    None,
    Land,
}

public enum KeyboardGate {
    Pass,
    Hold,
    Override,
}

/// <summary>
/// Each member carries a HookLabel text that differs from its name, for example BonusFeat is
/// labelled "bonus feats"; renaming a member leaves its label unchanged.
/// </summary>
public enum LevelPointKind {
    [HookLabel("ability")]
    Ability,
    [HookLabel("skills")]
    Skill,
    [HookLabel("feats")]
    Feat,
    [HookLabel("bonus feats")]
    BonusFeat,
    [HookLabel("powers")]
    Power,
    [HookLabel("group picks")]
    GroupPicks,
}

/// <summary>
/// Labels do not follow member names: LevelUp is "screens" and Creation is "character creation".
/// </summary>
public enum LevelPointPath {
    [HookLabel("screens")]
    LevelUp,
    [HookLabel("auto")]
    Auto,
    [HookLabel("character creation")]
    Creation,
}

public enum LevelUpStep {
    Attributes,
    Skills,
    Feats,
    Powers,
    Accept,
}

public enum LockedOpen {
    NotLocked,
    Key,
    Script,
    Nothing,
}
