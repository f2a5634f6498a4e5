/*
 * Holds the running world's state and builds the world itself. The fields are per-frame scratch
 * buffers, deferred event and timer queues, case-insensitive caches keyed by resource name, and
 * per-object bookkeeping keyed by object id. The constructor builds the engine function registry
 * by chaining every registration group into one registry. It then wires reward hooks, subscribes
 * to time-of-day changes and adds the module object. A downward-counting character-id counter can
 * hand a reserved id to the next script-created object. Helper subsystems further down are created
 * on first access and then reused.
 */
using Pelbenia.Core.Animation;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Formats.Walkmesh;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// The running module. Owns the object table, executes NCS scripts (per-hook bytecode, since a
/// hook in KOTOR is a global slot index, not a per-script entry point), and exposes the engine
/// function table through which scripts read and mutate the world.
public sealed partial class GameWorld
{
    public AreaFog Fog { get; set; } = AreaFog.None;
    /// <summary>
    /// Most collections here are readonly, so the list or dictionary instance never changes for the
    /// life of the world. Code that reuses them must clear their contents rather than assign a new
    /// collection.
    /// </summary>
    private readonly List<(GameObject, bool)> _subareaDiff = new();
    private readonly List<Action> _postedEvents = new();
    /// <summary>
    /// Kept separate from _postedEvents, so actions can be held in one list while the other is
    /// filled.
    /// </summary>
    private readonly List<Action> _runningPostedEvents = new();
    private readonly List<Action> _subareaPosts = new();
    private readonly List<DoorObject> _doorBuffer = new();
    private readonly List<GameObject> _subareaInside = new();
    private readonly List<GameObject> _subareaOld = new();
    private readonly List<GameObject> _subareaCrossed = new();
    private readonly List<(GameObject Exit, Vector3 Point, float Distance)> _exitBuffer = new();
    private readonly List<Action> _loadWindowEvents = new();
    private readonly List<CreatureObject> _loadWindowFirstUpdates = new();
    private readonly Queue<CreatureObject> _pendingSpawns = new();
    private readonly HashSet<CreatureObject> _spawnPending = new();
    private readonly Queue<CreatureObject> _pendingFirstHeartbeats = new();
    private readonly List<PlaceableObject> _animationSends = new();
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so names that differ only in letter case share one
    /// cached entry. The same holds for the other string-keyed caches below, except _loggedOnce and
    /// _loggedInstructionLimits.
    /// </summary>
    private readonly Dictionary<string, MdlModel> _animationModels = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<string> RoomNames { get; set; } = Array.Empty<string>();
    private readonly Dictionary<string, RoomLayers> _roomLayers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<string>> _keptRoomLoops = new(StringComparer.OrdinalIgnoreCase);
    public MapScreenState MapScreen { get; } = new();
    private readonly Dictionary<string, Formats.Audio.SoundFile> _soundFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Formats.Audio.SoundFile> _sampleFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Formats.Audio.SoundFile> _voiceFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _persistentScanLists and _persistentCursors share the uint key type, so a list and a cursor
    /// position can be stored under the same key.
    /// </summary>
    private readonly Dictionary<uint, List<GameObject>> _persistentScanLists = new();
    private readonly Dictionary<uint, int> _persistentCursors = new();
    private readonly List<TriggerObject> _traps = new();
    public SightingScan Sighting { get; } = new();
    private readonly Dictionary<int, CreatureObject> _spawnedNpcs = new();
    public string ModuleName { get; set; } = "";
    private readonly List<(CreatureObject Creature, float AbsDx, int Index)> _nearestEnemyScratch = new();
    private readonly List<Effect> _temporaryHpScratch = new();
    private readonly List<CreatureObject> _downScratch = new();
    internal bool ExchangeClipsCutAtDeath { get; set; } = true;
    private readonly Dictionary<string, bool> _stationaryClips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at negative infinity, so a check of the form "current time &lt; end" is false until a
    /// real end time is stored. _fadeEnd and _attackOrderEnds start the same way.
    /// </summary>
    private double _deadTargetTimerEnds = double.NegativeInfinity;
    /// <summary>
    /// Unlike most buffers, _pendingGrunts and _playingGrunts are not readonly, so their list
    /// references themselves can be replaced or exchanged.
    /// </summary>
    private List<CreatureObject> _pendingGrunts = new();
    private readonly List<UnsentSwing> _unsentSwings = new();
    private int _startingSwing = -1;
    private List<CreatureObject> _playingGrunts = new();
    private readonly List<CreatureObject> _signalScratch = new();
    private readonly Dictionary<int, int> _visualEffectRows = new();
    private readonly Dictionary<int, SsfFile> _soundSets = new();
    public CorpseRing CorpseRing { get; } = new();
    /// <summary>
    /// Defaults to Environment.TickCount64, milliseconds since system start. The setter lets
    /// another millisecond source be substituted.
    /// </summary>
    public Func<long> RealClockMs { get; set; } = () => Environment.TickCount64;
    public bool Subtitles { get; set; } = true;
    private readonly List<CreatureObject> _dialogueJumpBuffer = new();
    private readonly Dictionary<string, DialogFile> _dialogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WeaponNodes> _weaponScenes = new(StringComparer.OrdinalIgnoreCase);
    public MovieQueue Movies { get; set; } = MovieQueue.None();
    public SkipThrottleOverride SkipThrottleOverride { get; set; } = new();
    public int VideoEffectRow { get; private set; } = -2;
    /// <summary>
    /// The 1 is only a placeholder. The constructor overwrites it with Campaign.NextEffectId, so
    /// effect ids continue from the campaign's count.
    /// </summary>
    private long _nextEffectId = 1;
    private bool _restoringPointsIncluded = true;
    private readonly List<GameObject> _effectsScratch = new();
    private readonly List<CreatureObject> _forcedBlockers = new();
    public IReadOnlyDictionary<string, int> RoomForceRatings { get; set; } = new Dictionary<string, int>();
    private readonly HashSet<uint> _invisibleCreatures = new();
    private readonly List<PendingDestroy> _destroys = new();
    private readonly List<PendingDestroy> _dueDestroys = new();
    private readonly List<CastVisualBlock> _castVisualBlocks = new();
    private readonly Dictionary<uint, GameObject> _objects = new();
    /// <summary>
    /// A fixed array of 64 slots, allocated once with the world.
    /// </summary>
    private readonly GameObject[] _getCache = new GameObject[64];
    private readonly Dictionary<string, List<GameObject>> _byTag = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NcsProgram> _programs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _delayed and _dueDelayed have the same tuple element type, so entries can move from one list
    /// to the other unchanged. The same holds for _timers and _dueTimers.
    /// </summary>
    private readonly List<(double, ScriptClosure, uint, long)> _delayed = new();
    private readonly List<(double, Action)> _timers = new();
    private readonly Queue<Action> _deferred = new();
    private readonly Stack<EventContext> _contexts = new();
    /// <summary>
    /// Compares with Ordinal, so messages that differ only in case are tracked as different
    /// entries.
    /// </summary>
    private readonly HashSet<string> _loggedOnce = new(StringComparer.Ordinal);
    private uint _nextId = 256;
    private readonly Dictionary<uint, double> _nextHeartbeat = new();
    private readonly Dictionary<uint, double> _heartbeatInterval = new();

