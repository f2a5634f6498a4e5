using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>The game world: objects, area simulation and scripting.</summary>
public sealed partial class GameWorld {
  /// <summary>The id no object has: OBJECT_INVALID.</summary>
  public const uint Invalid = 0x7F000000;

  /// <summary>The strref of "Failed - security system."</summary>
  public const int SecurityStrRef = 329;

  /// <summary>A lock difficulty the skill check treats as impossible.</summary>
  public const int ImpossibleLockDC = 60;

  /// <summary>The strref of "failed." the check text starts with.</summary>
  public const int FailureStrRef = 1393;

  /// <summary>The strref of "Skill too low."</summary>
  public const int SkillTooLowStrRef = 1519;

  /// <summary>The strref of "Impossible!".</summary>
  public const int ImpossibleStrRef = 1370;

  /// <summary>Open a door.</summary>
  public const int DoorActionOpen = 0;

  /// <summary>Unlock a door.</summary>
  public const int DoorActionUnlock = 1;

  /// <summary>Bash a door open.</summary>
  public const int DoorActionBash = 2;

  /// <summary>Ignore a door.</summary>
  public const int DoorActionIgnore = 3;

  /// <summary>Knock on a door.</summary>
  public const int DoorActionKnock = 4;

  /// <summary>How long lock feedback lines show above an object.</summary>
  public const float FeedbackTextSeconds = 5f;

  /// <summary>The security tool items look for.</summary>
  public const int SecurityToolItemType = 27;

  /// <summary>The gather radius above which the helper stays put.</summary>
  public const float PartyGatherRange = 30f;

  /// <summary>The pause a transition holds before the fade begins.</summary>
  public const float TransitionDelaySeconds = 0.5f;

  /// <summary>How long the transition's fade to black runs.</summary>
  public const float TransitionFadeSeconds = 0.5f;

  /// <summary>The script an impassable transition disk fires.</summary>
  public const string TransitionFailScript = "k_trg_transfail";

  /// <summary>
  /// The distance under which the fade-to-black panel and the chalk circle
  /// follow the player with the camera rather than hanging where the pointer
  /// last was. Vanilla requires them to be within it at all.
  /// </summary>
  public const float TransitionPanelRange = 8f;

  /// <summary>
  /// The cosine of the angle between the fixed face the module designer aimed a
  /// modelless transition at and the direction the player is walking. A
  /// transition aims at a wall, not at the player, so the crossing only counts
  /// when the player is going more or less that way: the engine takes the dot
  /// product of the two and crosses at -0.866 or less, about thirty degrees
  /// either side of dead ahead.
  /// </summary>
  public const float TransitionPanelModellessCosine = 0.866f;

  private byte _lastTransitionId;

  /// <summary>How far inside a door's hit area counts as opening it.</summary>
  public const float ObjectRangeSlack = 0.1f;

  /// <summary>The height above an object's position its line of sight starts at.</summary>
  public const float ObjectRangeLineHeight = 1.5f;

  /// <summary>How much further than an object's own size the use range still reaches.</summary>
  public const float DoorApproachExtra = 0.75f;

  /// <summary>How much further still a placeable's use range reaches.</summary>
  public const float PlaceableApproachExtra = 0.75f;

  /// <summary>How much further a trigger's use range reaches.</summary>
  public const float TriggerApproachExtra = 0.5f;

  private System.Func<System.Numerics.Vector3, System.Numerics.Vector3, bool>? _pointLineOfSight;

  /// <summary>How close a precise-area use has to be, in metres.</summary>
  public const float PreciseUseRange = 0.1f;

  /// <summary>How much further than a corpse's own size the use range still reaches.</summary>
  public const float CorpseApproachExtra = 5f;

  /// <summary>
  /// The range that still counts as being near someone, when the leader waits
  /// and travels with a party puppet.
  /// </summary>
  public const float FormationSafeRange = 10f;

  /// <summary>The script the Fondor Spaceport galaxy map door option runs.</summary>
  public const string GalaxyMapTravelScript = "k_sup_galaxymap";

  /// <summary>
  /// The range the galaxy map's default arrival checks for: inside it the
  /// player counts as being at the planet's safe location, otherwise far
  /// enough for the ship to be the thing that is there.
  /// </summary>
  public const float SafeLocationRange = 20f;

  private PlayerStart? _playerStart;

  private bool _leftModule;

  /// <summary>The event a door fires when an attack knocks it down.</summary>
  public const string DoorCommitEvent = "door";

  /// <summary>The margin floor a door is pushed past when it is unlocked and the target is left out.</summary>
  public const float DoorPushMargin = 3f;

  /// <summary>The furthest a door ends up being pushed open.</summary>
  public const float DoorPushRange = 10f;

  private Pelbenia.Core.Animation.ModelAnimations? _modelAnimations;

  /// <summary>The strref "Locked".</summary>
  public const int LockedStrRef = 1439;

  /// <summary>How long a locked-object name shows before reverting, in seconds.</summary>
  public const float LockedNameSeconds = 5f;

  /// <summary>The strref "Object is Locked".</summary>
  public const int ObjectLockedStrRef = 1437;
  /// <summary>The strref of "Map Unavailable.".</summary>
  public const int MapUnavailableStrRef = 38451;

  /// <summary>The strref of "All party members need to be together and alive to use the galaxy map.".</summary>
  public const int MapRejoinPartyStrRef = 38452;

  /// <summary>The strref "Map unavailable. Enemies are nearby.".</summary>
  public const int MapEnemiesNearbyStrRef = 38462;

  /// <summary>The strref "All characters must be recruited to use the map.".</summary>
  public const int TslPartyUnableStrRef = 108426;

  /// <summary>The strref "Your party must be awake to use the galaxy map.".</summary>
  public const int TslPartyUnconsciousStrRef = 126693;

  /// <summary>The strref "You cannot use the galaxy map while in combat.".</summary>
  public const int TslPartyInCombatStrRef = 126692;

  /// <summary>The tileset texture a disabled menu entry paints over.</summary>
  public const string DisabledMapTexture = "lbl_static";

  /// <summary>The script the Return to Hawk option runs. It does not name a planet.</summary>
  public const string ReturnScript = "k_sup_gohawk";
  /// <summary>The blast door strref.</summary>
  public const uint BlastDoorStrRef = 48089;
  /// <summary>The mine placeable strref.</summary>
  public const uint BlastPlaceableStrRef = 48180;
  /// <summary>"Cap the mine" strref.</summary>
  public const uint MineCapStrRef = 47861;
  /// <summary>The tutorial row that introduces capping a mine.</summary>
  public const int BlastTutorialRow = 2;
  /// <summary>The timer for the mine option.</summary>
  public const float BlastDelay = 3f;
  /// <summary>The extra delay before the lock action plays.</summary>
  public const float BlastOpenDelay = 1f;
  /// <summary>The placing-the-charge line strref.</summary>
  public const uint BlastLineStrRef = 128535;
  /// <summary>"Room secured" strref.</summary>
  public const uint BlastSucceededStrRef = 128534;
  /// <summary>"Room not secured" strref.</summary>
  public const uint BlastFailedStrRef = 128533;
  private const float BlastMineHalfSize = 1f;
  /// <summary>The range the ambience templates mute others' sets within.</summary>
  public const float SoundSetServerRange = 30f;

  /// <summary>The easiest difficulty the begin-unlock DC offers.</summary>
  public const int BeginUnlockChance = 20;

  /// <summary>The hardest difficulty the begin-unlock DC reaches.</summary>
  public const int UnlockSuccessChance = 20;

  private float? _trapRadius;

  /// <summary>The strref "Triggered a <name> Landmine" is printed by, in K1.</summary>
  public const uint TriggeredMineStrRef = 1461;

  private const int TrapRadiusRow = 17;

  /// <summary>The shortest seconds run between the fast trap template's scans.</summary>
  public const double FastTrapDetectionInterval = 0.1;

