/*
 * Holds the world's shared state and the constructor that builds it. Most private fields are
 * reusable lists, queues and caches, keyed by object id, table row or case-insensitive resource
 * name. The constructor takes the game data, random source, log sink and campaign, and starts
 * world time at the campaign clock. It then builds the script function registry by passing it
 * through a chain of registration calls, hooks rewards and time-of-day changes, and creates the
 * module object. Character ids are counted downward, and the helper subsystems are created the
 * first time they are used.
 */
using System.Diagnostics;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using static System.StringComparer;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Starts as AreaFog.None, so an area has no fog until something assigns a value.
    /// </summary>
    public Pelbenia.Core.Lighting.AreaFog Fog { get; set; } = Pelbenia.Core.Lighting.AreaFog.None;
    private readonly List<(GameObject, bool)> _subareaDiff = new();
    private readonly List<Action> _postedEvents = new();
    private readonly List<Action> _runningPostedEvents = new();
    private readonly List<Action> _subareaPosts = new();
    private readonly List<DoorObject> _doorBuffer = new();
    private readonly List<GameObject> _subareaInside = new();
    private readonly List<GameObject> _subareaOld = new();
    private readonly List<GameObject> _subareaCrossed = new();
    private readonly List<(GameObject, Vector3, float)> _exitBuffer = new();
    private readonly Queue<CreatureObject> _pendingSpawns = new();
    private readonly HashSet<CreatureObject> _spawnPending = new();
    private readonly Queue<CreatureObject> _pendingFirstHeartbeats = new();
    private readonly List<PlaceableObject> _animationSends = new();
    /// <summary>
    /// Uses the statically imported OrdinalIgnoreCase comparer, so model names that differ only in
    /// letter case map to the same entry. The other string-keyed caches below do the same.
    /// </summary>
    private readonly Dictionary<string, Pelbenia.Core.Formats.Mdl.MdlModel> _animationModels = new(OrdinalIgnoreCase);
    public IReadOnlyList<string> RoomNames { get; set; } = Array.Empty<string>();
    private readonly Dictionary<string, Pelbenia.Core.Animation.RoomLayers> _roomLayers = new(OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<string>> _keptRoomLoops = new(OrdinalIgnoreCase);
    public MapScreenState MapScreen { get; } = new MapScreenState();
    private readonly Dictionary<string, Pelbenia.Core.Formats.Audio.SoundFile> _soundFiles = new(OrdinalIgnoreCase);
    private readonly Dictionary<string, Pelbenia.Core.Formats.Audio.SoundFile> _sampleFiles = new(OrdinalIgnoreCase);
    private readonly Dictionary<string, Pelbenia.Core.Formats.Audio.SoundFile> _voiceFiles = new(OrdinalIgnoreCase);
    private readonly Dictionary<uint, List<GameObject>> _persistentScanLists = new();
    private readonly Dictionary<uint, int> _persistentCursors = new();
    private readonly List<TriggerObject> _traps = new();
    public SightingScan Sighting { get; } = new SightingScan();
    private readonly Dictionary<int, CreatureObject> _spawnedNpcs = new();
    public string ModuleName { get; set; } = "";
    private readonly List<(CreatureObject, float, int)> _nearestEnemyScratch = new();
    private readonly List<Effect> _temporaryHpScratch = new();
    private readonly List<CreatureObject> _downScratch = new();
    internal bool ExchangeClipsCutAtDeath { get; set; } = true;
    private readonly Dictionary<string, bool> _stationaryClips = new(OrdinalIgnoreCase);
    /// <summary>
    /// Starts at negative infinity, so it lies before every possible Time value from the start.
    /// </summary>
    private double _deadTargetTimerEnds = double.NegativeInfinity;
    private List<CreatureObject> _pendingGrunts = new();
    private readonly List<UnsentSwing> _unsentSwings = new();
    /// <summary>
    /// -1 is not a valid list index, so no entry of _unsentSwings is selected at first.
    /// </summary>
    private int _startingSwing = -1;
    private List<CreatureObject> _playingGrunts = new();
    private readonly List<CreatureObject> _signalScratch = new();
    private readonly Dictionary<int, int> _visualEffectRows = new();
    private readonly Dictionary<int, SsfFile> _soundSets = new();
    public CorpseRing CorpseRing { get; } = new CorpseRing();
    /// <summary>
    /// Defaults to Environment.TickCount64, which counts milliseconds of real time. The property is
    /// settable, so another clock source can be plugged in.
    /// </summary>
    public Func<long> RealClockMs { get; set; } = () => Environment.TickCount64;
    public bool Subtitles { get; set; } = true;
    private readonly List<CreatureObject> _dialogueJumpBuffer = new();
    private readonly Dictionary<string, Pelbenia.Core.Formats.Dialog.DialogFile> _dialogs = new(OrdinalIgnoreCase);
    private readonly Dictionary<string, WeaponNodes> _weaponScenes = new(OrdinalIgnoreCase);
    public Pelbenia.Core.Movies.MovieQueue Movies { get; set; } = Pelbenia.Core.Movies.MovieQueue.None();
    public SkipThrottleOverride SkipThrottleOverride { get; set; } = new SkipThrottleOverride();
    public int VideoEffectRow { get; private set; } = -2;
    /// <summary>
    /// The constructor replaces this initial 1 with Campaign.NextEffectId, so effect ids continue
    /// from the campaign's counter.
    /// </summary>
    private long _nextEffectId = 1L;
    private bool _restoringPointsIncluded = true;
    private readonly List<GameObject> _effectsScratch = new();
    private readonly List<CreatureObject> _forcedBlockers = new();
    public IReadOnlyDictionary<string, int> RoomForceRatings { get; set; } = new Dictionary<string, int>();
    private readonly System.Collections.Generic.HashSet<uint> _invisibleCreatures = new();
    private readonly List<PendingDestroy> _destroys = new();
    private readonly List<PendingDestroy> _dueDestroys = new();
    private readonly List<CastVisualBlock> _castVisualBlocks = new();
    /// <summary>
    /// Maps every live object by id. Objects wraps this dictionary, and ForceCharacterId checks it
    /// for ids already in use.
    /// </summary>
    private readonly Dictionary<uint, GameObject> _objects = new();
    private readonly GameObject[] _getCache = new GameObject[64];
    private readonly Dictionary<string, List<GameObject>> _byTag = new(OrdinalIgnoreCase);
    private readonly Dictionary<string, NcsProgram> _programs = new(OrdinalIgnoreCase);
    /// <summary>
    /// Shares its tuple shape with _dueDelayed, so entries can be moved between the two lists
    /// without conversion.
    /// </summary>
    private readonly List<(double, ScriptClosure, uint, long)> _delayed = new();
    private readonly List<(double, Action)> _timers = new();
    private readonly Queue<Action> _deferred = new();
    /// <summary>
    /// CurrentEvent reads the top of this stack and returns EventContext.None when the stack is
    /// empty.
    /// </summary>
    private readonly Stack<EventContext> _contexts = new();
    /// <summary>
    /// Uses ordinal comparison, so LogOnce suppresses a message only if its text matches exactly,
    /// including letter case.
    /// </summary>
    private readonly HashSet<string> _loggedOnce = new(Ordinal);
    private uint _nextId = 256u;
    private readonly Dictionary<uint, double> _nextHeartbeat = new();
    private readonly Dictionary<uint, double> _heartbeatInterval = new();
    private readonly ScriptRunBudget _scriptBudget = new ScriptRunBudget();
    /// <summary>
    /// Starts at FirstCharacterId, the top of the character id range. ForceCharacterId moves it
    /// downward.
    /// </summary>
    private uint _nextCharacterId = FirstCharacterId;
    /// <summary>
    /// This queue is passed to RegisterBasics in the constructor, which makes it visible to the
    /// basic script functions.
    /// </summary>
    public Queue<int> ForcedRolls { get; } = new Queue<int>();
    public IReadOnlyDictionary<int, GitCamera> StaticCameras { get; set; } = new Dictionary<int, GitCamera>();
    public AreaWeather Weather { get; internal set; } = new AreaWeather();
    /// <summary>
    /// Negative infinity places this value before any world time, like _deadTargetTimerEnds.
    /// </summary>
    private double _fadeEnd = double.NegativeInfinity;
    public ModuleClock ModuleClock { get; } = new ModuleClock();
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
    private readonly Dictionary<int, (int, float)?> _visualRumble = new();
    private readonly Dictionary<int, (int, float)?> _footstepRumble = new();
    private readonly Dictionary<int, bool> _speedBlurRows = new();
    private int _forceSpeedDriveAppearance = -1;
    private readonly Dictionary<(int, float), DriveParameters> _drives = new();
    private readonly List<CreatureObject> _pausedEquipBuffer = new();
    private readonly List<CreatureObject> _handClipCreatures = new();
    private readonly List<CreatureObject> _handClipDeferred = new();
    private readonly List<CreatureObject> _keptHandCreatures = new();
    public float SpeedBlurRatio { get; set; } = 0.75f;
    private readonly List<CreatureObject> _clearedLoops = new();
    private readonly Dictionary<int, (string, float)?> _rollingSounds = new();
    private readonly Dictionary<uint, (CreatureObject, int, RollSpeed)> _rollStates = new();
    private readonly List<uint> _rollGone = new();
    private readonly Dictionary<int, string[]> _footstepColumns = new();
    private readonly List<TriggerObject> _bumpMines = new();
    private readonly List<CreatureObject> _noBumpBlockers = new();
    private readonly Dictionary<int, CreatureObject> _partyCreatures = new();
    private readonly Dictionary<int, CreatureObject> _npcObjects = new();
    private readonly List<CreatureObject> _partyScratch = new();
    private readonly List<CreatureObject> _partyRotated = new();
    private readonly Dictionary<int, CreatureObject> _pupObjects = new();
    public int PauseReason { get; private set; } = 1508;
    public AutoPauseOptions AutoPause { get; set; } = new AutoPauseOptions();
    public AutoPauseOverrides AutoPauseOverrides { get; set; } = new AutoPauseOverrides();
    private readonly List<PendingEffectEvent> _effectEvents = new();
    private readonly List<PendingSpellImpact> _spellImpacts = new();
    private readonly List<PlaceableObject> _pendingBodyBags = new();
    private readonly List<(double, string)> _pendingHits = new();
    internal Ability?[] SkillKeyAbilities { get; } = new Ability?[8];
    public System.Random PerceptionRandom { get; set; } = new System.Random();
    private readonly Dictionary<(uint, uint, bool), int> _tracedChecks = new();
    private readonly List<CreatureObject> _clientObjectBuffer = new();
    private readonly Dictionary<(uint, uint), WallCacheEntry> _wallCache = new();
    private readonly Dictionary<uint, (double, uint, bool)> _candidateSpots = new();
    private readonly Queue<(CreatureObject, EventContext)> _perceptionNotices = new();
    private readonly List<CreatureObject> _perceptionParty = new();
    private readonly List<CreatureObject> _switchSweepBuffer = new();
    private readonly List<CreatureObject> _switchSweepParty = new();
    private readonly Dictionary<(uint, uint), SightCacheEntry> _sightCache = new();
    private readonly Dictionary<int, (float, float)> _perceptionRanges = new();
    private readonly Dictionary<int, int> _perceptionDistances = new();
    private readonly List<(int, GameObject, int, SoundBlockerKind)> _soundObstacles = new();
    private long _soundObstaclesVersion = -1L;
    public bool FrameBufferEffects { get; private set; } = true;
    public Autosave Autosave { get; set; } = new Autosave(null);
    public List<string> RestoreReport { get; } = new List<string>();
    internal List<(CreatureObject, uint, uint)> PendingRoundLinks { get; } = new();
    private readonly Dictionary<uint, int> _privateFactions = new();
    private int _nextPrivateFaction = -1;
    /// <summary>
    /// Starts at 0x7F000000, the same value FirstPcId returns when no player is known and the value
    /// given to the module object's AreaId.
    /// </summary>
    public uint LastPlayerDied { get; private set; } = 0x7F000000u;
    private float _screenFadeLength = -1f;
    public List<string> FeedbackLog { get; } = new List<string>();
    public MessageLog Messages { get; set; } = new MessageLog();
    public InventoryScreenState InventoryScreen { get; } = new InventoryScreenState();
    public StatusSummaryBlock StatusSummary { get; set; } = new StatusSummaryBlock();
    public TslUpgradeScreenState TslUpgradeScreen { get; } = new TslUpgradeScreenState();
    public bool TutorialPopups { get; set; } = true;
    private double _attackOrderEnds = double.NegativeInfinity;
    public StealthXP StealthXP { get; } = new StealthXP();
    public UpgradeScreenState UpgradeScreen { get; } = new UpgradeScreenState();
    private readonly List<RuleFrame> _ruleFrames = new();
    private readonly List<ScriptRunBudget> _hookBudgets = new();
    private readonly Queue<Action> _ruleHeld = new();
    private readonly HashSet<string> _loggedInstructionLimits = new(Ordinal);
    private readonly List<ScriptVirtualMachine> _vms = new();
    /// <summary>
    /// Compares keys by reference, so two distinct NcsProgram instances get separate entries even
    /// if they would otherwise compare equal.
    /// </summary>
    private readonly Dictionary<NcsProgram, int> _commonerLoopAt = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<uint, (List<GameObject>, int)> _shapeIterators = new();

    public GameWorld(GameData data, EngineFunctionTable functions, System.Random random,
        Action<string> log, Campaign campaign = null)
    {
        Data = data;
        FunctionTable = functions;
        // The active run budget starts as the world's own _scriptBudget instance.
        _runBudget = _scriptBudget;
        Random = random;
        LogSink = log;
        Faults = new FrameFaults(log);
        // With no campaign passed in, a fresh one is built from the same game data.
        Campaign = campaign ?? new Campaign(data);
        // World Time counts from zero in this session. CampaignTime adds this origin back, so
        // campaign time keeps going across sessions.
        TimeOrigin = Campaign.Clock;
        _nextEffectId = Campaign.NextEffectId;

        // Script messages reach the same log sink as engine messages, marked with a "[script] "
        // prefix.
        var registry = BasicFunctions.RegisterBasics(new EngineFunctionRegistry(), random,
            message => log("[script] " + message), ForcedRolls);
        // Each registration call receives the registry returned by the one before it and returns
        // it again. The order of these lines is therefore the order in which function groups are
        // added.
        registry = WorldFunctions.RegisterWorld(registry, this);
        registry = CombatFunctions.RegisterCombat(registry, this);
        registry = SpellFunctions.RegisterSpells(registry, this);
        registry = EffectFunctions.RegisterEffects(registry, this);
        registry = SoundObjectFunctions.RegisterSoundObjects(registry, this);
        registry = TutorialFunctions.RegisterTutorials(registry, this);
        registry = ScriptMessageBoxFunctions.RegisterMessageBox(registry, this);
        registry = DatapadFunctions.RegisterDatapads(registry, this);
        registry = StealthFunctions.RegisterStealth(registry, this);
        registry = TrapFunctions.RegisterTraps(registry, this);
        registry = EncounterFunctions.RegisterEncounters(registry, this);
        registry = PelbeniaFunctions.RegisterPelbenia(registry, this);
        registry = MovieFunctions.RegisterMovies(registry, this);
        registry = CreditsFunctions.RegisterCredits(registry, this);
        registry = StoreFunctions.RegisterStores(registry, this);
        registry = GalaxyMapFunctions.RegisterGalaxyMap(registry, this);
        registry = UpgradeFunctions.RegisterUpgrades(registry, this);
        registry = PazaakFunctions.RegisterPazaak(registry, this);
        registry = ForfeitFunctions.RegisterForfeit(registry, this);
        registry = ForcePowers.RegisterForcePowers(registry, this);
        registry = Forms.RegisterForms(registry, this);
        registry = DoorActionFunctions.RegisterDoorActions(registry, this);
        registry = AiFunctions.RegisterAi(registry, this);
        registry = RulesFunctions.RegisterRules(registry, this);
        registry = MiniGameFunctions.RegisterMiniGame(registry, this);
        // The last call's result becomes Functions. The Trace setter writes Functions.Tracer, so
        // Functions must exist before Trace is set.
        Functions = EndgameFunctions.RegisterEndgame(registry, this);

        // Runs only after Functions has been assigned, so every function group is registered by
        // then.
        WireRewardHooks();
        // From here on, every time-of-day change on ModuleClock calls OnTimeOfDayChanged.
        ModuleClock.StateChanged += OnTimeOfDayChanged;
        // ForcedId is set to zero just before the module object is created.
        ForcedId = 0u;
        // The module object has an empty tag and AreaId 0x7F000000, and Module keeps a reference
        // to it for the world's lifetime.
        Module = Add<GameObject>(id => new GameObject(id, ObjectKind.Module, "") { AreaId = 0x7F000000u });
    }

    /// <summary>
    /// Both ends of the range count. An id equal to LowestCharacterId or to FirstCharacterId is a
    /// character id.
    /// </summary>
    public static bool IsCharacterId(uint id) => id >= LowestCharacterId && id <= FirstCharacterId;

    public uint NextCharacterId => _nextCharacterId;

    /// <summary>
    /// Sets the counter directly without checking it against _objects. ForceCharacterId does that
    /// check when the next id is chosen.
    /// </summary>
    internal void RestoreNextCharacterId(uint next) => _nextCharacterId = next;

    /// <summary>
    /// Walks down from the current counter past ids already in _objects and stores the first free
    /// one in ForcedId. For example, if the counter is N and both N and N-1 are taken, ForcedId
    /// becomes N-2. The loop stops at LowestCharacterId whether or not that id is taken. The
    /// counter stays on the chosen id, so calling again before that id is used gives the same id.
    /// </summary>
    internal void ForceCharacterId()
    {
        while (_nextCharacterId > LowestCharacterId && _objects.ContainsKey(_nextCharacterId))
            _nextCharacterId--;
        ForcedId = _nextCharacterId;
    }

    public GameData Data { get; }
    public bool IsTsl => Data.IsTsl;
    public EngineFunctionTable FunctionTable { get; }
    public EngineFunctionRegistry Functions { get; }
    public System.Random Random { get; }
    public FactionMatrix FactionMatrix => Campaign.FactionMatrix;
    public Campaign Campaign { get; }
    public GlobalVariables Globals => Campaign.Globals;
    public (Vector3, Vector3)? SunLightOverride { get; set; }
    private Action<string> LogSink { get; }
    public GameObject Module { get; }
    public GameObject Area { get; private set; }
    public int RestrictMode { get; set; }
    public bool InRestrictMode => RestrictMode != 0;

    /// <summary>
    /// Assigning a non-null creature also sets its PartyMemberFlag. Assigning null clears the
    /// player but leaves the old creature's flag as it was.
    /// </summary>
    public CreatureObject Player
    {
        get => _player;
        set
        {
            _player = value;
            if (value != null) value.PartyMemberFlag = true;
        }
    }

    /// <summary>
    /// Resolves in order: the live player's id first, then the campaign's player record id (only
    /// when not loading from a save), and finally 0x7F000000.
    /// </summary>
    public uint FirstPcId
    {
        get
        {
            if (_player != null) return _player.Id;
            if (!LoadingFromSave && Campaign.PlayerRecordId is { } recordId) return recordId;
            return 0x7F000000u;
        }
    }

    public Pelbenia.Core.Formats.Walkmesh.AreaWalkmesh Walkmesh { get; set; }
    public Pelbenia.Core.Formats.Walkmesh.PthFile PathPoints { get; set; }
    public Func<long> PlanningClock { get; set; }
    public AreaMusic Music { get; set; }
    public double Time { get; internal set; }
    public double TimeOrigin { get; }
    public double CampaignTime => TimeOrigin + Time;

    /// <summary>
    /// Reads the innermost event on the context stack without removing it.
    /// </summary>
    public EventContext CurrentEvent => _contexts.Count > 0 ? _contexts.Peek() : EventContext.None;

    /// <summary>
    /// Turning trace on installs a tracer that logs each engine call together with a description of
    /// its caller. Turning it off sets the tracer back to null.
    /// </summary>
    public bool Trace
    {
        get => _trace;
        set
        {
            _trace = value;
            Functions.Tracer = value
                ? (EngineCall call) => Log($"[trace]   {call} as {Describe(call.Caller)}")
                : null;
        }
    }

    public bool TraceFollowers { get; set; }
    public string TraceMoveTag { get; set; }

    /// <summary>
    /// These helpers are created on first access with this world passed in, and the same instance
    /// is returned on every later access.
    /// </summary>
    public PartyFollowing Following => _following ??= new PartyFollowing(this);
    public CombatStallWatch Stalls => _stalls ??= new CombatStallWatch(this);
    public EscortFollowing Escorts => _escorts ??= new EscortFollowing(this);
    public StarMapLessons StarMapLessons => _starMapLessons ??= new StarMapLessons(this);
    public AlignmentPowerGrant AlignmentPowerGrant => _alignmentPowerGrant ??= new AlignmentPowerGrant(this);
    public TslPartyStyles PartyStyles => _partyStyles ??= new TslPartyStyles(this);
    public FreeLookView FreeLook => _freeLook ??= new FreeLookView(this);
    public ForceJumpLanding JumpLandings => _jumpLandings ??= new ForceJumpLanding(this);
    public KnockdownEffect Knockdowns => _knockdowns ??= new KnockdownEffect(this);
    public HasteSlowEffect HasteSlow => _hasteSlow ??= new HasteSlowEffect(this);
    public StateScripts StateScripts => _stateScripts ??= new StateScripts(this);
    public ConversationHost Conversations => _conversations ??= new ConversationHost(this);

    /// <summary>
    /// Each read builds a new LiveObjects wrapper around the live id dictionary.
    /// </summary>
    public LiveObjects Objects => new LiveObjects(_objects);
    internal int ObjectsAdded { get; private set; }
    public bool LoadingFromSave { get; set; }

    public void Log(string message) => LogSink(message);

    public FrameFaults Faults { get; }

    /// <summary>
    /// HashSet.Add returns false for text already logged, so each distinct message reaches the sink
    /// only once per world. The set keeps every message for the life of the world.
    /// </summary>
    public void LogOnce(string message)
    {
        if (_loggedOnce.Add(message)) LogSink(message);
    }
}