    /// <summary>
    /// The constructor assigns this instance to _runBudget, so script runs start out charged
    /// against this budget.
    /// </summary>
    private readonly ScriptRunBudget _scriptBudget = new();

    // ── Character-id counter. ────────────────────────────────────────────────────────────────
    private uint _nextCharacterId = FirstCharacterId;

    /// True when the id lies in the character range.
    public static bool IsCharacterId(uint id) => id >= LowestCharacterId && id <= FirstCharacterId;

    /// The next character id the counter will issue (its save-format value).
    public uint NextCharacterId => _nextCharacterId;

    /// Load-side restore of the persisted character-id counter.
    internal void RestoreNextCharacterId(uint next)
    {
        // Takes the saved value as-is, without checking it against the character range or against
        // objects already in the table.
        _nextCharacterId = next;
    }

    /// The next script-created object adopts the character range instead of the allocation
    /// counter.
    internal void ForceCharacterId()
    {
        // Walks down past ids already in the object table. For example, if FirstCharacterId and
        // FirstCharacterId - 1 are both taken, the loop settles on FirstCharacterId - 2. It exits
        // at LowestCharacterId whether or not that id is occupied.
        while (_nextCharacterId > LowestCharacterId && _objects.ContainsKey(_nextCharacterId))
        {
            _nextCharacterId--;
        }
        // The counter is not decremented past the chosen id here. Two calls with no object added
        // in between therefore yield the same ForcedId.
        ForcedId = _nextCharacterId;
    }