  /// <summary>The seconds the slow trap template's scan runs for.</summary>
  public const double SlowTrapDetectionInterval = 3;

  /// <summary>The canned "<target> detected traps" line strref.</summary>
  public const uint TrapDetectedStrRef = 42132;

  /// <summary>The party-wide mine cap a Turn on past which re-runs are refunded.</summary>
  public const int MaxPartyMines = 15;

  /// <summary>The Demolitions DC of a knock-down trap.</summary>
  public const int MaxDisarmDC = 35;

  /// <summary>The DC the malfunction path runs when Demolitions is lower still.</summary>
  public const int TslImpossibleDisarmDC = 66;

  /// <summary>Immune: the target cannot be affected by the trap (the Mine Immunity feat).</summary>
  public const int MineImmunityFeat = 238;

  /// <summary>Immune: the trap cannot be disarmed or turned on or off (the Point Guard feat).</summary>
  public const int PointGuardFeat = 239;

  /// <summary>The strref of "Removed mine from <object>".</summary>
  public const uint DisableMineStrRef = 1529;

  /// <summary>The strref of "Set mine at <object>".</summary>
  public const uint SetMineStrRef = 1530;

  /// <summary>The strref of "Recovered mine from <object>".</summary>
  public const uint RecoverMineStrRef = 1531;

  /// <summary>The strref of "Examined mine at <object>".</summary>
  public const uint ExamineMineStrRef = 1532;

  private const float MineHalfSize = 2f;
  /// <summary>The strref of "Received!".</summary>
  public const int XpReceivedStrRef = 42438;

  /// <summary>The feat a mentor draws a student's XP from.</summary>
  public const int MentorFeat = 202;

  /// <summary>The module global that marks the level dialog as already run.</summary>
  public const string LevelDialogFiredGlobal = "000_Level_Dlg_Fired";

  /// <summary>The dialog script the level dialog runs.</summary>
  public const string LevelDialogScript = "k_level_dlg";

  private bool _autoLevelOptionRead;

  private const int JoinedMovementRate = 0;

  /// <summary>The strref the global XP note prints on a global change.</summary>
  public const int JournalUpdatedStrRef = 32296;

  /// <summary>The strref of "Kills".</summary>
  public const int KilledXpStrRef = 1407;

  /// <summary>The furthest beyond its line of fire a dead party member can be.</summary>
  public const float KillLineRange = 30f;
  private const string TslXpTableShapeColumn = "30";

  private Pelbenia.Core.Formats.TwoDA.TwoDATable? _tslXpTable;

  /// <summary>
  /// Kept beside the nullable table, this flag can tell a table never read from one read and found
  /// missing.
  /// </summary>
  private bool _tslXpTableRead;

  private Pelbenia.Core.Resources.TslLayer? _tslXpTableLayer;

  /// <summary>The highest row the TSL difficulty tables key.</summary>
  public const int TslXpTableMaxRow = 30;
  private const string NihilusTag = "darthnihilus";

  private const int NihilusRefusalBoolean = 52;

  private const int PartyAiStylePassive = 2;

  private const int SpectatorStateBoolean = 61;

  private const int AiOffBoolean = 62;

  /// <summary>How far an off-target ray travels, so it reaches past the far plane of any encounter.</summary>
  public const float MissRayLength = 1000f;

  private Audio.SoundBlock? _lastShotBlock;

  private const float ShotNearMember = 1.5f;

  private const float ShotBodyHeight = 1.8f;

  private SpecialAttackApplication? _application;

  /// <summary>How long the ability penalty lasts, in seconds.</summary>
  public const float SpecialAttackPenaltySeconds = 3f;

  /// <summary>How long the stun lasts, in seconds.</summary>
  public const float SpecialAttackStunSeconds = 6f;

  /// <summary>The string line a weapon that cannot hurt anyone prints.</summary>
  public const int WeaponCannotDamageMessage = 117;

  /// <summary>The furthest a combat log line can be heard from.</summary>
  public const float CombatLogRangeSquared = 900f;

  /// <summary>The action id the engine gives an attack on an object or a placeable.</summary>
  public const int ActionAttackObject = 3;

  /// <summary>The action id a cast spell carries on the action queue.</summary>
  public const int ActionCastSpell = 4;

  private long _roundSerial;

  /// <summary>How many melee swings a round holds at most.</summary>
  public const int MaxRoundAttacks = 5;

  /// <summary>
  /// One thirtieth of a second, about 0.0333, which is one frame at 30 frames per second.
  /// </summary>
  internal const float ClipEndSlackSeconds = 1f / 30f;

  private float _roundClockMs;

  private long _roundClockTicks;

  private int _roundTicks;

  private long _roundFirstTick;

  private bool _roundLongFrame;

  /// <summary>The number of damage types an effect can carry.</summary>
  public const int DamageDealtTypeLimit = 1024;

  private Pelbenia.Core.Formats.TwoDA.TwoDATable? _difficultyTable;

  /// <summary>The corpse states and the stun clips.</summary>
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

  /// <summary>Seconds between the checks for a party member back from memory.</summary>
  public const float PartyRecoveryCheckSeconds = 1f;

  /// <summary>Seconds a member has to be out of the enemies' sight and asleep before coming back.</summary>
  public const float PartyRecoverySeconds = 5f;

  /// <summary>The distance past which a recovering member regroups instead of walking.</summary>
  public const float PartyRecoveryRegroupDistance = 40f;

  private float _partyRecoveryCheckSeconds;

  private float _partyUnseenSeconds;

  /// <summary>The strref of "Unable to Reach Target".</summary>
  public const uint UnableToReachTargetStrRef = 1516;

  /// <summary>The tutorial row throwing a grenade opens, also shown on a player death.</summary>
  public const int ClearOneTutorial = 32;

  private System.Func<CreatureObject, string, float>? _creatureAnimationLength;

  private ClipLengths? _clipLengths;

  private System.Func<CreatureObject, string, bool>? _creatureHasAnimation;

  /// <summary>Each creature body's clip lengths, measured once a model.</summary>
  public ClipLengths ClipLengths => _clipLengths ??= new ClipLengths(this);

  /// <summary>How long a creature's body plays a clip, as the game reads it; a host may answer instead.</summary>
  public System.Func<CreatureObject, string, float> CreatureAnimationLength {
    get => _creatureAnimationLength ??= ClipLengths.GameLength;
    set => _creatureAnimationLength = value;
  }

  /// <summary>Whether a creature's body has a clip; a host may answer instead.</summary>
  public System.Func<CreatureObject, string, bool> CreatureHasAnimation {
    get => _creatureHasAnimation ??= ClipLengths.GameHas;
    set => _creatureHasAnimation = value;
  }

  /// <summary>The strref of "Dual Strike."</summary>
  public const uint DualStrikeTerm = 48201;

  /// <summary>The strref of "Player Charisma".</summary>
  public const uint PlayerCharismaTerm = 126694;

  /// <summary>The strref of "Misc Effect Damage".</summary>
  public const uint MiscEffectDamageTerm = 113780;

  private const int EnergySlot = 12;

  /// <summary>Stunned.</summary>
  public const int StateStunned = 4;

  /// <summary>Knocked down.</summary>
  public const int StateKnockedDown = 14;

  /// <summary>How long a fresh enemy keeps a heart beat after combat ends.</summary>
  public const float DeadTargetSeconds = 1.5f;

  private bool _deadTargetRunning;

  private bool _tracedCombatMode;

  /// <summary>The timer length the battle-cry speech is requested with.</summary>
  public const int CombatScriptTimerLengthMs = 3000;

  /// <summary>The excited state a witnessed attack puts its victim in.</summary>
  public const int CombatStateEngaged = 1;

  /// <summary>The excited state a witnessed cast puts its target in.</summary>
  public const int CombatStateAlerted = 2;
  /// <summary>A party member or an enemy hurt one.</summary>
  internal const int ExcitedDamage = 1;

