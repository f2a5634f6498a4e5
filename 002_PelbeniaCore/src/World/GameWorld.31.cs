/*
 * Holds the world's tuning constants, string references and cached state, along with a few
 * step-time helpers that work on the area's objects, walkmesh and random source. Two helpers write
 * AiStyle on the party leader: one forces the behaviour-box style, and one applies a HUD choice
 * and returns the feedback string reference. The line-of-sight and random-destination queries look
 * objects up by id. They then test geometry through TraceLine and the walkmesh. UpdateActions runs
 * one object's action pass and, for non-creatures, holds deferred work until the pass ends, then
 * flushes it when no outer hold or script run is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World.MiniGames;

using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Walkmesh;
namespace Pelbenia.Core.World;

/// <summary>
/// The running area and the objects in it, one step at a time.
/// </summary>
public sealed partial class GameWorld
{
    public const int SecurityStrRef = 329;

    /// <summary>A 2DA value of this high or higher means the lock cannot be picked.</summary>
    public const int ImpossibleLockDC = 60;
    public const int FailureStrRef = 1393;

    /// <summary>"You are not proficient with the Security skill."</summary>
    public const int SkillTooLowStrRef = 1519;
    public const int ImpossibleStrRef = 1370;
    /// <summary>The generic door-action answer's <c>doorAction</c> parameter.</summary>
    public const int DoorActionOpen = 0;
    /// <summary>
    /// DoorActionUnlock through DoorActionKnock continue the doorAction numbering begun by
    /// DoorActionOpen, giving five distinct values from 0 to 4.
    /// </summary>
    public const int DoorActionUnlock = 1;
    public const int DoorActionBash = 2;
    public const int DoorActionIgnore = 3;
    public const int DoorActionKnock = 4;
    public const float FeedbackTextSeconds = 5f;
    public const int SecurityToolItemType = 27;
    public const float PartyGatherRange = 30f;
    public const float TransitionDelaySeconds = 0.5f;
    public const float TransitionFadeSeconds = 0.5f;
    public const string TransitionFailScript = "k_trg_transfail";
    public const float TransitionPanelRange = 8f;
    /// <summary>
    /// 0.866 is about the cosine of 30 degrees, so a test requiring a dot product of at least this
    /// value accepts directions within roughly 30 degrees of each other.
    /// </summary>
    public const float TransitionPanelModellessCosine = 0.866f;
    private byte _lastTransitionId;
    public const float ObjectRangeSlack = 0.1f;
    public const float ObjectRangeLineHeight = 1.5f;
    public const float DoorApproachExtra = 0.75f;
    public const float PlaceableApproachExtra = 0.75f;
    public const float TriggerApproachExtra = 0.5f;
    private Func<Vector3, Vector3, bool> _pointLineOfSight;
    public const float PreciseUseRange = 0.1f;
    public const float CorpseApproachExtra = 5f;
    public const float FormationSafeRange = 10f;
    public const string GalaxyMapTravelScript = "k_sup_galaxymap";
    public const float SafeLocationRange = 20f;
    private bool _leftModule;

    /// <summary>The door coordinator's own commit, not something a script asks for.</summary>
    public const string DoorCommitEvent = "door";
    public const float DoorPushMargin = 3f;
    public const float DoorPushRange = 10f;
    private ModelAnimations _modelAnimations;
    public const int LockedStrRef = 1439;
    public const float LockedNameSeconds = 5f;

    /// <summary><c>%s is locked</c>.</summary>
    public const int ObjectLockedStrRef = 1437;

    /// <summary>"Galactic map is unavailable" on the module's own travel chain.</summary>
    public const int MapUnavailableStrRef = 38451;

    /// <summary>"You cannot travel, you must rejoin your party first".</summary>
    public const int MapRejoinPartyStrRef = 38452;

    /// <summary>Hostiles closer than <see cref="SafeLocationRange"/> blocked the trip.</summary>
    public const int MapEnemiesNearbyStrRef = 38462;

    /// <summary>TSL "party members are not in the area or are not able to help".</summary>
    public const int TslPartyUnableStrRef = 108426;

    /// <summary>TSL "at least one of your party members is unconscious and cannot be summoned".</summary>
    public const int TslPartyUnconsciousStrRef = 126693;
    public const string DisabledMapTexture = "lbl_static";
    public const string ReturnScript = "k_sup_gohawk";
    public const uint BlastDoorStrRef = 48089u;
    public const uint BlastPlaceableStrRef = 48180u;
    public const uint MineCapStrRef = 47861u;
    public const int BlastTutorialRow = 2;
    public const float BlastDelay = 3f;
    public const float BlastOpenDelay = 1f;
    public const uint BlastLineStrRef = 128535u;
    public const uint BlastSucceededStrRef = 128534u;
    public const uint BlastFailedStrRef = 128533u;
    /// <summary>
    /// A half-extent of 1, so the full span across is 2.
    /// </summary>
    private const float BlastMineHalfSize = 1f;
    public const float SoundSetServerRange = 30f;
    public const int BeginUnlockChance = 20;
    public const int UnlockSuccessChance = 20;
    private float? _trapRadius;
    public const uint TriggeredMineStrRef = 1461u;
    private const int TrapRadiusRow = 17;
    /// <summary>
    /// FastTrapDetectionInterval is 0.1 s and SlowTrapDetectionInterval is 3 s, so a check on the
    /// slow interval runs thirty times less often than one on the fast interval.
    /// </summary>
    public const double FastTrapDetectionInterval = 0.1;
    public const double SlowTrapDetectionInterval = 3.0;
    public const uint TrapDetectedStrRef = 42132u;
    public const int MaxPartyMines = 15;
    public const int MaxDisarmDC = 35;
    public const int TslImpossibleDisarmDC = 66;
    public const int MineImmunityFeat = 238;
    public const int PointGuardFeat = 239;
    public const uint DisableMineStrRef = 1529u;
    public const uint SetMineStrRef = 1530u;
    public const uint RecoverMineStrRef = 1531u;
    public const uint ExamineMineStrRef = 1532u;
    /// <summary>
    /// Twice BlastMineHalfSize: a half-extent of 2 gives a span of 4.
    /// </summary>
    private const float MineHalfSize = 2f;
    public const int XpReceivedStrRef = 42438;
    public const int MentorFeat = 202;
    public const string LevelDialogFiredGlobal = "000_Level_Dlg_Fired";
    public const string LevelDialogScript = "k_level_dlg";
    private bool _autoLevelOptionRead;
    private const int JoinedMovementRate = 0;
    public const int JournalUpdatedStrRef = 32296;
    public const int KilledXpStrRef = 1407;
    public const float KillLineRange = 30f;
    private const string TslXpTableShapeColumn = "30";
    private TwoDATable _tslXpTable;
    private bool _tslXpTableRead;
    private TslLayer _tslXpTableLayer;
    public const int TslXpTableMaxRow = 30;
    private const string NihilusTag = "darthnihilus";
    private const int NihilusRefusalBoolean = 52;
    private const int PartyAiStylePassive = 2;
    private const int SpectatorStateBoolean = 61;
    private const int AiOffBoolean = 62;
    public const float MissRayLength = 1000f;
    private SoundBlock? _lastShotBlock;
    private const float ShotNearMember = 1.5f;
    private const float ShotBodyHeight = 1.8f;
    private SpecialAttackApplication _application;
    public const float SpecialAttackPenaltySeconds = 3f;
    public const float SpecialAttackStunSeconds = 6f;
    public const int WeaponCannotDamageMessage = 117;
    /// <summary>
    /// Stored already squared, 30 × 30 = 900, so it belongs against a squared distance and saves a
    /// square root; compared with a plain distance it would admit 900 units instead of 30.
    /// </summary>
    public const float CombatLogRangeSquared = 30f * 30f;

    /// <summary>The creature action pump's own constants: ACTION_ATTACKOBJECT and ACTION_CASTSPELL.</summary>
    public const int ActionAttackObject = 3;
    public const int ActionCastSpell = 4;
    private long _roundSerial;

    /// <summary>MAX_TOTAL_ATTACKS.</summary>
    public const int MaxRoundAttacks = 5;
    /// <summary>
    /// One thirtieth of a second, about 0.0333 s, of slack at a clip's end.
    /// </summary>
    internal const float ClipEndSlackSeconds = 1f / 30f;
    private float _roundClockMs;
    private long _roundClockTicks;
    private int _roundTicks;
    private long _roundFirstTick;
    private bool _roundLongFrame;
    public const int DamageDealtTypeLimit = 1024;
    private TwoDATable _difficultyTable;
    public const int DeadThreeFromProne = 10139;
    public const int DeadThreeFromWhirlwind = 10117;
    public const int DeadThreeFromKnockedBack = 10400;
    public const int DeadAnimation = 10006;
    public const int DeadAnimation1 = 10008;
    public const int DieAnimation = 10221;
    public const int DieAnimation1 = 10222;
    public const int DeadThreeAnimation = 10156;
    public const int GetUpDeadAnimation = 10223;
    public const int GetUpDeadAnimation1 = 10224;
    public const float PartyRecoveryCheckSeconds = 1f;
    public const float PartyRecoverySeconds = 5f;
    public const float PartyRecoveryRegroupDistance = 40f;
    private float _partyRecoveryCheckSeconds;
    private float _partyUnseenSeconds;
    public const uint UnableToReachTargetStrRef = 1516u;
    public const int ClearOneTutorial = 32;
    private Func<CreatureObject, string, float> _creatureAnimationLength;
    private ClipLengths _clipLengths;
    private Func<CreatureObject, string, bool> _creatureHasAnimation;
    public const uint DualStrikeTerm = 48201u;
    public const uint PlayerCharismaTerm = 126694u;
    public const uint MiscEffectDamageTerm = 113780u;
    private const int EnergySlot = 12;
    public const int StateStunned = 4;
    public const int StateKnockedDown = 14;
    public const float DeadTargetSeconds = 1.5f;
    private bool _deadTargetRunning;
    private bool _tracedCombatMode;
    public const int CombatScriptTimerLengthMs = 3000;
    public const int CombatStateEngaged = 1;
    public const int CombatStateAlerted = 2;
    internal const int ExcitedDamage = 1;
    internal const int ExcitedSpellCast = 2;
    public const float PartySignalRange = 30f;
    public const float ExcitedEnemyRange = 30f;
    private DamageCostRow[] _damageCostRows;
    internal const int SpasmAnimation = 10023;
    internal const float SpasmPauseMs = 1000f;
    internal const float FlinchMinimumSeconds = 0.05f;
    public const int ImprovedToughnessFeat = 123;
    public const int WookieeEnduranceFeat = 95;
    public const int PowerAttackDrainFlag = 1;
    public const int DamageResistedFeedback = 63;
    public const int DamageResistanceLimitedFeedback = 66;
    public const int IgnorePainFeat = 150;
    public const int IgnorePainIIFeat = 151;
    public const int IgnorePainIIIFeat = 152;
    public const int InnerStrengthFeat = 169;
    public const int InnerStrengthIIFeat = 170;
    public const int InnerStrengthIIIFeat = 171;
    public const int WookieeToughnessIIFeat = 224;
    public const int WookieeToughnessIIIFeat = 225;
    public const uint DamageReductionStrRef = 1455u;
    public const uint DamageReductionLimitedStrRef = 1457u;
    public const int FurySpell = 164;
    public const int ImprovedFurySpell = 165;
    public const int MasterFurySpell = 166;
    public const int WookieeRage1Spell = 271;
    public const int WookieeRage2Spell = 272;
    public const int WookieeRage3Spell = 273;
    public const int MaxFuryDamageBonus = 6;
    public const int SelectSoundEntry = 6;
    public const int SelectSoundCount = 3;
    public const uint PartyKilledStrRef = 42351u;
    public const float PartyKilledFadeDelaySeconds = 12f;
    public const float PartyKilledFadeSeconds = 1f;

    /// <summary>TUTORIAL_PARTY_MEMBER_DIES: the party's loss pop-up.</summary>
    public const int PartyMemberDiesTutorial = 15;
    public const int GuardianClass = 3;
    public const int ConsularClass = 4;
    public const int SentinelClass = 5;
    public const int WeaponMasterClass = 11;
    public const int JediMasterClass = 12;
    public const int WatchmanClass = 13;
    public const int MarauderClass = 14;
    public const int SithLordClass = 15;
    public const int AssassinClass = 16;
    public const int MasteryAbilityBonus = 3;
    public const int DarkMasteryForcePoints = 50;
    public const int DarkMasteryDamageRow = 8;
    public const int DarkMasteryDamageMask = 3;
    public const int LightMasteryIcon = 60;
    public const int DarkMasteryIcon = 61;
    public const int TslDarkMasteryIcon = 62;
    /// <summary>
    /// 0x3FFF keeps the low 14 bits, so a masked value lies between 0 and 16383; for example 0x4005
    /// &amp; 0x3FFF gives 5.
    /// </summary>
    public const int HardnessMask = 0x3FFF;
    public const float BrokenContainerWindowDelay = 1f;
    public const float BrokenContainerRange = 3f;
    public const float ObjectDestroyDelay = 2f;
    public const int OnHitSleep = 0;
    public const int OnHitStun = 1;
    public const int OnHitParalyze = 2;
    public const int OnHitConfusion = 3;
    public const int OnHitFear = 4;
    public const int OnHitSlow = 5;
    public const int OnHitAbilityDrain = 6;
    public const int OnHitItemPoison = 7;
    public const int OnHitSlayRace = 8;
    public const int OnHitSlayAlignment = 9;
    public const int OnHitInstantDeath = 10;
    public const int OnHitKnockdown = 11;
    public const float OnHitRoundSeconds = 3f;
    public const float OnHitDrainSeconds = 30f;
    public const uint OnHitDrainStrRef = 42408u;
    private const int OnHitCostTable = 25;
    private const int OnHitDefaultDc = 20;
    public const string CreditsTemplate = "g_i_credits001";
    public const int BodyBagDescriptionStrRef = 38612;
    public const float BodyBagSpawnDelay = 0.5f;
    public const int BackpackAppearance = 3;
    public const int BodyBagHitPoints = 15;
    public const int BodyBagFortitude = 16;
    public const int BodyBagHardness = 5;
    public const int RancorBagAppearance = 217;
    public const int RancorBagHardness = 1;
    public const int CorpseSoundRow = 53;
    public const float CorpseFadeSeconds = 2f;
    public const float EvictedFadeDelay = 1f;
    public const int BodyBagSlots = 14;
    public const string BodyBagTag = "body bag";
    private int _simulating;
    public const float SurrenderRange = 250f;
    public const int EchaniStrikeFeat = 209;
    public const int ImprovedEchaniStrikeFeat = 210;
    public const int MasterEchaniStrikeFeat = 211;
    public const int RepulsorStrikeFeat = 221;
    public const int ElectricalStrikeFeat = 222;
    public const int GravitonicStrikeFeat = 223;
    public const int AssassinProtocolFeat = 228;
    public const int AssassinProtocol2Feat = 229;
    public const int AssassinProtocol3Feat = 230;
    public const int ShieldBreakerVisual = 8001;
    public const float OnHitKnockdownSeconds = 0.1f;
    public const float StrikeSlowSeconds = 6f;
    public const int StrikeSlowPercent = 50;
    public const int WeaponSwapCooldownMs = 1000;
    internal const float SwapApproachAllowance = 1f;
    public const float SwapFadeSeconds = 0.75f;
    public const float SwapPlacementDistance = 30f;
    public const float HoldFadeReleaseSeconds = 1f;
    private AlienVoiceTables _alienVoices;
    public const float BarkVoiceFloorClearance = 0.5f;
    public const float PlayerActivationHoldSeconds = 0.5f;
    public const float FacingSendDot = 0.95f;
    public const string DefaultDialogueScript = "k_hen_dialogue01";
    private Func<string, string> _tokenValue;
    private int _blockingMovies;
    private Action _transitionAfterMovies;
    public const int ForceSightVideoEffect = 4;
    public const int FuryVideoEffectFirst = 7;
    public const int FuryVideoEffectLast = 9;
    public const int BeastConfusionSpell = 184;
    public const int ConfusionSpell = 200;
    public const int DroidConfusionSpell = 269;
    public const double NegativeDurationSeconds = 0.033233335071802136;
    public const float MinimumDuration = 0.001f;
    private Effect _restoring;
    private HashSet<int> _deathKeeps;

    /// <summary>The heal feedback's StringRef (GUI_HEAL_HITPOINTS).</summary>
    public const uint HealedFeedbackStrRef = 1495u;
    public const uint ForcePointsRegainedStrRef = 1031u;
    private const int SilentHealMark = 2;
    public const int MandalorianCourageFeat = 200;
    public const float ForcePushDistance = 5f;
    public const float ForcePushSpeed = 25f;
    private const float PushWallBackOff = 0.03f;
    public const float ForcePushRestrictionSeconds = 2.55f;
    private const float AirborneLandingStep = 0.05f;
    public const int ForceResistanceCap = 128;
    public const int ForceResistedVisual = 4037;
    public const int ForceFizzleVisual = 4036;
    public const int ForceBlockAnimation = 10145;
    public const int MaxEffectAttacks = 2;
    public const int ForceFocusFeat = 88;
    public const int ImprovedForceFocusFeat = 89;
    public const int MasterForceFocusFeat = 90;
    public const int DefaultSpellSaveDC = 14;
    public const float ForceRegenFloor = 0.0001f;
    public const uint ForceResistedStrRef = 38598u;
    public const uint ForceResistRollStrRef = 42019u;
    private float[] _forceRegen;
    public const int FeatRegenerateVitalityPoints = 196;
    private const int DroidRace = 5;
    private TwoDATable _tslHealthRegen;
    private bool _tslHealthRegenRead;
    private TslLayer _tslHealthRegenLayer;
    private TwoDATable _regeneration;
    private bool _regenerationRead;
    private int? _numRaces;
    public const int ItemPropertyImmunity = 24;
    public const int ItemPropertyFreedomOfMovement = 50;
    public const int ItemPropertyDeflectIncrease = 55;
    public const int ItemPropertyDeflectDecrease = 56;
    internal const int PoisonDamageMark = 7;
    internal const int DamageReducedMark = 6;
    public const int PoisonDamageType = 8192;
    public const uint PoisonedStrRef = 47873u;
    public const int PoisonedSoundSet = 28;
    private const int AfflictionSpell = 7;
    private const int PlagueSpell = 38;
    public const int PoisonVisual = 1003;
    public const int FeatRegenerateForcePoints = 143;
    public const int FormSaberNiman = 263;
    public const int FormForceFocus = 265;
    public const int FormForceAffinity = 267;
    private const string FpRegenTimeRow = "fpregentime";
    private TwoDATable _tslForceRegen;
    private bool _tslForceRegenRead;
    private TslLayer _tslForceRegenLayer;
    /// <summary>
    /// The vision values are distinct powers of two from 1 to 16, so they combine as bit flags; for
    /// example VisionSeeInvisible | VisionTrueSeeing is 5, and an &amp; with one constant picks
    /// that flag back out.
    /// </summary>
    public const int VisionSeeInvisible = 1;
    public const int VisionUltravision = 2;
    public const int VisionTrueSeeing = 4;
    public const int VisionDarknessBlind = 8;
    public const int VisionBlind = 16;
    /// <summary>
    /// The invisibility values 1, 2 and 4 are single bits as well and can be ORed together, e.g.
    /// InvisibilityNormal | InvisibilityImproved = 5.
    /// </summary>
    public const int InvisibilityNormal = 1;
    public const int InvisibilityDarkness = 2;
    public const int InvisibilityImproved = 4;
    public const int BlindnessVisual = 5002;
    private long _eventSeq;
    public const float CastApproachLineHeight = 1.5f;
    public const float CastApproachBand = 0.01f;
    public const int ForceJumpFeat = 101;
    public const float ForceJumpMinDistance = 10f;
    public const long ForceJumpDelayMs = 300L;
    public const float ForceJumpSpeedFactor = 3.030303f;
    public const int ForceJumpVisual = 1002;
    public const float DefaultSaberThrowSpeed = 37f;
    public const int SaberThrowVisual = 6000;
    public const int SaberThrowImpactVisual = 6001;
    public const int LightsaberThrowSpell = 49;
    public const int AdvancedLightsaberThrowSpell = 4;
    public const uint UsesStrRef = 32292u;
    public const uint ForcePointsSpentStrRef = 42006u;
    public const uint AlignmentAdjustmentStrRef = 42008u;
    public const int FuryCastAnimationId = 10414;
    public const int CrushCastAnimationId = 10415;
    public const int MonsterFuryCastAnimationId = 279;
    public const int OtherCastAnimationId = 10061;
    public const int CatchAnimationId = 10161;
    public const float HeartbeatInterval = 6f;
    private const int MaxScriptDepth = 8;
    /// <summary>
    /// UpdateActions flushes deferred work only when this counter is zero, so an action pass made
    /// during a script run does not flush.
    /// </summary>
    private int _scriptDepth;
    private ScriptRunBudget _runBudget;
    public const uint ModuleObjectId = 0u;
    public const uint FreshAreaId = 1u;
    /// <summary>
    /// FirstCharacterId equals int.MaxValue (0x7FFFFFFF) and LowestCharacterId is 0x7F000001;
    /// counted inclusively the span between them holds 16,777,215 values, and both ends fit in a
    /// signed int.
    /// </summary>
    public const uint FirstCharacterId = 2147483647u;
    public const uint LowestCharacterId = 2130706433u;
    private CreatureObject _player;
    private bool _trace;
    private PartyFollowing _following;
    private CombatStallWatch _stalls;
    private EscortFollowing _escorts;
    private StarMapLessons _starMapLessons;
    private AlignmentPowerGrant _alignmentPowerGrant;
    private TslPartyStyles _partyStyles;
    private FreeLookView _freeLook;
    private ForceJumpLanding _jumpLandings;
    private KnockdownEffect _knockdowns;
    private HasteSlowEffect _hasteSlow;
    private StateScripts _stateScripts;
    private ConversationHost _conversations;
    public const float FadeStartElapsed = 0.1f;
    private float[] _fractionalCrMins;
    public const float EncounterTallyRange = 30f;
    public const float EncounterSafeRange = 20f;
    public const float EncounterHiddenSightRange = 30f;
    /// <summary>
    /// The forfeit values are the eight bits from 1 through 128, so any mix fits in one byte; for
    /// example ForfeitNoItems | ForfeitNoWeapons is 6, and 255 sets all of them.
    /// </summary>
    public const int ForfeitNoForcePowers = 1;
    public const int ForfeitNoItems = 2;
    public const int ForfeitNoWeapons = 4;
    public const int ForfeitDxunSwordOnly = 8;
    public const int ForfeitNoArmor = 16;
    public const int ForfeitNoRanged = 32;
    public const int ForfeitNoLightsaber = 64;
    public const int ForfeitNoItemButShield = 128;
    public const string ForfeitDxunSwordTag = "pl_sword";
    public const int ForfeitViolationEvent = 4001;
    private const int ShieldItemType = 20;
    public const int SpeedBlurProgFx = 1601;
    public const int SpeedBlurProgFxAlt = 1602;
    public const int ForceSpeedVisualRow = 2004;
    public const float ForceSpeedBlurRatio = 0.75f;
    private float _forceSpeedDriveFactor;
    private float _forceSpeedDriveMax;
    /// <summary>
    /// 1500 ms, i.e. 1.5 s, kept in milliseconds as a float.
    /// </summary>
    public const float RoundEquipMs = 1500f;
    public const uint ArmourEquipInCombatStrRef = 1506u;
    public const uint ArmourUnequipInCombatStrRef = 1507u;
    public const uint EquippedItemSwappedOutStrRef = 1478u;
    internal const bool GuiEquipInstant = false;
    private bool _equipQueued;
    private int _equipQueueSerial;
    internal const int HandChangeClipId = 10246;
    public const uint AcquiredItemStrRef = 1449u;
    public const uint LostItemStrRef = 1450u;
    public const uint AcquiredCreditsStrRef = 1493u;
    public const uint LostCreditsStrRef = 1494u;
    public const uint ACStackingFirstStrRef = 1501u;
    public const int LightVisualRow = 5000;
    /// <summary>
    /// 6000 ms is the same 6 s as HeartbeatInterval, but expressed as an int in milliseconds.
    /// </summary>
    public const int RegenerateIntervalMs = 6000;
    private bool _loadingItems;
    private const string CommonerLoopSha256 =
        "04A6034E984F2DC1812FCE9B98E63E71C680DAD40BF50854F3E8FF044C1FA6A1";
    private const int CommonerLoopStart = 81460;
    private const int CommonerLoopEnd = 81816;
    private const int CommonerLoopLength = 362;
    private const float CommonerLoopRange = 20f;
    private const int CreatureTypeReputation = 3;
    private const int ReputationTypeNeutral = 2;
    /// <summary>
    /// Raised while a non-creature action pass runs; UpdateActions saves and restores it around
    /// each pass, so nested passes return it to the outer value.
    /// </summary>
    private bool _holdDeferred;

    /// <summary>
    /// Each entry pairs an owning object with a GFF struct; the setter is internal, so only code in
    /// this assembly can replace the list.
    /// </summary>
    internal List<(GameObject Owner, GffStruct Entry)> PendingActionLists { get; set; }
    internal Dictionary<uint, GameObject> SavedIdRemap { get; set; }
    /// <summary>
    /// Each entry holds a creature, an int and a GFF struct, in that order; the tuple has no
    /// element names, so readers rely on position.
    /// </summary>
    internal List<(CreatureObject, int, GffStruct)> DeferredScheduledEntries { get; set; }
    /// <summary>
    /// Nullable: null means there is no pending creature-and-struct pair, and a value holds at most
    /// one such pair.
    /// </summary>
    internal (CreatureObject, GffStruct)? DeferredPlayerActions { get; set; }

    /// <summary>
    /// Forces the party leader's AiStyle to 9 when the AI-behaviour rules apply, a leader exists
    /// and its style is not already a box style; any failed check ends the method with nothing
    /// changed. The assignment inside the condition fetches Leader only after the rules test
    /// passes, so Leader is never read when the rules are off. If IsBoxStyle accepts 9, a second
    /// call changes nothing. With tracing on, each forced change is logged.
    /// </summary>
    public void ForceLeaderAiStyle() {
        CreatureObject leader;
        if (!TslRules.AiBehaviours(Data) ||
            (leader = Leader) == null || AiBehaviours.IsBoxStyle(leader.AiStyle)) {
            return;
        }
        if (Trace) {
            Log($"[trace] {leader}: AI style {leader.AiStyle} forced to 9 (the leader's behaviour box)");
        }
        leader.AiStyle = 9;
    }

    /// <summary>
    /// Applies an AI style chosen on the HUD to the leader and returns the string reference to show
    /// as feedback. int.MinValue leaves AiStyle untouched, but is still passed to UseFeedback as
    /// is. Any other value is cast to ushort, so values outside 0 to 65535 wrap; for example -1
    /// becomes 65535. Outside TSL the tutorial is ignored and the reference goes through
    /// OtherGameStrRef. In TSL the raw reference is returned.
    /// </summary>
    public int SetAiBehaviourFromHud(CreatureObject leader, int style) {
        if (style != int.MinValue) {
            leader.AiStyle = (ushort)style;
        }
        // Feedback is worked out from the requested style value and whether the leader counts as
        // Jedi, not from the style the leader ends up with.
        var (strRef, tutorial) = AiBehaviours.UseFeedback(style, AiBehaviours.IsJedi(Data, leader));
        if (Trace) {
            Log($"[trace] {leader}: AI behaviour {style} from the HUD");
        }
        if (!IsTsl) {
            // Short-circuiting means OtherGameStrRef is called only for a positive reference; a
            // null answer from it also yields 0.
            return strRef > 0 && Data.OtherGameStrRef((uint)strRef) is { } old ? (int)old : 0;
        }
        // Only a tutorial index of 0 or more is shown; a negative one skips the pop-up while the
        // reference is still returned.
        if (tutorial >= 0) {
            ShowTutorial(tutorial);
        }
        return strRef;
    }

    /// <summary>
    /// Reports a clear line between two points, but only for a placed caller: an area object, or a
    /// creature, door or placeable whose AreaId resolves to a live object. Any other caller,
    /// including an unknown id, gets false without tracing. For a placed caller the result is true
    /// exactly when TraceLine finds no hit between the points, with both ignore ids passed through
    /// to it.
    /// </summary>
    public bool HasLineOfSight(uint caller, Vector3 from, Vector3 to, uint ignore1, uint ignore2) {
        GameObject obj = Get(caller);
        bool placed = obj != null && (obj.Kind == ObjectKind.Area ||
            ((obj is CreatureObject or DoorObject or PlaceableObject) && Get(obj.AreaId) != null));
        // placed is tested first, so TraceLine runs only for a placed caller.
        return placed && !TraceLine(from, to, ignore1, ignore2, false).HasValue;
    }

    /// <summary>
    /// Picks a random nearby target, starting from a box of roughly rangeLimit units each way
    /// around the creature, and shortens or turns the probe until a walkable line from the creature
    /// is found. Returns Vector3.Zero when the creature's area cannot be found. Returns the
    /// creature's own position when rangeLimit is 0, when there is no walkmesh, or when every probe
    /// fails.
    /// </summary>
    public Vector3 RandomDestination(CreatureObject creature, int rangeLimit) {
        if (Get(creature.AreaId) == null) {
            return Vector3.Zero;
        }
        Vector3 origin = creature.Position;
        AreaWalkmesh walkmesh = Walkmesh;
        if (rangeLimit == 0 || walkmesh == null) {
            return origin;
        }
        // The doubled range is built in long so that 2 × rangeLimit cannot overflow, then capped
        // at int.MaxValue for Random.Next, with Abs keeping it non-negative. For a rangeLimit of
        // 5, span is 10.
        int span = (int)Math.Min(int.MaxValue, Math.Abs(2L * rangeLimit));
        // Next(span) returns 0 to span - 1, so with a rangeLimit of 5 each axis offset runs over
        // whole units from -5 to 4, one short of the positive edge.
        float x = origin.X + (Random.Next(span) - rangeLimit);
        float y = origin.Y + (Random.Next(span) - rangeLimit);
        // The floor is searched under the new x, y starting from the creature's height; if none is
        // found, the target keeps the creature's z.
        float z = walkmesh.TryFindFloor(new Vector2(x, y), origin.Z, out float floor) ? floor : origin.Z;
        Vector3 target = new(x, y, z);
        Vector3 offset = target - origin;
        float fullLength = offset.Length();
        float length = fullLength;
        // A zero-length offset leaves direction at zero, so every later target falls back onto the
        // origin.
        Vector3 direction = fullLength > 0f ? offset / fullLength : Vector3.Zero;
        // Makes up to 22 probes. Each failed probe cuts the length to three quarters, and once the
        // length drops under 2.5 the direction is reversed or turned a quarter at random and the
        // length restarts at the full value. For a full length of 10 the probes go 10, 7.5, 5.625,
        // about 4.22 and 3.16. The next cut, to about 2.37, triggers a turn, and the following
        // probe is at 10 along the new direction.
        for (int attempt = 0; attempt < 22; attempt++) {
            // Only a return of exactly 1 from CheckWalkableLine is accepted. The creature's
            // personal space and height are passed along with the line.
            if (walkmesh.CheckWalkableLine(origin, target, creature.PersonalSpace, creature.Size.Height) == 1) {
                return target;
            }
            length *= 0.75f;
            if (length < 2.5f) {
                // The turn keeps the z component of direction: case 0 reverses the whole vector,
                // while cases 1 and 2 rotate its x, y part by 90 degrees one way or the other.
                direction = Random.Next(3) switch {
                    0 => -direction,
                    1 => new Vector3(-direction.Y, direction.X, direction.Z),
                    _ => new Vector3(direction.Y, -direction.X, direction.Z),
                };
                length = fullLength;
            }
            // Every target after the first is rebuilt from the origin along direction, so its z
            // follows the direction's slope rather than a fresh floor lookup.
            target = origin + direction * length;
            // The length resets to the full value whenever it falls under 2.5, so this exit is
            // reached only when the full length is itself under 1; for example 0.8 shrinks to 0.6,
            // resets to 0.8 and stops.
            if (length < 1f) {
                break;
            }
        }
        // Leaving the loop, whether after 22 probes or through the short-length exit, keeps the
        // creature where it is.
        return origin;
    }

    /// <summary>
    /// The setter is private, so only this class changes the value.
    /// </summary>
    internal bool RunningActions { get; private set; }

    /// <summary>
    /// Runs one object's action pass. Creatures run it without touching the deferral hold. For any
    /// other object the hold is raised during the pass and restored in a finally block, so an
    /// exception still puts back the earlier value. Deferred work is then flushed only by the
    /// outermost hold and only while no script is running; a call nested in another hold, or made
    /// while _scriptDepth is above zero, does not flush.
    /// </summary>
    private void UpdateActions(GameObject obj, float dt) {
        if (obj is CreatureObject) {
            RunActionPass(obj, dt);
            return;
        }
        // Saving the old value instead of clearing it lets nested non-creature passes return to
        // the outer hold without ending it early.
        bool wasHeld = _holdDeferred;
        _holdDeferred = true;
        try {
            RunActionPass(obj, dt);
        } finally {
            _holdDeferred = wasHeld;
        }
        // If the pass threw, the exception passes out after the finally block, this line is never
        // reached, and nothing is flushed.
        if (!wasHeld && _scriptDepth == 0) {
            RunDeferred();
        }
    }

    private List<ItemStationRequest> _stationCapture;
    public const uint CannotUseItemStrRef = 1434u;
    private HashSet<string> _hidingClips;
    private Dictionary<(int Appearance, int Bodypart), BodyHooks?> _bodyHooks;
    private bool? _appearanceTable;

    /// <summary>How long a ConversationOverride holds a mood after its line ends, so lip sync reads.</summary>
    public const float ConversationOverrideReleaseSeconds = 8f;
    internal const float FlourishSeconds = 1.5f;
    internal const int WeaponFlourishId = 10158;
    internal const int MovingFlourishId = 10157;
    private MiniGameInput _miniGameInput;
    private bool _moduleLoadFired;
    public const string QuitSwoopGlobal = "GBL_QUIT_SWOOP";
    public const float BumpGap = 0.1f;
    public const float BumpSafeRange = 5f;
    public const float BumpSetDownReach = 4f;
    public const int ConversationRevivePercent = 2;
    private CreatureObject[] _partyMembers;
    /// <summary>
    /// 999,999,999 is below int.MaxValue (2,147,483,647), so the sum of two such capped values,
    /// 1,999,999,998, still fits in an int.
    /// </summary>
    public const int MaxGold = 999999999;
    public const int MaxItemCounter = 999999999;
    public const uint AcquiredComponentsStrRef = 128117u;
    public const uint AcquiredChemicalsStrRef = 128118u;
    public const float PartyHealReach = 15f;
    public const float PartyHealApproachReach = 13f;
    public const float PartyHealLegMargin = 0.5f;
    public const float PartyHealChaseSeconds = 12f;
    public const float PartyHealSkipSeconds = 6f;
    public const float PartyHealChaseStale = 6f;
    private const float InjuredFraction = 0.5f;
    public const float JoinStallSeconds = 6f;

    /// <summary>Metres of progress along the goal line that make a follower's walk count as moving.</summary>
    private const float JoinProgressMetres = 0.5f;
    private ItemRepository _partyRepository;
    public const string DefaultClothesTemplate = "g_a_clothes01";
    private HudMessageLine _combatLine;
    /// <summary>
    /// 0.5 squared, meant for comparison against a squared distance.
    /// </summary>
    public const float ClosingDistanceSquared = 0.25f;
    public const int PupOwnerSlots = 12;
    public const int PartyPuppetFaction = 23;
    public const int PuppetMovementRate = 6;
    public const string RemoteTag = "remote";
    public const string SoloToggleScript = "k_sup_solo";
    public const int SoloQueryTurnOn = 37889;
    public const int SoloQueryStealth = 37890;
    public const int SoloQueryTurnOff = 37891;
    public const int SoloQueryTurnOffStealthed = 37892;
    public const int PausedStrRef = 1508;
    public const float AutoPauseDoorWindowSeconds = 5f;

    /// <summary>The door bump's defer: the grace elapses before the pause fires.</summary>
    public const float AutoPauseDeferSeconds = 1f;
    public const float PartyKilledPauseCooldownSeconds = 2f;
    private float _partyKilledPauseCooldown;
    public const double PerceptionRerollSeconds = 20.0;
    public const uint DetectsStrRef = 38023u;
    public const uint StealthBreakdownStrRef = 42122u;
    public const uint AwarenessBreakdownStrRef = 42123u;
    public const uint StandingStillModifierStrRef = 42125u;
    public const uint DistanceModifierStrRef = 42126u;
    public const uint RearArcModifierStrRef = 42127u;
    public const uint RunModifierStrRef = 42128u;
    public const uint CombatModifierStrRef = 42129u;
    /// <summary>
    /// 41/60 of a second, about 0.683 s.
    /// </summary>
    public const double BodyHoldSeconds = 41.0 / 60.0;
    private Func<GameObject, GameObject, bool> _lineOfSight;
    private CreatureObject _perceptionLeader;
    private long _doorVersion;
    private long _lastDoorState;
    private long _lastObstacles;
    private long _objectsVersion;
    private bool[] _lineOfSightMaterials;
    private Func<int, bool> _blocksSight;
    private AreaWalkmesh _soundObstaclesWalkmesh;
    public const int StealthInCombatStrRef = 1452;
    public const int CannotUseSkillStrRef = 1435;
    public const int StealthUnitItemType = 44;
    public const int DistortionVisual = 8000;
    public const int CloakRemovalVisual = 8001;
    public const int StealthFieldVisual = 8002;
    public const int StealthSoundSetIndex = 21;
    public const string StealthPlayerSound = "sdr_invisible";
    public const int PersonalCloakingShieldFeat = 201;
    public const int ForceCamouflage = 156;
    public const int ImprovedForceCamouflage = 157;
    public const int MasterForceCamouflage = 158;
    public const float DialogAmbientTrackFadeSeconds = 0.5f;
    private GalaxyMapScreenState _galaxyMapScreen;
    public const float EndGameDelaySeconds = 5f;
    public const float GameOverKeyFadeSeconds = 0.5f;
    private bool _gameOverFlag;
    private bool _endRequest;
    private bool _endToMenu;
    private float _endDelay;
    public const int MaxUpdatesPerFrame = 8;
    private float _screenFadeElapsed;
    private bool _screenFadeJustStarted;
    private ScriptMessageBox _messageBox;
    /// <summary>
    /// 0x2b is 43 rows, against 256 for TSL.
    /// </summary>
    public const int TutorialRows = 0x2b;
    public const int TslTutorialRows = 256;
    private PauseSource _tutorialPause;
    public const int AttributesTutorial = 16;
    public const int SkillsTutorial = 17;
    public const int FeatsTutorial = 18;
    public const int PowersTutorial = 19;
    public const int UseGrenadeTutorial = 1;
    public const int EnemySightedTutorial = 21;
    public const int UseCombatFeatTutorial = 0;
    public const int AttackTutorial = 34;
    public const int AttackButtonMashTutorial = 35;
    public const double AttackOrderSeconds = 3.0;
    /// <summary>
    /// 6000 ms, i.e. 6 s, stored as a float.
    /// </summary>
    public const float StealthXpLossDelayMs = 6000f;
    private float _stepDt;
    /// <summary>
    /// 0x8000 is 32,768.
    /// </summary>
    public const int RuleHookInstructionLimit = 0x8000;
    private int _ruleCalculations;
}