    /// <summary>
    /// This same queue instance is handed to BasicFunctions.RegisterBasics. Rolls enqueued here are
    /// visible to the functions registered there.
    /// </summary>
    public Queue<int> ForcedRolls { get; } = new();
    public IReadOnlyDictionary<int, GitCamera> StaticCameras { get; set; } = new Dictionary<int, GitCamera>();
    public AreaWeather Weather { get; internal set; } = new();
    private double _fadeEnd = double.NegativeInfinity;
    public ModuleClock ModuleClock { get; } = new();
    private readonly List<EncounterObject> _encounterBuffer = new();
    private readonly List<CreatureObject> _encounterCreatures = new();
    private readonly List<(double, ScriptClosure, uint, long)> _dueDelayed = new();
    private readonly List<(double, Action)> _dueTimers = new();
    private readonly List<GameObject> _heartbeatBuffer = new();
    private readonly List<GameObject> _actionBuffer = new();
    private readonly List<CreatureObject> _combatBuffer = new();
    private readonly List<CreatureObject> _perceptionBuffer = new();
    private readonly List<CreatureObject> _triggerCreatures = new();
    private readonly List<GameObject> _triggerBuffer = new();
    private readonly List<CreatureObject> _combatRest = new();
    private readonly List<GameObject> _actionRest = new();
    private string _pazaakEndScript = "";
    /// <summary>
    /// Values are nullable. A key can hold null as a stored result, which is distinct from the key
    /// being absent. _footstepRumble and _rollingSounds are built the same way.
    /// </summary>
    private readonly Dictionary<int, (int, float)?> _visualRumble = new();
    private readonly Dictionary<int, (int, float)?> _footstepRumble = new();
    private readonly Dictionary<int, bool> _speedBlurRows = new();
    private int _forceSpeedDriveAppearance = -1;
    /// <summary>
    /// Keyed by an (int, float) pair, so the same int with a different float value gets its own
    /// entry.
    /// </summary>
    private readonly Dictionary<(int, float), DriveParameters> _drives = new();
    private readonly List<CreatureObject> _pausedEquipBuffer = new();
    private readonly List<CreatureObject> _handClipCreatures = new();
    private readonly List<CreatureObject> _handClipDeferred = new();
    private readonly List<CreatureObject> _keptHandCreatures = new();
    public float SpeedBlurRatio { get; set; } = 0.75f;
    private readonly List<CreatureObject> _clearedLoops = new();
    private readonly Dictionary<int, (string, float)?> _rollingSounds = new();
    private readonly Dictionary<uint, (CreatureObject Creature, int Appearance, RollSpeed Speed)> _rollStates = new();
    private readonly List<uint> _rollGone = new();
    private readonly Dictionary<int, string[]> _footstepColumns = new();
    private readonly List<TriggerObject> _bumpMines = new();
    private readonly List<CreatureObject> _noBumpBlockers = new();
    private readonly Dictionary<int, CreatureObject> _partyCreatures = new();
    private readonly Dictionary<int, CreatureObject> _npcObjects = new();
    private readonly List<CreatureObject> _partyScratch = new();
    private readonly List<CreatureObject> _partyRotated = new();
    private readonly Dictionary<int, CreatureObject> _pupObjects = new();
    public int PauseReason { get; private set; } = PausedStrRef;
    public AutoPauseOptions AutoPause { get; set; } = new();
    public AutoPauseOverrides AutoPauseOverrides { get; set; } = new();
    private readonly List<PendingEffectEvent> _effectEvents = new();
    private readonly List<PendingSpellImpact> _spellImpacts = new();
    private readonly List<PlaceableObject> _pendingBodyBags = new();
    private readonly List<(double, string)> _pendingHits = new();
    /// <summary>
    /// Fixed at 8 slots, and every slot starts as null.
    /// </summary>
    internal Ability?[] SkillKeyAbilities { get; } = new Ability?[8];
    public System.Random PerceptionRandom { get; set; } = new();
    private readonly Dictionary<(uint, uint, bool), int> _tracedChecks = new();
    private readonly List<CreatureObject> _clientObjectBuffer = new();
    private readonly Dictionary<(uint, uint), WallCacheEntry> _wallCache = new();
    private readonly Dictionary<uint, (double, uint, bool)> _candidateSpots = new();
    private readonly Queue<(CreatureObject, EventContext)> _perceptionNotices = new();
    private readonly List<CreatureObject> _perceptionParty = new();
    private readonly List<CreatureObject> _firstSweepBuffer = new();
    private readonly List<CreatureObject> _switchSweepBuffer = new();
    private readonly List<CreatureObject> _switchSweepParty = new();
    private readonly Dictionary<(uint, uint), SightCacheEntry> _sightCache = new();
    private readonly Dictionary<int, (float, float)> _perceptionRanges = new();
    private readonly Dictionary<int, int> _perceptionDistances = new();
    public bool FrameBufferEffects { get; private set; } = true;
    public Autosave Autosave { get; set; } = new Autosave(null);
    /// <summary>
    /// RestoreReport and FeedbackLog are get-only, but the lists themselves stay mutable, so
    /// callers append to the same instances.
    /// </summary>
    public List<string> RestoreReport { get; } = new();
    internal List<(CreatureObject, uint, uint)> PendingRoundLinks { get; } = new();
    private readonly Dictionary<uint, int> _privateFactions = new();
    private int _nextPrivateFaction = -1;
    public uint LastPlayerDied { get; private set; } = Invalid;
    private float _screenFadeLength = -1f;
    public List<string> FeedbackLog { get; } = new();
    public MessageLog Messages { get; set; } = new();
    public InventoryScreenState InventoryScreen { get; } = new();
    public StatusSummaryBlock StatusSummary { get; set; } = new();
    public TslUpgradeScreenState TslUpgradeScreen { get; } = new();
    public bool TutorialPopups { get; set; } = true;
    private int _heldTutorial = -1;
    private double _attackOrderEnds = double.NegativeInfinity;
    public StealthXP StealthXP { get; } = new();
    public UpgradeScreenState UpgradeScreen { get; } = new();
    private readonly List<RuleFrame> _ruleFrames = new();
    private readonly List<ScriptRunBudget> _hookBudgets = new();
    private readonly Queue<Action> _ruleHeld = new();
    private readonly HashSet<string> _loggedInstructionLimits = new(StringComparer.Ordinal);
    private readonly List<ScriptVirtualMachine> _vms = new();
    /// <summary>
    /// Uses ReferenceEqualityComparer, so entries are keyed by program object identity. Two
    /// distinct NcsProgram instances never share an entry, even with equal contents.
    /// </summary>
    private readonly Dictionary<NcsProgram, int> _commonerLoopAt = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<uint, (List<GameObject>, int)> _shapeIterators = new();

