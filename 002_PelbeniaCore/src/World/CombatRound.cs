namespace Pelbenia.Core.World;

/// <summary>A combat round's length, overlap, and remaining time in
/// milliseconds. Pure arithmetic, kept separate from the creature that
/// owns one</summary>
public sealed class CombatRound
{
    /// <summary>Length of one combat round</summary>
    public const float LengthMs = 3000f;
    /// <summary>Length of one attack within the round</summary>
    public const float AttackMs = 1500f;
    /// <summary>
    /// Upper bound on how much expired time may carry into the next round.
    /// </summary>
    public const float MaxOverlapMs = 1000;

    /// Whether the round has begun
    public bool Started;
    /// Milliseconds left in the round
    public float TimerMs;
    /// Milliseconds of expired time carried over into the next round
    public float OverlapMs;
    /// Whether the round's timer is stopped
    public bool Paused;
    /// Milliseconds in which no time may accrue
    public float PauseMs;
    /// <summary>
    /// Milliseconds spent so far in the current attack.
    /// </summary>
    public float AttackElapsedMs;
    /// Length of the round in milliseconds
    public float RoundLengthMs = LengthMs;
    /// Milliseconds recorded this frame
    public float ClockMs;
    /// <summary>
    /// Milliseconds advanced in this step.
    /// </summary>
    public float StepMs;
    /// Time carried over to the following round
    public float CarryMs;
    /// The absolute time the carried round was due to begin at.
    /// <see cref="Reset"/> clears it
    public double CarryAt = double.NaN;
    /// <summary>
    /// Set once the timer has run out this round.
    /// </summary>
    internal bool TimerEnded;
    /// Number of attacks started this round
    public int AttacksStarted;
    /// Whether the current round is in cutscene mode
    public bool CutsceneRound;
    /// Which round this is
    public int Number;
    /// Attacks with the off-hand weapon allowed this round
    public int OffHandAttacks;
    /// <summary>
    /// Cleared by Reset along with the rest of the round.
    /// </summary>
    public bool WeaponSucks;
    /// <summary>
    /// Combat result of the attack underway, or null when none has been chosen.
    /// </summary>
    public int? CurrentResult;
    /// Whether the round has begun and been half-recorded
    public bool Engaged;
    /// Whether this participant runs its own timer
    public bool IsMaster;
    /// The timer this participant follows while it is not the master
    public GameObject? Master;
    /// <summary>
    /// Creature that follows this participant's timer.
    /// </summary>
    public CreatureObject? Slave;
    /// Whether the master has been put on record this round
    public bool MasterRecorded;
    /// Attacks with the main-hand weapon allowed this round
    public int OnHandAttacks = 1;
    /// Attack timings that are still due this round
    public List<(float At, Action Fire)> PendingHits { get; } = new();
    /// Whether an action's effect is still to be run
    public bool ActionUnderway;
    /// The attack that action was started for
    public ScheduledAttack? Underway;
    /// What the round is paused by
    public GameObject? PausedBy;
    /// Whether somebody holds the round paused by hand
    public bool PauseHeld;
    /// The attack record the round was read from, held until it is sent
    public AttackRecord? AttackRecord;

    /// Clears the round back to the state a creature not in combat has
    /// it in
    public void Reset()
    {
        // Reset clears the round's timing, pause and pending work, but leaves Number, IsMaster,
        // Master, Slave, the hand attack counts, ClockMs and StepMs unchanged.
        Started = false;
        TimerMs = 0;
        RoundLengthMs = LengthMs;
        OverlapMs = 0;
        Paused = false;
        PauseMs = 0;
        AttackElapsedMs = 0;
        CarryMs = 0;
        CarryAt = double.NaN;
        AttacksStarted = 0;
        CutsceneRound = false;
        WeaponSucks = false;
        CurrentResult = null;
        ActionUnderway = false;
        Underway = null;
        PausedBy = null;
        PauseHeld = false;
        // Pending hit timings are dropped, so none of their actions run after a reset.
        PendingHits.Clear();
        AttackRecord = null;
    }
}

/// What an attack was decided with: whether it is ranged or off hand,
/// its roll and modifier, and whether it is a coup de grace or a sneak
/// attack
public readonly record struct AttackRecord(
    bool Ranged, bool OffHand, int Roll, int Modifier,
    bool CoupDeGrace = false, bool SneakAttack = false);
