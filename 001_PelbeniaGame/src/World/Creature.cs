using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.World;
using Pelbenia.Core.Game;
using Pelbenia.Game.Rendering;
using Godot;
using System.Linq;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>
/// A living creature's presentation in the running world: its animated model, the item
/// models it carries, the clips and overlays it plays, and the facing and ground tilt it shows.
/// </summary>
public sealed class Creature
{
    /// <summary>
    /// Binds a clip name to the model's clip. It is called at most once per name, and Play and
    /// Resolve cache its result, including null.
    /// </summary>
    readonly System.Func<string, ClipBinding?> _resolve;

    public Creature(AnimatedModel visual, System.Func<string, ClipBinding?> resolve, float radius)
    {
        Visual = visual;
        _resolve = resolve;
        Radius = radius;
    }

    /// <summary>Sideways size the creature must fit a passage of, in world units.</summary>
    public float Radius { get; }

    /// <summary>The animated model, placed and facing it already.</summary>
    public AnimatedModel Visual { get; }

    /// <summary>
    /// Each creature gets its own alignment texture state unless an initializer supplies one.
    /// </summary>
    public AlignmentTextureState Alignment { get; init; } = new();

    /// <summary>
    /// (-1, -1) is the unset value; any other pair is set from outside.
    /// </summary>
    public (int, int) ForceSightFor { get; set; } = (-1, -1);

    /// <summary>
    /// What the hands hold now, as <c>(hand weapon, shield)</c>; either is null for an
    /// empty hand. At rest the hands carry the cuff's sheath or scabbard and the back
    /// its sling, and the strike clips put them in the hands and back again (carrying/Pelbenia
    /// nr021/nr022). Set by <see cref="World.CreatureRoles.ApplyWeapon"/>; the renderer
    /// shows whichever of those the clip has dropped.
    /// </summary>
    public (ItemObject? Hand, ItemObject? Shield) HandItems { get; set; }

    /// <summary>
    /// The item meshes placed in the creature's frame, one per mesh the cuff weaves: the
    /// weapon in the left cuff and a shield beside it, or a second weapon for an enemy
    /// (two names are the `player` cuff's equipment). Empty while the creature is
    /// scripted or its model does not exist; the hands show no item then.
    /// </summary>
    public IReadOnlyList<StaticModel> Weapons
    {
        // Empty until the mind composes the creature's item meshes, so the loops below never meet
        // null.
        get => _weapons;
        set
        {
            // Store the list first, then bring the new meshes into whatever coat and set the body
            // already wears. Otherwise newly built weapons would draw plainly beside a stealth or
            // hologram body.
            _weapons = value;
            // Read into a local so the stealth check and the loop use the same materials.
            var stealth = _stealthMaterials;
            if (stealth is not null)
                foreach (var weapon in value)
                    StealthDrawing.SetTree(weapon.Root, true, stealth);
            if (_hologram is { } hologram)
                foreach (var weapon in value)
                    hologram.AddTree(weapon.Root);
        }
    }

    /// <summary>Whether the creature has been put in the level's hologram set (below).</summary>
    public bool Hologram => _hologram is not null;

    /// <summary>Whether that set is the ghost set: hazed, no normals (below).</summary>
    public bool Ghost => _hologram is { Ghost: true };

    /// <summary>Whether a ghost's set has the dithered-screen sequence (below).</summary>
    public float GhostHaze => _hologram is { Ghost: true } g ? g.Haze : 0;

    /// <summary>
    /// Put the creature in its level's hologram set: the body plate and the item-model
    /// tracks draw as one translucent whole (below), so a body entering a tile tints
    /// behind them as a unit. The set is its materials', which is the level's after the
    /// creature converts.
    /// </summary>
    public void SetHologram(MaterialFactory materials, bool ghost = false, float haze = 0)
    {
        // A creature joins a set at most once; later calls keep the first set with its ghost and
        // haze values.
        if (_hologram is not null) return;
        _hologram = HologramDrawing.Register(Visual, materials, ghost, haze);
        // The body model goes in first, then every carried mesh, so all of them tint as one whole.
        _hologram.AddModel(Visual);
        foreach (var weapon in _weapons) _hologram.AddTree(weapon.Root);
        if (_headItem is not null) _hologram.AddTree(_headItem.Root);
    }

    /// <summary>
    /// Null while the creature is outside any hologram set; Hologram, Ghost and GhostHaze read from
    /// it.
    /// </summary>
    HologramDrawing.Group? _hologram;