  /// <summary>The caster saw an enemy casting.</summary>
  internal const int ExcitedSpellCast = 2;

  /// <summary>How far a signal reaches into neighbouring areas.</summary>
  public const float PartySignalRange = 30f;

  /// <summary>How close a hostile creature is excited by virtue of being nearby.</summary>
  public const float ExcitedEnemyRange = 30f;

  private DamageCostRow[]? _damageCostRows;

  /// <summary>The TSL spasm clips a fatal damage type uses.</summary>
  internal const int SpasmAnimation = 10023;
  internal const float SpasmPauseMs = 1000f;

  /// <summary>The shortest a flinch clip has to be to be worth spinning up.</summary>
  internal const float FlinchMinimumSeconds = 0.05f;

  /// <summary>The feats that take damage reduction when the subsystem is on.</summary>
  public const int ImprovedToughnessFeat = 123;
  public const int WookieeEnduranceFeat = 95;

  /// <summary>The power-attack bit of a queued battle-cry effect's flags.</summary>
  public const int PowerAttackDrainFlag = 1;

  /// <summary>The bits of an object id that pick its slot in the 64-slot lookup cache of Get.</summary>
  public const int GetCacheMask = 63;

  /// <summary>The combat feedback that names a reduction that ran out on the way through.</summary>
  public const int DamageResistanceLimitedFeedback = 66;
  public const int IgnorePainFeat = 150;
  public const int IgnorePainIIFeat = 151;
  public const int IgnorePainIIIFeat = 152;
  public const int InnerStrengthFeat = 169;
  public const int InnerStrengthIIFeat = 170;
  public const int InnerStrengthIIIFeat = 171;
  public const int WookieeToughnessIIFeat = 224;
  public const int WookieeToughnessIIIFeat = 225;

  /// <summary>The string of "{0}[-<damage>] Damage".</summary>
  public const uint DamageReductionStrRef = 1455;

  /// <summary>The string of "{0}[-<damage>] Damage - Limited".</summary>
  public const uint DamageReductionLimitedStrRef = 1457;

  /// <summary>The fury spell ids.</summary>
  public const int FurySpell = 164;
  public const int ImprovedFurySpell = 165;
  /// <summary>
  /// The Fury spells are consecutive ids, 164 to 166, and the Wookiee Rage spells are 271 to 273.
  /// </summary>
  public const int MasterFurySpell = 166;
  public const int WookieeRage1Spell = 271;
  public const int WookieeRage2Spell = 272;
  public const int WookieeRage3Spell = 273;

  /// <summary>The most a fury rider adds to a point of damage: Melee Damage levels 1 to 3.</summary>
  public const int MaxFuryDamageBonus = 6;

  /// <summary>The header entry feat hits play, and how many sounds each weapon type carries.</summary>
  public const int SelectSoundEntry = 6;
  public const int SelectSoundCount = 3;

  /// <summary>The strref "%1 has been killed!".</summary>
  public const uint PartyKilledStrRef = 42351;

  /// <summary>How long after the player falls the member-dead screen holds before fading to black.</summary>
  public const float PartyKilledFadeDelaySeconds = 12f;

  /// <summary>How long the fade to black runs.</summary>
  public const float PartyKilledFadeSeconds = 1f;

  /// <summary>The tutorial message sent the first time a party member dies.</summary>
  public const int PartyMemberDiesTutorial = 15;

  /// <summary>The fighter prestige classes a Mastery feat is open to.</summary>
  public const int GuardianClass = 3;
  public const int ConsularClass = 4;
  public const int SentinelClass = 5;
  public const int WeaponMasterClass = 11;
  public const int JediMasterClass = 12;
  public const int WatchmanClass = 13;
  public const int MarauderClass = 14;
  public const int SithLordClass = 15;
  public const int AssassinClass = 16;

  /// <summary>How far a Mastery feat raises its ability.</summary>
  public const int MasteryAbilityBonus = 3;

  /// <summary>Dark Mastery's refund.</summary>
  public const int DarkMasteryForcePoints = 50;

  /// <summary>The cost factor row Dark Mastery halves damage through.</summary>
  public const int DarkMasteryDamageRow = 8;

  /// <summary>The damage types Dark Mastery halves when the player is not a PC: melee and
  /// piercing, the two a dark-sided player reaches an NPC with.</summary>
  public const int DarkMasteryDamageMask = 0x00000003;

  /// <summary>The detail-menu icon Mastery's ability shows beside its stat. Own rows of the
  /// tileset, not the stock entriesdr column, which paints the feat's art instead.</summary>
  public const int LightMasteryIcon = 60;
  public const int DarkMasteryIcon = 61;
  public const int TslDarkMasteryIcon = 62;

  /// <summary>The mask of the hardness a placeable's damage is taken through.</summary>
  public const int HardnessMask = 0x3FFF;

  /// <summary>How long after opening does the baked animation again get played.</summary>
  public const float BrokenContainerWindowDelay = 1f;

  /// <summary>How near a party member has to be when a broken container settles.</summary>
  public const float BrokenContainerRange = 3f;

  /// <summary>Seconds between being destroyed and going away.</summary>
  public const float ObjectDestroyDelay = 2f;

  /// <summary>The effect types a weapon property can carry.</summary>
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
  /// <summary>
  /// The on-hit kinds are the dense range 0 to 11, twelve values in all.
  /// </summary>
  public const int OnHitKnockdown = 11;

  /// <summary>How long the three rounds last if the target still fights on.</summary>
  public const float OnHitRoundSeconds = 3f;

  /// <summary>How long a drained ability takes to come back.</summary>
  public const float OnHitDrainSeconds = 30f;

  /// <summary>The combat text an ability drain walks the rounds with.</summary>
  public const uint OnHitDrainStrRef = 42408;

  private const int OnHitCostTable = 25;

  private const int OnHitDefaultDc = 20;

  /// <summary>The Credits object a credit exchange drops.</summary>
  public const string CreditsTemplate = "g_i_credits001";

  /// <summary>The string of the body bag's description.</summary>
  public const int BodyBagDescriptionStrRef = 38612;

  /// <summary>Seconds between a combat round and the body bag appearing.</summary>
  public const float BodyBagSpawnDelay = 0.5f;

  /// <summary>Backpack, matching the in-game body bag.</summary>
  public const int BackpackAppearance = 3;

  /// <summary>TSL rolls the three together rather than taking 100.</summary>
  public const int BodyBagHitPoints = 15;
  public const int BodyBagFortitude = 16;
  /// <summary>The hardness damage reduction does not run on.</summary>
  public const int BodyBagHardness = 5;

  /// <summary>The exception: the Rancor corpse's own inventory model.</summary>
  public const int RancorBagAppearance = 217;
  public const int RancorBagHardness = 1;

  /// <summary>The sounds2da row a corpse's sound set comes from.</summary>
  public const int CorpseSoundRow = 53;

  /// <summary>How fast a corpse's sound set fades.</summary>
  public const float CorpseFadeSeconds = 2f;

  /// <summary>How long a corpse waits before fading once it is an evicted companion's.</summary>
  public const float EvictedFadeDelay = 1f;
  public const int BodyBagSlots = 14;

  /// <summary>The name a body bag deliberately does not carry a tag from. Vanilla does anyway,
  /// and the hard-coded 'body bag' control test keys on it directly.</summary>
  public const string BodyBagTag = "body bag";

  private int _simulating;

  /// <summary>How close the player has to be when no enemy is moving to surrender.</summary>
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

  /// <summary>
  /// Same value as CloakRemovalVisual.
  /// </summary>
  public const int ShieldBreakerVisual = 8001;
  public const float OnHitKnockdownSeconds = 0.1f;
  public const float StrikeSlowSeconds = 6f;
  /// <summary>How much a strike's speed penalty slows by.</summary>
  public const int StrikeSlowPercent = 50;

