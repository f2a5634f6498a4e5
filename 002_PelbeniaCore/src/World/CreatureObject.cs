/*
 * Holds one creature's game state (abilities, feats, hit and force points, combat bookkeeping,
 * perception, inventory and equipment) together with the state that decides which animation and
 * movement it shows. Clip requests go through PlayAnimation, which may first play one or two pose
 * transition clips through a timer and EndLeadIn before the requested loop; Apply is the one place
 * that starts a clip, and each start bumps AnimationSerial. Several flags (cleared loop, script
 * animation, draw ending, clip attack) store the AnimationSerial current when they were set, so
 * they stop matching once any later clip starts. Render-side values live on the shared
 * Presentation object, and the Motion setter, SetMotion and SetPathMotion rewrite its path fields
 * together. ShownMotion then turns those fields into the motion actually displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

public sealed partial class CreatureObject : GameObject
{
    /// <summary>
    /// Backing field for MovementFactor; the setter keeps it within 0.125 to 1.5, and the
    /// constructor writes 1 directly.
    /// </summary>
    private float _movementFactor;
    /// <summary>
    /// Snapshot taken by RecordClearedLoop: the AnimationSerial then current (-1 when none), plus
    /// the position and facing that MovedSinceClearedLoop compares against.
    /// </summary>
    private int _clearedLoopSerial;
    private Vector3 _clearedLoopPosition;
    private float _clearedLoopFacing;
    /// <summary>
    /// AnimationSerial recorded by RecordScriptAnimation; -1 means no script clip has been marked.
    /// </summary>
    private int _scriptAnimationSerial;
    private string? _animation;
    /// <summary>
    /// Items equipped while hand items were hidden; created lazily and cleared whenever a new hide
    /// begins.
    /// </summary>
    private List<ItemObject>? _equippedSinceHide;
    /// <summary>
    /// Set while the current clip is one the world reports as hiding equipped items; changed only
    /// in AnimationStartsForItems and ShowHandItemsAfterConversation.
    /// </summary>
    private bool _animationHidesHands;

    internal const int ServerAnimationOther = -1;
    /// <summary>
    /// Lead-in state: the loop request waiting behind the transition clips, an optional second
    /// transition clip, the loop id before the request, and whether the target loop is a knockdown
    /// loop.
    /// </summary>
    private LoopRequest? _leadIn;
    private string? _leadInThen;
    private bool _leadInKnockdown;
    /// <summary>
    /// Incremented by each new request and each cut, so a pending EndLeadIn timer that captured an
    /// older value does nothing.
    /// </summary>
    private int _leadInToken;
    private int? _leadInFrom;
    /// <summary>
    /// The loop id now asked for, plus its value at the start of the current world time (see the
    /// LoopAnimationId setter); the time starts as NaN.
    /// </summary>
    private int? _loopAnimationId;
    private int? _loopAtFrameStart;
    private double _loopFrameTime;
    /// <summary>
    /// Length in seconds that ReactionPlayedOut measures against; SetClip clears it on every new
    /// clip.
    /// </summary>
    private float? _reactionClipSeconds;
    /// <summary>
    /// One-entry cache for AnimationIsDialog, keyed by animation id only.
    /// </summary>
    private int? _dialogTestedId;
    private bool _dialogTested;
    private bool _inCombat;
    /// <summary>
    /// AnimationSerial at SetClipAttack; -1 until an attack is recorded.
    /// </summary>
    private int _clipAttackSerial;
    private CreatureObject? _reactionAttacker;
    private CreatureMotion _motion;

    /// <summary>
    /// Compared against a squared distance in ResumesStoppedRequest, so two destinations closer
    /// than 0.1 units count as the same request.
    /// </summary>
    internal const float SameRequestDestination = 0.01f;
    /// <summary>
    /// Starts most "none" ids at -1 and most unset times at NaN, gives every ability a base of 10,
    /// and seeds Perception with an entry for the creature's own id.
    /// </summary>
    public CreatureObject(uint id, string tag) : base(id, ObjectKind.Creature, tag)
    {
        EncounterId = GameWorld.Invalid;
        TextureVariation = 1;
        // Six entries, one per ability, indexed by the Ability value in EffectiveAbility.
        Abilities = [10, 10, 10, 10, 10, 10];
        AbilityEffects = new int[6];
        CombatScriptTimerMs = 3000f;
        Presentation = new CreaturePresentation();
        Skills = new int[8];
        Feats = new HashSet<int>();
        BonusFeats = [];
        PropertyItems = new Dictionary<int, ItemObject>();
        GoodEvil = 50;
        BaseAlignment = -1;
        HealTarget = GameWorld.Invalid;
        BlindSpot = 120f;
        AssignedPup = -1;
        FuryDamageBonus = -1;
        AutobalancePending = true;
        LevelHistory = [];
        KnownPowers = new Dictionary<int, List<int>>();
        SpecialAbilities = [];
        PortraitId = -1;
        DuplicatingHead = 255;
        WalkRate = 1.7f;
        RunRate = 5.4f;
        _movementFactor = 1f;
        SpeedFactor = 1f;
        Size = CollisionSize.Default;
        _clearedLoopSerial = -1;
        _scriptAnimationSerial = -1;
        // NaN marks "no deflection pending"; the other NaN times below follow the same convention.
        DeflectionArrivesAt = double.NaN;
        // Same value as RememberedLoopId, and one of the two values ServerAtIdle accepts, so a new
        // creature counts as idle on the server side.
        ServerAnimation = 10000;
        DrawEndingSerial = -1;
        QueuedOneShots = new Queue<QueuedOneShot>();
        RememberedLoopId = 10000;
        AnimationLoops = true;
        _loopFrameTime = double.NaN;
        AnimationRate = 1f;
        IdleState = new IdleAnimationState();
        Destroyable = true;
        BodyBag = GameWorld.Invalid;
        ToldToClient = true;
        Reorienting = true;
        StealthWalkRate = 2f;
        ScheduledAttacks = [];
        Round = new CombatRound();
        AttackVariant = -1;
        _clipAttackSerial = -1;
        ImpactSlots = new ImpactSlots();
        FinishedUseAt = double.NaN;
        SpellClassSlot = -1;
        CurrentAttackAction = -1;
        LastAttackAction = -1;
        CurrentForcePower = -1;
        LastForcePowerUsed = -1;
        WasForcePowerSuccessful = -1;
        SaberThrowSpeed = 37f;
        MovementRate = 7;
        Classes = [];
        PerceptionRow = 11;
        // The creature's own id is entered up front, so lookups on itself find an entry.
        Perception = new Dictionary<uint, PerceptionState>
        {
            [id] = new(true, true, false)
        };
        ListenPatterns = new Dictionary<int, string>();
        Inventory = [];
        Equipment = new Dictionary<int, ItemObject>();
        ForcedSpeed = 25f;
        Subareas = [];
        PerceptionRerollTime = double.NegativeInfinity;
    }

    public bool IsPC { get; set; }

    public (string First, string Last)? NameParts { get; set; }

    public int TextureVariation { get; init; }
    public int Gender { get; set; }
    public int[] Abilities { get; }
    public int[] AbilityEffects { get; }

    /// <summary>Abilities and ability effects are stored separately and summed per read,
    /// every read clamped to at least 3.</summary>
    public int EffectiveAbility(Ability ability) =>
        Math.Max(3, Abilities[(int)ability] + AbilityEffects[(int)ability]);
    public int? DisguisedFrom { get; set; }

    public int HighestState { get; set; }

    public int HeldPoseState { get; set; }

    public bool AssuredDeflection { get; set; }

    public bool AssuredDeflectionReverse { get; set; }

    public ForcedAttackRoll? ForcedAttackRoll { get; set; }

    public bool Poisoned { get; set; }
    public long PoisonEffectId { get; set; }

    public float ItemUseTimerMs { get; set; }

    public float CombatScriptTimerMs { get; set; }

    internal JoinApproach? JoinApproach { get; set; }

    internal PartyHealChase? PartyHealChase { get; set; }

    internal double? PartyHealOrderedAt { get; set; }

    internal bool CombatScriptTimerReset { get; set; }
    public CreaturePresentation Presentation { get; }

    public List<int> EffectIcons => Presentation.EffectIcons;

    public int EffectIconsVersion { get => Presentation.EffectIconsVersion; set => Presentation.EffectIconsVersion = value; }
    /// <summary>
    /// Starts with the low 16 bits set and ANDs in the first int of every AI restriction effect, so
    /// each such effect can only clear bits; a dead creature gets 0. Example: one effect with
    /// 0xFFFD clears bit 2, and CanMove becomes false.
    /// </summary>
    public int AiMask
    {
        get
        {
            if (DeathApplied) return 0;
            var mask = 0xFFFF;
            foreach (var effect in Effects)
            {
                if (effect.Type != EffectTypes.AiRestriction) continue;
                mask &= effect.Ints[0];
            }

            return mask;
        }
    }
    public bool CanMove => (AiMask & 2) != 0;

    public int[] Skills { get; }
    public HashSet<int> Feats { get; }
    public List<int> BonusFeats { get; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the patcher's credentials are asked only when neither
    /// feat set holds the feat, and only if a world, patcher and credentials object all exist.
    /// </summary>
    public bool HasFeat(int feat) =>
        Feats.Contains(feat) || BonusFeats.Contains(feat) ||
        World?.Data.Resources.Patcher?.FeatCredentials is { } credentials &&
        credentials.Grants(this, feat);

    /// <summary>
    /// A new wrapper over this creature on every read.
    /// </summary>
    public CreatureFeats AllFeats => new(this);
    public Dictionary<int, ItemObject> PropertyItems { get; }
    public int GoodEvil { get; set; }
    public int BaseAlignment { get; set; }
    public int SoundSet { get; set; }
    public int SkillPoints { get; set; }
    public ushort AiStyle { get; set; }

    public int TslMeleeCounter { get; set; }
    public uint HealTarget { get; set; }
    public int NaturalArmor { get; set; }
    public (int Fortitude, int Reflex, int Will) SaveBonuses { get; set; }
    public int CurrentForcePoints { get; set; }
    public int MaxForcePoints { get; set; }
    public int TemporaryForcePoints { get; set; }
    public int ForcePointsWithTemporary => CurrentForcePoints + TemporaryForcePoints;
    public float ChallengeRating { get; set; }
    public int MultiplierSet { get; set; }
    public int PCLevelAtSpawn { get; set; }
    public int? PlayerCreated { get; set; }
    public int CurrentForm { get; set; }
    public float BlindSpot { get; set; }
    public bool ForceAlwaysUpdate { get; set; }
    public bool WillNotRender { get; set; }
    public bool Confused { get; set; }

    /// <summary>Enclosing encounter object id, or the sentinel when created standalone.</summary>
    public uint EncounterId { get; set; }
    public bool EncounterToldGone { get; set; }
    internal double TrapDetectionTime { get; set; }
    internal CombatTrail? CombatTrail { get; set; }
    public int AssignedPup { get; set; }
    public bool IsPuppet { get; set; }
    public int FuryDamageBonus { get; set; }
    public int FuryLevel { get; set; }
    public bool AutobalancePending { get; set; }
    public int BaseHitPoints { get; set; }
    public int BaseForcePoints { get; set; }
    public int BonusForcePoints { get; set; }
    public List<LevelRecord> LevelHistory { get; }
    public Dictionary<int, List<int>> KnownPowers { get; }

    /// <summary>
    /// Flattens the power lists of every key and drops duplicates; the query is lazy, so each
    /// enumeration reads KnownPowers as it is at that moment.
    /// </summary>
    public IEnumerable<int> AllKnownPowers => KnownPowers.Values.SelectMany(p => p).Distinct();
    public List<SpecialAbility> SpecialAbilities { get; }
    public int PortraitId { get; set; }
    public int CurrentHitPoints { get; set; }
    public int MaxHitPoints { get; set; }

    public int TemporaryHitPoints { get; set; }
    public int HitPointsWithTemporary => CurrentHitPoints + TemporaryHitPoints;
    public int Faction { get; set; }
    public int HitDice { get; set; }
    public int AppearanceType { get; set; }
    public bool UseBackupHead { get; set; }
    public int DuplicatingHead { get; set; }
    public float WalkRate { get; set; }
    public float RunRate { get; set; }
    public bool Immobile { get; set; }

    /// <summary>
    /// Out-of-range values are clamped, not rejected: setting 2 stores 1.5, and setting 0 stores
    /// 0.125.
    /// </summary>
    public float MovementFactor
    {
        get => _movementFactor;
        set => _movementFactor = Math.Clamp(value, 0.125f, 1.5f);
    }

    public float MovementFactorClamped => Math.Clamp(MovementFactor, 0.125f, 1.5f);
    public float SpeedFactor { get; set; }
    public float PathClipEase => Presentation.PathClipEase;

    public void ResetPathClipEase() => Presentation.PathClipEase = 0f;

    public bool RunShowsWalk => Presentation.RunShowsWalk;

    /// <summary>
    /// Chooses the run or walk speed, refreshes the run-shows-walk flag when running, and eases
    /// PathClipEase toward the step. frameSpeed has three cases: at or above 0.0001 it becomes the
    /// shown clip speed and resets the still timer; from 0 up to that it adds dt to the still
    /// timer; the default -1 leaves the still timer alone. In both lower cases an unset clip speed
    /// is seeded with speed times SpeedFactor. The unscaled speed is returned.
    /// </summary>
    public float UpdatePathClip(bool run, float remaining, float dt, float frameSpeed = -1f)
    {
        var speed = run ? EffectiveRunSpeed : EffectiveWalkSpeed;
        var p = Presentation;
        if (run) p.RunShowsWalk = PathClipRules.RunShowsWalk(speed, RunLoopDistance);
        p.PathClipEase = PathClipRules.EaseFactor(p.PathClipEase, speed, dt, remaining);
        if (frameSpeed >= 0.0001f)
        {
            p.PathClipSpeed = frameSpeed;
            p.PathStillSeconds = 0f;
        }
        else
        {
            if (frameSpeed >= 0f) p.PathStillSeconds += dt;
            if (p.PathClipSpeed <= 0f) p.PathClipSpeed = speed * SpeedFactor;
        }

        return speed;
    }

    public float PathClipSpeed => Presentation.PathClipSpeed;

    public bool PathRunShowsWalk(bool injured) =>
        PathClipRules.ShowsWalkAtSpeed(RunShowsWalk, injured, PathClipSpeed, EffectiveRunSpeed);

    /// <summary>
    /// The mod hook receives 2 for stealth walking and 0 for a plain walk, and EffectiveRunSpeed
    /// passes 1 for a run.
    /// </summary>
    public float EffectiveWalkSpeed => ModMovementSpeed.Apply(this, StealthMovement ? 2 : 0, EngineWalkSpeed);

    public float EngineWalkSpeed
    {
        get
        {
            // Stealth uses StealthWalkRate unscaled by MovementFactor. Results at or below 0.1
            // become 0: WalkRate 1.7 at the minimum factor 0.125 gives 0.2125 and is kept, while a
            // WalkRate of 0.5 gives 0.0625 and drops to 0.
            var speed = StealthMovement ? StealthWalkRate : WalkRate * MovementFactorClamped;
            return speed <= 0.1f ? 0f : speed;
        }
    }

    public float EffectiveRunSpeed => ModMovementSpeed.Apply(this, 1, EngineRunSpeed);
    /// <summary>
    /// Floors the run at 1: RunRate 5.4 times 0.125 is 0.675, which is raised to 1.
    /// </summary>
    public float EngineRunSpeed => MathF.Max(1f, RunRate * MovementFactorClamped);
    internal MovementSpeedCache? MovementSpeedCache { get; set; }
    internal int MovementStamp { get; set; }

    public float WalkLoopDistance { get; set; }

    public float RunLoopDistance { get; set; }

    public Game.HeadLookColumns HeadColumns { get => Presentation.HeadColumns; set => Presentation.HeadColumns = value; }
    public float HeadArc { get => Presentation.HeadArc; set => Presentation.HeadArc = value; }
    public bool GroundTilts { get => Presentation.GroundTilts; set => Presentation.GroundTilts = value; }
    public GameObject? HeadLookTarget { get => Presentation.HeadLookTarget; internal set => Presentation.HeadLookTarget = value; }
    public float HeadLookRange { get => Presentation.HeadLookRange; internal set => Presentation.HeadLookRange = value; }
    public int HeadLookSerial { get => Presentation.HeadLookSerial; internal set => Presentation.HeadLookSerial = value; }
    public bool PlayingCutsceneClip { get; set; }
    public int FacingSnapSerial => Presentation.FacingSnapSerial;

    /// <summary>An instant facing change that bumps the snap counter.</summary>
    public void SnapFacing(float facing)
    {
        Facing = facing;
        Presentation.FacingSnapSerial++;
    }
    public bool HasConversationStand { get; private set; }
    public Vector3 ConversationStandPosition { get; private set; }
    public float ConversationStandFacing { get; private set; }

    /// <summary>
    /// Paired with TakeConversationStand; a second save overwrites the first.
    /// </summary>
    public void SaveConversationStand()
    {
        HasConversationStand = true;
        ConversationStandPosition = Position;
        ConversationStandFacing = Facing;
    }

    /// <summary>The resume yields to anything that moved the creature since the save.</summary>
    public bool TakeConversationStand(out float facing)
    {
        // The out value is written before the flag check, so callers always get the last saved
        // facing, or 0 if nothing was ever saved.
        facing = ConversationStandFacing;
        if (!HasConversationStand) return false;
        // The saved stand is used up on this call whether or not the creature stayed put.
        HasConversationStand = false;
        // Exact Vector3 equality, so any change in position since the save returns false.
        return Position == ConversationStandPosition;
    }

    public int JumpSerial { get => Presentation.JumpSerial; internal set => Presentation.JumpSerial = value; }

    public int ScriptJumpSerial { get => Presentation.ScriptJumpSerial; internal set => Presentation.ScriptJumpSerial = value; }
    public int ShownJumpSerial => Presentation.ShownJumpSerial;

    /// <summary>
    /// Records the jump action with its landing spot and facing and bumps ShownJumpSerial, so
    /// readers of the serial can tell that a new jump was posted.
    /// </summary>
    internal void ShowJump(JumpAction jump, Vector3 spot, float facing)
    {
        var p = Presentation;
        p.ShownJump = jump;
        p.ShownJumpSpot = spot;
        p.ShownJumpFacing = facing;
        p.ShownJumpSerial++;
    }

    /// <summary>
    /// Reports the recorded landing only while that jump is still the first queued action and has
    /// not started (StartTime is NaN). Otherwise it drops the record and returns the current
    /// position and facing.
    /// </summary>
    public bool ShownJump(out Vector3 spot, out float facing)
    {
        var p = Presentation;
        if (p.ShownJump is { } jump && Actions.First?.Value == jump && double.IsNaN(jump.StartTime))
        {
            spot = p.ShownJumpSpot;
            facing = p.ShownJumpFacing;
            return true;
        }
        p.ShownJump = null;
        spot = Position;
        facing = Facing;
        return false;
    }

    public CollisionSize Size { get; set; }
    /// <summary>
    /// True only while no clip has been applied since RecordClearedLoop, because Apply bumps
    /// AnimationSerial.
    /// </summary>
    public bool ShowsClearedLoop => _clearedLoopSerial >= 0 && _clearedLoopSerial == AnimationSerial && Animation is not null;

    internal void RecordClearedLoop()
    {
        _clearedLoopSerial = AnimationSerial;
        _clearedLoopPosition = Position;
        _clearedLoopFacing = Facing;
    }

    public bool ShowsScriptSetAnimation => _scriptAnimationSerial >= 0 && _scriptAnimationSerial == AnimationSerial && Animation is not null;

    internal void RecordScriptAnimation() => _scriptAnimationSerial = AnimationSerial;

    internal void ForgetClearedLoop() => _clearedLoopSerial = -1;

    /// <summary>
    /// The position threshold is squared, so movement past 0.0001 units counts. The facing
    /// difference is wrapped by IEEERemainder into -π..π, so a full 2π turn counts as no turn. A
    /// pending shown jump also counts, and that call clears a stale jump record as a side effect.
    /// </summary>
    internal bool MovedSinceClearedLoop()
    {
        return Vector3.DistanceSquared(Position, _clearedLoopPosition) > 0.00000001f ||
               MathF.Abs(MathF.IEEERemainder(Facing - _clearedLoopFacing, MathF.PI * 2)) > 0.0001f ||
               ShownJump(out _, out _);
    }
    public float PersonalSpace => Size.PersonalSpace;
    public float CreaturePersonalSpace => Size.CreaturePersonalSpace;
    public GameObject? LastMoveTarget { get; set; }

    internal (GameObject Target, float Radius)? AttackApproachRadius { get; set; }

    internal int PartyStatusStrRef { get; set; }
    public bool DetourSide { get; set; }
    public (CreatureObject Creature, Vector3 Position)? LastBumped { get; set; }

    internal (DoorObject Door, System.Numerics.Vector3 Position)? WalkStoppedByDoor { get; set; }

    internal (long Tick, double StoppedAt, CreatureObject? Blocker)? LastApproachAbort { get; set; }

    internal EscortState? Escort { get; set; }
    public bool IgnoreCrePath { get; set; }
    public bool Hologram { get; set; }

    public CreatureObject? FoundEnemy { get; set; }
    /// <summary>
    /// Needs MaxHitPoints above 0, so a creature whose maximum was never set is never treated as
    /// dead, whatever its current points.
    /// </summary>
    public bool IsDead => CurrentHitPoints <= 0 && MaxHitPoints > 0;

    /// <summary>
    /// Assigning drops any lead-in without bumping the token; the pending timer then finds _leadIn
    /// null and stops. Unlike Apply, this does not bump AnimationSerial or restart
    /// AnimationStarted.
    /// </summary>
    public string? Animation
    {
        get => _animation;
        set
        {
            _leadIn = null;
            // Clearing the clip also clears the loop id, so the creature no longer counts as
            // holding any loop.
            if (value is null) LoopAnimationId = null;
            SetClip(value);
        }
    }

    /// <summary>
    /// Resets every per-clip parameter to its default before the caller sets the new values, then
    /// updates hand-item hiding for the new clip.
    /// </summary>
    private void SetClip(string? value)
    {
        _animation = value;
        AnimationOverlay = false;
        AnimationRate = 1f;
        AnimationDuration = null;
        Presentation.AnimationOverlayCut = null;
        AnimationId = null;
        _reactionClipSeconds = null;
        _reactionAttacker = null;
        AnimationStartsForItems(value);
    }

    public bool HandItemsHidden => _animationHidesHands || ConversationHidesHands;

    public bool HipItemsHidden => ConversationHidesHands;

    public double DeflectionArrivesAt { get; internal set; }

    public bool HeadItemHidden { get; internal set; }

    internal bool ConversationHidesHands { get; private set; }

    /// <summary>
    /// Starts a fresh record of items equipped during the hide.
    /// </summary>
    internal void HideHandsForConversation()
    {
        ConversationHidesHands = true;
        _equippedSinceHide?.Clear();
    }

    /// <summary>
    /// Items are tracked only while hands are hidden, each item at most once.
    /// </summary>
    internal void HandItemEquipped(ItemObject item)
    {
        if (!HandItemsHidden) return;
        _equippedSinceHide ??= new List<ItemObject>(2);
        if (!_equippedSinceHide.Contains(item)) _equippedSinceHide.Add(item);
    }

    public bool HandItemShownThroughHide(ItemObject item) =>
        _equippedSinceHide is { Count: > 0 } shown && shown.Contains(item);

    /// <summary>
    /// When the previous clip hid hands and the new one does not, hands are shown again only if no
    /// conversation is running; during a conversation they stay hidden until
    /// ShowHandItemsAfterConversation. A clip that hides sets the flag and forgets items equipped
    /// during the previous hide.
    /// </summary>
    private void AnimationStartsForItems(string? clip)
    {
        var hides = clip is not null && World?.ClipHidesEquippedItems(clip) == true;
        if (_animationHidesHands && !hides)
        {
            if (World?.Conversation is not { Ended: false })
            {
                _animationHidesHands = false;
                Presentation.HandItemsShownSerial++;
            }
        }

        if (hides)
        {
            _animationHidesHands = true;
            _equippedSinceHide?.Clear();
        }
    }

    /// <summary>
    /// Bumps HandItemsShownSerial only when a clip was still hiding hands, then clears both the
    /// flag and the record.
    /// </summary>
    internal void ShowHandItemsAfterConversation()
    {
        ConversationHidesHands = false;
        if (_animationHidesHands) Presentation.HandItemsShownSerial++;
        _animationHidesHands = false;
        _equippedSinceHide?.Clear();
    }

    public int HandItemsShownSerial => Presentation.HandItemsShownSerial;

    /// <summary>
    /// True when not Moving and ServerAnimation holds 10000 or 10001.
    /// </summary>
    internal bool ServerAtIdle => !Moving && ServerAnimation is 10000 or 10001;
    internal int ServerAnimation { get; set; }

    internal (string Clip, double Deadline)? QueuedFlinch
    {
        get => Presentation.QueuedFlinch;
        set => Presentation.QueuedFlinch = value;
    }

    internal Queue<(double At, int AnimId)> QueuedFlourishes => Presentation.QueuedFlourishes;

    internal int HandClipChanged { get; set; }
    internal ItemObject? HandClipRightBefore { get; set; }
    internal ItemObject? HandClipLeftBefore { get; set; }
    internal bool HandClipEligible { get; set; }
    internal bool HandClipFromPick { get; set; }
    internal bool HandClipInConversation { get; set; }

    internal ItemObject? KeptRight { get; set; }
    internal ItemObject? KeptLeft { get; set; }

    internal bool HandClipDeferred
    {
        get;
        set;
    }

    internal int DrawEndingSerial
    {
        get;
        set;
    }

    internal bool DrawEndingSwing
    {
        get;
        set;
    }

    /// <summary>
    /// DrawEndingSerial starts at -1, while AnimationSerial starts at 0 and only grows, so the
    /// check fails until a serial has been stored.
    /// </summary>
    public bool ShowsDrawEndingClip => DrawEndingSerial == AnimationSerial && Animation is not null;

    internal Queue<QueuedOneShot> QueuedOneShots { get; }

    internal int RememberedLoopId { get; set; }

    public int QueuedOneShotCount => QueuedOneShots.Count;
    public bool AnimationLoops { get; set; }
    public bool AnimationOverlay { get; private set; }

    public string? SideOverlay => Presentation.SideOverlay;

    public int SideOverlaySerial => Presentation.SideOverlaySerial;

    public bool SideOverlayWhileScripted => Presentation.SideOverlayWhileScripted;

    /// <summary>
    /// Overwrites any current side overlay and bumps the serial, so replaying the same clip is
    /// still seen as a new event.
    /// </summary>
    public void PlaySideOverlay(string clip, bool whileScripted = false)
    {
        var p = Presentation;
        p.SideOverlay = clip;
        p.SideOverlayWhileScripted = whileScripted;
        p.SideOverlaySerial++;
    }

    /// <summary>
    /// Reports a loop to the world in two cases: an id with a clip name that counts as looping, or
    /// a return to idle (no name, no id) while a looping clip plays, which reports the idle id. Any
    /// other request is not reported.
    /// </summary>
    private void NoteLoopRequest(string? name, int? id)
    {
        var world = World;
        if (world is null) return;
        if (id is { } loopId && name is not null && CombatRules.IsLoopingClip(world, name, true))
        {
            world.LoopRequested(this, loopId, true);
            return;
        }

        if (name is null && id is null && Animation is not null && AnimationLoops)
            world.LoopRequested(this, IdleRules.IdleAnimationId(world, this), true);
    }

    /// <summary>
    /// Maps a transition row to this creature's clip; returns null when the creature lacks that
    /// clip, so no lead-in is started.
    /// </summary>
    private string? TransitionClip(GameWorld world, int value)
    {
        var clip = LoopTransitions.ClipOf(world, this, value);
        return clip is not null && world.CreatureHasAnimation(this, clip) ? clip : null;
    }

    /// <summary>
    /// -1 prints as "(no id)" and null prints as "idle".
    /// </summary>
    private static string Describe(int? loopId) => loopId switch
    {
        -1 => "(no id)",
        { } id => id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        null => "idle"
    };

    internal bool HeldByAnimatedCut =>
        PlayingCutsceneClip && World?.Conversation is { Ended: false, Dialog.AnimatedCut: true };

    /// <summary>
    /// AnimationOverLoop is computed before SetClip discards the old clip. It is true when nothing
    /// was playing, the old clip looped, or a one-shot had reached its end. Rate, duration and id
    /// are set only for a named clip; a null name keeps the defaults SetClip restored. Every call
    /// bumps AnimationSerial and records the start time, which is 0 without a world.
    /// </summary>
    private void Apply(string? name, bool loop, bool overlay, float rate, float? duration, int? id)
    {
        Presentation.AnimationOverLoop = _animation is null || AnimationLoops || OneShotTimeUp;
        SetClip(name);
        AnimationLoops = loop;
        AnimationOverlay = name is not null && overlay;
        if (name is not null)
        {
            AnimationRate = rate;
            AnimationDuration = duration;
            AnimationId = id;
        }

        AnimationSerial++;
        AnimationStarted = World?.Time ?? 0;
    }

    /// <summary>
    /// A timer holding an old token, or firing after the lead-in was dropped, returns at once.
    /// </summary>
    private void EndLeadIn(int token)
    {
        if (token != _leadInToken || _leadIn is not { } request) return;
        var nextName = _leadInThen;
        if (nextName is not null && World is { } world)
        {
            _leadInThen = null;
            // The second transition clip keeps the id of the first, which is the target loop id
            // set in PlayAnimation.
            Apply(nextName, false, false, 1f, null, AnimationId);
            var next = ++_leadInToken;
            // The second clip is a one-shot: its tick must not fire the next loop.
            world.After(world.CreatureAnimationLength(this, nextName), () => EndLeadIn(next));
            return;
        }

        // Clears the lead-in before Apply, so LeadInPlaying is already false when the requested
        // loop starts.
        _leadIn = null;
        Apply(request.Name, true, request.Overlay, request.Rate, request.Duration, request.Id);
    }

    /// <summary>Whether a pose's transition rows are playing ahead of the loop that was asked for.</summary>
    public bool LeadInPlaying => _leadIn is not null;

    /// <summary>Whether the creature lies in a pose it can only leave through a get-up.</summary>
    internal bool LiesInExitLoop() =>
        World is { } world && LoopTransitions.LeadIn(LoopAnimationId, null, VisualTurning.IsHumanoid(world, this)) is not null;

    /// <summary>
    /// Plays a clip, or with no name goes back to the idle loop. A loop that changes the pose first
    /// plays the pose's transition rows (a fall, a get-up) when <paramref name="allowOverlap"/> lets
    /// them lead in, then the loop itself. A request from the client side is not reported as a loop
    /// request.
    /// </summary>
    public void PlayAnimation(string? name = null, bool loop = true, bool overlay = false, float rate = 1f,
        float? duration = null, int? id = null, bool allowOverlap = true, bool isPlotResetAnimation = false,
        bool fromClient = false)
    {
        // Runs before any state changes, because NoteLoopRequest reads the clip and loop flag
        // still playing.
        if (!fromClient) NoteLoopRequest(name, id);
        // A new request replaces any lead-in still playing; its timer finds the token changed.
        _leadIn = null;
        _leadInThen = null;
        _leadInToken++;
        // The old loop id is captured before it is overwritten, so the transition lookup sees both
        // ends.
        var from = LoopAnimationId;
        // One-shots leave LoopAnimationId alone, so the pose loop survives a one-shot.
        if (loop) LoopAnimationId = LoopTransitions.RequestId(name, id);
        // A lead-in needs a looping request that allows overlap, a world, a transition between the
        // old and new loop ids, and the first transition clip on this creature; if any is missing,
        // the request is applied directly.
        if (loop && allowOverlap && World is { } world
            && LoopTransitions.LeadIn(from, LoopAnimationId, VisualTurning.IsHumanoid(world, this)) is { } transition
            && TransitionClip(world, transition.First) is { } first)
        {
            _leadIn = new LoopRequest(name, overlay, rate, duration, id);
            _leadInThen = transition.Then is { } then ? TransitionClip(world, then) : null;
            _leadInFrom = from;
            _leadInKnockdown = LoopTransitions.IsKnockdownLoop(LoopAnimationId);
            // The first transition plays as a one-shot but carries the target loop id.
            Apply(first, false, false, 1f, null, LoopAnimationId);
            var token = _leadInToken;
            // The callback captures this token; any later request or cut changes _leadInToken, and
            // the callback then does nothing.
            world.After(world.CreatureAnimationLength(this, first), () => EndLeadIn(token));
            return;
        }

        Apply(name, loop, overlay, rate, duration, id);
    }

    /// <summary>
    /// True while a lead-in leaves a transition loop for a loop that is not one.
    /// </summary>
    internal bool GettingUp() =>
        _leadIn is not null && LoopTransitions.IsTransitionLoop(_leadInFrom) &&
        !LoopTransitions.IsTransitionLoop(LoopAnimationId);

    public int? LoopAnimationId
    {
        get => _loopAnimationId;
        private set
        {
            // A new frame window begins: the previous id was final when this frame last read
            // it, so within one frame read-then-write cannot lose the read.
            var now = World?.Time ?? double.NaN;
            // When World is null, now is NaN and never equals the stored time, so every write
            // takes a new snapshot.
            if (now != _loopFrameTime)
            {
                _loopFrameTime = now;
                _loopAtFrameStart = _loopAnimationId;
            }

            _loopAnimationId = value;
        }
    }

    /// <summary>
    /// Tests the clips mapped to transition rows 85 and 86, and only during a lead-in whose target
    /// is not a knockdown loop.
    /// </summary>
    internal bool InPushFall(GameWorld world) =>
        LeadInPlaying && !_leadInKnockdown && VisualTurning.IsHumanoid(world, this) &&
        (Animation == TransitionClip(world, 85) || Animation == TransitionClip(world, 86));

    /// <summary>
    /// During a lead-in this names the loop asked for, not the transition clip on screen.
    /// </summary>
    public string? RequestedAnimation => _leadIn?.Name ?? Animation;

    /// <summary>The id of the clip <see cref="RequestedAnimation"/> names.</summary>
    internal int? RequestedAnimationId => _leadIn?.Id ?? AnimationId;
    public float AnimationRate { get; private set; }
    public float? AnimationDuration { get; private set; }
    /// <summary>
    /// False when no reaction length was recorded or there is no world; otherwise compares elapsed
    /// time since AnimationStarted with that length.
    /// </summary>
    public bool ReactionPlayedOut
    {
        get
        {
            if (_reactionClipSeconds is not { } length || World is not { } world) return false;
            return world.Time - AnimationStarted >= length;
        }
    }

    /// <summary>
    /// Records the length only when the current loop has no exit lead-in, so a creature lying in a
    /// pose gets no reaction timing. Without a world the creature is treated as humanoid.
    /// </summary>
    internal void ReactionShowsFor(float seconds)
    {
        if (LoopTransitions.LeadIn(LoopAnimationId, null,
                World is not { } world || VisualTurning.IsHumanoid(world, this)) is null)
            _reactionClipSeconds = seconds;
    }

    public float? AnimationOverlayCut => Presentation.AnimationOverlayCut;

    /// <summary>
    /// Applies only to non-looping overlays; SetClip clears the cut on the next clip.
    /// </summary>
    internal void CutOverlayAfter(float seconds)
    {
        if (AnimationOverlay && !AnimationLoops) Presentation.AnimationOverlayCut = seconds;
    }

    public int? AnimationId { get; private set; }
    public bool PlaysDialogAnimation(GameWorld world) => _animation is not null && AnimationIsDialog(world);

    /// <summary>
    /// The result is re-evaluated only when AnimationId changes; with no id the answer is false.
    /// </summary>
    private bool AnimationIsDialog(GameWorld world)
    {
        if (AnimationId is not { } id) return false;
        if (id != _dialogTestedId)
        {
            _dialogTestedId = id;
            _dialogTested = IdleRules.IsDialogAnimation(world.Data, id);
        }

        return _dialogTested;
    }

    /// <summary>
    /// Returns to idle unless the clip is absent, the creature is dead or debilitated, a
    /// conversation keeps the clip, or a stationary one-shot is still playing. The return value
    /// reports whether the clip changed; a lead-in started by PlayAnimation also counts as a
    /// change.
    /// </summary>
    public bool FollowerIdleTakesClip()
    {
        if (Animation is null || IsDead || World is not { } world || CharacterRules.IsDebilitated(world, this))
            return false;
        var conversationActive = world.Conversation is { Ended: false };
        if (IdleRules.FollowerKeepsClip(conversationActive, conversationActive && AnimationIsDialog(world)))
            return false;
        if (StationaryOneShotPlaying(world)) return false;
        var before = Animation;
        PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        return Animation != before;
    }

    /// <summary>
    /// Asks IdleRules for the next idle id given the clip's id, combat, injury and queued attacks.
    /// If that is the same id, nothing changes. Otherwise it returns to idle, stores the choice in
    /// IdleState and reports it to the world with a false flag.
    /// </summary>
    public bool NpcIdleDriverTakesClip()
    {
        if (Animation is null || AnimationOverlay || AnimationId is not { } id ||
            IsDead || DeathApplied || World is not { } world ||
            world.Conversation is { Ended: false } || StationaryOneShotPlaying(world))
            return false;

        var next = IdleRules.Choose(
            IdleRole.Other, id, IdleRules.IdleAnimationId(world, this), IdleRules.AttackOrCastQueued(this),
            InCombat, CombatRules.Injured(world, this),
            (world, this), (s, id) => IdleRules.IsPause(s.Item1, s.Item2, id));
        if (next == id) return false;
        PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        IdleState.Request(next);
        world.LoopRequested(this, next, false);
        if (world.Trace) world.Log($"[trace] {world.Time:0.000}s {this}: idle driver replaced {id} with {next}");
        return true;
    }

    /// <summary>
    /// Time is measured from AnimationStarted against the explicit duration, or the clip length
    /// when none was given.
    /// </summary>
    internal bool StationaryOneShotPlaying(GameWorld world) =>
        Animation is { } clip && !AnimationLoops &&
        (world.Time - AnimationStarted) <
        (AnimationDuration ?? world.CreatureAnimationLength(this, clip)) && world.IsStationaryClip(clip);

    public IdleAnimationState IdleState { get; }
    public bool AnimationOverLoop => Presentation.AnimationOverLoop;

    /// <summary>
    /// Adds 1/30 s of look-ahead, so a clip ending within the next frame counts as done. Example:
    /// length 1.0, started at 0, time 0.97 gives 0.97 + 0.0333 = 1.0033, which is at least 1, so
    /// true.
    /// </summary>
    private bool OneShotTimeUp
    {
        get
        {
            if (World is not { } world || _animation is not { } clip) return false;
            var elapsed = world.Time + 1f / 30 - AnimationStarted;
            return elapsed >= (AnimationDuration ?? world.CreatureAnimationLength(this, clip));
        }
    }

    internal void ReactionReplayedLoop() => Presentation.AnimationOverLoop = true;

    public int AnimationSerial { get; private set; }
    public double AnimationStarted { get; private set; }
    public bool Destroyable { get; set; }
    public bool SelectableWhenDead { get; set; }

    public bool PartyMemberFlag { get; internal set; }

    public bool NeedsDefaultClothes { get; internal set; }

    public Vector3? NoSightPosition { get; internal set; }

    public int BodyBagRow { get; set; }
    public uint BodyBag { get; set; }
    public bool DeathApplied { get; set; }

    public int? DeathAnimationId { get; set; }

    public double DiedAt { get; set; }

    public bool SpawnScriptFired { get; set; }

    public double BodyHeldUntil { get; set; }
    internal bool ToldToClient { get; set; }
    public bool LightsaberOverride { get; set; }

    internal bool ConversationOverride { get; set; }
    internal double ConversationOverrideBusyAt { get; set; }
    public bool Plot { get; set; }
    public bool Reorienting { get; set; }
    public bool MinOneHP { get; set; }
    public bool StealthMode { get; internal set; }

    public bool HasStealthRun => HasFeat(FeatIds.StealthRun);
    public bool StealthMovement => StealthMode && !HasStealthRun;

    public bool StealthQuiet { get; internal set; }

    public bool StealthEffectActive { get; internal set; }

    /// <summary>Whether the in-flight path step is a run, latched when the step begins
    /// (<see cref="LatchPathRun"/>).</summary>
    public bool PathRuns { get; private set; }
    public bool PathStepRuns => PathRuns && !StealthMovement;

    public void LatchPathRun(bool run) => PathRuns = run && (!StealthEffectActive || HasStealthRun);

    public bool StealthShown { get => Presentation.StealthShown; internal set => Presentation.StealthShown = value; }

    public long WeaponSwapReadyMs { get; internal set; }

    public List<(long CreatureId, int Serial)> StealthLooks => Presentation.StealthLooks;

    public float StealthWalkRate { get; set; }

    public List<ScheduledAttack> ScheduledAttacks { get; }

    public CombatRound Round { get; }

    public int AttackVariant { get; set; }

    /// <summary>
    /// Setting the same value does nothing. Leaving combat zeroes CombatStateMode before the world
    /// is told of the change.
    /// </summary>
    public bool InCombat
    {
        get => _inCombat;
        set
        {
            if (_inCombat == value) return;
            _inCombat = value;
            if (!value) CombatStateMode = 0;
            World?.CombatStateChanged(this);
        }
    }
    public float InCombatSeconds { get; set; }
    public bool FakeCombat { get; internal set; }

    internal int FlourishSerial { get => Presentation.FlourishSerial; set => Presentation.FlourishSerial = value; }

    public uint ExcitedMs { get; set; }

    public int CombatStateMode { get; set; }

    public ClipAttack? ClipAttack { get; internal set; }

    /// <summary>
    /// Requires that no clip has started since SetClipAttack, that the one-shot is still within its
    /// length, and that the clip name matches, ignoring case.
    /// </summary>
    internal bool ShowsClipAttack(GameWorld world) =>
        ClipAttack is { } attack && _clipAttackSerial == AnimationSerial &&
        OneShotShowing(world) && string.Equals(Animation, attack.Clip, StringComparison.OrdinalIgnoreCase);

    internal void SetClipAttack(ClipAttack attack)
    {
        ClipAttack = attack;
        _clipAttackSerial = AnimationSerial;
    }

    /// <summary>
    /// SetClip clears the attacker on every new clip, and the attacker is returned only while the
    /// reaction one-shot is still showing.
    /// </summary>
    internal CreatureObject? ReactionAttacker(GameWorld world) =>
        _reactionAttacker is { } attacker && OneShotShowing(world) ? attacker : null;

    internal void ReactsTo(CreatureObject attacker) => _reactionAttacker = attacker;

    /// <summary>An unlooped body clip still inside its clip length has not played out yet.</summary>
    private bool OneShotShowing(GameWorld world) =>
        Animation is { } clip && !AnimationLoops && !AnimationOverlay && !LeadInPlaying &&
        (world.Time - AnimationStarted) < (AnimationDuration ?? world.CreatureAnimationLength(this, clip));

    public ImpactSlots ImpactSlots { get; }
    public (int Slot, ItemObject Item)? GuiPendingEquip { get; internal set; }
    public GameObject? AttackTarget { get; set; }
    public GameObject? LastAttackTarget { get; set; }
    public GameObject? AttemptedAttackTarget { get; set; }
    public GameObject? OrderedAttackTarget { get; set; }
    public GameObject? AttemptedSpellTarget { get; set; }
    public GameObject? SpellTarget { get; set; }
    internal GameObject? FinishedUseTarget { get; set; }
    internal double FinishedUseAt { get; set; }

    public GameObject? IgnoredDoor { get; set; }
    public GameObject? GoingToBeAttackedBy { get; set; }
    public bool CombatMode { get; set; }

    internal bool TracedCombatMode { get; set; }
    internal bool SwitchCombatHold { get; set; }
    public GameObject? PartyFocus { get; set; }

    public int SpellClassSlot { get; set; }
    public bool ForcePointsPaid { get; set; }

    internal bool SetMineFaced { get; set; }
    public GameObject? LastAttacker { get; set; }
    public GameObject? LastDamager { get; set; }
    public GameObject? LastHostileActor { get; set; }
    public ItemObject? LastWeaponUsed { get; set; }
    public GameObject? LastHostileTarget { get; set; }
    public int CurrentAttackAction { get; set; }
    public int LastAttackAction { get; set; }
    public int CurrentForcePower { get; set; }
    public int LastForcePowerUsed { get; set; }
    public int CurrentCombatFeat { get; set; }
    public int LastCombatFeatUsed { get; set; }
    public bool CastRound { get; set; }
    public bool FakeCastRound { get; internal set; }
    public int WasForcePowerSuccessful { get; set; }
    public int ForceResistance { get; set; }
    public int ForceResistancePenalty { get; set; }
    /// <summary>
    /// The penalty cannot push the total below 0: 5 with a penalty of 8 gives 0.
    /// </summary>
    public int TotalForceResistance => Math.Max(0, ForceResistance - ForceResistancePenalty);
    public bool BodyFuel { get; set; }
    public bool ThrowingSaber { get; set; }
    public float SaberThrowSpeed { get; set; }
    public int EffectAttacks { get; set; }
    public int MovementRate { get; set; }
    public float ForceRegenAccumulator { get; set; }
    public float HealthRegenAccumulator { get; set; }
    /// <summary>
    /// Attack and force-power slots go back to -1, matching the constructor's values; combat feats
    /// go to 0.
    /// </summary>
    public void ResetLastRoundData()
    {
        CurrentAttackAction = LastAttackAction = -1;
        CurrentForcePower = LastForcePowerUsed = -1;
        CurrentCombatFeat = LastCombatFeatUsed = 0;
    }

    public List<(int Class, int Level)> Classes { get; }
    /// <summary>The companion archetype the creature was built to; null when none was chosen.</summary>
    public string? Archetype { get; set; }
    public int SubRace { get; set; }

    public int Race { get; set; }
    public int PerceptionRow { get; set; }
    public Dictionary<uint, PerceptionState> Perception { get; }
    public float PerceptionTimer { get; set; }

    public float StealthXpTimerMs { get; set; }

    public bool Listening { get; set; }
    public Dictionary<int, string> ListenPatterns { get; }
    public List<ItemObject> Inventory { get; }
    public Dictionary<int, ItemObject> Equipment { get; }
    public int Gold { get; set; }
    public int Components { get; set; }
    public int Chemicals { get; set; }
    public int Experience { get; set; }

    /// <summary>An item lands in or leaves an equipment slot.</summary>
    public event Action<CreatureObject>? EquipmentChanged;

    /// <summary>
    /// The three raise methods share the single EquipmentChanged event; only RaiseEquipmentChanged
    /// also bumps MovementStamp and syncs item effects.
    /// </summary>
    internal void RaiseAppearanceChanged() => EquipmentChanged?.Invoke(this);

    internal void RaiseHandsShownChanged() => EquipmentChanged?.Invoke(this);

    /// <summary>
    /// MovementStamp is bumped and effects synced before subscribers run, so handlers see the
    /// updated state.
    /// </summary>
    internal void RaiseEquipmentChanged()
    {
        MovementStamp++;
        World?.SyncEquippedItemEffects(this, false);
        EquipmentChanged?.Invoke(this);
    }

    /// <summary>
    /// Resets the speed, loop distance and path flags to zero or idle, unlike SetMotion it does not
    /// record a speed, and it does not cut the playing clip.
    /// </summary>
    public CreatureMotion Motion
    {
        get => _motion;
        internal set
        {
            _motion = value;
            var presentation = Presentation;
            presentation.MotionSpeed = 0;
            presentation.MotionLoopDistance = 0;
            presentation.PathMotion = false;
            presentation.PathMotionHeld = false;
            presentation.PlanKeptMotion = CreatureMotion.Idle;
            if (value == CreatureMotion.Idle) ResetPathClipSpeed();
            WalkingBackward = false;
        }
    }

    private void ResetPathClipSpeed()
    {
        Presentation.PathClipSpeed = 0;
        Presentation.PathStillSeconds = 0;
    }

    internal void KeepPathMotionShown() => Presentation.PathMotionTime = World?.Time ?? 0;

    internal void PathMoveCleared() => Presentation.PathMotionTime = double.NegativeInfinity;

    /// <summary>
    /// While a new path is being planned, the motion already on screen is kept as PlanKeptMotion
    /// and its time refreshed, so ShownMotion keeps returning it while _motion is idle. With no
    /// path motion, or an idle one on screen, this falls back to a full idle through the Motion
    /// setter.
    /// </summary>
    internal void KeepPathClipWhilePlanning()
    {
        var p = Presentation;
        var present = ShownMotion;
        if (!p.PathMotion || present == CreatureMotion.Idle)
        {
            Motion = CreatureMotion.Idle;
            return;
        }

        // Writes the field, not the property, so the setter does not wipe PlanKeptMotion.
        _motion = CreatureMotion.Idle;
        p.PlanKeptMotion = present;
        p.PathMotionTime = World?.Time ?? 0;
    }
    public bool PathMotion => Presentation.PathMotion;

    public bool WalkingBackward { get; private set; }

    public float MotionSpeed => Presentation.MotionSpeed;
    public float MotionLoopDistance => Presentation.MotionLoopDistance;

    /// <summary>
    /// Idle stores zero speed and loop distance and resets the path clip speed. Any other motion
    /// cuts the current clip through MovementTakesClip.
    /// </summary>
    internal void SetMotion(CreatureMotion motion, float speed, float loopDistance)
    {
        _motion = motion;
        var presentation = Presentation;
        presentation.MotionSpeed = motion == CreatureMotion.Idle ? 0 : speed;
        presentation.MotionLoopDistance = motion == CreatureMotion.Idle ? 0 : loopDistance;
        presentation.PathMotion = false;
        presentation.PathMotionHeld = false;
        presentation.PlanKeptMotion = CreatureMotion.Idle;
        if (motion == CreatureMotion.Idle) ResetPathClipSpeed();
        WalkingBackward = false;
        if (motion != CreatureMotion.Idle) MovementTakesClip();
    }

    internal void SetPathMotion(bool run, float remaining, float dt, bool backward = false,
        bool held = false, float frameSpeed = -1)
    {
        // SetMotion clears the path flags, so PathMotion, PathMotionHeld and WalkingBackward are
        // written after it.
        SetMotion(run ? CreatureMotion.Running : CreatureMotion.Walking,
            run ? EffectiveRunSpeed : EffectiveWalkSpeed,
            run ? RunLoopDistance : WalkLoopDistance);
        // UpdatePathClip reads the per-step speed the motion record just got, so the ease
        // runs after the writes it derives from.
        UpdatePathClip(run, remaining, dt, frameSpeed);
        Presentation.PathMotionTime = World?.Time ?? 0;
        Presentation.PathMotion = true;
        Presentation.PathMotionHeld = held;
        // Backward is honoured only for walking.
        WalkingBackward = backward && !run;
    }

    public bool PathMotionHeld => Presentation.PathMotionHeld;

    /// <summary>
    /// Checked in order: a held path shows idle; a non-path motion shows as stored. A path whose
    /// time is unset, or was refreshed more than about a thirtieth of a second ago, shows idle. A
    /// moving path also shows idle after that long with no frame movement. An idle path shows the
    /// motion kept during planning.
    /// </summary>
    public CreatureMotion ShownMotion
    {
        get
        {
            var presentation = Presentation;
            if (presentation.PathMotionHeld) return CreatureMotion.Idle;
            if (!presentation.PathMotion) return _motion;
            if (double.IsNegativeInfinity(presentation.PathMotionTime) ||
                World is { } motionWorld && motionWorld.Time - presentation.PathMotionTime >= 0.033233333f)
                return CreatureMotion.Idle;
            if (_motion != CreatureMotion.Idle)
            {
                if (presentation.PathStillSeconds >= 0.033233333f)
                    return CreatureMotion.Idle;
                return _motion;
            }

            return presentation.PlanKeptMotion;
        }
    }

    /// <summary>
    /// True for a stored motion, any drive speed, or a leader-ordered path, even when ShownMotion
    /// is idle.
    /// </summary>
    public bool Moving =>
        Motion != CreatureMotion.Idle || DriveSpeed > 0f || LeaderPathMoving;

    public bool LeaderPathMoving { get; set; }
    /// <summary>Whether the creature walks a path the leader ordered.</summary>
    internal bool LeaderPathOrder { get; set; }
    /// <summary>
    /// Motion is checked first, so a drive run counts only while Motion is idle.
    /// </summary>
    public bool MovingAtRun => Moving && (Motion == CreatureMotion.Running ||
                               (LeaderPathMoving && PathStepRuns) ||
                               (Motion == CreatureMotion.Idle && DriveSpeed > 0f && DriveRunning));

    /// <summary>
    /// Does nothing with no clip, when dead, or during a cutscene clip. A lead-in in progress is
    /// dropped, and idle is applied directly through Apply, so no new lead-in starts and no loop
    /// request is reported. Otherwise PlayAnimation returns to idle and may start a get-up lead-in.
    /// </summary>
    public void MovementTakesClip()
    {
        if (Animation is null || IsDead || PlayingCutsceneClip) return;
        if (_leadIn is not null)
        {
            _leadIn = null;
            _leadInToken++;
            if (World is { Trace: true } tw) tw.Log($"[trace] {tw.Time:0.000}s {this}: movement cuts {Animation}");
            Apply(null, true, false, 1f, null, null);
            return;
        }

        PlayAnimation(null, true, false, 1f, null, null, true, false, false);
    }

    /// <summary>
    /// Returns 1 while a clip plays or the shown motion is idle. Path motion uses the shown path
    /// clip speed and is negated when walking backward. Otherwise rate is speed times clip length
    /// over loop distance: 5.4 × 1.0 / 2.7 = 2. Any non-positive input gives 1.
    /// </summary>
    public float MotionClipRate(float clipLength)
    {
        if (Animation is not null || ShownMotion == CreatureMotion.Idle) return 1f;
        var presentation = Presentation;
        var speed = presentation.MotionSpeed;
        var loopDistance = presentation.MotionLoopDistance;
        if (presentation.PathMotion)
        {
            var rate = PathClipRules.SpeedRate(presentation.PathClipSpeed, clipLength, loopDistance);
            return WalkingBackward ? -rate : rate;
        }

        if (speed <= 0f || loopDistance <= 0f || clipLength <= 0f) return 1f;
        return speed * clipLength / loopDistance;
    }

    public float MotionWalkPacedRate(float walkClipLength) =>
        Animation is null && Motion != CreatureMotion.Idle && World is { } world
            ? CombatRules.LimpRate(world.DriveOf(this), walkClipLength)
            : 1f;
    public float DriveSpeed { get; set; }
    public bool DriveRunning { get; set; }
    public bool DriveRunLatched { get; set; }
    public KeyboardEdgeMemory KeyboardEdge { get; set; }

    internal float MovementElapsed { get; set; }

    public Vector3? ForcedDestination { get; set; }
    public double ForcedSince { get; set; }

    internal float ForcedAhead { get; set; }
    public float ForcedSpeed { get; set; }

    public bool ForcedAirborne { get; set; }
    internal Vector2 ForcedFrom { get; set; }

    internal CreatureObject? JumpKeyHold { get; set; }

    internal bool JumpStruck { get; set; }
    internal bool JumpSwung { get; set; }

    /// <summary>
    /// Uses up the accumulated elapsed time; when none was stored, the caller's dt is returned
    /// instead.
    /// </summary>
    internal float TakeMovementElapsed(float dt)
    {
        var e = MovementElapsed > 0f ? MovementElapsed : dt;
        MovementElapsed = 0f;
        return e;
    }

    internal Vector3? PathRequestDestination { get; private set; }
    internal bool PathRequestStopped { get; private set; }

    /// <summary>
    /// A new request starts unstopped and replaces the previous destination.
    /// </summary>
    internal void BeginPathRequest(Vector3 destination)
    {
        PathRequestDestination = destination;
        PathRequestStopped = false;
    }

    /// <summary>Puts back a path request taken aside, as it stood.</summary>
    internal void RestorePathRequest(Vector3? destination, bool stopped)
    {
        PathRequestDestination = destination;
        PathRequestStopped = stopped;
    }

    internal List<GameObject> Subareas { get; }
    internal Vector3? SubareaTestedAt { get; set; }
    /// <summary>Path corners still to be tested against the subareas; null when there are none.</summary>
    internal List<Vector2>? SubareaCorners { get; set; }

    internal bool SubareaPlaced { get; set; }

    internal List<(GameObject Owner, bool Stationary)> SubareaRepeats { get; set; }
    internal float SubareaRepeatCredit { get; set; }

    internal void Placed() => SubareaPlaced = true;

    /// <summary>The script run the creature arrived in; 0 when none.</summary>
    internal long ArrivalRun { get; set; }

    internal void ResetPathRequest()
    {
        PathRequestDestination = null;
        PathRequestStopped = false;
    }

    /// <summary>
    /// A stop is noted only when a request exists, so ResumesStoppedRequest cannot match nothing.
    /// </summary>
    internal void StopPathRequest()
    {
        if (PathRequestDestination is not null) PathRequestStopped = true;
    }

    /// <summary>
    /// Matches only a stopped request whose destination lies within 0.1 units of the new one.
    /// </summary>
    internal bool ResumesStoppedRequest(Vector3 destination) =>
        PathRequestStopped && PathRequestDestination is { } last &&
        Vector3.DistanceSquared(last, destination) < SameRequestDestination;

    public int StealthSpotRoll { get; set; }
    public int StealthListenRoll { get; set; }
    public int SpotRoll { get; set; }
    public int ListenRoll { get; set; }
    public double PerceptionRerollTime { get; set; }

    internal bool PerceptionRollsMade { get; set; }
    public int DetectMode { get; set; }

    public int VisionFlags { get; set; }

    /// <summary>
    /// Blind when bit 16 is set, or bit 8 is set while bit 2 is clear: flags 8 give blind, flags 10
    /// do not.
    /// </summary>
    public bool Blind => (VisionFlags & 16) != 0 || (VisionFlags & 10) == 8;

    public bool TrueSeeing => (VisionFlags & 4) != 0;
    public bool Silenced { get; set; }

    /// <summary>
    /// The loop PlayAnimation was asked for, stored during a lead-in and applied by EndLeadIn once
    /// the transition clips end.
    /// </summary>
    private readonly record struct LoopRequest(string Name, bool Overlay, float Rate, float? Duration, int? Id);
}