    /// <summary>
    /// The item mesh in the head cuff: a recovered item, attached to the skull's `hung`
    /// node (the game hangs it from the neck, cutscene/Pelbenia ct004k0c), and a grapplable
    /// LOCKPICK. Carried while whole; replaced by <see cref="HeadItemHook"/>; null when it
    /// is gone (grapple record, item break). Set by
    /// <see cref="World.CreatureRoles.ApplyWeapon"/>.
    /// </summary>
    public StaticModel? HeadItem
    {
        get => _headItem;
        set
        {
            // The head model is told about the item even when it is null, so a cleared item also
            // leaves the head.
            _headItem = value;
            Head?.SetHungItem(value);
            // A null item has no tree to recolour or register.
            if (value is null) return;
            if (_stealthMaterials is { } stealth)
                StealthDrawing.SetTree(value.Root, true, stealth);
            _hologram?.AddTree(value.Root); // joins the set with the rest of the body
        }
    }

    /// <summary>
    /// Holds the head item so the hologram set can take it when SetHologram runs after the item was
    /// set.
    /// </summary>
    StaticModel? _headItem;

    /// <summary>The model name the current head item was built from; the per-frame sync
    /// compares it to the record's item rather than the mesh available.</summary>
    public string? HeadItemModel { get; set; }

    /// <summary>
    /// The `sit` node under the creature's root: while its mechanism is grappled the
    /// head item's frame builds under it, moving with the body; every other time it is null.
    /// </summary>
    public Node3D? HeadItemHook { get; init; }

    /// <summary>
    /// Non-null exactly while the stealth coat is on. The materials are kept so meshes set later
    /// get the same coat.
    /// </summary>
    MaterialFactory? _stealthMaterials;

    /// <summary>Whether the creature's cloth draws the stealth coat (below).</summary>
    public bool StealthDraw => _stealthMaterials is not null;

    /// <summary>
    /// Switch the creature between its material and its stealth coat: the body's three
    /// clothes groups (below) and its carried item models together, since the stealth
    /// coat is one look (cutscene/Pelbenia ct007k0s).
    /// </summary>
    public void SetStealthDraw(bool on, MaterialFactory materials)
    {
        // Repeating the current state does nothing, so the body and item trees are not rewalked.
        if (StealthDraw == on) return;
        // Record the state before drawing, so a Weapons assignment made during the switch sees the
        // new coat.
        _stealthMaterials = on ? materials : null;
        Visual.SetStealthDraw(on, materials);
        // The head item is switched with the weapons, so it never keeps a coat the body has dropped.
        if (_headItem is not null) StealthDrawing.SetTree(_headItem.Root, on, materials);
        foreach (var weapon in _weapons) StealthDrawing.SetTree(weapon.Root, on, materials);
    }

    /// <summary>The creature's appearance record, kept for the run's rebuilds (below).</summary>
    public ObjectModel? Appearance { get; init; }

    /// <summary>
    /// The TALK-optimised model set Generic/HEAD<n> (below), swtor/Pelbenia RaceVariances:
    /// the creature's head while it turns to another creature.
    /// </summary>
    public AnimatedModel? Head { get; init; }

    /// <summary>Whether the Master Handmaiden takeoff is next for this new set (below); a
    /// non-HANDMAIDEN set clears it, so the take-off waits for one.</summary>
    public bool HandmaidenPending { get; set; }

    /// <summary>The outfits row the build reached, applied by the next alignment sync; null when none.</summary>
    public int? OutfitRowPending { get; set; }

    /// <summary>The head bounds' centre and size where the head nodes hang apart (below);
    /// null while they all hang at the head's centre.</summary>
    public (Vector3 Centre, Vector3 Size)? HeadBounds { get; init; }

    /// <summary>
    /// Backing field for Scripted; the setter's checks depend on both the old and new values.
    /// </summary>
    bool _scripted;

    /// <summary>
    /// Whether the in-game cinematic has started this creature (below); the next cut out
    /// of that unfakes its turn (cutscene/Pelbenia ct018e0d).
    /// </summary>
    public bool CutscenePlaced { get; set; }

    /// <summary>
    /// Whether a parsed cutscene action is driving the creature (below): its
    /// joystick holds change the facing directly, so the Pelbenia turner stands
    /// down. Leaving the mode after the cutscene placed the creature (obj face)
    /// unfilters its turn once (cutscene/Pelbenia ct018e0d).
    /// </summary>
    public bool Scripted
    {
        get => _scripted;
        set
        {
            // Leaving a placed cutscene arms a single unblended cut for the next Play.
            if (_scripted && !value && CutscenePlaced)
                _cutNext = true;
            // Only on entry into scripted mode, not on every assignment of true.
            if (!_scripted && value)
                Visual.StopAllOverlays(); // the cutscene cuts the overlay layers clean
            // Any exit clears the placement, so a later exit cuts only if a cutscene placed the
            // creature again.
            if (!value) CutscenePlaced = false;
            _scripted = value;
        }
    }