  /// <summary>The gap between two changes of weapon.</summary>
  public const int WeaponSwapCooldownMs = 1000;

  /// <summary>How much the clip's cast point still counts as the swap having happened.</summary>
  internal const float SwapApproachAllowance = 1f;

  /// <summary>How long the fade both ways takes.</summary>
  public const float SwapFadeSeconds = 0.75f;

  /// <summary>How far ahead of the creature the one being put away is set down from.</summary>
  public const float SwapPlacementDistance = 30f;

  /// <summary>How long the screen holds after the conversation that started the fade is done.</summary>
  public const float HoldFadeReleaseSeconds = 1f;
  private Pelbenia.Core.Formats.Dialog.AlienVoiceTables? _alienVoices;

  /// <summary>How high a bark's voice draws stay above the floor.</summary>

  public const float BarkVoiceFloorClearance = 0.5f;

  /// <summary>How long a held activation points the player where facing has not updated yet.</summary>
  public const float PlayerActivationHoldSeconds = 0.5f;

  /// <summary>How nearly onto a door the player has to be behind it.</summary>
  public const float FacingSendDot = 0.95f;

  /// <summary>The conversation an empty field falls through to.</summary>
  public const string DefaultDialogueScript = "k_hen_dialogue01";

  private System.Func<string, string>? _tokenValue;

  private int _blockingMovies;

  private System.Action? _transitionAfterMovies;

  public const int ForceSightVideoEffect = 4;
  /// <summary>The fury effect visual ids the battle-cry ones step up from.</summary>
  public const int FuryVideoEffectFirst = 7;
  public const int FuryVideoEffectLast = 9;
  public const int BeastConfusionSpell = 184;
  public const int ConfusionSpell = 200;
  public const int DroidConfusionSpell = 269;

  /// <summary>A negative result short of the minimum rounds up, rather than down to zero.</summary>
  public const double NegativeDurationSeconds = 0.033233335071802136;

  /// <summary>The shortest a non-negative effect lasts, so it is not retired unseen.</summary>
  public const float MinimumDuration = 0.001f;

  private Effect? _restoring;

  private System.Collections.Generic.HashSet<int>? _deathKeeps;

  /// <summary>The float text a health recovery reports above the creature.</summary>
  public const uint HealedFeedbackStrRef = 1495;

  /// <summary>The strref "Recovered %d Force Points" gives their team.</summary>
  public const uint ForcePointsRegainedStrRef = 1031;

  private const int SilentHealMark = 2;

  /// <summary>The feat whose inspiration command a companion can have.</summary>
  public const int MandalorianCourageFeat = 200;

  /// <summary>How far a Force push travels along its line of fire, in metres.</summary>
  public const float ForcePushDistance = 5;

  /// <summary>The speed the pushed target travels at, in metres per second.</summary>
  public const float ForcePushSpeed = 25;

  /// <summary>How far short of a wall the pushed target stops.</summary>
  private const float PushWallBackOff = 0.03f;

  /// <summary>How long a target pushed by a power is restricted afterwards.</summary>
  public const float ForcePushRestrictionSeconds = 2.55f;

  /// <summary>How low the fall settling on the floor starts.</summary>
  private const float AirborneLandingStep = 0.05f;

  /// <summary>The highest rank a Force Resistance item property adds.</summary>
  public const int ForceResistanceCap = 128;

  /// <summary>The Force Shield Vs visuals and the block animation: the 3999 pair in the
  /// visualeffects table is the K1 counter, the 4036-4037 pair is the TSL one.</summary>
  public const int ForceResistedVisual = 4037;
  public const int ForceFizzleVisual = 4036;
  public const int ForceBlockAnimation = 10145;

  /// <summary>How many effects a whole-area spell routes through the resistance pass, whatever
  /// the caster's feats: a spell's loop only acts on the same target twice.</summary>
  public const int MaxEffectAttacks = 2;

  /// <summary>The Force Focus chain the caster level above is added from, Master topping out at 11.</summary>
  public const int ForceFocusFeat = 88;
  public const int ImprovedForceFocusFeat = 89;
  /// <summary>
  /// The Force Focus chain is three consecutive feat ids, 88 to 90.
  /// </summary>
  public const int MasterForceFocusFeat = 90;

  /// <summary>The save DC a spell's own record does not carry one for.</summary>
  public const int DefaultSpellSaveDC = 14;

  /// <summary>The floor of a Force Regen item time before the table is asked.</summary>
  public const float ForceRegenFloor = 0.0001f;

  /// <summary>The strref "Resisted %s".</summary>
  public const uint ForceResistedStrRef = 38598;

  /// <summary>The strref "Force Resistance %d%% Chance".</summary>
  public const uint ForceResistRollStrRef = 42019;

  private float[]? _forceRegen;

  public const int FeatRegenerateVitalityPoints = 196;
  private const int DroidRace = 5;

  private Pelbenia.Core.Formats.TwoDA.TwoDATable? _tslHealthRegen;

  /// <summary>
  /// Read flag for the nullable table above, as with the other lazily read tables here.
  /// </summary>
  private bool _tslHealthRegenRead;

  private Pelbenia.Core.Resources.TslLayer? _tslHealthRegenLayer;

  private Pelbenia.Core.Formats.TwoDA.TwoDATable? _regeneration;

  private bool _regenerationRead;

  private int? _numRaces;

  public const int ItemPropertyImmunity = 24;
  public const int ItemPropertyFreedomOfMovement = 50;
  public const int ItemPropertyDeflectIncrease = 55;
  public const int ItemPropertyDeflectDecrease = 56;

  internal const int PoisonDamageMark = 7;
  internal const int DamageReducedMark = 6;

  /// <summary>
  /// 0x2000 is 8192, a single bit (bit 13).
  /// </summary>
  public const int PoisonDamageType = 0x2000;

  /// <summary>The strref "Poisoned".</summary>
  public const uint PoisonedStrRef = 47873;

  /// <summary>The sounds2da row poison plays.</summary>
  public const int PoisonedSoundSet = 28;

  private const int AfflictionSpell = 7, PlagueSpell = 38;

  /// <summary>The vfx_poison visual: the toxic cloud alongside the slump.</summary>
  public const int PoisonVisual = 1003;

  public const int FeatRegenerateForcePoints = 143;

  public const int FormSaberNiman = 263;
  public const int FormForceFocus = 265; public const int FormForceAffinity = 267;

  private const string FpRegenTimeRow = "fpregentime";
  private Pelbenia.Core.Formats.TwoDA.TwoDATable? _tslForceRegen;

  /// <summary>
  /// Read flag for the nullable table above, as with the other lazily read tables here.
  /// </summary>
  private bool _tslForceRegenRead;

  private Pelbenia.Core.Resources.TslLayer? _tslForceRegenLayer;

  /// <summary>Sees objects tagged invisible.</summary>
  public const int VisionSeeInvisible = 0x01;

  /// <summary>Sees at range with low light.</summary>
  public const int VisionUltravision = 0x02;

  /// <summary>Sees through anything but thick lead.</summary>
  public const int VisionTrueSeeing = 0x04;

  /// <summary>Cannot see; sees only dark-sighted creatures.</summary>
  public const int VisionDarknessBlind = 0x08;

  /// <summary>Cannot see at all.</summary>
  public const int VisionBlind = 0x10;

  /// <summary>Halts combat, but the creature still acts.</summary>
  public const int InvisibilityNormal = 0x01;

  /// <summary>Drops at contact; darkness reveals it.</summary>
  public const int InvisibilityDarkness = 0x02;

  /// <summary>Drops at contact; see-invisible breaks through it.</summary>
  public const int InvisibilityImproved = 0x04;

  public const int BlindnessVisual = 5002;

  private long _eventSeq;

  /// <summary>The line a caster's facing ray is cast at, and the band its cosine must clear to count: a cast point is the caster's own facing.</summary>
  public const float CastApproachLineHeight = 1.5f;
  public const float CastApproachBand = 0.01f;

