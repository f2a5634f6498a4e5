using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// A dialog while it is being played. The tree is walked entry by entry: an entry
/// runs its own scripts, says its line and picks its shot when it is shown; its
/// replies are offered when its hold is over. Each picked and available reply
/// runs its scripts and lands on an entry of the other speaker; a reply with no
/// links ends the conversation.
/// </summary>
public sealed class Conversation
{
    private readonly GameWorld _world;
    private float _entryShownAt;
    private float _inputShownAt;
    private int? _placeableCamera;
    private GameObject? _pairSpeaker;
    private GameObject? _pairListener;
    private GameObject? _previousPairSpeaker;
    private GameObject? _previousPairListener;
    private int _cycleIndex;
    private int _cycleStep;
    private int _replyAngle;
    private bool _cycleForward;
    private int _variantIndex;
    private int _variantStep;
    private bool _variantForward;
    private int _entryVariant;
    private bool _missingVoiceForcesText;
    private bool _entryHasLine;
    private bool _voiceIsLine;
    private float _voiceStartedAt;
    private bool _voiceStopped;
    private bool _voiceKept;
    private AnimationClip? _cameraPlaying;
    private float _cameraStartedAt;
    private bool _cameraLoops;
    private bool _cameraEnded;
    private bool _cameraJustEnded;
    private AnimationClip? _entryCameraClip;
    private float _animationTime;
    private bool _cameraHold;
    private bool _cameraAtEnd;
    private float _loggedHold;
    private string? _lineSkip;
    private string? _lineReply;
    private string? _chooseBy;
    private int? _nextEntry;
    private float _pendingUntil;
    private int _entryWaitFlags;
    private bool _updating;
    private int? _startEntry;
    private int? _heldEntry;
    private float _retryTimer;
    private bool _retryExpired;
    private GameObject? _shotSpeaker;
    private GameObject? _shotListener;
    private bool _finishing;
    private bool _firstNode = true;
    private bool _firstReplySet = true;
    private readonly Dictionary<int, int> _givenAngles = new();
    private string _entryVoiceRef = "";

    // The GFF fields naming an object's end-of-dialogue script.
    private const string CreatureEndDialogue = "ScriptEndDialogu";
    private const string PlaceableEndDialogue = "OnEndDialogue";

    /// <summary>Seconds after input during which a further skip is swallowed.</summary>
    public const float SkipThrottleSeconds = 0.5f;

    internal Conversation(GameWorld world, DialogFile dialog, string resRef, GameObject owner, CreatureObject player, GameObject? dialogPc = null)
    {
        _world = world;
        Dialog = dialog;
        ResRef = resRef;
        Owner = owner;
        Player = player;
        DialogPc = dialogPc ?? player;
        SeedCameraCycle();
    }

    // ---- identity -----------------------------------------------------------
    /// <summary>The dialog being played, the <c>.dlg</c> resource's tree.</summary>
    public DialogFile Dialog { get; }

    /// <summary>The <c>.dlg</c> being played.</summary>
    public string ResRef { get; }

    /// <summary>The object behind it, the one whose scripts the conversation runs.</summary>
    public GameObject Owner { get; }

    /// <summary>The nodes whose showing keeps the participants' weapons out.</summary>
    internal WeaponNodes WeaponNodes { get; set; } = WeaponNodes.None;

    /// <summary>Whether a node or a scripted flourish has suppressed the holster for this conversation.</summary>
    public bool WeaponScene { get; private set; }

    private void NoteWeaponNode(DialogNode node, bool reply)
    {
        if (WeaponScene || !WeaponNodes.Contains(reply, node.Index)) return;
        WeaponScene = true;
        if (_world.Trace)
            _world.Log($"[trace] holster suppressed from {(reply ? 'R' : 'E')}{node.Index} of {ResRef}");
    }

    /// <summary>
    /// A pose some other creature's script has put on <paramref name="creature"/> is a
    /// flourish, the holster of the participants' weapons stands off for the whole of it.
    /// </summary>
    internal void NoteScriptFlourish(CreatureObject creature)
    {
        if (WeaponScene) return;
        WeaponScene = true;
        if (_world.Trace)
            _world.Log($"[trace] holster suppressed from {creature}'s scripted flourish in {ResRef}");
    }

    /// <summary>
    /// The player's creature, the keeper of the game's conversation.
    /// <see cref="DialogPc"/> is the side being played and may be a companion.
    /// </summary>
    public CreatureObject Player { get; }

    /// <summary>The creature the reply list is shown from: the player when in the party, else the leader.</summary>
    public GameObject ReplyListSpeaker => _world.Player is { } hero && _world.IsPartyMember(hero) && !_world.ConversationUseLeader
        ? hero
        : _world.Leader ?? _world.Player ?? Player;

    /// <summary>The creature whose side of the tree is being played.</summary>
    public GameObject DialogPc { get; }

    /// <summary>The replies on offer for the current entry.</summary>
    public IReadOnlyList<ConversationReply> Replies { get; private set; } = [];

    /// <summary>The entry being shown.</summary>
    public DialogNode? Entry { get; private set; }

    /// <summary>The continue reply whose text is being shown.</summary>
    public DialogNode? HeldContinue { get; private set; }

    /// <summary>The line being shown, <see cref="Entry"/> unless a reply's continue is on.</summary>
    public DialogNode? Node => HeldContinue ?? Entry;

    /// <summary>How many entries this conversation has shown; zero while none has been.</summary>
    public int EntrySerial { get; private set; }

    /// <summary>Whether the panel is up, an entry having been shown.</summary>
    public bool PanelShown => EntrySerial > 0;

    /// <summary>The last entry shown, kept after the conversation's end.</summary>
    public DialogNode? LastEntry { get; private set; }

    /// <summary>The last continue reply shown, kept the same way.</summary>
    public DialogNode? LastContinue { get; private set; }

    /// <summary>How many times a continue reply's line has been shown.</summary>
    public int ContinueSerial { get; private set; }

    /// <summary>The time the current entry has been shown.</summary>
    public float LineTime => Clock - _entryShownAt;

    /// <summary>Whether a skip now would be swallowed.</summary>
    public bool SkipThrottled => !Ended && _world.ThrottlesConversationSkip && Clock - _inputShownAt < SkipThrottleSeconds;

    /// <summary>The placeable camera the dialog shows through; setting it takes that camera's microphone range.</summary>
    public int? PlaceableCamera
    {
        get => _placeableCamera;
        // Clearing the camera leaves MicRange as it was; ShowEntryNow clears it separately.
        set { _placeableCamera = value; if (value is { } a) MicRange = CameraMicRange(a); }
    }

    /// <summary>The microphone radius of the shown shot's camera.</summary>
    public float? MicRange { get; private set; }

    // The microphone radius of the given static camera, 0 where none is known.
    private float CameraMicRange(int id) => _world.StaticCameras.TryGetValue(id, out var camera) ? camera.MicRange : 0f;

    /// <summary>Whether the dialog is a computer conversation.</summary>
    public bool IsComputer => Dialog.ConversationType == 1;

    /// <summary>The computer's type.</summary>
    public int ComputerType => Dialog.ComputerType;

    /// <summary>The counters a computer conversation's lines read back.</summary>
    public ComputerCounters? Counters { get; private set; }

    /// <summary>The camera feed put on the computer screen, until it hangs up.</summary>
    public ComputerFeed? LiveFeed { get; private set; }

    /// <summary>
    /// Points the shots at a placeable camera; on a computer the camera's feed is put on
    /// the screen instead.
    /// </summary>
    public void SetPlaceableCamera(int cameraId)
    {
        if (Ended) return;
        if (IsComputer) { StartLiveFeed(cameraId, -1); NotifyChanged(); return; }
        PlaceableCamera = cameraId;
    }

    private void StartLiveFeed(int cameraId, int camVidEffect)
    {
        if (_world.DialogCameraCount <= 0) return;
        LiveFeed = new(cameraId);
        if (ComputerDialogue.FeedVideoEffect(camVidEffect) is { } effect) _world.EnableVideoEffect(effect);
        if (_world.Trace) _world.Log($"[dialog] computer live feed: camera {cameraId}, CamVidEffect {camVidEffect}");
    }

    private void EndLiveFeed()
    {
        if (LiveFeed is null) return;
        LiveFeed = null;
        _world.DisableVideoEffect();
    }

    private void RefreshCounters() => Counters = ComputerCounters.For(_world, _world.Leader ?? Player);

    // ---- the state the members read -----------------------------------------
    /// <summary>Whether the conversation has ended.</summary>
    public bool Ended { get; private set; }

    /// <summary>Whether the owner's scripts have paused it.</summary>
    public bool Paused => !Ended && Owner.ConversationPaused;

    /// <summary>Whether an entry is held for a missing AnimList participant.</summary>
    public bool WaitingForParticipant => _heldEntry is not null;

    /// <summary>The creature speaking the current line.</summary>
    public GameObject? Speaker { get; private set; }

    /// <summary>The one the current line is said to.</summary>
    public GameObject? Listener { get; private set; }

    // Sets the current pair, keeping the previous one.
    private void SetPair(GameObject? speaker, GameObject? listener)
    {
        var previousSpeaker = _pairSpeaker;
        var previousListener = _pairListener;
        _previousPairSpeaker = previousSpeaker;
        _previousPairListener = previousListener;
        var speaker2 = speaker;
        var listener2 = listener;
        _pairSpeaker = speaker2;
        _pairListener = listener2;
    }

    /// <summary>The camera angle of the current shot; 6 is a placeable camera's own shot.</summary>
    public int ShotAngle { get; private set; }

    /// <summary>
    /// The camera walk's seed derived from the resref: the sum over its lowercased
    /// characters, the starting index, the step and the direction.
    /// </summary>
    internal static (uint Sum, int Index, int Step, bool Forward) CameraCycleSeed(string resRef, GameKind game = GameKind.K1)
    {
        uint sum = 0;
        uint power = 1;
        string name = resRef.ToLowerInvariant();
        for (int i = 0; i < name.Length; i++)
        {
            // In TSL every character from the eleventh on weighs 0x80000000 + 1, so only the first
            // ten positions use the running power of ten; the power itself wraps modulo 2^32 and
            // that wrap is part of the seed.
            uint weight = game == GameKind.TSL && i >= 10 ? 0x80000000u : power;
            // The character goes through sbyte, so a code unit from 0x80 to 0xFF counts as
            // negative and its product wraps in uint arithmetic. For "ab" in K1 the sum is 97*2 +
            // 98*11 = 1272.
            sum += (uint)(sbyte)(byte)name[i] * (weight + 1);
            power *= 10;
        }
        // With the sum 1272 the walk starts at index 1272 % 19 = 18, steps 1272 % 5 + 1 = 3 and
        // goes backward because the sum is even. The index is always 0..18, matching the 19
        // entries of CameraCycle and VariantWalk.
        return (sum, (int)(sum % 19u), (int)(sum % 5u) + 1, (sum & 1u) != 0);
    }

    // Seeds the camera walk from the conversation's resref; the variant walk starts from the same place.
    private void SeedCameraCycle()
    {
        var (_, index, step, forward) = CameraCycleSeed(ResRef, _world.Data.Install.Game);
        _cycleIndex = index;
        _cycleStep = step;
        _cycleForward = forward;
        // The variant walk starts as a copy of the camera walk. The two then move apart only in
        // how often each is stepped.
        var (variantIndex, variantStep, variantForward) = (_cycleIndex, _cycleStep, _cycleForward);
        _variantIndex = variantIndex;
        _variantStep = variantStep;
        _variantForward = variantForward;
    }