    /// <summary>
    /// Consumed by Play, which cuts once and then clears it, whether or not a clip actually
    /// started.
    /// </summary>
    bool _cutNext;

    // World yaw the visual faces. Null until first set.
    float? _facing;

    /// <summary>
    /// The ground orientation the visual carries (walking creatures only), attitude
    /// machine in <see cref="GroundTilt"/>. Kept as state so it survives <see cref="SetFacing"/>
    /// calls from the turner (scripted motions, hostile creatures): the ride is every tick.
    /// </summary>
    readonly GroundTiltState _groundTilt = new();

    /// <summary>
    /// Starts at -1 so the first one-shot, whatever its serial, always plays.
    /// </summary>
    int _oneShotOverlaySerial = -1; // the one-shot overlay serial last played

    /// <summary>PELBENIA_TRACE_ANIM: the tags of the creatures whose clips are narrated.</summary>
    static readonly string[]? TracedTags =
        System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_ANIM") is { Length: > 0 } value
            ? value.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            : null;

    /// <summary>Clip names already resolved on this creature (null when the clip is absent).</summary>
    readonly Dictionary<string, ClipBinding?> _clips = new(StringComparer.OrdinalIgnoreCase);

    // The item meshes the mind has composed for the creature (its weapons).
    IReadOnlyList<StaticModel> _weapons = System.Array.Empty<StaticModel>();

    /// <summary>Whether any creature is narrated: the per-frame laggard dumps check this.</summary>
    public static bool Tracing => TracedTags != null;