  /// <summary>The feat id Force Jump reads feat2da for.</summary>
  public const int ForceJumpFeat = 101;

  /// <summary>The straight-line distance under which an attack skips the jump and walks.</summary>
  public const float ForceJumpMinDistance = 10;

  /// <summary>The wind-up a targeted jump waits for, downward start to upward at cast point.</summary>
  public const long ForceJumpDelayMs = 0x12C; // 300

  /// <summary>The jump's speed against the running clip's.</summary>
  public const float ForceJumpSpeedFactor = 33.0f / 10.89f;

  /// <summary>The visual vfx_sith_cast_force_jump_target projects onto the approach point.</summary>
  public const int ForceJumpVisual = 1002;

  /// <summary>The fallback throw speed when the power's template has none.</summary>
  public const float DefaultSaberThrowSpeed = 37;

  /// <summary>The visual vfx_lightning_3 projects at the bolt from hand to target.</summary>
  public const int SaberThrowVisual = 6000;

  /// <summary>The point vfx_imp_saber_3 projects where the throw reaches its target.</summary>
  public const int SaberThrowImpactVisual = 6001;

  /// <summary>The spell ids of the weapon's own powers.</summary>
  public const int LightsaberThrowSpell = 49;
  public const int AdvancedLightsaberThrowSpell = 4;

  /// <summary>The class list line: "<num> Uses".</summary>
  public const uint UsesStrRef = 32292;

  /// <summary>The combat feedback line: "-<num> Force Points".</summary>
  public const uint ForcePointsSpentStrRef = 42006;

  /// <summary>The combat feedback line: "<num> Alignment".</summary>
  public const uint AlignmentAdjustmentStrRef = 42008;

  /// <summary>The row of animations.2da a furious cast plays: a3_priest_gesture_low_fury.</summary>
  public const int FuryCastAnimationId = 10414;

  /// <summary>The row a Force Crush cast plays: a3_priest_gesture_crush_haranguefinish.</summary>
  public const int CrushCastAnimationId = 10415;

  /// <summary>The row a monster's Monster Fury cast plays: c_g_priest_bat_fury.</summary>
  public const int MonsterFuryCastAnimationId = 279;

  /// <summary>The row every other known cast plays: a3_ctrl_forcecastleftidle.</summary>
  public const int OtherCastAnimationId = 10061;

  /// <summary>The row a caught throw plays: a3_r_use_block_caught.</summary>
  public const int CatchAnimationId = 10161;
  public const float HeartbeatInterval = 6f;

  private const int MaxScriptDepth = 8;

  /// <summary>
  /// UpdateActions drains deferred scripts only while this is zero.
  /// </summary>
  private int _scriptDepth;

  private Scripting.ScriptRunBudget? _runBudget;

  /// <summary>The object id of the module itself: "OBJECT_TYPE_MODULE" resolves to it.</summary>
  public const uint ModuleObjectId = 0;

  /// <summary>The first id handed to an area. Ids 2-1000 name defaults and the placeholders.</summary>
  public const uint FreshAreaId = 1;

  /// <summary>The first id on the character side of the numbering ("kObjectIDStarting").</summary>
  public const uint FirstCharacterId = 2147483647;

  /// <summary>The lowest id a character can have, minus one: 0x7F000001.</summary>
  public const uint LowestCharacterId = 2130706433;

  /// <summary>The AI style that marks the leader's behaviour box.</summary>
  private const ushort LeaderBoxAiStyle = 9;

  private CreatureObject? _player;

  private bool _trace;

  private PartyFollowing? _following;

  private DeflectReactions? _deflectReactions;

  private CompanionArchetypes? _archetypes;

  private IdleLeaderFacing? _idleLeaderFacing;

  private MedicalItemPick? _medicalPick;

  private CombatStallWatch? _stalls;

  private EscortFollowing? _escorts;

  private ScriptCamera? _scriptCamera;

  private StarMapLessons? _starMapLessons;

  private AlignmentPowerGrant? _alignmentPowerGrant;

  private TslPartyStyles? _partyStyles;

  private FreeLookView? _freeLook;

  private ForceJumpLanding? _jumpLandings;

  /// <summary>How long into the fade the screen is black, merging both units. TSL shows
  /// the bar at once and blacks early; K1 waits 0.1s to follow the gap between the two.</summary>
  public const float FadeStartElapsed = 0.1f;

  private bool _fadedOut;

  /// <summary>How far out a combat round's tally counts.</summary>
  public const float EncounterTallyRange = 30f;

  /// <summary>The range that counts as being safe from an area's enemies, for the galaxy map and medpac.</summary>
  public const float EncounterSafeRange = 20f;

  /// <summary>The range a listener counts another's hiding against.</summary>
  public const float EncounterHiddenSightRange = 30f;

  /// <summary>The player party has no force powers or force abilities.</summary>
  public const int ForfeitNoForcePowers = 1;

  /// <summary>The player party has no items.</summary>
  public const int ForfeitNoItems = 2;

  /// <summary>The player party has no weapons.</summary>
  public const int ForfeitNoWeapons = 4;

  /// <summary>The Dxun sword mission: only the sword may be equipped.</summary>
  public const int ForfeitDxunSwordOnly = 8;

  /// <summary>The player party has no armor.</summary>
  public const int ForfeitNoArmor = 16;

  /// <summary>The player party has no ranged weapons.</summary>
  public const int ForfeitNoRanged = 32;

  /// <summary>The player party has no lightsabers.</summary>
  public const int ForfeitNoLightsaber = 64;

  /// <summary>The player party has no items but the shield items.</summary>
  public const int ForfeitNoItemButShield = 128;

  /// <summary>The template the Dxun sword mission lets through.</summary>
  public const string ForfeitDxunSwordTag = "pl_sword";

  /// <summary>The debug and cheat viewer's row: "Game wants to force here %s for a %s violation.".</summary>
  public const int ForfeitViolationEvent = 4001;
  /// <summary>The item type a shield has.</summary>
  private const int ShieldItemType = 20;

  /// <summary>The area progfxs fac_maul_effects' radial blur fades in at a battle cry.</summary>
  public const int SpeedBlurProgFx = 1601;
  public const int SpeedBlurProgFxAlt = 1602;

  /// <summary>The row whose speed reaction the festroy force_speed clip reports, and the screen blur ratio it scales.</summary>
  public const int ForceSpeedVisualRow = 2004;
  /// <summary>
  /// Three quarters of the blur ratio.
  /// </summary>
  public const float ForceSpeedBlurRatio = 0.75f;

  /// <summary>How much of the radial blur the running clip needs for each metre a second it
  /// covers ahead of the player on the ground.</summary>
  private float _forceSpeedDriveFactor;

  private float _forceSpeedDriveMax;

  public const float RoundEquipMs = 1500f;

  /// <summary>The strings a change of armour refuses with in combat, and the one a word swapped gives away.</summary>
  public const uint ArmourEquipInCombatStrRef = 1506;
  public const uint ArmourUnequipInCombatStrRef = 1507;
  public const uint EquippedItemSwappedOutStrRef = 1478;

  /// <summary>The inventory screens hand the held item back with the instant flag clear, sending a plain EquipItem;</summary>
  internal const bool GuiEquipInstant = false;

  /// <summary>
  /// Whether an equip is already queued.
  /// </summary>
  private bool _equipQueued;

  /// <summary>
  /// Serial of the queued equip, so that a stale one can be told apart from the latest.
  /// </summary>
  private int _equipQueueSerial;

  private List<(ItemObject Item, GameObject Owner)>? _loadAcquires;

  /// <summary>
  /// While set, acquisitions made during a load are collected in the list above instead of being
  /// handled at once.
  /// </summary>
  private bool _holdingLoadAcquires;