    // One step of the variant walk.
    private int NextVariant()
    {
        var variation = VariantWalk[_variantIndex];
        VariantReads.Add(variation);
        // The index does not wrap modulo 19. Going past 18 lands on 0 and going below 0 lands on
        // 18, whatever the step. With index 17 and step 3 forward, the next read is index 0, not
        // 1.
        _variantIndex += _variantForward ? _variantStep : -_variantStep;
        if (_variantIndex > 18) _variantIndex = 0;
        if (_variantIndex < 0) _variantIndex = 18;
        return variation;
    }

    /// <summary>The resref of an alien voice cell's variation.</summary>
    internal static string AlienVariant(string cell, int variant) => ResourceId.ResRefOf(cell + variant.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The alien voice file to play for a cell's variation: the variation itself where it
    /// exists, else an existing variation of the cell, else one of a sibling cell, else the
    /// variation's own name.
    /// </summary>
    internal static string AlienVoice(string cell, int variant, Func<string, bool> exists, Func<int, int> random)
    {
        var wanted = AlienVariant(cell, variant);
        if (exists(wanted)) return wanted;
        // If the wanted variation is missing, variations 1 to 3 of the same cell are tried next,
        // then the cell's other lengths. The wanted name is returned even when nothing exists, so
        // the lookup downstream fails under that name.
        if (ExistingVariant(cell, exists, random) is { } existing) return existing;
        foreach (var sibling in SiblingLengths(cell))
            if (ExistingVariant(sibling, exists, random) is { } found) return found;
        return wanted;
    }

    // One of the cell's variations one to three that exist, picked at random among several.
    private static string? ExistingVariant(string cell, Func<string, bool> exists, Func<int, int> random)
    {
        // There are at most three variations (1..3), so a fixed three-slot stack buffer is enough.
        Span<int> found = stackalloc int[3];
        int count = 0;
        for (int variant = 1; variant <= 3; variant++)
            if (exists(AlienVariant(cell, variant))) found[count++] = variant;
        return count switch
        {
            0 => null,
            1 => AlienVariant(cell, found[0]),
            _ => AlienVariant(cell, found[random(count)]),
        };
    }

    // The same cell in the other two lengths.
    private static IEnumerable<string> SiblingLengths(string cell)
    {
        // A one-character cell has no stem left once its length letter is dropped, so it has no
        // siblings.
        if (cell.Length < 2) yield break;
        var stem = cell[..^1];
        var others = char.ToLowerInvariant(cell[^1]) switch
        {
            'm' => "sl",
            'l' => "ms",
            's' => "ml",
            _ => "",
        };
        foreach (var length in others)
            yield return stem + length;
    }

    private string AlienVoice(string cell, int variant)
    {
        var labelled = Conversation.AlienVoice(cell, variant, _world.Data.VoiceExists,
            n => BasicFunctions.CrtRand(_world.Random) % n);
        if (_world.Trace && labelled != AlienVariant(cell, variant))
            _world.Log($"[dialog] alien voice {AlienVariant(cell, variant)} has no file: plays {labelled} (Pelbenia's fill, 16.2 \"Pelbenia\")");
        return labelled;
    }

    // The variation an entry line carries, memoised by its node so an entry shown again
    // keeps the file it was first timed over.
    private readonly Dictionary<int, string> _alienVoices = [];
    private string EntryVoice(DialogNode entry)
    {
        if (!entry.IsAlienVoice) return entry.VoiceResRef;
        // The variation is picked once per entry index. Showing the entry again keeps both the
        // file and the timing it was first given, even though _entryVariant has moved on since.
        if (!_alienVoices.TryGetValue(entry.Index, out var voice))
            _alienVoices[entry.Index] = voice = AlienVoice(entry.VoiceResRef, _entryVariant);
        return voice;
    }

    // A reply set mixing empty and written replies leaves the walk alone; any other steps it
    // once, the first set taking the close shot.
    private void StepReplySet(IReadOnlyList<ConversationReply> replies)
    {
        // When a set mixes empty and written replies, the walk is not stepped and _firstReplySet
        // stays true. The close shot is then kept for the next set that does step.
        if (replies.Count > 1 && replies.Any(r => r.Text.Length == 0) && replies.Any(r => r.Text.Length != 0)) return;
        var angle = NextCycleAngle();
        // The angle is read even on the first set, where it is thrown away, so the walk still
        // moves one place.
        _replyAngle = _firstReplySet ? 2 : angle;
        _firstReplySet = false;
    }

    // One step of the camera's own walk.
    private int NextCycleAngle()
    {
        var angle = CameraCycle[_cycleIndex];
        CycleReads.Add(angle);
        _cycleIndex += _cycleForward ? _cycleStep : -_cycleStep;
        if (_cycleIndex > 18) _cycleIndex = 0;
        if (_cycleIndex < 0) _cycleIndex = 18;
        return angle;
    }

    /// <summary>What is faded over the current line, <see cref="DialogFade.None"/> where nothing is.</summary>
    public DialogFade Fade { get; private set; } = DialogFade.None;

    /// <summary>How far through the current fade the conversation is.</summary>
    public float FadeElapsed { get; private set; }

    /// <summary>The current fade's opacity.</summary>
    public float FadeAlpha => Fade.Alpha(FadeElapsed);

    private void ResetFade()
    {
        Fade = DialogFade.None;
        FadeElapsed = 0;
    }

    // A line with a fade starts it; a computer conversation shows none.
    private void StartFade(DialogNode node)
    {
        if (!node.Fade.IsSet || Dialog.ConversationType == 1) return;
        Fade = node.Fade;
        FadeElapsed = 0.1f;
        if (_world.Trace) _world.Log($"[dialog] fade type {Fade.Type} colour {Fade.Color} delay {Fade.Delay:0.00} length {Fade.Length:0.00}");
    }

    private float FadeRemaining => Fade.Remaining(FadeElapsed);

    /// <summary>
    /// Whether the current line is written over the dialog panel: with subtitles on, where
    /// its voice is missing, on a computer, or where the entry forces its text; an animated
    /// cut scene writes it otherwise not.
    /// </summary>
    public bool ShowsText => _world.Subtitles || _missingVoiceForcesText
        || (!Dialog.AnimatedCut && (IsComputer || Entry is { ForcesText: true }));

    /// <summary>Fires after each shown entry and after the conversation ends.</summary>
    public event Action<Conversation>? Changed;

    /// <summary>Fires when a shot is chosen, before the entry's scripts run.</summary>
    public event Action<Conversation>? ShotChosen;

    /// <summary>Whether the current node's only available choice is the invisible continue reply.</summary>
    public bool IsContinueOnly => Replies.Count == 0 || (Replies.Count == 1 && Replies[0].Text.Length == 0);

    /// <summary>Whether a choice can be made now, the conversation is running, not paused and the current say has played out.</summary>
    public bool RepliesOffered => !Ended && !Paused && !IsSpeaking && !IsContinueOnly;

    /// <summary>Whether the current node is a plain continue whose line is empty.</summary>
    public bool IsSilent => IsContinueOnly && string.IsNullOrWhiteSpace(Text);

    /// <summary>Whether a client should show the dialogue panel's lines now.</summary>
    public bool ShowsDialogue =>
        !Ended && _heldEntry is null
        && (RepliesOffered || (HeldContinue is null && Entry is not null && _entryHasLine) || (_voiceIsLine && (VoicePlaying || VoiceKept)));

    /// <summary>The entry's voice, null where there is none or it can't be read.</summary>
    public SoundFile? Voice { get; private set; }

    /// <summary>Whether the entry's voice counts as present.</summary>
    public bool EntryVoiced { get; private set; }

    /// <summary>The entry's lip file, null where there is none usable.</summary>
    public LipFile? Lip { get; private set; }

    /// <summary>How many times the voice channel has begun a line.</summary>
    public int VoiceSerial { get; private set; }

    /// <summary>The resref of the voice the channel plays.</summary>
    public string VoiceResRef { get; private set; } = "";

    /// <summary>The voice file the channel plays.</summary>
    public SoundFile? VoiceStream { get; private set; }

    /// <summary>The lip file of <see cref="VoiceStream"/>.</summary>
    public LipFile? VoiceLip { get; private set; }

    /// <summary>The speaker the channel's line was given to.</summary>
    public GameObject? VoiceLipSpeaker { get; private set; }

    /// <summary>The creature the line is being played through just now.</summary>
    public GameObject? VoiceSpeaker { get; private set; }

    /// <summary>How many times the channel has been stopped over a playing file.</summary>
    public int VoiceStops { get; private set; }

    /// <summary>Whose mouth the channel last stopped on.</summary>
    public CreatureObject? LipStoppedOn { get; private set; }

    private float StreamRemaining =>
        VoiceStream is { } sound && !_voiceStopped ? MathF.Max(0f, sound.Duration - (_animationTime - _voiceStartedAt)) : 0f;

    /// <summary>Whether the voice file is still being played.</summary>
    public bool VoicePlaying => VoiceSpeaker is { Destroyed: false } && StreamRemaining > 0;

    // What is left of a file kept playing through a skip.
    private float KeptRemaining => _voiceKept && VoiceStream is { } kept
        ? MathF.Max(0f, kept.Duration - (_animationTime - _voiceStartedAt))
        : 0f;

    /// <summary>Whether a voice file kept through a skip is still playing.</summary>
    public bool VoiceKept => KeptRemaining > 0;

    /// <summary>The widest walk over which an unskippable line is looked for ahead.</summary>
    private const int MaxCarryWalk = 64;

    // An unskippable, unvoiced entry the voice still playing would reach through silent,
    // non-waiting replies, before the voice runs out; only in TSL.
    private DialogNode? UnskippableInVoiceCarry()
    {
        // The carry only applies in TSL, when the end is not already waiting for the voice, no
        // continue is on, and the voice's speaker still exists.
        if (!_world.IsTsl || EndWaitsForVoice || HeldContinue is not null
            || Entry is not { } entry || VoiceSpeaker is not { Destroyed: false }) return null;
        var carried = VoicePlaying ? StreamRemaining : KeptRemaining;
        if (carried <= 0) return null;
        // This is a depth-first walk from the current entry. Each stacked node carries the time at
        // which it would start, measured from now, along the silent path.
        var stack = new Stack<(DialogNode Node, float Start)>();
        var seen = new HashSet<int> { entry.Index };
        stack.Push((entry, 0f));
        int walked = 0;
        while (stack.Count > 0 && walked < MaxCarryWalk)
        {
            var (node, start) = stack.Pop();
            foreach (var link in CarryLinks(node.Links, Dialog.Replies))
            {
                var reply = Dialog.Replies[link.Index];
                // Every reply link examined counts towards MaxCarryWalk (64). This bounds the
                // search on looping or very wide trees even where seen does not stop it.
                if (++walked > MaxCarryWalk) break;
                // Only replies whose resolved text is empty are passed through, since a written
                // reply would stop for the player.
                if (reply.Text.Resolve(_world.Data.Tlk).Length > 0) continue;
                var timing = DialogTiming.Reply(reply, Dialog.DelayEntry, Dialog.AnimatedCut, ReadingTextOf(reply));
                // Wait flag 2 means the node waits for the voice. Passing through it would not run
                // on the carried voice, so this branch is dropped.
                if ((timing.WaitFlags & 2) != 0) continue;
                var end = start + timing.Timer;
                // The next entry would start only after the voice has run out, so the voice cannot
                // carry into it.
                if (end >= carried) continue;
                foreach (var next in CarryLinks(reply.Links, Dialog.Entries))
                {
                    var target = Dialog.Entries[next.Index];
                    // A voiced target would start its own voice and cut the carried one, so only
                    // unvoiced entries are followed.
                    if (target.VoiceResRef.Length > 0) continue;
                    var targetTiming = DialogTiming.Entry(target, Dialog.DelayEntry, false, Dialog.AnimatedCut, ReadingTextOf(target));
                    if ((targetTiming.WaitFlags & 2) != 0) continue;
                    if (target.Unskippable) return target;
                    // seen stops an entry from being pushed twice. Its start time is the reply's
                    // end plus the entry's own timer.
                    if (seen.Add(target.Index)) stack.Push((target, end + targetTiming.Timer));
                }
            }
        }
        return null;
    }

    // The links in range, up to and including the first without conditions.
    private static IEnumerable<DialogLink> CarryLinks(IReadOnlyList<DialogLink> links, IReadOnlyList<DialogNode> targets)
    {
        foreach (var link in links)
        {
            // An out-of-range index is skipped, but it still counts as a link, so an unconditional
            // out-of-range link still ends the list.
            if ((uint)link.Index < (uint)targets.Count) yield return link;
            // Links are tried in order and the first one without conditions is always taken, so
            // links after it can never be reached.
            if (!link.Condition.IsSet && !link.Condition2.IsSet) break;
        }
    }

    // The node's resolved text as its reading time is measured over.
    private string ReadingTextOf(DialogNode node) => _world.ReadingText(node.Text.Resolve(_world.Data.Tlk));

    // The voice plays on through the skip towards the unskippable line ahead.
    private void KeepVoiceOverSkip(DialogNode unskippable)
    {
        var left = VoicePlaying ? StreamRemaining : KeptRemaining;
        // The stream is marked stopped so StreamRemaining reads 0 and the line no longer counts as
        // speaking. _voiceKept lets KeptRemaining go on timing the same file from the same start.
        _voiceStopped = true;
        _voiceKept = true;
        _world.Log($"[dialog] '{ResRef}' {LineName}: the voice {VoiceResRef} plays on through the skip ({left:0.00} s left, "
            + $"unskippable E{unskippable.Index} ahead)");
    }

    // Stops a file kept through a skip, logged only where one was playing.
    private void StopKeptVoice(string why)
    {
        var was = VoiceKept;
        _voiceKept = false;
        // A kept file that has already run out is dropped quietly, without a stop count or a lip
        // reset.
        if (!was) return;
        LipStoppedOn = VoiceSpeaker as CreatureObject;
        VoiceStops++;
        _world.Log($"[dialog] '{ResRef}': the kept voice {VoiceResRef} stopped ({why})");
    }

    /// <summary>Whether the conversation's end is being held for the last line's voice file to finish.</summary>
    public bool EndWaitsForVoice { get; private set; }

    // Puts the entry's voice on the channel; an unvoiced entry only notes the speaker.
    private void PlayDialogVoice(DialogNode entry)
    {
        if (Speaker is not { Destroyed: false } speaker) return;
        // An unvoiced entry leaves any earlier stream as it is, including a voice kept through a
        // skip; only the speaker is updated.
        if (_entryVoiceRef.Length == 0)
        {
            VoiceSpeaker = speaker;
            return;
        }
        // The channel is marked stopped before the new file is known. An unreadable voice (Voice
        // null) then leaves the channel stopped and silent, with the new resref and lip still
        // recorded.
        _voiceStopped = true;
        _voiceKept = false;
        VoiceSerial++;
        VoiceResRef = _entryVoiceRef;
        VoiceStream = Voice;
        VoiceLip = Lip;
        VoiceLipSpeaker = speaker;
        if (Voice is null) return;
        _voiceStopped = false;
        _voiceStartedAt = _animationTime;
        VoiceSpeaker = speaker;
        // Whether the voice keeps the panel up (ShowsDialogue) follows whether this entry had
        // visible text.
        _voiceIsLine = _entryHasLine;
    }

    private void StopVoiceOver()
    {
        _voiceKept = false;
        if (VoiceSpeaker is not { Destroyed: false } speaker) return;
        LipStoppedOn = speaker as CreatureObject;
        _voiceStopped = true;
        VoiceStops++;
        if (_world.Trace) _world.Log($"[dialog] voice stopped ({VoiceResRef}), lip sync of the voice speaker {speaker}");
    }

    private void EndNormally(bool blankLine)
    {
        // While the voice still plays, the end is only marked pending. UpdateNow calls Finish once
        // VoicePlaying turns false, and the panel is emptied meanwhile so no reply can be picked.
        if (VoicePlaying)
        {
            EndWaitsForVoice = true;
            if (blankLine) Text = "";
            Replies = [];
            HeldContinue = null;
            _nextEntry = null;
            _cameraHold = false;
            if (_world.Trace) _world.Log($"[dialog] the end waits for the voice ({VoiceResRef}, {StreamRemaining:0.00} s left)");
            NotifyChanged();
            return;
        }
        Finish(false);
    }

    // A reply that leads nowhere ends the conversation.
    private void EndOnReply(DialogNode reply)
    {
        if (_world.Trace) _world.Log($"[dialog] reply {reply.Index} leads nowhere: the conversation ends{(VoicePlaying ? ", the voice stopped" : "")}");
        // A reply with nowhere to go ends at once (endScripts true, not aborted); unlike
        // EndNormally it does not wait for the voice.
        Finish(false, true);
    }

    /// <summary>The current entry's camera animation, <c>null</c> where the camerahook plays none.</summary>
    public AnimationClip? CameraClip => CameraOnHook ? _cameraPlaying : null;

    /// <summary>Whether the camerahook is playing the entry's own camera animation.</summary>
    public bool CameraOnHook { get; private set; }

    /// <summary>
    /// Seconds into the camera clip: wrapped onto the clip where it loops, held at its end
    /// where it does not. Zero without a clip.
    /// </summary>
    public float CameraTime
    {
        get
        {
            if (_cameraPlaying is not { Length: > 0 } clip) return 0f;
            var elapsed = Clock - _cameraStartedAt;
            // For a 2 s looping clip, 5 s after its start reads 1 s. For a clip that does not
            // loop, it stays at 2 s.
            return _cameraLoops ? elapsed % clip.Length : MathF.Min(elapsed, clip.Length);
        }
    }

    // Whether the clip the entry names is the one playing.
    private bool CameraNamedPlaying => _entryCameraClip is not null && ReferenceEquals(_entryCameraClip, _cameraPlaying);

    private void UpdateCameraEnd()
    {
        var ended = _cameraEnded;
        _cameraEnded = _cameraPlaying is { } clip && !_cameraLoops
            && DialogAnimations.ReachedEnd(Clock - _cameraStartedAt, clip.Length);
        // This is true only on the update on which a non-looping clip first reaches its end.
        _cameraJustEnded = !ended && _cameraEnded;
    }

    // Camera animations 1000 through 1727 play on the camerahook; a clip named again
    // before it has ended continues.
    private void StartCameraAnimation(DialogNode entry)
    {
        _entryCameraClip = null;
        // Ids 1000..1727 are camerahook clips; any other id, a computer, or a dialog without a
        // camera model leaves the hook off.
        CameraOnHook = !IsComputer && CameraModel is not null && entry.CameraAnimation is >= 1000 and < 1728;
        if (!CameraOnHook) return;
        var clip = Clip(CameraModel!, DialogAnimations.ClipName(entry.CameraAnimation, _world.Data.Install.Game), true);
        _entryCameraClip = clip;
        if (clip is null)
        {
            if (_world.Trace) _world.Log($"[dialog] camera animation {entry.CameraAnimation} isn't on {Dialog.CameraModel}: "
                + (_cameraPlaying is not null ? $"{_cameraPlaying.Name} runs on at {CameraTime:0.000} s" : "the camerahook's rest pose"));
            return;
        }
        _cameraLoops = DialogAnimations.Loops(entry.CameraAnimation);
        // The same shared clip named again is continued if it has not ended, or if it ended on
        // this very update. Only a clip that ended earlier restarts from zero.
        if (ReferenceEquals(clip, _cameraPlaying) && (!_cameraEnded || _cameraJustEnded))
        {
            _cameraEnded = false;
            if (_world.Trace) _world.Log($"[dialog] camera animation {clip.Name} continues at {CameraTime:0.000} s");
            return;
        }
        _cameraPlaying = clip;
        _cameraStartedAt = Clock;
        _cameraEnded = _cameraJustEnded = false;
    }

    /// <summary>The camerahook's own model, null where the dialog names none.</summary>
    public MdlModel? CameraModel { get; private set; }

    /// <summary>The participants whose clip ran out since the clips were last handed out.</summary>
    public IReadOnlyCollection<GameObject> FinishedClips => _finishedClips;

    private readonly HashSet<GameObject> _finishedClips = new();

    /// <summary>Seconds since the current entry's animations began.</summary>
    public float Elapsed { get; private set; }

    /// <summary>Seconds over the whole conversation, the clock the holds are timed on.</summary>
    public float Clock { get; private set; }

    /// <summary>The hold after which a continue-only node moves on, <c>null</c> where there is none.</summary>
    public float? Duration { get; private set; }

    /// <summary>The current node's own hold.</summary>
    public float? SpeechLength { get; private set; }

    /// <summary>Whether the current say is still playing: its hold is not over or the camera clip still holds it.</summary>
    public bool IsSpeaking
    {
        get
        {
            var holding = (SpeechLength is { } length && Elapsed < length) || CameraHolding;
            return holding && !Ended && !EndWaitsForVoice;
        }
    }

    private bool CameraHolding =>
        _cameraHold && HeldContinue is null && _nextEntry is null;

    /// <summary>Whether the current line is marked unskippable.</summary>
    public bool LineUnskippable { get; private set; }

    /// <summary>Whether a skip would take effect right now.</summary>
    public bool CanSkip =>
        !Ended && Dialog.Skippable && !(LineUnskippable && _world.IsTsl) && (EndWaitsForVoice || (IsSpeaking && HeldContinue is null));

    /// <summary>
    /// Skips the line being spoken: the hold ends at once and the voice stops, unless an
    /// unskippable line ahead carries it. <paramref name="ignoreSkippable"/> is the game's
    /// own end of a line.
    /// </summary>
    public void SkipSpeech(bool ignoreSkippable = false, string? by = null)
    {
        if (Ended) return;
        if (!ignoreSkippable && !CanSkip)
        {
            if (by is not null) _world.Log($"[dialog] '{ResRef}' {LineName}: skip by {by} refused at {LineTime:0.00} s ({SkipRefusal})");
            return;
        }
        var skippingAHold = IsSpeaking || EndWaitsForVoice;
        _lineSkip ??= $"skipped at {LineTime:0.00} s by {by ?? "the game"}";
        _inputShownAt = Clock; _cameraHold = false;
        if (SpeechLength is { } held && Elapsed < held) Elapsed = held;
        if (skippingAHold)
        {
            if (!ignoreSkippable && UnskippableInVoiceCarry() is { } carrier) KeepVoiceOverSkip(carrier);
            else StopVoiceOver();
            CutLineSoundSets();
        }
    }

    private string LineName => Entry is { } line ? $"E{line.Index}" : LastEntry is { } shown ? $"E{shown.Index}" : "no entry";

    // Why a skip did nothing, for the log.
    private string SkipRefusal => !Dialog.Skippable ? "the conversation isn't skippable"
        : LineUnskippable && _world.IsTsl ? "the line is unskippable"
        : HeldContinue is not null ? "a continue's own hold"
        : "nothing to skip";

    private void LogEntryShown(DialogNode entry, string voiceRef)
    {
        _loggedEntry = entry.Index;
        _loggedHold = SpeechLength ?? default;
        _lineSkip = _lineReply = null;
        string voice;
        if (voiceRef.Length != 0) voice = Voice is { } sound
            ? $"voice {voiceRef} {sound.Duration:0.00} s"
            : $"voice {voiceRef}: no file";
        else voice = "unvoiced";
        var text = Text.ReplaceLineEndings(" ");
        if (text.Length > 60) text = text[..57] + "...";
        _world.Log($"[dialog] '{ResRef}' E{entry.Index} shown at {_world.Time:0.00} s: holds {_loggedHold:0.00} s ({voice}{(LineUnskippable && _world.IsTsl ? ", unskippable" : "")}) \"{text}\"");
    }

    // One close per shown line, with how it ended and what came next.
    private void EndLoggedLine(string next)
    {
        if (_loggedEntry < 0) return;
        var what = _lineSkip ?? "hold over";
        if (_lineReply is not null) what += ", then " + _lineReply;
        _world.Log($"[dialog] '{ResRef}' E{_loggedEntry} ended after {LineTime:0.00} s of its {_loggedHold:0.00} s hold: {what}; {next}");
        _loggedEntry = -1;
    }

    // Records a sound set's line started while this line plays, so a skip cuts it too.
    internal void NoteSoundSetLine(CreatureObject speaker) => _lineSoundSets.Add(speaker);

    // Cuts the sound set lines noted during the line.
    private void CutLineSoundSets()
    {
        foreach (var speaker in _lineSoundSets) _world.CutSoundSetLine(speaker);
        _lineSoundSets.Clear();
    }

    /// <summary>Sends the replies when the current hold is over and they have not gone out yet.</summary>
    public void SendRepliesIfHoldOver()
    {
        if (!Ended && !Paused && !_repliesSent && !IsSpeaking) SendReplies();
    }

    internal void Update(float dt)
    {
        if (Ended) return;
        using var events = _world.HoldEventsForDialogue();
        _updating = true;
        try { UpdateNow(dt); }
        finally { _updating = false; }
        if (Ended) return;
        ReleaseDeferredClips();
        EndReplacedClips();
    }

    private void UpdateNow(float dt)
    {
        if (_heldEntry is { } blocked)
        {
            // The missing-participant retry counts down only while the entry is held. Once it runs
            // out, the next ShowEntry shows the entry without the participant.
            if (_retryTimer > 0f)
            {
                _retryTimer -= dt;
                if (_retryTimer <= 0f) { _retryTimer = 0f; _retryExpired = true; }
            }
            ShowEntry(blocked);
            return;
        }
        if (Entry is null) return;
        StopMovingLoops();
        Elapsed += dt;
        Clock += dt;
        _animationTime += dt;
        UpdateCameraEnd();
        EndFinishedClips();
        // The camera hold ends one update after its clip has ended or stopped being the named one.
        if (_cameraHold)
        {
            // The end can also be reached by the named clip no longer being the one playing, for
            // example when it is missing from the model or another clip has taken the hook.
            if (_cameraAtEnd) _cameraHold = false;
            else if (!CameraNamedPlaying || _cameraEnded) _cameraAtEnd = true;
        }
        // A step of 5 s or more is not added to the fade, so one long stall does not jump past a
        // fade.
        if (Fade.IsSet && dt < 5f) FadeElapsed += dt;
        // While the end waits for the voice, nothing else moves on. Pause and pending entries are
        // not looked at.
        if (EndWaitsForVoice) { if (!VoicePlaying) Finish(false); return; }
        if (Paused) return;
        if (_nextEntry is { } next)
        {
            // After a continue, the next entry waits until the continue's own hold is over. After
            // a picked reply, it waits until the Clock time computed in Pick.
            if (HeldContinue is not null ? !IsSpeaking : Clock >= _pendingUntil) ShowEntry(next);
            return;
        }
        MoveOnIfHoldOver();
    }

    // Sends the replies and takes their shot when the say is over; a continue-only node
    // moves on when its hold is over.
    private void MoveOnIfHoldOver()
    {
        if (!_repliesSent && !IsSpeaking) SendReplies();
        if (!_replyShotTaken && !IsContinueOnly && !IsSpeaking) ShowReplyList();
        if (Duration is { } hold && Elapsed >= hold && IsContinueOnly && !CameraHolding)
            Choose(0);
    }

    /// <summary>Takes the shot the choices go up with, once.</summary>
    private void ShowReplyList()
    {
        _replyShotTaken = true;
        _inputShownAt = Clock;
        ResetFade();
        MicRange = default;
        var shot = Dialog.Replies[Replies[0].Index];
        // A reply may carry an author's angle, else the walk's.
        ShotAngle = shot.CameraAngle != 0 ? shot.CameraAngle : _replyAngle;
        CameraOnHook = false;
        SetPair(ReplyListSpeaker, _pairSpeaker);
        if (IsComputer)
        {
            EndLiveFeed();
            RefreshCounters();
            NotifyChanged();
        }
        TurnForShot(_pairSpeaker, _pairListener, shot);
    }

    /// <summary>The entry to start on, where a script names one.</summary>
    internal int? ForcedStart { get; init; }

    private bool _startChosen;
    internal int? StartEntry()
    {
        if (!_startChosen)
        {
            _startChosen = true;
            // A forced start out of range falls back to the first available starting link, and the
            // choice is made only once.
            _startEntry = ForcedStart is { } forced && (uint)forced < Dialog.Entries.Count ? forced : FirstAvailable(Dialog.Starting);
        }
        return _startEntry;
    }

    internal bool TrySpeakOneLiner()
    {
        if (StartEntry() is not { } start || Dialog.ConversationType != DialogFile.TypeOwnerVO) return false;
        var node = Dialog.Entries[start];
        // Either no links at all, or one continue reply that leads nowhere.
        DialogNode? continueNode = null;
        if (node.Links.Count == 1 && (uint)node.Links[0].Index < Dialog.Replies.Count
            && Dialog.Replies[node.Links[0].Index].Links.Count == 0)
            continueNode = Dialog.Replies[node.Links[0].Index];
        else if (node.Links.Count != 0) return false;
        using var events = _world.HoldEventsForDialogue();

        var speaker = ResolveSpeaker(node.Speaker) ?? Owner;
        // A one-liner draws a fresh random variation 1..3 and does not use the variant walk, so it
        // leaves the walk where it was.
        var voice = node.IsAlienVoice ? AlienVoice(node.VoiceResRef, BasicFunctions.CrtRand(_world.Random) % 3 + 1) : node.VoiceResRef;
        var sound = _world.Data.TryReadVoice(voice);
        _world.Bark(speaker, ResolveText(node.Text), sound, _world.ConversationIgnoresStartRange, voice);

        // The conversation never starts: its end scripts run as it ends.
        Ended = true;
        ReleaseJoined();
        RunEndScripts(normal: true, everyone: false);
        RunNodeScripts(node);
        if (continueNode is not null) RunNodeScripts(continueNode);
        RunScript(Dialog.EndConversationAbort);
        return true;
    }

    /// <summary>
    /// Begins the conversation on its starting entry, <see cref="Finish"/>ing as aborted
    /// where none is available.
    /// </summary>
    internal void Start()
    {
        using var events = _world.HoldEventsForDialogue();
        JoinParties();
        if (Owner is CreatureObject ownerCreature) _world.SetServerIdle(ownerCreature, false);
        if (DialogPc is CreatureObject pcCreature) _world.SetServerIdle(pcCreature, false);
        if (StartEntry() is { } start) ShowEntry(start);
        else Finish(aborted: true);
    }

    /// <summary>
    /// The player choosing one of the shown replies, by position into <see cref="Replies"/>;
    /// while a line is being said, a skip instead.
    /// </summary>
    public void Choose(int position, string? by = null)
    {
        if (Ended || Paused) return;
        using var events = _world.HoldEventsForDialogue();
        _chooseBy = by;
        try { ChooseNow(position); } finally { _chooseBy = null; }
    }

    private void ChooseNow(int position)
    {
        if (IsSpeaking || EndWaitsForVoice) { SkipSpeech(by: _chooseBy); return; }
        if (_nextEntry is not null) return;
        if (!_repliesSent) SendReplies();
        bool continueOnly = IsContinueOnly;
        if (!continueOnly && (uint)position < (uint)Replies.Count)
            _lineReply = $"reply R{Replies[position].Index} picked{(_chooseBy is null ? "" : " by " + _chooseBy)}";
        else if (continueOnly && _chooseBy is not null)
            _lineReply = Replies.Count == 0 ? "the end taken by " + _chooseBy : "continued by " + _chooseBy;
        // No replies means the entry ends the conversation here; the text is blanked if the end
        // waits for the voice.
        if (Replies.Count == 0) { EndNormally(blankLine: true); return; }
        if ((uint)position >= (uint)Replies.Count) return;
        if (!_replyShotTaken && !IsContinueOnly) ShowReplyList();
        var reply = Dialog.Replies[Replies[position].Index];
        // Only a single reply with empty text counts as a continue; an empty reply in a larger set
        // is picked like any other.
        if (Replies.Count == 1 && Replies[0].Text.Length == 0)
            Continue(reply);
        else
            Pick(reply, Replies[position].Text);
    }

    /// <summary>Records the player's reply and goes to the entry it leads to.</summary>
    private void Pick(DialogNode reply, string text)
    {
        NoteWeaponNode(reply, reply: true);
        if (!DialogPc.Destroyed) _world.Messages.AddDialog(text, GameWorld.DialogLogName(DialogPc));
        if (IsComputer && reply.CameraAngle == 6) StartLiveFeed(reply.CameraId, reply.CameraVideoEffect);
        if (!Dialog.AnimatedCut) PlayDialogAnimations(reply);
        _world.ApplyDialogNodeRewards(reply);
        RunNodeScripts(reply);
        if (Ended) return;
        if (FirstAvailable(reply.Links) is not { } next) { EndOnReply(reply); return; }
        // The entry after a picked reply waits, under the previous entry's wait flags, for what is
        // still running. If nothing is running it is shown at once.
        var wait = DialogTiming.Hold(new NodeTiming(0f, _entryWaitFlags), CameraRemaining, VoiceRemaining, ParticipantsRemaining());
        if (wait <= 0) { ShowEntry(next); return; }
        Replies = [];
        _nextEntry = next;
        _pendingUntil = Clock + wait;
        if (_world.Trace)
            _world.Log($"[dialog] reply {reply.Index} picked: entry {next} waits {wait:0.00} s (WaitFlags {_entryWaitFlags})");
        NotifyChanged();
    }

    /// <summary>The continue reply, shown as text until its hold is over.</summary>
    private void Continue(DialogNode reply)
    {
        NoteWeaponNode(reply, reply: true);
        LastContinue = reply;
        ContinueSerial++;
        ResetFade();
        StartFade(reply);
        if (IsComputer && reply.CameraAngle == 6) StartLiveFeed(reply.CameraId, reply.CameraVideoEffect);
        _world.ApplyDialogNodeRewards(reply);
        RunNodeScripts(reply);
        if (Ended) return;
        if (FirstAvailable(reply.Links) is not { } next) { EndOnReply(reply); return; }
        // HeldContinue is set only after the scripts and the link check, so a continue that ends
        // the conversation never shows as held.
        HeldContinue = reply;
        _nextEntry = next;
        PlaceableCamera = null;
        Text = ResolveText(reply.Text);
        Replies = [];
        Elapsed = 0f;
        var readingText = _world.ReadingText(reply.Text.Resolve(_world.Data.Tlk));
        var timing = DialogTiming.Reply(reply, Dialog.DelayEntry, Dialog.AnimatedCut, readingText);
        if ((timing.WaitFlags & 2) != 0) StopKeptVoice($"the continue R{reply.Index} waits for the voice");
        SpeechLength = DialogTiming.Hold(timing, CameraRemaining, VoiceRemaining, ParticipantsRemaining(), FadeRemaining);
        Duration = SpeechLength;
        // A continue with no hold shows its entry within this same call.
        if (!IsSpeaking) ShowEntry(next);
        else NotifyChanged();
    }

    /// <summary>How much of the named, non-looping camera clip remains.</summary>
    private float CameraRemaining =>
        CameraNamedPlaying && !_cameraLoops && !_cameraEnded && _cameraPlaying is { } clip ? MathF.Max(0f, clip.Length - CameraTime) : 0f;

    /// <summary>How much of the voice file is still to play.</summary>
    private float VoiceRemaining => VoicePlaying ? StreamRemaining : 0f;

    /// <summary>Ends the conversation from outside.</summary>
    public void Abort() { if (!Ended) Finish(aborted: true); }

    /// <summary>Pauses or resumes the conversation.</summary>
    internal void SetPaused(bool paused) { if (!Ended) _world.SetConversationPaused(Owner, paused); }

    /// <summary>Re-sends the panel after a pause change, so a client reads the new state.</summary>
    internal void PauseChanged() => NotifyChanged();

    // A change raised while an entry is being shown is deferred until the outermost
    // entry is done.
    private int _showingEntry;
    private bool _changePending;
    private void NotifyChanged()
    {
        // While entries are shown within one another, a change is announced once, after the
        // outermost one returns.
        if (_showingEntry > 0) { _changePending = true; return; }
        Changed?.Invoke(this);
    }

    /// <summary>The most replies offered at once.</summary>
    public const int MaxReplies = 20;

    // Entries shown within one another beyond this depth don't move on by themselves.
    private const int MaxEntriesInOneCall = 32;

    /// <summary>Seconds an entry waits for a missing participant before playing without it.</summary>
    public const float ParticipantRetrySeconds = 1.5f;

    private void ShowEntry(int index)
    {
        _showingEntry++;
        try { ShowEntryNow(index); }
        finally { _showingEntry--; }
        if (_showingEntry == 0 && _changePending)
        {
            _changePending = false;
            Changed?.Invoke(this);
        }
    }

    private void ShowEntryNow(int index)
    {
        // An index past the entries reads as the end.
        if ((uint)index >= (uint)Dialog.Entries.Count) { Finish(aborted: false); return; }
        var entry = Dialog.Entries[index];

        if (HoldsForParticipants(entry))
        {
            // The wait is logged only the first time a given entry is held, not on every retry.
            if (_heldEntry != index && _world.Trace)
                _world.Log($"[trace] dialogue entry {index} waits for a missing AnimList participant");
            _heldEntry = index;
            return;
        }
        _heldEntry = null;
        EndLoggedLine($"next E{index}");
        NoteWeaponNode(entry, reply: false);
        _world.ReleaseHoldFade();
        _lineSoundSets.Clear();
        Entry = entry;
        LastEntry = entry;
        // The panel-shown notice fires only for the first entry of the conversation.
        if (++EntrySerial == 1) _world.OnConversationPanelShown(this);
        HeldContinue = null;
        _nextEntry = null;
        PlaceableCamera = null;
        MicRange = null;

        // The listener falls back to the other member of the pair.
        Speaker = ResolveSpeaker(entry.Speaker) ?? Owner;
        // If the entry names no listener, the listener is the other member of the previous pair:
        // the previous speaker if it differs from the new speaker, otherwise the dialog PC.
        Listener = ResolveListener(entry.Listener)
            ?? (_pairSpeaker is null || ReferenceEquals(Speaker, _pairSpeaker) ? DialogPc : _pairSpeaker);
        SetPair(Speaker, Listener);
        GameWorld.ReleaseBody(Speaker);
        GameWorld.ReleaseBody(Listener);
        UnequipParticipants(entry, Speaker, Listener, DialogPc);

        // The walk steps on every entry, whether its angle is used or not.
        var cameraAngle = NextCycleAngle();
        // The variant walk steps only in TSL. In K1 every alien line uses variation 0.
        _entryVariant = _world.IsTsl ? NextVariant() : 0;
        if (entry.CameraAngle != 0)
            ShotAngle = entry.CameraAngle;
        else if (_givenAngles.TryGetValue(index, out var angle))
            ShotAngle = angle;
        else
            _givenAngles[index] = ShotAngle = _firstNode ? 2 : cameraAngle;
        _firstNode = false;

        // The node scripts run after the text is set, so scripts that read or change the text see
        // this entry's line.
        Text = _textSplit.Next(ResolveText(entry.Text));
        _entryHasLine = Text.Any(c => !char.IsWhiteSpace(c));
        // The counters are read before the node scripts run, so the screen shows the values from
        // before this entry's scripts.
        var counters = IsComputer ? ComputerCounters.For(_world, _world.Leader ?? Player) : (ComputerCounters?)null;

        _world.ApplyDialogNodeRewards(entry);
        // ShotChosen fires after the angle is chosen and before the scripts run, so listeners see
        // the new shot first.
        if (!IsComputer) ShotChosen?.Invoke(this);
        RunNodeScripts(entry);
        LineUnskippable = entry.Unskippable;
        // A node script can end the conversation. Everything after this point would act on a
        // torn-down conversation.
        if (Ended) return;
        if (!Speaker.Destroyed) _world.Messages.AddDialog(Text, GameWorld.DialogLogName(Speaker));

        Replies = [];
        _repliesSent = false;
        // PrepareTiming reads the pair set above and the animations, so it has to follow the pair
        // and the scripts.
        PrepareTiming(entry);
        _replyShotTaken = false;
        if (IsComputer)
        {
            EndLiveFeed();
            Counters = counters;
            if (entry.CameraAngle == 6) StartLiveFeed(entry.CameraId, entry.CameraVideoEffect);
        }
        if (!CameraOnHook) TurnForShot(Speaker, Listener, entry);
        NotifyChanged();
        // Entries shown recursively stop moving on by themselves after 32 levels, which bounds
        // chains of entries with no hold.
        if (Ended || Paused || EndWaitsForVoice || _heldEntry is not null || _nextEntry is not null
            || _showingEntry > MaxEntriesInOneCall || IsSpeaking || (Duration is { } hold && Elapsed < hold)) return;
        if (_world.Trace) _world.Log($"[dialog] entry {index} has no hold: its replies follow at once");
        MoveOnIfHoldOver();
    }

    private void SendReplies()
    {
        _repliesSent = true;
        if (Entry is not { } entry) return;
        Replies = ListReplies(entry);
        foreach (var reply in Replies)
        {
            var node = Dialog.Replies[reply.Index];
            UnequipParticipants(node, ResolveListener(node.Listener, reply: true));
        }
        StepReplySet(Replies);
        if (IsComputer && IsContinueOnly) RefreshCounters();
        // A continue-only entry moves on after its own hold. Offered replies have no timeout.
        Duration = IsContinueOnly ? SpeechLength : null;
        if (!IsContinueOnly) NotifyChanged();
    }

    // The available replies first, then the unavailable ones shown greyed, at most MaxReplies.
    private List<ConversationReply> ListReplies(DialogNode entry)
    {
        var available = new List<ConversationReply>();
        var inactive = new List<ConversationReply>();
        foreach (var link in entry.Links)
        {
            if ((uint)link.Index >= (uint)Dialog.Replies.Count) continue;
            if (Passes(link))
                available.Add(new ConversationReply(link.Index, ResolveText(Dialog.Replies[link.Index].Text), true));
            else if (link.DisplayInactive)
                inactive.Add(new ConversationReply(link.Index, ResolveText(Dialog.Replies[link.Index].Text), false));
        }
        // Unavailable replies come after the available ones, and MaxReplies (20) cuts greyed
        // replies first.
        return available.Concat(inactive).Take(MaxReplies).ToList();
    }

    // Reads the entry's voice and lip file, plays its animations and fade and works out its hold.
    private void PrepareTiming(DialogNode entry)
    {
        Elapsed = 0f;
        // The skip throttle counts from the entry being shown, as well as from each input.
        _entryShownAt = _inputShownAt = Clock;
        var voiceRef = _entryVoiceRef = EntryVoice(entry);
        using (Profiler.Scope("Dialog.Voice")) Voice = _world.Data.TryReadVoice(voiceRef);
        using (Profiler.Scope("Dialog.Lip")) Lip = _world.Data.TryReadLip(voiceRef) is { } lip && lip.IsUsable ? lip : null;
        PlayDialogVoice(entry);
        using (Profiler.Scope("Dialog.CameraModel")) CameraModel = Dialog.CameraModel.Length > 0 ? Model(Dialog.CameraModel) : null;
        StartCameraAnimation(entry);
        // The animations are prepared before the hold is timed: the clips' own lengths are part of it.
        using (Profiler.Scope("Dialog.Animations")) PlayDialogAnimations(entry);
        ResetFade();
        StartFade(entry);
        var readingText = _world.ReadingText(entry.Text.Resolve(_world.Data.Tlk));
        // With a static module RIM the node's own flag says whether the voice exists.
        var rimIsLive = _world.Data.Resources.ModuleHasStaticRim;
        EntryVoiced = rimIsLive ? (entry.SoundExists & 1) != 0 : _world.Data.VoiceExists(voiceRef);
        _missingVoiceForcesText = !rimIsLive && !EntryVoiced && !entry.ShowTextFlag && !IsComputer;
        var timing = DialogTiming.Entry(entry, Dialog.DelayEntry, EntryVoiced, Dialog.AnimatedCut, readingText);
        _entryWaitFlags = timing.WaitFlags;
        if ((timing.WaitFlags & 2) != 0) StopKeptVoice($"E{entry.Index} waits for the voice");
        // The hold is the entry's own timer stretched by whatever is still running: camera clip,
        // voice, participant clips and fade.
        SpeechLength = DialogTiming.Hold(timing, CameraRemaining, VoiceRemaining, ParticipantsRemaining(), FadeRemaining);
        Duration = IsContinueOnly ? SpeechLength : null;
        // Wait flag 1 holds the line until the named camera clip ends. It applies only when that
        // clip is actually playing, has length, and has not already ended.
        _cameraHold = (timing.WaitFlags & 1) != 0
            && CameraNamedPlaying && !_cameraEnded && _cameraPlaying is { Length: > 0 };
        _cameraAtEnd = false;
        LogEntryShown(entry, voiceRef);
    }

    // How much of the longest participant animation is still left.
    private float ParticipantsRemaining()
    {
        var remaining = 0f;
        foreach (var participation in Animations)
        {
            // A stunt clip's time runs on Clock, a creature's fire-and-forget clip on
            // _animationTime. Both are measured from when the clip started.
            if (participation.StuntClip is { } stunt)
                remaining = MathF.Max(remaining, stunt.Length - (Clock - participation.StartedAt));
            else if (participation.Participant is CreatureObject && participation.Lasts is { } lasts)
                remaining = MathF.Max(remaining, lasts - (_animationTime - participation.FrameStart));
        }
        foreach (var (who, id) in _nodeAnimations)
            if (who is CreatureObject gesturer && _gestureEnds.TryGetValue(gesturer, out var gesture) && gesturer.Animation == gesture.Clip)
                remaining = MathF.Max(remaining, gesture.EndsAt - Clock);
        return MathF.Max(0f, remaining);
    }

    /// <summary>
    /// The participant a name refers to: PLAYER the dialog's player, OWNER or nothing the
    /// owner, NPC1 and NPC2 by party slot, otherwise an object by tag.
    /// </summary>
    public GameObject? Participant(string name) => name.ToUpperInvariant() switch
    {
        "PLAYER" => DialogPc,
        "OWNER" or "" => Owner,
        "NPC1" => PartySlot(slot: 1),
        "NPC2" => PartySlot(slot: 2),
        _ => _world.FindByTag(name),
    };

    /// <summary>
    /// Slot 0 is never used here: NPC1 is slot 1 and NPC2 is slot 2, and an empty slot gives null.
    /// </summary>
    private CreatureObject? PartySlot(int slot) => _world.PartyMembers is var party && slot < party.Count ? party[slot] : null;

    /// <summary>Whether a named participant has to be on hand for a node to play.</summary>
    private bool IsRequired(string name) => name.Length > 0
        && !name.Equals("PLAYER", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("OWNER", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("NPC1", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("NPC2", StringComparison.OrdinalIgnoreCase)
        && !_world.ConversationIgnoredObjects.Contains(name);

    private bool HoldsForParticipants(DialogNode entry)
    {
        var missing = false;
        foreach (var animation in entry.Animations)
        {
            if (!IsRequired(animation.Participant)) continue;
            if (Participant(animation.Participant) is { }) continue;
            missing = true;
            break;
        }
        if (!missing) return false;
        // _retryExpired lets the entry through once and is then cleared, so a later entry missing
        // a participant waits again for the full 1.5 s.
        if (_retryExpired)
        {
            _retryExpired = false;
            return false;
        }
        // The timer is started only when it is not already running, so calling this again each
        // update does not push the wait back.
        if (_retryTimer <= 0f) _retryTimer = ParticipantRetrySeconds;
        return true;
    }

    private GameObject? ResolveListener(string field, bool reply = false) => field.ToUpperInvariant() switch
    {
        "" => null,
        "OWNER" => Owner,
        "PLAYER" => reply ? null : _world.Leader ?? Player,
        _ => ResolveSpeaker(field),
    };

    // The resnames are in practice always an object's tag.
    private readonly Dictionary<string, uint> _speakerCache = new(StringComparer.OrdinalIgnoreCase);
    private GameObject? ResolveSpeaker(string tag)
    {
        if (tag.Length == 0) return Owner;
        GameObject? found;
        if (_speakerCache.TryGetValue(tag, out var id))
            found = _world.Get(id);
        else
        {
            // Only the found object's id is cached. A cached object that is later destroyed or
            // moved is still checked below, and no new search is made for it.
            found = tag == Owner.Tag ? Owner : Conversation.NearestByTag(_world.Objects, Owner.Position, tag, SpeakerRange);
            if (found is not null) _speakerCache[tag] = found.Id;
        }
        // A speaker gone or too far from the owner is not taken, unless it is always updated.
        if (found is null || found.Destroyed
            || (Vector3.DistanceSquared(found.Position, Owner.Position) > 1_000_000f
                && found is not CreatureObject { ForceAlwaysUpdate: true }))
            return null;
        if (ReferenceEquals(found, Owner)) return found;
        // A speaker in another running conversation is not taken; one left over from an ended one is freed.
        if (found.JoinedDialogue is { } other && !ReferenceEquals(other, this))
        {
            // A participant in another running conversation is refused. The entry is then skipped
            // or falls back to the owner.
            if (!other.Ended) return null;
            found.JoinedDialogue = null;
        }
        if (!ReferenceEquals(found.JoinedDialogue, this)) Join(found);
        return found;
    }

    private void Join(GameObject obj)
    {
        obj.JoinedDialogue = this;
        _joined.Add(obj);
        // Joining clears only the leader's actions, and only if none of them is a busy action,
        // which is left to finish.
        if (obj is CreatureObject { } creature && ReferenceEquals(creature, _world.Leader) && !HoldsBusyAction(creature))
            _world.ClearAllActions(creature);
    }

    private readonly List<GameObject> _joined = [];

    private void JoinParties()
    {
        if (!ReferenceEquals(DialogPc, Owner) && !ReferenceEquals(DialogPc.JoinedDialogue, this)) Join(DialogPc);
        if (!ReferenceEquals(Owner.JoinedDialogue, this)) Join(Owner);
    }

    /// <summary>
    /// Whether a creature has a busy action queued, a door, a trap, a lock, casting,
    /// giving, the gear changes or mines, which joining a conversation leaves standing.
    /// </summary>
    internal static bool HoldsBusyAction(CreatureObject creature)
    {
        foreach (var action in creature.Actions)
            if (action is DoorAction or SecurityAction or LockAction or ItemCastAction or CastSpellAction or GiveItemAction or EquipItemAction or UnequipItemAction or MineAction or SetMineAction) return true;
        return false;
    }

    /// <summary>Whether an object has joined a conversation that has not ended.</summary>
    internal static bool IsInConversation(GameObject obj) => obj.JoinedDialogue is { Ended: false };

    private void ReleaseJoined()
    {
        foreach (var obj in _joined)
            if (ReferenceEquals(obj.JoinedDialogue, this)) obj.JoinedDialogue = null;
        _joined.Clear();
    }

    /// <summary>The range of the speaker search around the owner.</summary>
    public const float SpeakerRange = 1000f;

    /// <summary>The nearest object with the tag, within <paramref name="range"/> of <paramref name="from"/> where the range is not zero.</summary>
    internal static GameObject? NearestByTag(IEnumerable<GameObject> objects, Vector3 from, string tag, float range)
    {
        var bounded = range != 0;
        var limit = range * range;
        GameObject? found = null;
        foreach (var obj in objects)
        {
            if (!obj.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) continue;
            var distance = Vector3.DistanceSquared(obj.Position, from);
            if (bounded && distance > limit) continue;
            // After the first match the search is bounded by the distance to that match, even when
            // range is 0, so the nearest match wins.
            limit = distance;
            found = obj;
            bounded = true;
        }
        return found;
    }

    /// <summary>A model by name, read once and kept; <c>null</c> where it can't be read.</summary>
    private MdlModel? Model(string name)
    {
        if (!_models.TryGetValue(name, out var model))
        {
            // A model that fails to read is stored as null, so it is not read again and is logged
            // only once.
            try { model = _world.CachedModel(name); }
            catch (Exception error) when (error is InvalidDataException or IOException or IndexOutOfRangeException or ArgumentException)
            { _world.Data.LogOnce($"conversation {ResRef}: model {name} left out ({error.Message})"); model = null; }
            _models[name] = model;
        }
        return model;
    }

    // The named animation of a model as a clip, shared per animation where asked.
    private static AnimationClip? Clip(MdlModel model, string? name, bool shared = false)
    {
        if (name is null) return null;
        foreach (var animation in model.Animations)
        {
            if (!animation.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            // Shared clips are cached per MdlAnimation in a ConditionalWeakTable. The reference
            // comparison with _cameraPlaying depends on getting the same instance back for the
            // same animation.
            return shared ? CameraClips.GetValue(animation, a => new AnimationClip(a)) : new AnimationClip(animation);
        }
        return null;
    }

    private void RunNodeScripts(DialogNode node)
    {
        foreach (var script in new[] { node.Script, node.Script2 })
            if (script.IsSet) _world.RunScript(script.ResRef, Owner.Id, Context(script));
    }

    // The first link in range whose speaker is on hand and whose conditions pass.
    private int? FirstAvailable(IEnumerable<DialogLink> links)
    {
        foreach (var link in links)
            if ((uint)link.Index < (uint)Dialog.Entries.Count && ResolveSpeaker(Dialog.Entries[link.Index].Speaker) is not null && Passes(link))
                return link.Index;
        return null;
    }

    private bool Passes(DialogLink link) => link.Passes(Check);

    private bool Check(DialogScript condition, bool negated)
    {
        if (!condition.IsSet) return true;
        // A condition passes only when its script returns a nonzero int. Any other result counts
        // as failed, before negation.
        var passed = _world.RunScript(condition.ResRef, Owner.Id, Context(condition)) is { Type: NwType.Int } value && value.Int != 0;
        return negated ? !passed : passed;
    }

    private EventContext Context(DialogScript script) => new()
    {
        ScriptParameters = script.Parameters,
        ScriptStringParameter = script.StringParameter,
        Conversation = this,
    };

    private readonly Dictionary<string, MdlModel?> _models = new(StringComparer.OrdinalIgnoreCase);
    private bool _repliesSent = true;

    private static readonly int[] CameraCycle = [1, 3, 1, 3, 2, 2, 1, 3, 1, 2, 1, 2, 1, 3, 2, 3, 1, 1, 1];
    private static readonly int[] VariantWalk = [1, 1, 2, 3, 1, 2, 1, 2, 2, 3, 3, 3, 1, 3, 2, 1, 3, 2, 2];
    private static readonly ConditionalWeakTable<MdlAnimation, AnimationClip> CameraClips = new();

    /// <summary>Every variation the variant walk has read, in order.</summary>
    internal List<int> VariantReads { get; } = [];

    /// <summary>Every angle the camera walk has read, in order.</summary>
    internal List<int> CycleReads { get; } = [];

    /// <summary>The text the current node shows.</summary>
    public string Text { get; private set; } = "";

    private readonly DialogTextSplit _textSplit = new();

    /// <summary>The participants animating right now.</summary>
    public IReadOnlyList<ParticipantAnimation> Animations { get; private set; } = [];
    private readonly HashSet<CreatureObject> _lineSoundSets = [];
    /// <summary>The entry whose end the log has yet to record.</summary>
    private int _loggedEntry = -1;

    private readonly List<(CreatureObject Creature, int Id)> _gestures = new();
    private readonly Dictionary<CreatureObject, (string Clip, float EndsAt)> _gestureEnds = new();
    private List<(GameObject Who, int Id)> _nodeAnimations = new();
    private List<(GameObject Who, int Id)> _previousAnimations = new();
    private readonly Dictionary<CreatureObject, string> _loops = new();
    private readonly HashSet<CreatureObject> _lyingAtCall = new();

    // Clips that ended with the camera clip, released an update later.
    private readonly HashSet<ParticipantAnimation> _deferredClips = new(ReferenceEqualityComparer.Instance);

    // Whether the reply set's shot has been taken.
    private bool _replyShotTaken = true;

    // The objects the shot has turned.
    private readonly HashSet<GameObject> _shotTurned = new();

    // Each participant's animation serial when its clip started.
    private readonly Dictionary<CreatureObject, int> _clipSerials = new();

    private bool _deferredThisUpdate;

    private readonly List<CreatureObject> _handsHidden = new();
    private readonly List<CreatureObject> _headsHidden = new();

    // Hands out a node's participant animations; the pair without one takes its talk or
    // listen loop, and those who had one before return to idle.
    private void PlayDialogAnimations(DialogNode node)
    {
        // What the previous node gave is kept so that participants it animated and this node does
        // not are reset.
        _previousAnimations = _nodeAnimations;
        var current = new List<(GameObject Who, int Id)>();
        foreach (var animation in node.Animations)
            if (Participant(animation.Participant) is { } participant) current.Add((participant, animation.Animation));
        _nodeAnimations = current;
        _lyingAtCall.Clear();
        // Lying creatures are noted before anything is reset, so their get-up is dropped when a
        // clip is first asked of them.
        foreach (var (who, _) in current) NoteLying(who);
        foreach (var (who, _) in _previousAnimations) NoteLying(who);
        NoteLying(_pairListener);
        NoteLying(_pairSpeaker);
        NoteLying(_previousPairListener);
        NoteLying(_previousPairSpeaker);
        foreach (var (who, _) in _previousAnimations)
            if (!current.Any(a => ReferenceEquals(a.Who, who))) ResetParticipant(who);

        var loops = new Dictionary<CreatureObject, string>();
        var loopIds = new Dictionary<CreatureObject, int>();
        foreach (var (who, talks) in new[] { (_pairListener, false), (_pairSpeaker, true) })
        {
            if (who is CreatureObject pairCreature && !current.Any(a => ReferenceEquals(a.Who, who))
                && LoopClip(pairCreature, talks, out var loopId) is { } loopClip)
            {
                loops[pairCreature] = loopClip;
                loopIds[pairCreature] = loopId;
            }
        }
        foreach (var who in new[] { _previousPairListener, _previousPairSpeaker })
        {
            if (who is null || _previousAnimations.Any(a => ReferenceEquals(a.Who, who))) continue;
            // A previous pair member that keeps the same talk or listen loop is not sent to idle,
            // which avoids restarting the loop.
            if (who is not CreatureObject previous || !loops.TryGetValue(previous, out var loop) || !KeepsLoop(previous, loop))
                ReturnToIdle(who);
        }

        var playingBefore = Animations;
        var playing = new List<ParticipantAnimation>();
        for (int i = 0; i < node.Animations.Count; i++)
        {
            var animation = node.Animations[i];
            var who = Participant(animation.Participant);
            if (who is null) continue;
            var previousId = _previousAnimations.FirstOrDefault(a => ReferenceEquals(a.Who, who)).Id;
            // The same id for the same participant keeps the running ParticipantAnimation, with
            // its start times.
            if (_previousAnimations.Any(a => ReferenceEquals(a.Who, who)) && previousId == animation.Animation)
            {
                // The same animation again carries on.
                if (playingBefore.FirstOrDefault(a => ReferenceEquals(a.Participant, who)) is { } carried) playing.Add(carried);
                continue;
            }
            if (who is CreatureObject creature)
            {
                if (!CanAnimateInDialog(creature)) continue;
                creature.PlayingCutsceneClip = false;
                _world.ClearHeadLook(creature);
            }
            // Ids from 10000 are gestures. They are not added to Animations and their time is
            // tracked in _gestureEnds.
            if (animation.Animation >= 10000) { Gesture(who, animation.Animation); continue; }
            if (who is CreatureObject cutscene && IsCutsceneClip(animation.Animation)) cutscene.PlayingCutsceneClip = true;
            var clipName = DialogAnimations.ClipName(animation.Animation, _world.Data.Install.Game);
            if (clipName is null) continue;
            if (who is CreatureObject lying) DropQueuedGetUp(lying);
            var stuntModel = Dialog.Stunts.TryGetValue(animation.Participant, out var stunt) ? Model(stunt) : null;
            var stuntClip = stuntModel is null ? null : Clip(stuntModel, clipName);
            float? lasts = null;
            if (who is CreatureObject oneShots && DialogAnimations.FireAndForget(animation.Animation))
                GameWorld.ClearQueuedOneShots(oneShots);
            if (who is CreatureObject timed && DialogAnimations.FireAndForget(animation.Animation))
            {
                var length = stuntClip?.Length ?? _world.CreatureAnimationLength(timed, clipName);
                if (length > 0f) lasts = length;
            }
            else if (who is PlaceableObject && DialogAnimations.FireAndForget(animation.Animation) && stuntClip is { Length: > 0f })
                lasts = stuntClip.Length;
            playing.Add(new ParticipantAnimation(who, clipName, stuntModel, stuntClip, Clock,
                DialogAnimations.Loops(animation.Animation), lasts, _animationTime, VisBoxes.PlacesAtOrigin(animation.Animation)));
        }
        _finishedClips.Clear();
        Animations = playing;
        _clipSerials.Clear();
        foreach (var participation in playing)
            if (participation.Participant is CreatureObject serialCreature) _clipSerials[serialCreature] = serialCreature.AnimationSerial;
        // During an update, clips replaced before this node are dropped at once, since Update's
        // own pass already ran.
        if (_updating) EndReplacedClips();
        foreach (var (loopCreature, clip) in loops)
        {
            if (KeepsLoop(loopCreature, clip)) continue;
            DropQueuedGetUp(loopCreature);
            loopCreature.PlayAnimation(clip, true, true, 1f, null, loopIds[loopCreature], true, false, true);
            _loops[loopCreature] = clip;
        }
    }

    private void NoteLying(GameObject? who)
    {
        if (who is CreatureObject creature && creature.LiesInExitLoop() && CanAnimateInDialog(creature))
            _lyingAtCall.Add(creature);
    }

    // A creature lying when the conversation asked for it skips its get-up.
    private void DropQueuedGetUp(CreatureObject creature)
    {
        if (!_lyingAtCall.Remove(creature)) return;
        creature.PlayAnimation(null, true, false, 1f, null, null, false, false, false);
        if (_world.Trace) _world.Log($"[dialog] {creature} lying: a loop or node clip as its first request, no getup (12.11)");
    }

    // Returns the participants whose fire-and-forget clip has ended to their loop.
    private void EndFinishedClips()
    {
        List<ParticipantAnimation>? kept = null;
        var animations = Animations;
        var cameraEnds = CameraEndsThisUpdate();
        for (int i = 0; i < animations.Count; i++)
        {
            var animation = animations[i];
            if (_deferredClips.Contains(animation)) { kept?.Add(animation); continue; }
            if (animation.Lasts is { } lasts && DialogAnimations.ReachedEnd(_animationTime - animation.FrameStart, lasts)
                && (!Dialog.AnimatedCut || !HeldInAnimatedCut(animation)))
            {
                // A stunt or placed clip that ends on the update the camera ends the hold is kept
                // one more update, so it is not released before the next entry is shown.
                if (cameraEnds && (animation.StuntClip is not null || animation.PlacesAtOrigin))
                {
                    _deferredClips.Add(animation);
                    _deferredThisUpdate = true;
                    kept?.Add(animation);
                    if (_world.Trace) _world.Log($"[dialog] {animation.Participant} finished {animation.Clip} with the camera clip: released after the next update's move-on");
                    continue;
                }
                // The kept list is only built once something is dropped; entries before index i
                // are copied.
                kept ??= new List<ParticipantAnimation>(animations.Take(i));
                _finishedClips.Add(animation.Participant);
                ReturnToLoop(animation);
                if (_world.Trace) _world.Log($"[dialog] {animation.Participant} finished {animation.Clip}: back to its loop");
                continue;
            }
            kept?.Add(animation);
        }
        if (kept is not null)
        {
            Animations = kept;
            NotifyChanged();
        }
    }

    // Whether the camera clip ends the continue's hold on this update.
    private bool CameraEndsThisUpdate() =>
        CameraHolding && !_cameraAtEnd && !Paused && !EndWaitsForVoice && IsContinueOnly && CameraNamedPlaying && !_cameraLoops
        && _cameraPlaying is { } clip && DialogAnimations.ReachedEnd(Clock - _cameraStartedAt, clip.Length)
        && Duration is { } hold && DialogAnimations.ReachedEnd(Elapsed, hold);

    private void ReleaseDeferredClips()
    {
        // Deferred clips added on this update wait for the next one.
        if (_deferredThisUpdate)
        {
            _deferredThisUpdate = false;
            return;
        }
        if (_deferredClips.Count == 0) return;
        List<ParticipantAnimation>? kept = null;
        var animations = Animations;
        for (int i = 0; i < animations.Count; i++)
        {
            var animation = animations[i];
            if (_deferredClips.Contains(animation))
            {
                kept ??= new List<ParticipantAnimation>(animations.Take(i));
                _finishedClips.Add(animation.Participant);
                ReturnToLoop(animation);
                if (_world.Trace) _world.Log($"[dialog] {animation.Participant} finished {animation.Clip} (deferred): back to its loop");
            }
            else kept?.Add(animation);
        }
        _deferredClips.Clear();
        if (kept is not null)
        {
            Animations = kept;
            NotifyChanged();
        }
    }

    // Drops the participant animations the server has since replaced.
    private void EndReplacedClips()
    {
        List<ParticipantAnimation>? kept = null;
        var animations = Animations;
        for (int i = 0; i < animations.Count; i++)
        {
            var animation = animations[i];
            if (animation.Participant is CreatureObject creature && (!Dialog.AnimatedCut || !creature.PlayingCutsceneClip)
                && ReplacedBy(creature, animation) is { } by)
            {
                kept ??= new List<ParticipantAnimation>(animations.Take(i));
                _clipSerials.Remove(creature);
                if (_world.Trace) _world.Log($"[dialog] {creature} {animation.Clip} replaced by the server's {by} (12.8): not resumed");
                continue;
            }
            kept?.Add(animation);
        }
        if (kept is not null)
        {
            Animations = kept;
            NotifyChanged();
        }
    }

    // What replaced a participant's clip: its walk or run, or another animation that ran
    // out the clip's time; null where nothing did.
    private string? ReplacedBy(CreatureObject creature, ParticipantAnimation animation)
    {
        if (creature.IsDead) return null;
        if (creature.Motion != default) return creature.Motion != CreatureMotion.Running ? "walk" : "run";
        // The serial recorded when the clip started tells a server replacement apart from the clip
        // itself.
        if (!_clipSerials.TryGetValue(creature, out var serial) || creature.AnimationSerial == serial) return null;
        var clip = creature.Animation;
        if (clip is null || (creature.AnimationId is { } id && ClientIgnores(id))) return null;
        // A one-shot clip counts as replaced only by a looping animation once its time is over.
        if (!animation.Loops && (!creature.AnimationLoops || HasTimeLeft(animation))) return null;
        return clip;
    }

    private void ReturnToLoop(ParticipantAnimation animation)
    {
        if (animation.Participant is not CreatureObject creature || creature.IsDead || creature.HeldPoseState != 0
            || creature.Animation is null || creature.Motion != default) return;
        // The creature goes back to idle only if nothing has replaced the clip since it started.
        if (!_clipSerials.TryGetValue(creature, out var serial) || creature.AnimationSerial != serial) return;
        if (creature.Actions.First?.Value is PlayAnimationAction { RunsALoop: true }) return;
        if (_world.Trace) _world.Log($"[dialog] {creature} {animation.Clip} ended over its leftover {creature.Animation}: back to the idle (12.12)");
        creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
    }

    private bool HasTimeLeft(ParticipantAnimation animation) =>
        animation.Lasts is { } lasts && !DialogAnimations.ReachedEnd(_animationTime - animation.FrameStart, lasts);

    // Animation ids whose playing doesn't count as replacing a participant's clip.
    private static bool ClientIgnores(int id) =>
        id is 10006 or 10008 or 10009 or 10011 or 10012 or 10014 or 10109 or 10156;

    private static bool HeldInAnimatedCut(ParticipantAnimation animation) => animation.Participant switch
    {
        CreatureObject creature => creature.PlayingCutsceneClip,
        PlaceableObject => animation.PlacesAtOrigin,
        _ => false,
    };

    private bool KeepsLoop(CreatureObject creature, string clip) =>
        _loops.TryGetValue(creature, out var loop) && loop == clip && creature.Animation == clip;

    // The talk or listen loop for a member of the pair, its injured form where it is hurt.
    private string? LoopClip(CreatureObject creature, bool talks, out int id)
    {
        id = 0;
        if (!CanAnimateInDialog(creature)) return null;
        var injured = CombatRules.Injured(_world, creature);
        // 10038 and 10030 are the talk and listen loops; 10154 and 10155 are their injured forms.
        id = talks ? (injured ? 10154 : 10038) : (injured ? 10155 : 10030);
        var clip = CombatRules.Clip(_world, creature, id);
        if (clip is null) return null;
        if (!_world.CreatureHasAnimation(creature, clip))
        {
            if (_world.Trace) _world.Log($"[dialog] {creature} has no {clip} for {id}: keeps its clip");
            return null;
        }
        return clip;
    }

    private void ReturnToIdle(GameObject? who)
    {
        if (who is not CreatureObject creature || !CanAnimateInDialog(creature)) return;
        _loops.Remove(creature);
        if (creature.Animation is not null) creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
    }

    /// <summary>Drops the dialog loop of a member of the current pair.</summary>
    internal void DropDialogLoop(CreatureObject creature)
    {
        if (Ended) return;
        if (ReferenceEquals(creature, _pairSpeaker) || ReferenceEquals(creature, _pairListener)) ReturnToIdle(creature);
    }

    // Forgets loops replaced by another animation and stops those of creatures on the move.
    private void StopMovingLoops()
    {
        if (_loops.Count == 0) return;
        foreach (var (creature, clip) in _loops.ToList())
        {
            if (creature.Animation != clip) _loops.Remove(creature);
            else if (creature.Motion != default)
            {
                _loops.Remove(creature);
                creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
            }
        }
    }

    /// <summary>Whether a dialog animation id is a cut scene clip.</summary>
    public static bool IsCutsceneClip(int id) => id is (>= 1600 and < 1728) or (>= 1200 and < 1328);

    private bool CanAnimateInDialog(CreatureObject creature) =>
        !creature.IsDead && !CharacterRules.IsDebilitated(_world, creature);

    private void ResetParticipant(GameObject who)
    {
        if (who is not CreatureObject creature || !CanAnimateInDialog(creature)) return;
        creature.PlayingCutsceneClip = false;
        if (creature.Animation is not null) creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
    }

    // Plays a gesture (ids from 10000); a non-looping one returns to the idle when it is over.
    private void Gesture(GameObject participant, int id)
    {
        if (participant is not CreatureObject creature || CombatRules.Clip(_world, creature, id) is not { } clip) return;
        if (creature.IsDead) return;
        var looping = _world.Data.Get2DA("dialoganimations").GetInt(id - 10000, "looping") == 1;
        if (looping) DropQueuedGetUp(creature);
        else if (_lyingAtCall.Remove(creature) || creature.GettingUp())
        {
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
            if (creature.LeadInPlaying)
            {
                _world.QueueOneShot(creature, clip, id, false, false);
                _gestures.Add((creature, id));
                _gestureEnds.Remove(creature);
                return;
            }
        }
        var replacing = _gestures.Any(g => ReferenceEquals(g.Creature, creature) && PlaysGesture(creature, g.Id));
        // A one-shot already playing is not cut, unless it is one of this conversation's gestures.
        if (creature.Animation is not null && !creature.AnimationLoops && !replacing) return;
        creature.PlayAnimation(clip, looping, AnimationIds.IsOverlay(id), 1f, null, id, true, false, true);
        _gestures.Add((creature, id));
        if (looping)
        {
            _gestureEnds.Remove(creature);
            return;
        }
        var length = _world.CreatureAnimationLength(creature, clip);
        _gestureEnds[creature] = (clip, Clock + length);
        var serial = creature.AnimationSerial;
        _world.After(length, () =>
        {
            // The idle is restored only if the gesture is still the clip playing, with the serial
            // unchanged.
            if (creature.Animation == clip && creature.AnimationSerial == serial)
                creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        });
    }

    /// <summary>Whether the creature shows another gesture of this conversation than <paramref name="id"/>.</summary>
    internal bool ShowsGestureOver(CreatureObject creature, int id)
    {
        if (creature.Animation is null) return false;
        foreach (var (who, gesture) in _gestures)
            if (ReferenceEquals(who, creature) && gesture != id
                && (creature.AnimationId == gesture || creature.RequestedAnimationId == gesture))
                return true;
        return false;
    }

    private static bool PlaysGesture(CreatureObject creature, int id) =>
        creature.Animation is not null && creature.AnimationId == id;

    private void EndGestures()
    {
        foreach (var (creature, id) in _gestures)
            if (PlaysGesture(creature, id) && !creature.IsDead)
                creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        _gestures.Clear();
        _gestureEnds.Clear();
    }

    /// <summary>The speaker the current shot is framed on.</summary>
    public GameObject? ShotSpeaker => _shotSpeaker;

    /// <summary>The listener the current shot is framed on.</summary>
    public GameObject? ShotListener => _shotListener;

    /// <summary>The node the current shot was taken for.</summary>
    public DialogNode? ShotNode { get; private set; }

    // Frames the shot on the pair (angle 5 keeps the pair it has) and turns them to face each other.
    private void TurnForShot(GameObject? speaker, GameObject? listener, DialogNode node)
    {
        foreach (var shown in new[] { _shotSpeaker, _shotListener })
            if (shown is CreatureObject creature) _world.ClearHeadLook(creature);
        ShotNode = node;
        if (ShotAngle == 6) MicRange = CameraMicRange(node.CameraId);
        if (!IsComputer) _world.ApplyShotVideoEffect(ShotAngle, node.CameraVideoEffect);
        // Angle 5 keeps the pair of the previous shot, unless there was none.
        if (ShotAngle != 5 || _shotSpeaker is null)
        {
            _shotSpeaker = speaker;
            _shotListener = listener;
        }
        if (Dialog.AnimatedCut || Dialog.ConversationType == 1
            || _shotSpeaker is not { } shotSpeaker || _shotListener is not { } shotListener) return;
        if (_world.TurnForDialogueShot(shotListener, shotSpeaker)) _shotTurned.Add(shotListener);
        if (_world.TurnForDialogueShot(shotSpeaker, shotListener)) _shotTurned.Add(shotSpeaker);
    }

    /// <summary>Whether a shot has turned the object, which then keeps its facing.</summary>
    public bool HoldsShotFacing(GameObject obj) => _shotTurned.Contains(obj);

    // Hides the hand and head items of the given creatures and the node's participants, as the dialog asks.
    private void UnequipParticipants(DialogNode node, params GameObject?[] objects)
    {
        if (!Dialog.UnequipItems && !Dialog.UnequipHeadItem) return;
        foreach (var obj in objects.Concat(node.Animations.Select(a => Participant(a.Participant))))
        {
            if (obj is not CreatureObject creature) continue;
            if (Dialog.UnequipItems && !_handsHidden.Contains(creature))
            {
                _handsHidden.Add(creature);
                creature.HideHandsForConversation();
            }
            if (Dialog.UnequipHeadItem && !_headsHidden.Contains(creature))
            {
                _headsHidden.Add(creature);
                creature.HeadItemHidden = true;
            }
        }
    }

    private void ShowUnequippedItems()
    {
        foreach (var creature in _handsHidden) creature.ShowHandItemsAfterConversation();
        foreach (var creature in _headsHidden) creature.HeadItemHidden = false;
        _handsHidden.Clear();
        _headsHidden.Clear();
    }

    /// <summary>Ends the conversation without its end scripts, its owner having been destroyed.</summary>
    internal void EndForDestroyedOwner()
    {
        if (Ended) return;
        _world.Log($"[dialog] conversation '{ResRef}' ends: its owner {Owner} was destroyed (no end scripts)");
        Finish(true, false);
    }

    /// <summary>Whether the conversation is in the middle of finishing.</summary>
    internal bool Finishing => _finishing;

    private void Finish(bool aborted, bool endScripts = true)
    {
        // Finish re-entered from end scripts does nothing, and so does a Finish after the end.
        if (_finishing || Ended) return;
        _finishing = true;
        var why = !aborted ? "the conversation ends"
            : endScripts ? "the conversation is aborted"
            : "the conversation ends: its owner was destroyed";
        if (_loggedEntry >= 0) EndLoggedLine(why);
        else _world.Log("[dialog] '" + ResRef + "': " + why);
        using var events = _world.HoldEventsForDialogue();
        try
        {
            if (endScripts)
            {
                RunEndScripts(normal: !aborted, everyone: true);
                // The pause is cleared only with the end scripts; an owner destroyed mid-pause
                // keeps its flag.
                _world.SetConversationPaused(Owner, false);
            }
            DeleteDialog();
        }
        finally { _finishing = false; }
    }

    // Tears the conversation down: voice, looks, animations, joined objects, feed and fade.
    private void DeleteDialog()
    {
        StopVoiceOver();
        EndWaitsForVoice = false;
        foreach (var obj in new[] { _shotSpeaker, _shotListener, Speaker, Listener })
            if (obj is CreatureObject creature) _world.ClearHeadLook(creature);
        foreach (var (who, _) in _nodeAnimations) ResetParticipant(who);
        ReturnToIdle(_pairSpeaker);
        ReturnToIdle(_pairListener);
        _loops.Clear();
        _clipSerials.Clear();
        _deferredClips.Clear();
        _deferredThisUpdate = false;
        _textSplit.Reset();
        SetPair(null, null);
        _previousAnimations = new();
        _nodeAnimations = new();
        EndGestures();
        _finishedClips.Clear();
        Animations = [];
        // Ended is set before the joined objects are released, so a lookup of IsInConversation
        // during the release already reads false.
        Ended = true;
        ReleaseJoined();
        Entry = null;
        HeldContinue = null;
        _nextEntry = null;
        Replies = [];
        _world.DisableVideoEffect();
        LiveFeed = null;
        ResetFade();
        _world.EndConversation(this);
        ShowUnequippedItems();
        NotifyChanged();
    }

    // The dialog's end script; on a normal end also the objects' own end-of-dialogue
    // scripts, and creatures return to where they stood.
    private void RunEndScripts(bool normal, bool everyone)
    {
        if (!normal)
        {
            RunScript(Dialog.EndConversationAbort);
            return;
        }
        RunScript(Dialog.EndConversation);
        // On the full end, every object's end-of-dialogue script runs, not only the participants'.
        // The list is copied first because the scripts may change the world's objects.
        List<GameObject> objects = everyone ? _world.Objects.ToList() : [Owner];
        foreach (var obj in objects)
        {
            var script = obj switch
            {
                CreatureObject => obj.Script(CreatureEndDialogue),
                { Kind: ObjectKind.Placeable } => obj.Script(PlaceableEndDialogue),
                _ => null,
            };
            if (script is not null && !obj.Destroyed) _world.RunScript(script, obj.Id, null);
            if (obj is CreatureObject { Destroyed: false, HasConversationStand: true } creature)
            {
                var stand = creature.ConversationStandPosition;
                if (creature.TakeConversationStand(out var facing))
                {
                    _world.SnapFacing(creature, facing);
                    if (_world.Trace || _world.TraceFollowers)
                        _world.Log($"[look] conversation end: {creature} turns back to {facing * 180f / MathF.PI:0.0}°");
                }
                else if (_world.Trace || _world.TraceFollowers)
                    _world.Log($"[look] conversation end: {creature} moved from {stand} to {creature.Position}, keeps its facing");
            }
        }
    }

    private void RunScript(string script)
    {
        if (script.Length > 0) _world.RunScript(script, Owner.Id, new EventContext { Conversation = this });
    }

    private string ResolveText(LocString text) => _world.SubstituteTokens(text.Resolve(_world.Data.Tlk));
}