    /// <summary>Whether the creature's clips should be narrated: "1" (every creature,
    /// the state dumps' selection) or a tag in the list (the player as "player").</summary>
    public static bool Traces(CreatureObject core) =>
        TracedTags is { } tags
            && (tags.Contains("1") || tags.Contains(core.Tag, StringComparer.OrdinalIgnoreCase)
                || (core.IsPC && tags.Contains("player", StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// Describes the clip being replaced: whether it ran to its end (within 1 ms) or was cut, and
    /// at what time.
    /// </summary>
    void TraceStart(CreatureObject core, string clip, bool loop, float rate)
    {
        var was = Visual.CurrentAnimation;
        var at = Visual.CurrentTime;
        var length = Visual.CurrentLength;
        var wasText = was == null ? "none"
            : at >= length - 0.001f ? $"{was} ended ({length:0.000}s)"
            : $"{was} cut at {at:0.000}/{length:0.000}s rate {Visual.PlaybackRate:0.000}";
        // An empty tag is printed as "player", the same name Traces matches.
        var name = core.Tag.Length > 0 ? core.Tag : "player";
        ConsoleLog.Print($"anim: {core.World?.Time ?? 0d:0.000}s {name} {clip}{(loop ? " loop" : "")} rate {rate:0.000} " +
                         $"(was {wasText}) action {core.Actions.First?.Value.GetType().Name ?? "-"}");
    }

    /// <summary>
    /// The clip bound to a name, resolved once and cached (names that miss the model are
    /// remembered: resolving failed every condition tick otherwise). Version and mind
    /// check alike bind clips through here, so they cannot disagree about which clip a
    /// behaviour means. Null when the model has no such clip.
    /// </summary>
    public ClipBinding? Resolve(string name)
    {
        // Misses are stored as null too, so a missing clip is looked up only once.
        if (!_clips.TryGetValue(name, out var clip))
            _clips[name] = clip = _resolve(name);
        return clip;
    }

    // The inputs of a scripted motion (world/Pelbenia cutscene/Pelbenia ScBehaveLib Anim*, *Action,
    // GentleAnim), not an FSM's idle, walk and run vocabulary: these are the `general`
    // get-up and jump rows (cutscene/Pelbenia ct018e0d XX34.., CT028 XX44..). Exported clip
    // names are the content's, not the source clips', which the bundle does not carry.
    public const string Idle = "pause1";
    public const string Walk = "walk";
    public const string Run = "run";

    /// <summary>The rules record whose clips the trace narrates; null when there is none.</summary>
    public CreatureObject? TraceCore { get; init; }

    /// <returns>False when the model has no clip of that name.</returns>
    public bool Play(string name, bool loop = true, bool restart = false, float rate = 1f, bool fresh = false)
    {
        // Reports success while scripted, so callers do not treat the cutscene's ownership as a
        // missing clip.
        if (Scripted) return true; // the cutscene layer owns this model's clock
        if (!_clips.TryGetValue(name, out var clip))
            _clips[name] = clip = _resolve(name);
        if (clip is null) return false;
        // Replaying the current clip without restart only changes its rate, so loops are not reset
        // each frame.
        if (restart || Visual.CurrentAnimation != clip.Clip.Name)
        {
            if (TraceCore is { } traced && Traces(traced)) TraceStart(traced, clip.Clip.Name, loop, rate);
            // A crossfade of 0 on the cut; null leaves the model's default blend.
            Visual.Play(clip.Clip, loop, clip.PositionScale,
                _cutNext ? 0f : null, false, fresh); // cut once: the next cue does not blend
        }
        Visual.PlaybackRate = rate;
        // Cleared even when the same clip keeps playing, so the cut applies only to the very next
        // cue.
        _cutNext = false;
        return true;
    }

    /// <summary>
    /// Play a motion clip, keeping the other phase of the commit it is taken from
    /// (<see cref="PathClipRules.CarriedPhase"/>): the sword is drawn, so the new clip
    /// lands where the old one stood in its draw (carrying/Pelbenia, the committed run-attack
    /// NNMA/NNMD). Falls back to a plain play when the caller's side was not what is
    /// shown. False when the model has no such clip.
    /// </summary>
    public bool PlayCarryingPhase(string name, string counterpart, float rate, string? alsoFrom = null)
    {
        if (Scripted) return true;
        var clip = Resolve(name);
        if (clip is null) return false;
        // Phase is carried only into a different clip, and only from the counterpart or alsoFrom
        // clip. From anything else the new clip starts at zero.
        var phase = Visual.CurrentAnimation != clip.Clip.Name && (Carries(counterpart) || (alsoFrom != null && Carries(alsoFrom)))
            ? PathClipRules.CarriedPhase(Visual.CurrentTime, Visual.CurrentLength, clip.Clip.Length) : 0f;
        // Play changes CurrentAnimation, so the phase must be computed before this call.
        Play(name, restart: false, rate: rate);
        // A zero phase skips the seek and leaves the clip at its start.
        if (phase > 0f) Visual.Seek(phase);
        return true;
    }

    /// <summary>Mix in <paramref name="name"/>'s clip, its rotations faded in by
    /// <paramref name="weight"/> (0 ends whatever overlay is up); for motion clips that
    /// play over the walk and run while the feet underneath continue them. Not traced:
    /// the loop reapplies an overlay every frame, and the body's play calls (and the
    /// path overlay's one-shot overlays) are what the trace is for.</summary>
    public void SetMix(string? name, float weight)
    {
        // A missing name, a weight of zero or less, scripted mode or an unresolved clip all mean
        // no overlay.
        var clip = name is { } n && weight > 0 && !Scripted ? Resolve(n) : null;
        if (clip is null)
        {
            // Only clear when a mix is up, so the per-frame calls do not touch the model
            // needlessly.
            if (Visual.Mix.HasValue)
                Visual.SetMix(null, 0);
            return;
        }
        Visual.SetMix(clip.Clip, weight, clip.PositionScale);
    }

    /// <summary>Whether the body currently plays the named clip.</summary>
    bool Carries(string from)
    {
        var clip = Resolve(from);
        return clip is not null
            && Visual.CurrentAnimation == clip.Clip.Name;
    }

    /// <summary>Play an overlay layer over the body clip (idle chatter and the sway);
    /// null name stops whatever is up; <paramref name="cutAfter"/> ends a one-shot clip
    /// at that time instead of letting it run out (CutsceneActionController.ObjCut: the
    /// emote is cut after the action completes). A one-shot clip is played once per
    /// serial; a looping clip is restarted when that clip is not already playing, so a
    /// sway cut out of by an engagement overlay resumes and a new idle clip replaces
    /// the old one.</summary>
    public void PlayOverlay(string? name, bool loop, int serial, float? cutAfter = null)
    {
        // No stop either: on entering scripted mode the overlays were already stopped.
        if (Scripted) return; // the cutscene layer owns the overlay layers while it runs
        ClipBinding? clip;
        // Assigns clip only when name is non-null; otherwise the overlay stops.
        if (name == null || (clip = Resolve(name)) is null)
        {
            StopOverlay();
            return;
        }
        // Looping clips ignore the serial and compare by name.
        if (loop)
        {
            // the sway is always asked through the side serial; comparing the names is the
            // way to tell a new clip from the same one continuing (chat serials restart at 0)
            if (Visual.CurrentOverlay != clip.Clip.Name)
                Visual.PlayOverlay(clip.Clip, loop, clip.PositionScale);
            return;
        }
        // A one-shot request with a new serial first stops the layer; a repeated serial leaves it
        // running.
        // The same serial never replays, so a request repeated each frame plays the clip only
        // once.
        if (serial != _oneShotOverlaySerial)
        {
            StopOverlay();
            _oneShotOverlaySerial = serial;
            if (TraceCore is { } traced && Traces(traced)) TraceOverlay(traced, clip.Clip, cutAfter);
            Visual.PlayOneShotOverlay(clip.Clip, clip.PositionScale, cutAfter);
        }

    }

    void TraceOverlay(CreatureObject core, AnimationClip clip, float? cutAfter)
    {
        var name = core.Tag.Length > 0 ? core.Tag : "player";
        ConsoleLog.Print($"anim: {core.World?.Time ?? 0d:0.000}s {name} overlay {clip.Name} length {clip.Length:0.000}s " +
                         (cutAfter.HasValue ? $"cut after {cutAfter.Value:0.000}s" : "plays out"));
        var animated = Visual;
        // Installs the cut logger only once per model; later calls keep the first closure and its
        // name.
        animated.OverlayCut ??= (cut, playhead) =>
            ConsoleLog.Print($"anim: {core.World?.Time ?? 0d:0.000}s {name} overlay {cut} cut at {playhead:0.000}s (no fade)");
    }

    /// <summary>Play the one-shot side animation a `side` action brought (walk-past and
    /// full-circle chatter plays out, keeping the body clip below); null clears the
    /// serial without playing, for actionless circles. The running-in-place clips cut
    /// the side layer when the turn switches it to <see cref="TurnAnimationKind.Running"/>.</summary>
    public void PlaySideOverlay(CreatureObject core)
    {
        // Each side serial is handled once, even if its clip is missing or play is refused.
        if (core.SideOverlaySerial == _sideOverlaySerial) return;
        _sideOverlaySerial = core.SideOverlaySerial;
        // Scripted creatures play a side overlay only when the record allows it while scripted.
        if (!(!Scripted || core.SideOverlayWhileScripted) || core.SideOverlay is not { } name) return;
        if (Resolve(name) is { } clip)
        {
            if (TraceCore is { } traced && Traces(traced)) TraceOverlay(traced, clip.Clip, null);
            Visual.PlayOneShotOverlay(clip.Clip, clip.PositionScale);
        }
    }

    int _sideOverlaySerial;

    /// <summary>Cut the overlay layers: the rest countdown elapsed.</summary>
    public void StopOverlay()
    {
        // Does nothing when no overlay is up.
        if (Visual.CurrentOverlay != null) Visual.StopOverlay();
    }

    /// <summary>The world yaw the visual faces: the last one set, or the model's own
    /// rotation before any.</summary>
    public float Facing => _facing ?? Visual.Rotation.Z;

    /// <summary>Face the visual at <paramref name="facing"/>, keeping the ground tilt it shows.</summary>
    public void SetFacing(float facing)
    {
        // The yaw is stored apart from the tilt, so later tilt changes can rebuild the orientation
        // around it.
        _facing = facing;
        // Tilt and yaw are combined in the core's space and converted to Godot's.
        Visual.Quaternion = GameSpace.Q(Pelbenia.Core.World.GroundTilt.Orientation(_groundTilt.Shown, facing));
    }

    /// <summary>The ground attitude the visual shows this frame (identity for anchored bodies).</summary>
    public Quaternion GroundTilt => _groundTilt.Shown;

    /// <summary>
    /// Advance the ground tilt and apply it: ride every tick for walking creatures, the
    /// trade happening only while the body moves (<see cref="GroundTilt"/>). The yaw part
    /// (<see cref="Facing"/>) is applied too, unchanged, so combining turn-with-tilt in
    /// one call is the whole integration. Scripted bodies own their pose; they never ask.
    /// </summary>
    public void UpdateGroundTilt(GameWorld world, CreatureObject core, float dt)
    {
        if (Scripted) return;
        // Kept so the orientation is rewritten only when the tilt changes.
        var previous = _groundTilt.Shown;
        var next = _groundTilt.Update(world, core, core.Position, dt);
        // Also runs on the first tick, when no facing has been set, so the model's own yaw is
        // written back with tilt.
        if (next != previous || _facing is null) SetFacing(Facing);
    }
}
