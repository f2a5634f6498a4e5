/*
 * Runs the world's side of conversations: opening them from clicks, conversation events or script
 * calls, tracking the dialog state, swapping a party member into the leader's place, speaking
 * barks, playing movies and replacing text tokens. Most of the state lives in the Conversations
 * object, and GameWorld wraps it in properties. TalkTo and PostConversationEvent lead to
 * BeginConversation, which defers StartConversation. StartConversation sets Conversation and the
 * dialog state and fires ConversationStarted before the conversation itself starts.
 * EndConversation undoes this in a fixed order: it hands control back to the stored leader and
 * then clears the dialog state, which releases the hold fade and turns input devices back on.
 */
using System.Numerics;
using System.Text.RegularExpressions;

using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Input;
using Pelbenia.Core.Scripting;
using MiniGameKind = Pelbenia.Core.World.MiniGames.MiniGameKind;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Does nothing when the state is unchanged, so the trace logs only real transitions.
    /// BeginConversationSwap turns devices off, and CompleteConversationSwap and
    /// SetDialogState(false) turn them back on.
    /// </summary>
    internal void SetDevicesActive(bool active)
    {
        if (DevicesActive == active) return;
        DevicesActive = active;
        if (Trace) Log($"[trace] input devices {(active ? "on" : "off")} at {Time:0.00} s");
    }

    /// <summary>
    /// Id of the creature that led before a conversation swap; Invalid means no return is pending.
    /// CompleteConversationSwap sets it and ReturnPostDialogLeader uses it up when the conversation
    /// ends.
    /// </summary>
    public uint PostDialogLeader
    {
        get => Conversations.PostDialogLeader;
        private set => Conversations.PostDialogLeader = value;
    }

    /// <summary>
    /// With the id set to Invalid, ReturnPostDialogLeader returns at once and control stays with
    /// the current leader.
    /// </summary>
    public void CancelPostDialogCharacterSwitch() => PostDialogLeader = Invalid;

    /// <summary>
    /// When this callback returns true at conversation end, control is not handed back, although
    /// the stored leader id is still cleared.
    /// </summary>
    public Func<bool>? PartySelectionShown
    {
        get => Conversations.PartySelectionShown;
        set => Conversations.PartySelectionShown = value;
    }

    /// <summary>
    /// True only when the caller is a party creature other than the player and the player is also
    /// in the party. The target must also exist, must not be the player, must not have
    /// PartyInteract set and must have a non-empty conversation resref.
    /// </summary>
    internal bool TakesConversationSwap(GameObject caller, GameObject target)
        => caller is CreatureObject pc && Player is { } player && !ReferenceEquals(pc, player)
        && IsPartyMember(pc) && target is not null && !ReferenceEquals(target, player)
        && !target.PartyInteract && target.Conversation.Length > 0 && IsPartyMember(player);

    /// <summary>
    /// Readies the player to take the leader's place: stops the party, pulls far members in, fades
    /// out, turns off input and holds the fade. The copied start action then goes to the front of
    /// the player's queue so it runs before anything already queued.
    /// </summary>
    internal void BeginConversationSwap(StartConversationAction copy)
    {
        if (Player is not { } player) return;
        // A player in combat with CombatStateMode 1 refuses the swap, and the dialog state set by
        // the caller is cleared so it does not stay stuck.
        if (player is { InCombat: true, CombatStateMode: 1 })
        {
            Log($"conversation swap refused: {player} in combat");
            SetDialogState(false);
            return;
        }

        var leader = Leader;
        // Anchor for the distance test below; it falls back to the player's position, but members
        // are moved only when a leader exists.
        Vector3 hold = leader?.Position ?? player.Position;
        if (leader is not null)
        {
            ClearCombatTargets(leader);
            ClearAllActions(leader);
        }
        foreach (var member in PartyMembers.ToList())
            if (!ReferenceEquals(member, leader))
            {
                ClearAllActions(member);
                ClearCombatTargets(member);
                // Squared distances avoid a square root: a member at or beyond the combat log
                // range from the leader is placed at a point chosen by Following, then Placed() is
                // called after the move.
                if (leader is not null && Vector3.DistanceSquared(member.Position, hold) >= CombatLogRangeSquared)
                {
                    member.Position = Following.SwapPlacementPoint(leader, member);
                    member.Placed();
                }
            }
        // Fades out over SwapFadeSeconds; HoldFadeIn keeps the screen faded until ReleaseHoldFade,
        // which SetDialogState(false) calls.
        RaiseFade(true, 0f, SwapFadeSeconds, Vector3.Zero);
        SetDevicesActive(false);
        HoldFadeIn();
        // A downed player is resurrected at once so the player can run the conversation action.
        if (IsDowned(player))
            ApplyEffect(player, new Effect(EffectTypes.Resurrection), EffectDuration.Instant, 0f);
        player.Actions.AddFirst(copy);
        Log($"conversation swap: {player} takes {leader}'s place at {Time:0.00} s");
    }

    /// <summary>
    /// The pc and the leader trade positions, and the pc takes the leader's spot facing the target.
    /// Leadership is then reset, and the real leader's id is stored so control can return after the
    /// conversation.
    /// </summary>
    internal void CompleteConversationSwap(CreatureObject pc, GameObject? target, GameObject leader)
    {
        if (leader is CreatureObject realLeader)
        {
            var stand = pc.Position;
            var leaderPos = realLeader.Position;
            pc.Position = leaderPos;
            pc.Placed();
            // Example: leader at (1,1,0) and target at (3,4,0) give (2,3,0), so the pc faces along
            // that vector. With no target, or a target straight above or below, the XY part is
            // zero and the leader's facing is kept.
            Vector3 toTarget = target is null ? Vector3.Zero : target.Position - leaderPos;
            pc.SnapFacing(
                toTarget.X != 0f || toTarget.Y != 0f ? GameGeometry.FacingOf(toTarget) : realLeader.Facing);
            // When the pc already is the leader, the two positions are the same spot, so nothing
            // is moved back.
            if (!ReferenceEquals(realLeader, pc))
            {
                realLeader.Position = stand;
                realLeader.Placed();
            }
            SetPartyLeader(-1);
            PostDialogLeader = realLeader.Id;
        }
        SetDevicesActive(true);
        Log($"conversation swap: {pc} leads at {Time:0.00} s");
    }

    /// <summary>
    /// The id is cleared before the party-selection check, so the return is tried only once.
    /// Leadership goes back only if the creature still exists, still holds a party slot, isn't
    /// already the leader and SetPartyLeader accepts the slot.
    /// </summary>
    private void ReturnPostDialogLeader()
    {
        if (PostDialogLeader == Invalid)
            return;
        uint id = PostDialogLeader;
        PostDialogLeader = Invalid;
        if (PartySelectionShown?.Invoke() == true)
            return;
        if (Get(id) is CreatureObject c && PartySlotOf(c) is { } slot
            && !ReferenceEquals(Leader, c) && SetPartyLeader(slot))
            Log($"conversation swap: control back to {c} at {Time:0.00} s");
    }

    /// <summary>
    /// Counter that callers capture before a conversation update; if it hasn't changed, no jump has
    /// been queued since.
    /// </summary>
    internal int JumpQueueSerial { get; set; }

    /// <summary>
    /// For each object whose first action is a jump that hasn't started (StartTime is NaN) and has
    /// a computable landing, shows the landed pose before the jump runs. The shared buffer is
    /// filled by Snapshot and cleared again after use.
    /// </summary>
    internal void ShowDialogueJumps(int serialBefore)
    {
        if (JumpQueueSerial == serialBefore)
            return;
        Snapshot(_dialogueJumpBuffer);
        foreach (var m in _dialogueJumpBuffer)
            if (m.Actions.First?.Value is JumpAction j && double.IsNaN(j.StartTime)
                && j.Landing(this, m, out var pos, out var facing))
            {
                m.ShowJump(j, pos, facing);
                if (Trace)
                    Log($"[trace] {m}: jump shown landed at ({pos.X:0.00}, {pos.Y:0.00}) before it runs (conversation update)");
            }
        _dialogueJumpBuffer.Clear();
        if (_clearedLoops.Count > 0)
            EndClearedLoops();
    }

    /// <summary>
    /// This property and the similar ones below keep their values in the Conversations state
    /// object; GameWorld only exposes them, and most of their setters are private.
    /// </summary>
    public Conversation? Conversation
    {
        get => Conversations.Conversation;
        private set => Conversations.Conversation = value;
    }

    public bool DialogState
    {
        get => Conversations.DialogState;
        private set => Conversations.DialogState = value;
    }

    /// <summary>
    /// Clearing always releases the hold fade, the ignore-range flag and disabled input, even when
    /// the state is already clear, so a failed start can't leave them set. Only the flag change and
    /// its trace depend on an actual transition.
    /// </summary>
    public void SetDialogState(bool set)
    {
        if (!set)
        {
            ReleaseHoldFade();
            ConversationIgnoresStartRange = false;
            SetDevicesActive(true);
        }
        if (DialogState == set) return;
        DialogState = set;
        if (Trace) Log($"[trace] dialog state {(set ? "set" : "cleared")} at {Time:0.00} s");
    }

    public bool HoldFade
    {
        get => Conversations.HoldFade;
        private set => Conversations.HoldFade = value;
    }

    public void HoldFadeIn()
    {
        HoldFade = true;
        if (Trace) Log($"[trace] hold fade set at {Time:0.00} s");
    }

    /// <summary>
    /// Fades back in over one second, and only when a hold was in place.
    /// </summary>
    internal void ReleaseHoldFade()
    {
        if (!HoldFade) return;
        HoldFade = false;
        if (Trace) Log($"[trace] hold fade released at {Time:0.00} s");
        RaiseFade(false, 0f, 1f, Vector3.Zero);
    }

    /// <summary>
    /// Counts conversations that reached a start entry; one-liners and station-terminal skips are
    /// not counted.
    /// </summary>
    public int ConversationsBegun
    {
        get => Conversations.ConversationsBegun;
        private set => Conversations.ConversationsBegun = value;
    }

    public bool DialogueShown => Conversation is { ShowsDialogue: true };

    public event Action<Conversation>? ConversationStarted;

    /// <summary>
    /// True only while the current conversation hasn't ended and its panel is on screen.
    /// </summary>
    public bool ConversationTakesInput => Conversation is { Ended: false, PanelShown: true };

    public int PlayerControlResets { get; private set; }

    public event Action<Conversation>? ConversationPanelShown;

    /// <summary>
    /// Panel events from a conversation that is no longer current are ignored. Each accepted one
    /// bumps PlayerControlResets and starts mini-game conversation handling.
    /// </summary>
    internal void OnConversationPanelShown(Conversation conversation)
    {
        if (!ReferenceEquals(conversation, Conversation))
            return;
        MiniGameConversationStarted();
        PlayerControlResets++;
        if (Trace)
            Log($"[trace] {Time:0.000}s conversation '{conversation.ResRef}': first entry shown, input mode 3");
        ConversationPanelShown?.Invoke(conversation);
    }

    // ------------------------------------------------------------------------------ conversations

    public bool StartConversation(GameObject owner, string resRef, GameObject? pc = null, int? startEntry = null)
    {
        // Refuses while an unended conversation exists or there is no leader. An empty resref
        // falls back to the owner's conversation, and the name is normalized. If the dialog can't
        // be read, the dialog state is cleared so a state set earlier by TalkTo or a swap does not
        // remain.
        if (Conversation is { Ended: false } || Leader is null)
            return false;
        if (resRef.Length == 0)
            resRef = owner.Conversation;
        resRef = ResourceId.ResRefOf(resRef);
        if (resRef.Length == 0 || ReadDialog(resRef) is not { } dialog)
        {
            Log($"conversation '{resRef}' for {owner} not found");
            SetDialogState(false);
            return false;
        }
        return StartConversation(owner, dialog, resRef, pc, startEntry);
    }

    /// <summary>
    /// Parsed dialogs are cached under the normalized resref, but only successful reads are stored,
    /// so a missing file is searched for again on the next call. The alien voice tables are loaded
    /// only for TSL.
    /// </summary>
    internal DialogFile? ReadDialog(string resRef)
    {
        resRef = ResourceId.ResRefOf(resRef);
        if (_dialogs.TryGetValue(resRef, out var cached)) return cached;
        using var _ = Profiler.Scope("Conversation.ReadDlg");
        var gff = Data.TryReadGff(resRef, ResourceType.Dlg);
        if (gff is null) return null;
        Log($"[dialog] '{resRef}' read from " + Data.Resources.DescribeOrigin(new ResourceId(resRef, ResourceType.Dlg)));
        var kind = Data.Install.Game;
        _alienVoices ??= kind == GameKind.TSL ? AlienVoiceTables.Load(Data) : null;
        return _dialogs[resRef] = DialogFile.Read(gff, kind, _alienVoices);
    }

    /// <summary>
    /// The flag is always stored, but PauseChanged is sent only when the object owns the live
    /// conversation.
    /// </summary>
    internal void SetConversationPaused(GameObject obj, bool paused)
    {
        if (obj.ConversationPaused == paused) return;
        obj.ConversationPaused = paused;
        bool ownsConversation = Conversation is { Ended: false } c && ReferenceEquals(c.Owner, obj);
        if (Trace) Log($"[trace] {Time:0.000}s {obj}: conversation {(paused ? "paused" : "resumed")}{(ownsConversation ? "" : " (not the conversation's owner)")}");
        if (ownsConversation)
            Conversation!.PauseChanged();
    }

    /// <summary>
    /// Order matters. A one-liner is spoken without ever becoming the current conversation and
    /// clears the dialog state. A full conversation becomes current, sets the dialog state and its
    /// ambient track, and fires ConversationStarted before Start runs the first entry. dialogPc
    /// defaults to the leader.
    /// </summary>
    internal bool StartConversation(GameObject owner, DialogFile dialog, string resRef, GameObject? dialogPc = null, int? startEntry = null)
    {
        if (Conversation is { Ended: false } || Leader is not { } leader)
            return false;
        dialogPc ??= leader;
        // The station-terminal shortcut is tried only when no start entry is forced.
        if (!startEntry.HasValue && TrySkipStationTerminal(owner, dialog, resRef, leader))
            return true;
        Log($"conversation '{resRef}' owned by {owner} with {dialogPc} at {Time:0.000} s");
        // Clears any pause left over on the owner so the new conversation does not begin paused.
        owner.ConversationPaused = false;
        var conversation = new Conversation(this, dialog, resRef, owner, leader, dialogPc) { ForcedStart = startEntry };
        if (startEntry is { } entry)
            Log($"[dialog] '{resRef}' starts at entry E{entry}: its starting conditional skipped (console)");
        if (conversation.TrySpeakOneLiner())
        {
            SetDialogState(false);
            return true;
        }
        Conversation = conversation;
        SetDialogState(true);
        PlayDialogAmbientTrack(dialog.AmbientTrack);
        // Unless the campaign keeps stealth, stealth ends for the owner and the leader. Party
        // members are refreshed except for conversation type 1.
        if (Campaign.KeepStealthInDialog == 0)
        {
            if (dialog.ConversationType != 1)
                RefreshPartyMembers(true);
            if (owner is CreatureObject ownerCreature)
                EndStealth(ownerCreature, true);
            EndStealth(leader, true);
        }
        // In a conversation that is not an animated cut, a creature owner other than the leader
        // drops its queued actions and stands idle.
        if (!conversation.Dialog.AnimatedCut && !ReferenceEquals(owner, leader) && owner is CreatureObject speaker)
        {
            speaker.Actions.Clear();
            speaker.Motion = CreatureMotion.Idle;
        }
        if (conversation.StartEntry().HasValue)
        {
            FreeLook.End("conversation");
            ConversationsBegun++;
            if (Data.Options.Pelbenia.HolsterWeapons)
            {
                using var _ = Profiler.Scope("Conversation.SceneWeapons");
                conversation.WeaponNodes = WeaponNodesOf(resRef, dialog);
            }
        }
        using (Profiler.Scope("Conversation.Started"))
            ConversationStarted?.Invoke(conversation);
        using (Profiler.Scope("Conversation.Start"))
            conversation.Start();
        return true;
    }

    /// <summary>
    /// Scan results are cached per resref. The scanner gets a lookup that loads a compiled script
    /// only when an Ncs resource exists, and a test for weapon gestures.
    /// </summary>
    internal WeaponNodes WeaponNodesOf(string resRef, DialogFile dialog)
    {
        if (!_weaponScenes.TryGetValue(resRef, out var nodes))
            _weaponScenes[resRef] = nodes = SceneWeapons.Scan(dialog,
                name => Data.Resources.Contains(new ResourceId(name, ResourceType.Ncs)) ? Program(name) : null,
                id => HolsterRules.IsWeaponGesture(Data, id));
        return nodes;
    }

    /// <summary>
    /// True during an unended weapon scene and until HolsterHeldUntil, which EndConversation sets
    /// five seconds after such a scene ends.
    /// </summary>
    public bool HolsterSuppressed
        => Conversation is { Ended: false, WeaponScene: true } || Time < Conversations.HolsterHeldUntil;

    public string DialogAmbientTrack
    {
        get => Conversations.DialogAmbientTrack;
        private set => Conversations.DialogAmbientTrack = value;
    }

    public event Action<string>? DialogAmbientTrackChanged;

    internal void PlayDialogAmbientTrack(string track)
    {
        // Skips only when both the old and new tracks are empty; an empty track means stop, and a
        // repeated non-empty track still raises the event.
        if (DialogAmbientTrack.Length == 0 && track.Length == 0) return;
        if (Trace) Log($"[trace] dialogue ambient track {(track.Length > 0 ? "'" + track + "'" : "stopped")} at {Time:0.00} s");
        DialogAmbientTrack = track;
        DialogAmbientTrackChanged?.Invoke(track);
    }

    /// <summary>
    /// Reports whether a track was playing before it was stopped.
    /// </summary>
    public bool StopDialogAmbientTrackForMovie()
    {
        bool playing = DialogAmbientTrack.Length > 0;
        PlayDialogAmbientTrack("");
        return playing;
    }

    /// <summary>
    /// Stops the ambient track, releases player locks held by any conversation (null), and logs
    /// each dialogue lock that ends with the module.
    /// </summary>
    public void UnloadArea()
    {
        PlayDialogAmbientTrack("");
        ReleaseConversationPlayerLocks(null);
        foreach (var (dialogLock, target) in Conversations.DialogLocks.EndVisit(this))
            Log($"[look] {dialogLock} dialogue lock on {target} lapses with its module (the original's stale id could lock another object: head-tracking.md 8)");
    }

    public event Action<GameObject, string, SoundFile?, bool>? Barked;
    public event Action<CreatureObject, LipFile>? BarkLipStarted;

    /// <summary>
    /// Returns an empty string for a negative strref, a missing entry or an entry without the
    /// SoundPresent flag.
    /// </summary>
    public string StrRefSoundResRef(int strRef)
    {
        if (strRef < 0 || Data.Tlk.GetEntry((uint)strRef) is not { } entry
            || (entry.Flags & TlkEntryFlags.SoundPresent) == 0)
            return "";
        return entry.SoundResRef;
    }

    public SoundFile? StrRefSound(int strRef)
        => StrRefSoundResRef(strRef) is { Length: > 0 } resRef ? LoadVoice(resRef) : null;

    /// <summary>
    /// A negative strref gives empty text. The module as speaker barks without range limit and
    /// without lip sync; any other speaker uses the sound resref as its lip resref.
    /// </summary>
    internal void BarkStrRef(GameObject speaker, int strRef)
    {
        string text = strRef >= 0 ? SubstituteTokens(Data.Tlk.GetString((uint)strRef)) : "";
        string sound = StrRefSoundResRef(strRef);
        SoundFile? voice = sound.Length > 0 ? LoadVoice(sound) : null;
        if (ReferenceEquals(speaker, Module))
        {
            Bark(Module, text, voice, true, "");
            return;
        }
        Bark(speaker, text, voice, false, sound);
    }

    /// <summary>
    /// The lip event fires only for a creature with a lip resref whose lip data reads as usable;
    /// Barked is always raised afterwards.
    /// </summary>
    public void Bark(GameObject speaker, string text, SoundFile? voice = null, bool ignoreRange = false, string lipResRef = "")
    {
        Log("[bark] " + text);
        if (Trace) Log($"[trace] bark by {speaker}{(voice is null ? "" : " (voiced)")}{(ignoreRange ? ", ignoring range" : "")}");
        if (speaker is CreatureObject creature && lipResRef.Length > 0
            && Data.TryReadLip(lipResRef) is { IsUsable: true } lip)
        {
            if (Trace) Log($"[trace] bark lip sync on {creature.Tag} ({lipResRef}, {lip.Length:0.00} s)");
            BarkLipStarted?.Invoke(creature, lip);
        }
        Barked?.Invoke(speaker, text, voice, ignoreRange);
    }

    /// <summary>
    /// Lifts the voice to at least half a unit above the floor: floor 2.0 and Z 1.8 give Z 2.5.
    /// Written as !(a &lt; b), the test also returns the position unchanged when either value is
    /// NaN.
    /// </summary>
    public Vector3 BarkVoicePosition(GameObject speaker)
    {
        Vector3 pos = speaker.Position;
        float floor = FloorHeight(new Vector2(pos.X, pos.Y), pos.Z) + 0.5f;
        if (!(pos.Z < floor)) return pos;
        pos.Z = floor;
        return pos;
    }

    public bool ConversationIgnoresStartRange
    {
        get => Conversations.ConversationIgnoresStartRange;
        private set => Conversations.ConversationIgnoresStartRange = value;
    }

    public HashSet<string> ConversationIgnoredObjects => Conversations.ConversationIgnoredObjects;

    public bool ConversationUseLeader
    {
        get => Conversations.ConversationUseLeader;
        internal set => Conversations.ConversationUseLeader = value;
    }

    /// <summary>
    /// True for PlayerActivationHoldSeconds after a conversation ends, and never while the game is
    /// paused.
    /// </summary>
    public bool PlayerActivationHeld => !IsPaused && Time < Conversations.ActivationHeldUntil;

    /// <summary>
    /// Only moves the deadline earlier, never later.
    /// </summary>
    internal void EndActivationHold()
    {
        if (Conversations.ActivationHeldUntil > Time)
            Conversations.ActivationHeldUntil = Time;
    }

    public bool IsPlayingBlockingMovie => _blockingMovies > 0;

    public void PlayMovie(string name) => PlayMovies(new[] { name });

    /// <summary>
    /// TakeList returns everything on the list, so movies added earlier play in the same batch.
    /// </summary>
    public void PlayMovies(IEnumerable<string> names)
    {
        foreach (var name in names)
            Movies.AddToList(name);
        PlayMoviesBlocking(Movies.TakeList(), evilEnding: false);
    }

    public void PlayMovieQueue()
    {
        var list = Movies.TakeQueue();
        // A movie named "55" in the queue stops the dialog's ambient track, begins movie mode
        // before playback and is passed on as evilEnding.
        bool evilEnding = list.Any(m => m.Name.Equals("55", StringComparison.OrdinalIgnoreCase));
        if (evilEnding) { StopDialogAmbientTrackForMovie(); Movies.BeginMovieMode(); }
        PlayMoviesBlocking(list, evilEnding);
    }

    /// <summary>
    /// While a blocking movie plays, the load is stored and run after it; only the latest stored
    /// load is kept. With no movies queued the load runs at once with no pause; otherwise the game
    /// pauses and Movies.Play runs the load as its completion.
    /// </summary>
    public void PlayTransitionMovies(Action load)
    {
        if (_blockingMovies > 0)
        {
            if (Trace) Log($"[trace] {Time:0.00}s transition waits for the playing movie");
            _transitionAfterMovies = load;
            return;
        }
        var list = Movies.TakeList();
        if (list.Count == 0) { load(); return; }
        if (Trace) Log($"[trace] {Time:0.00}s transition movies {string.Join(", ", list.Select(m => m.Name))}");
        Pause(PauseSource.Movie, PausedStrRef);
        Movies.Play(list, MoviePlayMode.Transition, load);
    }

    /// <summary>
    /// Each batch bumps the counter and pauses. Only the completion that brings the counter to zero
    /// unpauses and then starts a transition stored in the meantime.
    /// </summary>
    private void PlayMoviesBlocking(IReadOnlyList<Movie> movies, bool evilEnding)
    {
        if (movies.Count == 0) return;
        if (Trace) Log($"[trace] {Time:0.00}s movies {string.Join(", ", movies.Select(m => m.Name))}");
        _blockingMovies++;
        Pause(PauseSource.Movie, PausedStrRef);
        Movies.Play(movies, MoviePlayMode.Blocking, () =>
        {
            if (--_blockingMovies != 0) return;
            Unpause(PauseSource.Movie);
            if (_transitionAfterMovies is { } transition)
            {
                _transitionAfterMovies = null;
                PlayTransitionMovies(transition);
            }
        }, evilEnding);
    }

    /// <summary>
    /// A conversation that is no longer current is ignored. Locks are released before Conversation
    /// is cleared, leadership returns before the dialog state clears, and the activation hold
    /// starts so the closing click can't activate anything at once.
    /// </summary>
    internal void EndConversation(Conversation conversation)
    {
        if (ReferenceEquals(Conversation, conversation))
        {
            ConversationIgnoredObjects.Clear();
            ConversationUseLeader = false;
            if (conversation.WeaponScene)
                Conversations.HolsterHeldUntil = Time + 5d;
            ReleaseConversationPlayerLocks(conversation);
            Conversation = null;
            Conversations.ActivationHeldUntil = Time + PlayerActivationHoldSeconds;
            ReturnPostDialogLeader();
            SetDialogState(false);
            ReleaseContentPoses();
            MiniGameConversationEnded();
        }
    }

    /// <summary>
    /// Ignored during dialog state, during the click cooldown or while the creature fights. Whether
    /// it was moving is read before ClearAllActions stops it. The dialog state is set at once so
    /// further clicks are refused. The leader, with its actions cleared, then gets the start action
    /// as its only action.
    /// </summary>
    public void TalkTo(CreatureObject creature)
    {
        if (DialogState || Time < NoClicksUntil || creature.InCombat) return;
        var leader = Leader;
        bool leaderWasMoving = creature.Moving;
        if (creature.Commandable)
            ClearAllActions(creature);
        if (leader is not null)
            TurnForTalkClick(creature, leader, leaderWasMoving);
        if (leader is null) return;
        ClearAllActions(leader);
        SetDialogState(true);
        leader.Actions.AddLast(new StartConversationAction("", creature.Id, false, false, 1, Invalid));
    }

    /// <summary>
    /// Dot product of the facing direction (-sin f, cos f) with the vector to the leader. Facing 0
    /// points along +Y, so a leader at (0,5) gives 5 and one at (0,-5) gives -5; values below
    /// FacingSendDot mean the creature turns.
    /// </summary>
    public static bool TalkTurnDrawn(float facing, Vector3 toLeader)
        => -MathF.Sin(facing) * toLeader.X + MathF.Cos(facing) * toLeader.Y < FacingSendDot;

    /// <summary>
    /// Only a commandable, reorienting creature other than the leader turns, and a zero XY offset
    /// leaves the facing as it is. A moving creature always turns; a still one turns only when the
    /// leader is outside the facing cone.
    /// </summary>
    internal void TurnForTalkClick(CreatureObject creature, GameObject leader, bool wasMoving)
    {
        if (!creature.Reorienting || !creature.Commandable || ReferenceEquals(creature, leader))
            return;
        Vector3 to = leader.Position - creature.Position;
        if (to.X == 0f && to.Y == 0f) return;
        float from = creature.Facing;
        bool draws = wasMoving || TalkTurnDrawn(from, to);
        float desired = GameGeometry.FacingOf(to);
        if (draws)
            creature.Facing = desired;
        if (Trace)
            Log($"[trace] talk: {creature} {(draws ? "turns" : "stays, inside the facing cone,")} toward {leader} ({from * 180f / MathF.PI:0.0}° → {desired * 180f / MathF.PI:0.0}°, d·cos θ {-MathF.Sin(from) * to.X + MathF.Cos(from) * to.Y:0.00}{(wasMoving ? ", was moving" : "")})");
    }

    /// <summary>
    /// When a party member other than the player targets the player, leadership is reset with
    /// SetPartyLeader(-1).
    /// </summary>
    internal void SwitchToPlayerForTalk(GameObject caller, GameObject target)
    {
        if (caller is CreatureObject pc && Player is { } player && !ReferenceEquals(pc, player)
            && ReferenceEquals(target, player) && IsPartyMember(pc))
            SetPartyLeader(-1);
    }

    /// <summary>
    /// Only creatures, doors and placeables take the event. The speaker and resref are stored on
    /// the target, and ForcedBegin lets the BeginConversation that follows go ahead despite the
    /// dialog state. If the dialogue script can't load, the conversation begins directly with the
    /// last speaker as the other party.
    /// </summary>
    public void PostConversationEvent(GameObject? from, GameObject to, string resRef, bool isPrivate, bool ignoreStartRange = false)
    {
        if (to is not (CreatureObject or DoorObject or PlaceableObject))
        {
            if (Trace) Log($"[trace] conversation event from {from} to {to} ignored");
            return;
        }
        ConversationIgnoresStartRange = ignoreStartRange;
        uint fromId = from?.Id ?? Invalid;
        to.DialogLastSpeaker = fromId;
        to.DialogListenPattern = -1;
        to.DialogResRef = resRef;
        to.DialogPrivate = isPrivate;
        Conversations.ForcedBegin = true;

        string script = DialogueScriptOf(to);
        if (Trace) Log($"[trace] conversation event from {from} to {to}: {script}");
        if (LoadProgram(script) != null)
            RunScript(script, to.Id, new EventContext { LastSpeaker = fromId, ListenPatternNumber = -1 });
        else BeginConversation(to, "", Invalid);
    }

    /// <summary>
    /// ForcedBegin is used once and reset on every call. The start is deferred, so true means only
    /// that it was scheduled.
    /// </summary>
    public bool BeginConversation(GameObject self, string resRef, uint other)
    {
        bool forced = Conversations.ForcedBegin;
        Conversations.ForcedBegin = false;
        if (DialogState && !forced) return RefuseBegin(self, "dialog state set");
        if (other == Invalid) other = self.DialogLastSpeaker;
        var target = Get(other);
        if (target is null) return RefuseBegin(self, other == Invalid
            ? "no other party and no last speaker" : $"other party {Describe(other)} doesn't exist");

        if (resRef.Length == 0) resRef = self.DialogResRef;
        // The conversation runs with the owner and pc chosen by ConversationSides, not with self
        // and target as given.
        var (owner, dialogPc) = ConversationSides(self, target);
        Defer(() => StartConversation(owner, resRef, dialogPc));
        return true;
    }

    internal bool RefuseBegin(GameObject self, string why)
    {
        Conversations.ForcedBegin = false;
        if (Trace) Log($"[trace] BeginConversation by {self?.ToString() ?? "an invalid object"} refused: {why}");
        SetDialogState(false);
        return false;
    }

    /// <summary>
    /// The player is always the dialog pc. Otherwise a party-member self becomes the pc and the
    /// other side owns the dialog. Example: the player talking to a merchant gives (merchant,
    /// player).
    /// </summary>
    internal (GameObject owner, GameObject dialogPc) ConversationSides(GameObject self, GameObject other)
    {
        if (ReferenceEquals(other, Player)) return (self, other);
        if (ReferenceEquals(self, Player)) return (other, self);
        if (self is CreatureObject pc && IsPartyMember(pc)) return (other, self);
        return (self, other);
    }

    /// <summary>
    /// Creatures use the ScriptDialogue field and other objects OnDialog. A missing or "default"
    /// script resolves to DefaultDialogueScript, and for creatures that value is written back.
    /// </summary>
    public string DialogueScriptOf(GameObject obj)
    {
        string field = obj is CreatureObject ? "ScriptDialogue" : "OnDialog";
        if (obj.Script(field) is { } script && script != "default")
            return script;
        if (obj is CreatureObject)
            obj.Scripts[field] = DefaultDialogueScript;
        return DefaultDialogueScript;
    }

    // ------------------------------------------------------------------------------ console tokens

    public void SetCustomToken(int number, string value) => Campaign.CustomTokens[number] = value;

    /// <summary>
    /// "CUSTOM12" reads custom token 12, or "" if it is unset. In TSL with a stored pc name such as
    /// "Alpha Beta", firstname is "Alpha" and lastname "Beta"; a name with no space gives an empty
    /// lastname. Unknown tokens return null so the caller keeps the original text.
    /// </summary>
    private string TokenValue(string token)
    {
        if (token.StartsWith("CUSTOM", StringComparison.OrdinalIgnoreCase) && int.TryParse(token.AsSpan(6), out int number))
            return Campaign.CustomTokens.GetValueOrDefault(number) ?? "";
        if (IsTsl && Campaign.PcName is { Length: > 0 } pc)
        {
            int space = pc.IndexOf(' ');
            return token.ToLowerInvariant() switch
            {
                "fullname" or "playername" => pc,
                "firstname" => space < 0 ? pc : pc[..space],
                "lastname" => space < 0 ? "" : pc[(space + 1)..],
                _ => null!,
            };
        }
        return token.ToLowerInvariant() switch
        {
            "fullname" or "firstname" or "playername" => Player?.Name ?? "",
            "lastname" => "",
            _ => null!,
        };
    }

    /// <summary>
    /// TSL text goes to ParseTsl with a cached delegate. Other text has its comments stripped and
    /// each &lt;token&gt; replaced, while unknown tokens stay as written. For example,
    /// "&lt;FirstName&gt;" becomes the player's name.
    /// </summary>
    public string SubstituteTokens(string text)
    {
        if (IsTsl)
            return GameText.ParseTsl(text, _tokenValue ??= TokenValue);
        text = GameText.StripComments(text);
        if (!text.Contains('<')) return text;
        return Regex.Replace(text, @"<([^<>]+)>", m => TokenValue(m.Groups[1].Value) ?? m.Value);
    }

    public string DisplayText(string text)
        => IsTsl ? SubstituteTokens(text) : GameText.StripComments(text);

    public string ReadingText(string raw)
        => GameText.ReadingText(Data.Install.Game, raw, SubstituteTokens);

    /// <summary>
    /// An enabled override wins; otherwise the player option decides.
    /// </summary>
    public bool ThrottlesConversationSkip
        => SkipThrottleOverride.Enabled ?? Data.Options.Pelbenia.ThrottleConversationSkip;

    public VideoEffect ActiveVideoEffect { get; private set; }

    public bool ForceSightSceneOn => ForceSightScene.On(IsTsl, ActiveVideoEffect);

    public event Action? VideoEffectChanged;
}
