using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    // Volume 1 = whisper → 3 m, 2 = talk, 3 = shout → 35 m,
    // 4 = whole area → 1000 m.
    public void SpeakString(GameObject speaker, string text, int volume)
    {
        // Unknown volumes fall through to whole-area range, same as 4. Only volume 3 sets the flag
        // for the out-of-sight 10 m limit below.
        var (range, surrenderOnly) = volume switch
        {
            1 => (3f, false),
            2 => (250f, false),
            3 => (35f, true),
            4 => (1000f, false),
            _ => (1000f, false)
        };
        // The loop runs over a copy, so objects added to or removed from Objects during it don't
        // disturb the iteration.
        foreach (var listener in Objects.OfType<CreatureObject>().ToList())
        {
            if (listener == speaker || listener.Destroyed || listener.IsDead || !listener.Listening)
            {
                continue;
            }
            float dist2 = Vector3.DistanceSquared(listener.Position, speaker.Position);
            // Squared distances are compared to avoid a square root; a shout's 35 m becomes 1225.
            if (dist2 > range * range)
            {
                continue;
            }
            if (speaker is CreatureObject)
            {
                // The listener must have heard the speaker; a shout out of
                // sight carries only within 10 m.
                if (!listener.Perception.TryGetValue(speaker.Id, out var p) || !p.Heard)
                {
                    continue;
                }
                // 100 is 10 m squared: an unseen shouter is heard only when closer than 10 m.
                if (surrenderOnly && !p.Seen && dist2 >= 100f)
                {
                    continue;
                }
            }
            else
            {
                // Other speakers: the listener's own hearing range rules.
                float hearing = PerceptionRanges(listener).secondary;
                // Squared here as well; a 20 m hearing range compares against 400.
                if (dist2 > hearing * hearing)
                {
                    continue;
                }
            }
            var pattern = MatchListenPattern(listener, text);
            // A listener with no matching pattern gets no event at all.
            if (pattern is not { } pat)
            {
                continue;
            }
            var context = new EventContext { LastSpeaker = speaker.Id, ListenPatternNumber = pat };
            // The handler runs later. Each iteration captures its own listener, pat and context,
            // so every closure keeps its own values.
            After(0f, () =>
            {
                // The listener may have been destroyed between the speech and the deferred run.
                if (listener.Destroyed)
                {
                    return;
                }
                listener.DialogLastSpeaker = speaker.Id;
                listener.DialogListenPattern = pat;
                // The dialogue script runs exactly once, either through the party-style path that
                // took the event or directly.
                if (TslPartyStyles.Active(Data) && PartyStyles.BeforeEvent(listener, "ScriptDialogue", context))
                {
                    PartyStyles.RunTaken(listener, () => RunScript(DialogueScriptOf(listener), listener.Id, context));
                    return;
                }
                RunScript(DialogueScriptOf(listener), listener.Id, context);
            });
        }
    }

    // The number of the first listen pattern matching the heard text.
    private static int? MatchListenPattern(CreatureObject listener, string text)
    {
        // Pattern order decides which number wins when several patterns match the text.
        foreach (var (pat, pattern) in listener.ListenPatterns)
        {
            if (ListenPattern.Matches(pattern, text))
            {
                return pat;
            }
        }
        return null;
    }

    // The fraction of straight-line sound power muffled between two points,
    // straight off the area walkmeshes.
    public float ComputeSoundObstruction(Vector3 source, Vector3 listener)
    {
        var walkmesh = Walkmesh;
        // Without a walkmesh nothing is muffled.
        return walkmesh == null
            ? 0f
            : SoundObstruction.Compute(source, listener, SoundSegment);
    }

    // One test segment: a blocker or wall crossed from from to to, with its kind.
    public SoundBlock? SoundSegment(Vector3 from, Vector3 to, uint ignore) => TraceLine(from, to, ignore, 0, retest: false);

    // A blocker or wall between two points, skipping the two ignored objects. With retest, a door found blocking that doesn't block sight
    // is skipped and the obstacles are traced again.
    public SoundBlock? TraceLine(Vector3 from, Vector3 to, uint ignore1, uint ignore2, bool retest)
    {
        var walkmesh = Walkmesh;
        if (walkmesh == null)
        {
            return null;
        }
        var obstacles = SoundObstacles();
        // The third ignore is 0 on the first pass; only the retest fills it.
        var block = TraceObstacles(walkmesh, obstacles, from, to, ignore1, ignore2, 0);
        // There is only one retrace. If the second pass again ends on a door, that door stands
        // even when it doesn't block sight.
        if (retest && block is { Kind: SoundBlockerKind.Door } b && Get(b.Object) is DoorObject door && !door.BlocksSight)
        {
            block = TraceObstacles(walkmesh, obstacles, from, to, ignore1, ignore2, b.Object);
        }
        // Objects take precedence: walls are traced only when no door or placeable blocks.
        if (block != null)
        {
            return block;
        }
        // The delegate is cached so each trace doesn't allocate a new one. A wall hit carries
        // object id 0.
        return walkmesh.TraceRoomWall(from, to, _blocksSight ??= BlocksSight, out var hit)
            ? new SoundBlock(SoundBlockerKind.Wall, 0, hit)
            : null;
    }

    // A blocker crossed from from to to, outside the ignores; the last one in the obstacle list's order wins.
    private static SoundBlock? TraceObstacles(AreaWalkmesh walkmesh, List<(int Footprint, GameObject Object, int Cloaker, SoundBlockerKind Kind)> obstacles, Vector3 from, Vector3 to, uint ignore1, uint ignore2, uint ignore3)
    {
        // Every obstacle is traced, not just the first hit. The result is the last hit in list
        // order, not the nearest one.
        SoundBlock? block = null;
        for (int i = 0; i < obstacles.Count; i++)
        {
            var (footprint, owner, cloaker, kind) = obstacles[i];
            if (owner.Id == ignore1 || owner.Id == ignore2 || owner.Id == ignore3)
            {
                continue;
            }
            if (walkmesh.TraceObject(cloaker, from, to) is { } hit)
            {
                block = new SoundBlock(kind, owner.Id, hit);
            }
        }
        return block;
    }

    // Two objects' direct line of sight at eye height.
    public bool WalkmeshLineOfSight(GameObject from, GameObject to)
    {
        // Both ends are raised 1.5 m above the objects' positions.
        var eye = new Vector3(0, 0, 1.5f);
        // Both objects' own ids are ignored, so their own footprints never block the line between
        // them.
        return TraceLine(from.Position + eye, to.Position + eye, from.Id, to.Id, retest: true) == null;
    }

    /// <summary>
    /// A stamp combining the object counter and the walkmesh's object counter. When it differs from
    /// the cached stamp, SoundObstacles rebuilds.
    /// </summary>
    public long ObstacleVersion => _objectsVersion + (Walkmesh?.ObjectsVersion ?? 0L);

    /// <summary>
    /// -1 marks the obstacle cache as never built.
    /// </summary>
    private long _soundObstaclesVersion = -1;
    private AreaWalkmesh? _soundObstaclesWalkmesh;
    /// <summary>
    /// One list instance is reused and cleared on each rebuild. A caller holding it sees it change
    /// after the next rebuild.
    /// </summary>
    private readonly List<(int Footprint, GameObject Object, int Cloaker, SoundBlockerKind Kind)> _soundObstacles = [];
    private Func<int, bool>? _blocksSight;
    private bool[]? _lineOfSightMaterials;

    // The doors and placeables with an enabled walkmesh, rebuilt whenever the objects or the walkmesh change, sorted by footprint.
    private List<(int Footprint, GameObject Object, int Cloaker, SoundBlockerKind Kind)> SoundObstacles()
    {
        long stamp = ObstacleVersion;
        // The walkmesh reference is compared as well, because a different walkmesh can arrive with
        // the same stamp.
        if (stamp == _soundObstaclesVersion && ReferenceEquals(Walkmesh, _soundObstaclesWalkmesh))
        {
            return _soundObstacles;
        }
        _soundObstaclesVersion = stamp;
        _soundObstaclesWalkmesh = Walkmesh;
        var obstacles = _soundObstacles;
        obstacles.Clear();
        // Must be non-null: IsEnabled is called on it below. The only caller, TraceLine, checks
        // this first.
        var walkmesh = Walkmesh;
        foreach (var go in Objects)
        {
            if (go is DoorObject door && door.Footprints is { } prints)
            {
                // The cloaker is the first enabled walkmesh of the closed and the two open states.
                int cloaker = walkmesh.IsEnabled(prints.Closed) ? prints.Closed : walkmesh.IsEnabled(prints.Open1) ? prints.Open1 : walkmesh.IsEnabled(prints.Open2) ? prints.Open2 : -1;
                // The sort key is the smallest non-negative of the three footprints. For example,
                // Closed 7, Open1 3, Open2 -1 gives 3.
                int footprint = int.MaxValue;
                if (prints.Closed >= 0) { footprint = Math.Min(footprint, prints.Closed); }
                if (prints.Open1 >= 0) { footprint = Math.Min(footprint, prints.Open1); }
                if (prints.Open2 >= 0) { footprint = Math.Min(footprint, prints.Open2); }
                if (cloaker >= 0)
                {
                    obstacles.Add((footprint, door, cloaker, SoundBlockerKind.Door));
                }
                // A door never falls through to the placeable check.
                continue;
            }
            if (go is PlaceableObject placeable && placeable.Footprint >= 0 && walkmesh.IsEnabled(placeable.Footprint))
            {
                // A placeable's one footprint is both its sort key and the walkmesh traced.
                obstacles.Add((placeable.Footprint, placeable, placeable.Footprint, SoundBlockerKind.Placeable));
            }
        }
        // This order decides which overlapping blocker TraceObstacles reports. List.Sort isn't
        // stable, so obstacles with equal footprints may come out in any order.
        obstacles.Sort((a, b) => a.Footprint.CompareTo(b.Footprint));
        return obstacles;
    }

    // Whether a surface material blocks line of sight (surfacemat's lineofsight column); without the table nothing does.
    private bool BlocksSight(int material)
    {
        // The table is read once. Later changes to it aren't picked up.
        if (_lineOfSightMaterials == null)
        {
            if (!Data.Resources.Contains(new Resources.ResourceId("surfacemat", Resources.ResourceType.TwoDA)))
            {
                _lineOfSightMaterials = [];
            }
            else
            {
                var table = Data.Get2DA("surfacemat");
                // Row index is the material number. Only a value of exactly 1 blocks.
                _lineOfSightMaterials = Enumerable.Range(0, table.RowCount)
                    .Select(row => table.GetInt(row, "lineofsight") == 1)
                    .ToArray();
            }
        }
        // Negative or out-of-range materials never block.
        return material >= 0 && material < _lineOfSightMaterials.Length && _lineOfSightMaterials[material];
    }

    // ==================================================================
    // Stealth
    // ==================================================================

    // Raised on every stealth change with the creature, the new state and
    // whether the change was quiet.
    public event Action<CreatureObject, bool, bool>? StealthModeChanged;

    public static bool InStealthMode(CreatureObject creature) => creature.StealthMode;

    public void SetStealthMode(CreatureObject creature, bool on, bool quiet = false)
    {
        // When nothing changes, no effect refresh, visuals or event follow.
        if (creature.StealthMode == on)
        {
            return;
        }
        creature.StealthMode = on;
        creature.StealthQuiet = quiet;
        creature.MovementStamp++;
        // Effects are settled before the visuals and the event, so StealthModeChanged handlers see
        // them in place.
        UpdateStealthEffects(creature);
        if (Trace)
        {
            Log(
                $"[trace] {Time:0.00}s stealth of {creature}: {(on ? "on" : "off")}{(quiet ? " (quiet)" : "")}");
        }
        ApplyStealthVisuals(creature, on, quiet);
        StealthModeChanged?.Invoke(creature, on, quiet);
    }

    // Drops the creature's own innate stealth effects and, while the flag
    // is set, applies a fresh one.
    private void UpdateStealthEffects(CreatureObject creature)
    {
        // The list is walked backwards so removals don't shift entries still to be visited.
        for (int i = creature.Effects.Count - 1; i >= 0; i--)
        {
            if (i >= creature.Effects.Count)
            {
                continue; // an earlier removal may have shortened the list
            }
            var effect = creature.Effects[i];
            if (effect.DurationType != EffectDuration.Innate)
            {
                continue;
            }
            // Slow-stealth DisappearAppear effects are left alone.
            bool stealthField = effect.Type == EffectTypes.Stealth && !HasteSlowEffect.IsSlowStealth(effect);
            // Only concealment the creature created on itself counts.
            bool forcedCamouflage = effect.Type == EffectTypes.MissChance && effect.Creator == creature.Id;
            if (stealthField || forcedCamouflage)
            {
                RemoveEffect(creature, effect.Id);
            }
        }
        // With stealth off, this only removes.
        if (!creature.StealthMode)
        {
            return;
        }
        var stealth = new Effect(EffectTypes.Stealth)
        {
            Creator = creature.Id,
            Exposed = false
        };
        stealth.Ints[0] = 1;
        ApplyEffect(creature, stealth, EffectDuration.Innate, 0f, false);
    }

    // A stealth effect takes hold on any creature but a plot one.
    private static bool ApplyStealthEffect(GameObject target)
    {
        // Non-creatures always take the effect, with no flag set.
        if (target is not CreatureObject creature)
        {
            return true;
        }
        // Plot creatures refuse it, and their flag is left untouched.
        if (creature.Plot)
        {
            return false;
        }
        creature.StealthEffectActive = true;
        return true;
    }

    private static void RemoveStealthEffect(CreatureObject creature)
    {
        // Counts every DisappearAppear still present, whoever created it.
        bool held = false;
        foreach (var remaining in creature.Effects)
        {
            held |= remaining.Type == EffectTypes.Stealth;
        }
        // A creature covered twice keeps the overlay until both run out.
        creature.StealthEffectActive = held;
    }

    // Ends stealth if it is on.
    public void EndStealth(CreatureObject creature, bool quiet = false)
    {
        if (creature.StealthMode)
        {
            SetStealthMode(creature, false, quiet);
        }
    }

    // The stealth skill's use: turns stealth off, or on when the creature is
    // neither in combat nor in a conversation.
    public void ToggleStealthActivity(CreatureObject creature)
    {
        // These checks also stop stealth being turned off through this path.
        if (creature.IsDead || IsDowned(creature) || !CharacterRules.HasSkill(this, creature, Skill.Stealth))
        {
            return;
        }
        if (creature.StealthMode)
        {
            SetStealthMode(creature, false, quiet: false);
            return;
        }
        if (creature.InCombat)
        {
            // Stealth can't start in combat; only the leader is told why.
            if (ReferenceEquals(creature, Leader))
            {
                Feedback(Data.Tlk.GetString(StealthInCombatStrRef), false);
            }
            return;
        }
        // Conversation refuses silently, unlike combat.
        if (InConversation(creature))
        {
            return;
        }
        SetStealthMode(creature, true, quiet: false);
    }

    private bool InConversation(CreatureObject creature)
    {
        var conversation = Conversation;
        // An ended conversation counts as none. The creature takes part as owner, as the dialog
        // PC, or by having joined it.
        return conversation != null && !conversation.Ended && (ReferenceEquals(conversation.Owner, creature)
            || ReferenceEquals(conversation.DialogPc, creature) || ReferenceEquals(creature.JoinedDialogue, conversation));
    }

    // UseSkill with a ranked skill: stealth toggles; the other skills are
    // not implemented.
    public bool UseSkill(CreatureObject user, Skill skill)
    {
        if (!CharacterRules.HasSkill(this, user, skill))
        {
            // Only the leader is told the skill is missing.
            if (ReferenceEquals(user, Leader))
            {
                Feedback(Data.Tlk.GetString(CannotUseSkillStrRef));
            }
            return false;
        }
        if (skill == Skill.Stealth)
        {
            ToggleStealthActivity(user);
            // Returns true even when the toggle was refused for combat or conversation.
            return true;
        }
        LogOnce($"UseSkill: skill {skill} isn't implemented");
        // Unimplemented skills still report success.
        return true;
    }

    // Ends stealth on the leader and on every party member.
    public void RefreshPartyMembers(bool quiet = false)
    {
        var leader = Leader;
        if (leader != null)
        {
            // The leader may also be among Party.Members; EndStealth does nothing the second time.
            EndStealth(leader, quiet);
        }
        foreach (int id in Party.Members)
        {
            // Members missing from _partyCreatures, or destroyed, are skipped.
            if (_partyCreatures.TryGetValue(id, out var member) && !member.Destroyed)
            {
                EndStealth(member, quiet);
            }
        }
    }

    public bool IsStealthUnit(ItemObject? item)
    {
        return item != null && !item.Destroyed && item.BaseInt(Data, "itemtype") == StealthUnitItemType;
    }

    // Whether the creature can toggle stealth now: stealth unrestricted,
    // the skill known, and a stealth unit worn or the cloak available.
    public bool CanToggleStealth(CreatureObject creature)
    {
        // The belt slot counts as well as the dedicated stealth slot.
        return creature != null
            && RestrictMode == 0
            && CharacterRules.HasSkill(this, creature, Skill.Stealth)
            && (IsStealthUnit(creature.Equipment.GetValueOrDefault(InventorySlots.CreatureHide))
                || IsStealthUnit(creature.Equipment.GetValueOrDefault(InventorySlots.Belt))
                || HasTslCloak(this, creature));
    }

    // The TSL cloak: the personal cloaking feat or a Force Camouflage power,
    // where the game's rules have them.
    internal static bool HasTslCloak(GameWorld world, CreatureObject creature)
    {
        if (TslRules.Feats(world.Data) && creature.HasFeat(PersonalCloakingShieldFeat))
        {
            return true;
        }
        return TslRules.Powers(world.Data) && KnowsForceCamouflage(creature);
    }

    // Any of the three Force Camouflage powers: the base, improved and master forms.
    internal static bool KnowsForceCamouflage(CreatureObject creature)
    {
        return CombatRules.KnowsPower(creature, ForceCamouflage)
            || CombatRules.KnowsPower(creature, ImprovedForceCamouflage)
            || CombatRules.KnowsPower(creature, MasterForceCamouflage);
    }

    // The player's stealth action: checks the ability, and if the party isn't
    // in solo mode — stealth being a solo ability — only asks for that
    // instead. Returns whether the toggle went out.
    public StealthRequest RequestStealthToggle()
    {
        var leader = Leader;
        if (leader == null || !CanToggleStealth(leader))
        {
            return StealthRequest.Unavailable;
        }
        // A party of one counts as solo.
        if (!Party.SoloMode && PartyMembers.Count > 1)
        {
            return StealthRequest.NeedsSoloMode;
        }
        // Sent means the skill use went out. UseSkill may still refuse it, for example in combat.
        SendStealthToggle();
        return StealthRequest.Sent;
    }

    public void SendStealthToggle()
    {
        var leader = Leader;
        if (leader != null)
        {
            UseSkill(leader, Skill.Stealth);
        }
    }

    // The stealth sound and look, the same look on an assigned pup, the
    // stealth animation unless quiet, and the leader's stealth sound.
    private void ApplyStealthVisuals(CreatureObject creature, bool on, bool quiet)
    {
        // Keyed off StealthShown, not StealthMode, so a repeated call adds no second look.
        if (creature.Presentation.StealthShown == on)
        {
            return;
        }
        int overlay = StealthLookRow;
        if (on)
        {
            PlaySoundSet(creature, StealthSoundSetIndex, SoundSetSource.Client);
            // Each look gets a fresh handle, stored with its row so it can be ended later.
            long handle = _nextEffectId++;
            creature.Presentation.StealthLooks.Add((handle, overlay));
            RaiseVisualEffect(new VisualEffectPlayed(handle, overlay, creature, creature.Position, true));
        }
        else
        {
            // Removal is by the current row. SetFrameBufferEffects keeps party members' stored
            // rows matching the current rule.
            RemoveStealthLooks(creature, overlay);
            long handle = _nextEffectId++;
            RaiseVisualEffect(new VisualEffectPlayed(handle, 8001, creature, creature.Position, false));
        }
        // A creature's assigned pup gets its own copies of the look.
        if (creature.AssignedPup >= 0)
        {
            var pup = PupObject(creature.AssignedPup);
            // A pup that is the creature itself is skipped, so its looks aren't doubled.
            if (pup != null && !ReferenceEquals(pup, creature))
            {
                if (on)
                {
                    long handle = _nextEffectId++;
                    pup.Presentation.StealthLooks.Add((handle, overlay));
                    RaiseVisualEffect(new VisualEffectPlayed(handle, overlay, pup, pup.Position, true));
                }
                else
                {
                    RemoveStealthLooks(pup,overlay);
                    long handle = _nextEffectId++;
                    RaiseVisualEffect(new VisualEffectPlayed(handle, 8001, pup, pup.Position, false));
                }
            }
        }
        // Quiet only suppresses the animation; the sound set and the leader's sound still play.
        if (!quiet && !creature.IsDead)
        {
            var clip = CombatRules.Clip(this, creature, 10136);
            if (clip != null && CreatureHasAnimation(creature, clip))
            {
                QueueOneShot(creature, clip, 10136, false, false);
            }
        }
        // Set last, after both the creature and the pup are updated.
        creature.Presentation.StealthShown = on;
        if (ReferenceEquals(creature, Leader))
        {
            PlaySoundAt(StealthPlayerSound, creature.Position, SoundGroup.Gui, creature, "stealth");
        }
    }

    // The stealth look: the distortion with frame buffer effects, the stealth field without.
    public int StealthLookRow => FrameBufferEffects ? DistortionVisual : StealthFieldVisual;

    // Switches the frame buffer rule: every party member's current stealth
    // look is swapped for the new rule's.
    public void SetFrameBufferEffects(bool on)
    {
        if (FrameBufferEffects == on)
        {
            return;
        }
        // The old row is read before the flag flips, so the looks to replace can still be found.
        int previous = StealthLookRow;
        FrameBufferEffects = on;
        int next = StealthLookRow;
        foreach (var go in Objects)
        {
            // Only party members' looks are swapped; other creatures keep their row.
            if (go is not CreatureObject creature || creature.Presentation.StealthLooks.Count == 0 || !IsPartyMember(creature))
            {
                continue;
            }
            var looks = creature.Presentation.StealthLooks;
            for (int i = 0; i < looks.Count; i++)
            {
                if (looks[i].look != previous)
                {
                    continue;
                }
                // The old handle is ended before its slot is reused with a new handle.
                VisualEffectEnded?.Invoke(looks[i].id, creature);
                long handle = _nextEffectId++;
                looks[i] = (handle, next);
                RaiseVisualEffect(new VisualEffectPlayed(handle, next, creature, creature.Position, true));
            }
        }
    }

    private void RemoveStealthLooks(CreatureObject creature, int row)
    {
        var looks = creature.Presentation.StealthLooks;
        // The list is walked backwards so RemoveAt doesn't skip entries.
        for (int i = looks.Count - 1; i >= 0; i--)
        {
            if (looks[i].look != row)
            {
                continue;
            }
            long handle = looks[i].id;
            // The entry is removed before VisualEffectEnded is raised, so handlers already see the
            // list without it.
            looks.RemoveAt(i);
            VisualEffectEnded?.Invoke(handle, creature);
        }
    }

    // Saving: the loaded IFO's own GFF, the loaded area's GIT root and its
    // ARE bytes.
    public GffStruct? ModuleIfoSource { get; internal set; }
    public GffStruct? AreaGitSource { get; internal set; }
    public byte[]? AreaAreBytes { get; set; }

    public long NextEffectId => _nextEffectId;

    // Restore: a save's creation counter wins but never runs backwards.
    internal void RaiseNextEffectId(long next) => _nextEffectId = Math.Max(_nextEffectId, next);

    // The pending script jobs, for the save.
    internal IReadOnlyList<(double Time, ScriptClosure Closure, uint Caller, long Seq)> DelayedCommands => _delayed;

    internal void ScheduleAt(double time, ScriptClosure closure, uint caller)
        => _delayed.Add((time, closure, caller, NextEventSeq()));

    // Set by RestoreGame: the save's template per live object, so an object
    // spawned later gets the resref it was saved with.
    internal IReadOnlyDictionary<uint, string>? RestoringTemplates { get; set; }
    // True while RestoreGame is rebuilding the session.
    public bool RestoredFromSave { get; internal set; }

    // Quick-slot use: disengage on shift, cancel a pending medical pick,
    // refuse what can't be used, then act by the entry's kind.
    public QuickSlotResult UseQuickSlot(
        CreatureObject leader, ActionBarEntry? entry, bool shift,
        Action<int, Action>? tutorial = null, bool pad = false)
    {
        if (shift)
        {
            // Disengaging happens even when the slot turns out empty or unusable.
            Disengage(leader);
        }
        // A pending medical pick is cancelled on every use, before any check.
        MedicalPick.Cancel();
        if (entry == null)
        {
            return new QuickSlotResult(shift, QuickSlotOutcome.Nothing, 0, false);
        }
        if (!entry.Usable)
        {
            return new QuickSlotResult(shift, QuickSlotOutcome.Unusable,
                ActionBar.ReasonStrRef(entry.Reason), false);
        }
        // 0 means the use is allowed.
        int refusal = ActionBar.RefusedAtUse(this, leader, entry, pad);
        if (refusal != 0)
        {
            if (Trace)
            {
                Log($"[trace] {leader}: quick slot {entry.Item?.TemplateResRef} refused (CanUseItem): {refusal}");
            }
            return new QuickSlotResult(shift, QuickSlotOutcome.Unusable, refusal, false);
        }
        bool view = leader.CombatMode; // in combat mode the use is queued for the round
        if (!view)
        {
            // Out of combat mode, earlier attacks and actions are dropped before the new order.
            leader.ScheduledAttacks.Clear();
            ClearAllActions(leader);
        }
        else if (IsPaused)
        {
            ShowPauseReason(ActionBar.ActionAddedStrRef(Data.Install.Game));
        }
        if (Trace)
        {
            Log($"[trace] {leader}: quick slot {entry.Item?.TemplateResRef ?? $"spell {entry.Spell}"} "
                + $"({(view ? "combat mode" : "out of combat mode")})");
        }
        QuickSlotOutcome outcome = view ? QuickSlotOutcome.UsedInCombat : QuickSlotOutcome.UsedOutOfCombat;
        // Kinds are tried in this order: form, AI state, mod entry, medical pick, item, spell. The
        // first match wins.
        if (entry.IsForm)
        {
            SetFormFromHud(leader, entry.Spell);
            return new QuickSlotResult(shift, outcome,
                Forms.IsForm(entry.Spell) ? Forms.MessageStrRef(Data, entry.Spell) : 0, false);
        }
        if (entry.AiState is { } state)
        {
            return new QuickSlotResult(shift, outcome,
                SetAiBehaviourFromHud(leader, state), false);
        }
        if (entry.ModEntry is { } modEntry)
        {
            ModActionEntries.Use(this, leader, modEntry);
            return new QuickSlotResult(shift, outcome, 0);
        }
        // Pad use skips the medical pick and uses the item directly.
        if (entry.Item is { } pickable && !pad && MedicalItemPick.Applies(this, entry))
        {
            MedicalPick.Begin(pickable);
            return new QuickSlotResult(shift, outcome, 0, true);
        }
        if (entry.Item is { } usable)
        {
            FreeOfRound(leader, () => SendItemUse(leader, usable, 0, leader));
        }
        else if (entry.Spell >= 0)
        {
            // The tutorial's resume goes through the round wait as well.
            Action<int, Action>? deferred = tutorial == null ? null
                : (row, resume) => tutorial(row, () => FreeOfRound(leader, resume));
            FreeOfRound(leader, () => OrderForcePower(leader, entry.Spell, leader, false, deferred));
        }
        return new QuickSlotResult(shift, outcome, 0);
    }

    // Runs the order; out of combat mode, the attacks it schedules don't
    // wait for the round.
    internal void FreeOfRound(CreatureObject leader, Action order)
    {
        // Only attacks appended by this order are marked. Entries before the saved count keep
        // their round wait.
        int before = leader.ScheduledAttacks.Count;
        order();
        // Combat mode is read after the order runs.
        if (leader.CombatMode)
        {
            return;
        }
        for (int i = before; i < leader.ScheduledAttacks.Count; i++)
        {
            leader.ScheduledAttacks[i] = leader.ScheduledAttacks[i] with { NoRoundWait = true };
        }
    }

    // ==================================================================
    // Credits / end game
    // ==================================================================

    // Credits: StartCreditSequence stops the music and asks for the credits;
    // EndCreditSequence closes them, fades the dialog ambient track and ends
    // movie mode.
    public bool CreditsInProgress { get; private set; }
    public event Action<CreditsRequest>? CreditsRequested;
    public event Action? CreditsEnded;
    public event Action<float>? DialogAmbientTrackFading;

    public bool StartCreditSequence(bool transparentBackground, string music)
    {
        // A second start while credits run is refused and returns false.
        if (CreditsInProgress)
        {
            return false;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s credits start (background {(transparentBackground ? "none" : "black")}, music '{music}'{(Movies.MovieMode ? ", movie mode" : "")})");
        }
        Music?.StopAll();
        CreditsInProgress = true;
        // Movie mode is captured at the start of the credits.
        CreditsRequested?.Invoke(new CreditsRequest(transparentBackground, music, Movies.MovieMode));
        return true;
    }

    public void EndCreditSequence()
    {
        if (!CreditsInProgress)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s credits end");
        }
        // The fade event is raised only when a track was set; it fades over 0.5.
        if (DialogAmbientTrack.Length > 0)
        {
            DialogAmbientTrack = "";
            DialogAmbientTrackFading?.Invoke(DialogAmbientTrackFadeSeconds);
        }
        CreditsInProgress = false;
        CreditsEnded?.Invoke();
        // Movie mode ends after CreditsEnded is raised.
        Movies.EndMovieMode();
    }

    // ==================================================================
    // Parties
    // ==================================================================

    // Moves a PC into a new private faction of its own.
    public void RemoveFromParty(GameObject obj)
    {
        if (obj is not CreatureObject creature || !creature.IsPC || obj.Destroyed)
        {
            return;
        }
        // Private faction ids start past the real rows so they never collide with them. With 12
        // rows the first lone faction is 12, the next 13.
        if (_nextPrivateFaction < FactionMatrix.Count)
        {
            _nextPrivateFaction = FactionMatrix.Count; // skip the real rows
        }
        int lone = _nextPrivateFaction++;
        // This replaces any earlier private faction. creature.Faction is left alone; the override
        // wins in FactionIdOf.
        _privateFactions[creature.Id] = lone;
        if (Trace)
        {
            Log($"[trace] RemoveFromParty: {creature} now alone in faction {lone}");
        }
    }

    // Joining a real faction row clears the private override; joining an
    // existing private faction sets it as the override.
    internal void JoinFaction(CreatureObject creature, int faction)
    {
        // Removal comes first, so the creature's own entry doesn't count as an existing private
        // faction.
        _privateFactions.Remove(creature.Id);
        if (faction >= FactionMatrix.Count && _privateFactions.ContainsValue(faction))
        {
            _privateFactions[creature.Id] = faction;
            return;
        }
        creature.Faction = faction;
    }

    // An object's effective faction — the lone-faction override included.
    public int FactionIdOf(GameObject obj)
    {
        // Only creatures carry a private override.
        return obj is CreatureObject c && _privateFactions.TryGetValue(c.Id, out int lone)
            ? lone
            : Factions.FactionOf(this, obj);
    }

    // The average reputation of the source's faction members toward the
    // target, 0..100; -1 for a source that isn't a creature.
    public int FactionAverageReputation(GameObject source, GameObject target)
    {
        if (source is not CreatureObject sp)
        {
            return -1;
        }
        int faction = FactionIdOf(sp);
        // The sum is a long so large parties can't overflow it.
        long sum = 0;
        int count = 0;
        foreach (var member in Objects)
        {
            if (member is not CreatureObject m || m.Destroyed || FactionIdOf(m) != faction)
            {
                continue;
            }
            // Members count even when the target isn't a live creature, which drives the average
            // to 0.
            count++;
            if (target is CreatureObject t && !target.Destroyed)
            {
                sum += Factions.Reputation(this, t, m);
            }
        }
        // Integer division truncates: 80, 60, 100 and 1 sum to 241, giving 60. The source itself
        // counts as a member. No members gives 0.
        return count > 0 ? (int)Math.Clamp(sum / count, 0, 100) : 0;
    }

    private void PostPlayerDeath(CreatureObject creature)
    {
        // The id is captured, not the object.
        uint victim = creature.Id;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s OnPlayerDeath posted for {creature}");
        }
        _deferred.Enqueue(() =>
        {
            // LastPlayerDied is set just before the module event fires.
            LastPlayerDied = victim;
            FireEvent(Module, "Mod_OnPlrDeath", null);
        });
    }

    // Deferred work runs only once no script is running.
    private void DrainDeferredIfIdle()
    {
        // Inside a running script, even a nested one, deferred work waits.
        if (_scriptDepth == 0)
        {
            RunDeferred();
        }
    }

    // Gives one creature the head row of another creature's appearance.
    public void DuplicateHeadAppearance(GameObject change, GameObject match)
    {
        if (change is not CreatureObject c || match is not CreatureObject m)
        {
            return;
        }
        var table = Data.Get2DA("appearance");
        // Without a head row for the matched appearance, nothing changes.
        if (ObjectAppearance.HeadRow(table, m.AppearanceType, m.UseBackupHead, 255) is not int source)
        {
            return;
        }
        // Only the low byte is kept: 0x1234 gives 0x34, which is 52.
        int head = source & 0xff;
        if (Trace)
        {
            Log($"[trace] DuplicateHeadAppearance: {c} takes head row {head} from {m}");
        }
        // Nothing is raised when the head is unchanged.
        if (c.DuplicatingHead == head)
        {
            return; // already shows it
        }
        c.DuplicatingHead = head;
        c.RaiseAppearanceChanged();
    }

    private void WireRewardHooks()
    {
        // Floating damage and heal numbers.
        Damaged += SendDamageText;
        // Each call adds the handlers again, so a second call would show every number twice.
        Healed += SendHealText;
    }

    internal void RaiseFloatingText(GameObject obj, FloatingTextKind kind, int value) => FloatingText?.Invoke(obj, kind, value);

    private void SendDamageText(CreatureObject target, GameObject source, int amount, int lost)
    {
        // Zero or negative damage, or no leader, shows nothing.
        if (amount <= 0 || Leader is not { } leader)
        {
            return;
        }
        if (ReferenceEquals(source, leader))
        {
            // The leader as source shows the dealt amount and wins over the target check. The
            // leader as target shows the amount lost.
            RaiseFloatingText(target, FloatingTextKind.Damage, amount);
        }
        else if (ReferenceEquals(target, leader))
        {
            RaiseFloatingText(target, FloatingTextKind.Damage, lost);
        }
    }

    private void SendHealText(CreatureObject creature, int healed)
    {
        // Dead creatures, or those below 1 hit point, get no heal text.
        if (creature.IsDead || creature.CurrentHitPoints < 1)
        {
            return;
        }
        // Only the leader and party members.
        if (!ReferenceEquals(creature, Leader) && !IsPartyMember(creature))
        {
            return;
        }
        RaiseFloatingText(creature, FloatingTextKind.Heal, healed);
    }

    private void SendMissText(CreatureObject attacker, GameObject target, int result)
    {
        // Only the leader's own misses.
        if (!ReferenceEquals(attacker, Leader) || CombatRules.Hits(result))
        {
            return;
        }
        RaiseFloatingText(target, FloatingTextKind.Miss, 0);
    }

    // ==================================================================
    // Galaxy map
    // ==================================================================

    public GalaxyMapScreenState GalaxyMapScreen => _galaxyMapScreen ??= new GalaxyMapScreenState(this);

    // Death screens
    public event Action<bool>? EndGameRequested;
    public event Action? PartyWiped;
    public event Action<CreatureObject>? PartyKilledCamera;
    public event Action? GameOverEnded;
    public bool PartyIsWiped { get; private set; }
    // Whether the game over came through an end-game request.
    public bool GameOverByEndGame { get; private set; }
}
