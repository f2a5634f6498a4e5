using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Whether the party selection screen is up; a post-dialogue leader change waits while it is.
    /// </summary>
    public Func<bool>? PartySelectionShown
    {
        get => Conversations.PartySelectionShown;
        set => Conversations.PartySelectionShown = value;
    }

    /// <summary>
    /// Whether a party member's conversation with <paramref name="target"/> swaps the player
    /// character into the talk: the caller is a companion, the target is neither the player
    /// character nor a party-interact object and has a dialogue file.
    /// </summary>
    internal bool TakesConversationSwap(GameObject caller, GameObject? target)
        => caller is CreatureObject member && Player is { } pc && !ReferenceEquals(member, pc) && IsPartyMember(member)
            && target is not null && !ReferenceEquals(target, pc) && !target.PartyInteract && target.Conversation.Length > 0
            && IsPartyMember(pc);

    /// <summary>
    /// Stops the party, brings far members beside the leader, fades out and queues the
    /// conversation on the player character.
    /// </summary>
    internal void BeginConversationSwap(StartConversationAction copy)
    {
        if (Player is not { } pc) return;
        // Only combat state mode 1 refuses the swap; a party member merely in combat under another
        // mode still swaps. The dialog state is cleared because the caller had already set it.
        if (pc.InCombat && pc.CombatStateMode == 1)
        {
            Log($"conversation swap refused: {pc} in combat");
            SetDialogState(false);
            return;
        }
        var leader = Leader;
        // Distances are measured from the leader, or from the player character when there is no
        // leader, but members are moved only when a leader exists.
        var anchor = leader?.Position ?? pc.Position;
        if (leader is not null)
        {
            ClearCombatTargets(leader);
            ClearAllActions(leader);
        }
        foreach (var member in PartyMembers.ToList())
        {
            if (ReferenceEquals(member, leader)) continue;
            ClearAllActions(member);
            ClearCombatTargets(member);
            // Members at or beyond the combat-log range from the anchor are brought beside the
            // leader so they are not left far off during the scene.
            if (leader is not null && Vector3.DistanceSquared(member.Position, anchor) >= CombatLogRangeSquared)
            {
                member.Position = Following.SwapPlacementPoint(leader, member);
                member.Placed();
            }
        }
        // The fade starts before the conversation is queued, and HoldFadeIn keeps the screen dark
        // until SetDialogState(false) releases it.
        RaiseFade(true, 0f, 0.75f, Vector3.Zero);
        SetDevicesActive(false);
        HoldFadeIn();
        // A downed player character gets an instant effect of type 4 before taking over the talk.
        if (IsDowned(pc)) ApplyEffect(pc, new Effect(4), EffectDuration.Instant, 0f, false);
        // AddFirst puts the conversation ahead of anything the player character already had
        // queued.
        pc.Actions.AddFirst(copy);
        Log($"conversation swap: {pc} takes {leader}'s place at {Time:0.00} s");
    }

    /// <summary>
    /// Puts the player character where the leader stood, facing the target, and remembers the
    /// leader so control returns to him when the conversation ends.
    /// </summary>
    internal void CompleteConversationSwap(CreatureObject pc, GameObject? target, GameObject leader)
    {
        if (leader is CreatureObject led)
        {
            var pcWas = pc.Position;
            var spot = led.Position;
            pc.Position = spot;
            pc.Placed();
            var toTarget = target is null ? Vector3.Zero : target.Position - spot;
            // A target at the same X and Y, or no target, gives a zero vector with no direction,
            // so the leader's facing is kept instead.
            pc.SnapFacing(toTarget.X != 0f || toTarget.Y != 0f ? GameGeometry.FacingOf(toTarget) : led.Facing);
            // The two swap places only when they differ; when the leader is the player character,
            // his position is left as placed.
            if (!ReferenceEquals(led, pc))
            {
                led.Position = pcWas;
                led.Placed();
            }
            // Leader -1 hands control to the player character; the former leader's id is kept for
            // ReturnPostDialogLeader when the conversation ends.
            SetPartyLeader(-1);
            PostDialogLeader = led.Id;
        }
        SetDevicesActive(true);
        Log($"conversation swap: {pc} leads at {Time:0.00} s");
    }

    private void ReturnPostDialogLeader()
    {
        // 0x7F000000 marks "no leader to return"; it is reset before the party-selection check, so
        // an open selection screen drops the return instead of deferring it.
        if (PostDialogLeader == 0x7F000000u) return;
        var id = PostDialogLeader;
        PostDialogLeader = 0x7F000000u;
        // With no PartySelectionShown callback set, the screen counts as not shown and control
        // goes back at once.
        if (PartySelectionShown?.Invoke() ?? false) return;
        if (Get(id) is CreatureObject member && PartySlotOf(member) is { } slot
            && !ReferenceEquals(Leader, member) && SetPartyLeader(slot))
            Log($"conversation swap: control back to {member} at {Time:0.00} s");
    }

    internal int JumpQueueSerial { get; set; }

    /// <summary>
    /// Shows the jumps queued during a conversation update at their landing spots before
    /// they run, then ends the cleared loops.
    /// </summary>
    internal void ShowDialogueJumps(int serialBefore)
    {
        // Nothing was queued during the update when the serial is unchanged, so no snapshot is
        // taken.
        if (JumpQueueSerial == serialBefore) return;
        this.Snapshot(_dialogueJumpBuffer);
        foreach (var member in _dialogueJumpBuffer)
        {
            // A NaN start time means the jump has not run yet; a jump already running is left
            // alone.
            if (member.Actions.First?.Value is not JumpAction jump || !double.IsNaN(jump.StartTime))
                continue;
            if (jump.Landing(this, member, out var landing, out var facing))
            {
                member.ShowJump(jump, landing, facing);
                if (Trace) Log($"[trace] {member}: jump shown landed at ({landing.X:0.00}, {landing.Y:0.00}) before it runs (conversation update)");
            }
        }
        _dialogueJumpBuffer.Clear();
        if (_clearedLoops.Count > 0) EndClearedLoops();
    }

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
    /// Sets or clears the dialog state; clearing also releases the held fade, the start-range
    /// override and the devices.
    /// </summary>
    public void SetDialogState(bool set)
    {
        // Clearing always releases the fade, the start-range override and the devices, even when
        // the state was already clear, so a refused start leaves no hold behind.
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

    internal void ReleaseHoldFade()
    {
        // Releasing twice must not fade in twice.
        if (!HoldFade) return;
        HoldFade = false;
        if (Trace) Log($"[trace] hold fade released at {Time:0.00} s");
        RaiseFade(false, 0f, 1f, Vector3.Zero);
    }

    public int ConversationsBegun
    {
        get => Conversations.ConversationsBegun;
        private set => Conversations.ConversationsBegun = value;
    }

    public bool DialogueShown => Conversation is { ShowsDialogue: true };

    public event Action<Conversation>? ConversationStarted;

    public bool ConversationTakesInput => Conversation is { Ended: false, PanelShown: true };

    public int PlayerControlResets { get; private set; }

    public event Action<Conversation>? ConversationPanelShown;

    internal void OnConversationPanelShown(Conversation conversation)
    {
        if (!ReferenceEquals(conversation, Conversation)) return;
        MiniGameConversationStarted();
        PlayerControlResets++;
        if (Trace) Log($"[trace] {Time:0.000}s conversation '{conversation.ResRef}': first entry shown, input mode 3");
        ConversationPanelShown?.Invoke(conversation);
    }

    /// <summary>
    /// Starts a conversation owned by <paramref name="owner"/>: reads <paramref name="resRef"/>, or
    /// <paramref name="owner"/>'s Conversation when the name is empty.
    /// </summary>
    public bool StartConversation(GameObject owner, string resRef, GameObject? pc = null, int? startEntry = null)
    {
        // Only one conversation runs at a time, and one needs a leader.
        if (Conversation is { Ended: false } || Leader is null) return false;
        if (resRef.Length == 0) resRef = owner.Conversation;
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
    /// Reads a module dialogue file, resolving alien voices against the language it declares,
    /// once. Null if the campaign has no such file.
    /// </summary>
    internal Formats.Dialog.DialogFile? ReadDialog(string resRef)
    {
        resRef = ResourceId.ResRefOf(resRef);
        if (_dialogs.TryGetValue(resRef, out var dialog)) return dialog;
        using var _read = Profiler.Scope("Conversation.ReadDlg");
        var gff = Data.TryReadGff(resRef, ResourceType.Dlg);
        if (gff is null) return null;
        Log($"[dialog] '{resRef}' read from {Data.Resources.DescribeOrigin(new ResourceId(resRef, ResourceType.Dlg))}");
        var game = Data.Install.Game;
        // Alien voice tables are loaded once, for TSL only; for other games the field stays null
        // and is tried again on each uncached read, which costs nothing.
        _alienVoices ??= game is GameKind.TSL ? Formats.Dialog.AlienVoiceTables.Load(Data) : null;
        return _dialogs[resRef] = Formats.Dialog.DialogFile.Read(gff, game, _alienVoices);
    }

    /// <summary>
    /// Sets an object's "paused" — its conversation paused instead of ended — and tells the
    /// running conversation when the object owns it.
    /// </summary>
    internal void SetConversationPaused(GameObject obj, bool paused)
    {
        if (obj.ConversationPaused == paused) return;
        obj.ConversationPaused = paused;
        // Pausing acts only when the paused object's conversation is the running one.
        bool ownerRunning = Conversation is { Ended: false } c && ReferenceEquals(c.Owner, obj);
        if (Trace) Log($"[trace] {Time:0.000}s {obj}: conversation {(paused ? "paused" : "resumed")}" +
            (ownerRunning ? "" : " (not the conversation's owner)"));
        if (ownerRunning) Conversation!.PauseChanged();
    }

    /// <summary>
    /// Starts a conversation owned by <paramref name="owner"/> from an already read dialogue file.
    /// </summary>
    /// <param name="dialogPc">The conversation's party member; the leader when none is given.</param>
    internal bool StartConversation(GameObject owner, Formats.Dialog.DialogFile dialog, string resRef,
        GameObject? dialogPc = null, int? startEntry = null)
    {
        // Checked again here because this overload is also called directly with an already read
        // file.
        if (Conversation is { Ended: false } || Leader is not { } leader) return false;
        dialogPc ??= leader;

        // A console-forced start entry bypasses the station-terminal shortcut.
        if (startEntry is null && TrySkipStationTerminal(owner, dialog, resRef, leader)) return true;

        Log($"conversation '{resRef}' owned by {owner} with {dialogPc} at {Time:0.000} s");
        // A new conversation always starts unpaused, whatever the owner's flag was left at.
        owner.ConversationPaused = false;
        var conversation = new Conversation(this, dialog, resRef, owner, leader, dialogPc) { ForcedStart = startEntry };
        if (startEntry is { } s) Log($"[dialog] '{resRef}' starts at entry E{s}: its starting conditional skipped (console)");
        // A one-liner the creature speaks as a bark, not dialogue.
        if (conversation.TrySpeakOneLiner())
        {
            // A bark takes no dialog state, so the state the talk click set is cleared here.
            SetDialogState(false);
            return true;
        }
        Conversation = conversation;
        SetDialogState(true);
        PlayDialogAmbientTrack(dialog.AmbientTrack);
        // A conversation drops stealth on the owner and the leader.
        if (Campaign.KeepStealthInDialog == 0)
        {
            // Conversation type 1 leaves the party as it is.
            if (dialog.ConversationType != 1) RefreshPartyMembers(true);
            if (owner is CreatureObject over) EndStealth(over, true);
            EndStealth(leader, true);
        }
        // Outside an animated conversation the owner stops and drops his queued actions.
        if (!conversation.Dialog.AnimatedCut && !ReferenceEquals(owner, leader) && owner is CreatureObject oc)
        {
            oc.Actions.Clear();
            oc.Motion = CreatureMotion.Idle;
        }
        // Stats and weapon scenes count only conversations that have an entry to start at.
        if (conversation.StartEntry() is not null)
        {
            FreeLook.End("conversation");
            ConversationsBegun++;
            // The weapon the conversation's scripts play, per dialogue file.
            if (Data.Options.Pelbenia.HolsterWeapons)
            using (Profiler.Scope("Conversation.SceneWeapons"))
                conversation.WeaponNodes = WeaponNodesOf(resRef, dialog);
        }
        using (Profiler.Scope("Conversation.Started"))
            ConversationStarted?.Invoke(conversation);
        using (Profiler.Scope("Conversation.Start"))
            conversation.Start();
        return true;
    }

    /// <summary>
    /// Scans one dialogue scene's scripts for the weapon they play, once per dialogue file.
    /// </summary>
    internal WeaponNodes WeaponNodesOf(string resRef, Formats.Dialog.DialogFile dialog)
        => _weaponScenes.TryGetValue(resRef, out var nodes)
            ? nodes
            : _weaponScenes[resRef] = SceneWeapons.Scan(dialog,
                name => Data.Resources.Contains(new ResourceId(name, ResourceType.Ncs)) ? Program(name) : null,
                id => HolsterRules.IsWeaponGesture(Data, id));

    /// <summary>
    /// Whether a conversation holds the blade out of the hand: one is running and its scene
    /// plays the weapon, or such a conversation ended less than 5 s of game time ago.
    /// </summary>
    public bool HolsterSuppressed => Conversation is { Ended: false, WeaponScene: true }
        || Time < Conversations.HolsterHeldUntil;

    public string DialogAmbientTrack
    {
        get => Conversations.DialogAmbientTrack;
        private set => Conversations.DialogAmbientTrack = value;
    }

    public event Action<string>? DialogAmbientTrackChanged;

    internal void PlayDialogAmbientTrack(string track)
    {
        if (DialogAmbientTrack.Length is 0 && track.Length is 0) return;
        if (Trace) Log($"[trace] dialogue ambient track {(track.Length > 0 ? $"'{track}'" : "stopped")} at {Time:0.00} s");
        DialogAmbientTrack = track;
        DialogAmbientTrackChanged?.Invoke(track);
    }

    public void UnloadArea()
    {
        PlayDialogAmbientTrack("");
        ReleaseConversationPlayerLocks(null);
        foreach (var (dialogLock, owner) in Conversations.DialogLocks.EndVisit(this))
            Log($"[look] {dialogLock} dialogue lock on {owner} lapses with its module (the original's stale id could lock another object: docs/unverified.md)");
    }

    public event Action<GameObject, string, Formats.Audio.SoundFile?, bool>? Barked;

    /// <summary>
    /// Fires when a voice's matching lip file starts moving a creature's face.
    /// </summary>
    public event Action<CreatureObject, Formats.Audio.LipFile>? BarkLipStarted;

    /// <summary>
    /// A talk string's voice-over sound ref from the tlk entry. Empty when the string has
    /// no voice.
    /// </summary>
    public string StrRefSoundResRef(int strRef)
    {
        var entry = strRef >= 0 ? Data.Tlk.GetEntry((uint)strRef) : null;
        return entry is { Flags: { } flags } && flags.HasFlag(Formats.Tlk.TlkEntryFlags.SoundPresent)
            ? entry.SoundResRef : "";
    }

    /// <summary>The voice-over recording of a talk string, or null when it has none.</summary>
    public Formats.Audio.SoundFile? StrRefSound(int strRef)
    {
        var res = StrRefSoundResRef(strRef);
        return res is { Length: > 0 } ? LoadVoice(res) : null;
    }

    /// <summary>
    /// Utters a bark from a tlk string. The module's own bark ignores range; a creature's
    /// bark obeys it and moves his lips from the string's sound ref.
    /// </summary>
    internal void BarkStrRef(GameObject speaker, int strRef)
    {
        var text = strRef >= 0 ? SubstituteTokens(Data.Tlk.GetString((uint)strRef)) : "";
        var resRef = StrRefSoundResRef(strRef);
        var voice = resRef.Length > 0 ? LoadVoice(resRef) : null;
        if (ReferenceEquals(speaker, Module))
            Bark(Module, text, voice, ignoreRange: true);
        else
            Bark(speaker, text, voice, ignoreRange: false, lipResRef: resRef);
    }

    public void Bark(GameObject speaker, string text, Formats.Audio.SoundFile? voice = null,
        bool ignoreRange = false, string lipResRef = "")
    {
        Log($"[bark] {text}");
        if (Trace) Log($"[trace] bark by {speaker}{(voice is null ? "" : " (voiced)")}{(ignoreRange ? ", ignoring range" : "")}");
        // The voiced line's matching lip file starts the creature's face moving.
        if (speaker is CreatureObject speakingCreature && lipResRef.Length > 0 &&
            Data.TryReadLip(lipResRef) is { IsUsable: true } lip)
        {
            if (Trace) Log($"[trace] bark lip sync on {speakingCreature.Tag} ({lipResRef}, {lip.Length:0.00} s)");
            BarkLipStarted?.Invoke(speakingCreature, lip);
        }
        Barked?.Invoke(speaker, text, voice, ignoreRange);
    }

    /// <summary>
    /// The voice-over emitter's position: at least half a metre above the floor under the
    /// speaker.
    /// </summary>
    public Vector3 BarkVoicePosition(GameObject speaker)
    {
        var position = speaker.Position;
        var floor = FloorHeight(new Vector2(position.X, position.Y), position.Z) + 0.5f;
        return position.Z < floor ? position with { Z = floor } : position;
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
    /// Whether activation is held off shortly after a conversation ends.
    /// </summary>
    public bool PlayerActivationHeld => !IsPaused && Time < Conversations.ActivationHeldUntil;

    internal void EndActivationHold()
    {
        if (Conversations.ActivationHeldUntil > Time) Conversations.ActivationHeldUntil = Time;
    }

    internal void EndConversation(Conversation conversation)
    {
        if (!ReferenceEquals(Conversation, conversation)) return;
        ConversationIgnoredObjects.Clear();
        ConversationUseLeader = false;
        // The holster stays held for 5 s of game time after a weapon scene ends, so the blade does
        // not snap back into the hand mid-fade.
        if (conversation.WeaponScene) Conversations.HolsterHeldUntil = Time + 5d;
        ReleaseConversationPlayerLocks(conversation);
        // The conversation is cleared before the leader returns and the dialog state clears, so
        // handlers see no running conversation.
        Conversation = null;
        // Clicks that reach objects in the 0.5 s after the end do not reactivate anything.
        Conversations.ActivationHeldUntil = Time + 0.5;
        ReturnPostDialogLeader();
        SetDialogState(false);
        ReleaseContentPoses();
        MiniGameConversationEnded();
    }

    /// <summary>
    /// A talk click on a creature: he turns toward the leader, and the leader queues the
    /// conversation.
    /// </summary>
    public void TalkTo(CreatureObject creature)
    {
        // The creature's own actions are cleared, if he is commandable, before the leader check,
        // so a click with no leader still stops him.
        if (DialogState || Time < NoClicksUntil || creature.InCombat) return;
        var leader = Leader;
        var wasMoving = creature.Moving;
        if (creature.Commandable) ClearAllActions(creature);
        if (leader is null) return;
        TurnForTalkClick(creature, leader, wasMoving);
        ClearAllActions(leader);
        SetDialogState(true);
        // The talk is queued after the leader's other actions are cleared, so it runs next.
        leader.Actions.AddLast(new StartConversationAction("", creature.Id, false, false, 1, 0x7F000000u));
    }

    /// <summary>
    /// Whether a creature facing <paramref name="facing"/> turns to the leader: only outside
    /// the cone where <c>d·cosθ</c> reaches <see cref="FacingSendDot"/>.
    /// </summary>
    public static bool TalkTurnDrawn(float facing, Vector3 toLeader)
        => -MathF.Sin(facing) * toLeader.X + MathF.Cos(facing) * toLeader.Y < FacingSendDot;

    internal void TurnForTalkClick(CreatureObject creature, GameObject leader, bool wasMoving)
    {
        if (!creature.Reorienting || !creature.Commandable || ReferenceEquals(creature, leader)) return;
        var toLeader = leader.Position - creature.Position;
        if (toLeader.X == 0f && toLeader.Y == 0f) return;
        var facing = creature.Facing;
        // A creature that was moving always turns, whatever the cone says.
        var turns = wasMoving || TalkTurnDrawn(facing, toLeader);
        var toward = GameGeometry.FacingOf(toLeader);
        if (turns) creature.Facing = toward;
        if (Trace) Log($"[trace] talk: {creature} {(turns ? "turns" : "stays, inside the facing cone,")} toward {leader} ({facing * 180f / MathF.PI:0.0}° → {toward * 180f / MathF.PI:0.0}°, d·cos θ {-MathF.Sin(facing) * toLeader.X + MathF.Cos(facing) * toLeader.Y:0.00}{(wasMoving ? ", was moving" : "")})");
    }

    internal void SwitchToPlayerForTalk(GameObject caller, GameObject? target)
    {
        if (caller is CreatureObject member && Player is { } pc && !ReferenceEquals(member, pc)
            && ReferenceEquals(target, pc) && IsPartyMember(member))
            SetPartyLeader(-1);
    }

    /// <summary>
    /// Sends a conversation event to a creature, door or placeable: runs its dialogue script,
    /// or begins the conversation directly when the script is missing.
    /// </summary>
    public void PostConversationEvent(GameObject? from, GameObject to, string resRef, bool isPrivate, bool ignoreStartRange = false)
    {
        if (to is not (CreatureObject or DoorObject or PlaceableObject))
        {
            if (Trace) Log($"[trace] conversation event from {from} to {to} ignored");
            return;
        }
        ConversationIgnoresStartRange = ignoreStartRange;
        var speaker = from?.Id ?? 0x7F000000u;
        to.DialogLastSpeaker = speaker;
        to.DialogListenPattern = -1;
        to.DialogResRef = resRef;
        to.DialogPrivate = isPrivate;
        // A forced begin lets the following BeginConversation run even though the dialog state is
        // set, and is used only once.
        Conversations.ForcedBegin = true;
        var script = DialogueScriptOf(to);
        if (Trace) Log($"[trace] conversation event from {from} to {to}: {script}");
        if (LoadProgram(script) is not null)
        {
            RunScript(script, to.Id, new EventContext { LastSpeaker = speaker, ListenPatternNumber = -1 });
            return;
        }
        // 0x7F000000 has BeginConversation fall back to the last speaker set above.
        BeginConversation(to, "", 0x7F000000u);
    }

    public bool BeginConversation(GameObject self, string resRef, uint other)
    {
        // The force flag is consumed on every call, so a refused or unrelated call clears it too.
        var forced = Conversations.ForcedBegin;
        Conversations.ForcedBegin = false;
        if (DialogState && !forced)
        {
            if (Trace) Log($"[trace] BeginConversation by {self} refused: dialog state set");
            return false;
        }
        if (other == 0x7F000000u) other = self.DialogLastSpeaker;
        if (resRef.Length == 0) resRef = self.DialogResRef;
        var (owner, dialogPc) = ConversationSides(self, Get(other));
        // The start is deferred so it does not run inside the script that asked for it.
        Defer(() => StartConversation(owner, resRef, dialogPc));
        return true;
    }

    /// <summary>
    /// Which side owns the conversation and which is the party's speaker.
    /// </summary>
    internal (GameObject Owner, GameObject? Pc) ConversationSides(GameObject self, GameObject? other)
    {
        if (other is null) return (self, null);
        // The player character as the other side always makes this object the owner.
        if (ReferenceEquals(other, Player)) return (self, other);
        if (ReferenceEquals(self, Player)) return (other, self);
        // A non-party object owns the talk it starts; a party member calling it hands ownership to
        // the other side.
        if (self is not CreatureObject creature || !IsPartyMember(creature)) return (self, other);
        return (other, self);
    }

    /// <summary>
    /// The object's dialogue script, falling back to <see cref="DefaultDialogueScript"/>
    /// (which a creature then keeps).
    /// </summary>
    public string DialogueScriptOf(GameObject obj)
    {
        var field = obj is CreatureObject ? "ScriptDialogue" : "OnDialog";
        var script = obj.Script(field);
        if (script is not null && script != "default") return script;
        // A creature's empty or "default" script is replaced for good; doors and placeables keep
        // theirs.
        if (obj is CreatureObject) obj.Scripts[field] = DefaultDialogueScript;
        return DefaultDialogueScript;
    }

    public void SetCustomToken(int number, string value) => Campaign.CustomTokens[number] = value;

    /// <summary>
    /// Replaces the <c>&lt;token&gt;</c>s of a talk string; unknown tokens stay as written.
    /// </summary>
    public string SubstituteTokens(string text)
    {
        if (IsTsl) return GameText.ParseTsl(text, _tokenValue ??= TokenValue);
        text = GameText.StripComments(text);
        // Text without '<' cannot hold a token, so the regex is skipped.
        if (!text.Contains('<')) return text;
        return Regex.Replace(text, "<([^<>]+)>", m => TokenValue(m.Groups[1].Value) ?? m.Value);
    }

    public string DisplayText(string text) => IsTsl ? SubstituteTokens(text) : GameText.StripComments(text);

    public string ReadingText(string raw) => GameText.ReadingText(Data.Install.Game, raw, SubstituteTokens);

    private string? TokenValue(string token)
    {
        // CUSTOMn reads the campaign's tokens; an unset number gives an empty string rather than
        // the token as written.
        if (token.StartsWith("CUSTOM", StringComparison.OrdinalIgnoreCase) && int.TryParse(token.AsSpan(6), out var number))
            return Campaign.CustomTokens.GetValueOrDefault(number) ?? "";
        if (IsTsl && Campaign.PcName is { Length: > 0 } pcName)
        {
            var space = pcName.IndexOf(' ');
            return token.ToLowerInvariant() switch
            {
                "fullname" or "playername" => pcName,
                "firstname" => space >= 0 ? pcName[..space] : pcName,
                "lastname" => space >= 0 ? pcName[(space + 1)..] : "",
                _ => null,
            };
        }
        return token.ToLowerInvariant() switch
        {
            "fullname" or "firstname" or "playername" => Player?.Name ?? "",
            "lastname" => "",
            _ => null,
        };
    }

    public bool IsPlayingBlockingMovie => _blockingMovies > 0;

    public void PlayMovie(string name) => PlayMovies([name]);

    public void PlayMovies(IEnumerable<string> names)
    {
        foreach (var name in names) Movies.AddToList(name);
        PlayMoviesBlocking(Movies.TakeList(), false);
    }

    /// <summary>
    /// Plays the queued movies; the ending movie "55" switches to movie mode first.
    /// </summary>
    public void PlayMovieQueue()
    {
        var queue = Movies.TakeQueue();
        // The name comparison ignores case.
        var evilEnding = queue.Any(m => m.Name.Equals("55", StringComparison.OrdinalIgnoreCase));
        if (evilEnding) Movies.BeginMovieMode();
        PlayMoviesBlocking(queue, evilEnding);
    }

    /// <summary>
    /// Plays the listed movies before a transition's load, or runs the load at once when
    /// there are none; while a blocking movie plays, the load waits for it.
    /// </summary>
    public void PlayTransitionMovies(Action load)
    {
        // A transition asked for during a blocking movie is stored rather than run; only the
        // latest load is kept, since a second request overwrites the first.
        if (_blockingMovies > 0)
        {
            if (Trace) Log($"[trace] {Time:0.00}s transition waits for the playing movie");
            _transitionAfterMovies = load;
            return;
        }
        var movies = Movies.TakeList();
        if (movies.Count == 0)
        {
            load();
            return;
        }
        if (Trace) Log($"[trace] {Time:0.00}s transition movies {string.Join(", ", movies.Select(m => m.Name))}");
        this.Pause(PauseSource.Movie, PausedStrRef);
        Movies.Play(movies, MoviePlayMode.Transition, load, false, 0d);
    }

    private void PlayMoviesBlocking(IReadOnlyList<Movie> movies, bool evilEnding)
    {
        if (movies.Count == 0) return;
        if (Trace) Log($"[trace] {Time:0.00}s movies {string.Join(", ", movies.Select(m => m.Name))}");
        // The counter is raised before pausing so IsPlayingBlockingMovie already holds during the
        // pause and while Movies.Play starts.
        _blockingMovies++;
        this.Pause(PauseSource.Movie, PausedStrRef);
        Movies.Play(movies, MoviePlayMode.Blocking, () =>
        {
            // Only the last of the nested blocking playbacks ends the movie pause, so a transition
            // queued while any of them plays waits until all have finished; it then runs through
            // PlayTransitionMovies, which may play that transition's own movies before its load.
            if (--_blockingMovies != 0) return;
            Unpause(PauseSource.Movie);
            if (_transitionAfterMovies is { } load)
            {
                _transitionAfterMovies = null;
                PlayTransitionMovies(load);
            }
        }, evilEnding, 0d);
    }

    public bool ThrottlesConversationSkip
        => SkipThrottleOverride.Enabled ?? Data.Options.Pelbenia.ThrottleConversationSkip;

    public VideoEffect? ActiveVideoEffect { get; private set; }

    public bool ForceSightSceneOn => ForceSightScene.On(IsTsl, ActiveVideoEffect);

    public event Action? VideoEffectChanged;

    /// <summary>
    /// A non-negative row enables the effect from <c>videoeffects.2da</c>; anything else,
    /// or a missing table, disables it.
    /// </summary>
    public void EnableVideoEffect(int row)
    {
        // -2 marks no effect row; it stays so when the row is negative, the table cannot be read
        // or the row gives nothing.
        VideoEffectRow = -2;
        ActiveVideoEffect = null;
        if (row >= 0)
        {
            TwoDATable? table = null;
            try
            {
                table = Data.Get2DA("videoeffects");
            }
            catch (Exception e) when (e is FileNotFoundException or KeyNotFoundException or InvalidDataException)
            {
                // A missing or broken table leaves the effect off.
            }
            if (table is not null && VideoEffect.Read(table, row, Data.Install.Game) is { } effect)
            {
                VideoEffectRow = row;
                // A row that reads but turns nothing on keeps its row number with no active
                // effect.
                ActiveVideoEffect = effect.Any ? effect : null;
            }
        }
        if (Trace) Log($"[video] effect row {row}: {(ActiveVideoEffect is { } e ? $"scan noise {e.ScanNoise}, colour {e.ColorPass}, clairvoyance {e.Clairvoyance}, force sight {e.ForceSight}, fury {e.Fury}" : "nothing on")}");
        VideoEffectChanged?.Invoke();
    }

    public void DisableVideoEffect()
    {
        // The change event fires only when something was actually on.
        var was = VideoEffectRow != -2 || ActiveVideoEffect is not null;
        VideoEffectRow = -2;
        ActiveVideoEffect = null;
        if (Trace && was) Log("[video] effect off");
        if (was) VideoEffectChanged?.Invoke();
    }

    public bool VideoEffectScriptFlag { get; private set; }

    /// <summary>
    /// The script's enable: TSL also records the script flag.
    /// </summary>
    public void ScriptEnableVideoEffect(int row)
    {
        if (IsTsl) VideoEffectScriptFlag = true;
        EnableVideoEffect(row);
    }
}