    public GameWorld(GameData data, EngineFunctionTable functions, System.Random random,
        System.Action<string> log, Campaign? campaign = null)
    {
        Data = data;
        FunctionTable = functions;
        // Makes the world's own script budget the active one before any function group is
        // registered.
        _runBudget = _scriptBudget;
        Random = random;
        LogSink = log;
        // FrameFaults receives the same log delegate as LogSink.
        Faults = new FrameFaults(log);
        // With no campaign supplied, a new one is built from the same GameData. Every
        // campaign-backed property then reads from that fresh instance.
        Campaign = campaign ?? new Campaign(data);
        // Taken once at construction. CampaignTime is this fixed origin plus Time, so advancing
        // Time alone moves campaign time forward.
        TimeOrigin = Campaign.Clock;
        _nextEffectId = Campaign.NextEffectId;
        // Registration runs from the innermost call outward. BasicFunctions fills a new
        // EngineFunctionRegistry first, each Register call returns the registry that the next one
        // receives, and EndgameFunctions runs last. Script messages from the basic group reach the
        // log prefixed with "[script] ".
        Functions = EndgameFunctions.RegisterEndgame(MiniGameFunctions.RegisterMiniGame(RulesFunctions.RegisterRules(AiFunctions.RegisterAi(DoorActionFunctions.RegisterDoorActions(Forms.RegisterForms(ForcePowers.RegisterForcePowers(ForfeitFunctions.RegisterForfeit(PazaakFunctions.RegisterPazaak(UpgradeFunctions.RegisterUpgrades(GalaxyMapFunctions.RegisterGalaxyMap(StoreFunctions.RegisterStores(CreditsFunctions.RegisterCredits(MovieFunctions.RegisterMovies(PelbeniaFunctions.RegisterPelbenia(EncounterFunctions.RegisterEncounters(
            TrapFunctions.RegisterTraps(StealthFunctions.RegisterStealth(DatapadFunctions.RegisterDatapads(ScriptMessageBoxFunctions.RegisterMessageBox(TutorialFunctions.RegisterTutorials(SoundObjectFunctions.RegisterSoundObjects(EffectFunctions.RegisterEffects(SpellFunctions.RegisterSpells(CombatFunctions.RegisterCombat(WorldFunctions.RegisterWorld(
            BasicFunctions.RegisterBasics(new EngineFunctionRegistry(), random, message => log("[script] " + message), ForcedRolls),
            this), this), this), this), this), this), this), this), this), this),
            this), this), this), this), this), this), this), this), this), this), this), this), this), this), this), this);
        WireRewardHooks();
        // Subscribes only after Functions is assigned, so the handler is attached after the whole
        // registry is built.
        ModuleClock.StateChanged += OnTimeOfDayChanged;
        // Resets ForcedId to 0 before the first Add, so no id set by ForceCharacterId applies to
        // the module object.
        ForcedId = 0;
        // The module object gets an empty tag and AreaId Invalid, which places it in no area.
        Module = Add(id => new GameObject(id, ObjectKind.Module, "") { AreaId = Invalid });
    }

