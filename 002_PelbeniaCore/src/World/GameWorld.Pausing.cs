using System.Numerics;
using Pelbenia.Core.Data.Kotor;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The pause layers as they reign in play, the menu's open-screen mirror, the gated effect/spell events, and per-creature detection rolls.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Which subsystems have the tree paused; each layer pauses for its own reason.</summary>
    public PauseSource PausedBy { get; private set; }

    /// <summary>Whether any subsystem holds a pause.</summary>
    public bool IsPaused => PausedBy != PauseSource.None;

    /// <summary>
    /// Switches one trigger of the auto-pause, recording it among the overrides.
    /// </summary>
    public void SetAutoPause(AutoPauseTrigger trigger, bool enabled)
    {
        // The override is recorded as well as applied, so that ApplyOptions can put it back on top
        // when it reloads the options.
        AutoPauseOverrides.Set(trigger, enabled);
        AutoPause.SetEnabled(trigger, enabled);
    }

    /// <summary>
    /// Applies the options: the auto-pause settings with the recorded overrides on top,
    /// tutorial popups, combat movement, subtitles, and automatic NPC level-ups.
    /// </summary>
    public void ApplyOptions(GameOptions options)
    {
        AutoPause = AutoPauseOptions.Load(options);
        // Overrides are applied after loading, so a trigger switched in play wins over the saved
        // options.
        AutoPauseOverrides.ApplyTo(AutoPause);
        TutorialPopups = LoadTutorialPopups(options);
        CombatMovement = LoadCombatMovement(options);
        Subtitles = LoadSubtitles(options);
        ApplyAutoLevelOption(options.Game.AutoLevelUpNpcs);
    }

    /// <summary>Fires when the pause state or its reason changes.</summary>
    public event Action? PauseChanged;

    /// <summary>Pauses the tree for a subsystem, setting the shown reason unless the source is a screen or overlay.</summary>
    public void Pause(PauseSource source, int reason = 1508)
    {
        // A repeat call with the same source and reason does nothing and raises no event. A new
        // reason still fires the event.
        if ((PausedBy & source) == source && PauseReason == reason)
        {
            return;
        }

        PausedBy |= source;
        // Screens and overlays add their flag but keep the reason that is already shown. Only
        // gameplay sources change the reason.
        if (source is not (PauseSource.Menu or PauseSource.Movie or PauseSource.Container
            or PauseSource.StatusSummary or PauseSource.Store or PauseSource.Raw or PauseSource.Upgrade
            or PauseSource.GalaxyMap or PauseSource.Console or PauseSource.Datapad or PauseSource.TutorialHold
            or PauseSource.Report or PauseSource.MessageBox))
        {
            PauseReason = reason;
        }

        PauseChanged?.Invoke();
    }

    /// <summary>Changes the reason shown for the current pause.</summary>
    public void ShowPauseReason(int reason)
    {
        if (!IsPaused || PauseReason == reason)
        {
            return;
        }

        PauseReason = reason;
        PauseChanged?.Invoke();
    }

    /// <summary>Releases a pause; the tree runs while no subsystem holds one.</summary>
    public void Unpause(PauseSource source)
    {
        // Releasing a source that holds no pause raises no event.
        if ((PausedBy & source) == 0)
        {
            return;
        }

        // Only this source's flag is cleared; the tree stays paused while any other flag is still
        // set.
        PausedBy &= ~source;
        PauseChanged?.Invoke();
    }

    /// <summary>The player's own toggle: releases a player or automatic pause, otherwise raises a player pause.</summary>
    public void TogglePlayerPause()
    {
        // The toggle clears player and automatic pauses together, but leaves screen and other
        // pauses in place.
        if ((PausedBy & (PauseSource.Player | PauseSource.AutoPause)) != 0)
        {
            PausedBy &= ~(PauseSource.Player | PauseSource.AutoPause);
            PauseChanged?.Invoke();
        }
        else
        {
            Pause(PauseSource.Player, PausedStrRef);
        }
    }

    /// <summary>
    /// Raises an auto-pause for an enabled trigger. None follows in dialog state or a
    /// game over, <c>PartyKilled</c> waits out its cooldown, and inside the door window
    /// the pause is deferred by one second.
    /// </summary>
    public void TriggerAutoPause(AutoPauseTrigger trigger)
    {
        bool cooling = trigger == AutoPauseTrigger.PartyKilled && _partyKilledPauseCooldown > 0f;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s auto-pause {trigger}"
                + (AutoPause.IsEnabled(trigger) ? (cooling ? " (cooldown)" : "") : " (off)")
                + (DialogState ? " (dialog state)" : "")
                + (GameOver ? " (game over)" : ""));
        }

        // Dialog and game over block the pause before the trigger check, so the trace above still
        // records the attempt.
        if (DialogState || GameOver)
        {
            return;
        }

        if (!AutoPause.IsEnabled(trigger) || cooling)
        {
            return;
        }

        // The door window defers the pause only while the game is not already paused. Using the
        // window closes it, so a later trigger pauses at once.
        if (AutoPauseDoorWindow > 0f && !IsPaused)
        {
            // Only one trigger is held. A second trigger cannot replace it while it waits, because
            // the window is already closed.
            AutoPauseDeferredFor = 1f;
            AutoPauseDoorWindow = 0f;
            DeferredAutoPause = trigger;
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s auto-pause {trigger} deferred {1f:0.0}s (door window)");
            }

            return;
        }

        PauseFor(trigger);
    }

    /// <summary>Raises one trigger's auto-pause once every gate is passed.</summary>
    private void PauseFor(AutoPauseTrigger trigger)
    {
        Pause(PauseSource.AutoPause, AutoPauseOptions.ReasonStrRef(trigger, Data.Install.Game));
        if (EndsActivationHold(trigger))
        {
            EndActivationHold();
        }

        if (trigger == AutoPauseTrigger.PartyKilled)
        {
            // The cooldown starts only after a real party-killed pause, and then blocks repeats
            // for 2 seconds.
            _partyKilledPauseCooldown = 2f;
        }
    }

    /// <summary>The triggers whose auto-pause also ends the held activation.</summary>
    internal static bool EndsActivationHold(AutoPauseTrigger trigger)
        => trigger is AutoPauseTrigger.PartyKilled or AutoPauseTrigger.EnemySensed
            or AutoPauseTrigger.DamageTaken or AutoPauseTrigger.EffectsEnded;

    /// <summary>The 5-second window after a door is used inside which an auto-pause waits its 1s.</summary>
    public float AutoPauseDoorWindow { get; private set; }

    /// <summary>Seconds left on the deferred auto-pause's 1-second wait, 0 with none deferred.</summary>
    public float AutoPauseDeferredFor { get; private set; }

    /// <summary>The trigger the open door window deferred.</summary>
    public AutoPauseTrigger? DeferredAutoPause { get; private set; }

    /// <summary>Arms the 5-second window in which an auto-pause defers by one second, unless one is already deferred.</summary>
    public void ArmAutoPauseDoorWindow()
    {
        // While a pause is deferred, a new door does not reopen the window, so the pending trigger
        // is not lost.
        if (AutoPauseDeferredFor > 0f || DeferredAutoPause is not null)
        {
            return;
        }

        AutoPauseDoorWindow = 5f;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s auto-pause door window armed ({5f:0.0}s)");
        }
    }

    /// <summary>Ticks the window down and raises a deferred auto-pause once its one-second wait is out.</summary>
    private void TickAutoPauseDoorWindow(float dt)
    {
        // Neither timer runs while paused, so the one-second wait counts only unpaused time.
        if (IsPaused)
        {
            return;
        }

        if (AutoPauseDeferredFor > 0f || DeferredAutoPause is not null)
        {
            AutoPauseDeferredFor -= dt;
            if (AutoPauseDeferredFor > 0f)
            {
                return;
            }

            // In combat mode a due trigger stays pending and is checked again each tick, because
            // the wait has already run out.
            if (InCombatMode)
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.00}s auto-pause {DeferredAutoPause} deferred: dropped (combat mode), kept");
                }

                return;
            }

            AutoPauseTrigger? trigger = DeferredAutoPause;
            // The trigger is cleared before the dialog and game-over checks, so if either blocks
            // it the pause is dropped, not kept.
            DeferredAutoPause = null;
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s auto-pause {trigger} deferred: due"
                    + (DialogState ? " (dialog state)" : "")
                    + (GameOver ? " (game over)" : ""));
            }

            if (!DialogState && !GameOver && trigger is { } due)
            {
                PauseFor(due);
            }

            return;
        }

        // The window only counts down while no pause is deferred, and it stops at 0.
        if (AutoPauseDoorWindow > 0f)
        {
            AutoPauseDoorWindow = MathF.Max(0f, AutoPauseDoorWindow - dt);
        }
    }

    /// <summary>Ticks down the two-second cooldown of the party-killed auto-pause.</summary>
    private void TickPartyKilledCooldown(float dt)
    {
        if (_partyKilledPauseCooldown > 0f)
        {
            _partyKilledPauseCooldown -= dt;
        }
    }

    /// <summary>The menu's current sub-screen while one is open, 0 with none.</summary>
    public int SubScreen { get; private set; }

    /// <summary>Records an opening sub-screen, firing the menu-opened script the first time a stack opens and the screen-change script each time.</summary>
    public void MenuOpened(int subScreen)
    {
        const uint invalidId = 0x7F000000u;
        // SubScreen 0 means no menu is open, so the open script runs only when a stack opens from
        // closed.
        bool firstOpening = SubScreen == 0;
        SubScreen = subScreen;
        if (firstOpening)
        {
            RunScript("k_sup_guiopen", invalidId);
        }

        RunScript("k_pend_screenchg", invalidId);
    }

    /// <summary>Records the menu stack emptying, as the last sub-screen pops.</summary>
    public void MenuClosed() => SubScreen = 0;

    /// <summary>The apply-effect events still waiting, for the save to write.</summary>
    internal IReadOnlyList<PendingEffectEvent> PendingEffectEvents => _effectEvents;

    /// <summary>Queues a posted apply-effect event at its instant.</summary>
    internal void PostEffectEvent(GameObject target, uint caller, Effect effect, double at)
    {
        QueueEffectEvent(new PendingEffectEvent(at, target.Id, caller, effect, NextEventSeq()));
    }

    /// <summary>Restores a loaded save's pending effect event; due ones land on the next tick.</summary>
    internal void RestoreEffectEvent(double at, uint target, uint caller, Effect effect)
    {
        if (Trace)
        {
            Log($"[trace] restored apply-effect event {effect} to #{target:X} in {at - Time:0.000} s");
        }

        QueueEffectEvent(new PendingEffectEvent(at, target, caller, effect, NextEventSeq()));
    }

    /// <summary>Lands an apply-effect event on its instant: dropped once its target is gone, otherwise applied.</summary>
    private void QueueEffectEvent(PendingEffectEvent pending)
    {
        // The entry stays in the list until it fires, so a save made in the meantime writes it.
        _effectEvents.Add(pending);
        // A time already past is clamped to 0, so an overdue event fires on the next tick.
        After((float)Math.Max(0d, pending.Time - Time), () =>
        {
            // If the entry was removed before it fired, for example by clearing the list, the
            // callback does nothing.
            if (!_effectEvents.Remove(pending))
            {
                return;
            }

            GameObject? target = Get(pending.TargetId);
            if (target is null || target.Destroyed)
            {
                if (Trace)
                {
                    Log($"[trace] apply-effect event {pending.Effect} dropped: #{pending.TargetId:X} is gone");
                }

                return;
            }

            ApplyEventEffect(target, pending.Effect);
        });
    }

    /// <summary>Applies an event's effect: a copy, made instant unless temporary, given an id if it has none, then propagated and applied.</summary>
    private void ApplyEventEffect(GameObject target, Effect effect)
    {
        Effect applied = effect.Copy();
        // Any effect that is not temporary has its duration cleared to 0.
        if (applied.DurationType != EffectDuration.Temporary)
        {
            applied.Duration = 0f;
        }
        // An effect with no id takes the next free id. One that has an id raises the counter past
        // it, so later ids do not collide. Example: id 7 with the counter at 3 sets the counter to
        // 8.
        if (applied.Id == 0)
        {
            applied.Id = _nextEffectId++;
        }
        else
        {
            _nextEffectId = Math.Max(_nextEffectId, applied.Id + 1);
        }

        applied.Propagate();
        if (Trace)
        {
            Log($"[trace] apply {applied} to {target} at {Time:0.000} s (event 5)");
        }

        ApplyCore(target, applied);
    }

    /// <summary>The spell-impact events still waiting, for the save to write.</summary>
    internal IReadOnlyList<PendingSpellImpact> PendingSpellImpacts => _spellImpacts;

    /// <summary>The delayed hits still waiting, with their landing time, for the save to write.</summary>
    internal IReadOnlyList<(double Time, string Script)> PendingCombatHits => _pendingHits;

    /// <summary>
    /// Posts a spell-impact event after a delay; a zero or negative delay fires on the
    /// next step.
    /// </summary>
    internal void PostSpellImpact(GameObject caster, int spell, GameObject? target, Vector3 point, ItemObject? item,
        float seconds, string? script = null, int forceCost = 0)
    {
        // An impact with no delay is not recorded, so a save made before it fires does not write
        // it.
        if (seconds <= 0f)
        {
            After(0f, () => SpellImpact(caster, spell, target, point, item, script, forceCost));
            return;
        }

        const uint unsetId = 0x7F000000u;
        // A missing target or item is stored as 0x7F000000.
        PendingSpellImpact pending = new(Time + seconds, caster.Id, spell, target?.Id ?? unsetId, point,
            item?.Id ?? unsetId, script, NextEventSeq())
        {
            Live = (caster, target, item),
            FinalForceCost = forceCost,
        };
        _spellImpacts.Add(pending);
        After(seconds, () =>
        {
            if (!_spellImpacts.Remove(pending))
            {
                return;
            }

            // This path calls with the captured objects without checking whether they were
            // destroyed. The restore path checks.
            SpellImpact(caster, spell, target, point, item, script, forceCost);
        });
    }

    /// <summary>
    /// Restores a loaded save's spell-impact event; due ones land on the next tick, and
    /// one whose caster is gone is dropped.
    /// </summary>
    internal void RestoreSpellImpact(double at, uint caster, int spell, uint target, Vector3 point, uint item,
        string? script, int forceCost = 0)
    {
        PendingSpellImpact pending = new PendingSpellImpact(at, caster, spell, target, point, item,
            script, NextEventSeq()) { FinalForceCost = forceCost };
        _spellImpacts.Add(pending);
        if (Trace)
        {
            Log($"[trace] restored spell impact {spell} of #{caster:X} in {at - Time:0.000} s");
        }

        // An impact that is already overdue fires on the next tick.
        After((float)Math.Max(0d, at - Time), () =>
        {
            if (!_spellImpacts.Remove(pending))
            {
                return;
            }

            GameObject? casterObject = Get(caster);
            if (casterObject is null || casterObject.Destroyed)
            {
                if (Trace)
                {
                    Log($"[trace] spell impact {spell} dropped: its caster #{caster:X} is gone");
                }

                return;
            }

            GameObject? targetObject = Get(target);
            // A target that is missing or destroyed becomes null, and the impact still lands at
            // its point.
            SpellImpact(casterObject, spell, targetObject is not null && !targetObject.Destroyed ? targetObject : null, point,
                Get(item) as ItemObject, script, forceCost);
        });
    }

    /// <summary>
    /// Holds a placed body bag back for half a second before adding it to the area.
    /// </summary>
    private void PostBodyBag(PlaceableObject bag)
    {
        _pendingBodyBags.Add(bag);
        After(0.5f, () =>
        {
            // Removal guards against adding a bag twice, in case PlacePendingBodyBags has already
            // placed it.
            if (_pendingBodyBags.Remove(bag))
            {
                AddBodyBagToArea(bag);
            }
        });
    }

    /// <summary>
    /// Adds every body bag still held back to the area at once, returning how many.
    /// </summary>
    internal int PlacePendingBodyBags()
    {
        int placed = _pendingBodyBags.Count;
        // Bags are placed in the order they were posted, and each is removed before it is added.
        while (_pendingBodyBags.Count > 0)
        {
            PlaceableObject bag = _pendingBodyBags[0];
            _pendingBodyBags.RemoveAt(0);
            AddBodyBagToArea(bag);
        }

        return placed;
    }

    /// <summary>
    /// Runs a hit's action after a delay, recording it among the pending hits meanwhile;
    /// a zero or negative delay defers the action to this cycle.
    /// </summary>
    internal void AfterHit(float delay, string what, Action action)
    {
        if (delay <= 0f)
        {
            // These hits are never recorded, so a save will not see them.
            Defer(action);
            return;
        }

        (double Time, string Script) entry = (Time + delay, what);
        _pendingHits.Add(entry);
        After(delay, () =>
        {
            _pendingHits.Remove(entry);
            action();
        });
    }

    /// <summary>Traces every spot and listen check.</summary>
    public bool TraceStealth { get; set; }

    /// <summary>Every detection trace: the toggle above or the ordinary trace flag.</summary>
    private bool TraceDetection => TraceStealth || Trace;

    /// <summary>A modifier added to every listen check.</summary>
    public int ModListenCheck { get; set; }

    /// <summary>
    /// Rolls a perceiver's awareness dice afresh, at most once per reroll interval: the
    /// stealth rolls only while the perceiver is stealthed, then the spot and listen
    /// rolls, a d20 in detect modes 1 and 2.
    /// </summary>
    internal void RerollPerception(CreatureObject perceiver)
    {
        Random rng = PerceptionRandom;
        // The first rolls are always made, even if the reroll interval has not passed.
        MakeConstructorRolls(perceiver);
        if (Time - perceiver.PerceptionRerollTime < PerceptionRerollSeconds)
        {
            return;
        }

        if (perceiver.StealthMode)
        {
            // A stealthed perceiver's stealth rolls get 11 added, not 1, so they fall 10 points
            // higher than the first rolls.
            perceiver.StealthSpotRoll = rng.Next(OnHitInstantDeath) + 11;
            perceiver.StealthListenRoll = rng.Next(OnHitInstantDeath) + 11;
        }

        // Detect modes 1 and 2 roll a d20; the other modes roll using OnHitInstantDeath as the die
        // size.
        bool human = GetDetectMode(perceiver) is 1 or 2;
        perceiver.SpotRoll = human ? rng.Next(20) + 1 : rng.Next(OnHitInstantDeath) + 1;
        perceiver.ListenRoll = human ? rng.Next(20) + 1 : rng.Next(OnHitInstantDeath) + 1;
        perceiver.PerceptionRerollTime = Time;
        if (TraceDetection)
        {
            Log($"[trace] {Time:0.00}s perception rolls of {perceiver}: spot {perceiver.SpotRoll}, listen {perceiver.ListenRoll}"
                + (perceiver.StealthMode ? $", stealth {perceiver.StealthSpotRoll}/{perceiver.StealthListenRoll}" : "")
                + (human ? " (d20)" : " (d10)"));
        }
    }

    /// <summary>
    /// Makes a creature's first perception rolls, once per creature: stealth spot,
    /// stealth listen, spot, and listen.
    /// </summary>
    internal void MakeConstructorRolls(CreatureObject creature)
    {
        if (creature.PerceptionRollsMade)
        {
            return;
        }

        Random rng = PerceptionRandom;
        // The flag is set before rolling, so each creature makes these first rolls only once.
        creature.PerceptionRollsMade = true;
        creature.StealthSpotRoll = rng.Next(OnHitInstantDeath) + 1;
        creature.StealthListenRoll = rng.Next(OnHitInstantDeath) + 1;
        creature.SpotRoll = rng.Next(OnHitInstantDeath) + 1;
        creature.ListenRoll = rng.Next(OnHitInstantDeath) + 1;
    }

    /// <summary>
    /// A creature's effective detect mode: mode 1 stays; otherwise a creature whose
    /// current animation is 10000 counts as mode 2, and any other keeps its own mode.
    /// </summary>
    public int GetDetectMode(CreatureObject creature)
    {
        if (creature.DetectMode == 1)
        {
            return 1;
        }

        // Mode 1 wins outright. Otherwise, animation 10000 turns any mode into 2.
        return CurrentAnimationId(creature) == 10000 ? 2 : creature.DetectMode;
    }

    /// <summary>
    /// The animation a creature is playing: its one-shot, then its walk or run loop,
    /// then its idle.
    /// </summary>
    public int CurrentAnimationId(CreatureObject creature)
    {
        // Animation 10136 counts as playing only while the server animation agrees with it. When
        // they differ, the motion or idle animation is used instead.
        bool targetDeath = creature.AnimationId == 10136
            && creature.ServerAnimation != 10136;
        if (creature.Animation is not null && !targetDeath)
        {
            return creature.AnimationId ?? -1;
        }

        if (creature.Moving)
        {
            return CombatRules.MotionAnimationId(this, creature, creature.MovingAtRun);
        }

        return creature.IdleState.Current ?? IdleRules.IdleAnimationId(this, creature);
    }

    /// <summary>
    /// Whether a creature counts as standing still for the perception checks: not moving
    /// unless an animation plays, and its current animation not a movement one.
    /// </summary>
    public bool IsStationary(CreatureObject creature)
    {
        // A creature that is moving but playing a one-shot animation counts as still, unless that
        // animation is a movement one.
        return (creature.Animation is not null || !creature.Moving) && !IsMovementAnimation(CurrentAnimationId(creature));
    }

    /// <summary>The animations the perception checks count as moving.</summary>
    public static bool IsMovementAnimation(int id) => id is >= 10002 and <= 10004 or 10078 or 10079
        or >= 10084 and <= 10087 or 10093 or 10094 or 10133;

    /// <summary>Whether a traced check's score for this pair changed since it was last traced, recording the new one.</summary>
    private bool TraceCheckChanged(CreatureObject perceiver, CreatureObject target, bool spot, int score)
    {
        (uint, uint, bool) key = (perceiver.Id, target.Id, spot);
        // Only a changed score is traced, so the same check repeated every tick does not flood the
        // log.
        if (_tracedChecks.TryGetValue(key, out int last) && last == score)
        {
            return false;
        }

        _tracedChecks[key] = score;
        return true;
    }

    /// <summary>
    /// The perceiver's awareness rank against a target, halved unless the perceiver's
    /// detect mode is 1 or 2.
    /// </summary>
    public int EffectiveAwareness(CreatureObject perceiver, CreatureObject target)
    {
        int rank = CharacterRules.SkillRank(this, perceiver, Skill.Awareness, target);
        // Halving uses integer division. Example: rank 7 gives 3.
        return GetDetectMode(perceiver) is 1 or 2
            ? rank
            : rank / 2;
    }

    /// <summary>The terms of a spot check: awareness and roll against stealth, with the standing-still, distance, rear arc, and combat modifiers.</summary>
    public DetectionTerms SpotTerms(CreatureObject perceiver, CreatureObject target, int stealthRank, float distance)
    {
        int rear = 0;
        // The rear-arc penalty applies only when the leader is the target and someone else is
        // looking.
        if (!ReferenceEquals(perceiver, Leader) && ReferenceEquals(target, Leader))
        {
            Vector3 forward = new(-MathF.Sin(perceiver.Facing), MathF.Cos(perceiver.Facing), 0f);
            Vector3 toTarget = target.Position - perceiver.Position;
            // When both stand on the same spot, the check uses the facing direction, giving an
            // alignment of 1, which is never rear.
            float alignment = Vector3.Dot(toTarget.LengthSquared() > 0f ? Vector3.Normalize(toTarget) : forward, forward);
            // Below -0.707 (cos 135°) the target is within 45° of directly behind, and the
            // perceiver takes -5.
            if (alignment < -0.707f)
            {
                rear = -5;
            }
        }

        // The distance penalty is -1 per full 3 units beyond 6. Example: 12 units gives 4, so -2.
        float walked = distance / 3f;
        return new DetectionTerms(EffectiveAwareness(perceiver, target), perceiver.SpotRoll, stealthRank,
            target.StealthSpotRoll, IsStationary(perceiver) ? 5 : 0,
            IsStationary(target) ? 5 : 0,
            walked > 2f ? -(int)(walked - 2f) : 0, rear,
            perceiver.InCombat ? -10 : 0, 0, 0, 0);
    }

    /// <summary>The terms of a listen check: awareness and roll against stealth, minus distance, with the creature's size and <paramref name="wall" />.</summary>
    public DetectionTerms ListenTerms(CreatureObject perceiver, CreatureObject target, int stealthRank, float distance, int wall = 0)
    {
        return new DetectionTerms(EffectiveAwareness(perceiver, target), perceiver.ListenRoll, stealthRank,
            target.StealthListenRoll, IsStationary(perceiver) ? 5 : 0,
            IsStationary(target) ? 5 : 0,
            (int)(-distance / 3f),
            0,
            perceiver.InCombat ? -10 : 0,
            ModListenCheck,
            SizeListenModifier(CharacterSheet.CreatureSize(this, target)),
            wall);
    }

    /// <summary>The listen modifier for a creature's size category.</summary>
    public static int SizeListenModifier(int sizeCategory) => sizeCategory switch
    {
        1 => -8,
        2 => -4,
        4 => 4,
        5 => 8,
        _ => 0,
    };

    /// <summary>
    /// The spot check: false while invisible, blind, or out of sight range unless the
    /// target always updates; true with true seeing, for an unstealthed target, or a
    /// stealth rank of 0; otherwise the check decides.
    /// </summary>
    private bool Spot(CreatureObject perceiver, CreatureObject target, float distance, float sight, bool invisible, bool feedback = true)
    {
        // ForceAlwaysUpdate lifts only the range limit; invisibility and blindness still block the
        // spot.
        if (invisible || perceiver.Blind || (distance > sight && !target.ForceAlwaysUpdate))
        {
            return false;
        }

        if (perceiver.TrueSeeing || !target.StealthMode)
        {
            return true;
        }

        int rank = CharacterRules.SkillRank(this, target, Skill.Stealth, perceiver);
        // A target with stealth rank 0 is always spotted, with no roll.
        if (rank == 0)
        {
            return true;
        }

        // The target's stealth rolls may not exist yet, so they are made before the terms read
        // them.
        MakeConstructorRolls(target);
        DetectionTerms t = SpotTerms(perceiver, target, rank, distance);
        // The check succeeds at a score of 1 or more; a score of 0 fails.
        bool seen = t.Score >= 1;
        if (TraceDetection && TraceCheckChanged(perceiver, target, true, t.Score))
        {
            Log($"[trace] {Time:0.00}s spot {perceiver} → {target}: awareness {t.AwarenessTotal} vs stealth {t.StealthTotal} ({t.Describe()}) d {distance:0.0}: {(seen ? "seen" : "not seen")}");
        }

        // Feedback shows only for a successful spot that involves the leader, on either side.
        if (seen && feedback && (ReferenceEquals(perceiver, Leader) || ReferenceEquals(target, Leader)))
        {
            SpotFeedback(perceiver, target, t);
        }

        return seen;
    }

    /// <summary>
    /// The listen check: a silenced target makes no noise, an invisible target or a blind
    /// listener is heard only within attack range, and the target must be within hearing;
    /// stealth then rests on the check.
    /// </summary>
    private bool Listen(CreatureObject perceiver, CreatureObject target, float distance, float hearing, bool invisible)
    {
        if (target.Silenced)
        {
            return false;
        }

        // Invisibility or blindness shrinks hearing to attack range. The hearing-range check below
        // applies as well.
        if ((invisible || perceiver.Blind)
            && distance > CombatRules.AttackRange(this, perceiver, target))
        {
            return false;
        }

        if (distance > hearing)
        {
            return false;
        }

        if (!target.StealthMode)
        {
            return true;
        }

        int rank = CharacterRules.SkillRank(this, target, Skill.Stealth, perceiver);
        if (rank == 0)
        {
            return true;
        }

        MakeConstructorRolls(target);
        DetectionTerms t = ListenTerms(perceiver, target, rank, distance, ListenWallTerm(perceiver, target));
        bool heard = t.Score >= 1;
        if (TraceDetection && TraceCheckChanged(perceiver, target, false, t.Score))
        {
            Log($"[trace] {Time:0.00}s listen {perceiver} → {target}: {t.Describe()} d {distance:0.0}: {(heard ? "heard" : "not heard")}");
        }

        return heard;
    }

    /// <summary>The feedback of a spot: the result, then the awareness breakdown with its standing-still, distance, rear arc, and combat modifiers, then the stealth breakdown.</summary>
    private void SpotFeedback(CreatureObject perceiver, CreatureObject target, DetectionTerms t)
    {
        TlkFile tlk = Data.Tlk;
        // <CUSTOM0> to <CUSTOM3> are filled in order: the name, the total, the roll and the rank.
        string Breakdown(uint strRef, string name, int total, int roll, int rank) => tlk.GetString(strRef)
            .Replace("<CUSTOM0>", name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", total.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", roll.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", rank.ToString(), StringComparison.Ordinal);
        void Modifier(System.Text.StringBuilder line, uint strRef, int value)
        {
            // Modifiers of zero are left out of the breakdown.
            if (value != 0)
            {
                line.Append(", ").Append(tlk.GetString(strRef).Replace("<CUSTOM0>", value.ToString(), StringComparison.Ordinal));
            }
        }

        Feedback(tlk.GetString(DetectsStrRef)
            .Replace("<CUSTOM0>", perceiver.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", target.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM2>", t.AwarenessTotal.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", t.StealthTotal.ToString(), StringComparison.Ordinal), true);
        System.Text.StringBuilder awareness = new(Breakdown(AwarenessBreakdownStrRef,
            perceiver.Name, t.AwarenessTotal, t.Roll, t.Awareness));
        Modifier(awareness, StandingStillModifierStrRef, t.PerceiverStill);
        Modifier(awareness, DistanceModifierStrRef, t.Distance);
        Modifier(awareness, RearArcModifierStrRef, t.RearArc);
        Modifier(awareness, CombatModifierStrRef, t.Combat);
        Feedback(awareness.ToString(), false);
        System.Text.StringBuilder stealth = new(Breakdown(StealthBreakdownStrRef,
            target.Name, t.StealthTotal, t.StealthRoll, t.StealthRank));
        // The target gets only the standing-still modifier; there is no distance, rear or combat
        // term for stealth.
        if (t.TargetStill != 0)
        {
            stealth.Append(", ").Append(tlk.GetString(StandingStillModifierStrRef)
                .Replace("<CUSTOM0>", t.TargetStill.ToString(), StringComparison.Ordinal));
        }

        Feedback(stealth.ToString(), false);
    }
}