  /// <summary>The a_parrythrow clip a_lhand_throwsll and a_rhand_throwsll play when an item
  /// changes hand.</summary>
  internal const int HandChangeClipId = 10246;

  /// <summary>The pickup feedback lines: "%s acquired!", "%s lost!", "%d credits acquired!",</summary>
  public const uint AcquiredItemStrRef = 1449;
  public const uint LostItemStrRef = 1450;
  public const uint AcquiredCreditsStrRef = 1493;

  /// <summary>The combat feedback line: "AC stacking". The last of the five credit lines;</summary>
  public const uint LostCreditsStrRef = 1494;
  public const uint ACStackingFirstStrRef = 1501;

  /// <summary>The row of visualeffects.2da an item property's visual id points into.</summary>
  public const int LightVisualRow = 5000;

  /// <summary>The round a held 't_g_a_babydrake' item regenerates HP every 6s.</summary>
  public const int RegenerateIntervalMs = 6000;

  /// <summary>
  /// True while items are being loaded.
  /// </summary>
  private bool _loadingItems;

  private List<ItemStationRequest>? _stationCapture;

  /// <summary>The combat feedback line of failing to same-unit attack with a weapon: "Cannot Use Item". The class terms of a description's uses line join with " or ".</summary>
  public const uint CannotUseItemStrRef = 1434;

  private HashSet<string>? _hidingClips;

  private Dictionary<(int, int), BodyHooks?>? _bodyHooks;

  private bool? _appearanceTable;

  /// <summary>
  /// True while loading.
  /// </summary>
  private bool _loading;

  /// <summary>The two halves of a non-modal conversation's hand-back: the bar holds once a line's voice has ended,
  /// and lets go when the script's wait lands rather than the moment ActionDone comes.</summary>
  public const float ConversationOverrideReleaseSeconds = 8f;

  /// <summary>How long both flourish animations run before the creature returns to idle: vault_handsout's weapon clips answer AnimList.2da's Weaponflourishlength and material_melee's movingflourishlength, 1.5 seconds apiece (161182 and 161377).</summary>
  internal const float FlourishSeconds = 1.5f;

  /// <summary>The weapon flourish clip: f_hands_up (a_1f_idletoready), in animations.2da's free range above 10122.</summary>
  internal const int WeaponFlourishId = 10158;

  /// <summary>The moving flourish clip: f_hand_wheel (a_g_readytoidle3).</summary>
  internal const int MovingFlourishId = 10157;

  private MiniGames.MiniGameInput _miniGameInput;

  private bool _moduleLoadFired;

  /// <summary>A module global set to 1 on the quit-to-menu path, so the MainMenu can pick a Cut-05-pre character to open the KOTOR-1 intro (modelOpeningGame case 2) with.</summary>
  public const string QuitSwoopGlobal = "GBL_QUIT_SWOOP";

  /// <summary>The distance the origin is nudged toward any candidate in the loop.</summary>
  public const float BumpGap = 0.1f;

  /// <summary>How near a party member has to be before a fade-out bumps them back on their feet.</summary>
  public const float BumpSafeRange = 5f;

  /// <summary>How close to the fade-out point a placeable has to sit before placeable dispositions bump it too.</summary>
  public const float BumpSetDownReach = 4f;

  /// <summary>The HealForcePercent a "99, 99, 0" live-camera reply recovers.</summary>
  public const int ConversationRevivePercent = 2;

  private CreatureObject[]? _partyMembers;

  /// <summary>The most credits or item copies an inventory counter holds.</summary>
  public const int MaxGold = 999999999;

  /// <summary>
  /// Nine nines, under int.MaxValue (2,147,483,647). Two capped counters add up to 1,999,999,998,
  /// which still fits in an int.
  /// </summary>
  public const int MaxItemCounter = 999999999;

  /// <summary>"Module Design" case 191: rotating wheel, "Acquired Components" for the itm_repcomp1 entry and "Acquired Chemicals" for itm_repchem1.</summary>
  public const uint AcquiredComponentsStrRef = 128117;
  public const uint AcquiredChemicalsStrRef = 128118;

  /// <summary>How close the player must be before the AI does the item's work.</summary>
  public const float PartyHealReach = 15; public const float PartyHealApproachReach = 13;
  /// <summary>
  /// Half a metre of slack on a leg of the approach toward the reach above.
  /// </summary>
  public const float PartyHealLegMargin = 0.5f;
  /// <summary>
  /// Seconds a heal chase may run.
  /// </summary>
  public const float PartyHealChaseSeconds = 12;
  /// <summary>
  /// Seconds a heal is skipped for.
  /// </summary>
  public const float PartyHealSkipSeconds = 6;
  /// <summary>
  /// Seconds after which a heal chase counts as stale.
  /// </summary>
  public const float PartyHealChaseStale = 6;
  private const float InjuredFraction = 0.5f;

  /// <summary>How long a member may sit on the spot between choosing to follow and starting to move.</summary>
  public const float JoinStallSeconds = 6f;

  /// <summary>The progress that counts as moving, which the distance closer also counts.</summary>
  private const float JoinProgressMetres = 0.5f;

  private ItemRepository? _partyRepository;

  /// <summary>Every creature the party has had is an item of their own; the torso and feet of it are worn immediately.</summary>
  public const string DefaultClothesTemplate = "g_a_clothes01";

  private Pelbenia.Core.Game.HudMessageLine? _combatLine;

  /// <summary>How close a stepping-out party member has to be to the leader before the puppet swap switches back to them, the square of vanilla's 0.25m bar (docs/spec/puppet-system.md).</summary>
  public const float ClosingDistanceSquared = 0.25f;

  /// <summary>The pup2owner table's slot count: twelve 2da_rows 0-11, the q2da's own ceiling and the AP005 rows 12+ refuse to parse past (docs/spec/puppet-system.md).</summary>
  public const int PupOwnerSlots = 12;
  /// <summary>
  /// The faction id given to party puppets.
  /// </summary>
  public const int PartyPuppetFaction = 23;

  /// <summary>"Custom: Puppet Custom-Movement-Rate: 6" in k_pup_spawn01.ncs, a walking pace: the teams buffer wants the roster standing together, and a marked run had to be mashed at every planet's cut.</summary>
  public const int PuppetMovementRate = 6;

  /// <summary>The tag vanilla marks every re-activated party member with, y1_008's la_boardship1 process: the map move then recalls them onto the ship bearing it instead of rebuilding them.</summary>
  public const string RemoteTag = "remote";

  /// <summary>The leader HUD row's toggle: par_stargo presents the roster and exits on the chosen index rather than opening the map.</summary>
  public const string SoloToggleScript = "k_sup_solo";

  /// <summary>The floating-text strings par_stargo picks from: 37889/37890 when Solo turned on, the plain 37891/37892 when it turned back off; the stealthed pair is the toggle certainly stripping stealth on the way out.</summary>
  public const int SoloQueryTurnOn = 37889;
  public const int SoloQueryStealth = 37890;
  public const int SoloQueryTurnOff = 37891;
  /// <summary>
  /// Four consecutive strrefs, 37889 to 37892.
  /// </summary>
  public const int SoloQueryTurnOffStealthed = 37892;

  /// <summary>The strref of "Paused".</summary>
  public const int PausedStrRef = 1508;

  /// <summary>How  long a door's unlock grants the auto-pause behaviour a pass.</summary>
  public const float AutoPauseDoorWindowSeconds = 5f;

  /// <summary>How long a dialog defers the menu rather than shutting it eagerly.</summary>
  public const float AutoPauseDeferSeconds = 1f;

  /// <summary>The gap between one party drop's pause opening and the next member short being able to pause it again.</summary>
  public const float PartyKilledPauseCooldownSeconds = 2f;

  /// <summary>
  /// Counts down the gap set by PartyKilledPauseCooldownSeconds.
  /// </summary>
  private float _partyKilledPauseCooldown;