    // ── Static tables ───────────────────────────────────────────────────────────────────────
    public GameData Data { get; }
    public bool IsTsl => Data.IsTsl;
    public EngineFunctionTable FunctionTable { get; }
    public EngineFunctionRegistry Functions { get; }
    public System.Random Random { get; }

    /// The random stream the animation-idle timer draws from.
    public System.Random? IdleRandom { get; set; }
    /// <summary>
    /// FactionMatrix and Globals forward to Campaign rather than storing their own copies, so they
    /// always show the campaign's current objects.
    /// </summary>
    public FactionMatrix FactionMatrix => Campaign.FactionMatrix;

    /// Cross-area campaign state.
    public Campaign Campaign { get; }
    public GlobalVariables Globals => Campaign.Globals;

    /// World sun override; null = the area's own lighting.
    public (System.Numerics.Vector3 SunVector, System.Numerics.Vector3 SunColor)? SunLightOverride
    {
        get; set;
    }

    private Action<string> LogSink { get; }

    /// The module object instance.
    public GameObject Module { get; }

    /// The loaded area object instance.
    public GameObject? Area { get; private set; }

    public int RestrictMode { get; set; }
    /// <summary>
    /// Any nonzero RestrictMode counts as restricted, whatever its value.
    /// </summary>
    public bool InRestrictMode => RestrictMode != 0;

