using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDa;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Shared;
using Pelbenia.Core.Formats.Itp;
using Pelbenia.Core.Input;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Runtime;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private bool InConversation(CreatureObject creature)
    {
        Conversation conversation = Conversation;
        return conversation != null && !conversation.Ended
            && (ReferenceEquals(conversation.Owner, creature) || ReferenceEquals(conversation.DialogPc, creature) || ReferenceEquals(creature.JoinedDialogue, conversation));
    }

    /// <summary>
    /// A party member choosing a skill from the menu or a hotkey: used only when the creature has the skill.
    /// A refused request by the leader answers with a feedback line. A skill without behaviour here is logged
    /// once.
    /// </summary>
    public bool UseSkill(CreatureObject user, Skill skill)
    {
        if (!CharacterRules.HasSkill(this, user, skill))
        {
            // Only the leader's refusals are shown; those of other members fail silently.
            if (ReferenceEquals(user, Leader))
                Feedback(Data.Tlk.GetString(1435), red: false);

            return false;
        }
        // Any other skill still returns true, since the creature has it.
        if (skill == Skill.Stealth)
            ToggleStealthActivity(user);
        else
            LogOnce($"UseSkill: skill {skill} isn't implemented");

        return true;
    }

    /// <summary>
    /// Once the party has been widened or thinned: ends the stealth of the leader and of every live party
    /// member. <paramref name="quiet"/> is passed on to each ending.
    /// </summary>
    public void RefreshPartyMembers(bool quiet = false)
    {
        // The leader is ended first, even when it isn't listed among Party.Members.
        CreatureObject leader = Leader;
        if (leader != null)
            EndStealth(leader, quiet);

        foreach (int id in Party.Members)
        {
            if (_partyCreatures.TryGetValue(id, out CreatureObject member) && !member.Destroyed)
                EndStealth(member, quiet);
        }
    }

    /// <summary>Whether the item is a stealth unit. A destroyed item is none.</summary>
    public bool IsStealthUnit(ItemObject item) =>
        item != null && !item.Destroyed && item.BaseInt(Data, "itemtype") == StealthUnitItemType;

    /// <summary>
    /// Whether a creature has a way of going stealthy at all: outside restrict mode, with the stealth skill,
    /// and with a stealth unit in one of its two equipment slots or a TSL cloak.
    /// </summary>
    public bool CanToggleStealth(CreatureObject creature) =>
        creature != null && RestrictMode == 0 && CharacterRules.HasSkill(this, creature, Skill.Stealth)
        && (IsStealthUnit(creature.Equipment.GetValueOrDefault(OnHitInstantDeath))
            || IsStealthUnit(creature.Equipment.GetValueOrDefault(17))
            || HasTslCloak(this, creature));

    /// <summary>
    /// Whether a creature may go stealthy under TSL's rules: the personal cloaking shield feat where the
    /// module's feats allow it, or any rank of Force camouflage where its powers do.
    /// </summary>
    internal static bool HasTslCloak(GameWorld world, CreatureObject creature) =>
        TslRules.Feats(world.Data) && creature.HasFeat(PersonalCloakingShieldFeat) // The personal cloaking shield.
        || TslRules.Powers(world.Data) && KnowsForceCamouflage(creature);           // The Force camouflage power, any rank of it.

    /// <summary>Whether a creature knows any rank of the Force camouflage power.</summary>
    internal static bool KnowsForceCamouflage(CreatureObject creature) =>
        CombatRules.KnowsPower(creature, ForceCamouflage)
        || CombatRules.KnowsPower(creature, ImprovedForceCamouflage)
        || CombatRules.KnowsPower(creature, MasterForceCamouflage);

    /// <summary>
    /// Putting the party leader into or out of stealth: unavailable when the leader can't toggle it, refused
    /// while more than one member is in the party outside solo mode, otherwise sent. Returns what happened.
    /// </summary>
    public StealthRequest RequestStealthToggle()
    {
        CreatureObject leader = Leader;
        if (leader == null || !CanToggleStealth(leader))
            return StealthRequest.Unavailable;

        // Outside solo mode the whole party would have to sneak, so the toggle is only sent for a
        // lone leader.
        if (!Party.SoloMode && PartyMembers.Count > 1)
            return StealthRequest.NeedsSoloMode;

        SendStealthToggle();
        return StealthRequest.Sent;
    }

    /// <summary>Sends the stealth toggle for the party leader -- the entry <see cref="RequestStealthToggle"/>
    /// reaches through.</summary>
    public void SendStealthToggle()
    {
        CreatureObject leader = Leader;
        if (leader != null)
            UseSkill(leader, Skill.Stealth);
    }

    /// <summary>
    /// The visible half of entering or leaving stealth: the looping stealth look (or the fade-out effect),
    /// mirrored on the creature's assigned puppet, and the look-up animation, which <paramref name="quiet"/>
    /// skips. A no-op when asked for the state the creature's already in.
    /// </summary>
    private void ApplyStealthVisuals(CreatureObject creature, bool on, bool quiet)
    {
        // Guards against stacking a second looping look or playing the fade-out twice.
        if (creature.Presentation.StealthShown == on)
            return;

        int look = StealthLookRow;
        if (on)
        {
            PlaySoundSet(creature, 21, SoundSetSource.Client);
            // Each effect takes a fresh id so it can later be ended one at a time through
            // VisualEffectEnded.
            long id = _nextEffectId++;
            creature.Presentation.StealthLooks.Add((id, look));
            RaiseVisualEffect(new VisualEffectPlayed(id, look, creature, creature.Position, Looping: true));
        }
        else
        {
            RemoveStealthLooks(creature, look);
            long id = _nextEffectId++;
            RaiseVisualEffect(new VisualEffectPlayed(id, 8001, creature, creature.Position));
        }

        if (creature.AssignedPup >= 0)
        {
            CreatureObject pup = PupObject(creature.AssignedPup);
            // A puppet that is the creature itself would get the look twice, so it is skipped.
            if (pup != null && !ReferenceEquals(pup, creature))
            {
                if (on)
                {
                    long id = _nextEffectId++;
                    pup.Presentation.StealthLooks.Add((id, look));
                    RaiseVisualEffect(new VisualEffectPlayed(id, look, pup, pup.Position, Looping: true));
                }
                else
                {
                    RemoveStealthLooks(pup, look);
                    long id = _nextEffectId++;
                    RaiseVisualEffect(new VisualEffectPlayed(id, 8001, pup, pup.Position));
                }
            }
        }

        if (!quiet && !creature.IsDead)
        {
            string clip = CombatRules.Clip(this, creature, 10136);
            if (clip != null && CreatureHasAnimation(creature, clip))
                QueueOneShot(creature, clip, 10136, holdFinal: false, idleNext: false);
        }

        // Set only after all effects are raised, so the early-out above reflects what is actually
        // shown.
        creature.Presentation.StealthShown = on;
        if (ReferenceEquals(creature, Leader))
            PlaySoundAt(StealthPlayerSound, creature.Position, SoundGroup.Gui, creature, "stealth");
    }

    /// <summary>The stealth look's visual row: the distortion row with frame buffer effects on, the stealth
    /// field row with them off.</summary>
    public int StealthLookRow => FrameBufferEffects ? DistortionVisual : StealthFieldVisual;

    /// <summary>The frame buffer effects toggle. Every party member's running stealth look on the old row is
    /// ended and replayed on the new one under a fresh id.</summary>
    public void SetFrameBufferEffects(bool on)
    {
        if (FrameBufferEffects == on)
            return;

        int before = StealthLookRow;
        FrameBufferEffects = on;
        int after = StealthLookRow;
        // Only party members' looks are swapped; other creatures keep their looks on the old row.
        foreach (GameObject obj in Objects)
        {
            if (obj is not CreatureObject creature || !creature.Presentation.StealthLooks.Any() || !IsPartyMember(creature))
                continue;

            List<(long Id, int Row)> looks = creature.Presentation.StealthLooks;
            for (int i = 0; i < looks.Count; i++)
            {
                // Looks on any other row are left alone.
                if (looks[i].Row != before)
                    continue;

                VisualEffectEnded?.Invoke(looks[i].Id, creature);
                long replacement = _nextEffectId++;
                // The entry is replaced in place, so the list keeps its length while it is walked.
                looks[i] = (replacement, after);
                RaiseVisualEffect(new VisualEffectPlayed(replacement, after, creature, creature.Position, Looping: true));
            }
        }
    }

    private void RemoveStealthLooks(CreatureObject creature, int row)
    {
        List<(long Id, int Row)> looks = creature.Presentation.StealthLooks;
        // Walks backwards so RemoveAt doesn't shift entries that are still to be checked.
        for (int i = looks.Count - 1; i >= 0; i--)
        {
            if (looks[i].Row != row)
                continue;

            long id = looks[i].Id;
            looks.RemoveAt(i);
            VisualEffectEnded?.Invoke(id, creature);
        }
    }


    /// <summary>The `ifo` of the module's data; null until one is loaded.</summary>
    public GffStruct ModuleIfoSource { get; internal set; }

    /// <summary>The `git` instance data of the area instance; null until an area is loaded.</summary>
    public GffStruct AreaGitSource { get; internal set; }

    /// <summary>The raw area descriptor (`are`) of the current area instance; null until an area is loaded.</summary>
    public byte[] AreaAreBytes { get; set; }

    /// <summary>The next identifier a visual effect will be assigned.</summary>
    public long NextEffectId => _nextEffectId;

    /// <summary>Hoists <see cref="NextEffectId"/> up to a loaded save's, never down.</summary>
    internal void RaiseNextEffectId(long next) => _nextEffectId = Math.Max(_nextEffectId, next);

    /// <summary>Delayed scripts with their due time, caller and sequence number.</summary>
    internal IReadOnlyList<(double At, ScriptClosure Closure, uint Caller, long Seq)> DelayedCommands => _delayed;
    /// <summary>
    /// The sequence number orders commands that fall due at the same time.
    /// </summary>
    internal void ScheduleAt(double time, ScriptClosure closure, uint caller) => _delayed.Add((time, closure, caller, NextEventSeq()));

    /// <summary>
    /// The template each recorded creature was spawned from, keyed by its saved id, while a save is restored.
    /// </summary>
    internal IReadOnlyDictionary<uint, string> RestoringTemplates { get; set; }

    /// <summary>True while the current module is a loaded save rather than a fresh one.</summary>
    public bool RestoredFromSave { get; internal set; }

    /// <summary>
    /// Uses a quick-slot entry. A shift click disengages first. An unusable or refused entry answers with its
    /// reason; out of combat mode the leader's scheduled attacks and actions are cleared first. Forms, AI
    /// states and mod actions are applied as such; otherwise the item is used, or the force power ordered,
    /// on the leader.
    /// </summary>
    public QuickSlotResult UseQuickSlot(CreatureObject leader, ActionBarEntry entry, bool shift,
        Action<int, Action> tutorial = null)
    {
        if (shift)
            Disengage(leader);

        if (entry == null)
            return new QuickSlotResult(shift, QuickSlotOutcome.Nothing, 0);

        if (!entry.Usable)
            return new QuickSlotResult(shift, QuickSlotOutcome.Unusable, ActionBar.ReasonStrRef(entry.Reason));

        int refused = ActionBar.RefusedAtUse(this, leader, entry);
        if (refused != 0)
        {
            if (Trace) Log($"[trace] {leader}: quick slot {entry.Item?.TemplateResRef} refused (CanUseItem): {refused}");
            return new QuickSlotResult(shift, QuickSlotOutcome.Unusable, refused);
        }

        bool combat = leader.CombatMode;
        if (!combat)
        {
            // Out of combat mode a quick slot replaces whatever the leader was doing; in combat
            // mode the queue is kept and the use is added to it.
            leader.ScheduledAttacks.Clear(); // An item pressed out of combat mode clears a scheduled attack.
            ClearAllActions(leader);
        }
        else if (IsPaused)
        {
            // A use added while paused only tells the player it is queued.
            ShowPauseReason(ActionBar.ActionAddedStrRef(Data.Install.Game));
        }

        if (Trace)
            Log($"[trace] {leader}: quick slot {entry.Item?.TemplateResRef ?? $"spell {entry.Spell}"} ({(combat ? "combat mode" : "out of combat mode")})");

        QuickSlotOutcome used = combat ? QuickSlotOutcome.CombatModeUsed : QuickSlotOutcome.OutOfCombatModeUsed;
        if (entry.IsForm)
        {
            SetFormFromHud(leader, entry.Spell);
            // A form entry reports its message string only when the spell is a known form, 0
            // otherwise.
            return new QuickSlotResult(shift, used,
                Forms.IsForm(entry.Spell) ? Forms.MessageStrRef(Data, entry.Spell) : 0);
        }

        if (entry.AiState is int state)
            return new QuickSlotResult(shift, used, SetAiBehaviourFromHud(leader, state));

        if (entry.ModEntry is { } mod)
        {
            ModActionEntries.Use(this, leader, mod);
            return new QuickSlotResult(shift, used);
        }

        ItemObject item = entry.Item;
        if (item != null)
        {
            // Items are always used on the leader, with no property chosen.
            SendItemUse(leader, item, cProp: 0, oTarget: leader);
        }
        else if (entry.Spell >= 0)
        {
            OrderForcePower(leader, entry.Spell, leader, tutorial: tutorial);
        }

        return new QuickSlotResult(shift, used);
    }
    /// <summary>True while the credit roll is running.</summary>
    public bool CreditsInProgress { get; private set; }
    /// <summary>Raised when the roll starts, with its background, its music and whether movie mode is on.</summary>
    public event Action<CreditsRequest> CreditsRequested;
    /// <summary>Raised when the roll ends, so the UI can leave.</summary>
    public event Action CreditsEnded;
    /// <summary>Raised when the dialog's ambient track should fade out, with the fade's length in seconds.</summary>
    public event Action<float> DialogAmbientTrackFading;

    /// <summary>
    /// Starts the credit roll: stops the music and raises <see cref="CreditsRequested"/>. False when a roll
    /// is already running.
    /// </summary>
    public bool StartCreditSequence(bool transparentBackground, string music)
    {
        // A second start while a roll runs is refused, so the music isn't stopped again and
        // CreditsRequested isn't raised twice.
        if (CreditsInProgress)
            return false;

        if (Trace)
            Log($"[trace] {Time:0.00}s credits start (background {(transparentBackground ? "none" : "black")}, music '{music}'{(Movies.MovieMode ? ", movie mode" : "")})");

        Music?.StopAll();
        CreditsInProgress = true;
        CreditsRequested?.Invoke(new CreditsRequest(transparentBackground, music, Movies.MovieMode));
        return true;
    }
    /// <summary>Ends the roll, returns the UI to the game and ends movie mode.</summary>
    public void EndCreditSequence()
    {
        if (!CreditsInProgress)
            return;

        if (Trace)
            Log($"[trace] {Time:0.00}s credits end");

        // The calling conversation's ambient track fades out with the roll.
        if (DialogAmbientTrack.Length > 0)
        {
            DialogAmbientTrack = "";
            DialogAmbientTrackFading?.Invoke(0.5f);
        }
        // The flag is cleared before CreditsEnded is raised, so a handler that starts a new roll
        // isn't refused.
        CreditsInProgress = false;
        CreditsEnded?.Invoke();
        Movies.EndMovieMode();
    }

    /// <summary>Moves a live player character into a private faction of its own.</summary>
    public void RemoveFromParty(GameObject obj)
    {
        if (obj is not CreatureObject creature || !creature.IsPC || obj.Destroyed)
            return;

        // Private faction ids start past the faction matrix, so they never collide with a faction
        // the matrix defines; each call takes a fresh id and none is reused.
        if (_nextPrivateFaction < FactionMatrix.Count)
            _nextPrivateFaction = FactionMatrix.Count; // Original factions keep their ids.
        int privateFaction = _nextPrivateFaction++;
        _privateFactions[creature.Id] = privateFaction;
        if (Trace)
            Log($"[trace] RemoveFromParty: {creature} now alone in faction {privateFaction}");
    }
    /// <summary>Moves a creature to a faction: a private faction some other creature already holds is joined
    /// as a private one, any other id is set on the creature.</summary>
    internal void JoinFaction(CreatureObject creature, int faction)
    {
        // The old private membership is dropped first, so a creature belongs to at most one
        // private faction and the ContainsValue check below doesn't see the creature itself.
        _privateFactions.Remove(creature.Id);
        // An id inside the matrix, or a private id nobody holds, becomes the creature's ordinary
        // faction; only a private id already held by another creature keeps the creature in that
        // private group.
        if (faction < FactionMatrix.Count || !_privateFactions.ContainsValue(faction))
            creature.Faction = faction;
        else
            _privateFactions[creature.Id] = faction;
    }
    public int FactionIdOf(GameObject obj)
    {
        return obj is CreatureObject creature && _privateFactions.TryGetValue(creature.Id, out var privateFaction)
            ? privateFaction
            : Factions.FactionOf(this, obj);
    }

    /// <summary>
    /// The mean of the target's reputation with every live creature in the source's faction, clamped to
    /// 0-100; 0 for an empty faction, -1 for no source creature.
    /// </summary>
    public int FactionAverageReputation(GameObject source, GameObject target)
    {
        if (source is not CreatureObject sourceCreature)
            return -1;

        int faction = FactionIdOf(sourceCreature);
        long total = 0;
        int count = 0;
        foreach (GameObject obj in Objects)
        {
            if (obj is not CreatureObject creature || creature.Destroyed || FactionIdOf(creature) != faction)
                continue;

            count++;
            // Every member is counted even when the target is missing or destroyed, so the average
            // then comes out as 0 rather than the empty-faction case.
            if (target is CreatureObject targetCreature && !target.Destroyed)
                total += Factions.Reputation(this, targetCreature, creature);
        }

        // Integer division truncates before the clamp: reputations 50, 51 and 52 over three
        // members give 51, and a total of 101 over two gives 50.
        return count == 0 ? 0 : (int)Math.Clamp(total / count, 0L, 100L);
    }
    /// <summary>
    /// The player's death: the module's OnPlayerDeath is deferred, so a death inside a script chain waits
    /// its turn.
    /// </summary>
    private void PostPlayerDeath(CreatureObject creature)
    {
        uint id = creature.Id;
        if (Trace)
            Log($"[trace] {Time:0.00}s OnPlayerDeath posted for {creature}");

        // Deferred rather than fired at once, so a death reached from inside a running script
        // chain fires OnPlayerDeath only once that chain has unwound; the id is captured because
        // the creature may be gone by then.
        _deferred.Enqueue(() =>
        {
            LastPlayerDied = id;
            FireEvent(Module, "Mod_OnPlrDeath");
        });
    }
    private void DrainDeferredIfIdle()
    {
        // Deferred work runs only outside any script, keeping script calls from nesting inside one
        // another.
        if (_scriptDepth == 0)
            RunDeferred();
    }

    /// <summary>
    /// The change creature takes the match creature's head row from the appearance table.
    /// </summary>
    public void DuplicateHeadAppearance(GameObject change, GameObject match)
    {
        if (change is not CreatureObject puppet || match is not CreatureObject source
            || Pelbenia.Core.Game.ObjectAppearance.HeadRow(Data.Get2DA("appearance"), source.AppearanceType,
                source.UseBackupHead, 255) is not { } headKey)
        {
            return;
        }

        // Only the low byte of the head key is a head row.
        int head = headKey & 255;
        if (Trace)
            Log($"[trace] DuplicateHeadAppearance: {puppet} takes head row {head} from {source}");

        // Setting the same head again raises no appearance change.
        if (puppet.DuplicatingHead == head)
            return;

        puppet.DuplicatingHead = head;
        puppet.RaiseAppearanceChanged();
    }

    #region Floating text

    private void WireRewardHooks()
    {
        Damaged += SendDamageText;
        Healed += SendHealText;
    }

    internal void RaiseFloatingText(GameObject obj, FloatingTextKind kind, int value) =>
        FloatingText?.Invoke(obj, kind, value);

    // Damage dealt by the leader shows the amount; damage taken by the leader shows what was lost.
    private void SendDamageText(CreatureObject target, GameObject source, int amount, int lost)
    {
        // Damage of zero or less shows nothing, nor does damage while there is no leader.
        if (amount <= 0 || Leader is not { } leader)
            return;

        if (ReferenceEquals(source, leader))
            RaiseFloatingText(target, FloatingTextKind.Damage, amount);
        else if (ReferenceEquals(target, leader))
            RaiseFloatingText(target, FloatingTextKind.Damage, lost);
    }

    private void SendHealText(CreatureObject creature, int healed)
    {
        // A heal on a creature still down shows no number.
        if (creature.IsDead || creature.CurrentHitPoints < 1)
            return;

        if (!ReferenceEquals(creature, Leader) && !IsPartyMember(creature))
            return;

        RaiseFloatingText(creature, FloatingTextKind.Heal, healed);
    }

    // Only the leader's misses are shown.
    private void SendMissText(CreatureObject attacker, GameObject target, int result)
    {
        if (!ReferenceEquals(attacker, Leader) || CombatRules.Hits(result))
            return;
        RaiseFloatingText(target, FloatingTextKind.Miss, 0);
    }

    #endregion

    /// <summary>The galaxy map screen, created on first use.</summary>
    public GalaxyMapScreenState GalaxyMapScreen => _galaxyMapScreen ??= new GalaxyMapScreenState(this);

    /// <summary>Raised by a script's EndGame request, with whether the end-game box is shown.</summary>
    public event Action<bool> EndGameRequested;
    /// <summary>Raised when the party-killed message is shown.</summary>
    public event Action PartyWiped;
    /// <summary>Raised when the whole party is down, with the last member down (or null).</summary>
    public event Action<CreatureObject> PartyKilledCamera;
    /// <summary>Raised once this game is over and it returns to the main menu.</summary>
    public event Action GameOverEnded;

    /// <summary>The party-killed message has been shown.</summary>
    public bool PartyIsWiped { get; private set; }

    /// <summary>True when the game over came from an EndGame request before any wipe.</summary>
    public bool GameOverByEndGame { get; private set; }

    /// <summary>True from the game-over moment on.</summary>
    public bool GameOver => _gameOverFlag || GameEnded;
    /// <summary>True while the end-to-menu delay is still counting down.</summary>
    public bool EndGamePending => _endRequest && _endDelay > 0f;
    /// <summary>True once the game-over's return to the main menu happened.</summary>
    public bool GameEnded { get; private set; }

    /// <summary>Advances by a real frame's time: a frame longer than the 1/30 s step is split into at most
    /// eight equal updates.</summary>
    public void AdvanceFrame(float dt)
    {
        // A frame of 1/30 s or less is a single update.
        if (dt <= 1f / 30f)
        {
            Update(dt);
            return;
        }

        // A frame just over a whole number of steps is not split one step more: 0.1 s at 1/30 s
        // steps gives 3 updates of about 0.033 s, and a 1 s frame is capped at 8 updates of 0.125
        // s, so the world runs behind real time on very long frames.
        int steps = Math.Min(8, (int)MathF.Ceiling(dt / (1f / 30f) - MinimumDuration));
        float chunk = dt / steps;
        // Stops splitting as soon as the game ends, so no further updates run after the return to
        // the main menu.
        for (int i = 0; i < steps && !GameEnded; i++)
            Update(chunk);
    }

    /// <summary>Advances the whole world by dt seconds.</summary>
    public void Update(float dt)
    {
        if (GameEnded)
            return;

        bool gameOverFrame = false;
        // A fault in the game-over step is caught and logged so the rest of the frame still runs.
        try { gameOverFrame = UpdateGameOver(dt); }
        catch (Exception ex) when (Faults.Catch("World.GameOver", ex)) { }

        if (gameOverFrame)
            return;

        UpdateFrame(dt);
        Pass("World.ServerAnimations", static w => w.SendServerAnimations());
        ServerFrame++;

        Pass("World.ScreenFade", dt, static (w, c) => w.AdvanceScreenFade(c));
    }

    private bool UpdateGameOver(float dt)
    {
        // A wipe or EndGame waits for its screen fade to run out (or for an end request already
        // set) and for the delay to reach zero before it turns into the return to the menu.
        if (_gameOverFlag && (!ScreenFadeRunning || _endRequest) && _endDelay <= 0f)
        {
            _gameOverFlag = false;
            RaiseFade(false, 0f, 0f, Vector3.Zero);
            _endRequest = true;
            _endDelay = 0f;
            _endToMenu = true;
        }
        if (!_endRequest)
            return false;

        if (_endDelay > 0f)
        {
            // The first frame of a pending end shows the party-killed box when it isn't shown yet;
            // the delay starts counting only from the next frame.
            if (!PartyIsWiped && _endToMenu)
                ShowPartyKilledMessage("[game over] EndGame(TRUE): the game-over box");
            else if (!IsPaused) // The delay doesn't run while the game is paused.
                _endDelay -= dt;
            return false;
        }

        // A fresh game-over set during the countdown holds the return until that flag has been
        // handled above.
        if (_gameOverFlag)
            return false;

        _endRequest = false;
        GameEnded = true;
        Log("[game over] back to the main menu");
        GameOverEnded?.Invoke();
        // True tells Update to skip the rest of this frame's world update.
        return true;
    }

    /// <summary>A script's EndGame: with the end-game box shown, the game returns to the main menu 5 s
    /// later.</summary>
    internal void RequestEndGame(bool showEndGameGui)
    {
        // Raised even when no box is shown or the game has already ended.
        EndGameRequested?.Invoke(showEndGameGui);
        if (!showEndGameGui || GameEnded)
            return;

        // A wipe that came first keeps the game over counted as a wipe.
        if (!PartyIsWiped)
            GameOverByEndGame = true;
        _endRequest = true;
        _endDelay = 5f;
        _endToMenu = true;
        _gameOverFlag = true;
        Log($"[game over] EndGame(TRUE): the main menu in {_endDelay:0} s after the box");
        // The auto-pause would otherwise stop the 5 s delay from counting down.
        ReleaseAutoPauseForGameOver();
    }

    private void ReleaseAutoPauseForGameOver()
    {
        if ((PausedBy & PauseSource.AutoPause) != 0)
        {
            Log("[game over] the auto-pause released");
            Unpause(PauseSource.AutoPause);
        }
    }

    private void WipeParty()
    {
        // Only the first wipe counts; later ones, or a wipe after an EndGame, do nothing.
        if (GameOver)
            return;
        _gameOverFlag = true;
        ReleaseAutoPauseForGameOver();
        ShowPartyKilledMessage("[party] the whole party is down");
        Log("[game over] wipe camera on " + (LastPartyMemberDown?.Tag ?? "nobody (held)"));
        PartyKilledCamera?.Invoke(LastPartyMemberDown);
        // A 12 s wait before a 1 s fade; the return to the menu waits until the fade has run out.
        RaiseFade(true, 12f, 1f, Vector3.Zero);
    }

    private void ShowPartyKilledMessage(string logLine)
    {
        PartyIsWiped = true;
        Log(logLine);
        PartyWiped?.Invoke();
    }
    public bool GameOverMenuKey()
    {
        // Only while a game-over is pending and the leader is dead; it shortens the running fade
        // to none before a 0.5 s fade.
        if (!_gameOverFlag || Leader is not { IsDead: true })
            return false;

        RaiseFade(true, 0f, 0.5f, Vector3.Zero);
        Log("[game over] menu key: the fade cut to 0.5 s");
        return true;
    }

    /// <summary>
    /// While set, the screen fade's timeline doesn't advance.
    /// </summary>
    public bool ScreenFadeHeld { get; set; }

    /// <summary>True while the screen fade's wait plus fade hasn't run out.</summary>
    public bool ScreenFadeRunning => _screenFadeElapsed != 0f && _screenFadeElapsed <= _screenFadeLength;

    private void StartScreenFade(float wait, float run)
    {
        // Starts just above zero, since ScreenFadeRunning treats an elapsed time of exactly 0 as
        // no fade.
        _screenFadeElapsed = 0.1f;
        _screenFadeLength = Math.Max(0f, wait) + Math.Max(0f, run);
        _screenFadeJustStarted = true;
    }

    private void AdvanceScreenFade(float dt)
    {
        if (_screenFadeLength < 0f)
            return;

        // The frame that started the fade doesn't advance it, so the fade's first frame counts
        // from 0.1 s.
        if (_screenFadeJustStarted)
        {
            _screenFadeJustStarted = false;
            return;
        }

        if (dt < 5f && !ScreenFadeHeld) // Frames of 5 s or more don't advance the fade.
            _screenFadeElapsed += dt;
    }
    /// <summary>Raised for each new feedback line.</summary>
    public event Action<string> FeedbackAdded;

    public void Feedback(string line, bool red = false)
    {
        // Lines produced while a save is being restored are dropped, so a load doesn't repeat old
        // feedback.
        if (_restoring != null)
            return;

        FeedbackLog.Add(line);
        Messages.AddFeedback(line, red);
        Log("[feedback] " + line);
        FeedbackAdded?.Invoke(line);
    }

    /// <summary>A combat feedback line: added to the combat feed, and outside TSL to the feedback feed too.</summary>
    public void CombatFeedback(string line, bool red = false)
    {
        if (_restoring != null)
            return;
        FeedbackLog.Add(line);
        if (!IsTsl)
            Messages.AddFeedback(line, red, 128u, true);
        Messages.AddCombat(line, red);
        Log("[feedback] " + line);
        FeedbackAdded?.Invoke(line);
    }
    public string FeedbackName(GameObject obj) =>
        !obj.Destroyed && (Leader == null || obj.AreaId == Leader.AreaId) && (obj is not CreatureObject creature || ClientKnows(creature))
            ? obj.Name
            : Data.Tlk.GetString(649); // An unknown object instead.

    /// <summary>Who a dialog's log line is voiced by: the speaker's name for a creature, placeable or door,
    /// no attribution otherwise.</summary>
    public static string DialogLogName(GameObject speaker)
    {
        return speaker?.Kind is ObjectKind.Creature or ObjectKind.Placeable or ObjectKind.Door
            ? speaker.Name
            : "";
    }
    /// <summary>Raised for each scripted UI sound, with its resref.</summary>
    public event Action<string> UiSound;
    public void PlayUiSound(string resRef)
    {
        if (Trace)
            Log($"[trace] {Time:0.00}s ui sound {resRef}");

        UiSound?.Invoke(resRef);
    }

    /// <summary>Mod actions used this run.</summary>
    internal int ModActionUses { get; set; }

    public ScriptMessageBox MessageBox => _messageBox ??= new ScriptMessageBox(this);

    /// <summary>Raised for each script notification, with its type and amount.</summary>
    public event Action<NotificationType, int> Notified;

    /// <summary>Whether script notifications are heard, held, or heard only from the journal.</summary>
    public NotificationHearing NotificationHearing { get; internal set; }

    /// <summary>A module arrival starts holding script notifications (<paramref name="saveLoad"/> for a
    /// loaded save).</summary>
    public void HoldNotificationsForArrival(bool saveLoad) => NotificationHearing = saveLoad
        ? NotificationHearing.SaveLoadSuppressed : NotificationHearing.Suppressed;

    /// <summary>Ends the arrival's hold: notifications are heard again.</summary>
    public void EndArrivalNotificationHold() => NotificationHearing = NotificationHearing.Live;

    /// <summary>A script's own notification into the status summary.</summary>
    public void Notify(NotificationType type, int amount = 0) => Notify(type, amount, journal: false);

    /// <summary>
    /// Adds a notification to the status summary when it is heard -- always while live, and journal ones
    /// while only the journal is heard -- and raises <see cref="Notified"/> either way.
    /// </summary>
    /// <returns>Whether the status summary shows it.</returns>
    private bool Notify(NotificationType type, int amount, bool journal)
    {
        bool audible = NotificationHearing == NotificationHearing.Live
            || journal && NotificationHearing == NotificationHearing.JournalOnly;
        // StatusSummary.Add is called only for heard notifications; Notified is raised even for
        // dropped ones.
        bool show = audible && StatusSummary.Add(type, amount, Data.Install.Game, TslRules.AlignmentFeedback(Data));
        if (Trace)
            Log($"[trace] {Time:0.00}s notification {type} {amount}{(!audible ? " (no panel: dropped)" : show ? "" : " (suppressed)")}");

        Notified?.Invoke(type, amount);
        return show;
    }

    /// <summary>A received item's notification: in TSL its name is always added; elsewhere only when the
    /// notification is shown.</summary>
    public void NotifyItemReceived(ItemObject item, int? count = null)
    {
        int received = count ?? item.StackSize;
        // The item type is compared with PartyPuppetFaction; a missing item type counts as 0.
        bool fromPuppeteer = item.BaseInt(Data, "itemtype").GetValueOrDefault() == PartyPuppetFaction;
        // In TSL the name is added even while notifications are held.
        if (IsTsl)
        {
            StatusSummary.AddReceivedName(item.Name, received, fromPuppeteer);
            Notify(NotificationType.ItemReceived, 0);
        }
        else if (Notify(NotificationType.ItemReceived, 0))
            StatusSummary.AddReceivedName(item.Name, received, fromPuppeteer);
    }

    /// <summary>A journal mutation's notification.</summary>
    internal void NotifyJournal(NotificationType type)
        => Notify(type, 0, journal: true);

    internal bool IsPartyCreature(GameObject obj) => obj is CreatureObject creature && IsPartyMember(creature);

    /// <summary>The tutorial row count of the game.</summary>
    public static int TutorialRowCount(GameKind game) => game == GameKind.TSL ? TslTutorialRows : TutorialRows;

    /// <summary>The size in bytes of the seen-tutorials data of the game.</summary>
    public static int TutorialSeenBytes(GameKind game) => game == GameKind.TSL ? 33 : 6;

    /// <summary>
    /// The column holding a tutorial page's text: message_pc* in TSL, message* otherwise.
    /// </summary>
    public static string TutorialMessageColumn(GameKind game, int page) => game == GameKind.TSL ? $"message_pc{page}" : $"message{page}";

    /// <summary>
    /// A script's tutorial window number as a tutorial row: TSL takes the low byte as it is; otherwise
    /// 0, 1 and 2 map to rows 9, 40 and 42, and anything else to -1.
    /// </summary>
    public static int ScriptTutorialRow(GameKind game, int window) => game == GameKind.TSL ? window & 0xFF : window switch
    {
        0 => 9,
        1 => 40,
        2 => 42,
        _ => -1,
    };
    /// <summary>Raised when a tutorial opens, with its row.</summary>
    public event Action<int> TutorialRequested;
    /// <summary>True while the tutorial window is open.</summary>
    public bool TutorialOpen { get; private set; }

    /// <summary>
    /// The tutorial window opened: pauses the game under its own pause source.
    /// </summary>
    public void TutorialWindowOpened()
    {
        if (TutorialOpen)
            return;

        TutorialOpen = true;
        // When the game is already paused the tutorial takes the in-game dialog source, so closing
        // it doesn't lift a pause it didn't set.
        _tutorialPause = IsPaused ? PauseSource.InGameDialog : PauseSource.TutorialWindow;
        Pause(_tutorialPause, PausedStrRef);
    }

    /// <summary>The tutorial window closed: lifts its pause.</summary>
    public void TutorialWindowClosed()
    {
        if (!TutorialOpen)
            return;

        TutorialOpen = false;
        Unpause(_tutorialPause);
    }

    /// <summary>
    /// Shows a tutorial row when it is allowed, marking it shown. Returns whether it was shown.
    /// </summary>
    public bool ShowTutorial(int row)
    {
        if (!TutorialAllowed(Data, TutorialPopups, Campaign.TutorialsShown, DialogState, row))
            return false;

        // Marked as shown before the window opens, so a second request in the same frame shows
        // nothing; the open is deferred.
        Campaign.TutorialsShown.Add(row);
        Defer(() => TutorialRequested?.Invoke(row));
        return true;
    }
    /// <summary>
    /// True in combat mode while the timer the previous HUD attack set is still running.
    /// </summary>
    public bool AttackOrderTimerRunning => InCombatMode && Time < _attackOrderEnds;

    /// <summary>Outside combat mode the attack-order timer is cleared.</summary>
    private void ClearAttackOrderTimerOutOfCombat()
    {
        if (!InCombatMode)
            _attackOrderEnds = double.NegativeInfinity;
    }

    /// <summary>The HUD attack gate: a press while the attack-order timer runs may show a tutorial instead;
    /// otherwise the attack tutorial may be shown first; otherwise combat mode starts and the timer is set
    /// for 3 s.</summary>
    public HudAttackGate TryHudAttack(CreatureObject leader)
    {
        // A second press while the timer runs is dropped only when tutorial 35 can still be shown;
        // otherwise it goes through.
        if (AttackOrderTimerRunning && ShowTutorial(35))
            return HudAttackGate.Dropped;

        if (ShowTutorial(AttackTutorial))
            return HudAttackGate.AfterTutorial;

        EnterCombatMode(leader);
        // Set after combat mode starts, since AttackOrderTimerRunning only counts in combat mode.
        _attackOrderEnds = Time + 3d;
        return HudAttackGate.Send;
    }

    /// <summary>
    /// Whether tutorial pop-ups are on in the options.
    /// </summary>
    public static bool LoadTutorialPopups(GameOptions options) => options.Game.TutorialPopups;

    /// <summary>
    /// Sets a creature's lightsaber override; with the override on, its hand blades are powered or unpowered
    /// silently.
    /// </summary>
    public void SetLightsaberPowered(CreatureObject creature, bool overrides, bool powered, bool transition)
    {
        creature.LightsaberOverride = overrides;
        creature.ConversationOverride = overrides && Conversation != null;
        creature.ConversationOverrideBusyAt = Time;
        if (overrides)
            SetHandBladesPowered(creature, powered, silent: true, transition, powerSource: false);
    }
    /// <summary>Pays out the accumulated stealth XP to the party, notifies it, and clears and disables the
    /// accumulator.</summary>
    public void AwardStealthXP()
    {
        // A zero balance pays nothing and leaves the accumulator enabled.
        if (!StealthXP.Enabled || StealthXP.Current == 0)
            return;

        // Any fractional part of the balance is dropped.
        int amount = (int)StealthXP.Current;
        AddPartyXP(amount, XpSource.Stealth, skipHook: true);
        Notify(NotificationType.StealthXp, amount);
        StealthXP.Current = 0;
        StealthXP.Enabled = false;
    }

    /// <summary>Arms the perceiver's stealth XP loss timer when it sees a player character or the leader.</summary>
    internal void ArmStealthXpLoss(CreatureObject perceiver, CreatureObject target, CreatureObject leader)
    {
        if (!target.IsPC && !ReferenceEquals(target, leader))
            return;

        perceiver.StealthXpTimerMs = StealthXpLossDelayMs;
        if (Trace || TraceStealth)
            Log($"[trace] {Time:0.00}s stealth xp: {perceiver} saw {target}, loss timer armed");
    }

    private void UpdateStealthXpTimer(CreatureObject creature, float dt)
    {
        if (creature.StealthXpTimerMs == 0)
            return;

        // With the accumulator off, a running timer is cancelled without any loss.
        if (!StealthXP.Enabled)
        {
            creature.StealthXpTimerMs = 0;
            return;
        }

        float elapsedMs = dt * 1000f;
        // A timer that runs out within this frame's time takes the loss this frame; it is never
        // allowed to go below zero.
        if (creature.StealthXpTimerMs > elapsedMs)
        {
            creature.StealthXpTimerMs -= elapsedMs;
            return;
        }

        creature.StealthXpTimerMs = 0;
        StealthXP.TakeLoss();
        if (Trace || TraceStealth)
            Log($"[trace] {Time:0.00}s stealth xp: {creature}'s loss timer ran out, current {StealthXP.Current}");
    }
    /// <summary>
    /// Runs each object's heartbeat when its timer is due. An object without a scheduled heartbeat gets its
    /// timer started; only scheduled ones and triggers fire, and never destroyed objects or dead creatures.
    /// </summary>
    private void UpdateHeartbeats()
    {
        // A copy is walked, so heartbeat scripts can add or destroy objects without disturbing the
        // loop.
        Snapshot(_heartbeatBuffer);
        foreach (GameObject obj in _heartbeatBuffer)
        {
            if (obj is EncounterObject { Active: false }) // No heartbeat for an inactive encounter.
                continue;

            bool scheduled = _nextHeartbeat.TryGetValue(obj.Id, out double next);
            if (scheduled && !ReferenceFrameGrid.Reached(Time, next))
                continue;

            // The timer is started from the due time rather than from now, so a late heartbeat
            // doesn't push later ones back; an object seen for the first time starts from now.
            StartHeartbeatTimer(obj, scheduled ? next : Time);
            // The first pass for a trigger fires at once; other objects wait for their first
            // scheduled time.
            if (scheduled || obj.Kind is ObjectKind.Trigger)
            {
                if (!obj.Destroyed && obj is not CreatureObject { IsDead: true })
                    FireHeartbeat(obj);
            }
        }
    }

    private void FireHeartbeat(GameObject obj)
    {
        if (obj is CreatureObject before)
            StateScripts.BeforeHeartbeat(before);
        FireEvent(obj, ScriptEvents.HeartbeatFor(obj.Kind));
        if (obj is CreatureObject after)
            StateScripts.AfterHeartbeat(after);
    }
}