  /// <summary>How long before the first 'Detects' read, and how far apart the reads then run.</summary>
  public const double PerceptionRerollSeconds = 20f;

  /// <summary>The strref of "Detects:".</summary>
  public const uint DetectsStrRef = 38023;

  /// <summary>The strrefs of the per-list perception breakdown lines, from the PC_EXE.</summary>
  public const uint StealthBreakdownStrRef = 42122;
  public const uint AwarenessBreakdownStrRef = 42123;
  public const uint StandingStillModifierStrRef = 42125;
  public const uint DistanceModifierStrRef = 42126;
  public const uint RearArcModifierStrRef = 42127;
  /// <summary>
  /// The breakdown strrefs run from 42122 to 42128, with 42124 not named here.
  /// </summary>
  public const uint RunModifierStrRef = 42128;

  /// <summary>"Combat" from the PC_EXE, the Bastila-in-party awareness malus's term.</summary>
  public const uint CombatModifierStrRef = 42129;

  /// <summary>How long the located-for-bodies hold action plays, so an expressive animation's own transition can blend it in rather than snapping the arm, 0.41s against cartascavengedrummer_backin.baf's HOLDFORNSECONDS 0.6833333333333333.</summary>
  public const double BodyHoldSeconds = 0.6833333333333333;

  private long _conversationRun;

  private Func<GameObject?, GameObject?, bool>? _lineOfSight;

  private CreatureObject? _perceptionLeader;

  private long _doorVersion;

  private long _lastDoorState;

  private long _lastObstacles;

  private long _objectsVersion;

  public const int StealthInCombatStrRef = 1452;
  public const int CannotUseSkillStrRef = 1435;

  public const int StealthUnitItemType = 44;

  public const int DistortionVisual = 8000;
  /// <summary>
  /// Same value as ShieldBreakerVisual.
  /// </summary>
  public const int CloakRemovalVisual = 8001;
  public const int StealthFieldVisual = 8002;

  public const int StealthSoundSetIndex = 21;
  public const string StealthPlayerSound = "sdr_invisible";

  public const int PersonalCloakingShieldFeat = 201;

  public const int ForceCamouflage = 156;
  public const int ImprovedForceCamouflage = 157;
  public const int MasterForceCamouflage = 158;

  public const float DialogAmbientTrackFadeSeconds = 0.5f;

  private GalaxyMapScreenState? _galaxyMapScreen;

  /// <summary>How long the end-of-game scene holds before ending the module.</summary>
  public const float EndGameDelaySeconds = 5f;
  /// <summary>How fast any_key's wait timer outpaces ActionWait's: 0.5s of a key press takes 1.25s of an ActionWait countdown.</summary>
  public const float GameOverKeyFadeSeconds = 0.5f;

  /// <summary>
  /// Set once the game is over.
  /// </summary>
  private bool _gameOverFlag;
  /// <summary>
  /// Set when an end of the module has been requested.
  /// </summary>
  private bool _endRequest;
  /// <summary>
  /// Whether the requested end goes back to the menu.
  /// </summary>
  private bool _endToMenu;
  /// <summary>
  /// Seconds left before a requested end takes effect.
  /// </summary>
  private float _endDelay;
  /// <summary>How many whole updates one render frame's accumulated delta may run. Queued event updates,
  /// a hitch in some area's load or the unfocused frame-limiter's 72ms sleep would otherwise pay them all
  /// in one frame and stall the view while the world catches up. Vanilla burns CPU toward a hard 60 FPS
  /// cap, so a starved frame just renders the same world slightly differently; a real-time-limited runner
  /// is opened on the same frame-start anchor (LARGE_INTEGER at FUN_140048da0's end) and holds indefinitely,
  /// and taking the whole queue would spend seconds running doors, ambient sounds and visual effects with a
  /// single frozen camera while it drained. The leaner schedule walk keeps a fully loaded frame under the
  /// budget, so the backlog going forward is zero; the cap only spreads the queue the updates that are still
  /// in flight leave behind. The clock never skips: a starved frame whose whole backlog fits under the cap
  /// takes all of it, and one too lean to spare two updates takes two for every backlogged one.</summary>
  public const int MaxUpdatesPerFrame = 8;

  /// <summary>The gap between the fades: two independent log lines, a 44-step log spread over 54 seconds.</summary>
  private float _screenFadeElapsed;

  /// <summary>
  /// Set for the frame a screen fade begins.
  /// </summary>
  private bool _screenFadeJustStarted;

  /// <summary>The one message box shown at a time, level thresholds included.</summary>
  private ScriptMessageBox? _messageBox;

  /// <summary>The highest gui_tutorial row any character id carries.</summary>
  public const int TutorialRows = 43;
  /// <summary>
  /// The TSL row count is kept apart from the K1 count of 43.
  /// </summary>
  public const int TslTutorialRows = 256;

  /// <summary>A tutorial message's own gate on the time scale.</summary>
  private PauseSource _tutorialPause;

  /// <summary>The row that opens the rest menu's character sheet.</summary>
  public const int AttributesTutorial = 16;

  /// <summary>The row that opens the rest menu's skills page.</summary>
  public const int SkillsTutorial = 17;

  /// <summary>The rest menu's feats page.</summary>
  public const int FeatsTutorial = 18;

  /// <summary>The rest menu's powers page.</summary>
  public const int PowersTutorial = 19;

  /// <summary>The row throwing a grenade opens.</summary>
  public const int UseGrenadeTutorial = 1;

  /// <summary>The row the HUD shows when an enemy comes into view.</summary>
  public const int EnemySightedTutorial = 21;

  /// <summary>The row assigning a combat feat to the card's four slots opens.</summary>
  public const int UseCombatFeatTutorial = 0;

  /// <summary>The row attacking an enemy opens.</summary>
  public const int AttackTutorial = 34;

  /// <summary>The attack tip's button-mash variant.</summary>
  public const int AttackButtonMashTutorial = 35;

  /// <summary>How long the game speech osSpeak queues a speaker's head icons.</summary>
  public const double AttackOrderSeconds = 3;

  /// <summary>How long a sneak attack's stealth loss takes.</summary>
  public const float StealthXpLossDelayMs = 6000f;
  private float _stepDt;
  /// <summary>How many instructions one rule-table invocation runs before ExecuteCommand gives up: control-only tables carry a nonzero FILEHEADER.UNKNOWN11, so Execute seeds its instruction budget at 32768 rather than 0.</summary>
  public const int RuleHookInstructionLimit = 0x8000;
  private int _ruleCalculations;
  private long _scriptRunSerial;
  /// <summary>
  /// True while a non-creature action pass is running. UpdateActions saves and restores it around
  /// each pass so that passes can nest.
  /// </summary>
  private bool _holdDeferred;

  /// <summary>Commoner loop identification (docs/plans/task-implementation-1.md). Ebon Hawk
  /// loops every commoner through OnSpawn when the live walkmesh is within 20m of the start
  /// point: JSR to 0xE6 (ExecuteAndMaintainTempScript) at K1 0x0041a588 badge-crew /
  /// TSL 0x0041B1FC, with the tag compare at K1 0x0041a575 / TSL 0x00418de0 and the gate
  /// comparison at K1 0x0041a5ea / TSL 0x0041B25E. The VMs are shipped in the game
  /// exectuable; every match is read from sum region bytes through these constants. Any
  /// drift is a mod external table, mod external 2da, mod external VM, or mod external
  /// gate: a scripting slam counter keeps a mod fallback only beneath a 50-round gate with
  /// rounds above 35.</summary>
  private const string CommonerLoopSha256 = "04A6034E984F2DC1812FCE9B98E63E71C680DAD40BF50854F3E8FF044C1FA6A1";
  private const int CommonerLoopStart = 81460; private const int CommonerLoopEnd = 81816; private const int CommonerLoopLength = 362;
  private const float CommonerLoopRange = 20f;

  private const int CreatureTypeReputation = 3;
  private const int ReputationTypeNeutral = 2;