    // ── Party ───────────────────────────────────────────────────────────────────────────────
    public CreatureObject? Player
    {
        get => _player;
        set
        {
            // Assigning null only clears the field. The flag set on an earlier player is left as
            // it was.
            _player = value;
            if (value != null)
            {
                // Setting a creature as Player also marks it a party member, so the flag does not
                // have to be set separately.
                value.PartyMemberFlag = true;
            }
        }
    }

    /// The engine OBJECT_SELF for loose script invocations: the player's id, else the
    /// campaign's player record, or InvalidId when neither is available.
    public uint FirstPcId => Player?.Id ?? (LoadingFromSave ? Invalid : Campaign.PlayerRecordId ?? Invalid);

    public AreaWalkmesh? Walkmesh { get; set; }
    public PthFile? PathPoints { get; set; }

    public Func<long>? PlanningClock { get; set; }

    public Audio.AreaMusic? Music { get; set; }

    // ── Time ────────────────────────────────────────────────────────────────────────────────
    public double Time { get; internal set; }

    /// Campaign-clock seconds at world start.
    public double TimeOrigin { get; }

    /// `TimeOrigin + Time`.
    public double CampaignTime => TimeOrigin + Time;
    /// The script event currently executing.
    public EventContext CurrentEvent => _contexts.Count > 0 ? _contexts.Peek() : EventContext.None;

    /// Developer call trace to the log sink, off by default.
    public bool Trace
    {
        // Returns the stored flag only. Setting Functions.Tracer directly does not change what
        // this getter reports.
        get => _trace;
        set
        {
            _trace = value;
            // true installs a tracer that logs each call along with a description of its caller,
            // and false removes it by setting null.
            Functions.Tracer = value
                ? call => Log($"[trace]   {call} as {Describe(call.Caller)}")
                : null;
        }
    }

    public bool TraceFollowers { get; set; }

    public string? TraceMoveTag { get; set; }

    /// The per-frame party movement.
    public PartyFollowing Following => _following ??= new PartyFollowing(this);

    /// <summary>
    /// This and the other helper properties below are created on first access through ??= and given
    /// this world. The same instance is then returned for the life of the world.
    /// </summary>
    public DeflectReactions DeflectReactions => _deflectReactions ??= new DeflectReactions(this);

    public CompanionArchetypes Archetypes => _archetypes ??= new CompanionArchetypes(this);

    public IdleLeaderFacing IdleLeaderFacing => _idleLeaderFacing ??= new IdleLeaderFacing(this);

    public MedicalItemPick MedicalPick => _medicalPick ??= new MedicalItemPick(this);

    public CombatStallWatch Stalls => _stalls ??= new CombatStallWatch(this);

    public EscortFollowing Escorts => _escorts ??= new EscortFollowing(this);

    public ScriptCamera ScriptCamera => _scriptCamera ??= new ScriptCamera(this);

    public StarMapLessons StarMapLessons => _starMapLessons ??= new StarMapLessons(this);

    public AlignmentPowerGrant AlignmentPowerGrant => _alignmentPowerGrant ??= new AlignmentPowerGrant(this);

    public TslPartyStyles PartyStyles => _partyStyles ??= new TslPartyStyles(this);

    public FreeLookView FreeLook => _freeLook ??= new FreeLookView(this);

    /// <summary>
    /// Like the helpers above, the landing helper is constructed only when first read.
    /// </summary>
    public ForceJumpLanding JumpLandings => _jumpLandings ??= new ForceJumpLanding(this);
}