  internal List<(GameObject, Pelbenia.Core.Formats.Gff.GffStruct)>? PendingActionLists { get; set; }

  internal Dictionary<uint, GameObject>? SavedIdRemap { get; set; }

  internal List<(CreatureObject, int, Pelbenia.Core.Formats.Gff.GffStruct)>? DeferredScheduledEntries { get; set; }

  internal (CreatureObject, Pelbenia.Core.Formats.Gff.GffStruct)? DeferredPlayerActions { get; set; }

  /// <summary>Puts the leader into the behaviour box style when the rules use AI behaviours.</summary>
  public void ForceLeaderAiStyle() {
    // Under rules without AI behaviours, the leader's style is never touched.
    if (!TslRules.AiBehaviours(Data)) return;
    CreatureObject? leader = Leader;
    // A leader already on any box style keeps it. Only a non-box style is replaced with
    // LeaderBoxAiStyle.
    if (leader == null || AiBehaviours.IsBoxStyle(leader.AiStyle)) return;
    if (Trace) {
      // The log is written before the assignment so it can still report the style being replaced.
      Log($"[trace] {leader}: AI style {leader.AiStyle} forced to {LeaderBoxAiStyle} (the leader's behaviour box)");
    }
    leader.AiStyle = LeaderBoxAiStyle;
  }

  /// <summary>Applies an AI behaviour picked on the HUD and returns the strref to show for it.</summary>
  public int SetAiBehaviourFromHud(CreatureObject leader, int style) {
    // int.MinValue means "leave the style as it is". The feedback below is still looked up for it.
    if (style != int.MinValue) {
      // The cast keeps the low 16 bits: 9 stays 9, and -1 becomes 65535.
      leader.AiStyle = (ushort)style;
    }
    // The feedback is keyed on the requested style, not on the style the leader ends up with.
    var (strRef, tutorial) = AiBehaviours.UseFeedback(style, AiBehaviours.IsJedi(Data, leader));
    if (Trace) {
      Log($"[trace] {leader}: AI behaviour {style} from the HUD");
    }
    // K1 never shows the tutorial. Its strref is translated into the other game's table. A strref
    // of zero or less, or one without a mapping, returns 0.
    if (!IsTsl) {
      if (strRef > 0 && Data.OtherGameStrRef((uint)strRef) is uint k1StrRef) return (int)k1StrRef;
      return 0;
    }
    // In TSL the strref is returned untranslated, and it can be zero or negative when there is
    // nothing to show.
    if (tutorial >= 0) {
      ShowTutorial(tutorial);
    }
    return strRef;
  }

  /// <summary>Whether nothing blocks the line between two points, seen from a caller that is in an area.</summary>
  public bool HasLineOfSight(uint caller, Vector3 from, Vector3 to, uint ignore1, uint ignore2) {
    GameObject? obj = Get(caller);
    // Only an area itself, or a creature, door or placeable whose area resolves, may ask. Any
    // other caller, or an unknown id, gets false.
    bool inWorld = obj switch {
      null => false,
      { Kind: ObjectKind.Area } => true,
      CreatureObject or DoorObject or PlaceableObject => Get(obj.AreaId) != null,
      _ => false,
    };
    // The trace is skipped for callers outside an area. Otherwise any hit on the line between the
    // points, apart from the two ignored ids, counts as blocked.
    return inWorld && !TraceLine(from, to, ignore1, ignore2, false).HasValue;
  }

  /// <summary>Picks a random reachable point within the range around a creature, or its own position.</summary>
  public Vector3 RandomDestination(CreatureObject creature, int rangeLimit) {
    // When the creature's area id resolves to nothing, the result is the zero vector, not the
    // creature's position.
    if (Get(creature.AreaId) == null) return Vector3.Zero;
    Vector3 origin = creature.Position;
    var walkmesh = Walkmesh;
    // A zero range or an area without a walkmesh gives back the creature's own position, with no
    // random draw.
    if (rangeLimit == 0 || walkmesh == null) return origin;

    // The doubling is done in long so that a rangeLimit near int.MaxValue or int.MinValue cannot
    // overflow. The result is then clamped back into int. For example, 2 * int.MinValue fits in a
    // long, and its absolute value clamps to int.MaxValue.
    int span = (int)Math.Min(int.MaxValue, Math.Abs(2L * rangeLimit));
    // Subtracting rangeLimit centres the draw on the origin. With rangeLimit 10 the span is 20, so
    // each axis moves by a whole number of metres from -10 upward. The draws are whole numbers
    // even though positions are floats.
    float x = origin.X + (Random.Next(span) - rangeLimit);
    float y = origin.Y + (Random.Next(span) - rangeLimit);
    // The floor is searched under the new X and Y, starting from the creature's own height. Where
    // no floor is found, the origin's height is kept.
    float z = walkmesh.TryFindFloor(new Vector2(x, y), origin.Z, out float floor) ? floor : origin.Z;
    Vector3 target = new Vector3(x, y, z);
    Vector3 offset = target - origin;
    float length = offset.Length();
    float reach = length;
    // A first pick that lands on the origin gives length 0. The direction is then zero instead of
    // a division by zero, and every retry stays at the origin.
    Vector3 direction = length > 0f ? offset / length : Vector3.Zero;

    // Each failed check shrinks the reach to three quarters. When it drops under 2.5 the search
    // turns and starts again at full length. With an 8-metre first pick, one direction is tried at
    // 8, 6, 4.5, 3.375 and about 2.53, five checks in all, before 1.9 forces a turn. So the 22
    // attempts cover roughly four directions.
    for (int attempt = 0; attempt < 22; attempt++) {
      // Only a result of exactly 1 accepts the line. Any other value counts as blocked.
      if (walkmesh.CheckWalkableLine(origin, target, creature.PersonalSpace, creature.Size.Height) == 1) {
        return target;
      }
      reach *= 0.75f;
      if (reach < 2.5f) {
        // Each turn is relative to the current direction: back the other way, or a quarter turn
        // either side about the vertical. The Z component is kept, and repeated turns can land on
        // a direction already tried.
        direction = Random.Next(3) switch {
          0 => -direction,
          1 => new Vector3(-direction.Y, direction.X, direction.Z),
          _ => new Vector3(direction.Y, -direction.X, direction.Z),
        };
        // A turned direction starts again at the full first distance, not at the shortened reach.
        reach = length;
      }
      // Retries lie on a straight line from the origin. The floor height is not looked up again,
      // so their Z follows the first pick's slope.
      target = origin + direction * reach;
      // Once the reach has passed 2.5 it is reset to the full length, so this exit is taken only
      // when the first pick lay under 1 metre from the origin. That includes a pick on the origin
      // itself, whose direction is zero and which can never move.
      if (reach < 1f) break;
    }
    // Nothing walkable was found within the attempts, so the creature stays where it is.
    return origin;
  }

  internal bool RunningActions { get; private set; }

  private void UpdateActions(GameObject obj, float dt) {
    // Creatures run their actions without the deferral hold, and this method does not drain the
    // deferred queue for them.
    if (obj is CreatureObject) {
      RunActionPass(obj, dt);
      return;
    }
    bool wasHolding = _holdDeferred;
    // While this is set, scripts raised during a non-creature's action pass wait instead of
    // running in the middle of it.
    _holdDeferred = true;
    try {
      RunActionPass(obj, dt);
    } finally {
      // The previous value is restored, not cleared. A call made while an outer pass is holding
      // therefore keeps that hold in place, and an exception cannot leave the flag stuck on.
      _holdDeferred = wasHolding;
    }
    // Deferred scripts are drained only by the outermost call, and only when no script is running.
    // A nested pass leaves its queue to whoever set the hold first. If the action pass throws, the
    // exception leaves before this point and nothing is drained.
    if (!wasHolding && _scriptDepth == 0) {
      RunDeferred();
    }
  }
}
