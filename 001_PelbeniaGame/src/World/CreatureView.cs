using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>A creature's facing and position in world space, settled once a tick.</summary>
public sealed class CreatureView
{
    private string _idleAnimation;
    private int _serial;
    private int _snapSerial;
    private readonly CreatureTurner _turner = new();
    private readonly JumpLanding _jumps = new();
    private System.Numerics.Vector3 _drawnBefore;
    private readonly IdleView _idle = new();
    private string _tracedClip;
    private float _fadeWait = -1f;
    private float _fadeLength;
    private float _faded;
    private List<FadeMesh> _fadeMeshes;
    private bool _hiddenUnperceived;
    private Node3D _perceivedVisual;
    private bool _fadedOut;
    private PuppetViewSmoothing _puppet;
    /// <summary>The lowest play rate the mixed run clip of a smoothed puppet plays at.</summary>
    private const float PuppetMixMinRate = 0.1f;

    private readonly WeaponHolster _holster = new();
    private int _jumpSerial = -1;
    private bool _shownLastFrame;
    private Transform3D _lastTransform;
    private AnimatedModel _eventModel;
    private Action<string> _onEvent;
    private int _lookSerial = -1;
    private AnimatedModel _lookModel;
    private Func<string, bool> _hasClip;
    private readonly WeaponMotionClips _weaponClips = new();

    public CreatureView(CreatureObject core, Creature visual, string idleAnimation)
    {
        _idleAnimation = idleAnimation;
        Core = core;
        Visual = visual;
    }

    public CreatureObject Core { get; }
    public Creature Visual { get; set; }

    /// <summary>The jump the display keys off: the logical count plus the shown one.</summary>
    private int JumpKey => Core.JumpSerial + Core.ShownJumpSerial;

    /// <summary>Where the visual is actually drawn — the turn the model carries;
    /// the creature's own facing is only where it is heading.</summary>
    public float DisplayedFacing => _turner.Facing;

    /// <summary>How fast the creature was drawn moving over the ground last tick.</summary>
    public float DrawnSpeed { get; private set; }

    /// <summary>The object leaves the world while the view stays: the turn and the
    /// smoothing stop, and the drawn position is kept for the jump fade.</summary>
    public void Release()
    {
        _turner.Reset();
        _puppet?.Reset();
        if (Godot.GodotObject.IsInstanceValid(Visual.Visual))
            _drawnBefore = GameSpace.N(Visual.Visual.Position);
        _jumps.Step(JumpKey);
        UpdatePerceived();
    }

    /// <summary>1 until a fade runs out; falls to 0 while the body fades.</summary>
    public float Alpha { get; private set; } = 1f;

    /// <summary>Fades the visual out over <paramref name="duration"/> once
    /// <paramref name="delay"/> has passed; a held body counts as faded at once.</summary>
    public void FadeOut(float delay, float duration)
    {
        // A held body skips the timed fade; marking it faded out is what keeps UpdatePerceived
        // from making it visible again.
        if (Core.World?.BodyHeld(Core) == true) { _fadedOut = true; return; }
        _fadeWait = Math.Max(0f, delay);
        _fadeLength = Math.Max(0f, duration);
        _faded = 0f;
        Alpha = 1f;
        _fadeMeshes = Visual.Visual.FindChildren("*", "GeometryInstance3D", recursive: true, owned: false)
            .OfType<GeometryInstance3D>().Select(FadeMesh.Of).ToList();
        // Every mesh starts at progress 0 so the fade begins from a fully drawn body.
        foreach (var mesh in _fadeMeshes) mesh.Set(0f);
    }

    private bool Fading => _fadeMeshes != null;

    /// <summary>Hides the visual while the player does not perceive the creature
    /// and shows it again once perceived.</summary>
    internal void UpdatePerceived()
    {
        bool hidden = Core.WillNotRender || (Core.World is { } world && !world.DrawnForPlayer(Core));
        var model = Visual.Visual;
        // Nothing changes unless the hidden state flips or the model was swapped; a new model has
        // to be set up even when the state stays the same.
        if (hidden == _hiddenUnperceived && ReferenceEquals(model, _perceivedVisual)) return;
        bool reappeared = _hiddenUnperceived && !hidden;
        _hiddenUnperceived = hidden;
        _perceivedVisual = model;
        // The state is recorded before this check, so a freed model is not retried until the state
        // or the model changes.
        if (!GodotObject.IsInstanceValid(model)) return;
        if (hidden)
        {
            model.Visible = false;
            return;
        }
        // A faded or held body stays hidden even once it is perceived again.
        if (_fadedOut) return;
        // A destroyed creature that is not dead stays hidden, unless its body is still fading.
        if (Core.Destroyed && !Core.IsDead && !Fading) return;
        model.Visible = true;
        if (reappeared && Core.World is { } traced && traced.Trace)
            traced.Log($"[trace] {traced.Time:0.000}s {Core}: drawn");
    }

    private void UpdateFade(float dt)
    {
        if (_fadeMeshes == null) return;
        if (_fadeWait > 0f)
        {
            _fadeWait -= dt;
            if (_fadeWait > 0f) return;
            // The part of dt left after the wait ran out still counts toward the fade, so a wait
            // of 0.3 with a tick of 0.5 fades by 0.2 this tick.
            dt = -_fadeWait;
            _fadeWait = 0f;
        }
        _faded += dt;
        // A zero length ends the fade on the first tick after the wait instead of dividing by
        // zero.
        float progress = _fadeLength > 0f ? Math.Clamp(_faded / _fadeLength, 0f, 1f) : 1f;
        Alpha = 1f - progress;
        // Once the fade is complete the visual is hidden and the mesh list dropped, which also
        // ends Fading; _fadedOut then keeps UpdatePerceived from showing the body again.
        if (progress >= 1f)
        {
            if (GodotObject.IsInstanceValid(Visual.Visual)) Visual.Visual.Visible = false;
            _fadedOut = true;
            _fadeMeshes = null;
            return;
        }
        foreach (var mesh in _fadeMeshes) mesh.Set(progress);
    }

    /// <summary>Settles the visual for this tick: fade, visibility, position, facing
    /// and the clip it plays.</summary>
    public void Sync(float dt)
    {
        System.Numerics.Vector3 spot = default;
        float heading = default;
        UpdateFade(dt);
        UpdatePerceived();
        // The position from before this tick is kept so DrawnSpeed and the jump fade can compare
        // against it.
        _drawnBefore = GameSpace.N(Visual.Visual.Position);
        if (Visual.Scripted)
        {
            // While scripted the turn snaps to the logical facing and the jump and smoothing state
            // are consumed, so nothing stale plays out once the script ends.
            _turner.Snap(Core.Facing);
            _jumps.Step(JumpKey);
            _puppet?.Reset();
            // A cutscene that placed the visual itself keeps that placement.
            if (!Visual.CutscenePlaced)
            {
                Visual.Visual.Position = GameSpace.V(Core.Position);
                Visual.SetFacing(Core.Facing);
            }
            Visual.PlaySideOverlay(Core);
            return;
        }

        bool jumpShown = Core.ShownJump(out spot, out heading);
        var jump = _jumps.Step(JumpKey);
        // A jump, or a jump that is shown before it runs, snaps the puppet smoothing instead of
        // gliding across the gap.
        var drawn = SmoothedPosition(spot, jump != JumpDraw.None || jumpShown, dt);
        Visual.Visual.Position = GameSpace.V(drawn);
        // A zero dt would divide by zero, so DrawnSpeed keeps its last value on such ticks.
        if (dt > 0f)
            DrawnSpeed = new System.Numerics.Vector2(drawn.X - _drawnBefore.X, drawn.Y - _drawnBefore.Y).Length() / dt;
        if (jump != JumpDraw.None && Core.World is { } jumpWorld && jumpWorld.Trace)
            ConsoleLog.Print($"jump draw: {Core.Tag} {jump} at ({spot.X:0.00}, {spot.Y:0.00}){(jumpShown ? " (shown before it runs)" : "")}");

        if (Core.Animation != null && Core.Motion == CreatureMotion.Idle && Core.World is { } idleWorld)
        {
            if (Role(idleWorld) == IdleRole.Follower)
            {
                if (Core.FollowerIdleTakesClip() && idleWorld.TraceFollowers)
                    ConsoleLog.Print($"follower idle: {Core.Tag} dropped its clip for the idle");
            }
            else if (idleWorld.Leader != Core)
                Core.NpcIdleDriverTakesClip();
        }

        // A new animation serial means the same clip name was asked for again and the scripted
        // clip restarts.
        bool restarted = Core.Animation != null && Core.AnimationSerial != _serial;
        _serial = Core.AnimationSerial;
        // A held pose does not count as an overlay clip, so the idle logic is not interrupted by a
        // clip that only holds.
        bool held = Core.AnimationOverlay && Core.HeldPoseState != 0;
        string overlayClip = Core.AnimationOverlay && !held ? Core.Animation : null;
        bool scriptedClip = Core.Animation != null && overlayClip == null && !held && !_turner.Stopped(Core);
        var world = Core.World;
        IdleClip? idleClip = null;
        bool puppetMix = PuppetMixing(world, scriptedClip, overlayClip != null || held, dt);
        // Movement, a puppet run mix or a missing world all take over the base layer, so the idle
        // sequence is interrupted.
        if (puppetMix || Core.ShownMotion != CreatureMotion.Idle || world == null)
            _idle.Interrupt(Core);
        else if (scriptedClip)
            _idle.OtherClipPlaying(Core, !Core.AnimationLoops);
        else if (overlayClip != null)
        {
            _idle.Interrupt(Core);
            // Only a creature whose idle is "pause1" gets the idle sequence; any other idle clip
            // plays as it is.
            if (_idleAnimation == "pause1")
                idleClip = new IdleClip(IdleView.ClipFor(world, Core, Visual, IdleRules.OverlayBaseId(world, Core)),
                    true, false, TurnAnimationKind.Idle);
        }
        else if (_idleAnimation == "pause1")
            idleClip = _idle.Next(world, Core, Visual, Role(world), dt);

        InjuredMotionClip? injured = !(puppetMix || scriptedClip) && Core.ShownMotion != CreatureMotion.Idle && world != null
            ? CombatRules.InjuredMotion(world, Core, Core.ShownMotion == CreatureMotion.Running,
                _hasClip ??= name => Visual.Resolve(name) != null)
            : null;
        MotionClipChoice? motion = !(scriptedClip || puppetMix) && Core.ShownMotion != CreatureMotion.Idle
            ? MotionClip(injured, Core.ShownMotion == CreatureMotion.Running)
            : null;
        // The base clip goes in priority order: scripted, puppet mix, motion, idle sequence, then
        // the fixed idle.
        string clip = scriptedClip ? Core.Animation
            : puppetMix ? WeaponClips().PlainRunClip
            : motion?.Name ?? idleClip?.Name ?? _idleAnimation;
        var kind = puppetMix ? TurnAnimationKind.Running : idleClip?.Kind ?? Kind(clip, scriptedClip, motion);

        // A facing snap asked for by the game is applied once for each serial change, before the
        // turn is updated, so the turn starts from the snapped facing.
        if (Core.FacingSnapSerial != _snapSerial)
        {
            _snapSerial = Core.FacingSnapSerial;
            _turner.Snap(Core.Facing);
        }
        // A shown jump turns toward the jump's heading instead of the usual wanted direction.
        var direction = jumpShown ? VisualTurning.Direction(heading) : VisualTurning.WantedDirection(world, Core);
        string turnClip = _turner.Update(world, Core, Visual, direction, dt, kind);
        Visual.SetFacing(_turner.Facing);

        // A turn clip takes over the base layer for this tick; the idle is told so it can resume
        // its sequence afterwards.
        if (turnClip != null)
        {
            if (idleClip.HasValue) _idle.TurnClipPlaying(Core);
            Visual.Play(turnClip, false, _turner.TakeRestart(), 1f, false);
        }
        else if (puppetMix)
            PlayPuppetMix(world);
        else if (idleClip is { } idle)
        {
            // A looping puppet idle that matches its combat idle clip plays carrying the run
            // clip's phase, so a run mixed in later starts in step.
            if (Core.IsPuppet && idle.Loop && !idle.Restart
                && idle.Name == (CombatRules.Clip(world, Core, 10000) ?? "pause1"))
                Visual.PlayCarryingPhase(idle.Name, WeaponClips().PlainRunClip, 1f, null);
            else
                Visual.Play(idle.Name, idle.Loop, idle.Restart, 1f, false);
        }
        else if (injured is { WalkPaced: true })
            Visual.Play(clip, true, false, Core.MotionWalkPacedRate(Visual.Resolve(clip)?.Clip.Length ?? 0f), false);
        else if (motion is { } run && Core.PathMotion && Core.ShownMotion == CreatureMotion.Running && !Core.StealthMovement)
            PlayPathRun(run);
        else if (scriptedClip && Core.ReactionPlayedOut && _idleAnimation == "pause1")
            Visual.Play(_idle.ReactionLoop(world, Core, Visual, Role(world)), true, false, 1f, false);
        else
            Visual.Play(clip, !scriptedClip || Core.AnimationLoops, restarted && scriptedClip,
                scriptedClip ? Core.AnimationRate : MovementRate(clip),
                restarted && scriptedClip && !Core.AnimationLoops && Core.AnimationOverLoop);

        // The run mix weight is cleared unless this tick played the puppet mix, so a left-over mix
        // never blends into other clips.
        if (!puppetMix || turnClip != null)
            Visual.SetMix(null, 0f);
        Visual.PlayOverlay(overlayClip, Core.AnimationLoops, Core.AnimationSerial, Core.AnimationOverlayCut);
        Visual.PlaySideOverlay(Core);
        if (world != null && world.TraceFollowers && clip != _tracedClip)
            ConsoleLog.Print($"clip: {Core.Tag} {clip} (hp {Core.CurrentHitPoints}/{Core.MaxHitPoints}, motion {Core.ShownMotion}{(world.IsPartyMember(Core) ? "" : ", npc")})");
        _tracedClip = clip;
        // This check runs again after playing, since a destroyed creature's visual may have been
        // shown earlier in the tick.
        if (Core.Destroyed && !Core.IsDead && !Fading && Visual.Visual.Visible)
            Visual.Visual.Visible = false;
    }

    /// <summary>A puppet's drawn position, smoothed between updates; snapped when
    /// the creature was placed.</summary>
    private System.Numerics.Vector3 SmoothedPosition(System.Numerics.Vector3 spot, bool placed, float dt)
    {
        if (!Core.IsPuppet)
        {
            _puppet = null;
            return spot;
        }
        _puppet ??= new PuppetViewSmoothing();
        if (placed)
        {
            _puppet.Snap(spot);
            return spot;
        }
        return _puppet.Step(spot, dt);
    }

    /// <summary>Whether a smoothed puppet mixes its run clip with its idle this tick.</summary>
    private bool PuppetMixing(GameWorld world, bool scripted, bool overlaid, float dt)
    {
        if (_puppet == null) return false;
        bool running = Core.ShownMotion == CreatureMotion.Running;
        float share = _puppet.StepShare(running && !scripted, dt);
        // The share keeps easing even when no mix is played, and the mix goes on below a share of
        // 0.02 after the run stops, so the blend out is gradual.
        return world != null && !scripted && !overlaid && Core.ShownMotion != CreatureMotion.Walking
            && !Core.StealthMovement && _idleAnimation == "pause1"
            && (running || share > 0.02f)
            && !CombatRules.Injured(world, Core)
            && Visual.Resolve(WeaponClips().PlainRunClip) != null;
    }

    private void PlayPuppetMix(GameWorld world)
    {
        var puppet = _puppet;
        float length = Visual.Resolve(WeaponClips().PlainRunClip)?.Clip.Length ?? 0f;
        // The run clip's play rate matches the drawn speed: a 1 s clip looping every 4 m at a
        // speed of 2 m/s plays at 0.5, and never below PuppetMixMinRate.
        float rate = Core.RunLoopDistance > 0f && length > 0f
            ? MathF.Max(PuppetMixMinRate, puppet.ShownSpeed * length / Core.RunLoopDistance)
            : 1f;
        string idle = IdleView.ClipFor(world, Core, Visual,
            IdleRules.Shown(world, Core, IdleRules.IdleAnimationId(world, Core)));
        var clips = WeaponClips();
        Visual.PlayCarryingPhase(clips.PlainRunClip, clips.PlainWalkClip, rate, idle);
        // The idle's weight is the part of the blend that is not run, so a run share of 0.75 gives
        // the idle 0.25.
        Visual.SetMix(idle, 1f - puppet.RunShare);
    }

    /// <summary>Holsters the creature's items now in its inventory and shows the ones
    /// it holds.</summary>
    public void SyncHandItems()
    {
        _holster.Sync(Core, Visual);
        var lists = Visual.Weapons;
        var (mainItem, offItem) = Visual.HandItems;
        for (int i = 0; i < lists.Count; i++)
        {
            var model = lists[i];
            // Slot 0 shows the main item when there is one; every other slot, and slot 0 without
            // one, shows the off-hand item.
            var item = (i == 0 && mainItem != null) ? mainItem : offItem;
            bool visible = ItemVisibility.Shown(Core, item, _holster.HangsAtHip(model));
            if (model.Root.Visible != visible) model.Root.Visible = visible;
        }
        // The head item follows the creature's flag.
        var headItem = Visual.HeadItem;
        // Visibility is only written when it differs from the flag.
        if (headItem != null && headItem.Root.Visible == Core.HeadItemHidden)
            headItem.Root.Visible = !Core.HeadItemHidden;
    }

    /// <summary>The head item's model while the frame shows it; null otherwise.</summary>
    public string HeadItemShown
    {
        get
        {
            var model = Visual.HeadItem;
            return model == null || !Godot.GodotObject.IsInstanceValid(model.Root)
                || !model.Root.IsVisibleInTree() ? null : Visual.HeadItemModel;
        }
    }

    /// <summary>Lets the model's blend settle while the game is paused, where the
    /// combat rules ask for it.</summary>
    public void SettleDrawUnderPause(float realDt)
    {
        var world = Core.World;
        if (world != null && CombatRules.DrawSettlesUnderPause(world, Core))
            Visual.Visual.SettleBlend(realDt);
    }

    public bool HolstersItem(ItemObject item) => _holster.Holds(item);

    public int WeaponsShown
    {
        get
        {
            int n = 0;
            var all = Visual.Weapons;
            for (int i = 0; i < all.Count; i++)
                if (GodotObject.IsInstanceValid(all[i].Root) && all[i].Root.Visible) n++;
            return n;
        }
    }

    /// <summary>Whether a visible weapon is at the hip.</summary>
    public bool ItemsAtHip => _holster.AtHip;

    /// <summary>Leaves a fading copy of the body where it was drawn when a jump moves
    /// the creature while it was on screen; with <paramref name="shotSettled"/> false
    /// no copy is left.</summary>
    public void SyncJumpFade(Camera3D camera, Node ghostParent, bool shotSettled = true)
    {
        var model = Visual.Visual;
        if (!GodotObject.IsInstanceValid(model)) return;
        int serial = Core.JumpSerial;
        if (serial != _jumpSerial)
        {
            // The first serial seen only sets the baseline; no copy is left for a jump that
            // happened before the view tracked it.
            bool first = _jumpSerial < 0;
            _jumpSerial = serial;
            var from = _drawnBefore;
            var world = Core.World;
            if (!first && _shownLastFrame && world != null && camera != null
                && from != System.Numerics.Vector3.Zero && JumpLanding.LeavesGhost(from, Core.Position)
                && OnScreen(camera, _lastTransform.Origin))
            {
                if (!shotSettled)
                {
                    if (world.Trace)
                        ConsoleLog.Print($"jump fade: {Core.Tag} left no ghost at ({from.X:0.00}, {from.Y:0.00}): the shot just cut");
                }
                else
                {
                    JumpGhost.Leave(model, _lastTransform, ghostParent, world);
                    if (world.Trace)
                        ConsoleLog.Print($"jump fade: {Core.Tag} left a ghost at ({from.X:0.00}, {from.Y:0.00})");
                }
            }
        }
        // The transform and shown state are recorded after the check, so the next jump compares
        // with where the body was drawn this frame.
        _lastTransform = model.GlobalTransform;
        _shownLastFrame = model.IsVisibleInTree() && !Fading && !_fadedOut && !Core.Destroyed
            && !Visual.StealthDraw && (!Visual.Scripted || !Visual.CutscenePlaced);
    }

    private static bool OnScreen(Camera3D camera, Godot.Vector3 origin)
        => camera.IsPositionInFrustum(origin) || camera.IsPositionInFrustum(origin + new Godot.Vector3(0f, 1.2f, 0f));

    /// <summary>Routes the model's animation events to the game. Re-checked each tick
    /// because a scripted animation swaps the rig's model.</summary>
    public void SyncAnimationEvents()
    {
        if (ReferenceEquals(Visual.Visual, _eventModel)) return;
        // The handler is detached from the old model so a swapped-out model no longer reports
        // events.
        if (_eventModel != null && GodotObject.IsInstanceValid(_eventModel)) _eventModel.EventFired = null;
        _eventModel = Visual.Visual;
        // The delegate is created once and reused, so each model gets the same handler.
        _eventModel.EventFired = _onEvent ??= name => Core.World?.CreatureAnimationEvent(Core, name);
    }

    /// <summary>Points the model's head, and its followers', at the creature's look
    /// target; re-applied when the look target or the model change.</summary>
    public void SyncLook(Func<GameObject, Creature> creatureFor)
    {
        if (_lookSerial == Core.HeadLookSerial && ReferenceEquals(Visual.Visual, _lookModel)) return;
        UpdateLook(creatureFor);
    }

    private void UpdateLook(Func<GameObject, Creature> creatureFor)
    {
        bool modelChanged = !ReferenceEquals(Visual.Visual, _lookModel);
        _lookSerial = Core.HeadLookSerial;
        _lookModel = Visual.Visual;
        var parts = _lookModel.Followers.Prepend(_lookModel).ToList();
        // A creature with an empty tag is labelled "player".
        Visual.Visual.LookLabel = Core.Tag.Length > 0 ? Core.Tag : "player";
        foreach (var item in Visual.Visual.Followers) item.LookLabel = Visual.Visual.LookLabel + " (head)";
        if (Core.HeadLookTarget is not { } target || TargetPoint(target, creatureFor) == null)
        {
            // On a new model there is no look to stop; an unchanged model has its look cleared.
            if (!modelChanged) parts.ForEach(m => m.StopLooking());
            return;
        }
        var columns = Core.HeadColumns;
        float range = Core.HeadLookRange;
        var self = Core;
        foreach (var part in parts)
            part.LookAt(columns.Bone, columns.ArcH, columns.ArcV, () =>
                target.Destroyed || System.Numerics.Vector3.Distance(self.Position, target.Position) > range
                    ? null : TargetPoint(target, creatureFor));
    }

    /// <summary>Where a look target is drawn right now: its camerahook bone in
    /// world space, or its position when it is not a creature. Null when a
    /// creature has no visual or no such bone.</summary>
    private static System.Numerics.Vector3? TargetPoint(GameObject target, Func<GameObject, Creature> creatureFor)
    {
        if (target is not CreatureObject)
            return target.Position;
        var visual = creatureFor(target);
        int hook = visual?.Visual.FindBone("camerahook") ?? -1;
        // A creature with no visual or without a camerahook bone gives no look point.
        if (visual == null || hook < 0) return null;
        var skeleton = visual.Visual.Skeleton;
        return GameSpace.ToGame(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(hook).Origin);
    }

    /// <summary>The drawn idle's role: follower for a party member following the
    /// leader, player otherwise.</summary>
    private IdleRole Role(GameWorld world)
        => world.IsPartyMember(Core) && Core.Actions.First?.Value is FollowLeaderAction
            ? IdleRole.Follower : IdleRole.Other;

    private string InjuredClip(bool running)
    {
        var world = Core.World;
        if (world == null || !CombatRules.Injured(world, Core)) return null;
        var clip = CombatRules.Clip(world, Core, running ? 10094 : 10093);
        return clip != null && Visual.Resolve(clip) != null ? clip : null;
    }

    /// <summary>A motion's clip from the weapon clips; a sneaking creature that is
    /// not injured uses its stealth clip.</summary>
    private MotionClipChoice MotionClip(InjuredMotionClip? injured, bool running)
        => WeaponClips().Choose(running, injured, !injured.HasValue ? StealthClip() : null);

    private WeaponMotionClips WeaponClips()
    {
        _weaponClips.Refresh(Core.World, Core, Visual, _hasClip ??= name => Visual.Resolve(name) != null);
        return _weaponClips;
    }

    private string StealthClip() => StealthClip(Core, Visual);

    /// <summary>A sneaking creature's movement clip, when the model has it.</summary>
    internal static string StealthClip(CreatureObject core, Creature visual)
    {
        if (!core.StealthMovement || core.World is not { } world) return null;
        var clip = CombatRules.Clip(world, core, 10133);
        return clip != null && visual.Resolve(clip) != null ? clip : null;
    }

    private TurnAnimationKind Kind(string clip, bool scripted, MotionClipChoice? motion)
    {
        if (!scripted)
        {
            if (Core.ShownMotion == CreatureMotion.Walking) return TurnAnimationKind.Other;
            if (Core.ShownMotion == CreatureMotion.Running) return motion is { PlainRun: true }
                ? TurnAnimationKind.Running : TurnAnimationKind.Other;
            return TurnAnimationKind.Idle;
        }
        return Core.World == null ? TurnAnimationKind.Other
            : VisualTurning.Classify(Core.World, Core, clip);
    }

    /// <summary>A movement clip's play rate from the creature's motion; 1 otherwise.</summary>
    private float MovementRate(string clip)
    {
        if (Core.Animation == null && Core.ShownMotion != CreatureMotion.Idle
            && Visual.Resolve(clip)?.Clip is { Length: > 0 } play)
            return Core.MotionClipRate(play.Length);
        return 1f;
    }

    private void PlayPathRun(MotionClipChoice run)
    {
        // A plain run is shown without the injured walk; any other run uses the injured walk clip
        // when there is one and "pause1" for the loop length.
        bool running = !run.PlainRun;
        string heldRun = running
            ? InjuredClip(false) ?? _weaponClips.Walk
            : _weaponClips.StandInWalk(Core.RunShowsWalk);
        PlayPathRun(Visual, Core, run.Name, heldRun,
            running ? "pause1" : heldRun,
            running);
    }

    /// <summary>Plays a path run: the walk clip carrying the run's phase while the
    /// creature's speed shows a walk, the run clip otherwise, each at the rate its
    /// loop distance gives the path speed.</summary>
    internal static void PlayPathRun(Creature visual, CreatureObject core, string run, string walk,
        string standInLength, bool injured)
    {
        float speed = core.PathClipSpeed;
        if (core.PathRunShowsWalk(injured))
        {
            float loop = visual.Resolve(standInLength)?.Clip.Length ?? 0f;
            visual.PlayCarryingPhase(walk, run,
                PathClipRules.SpeedRate(speed, loop, core.WalkLoopDistance), null);
        }
        else
        {
            float loop = visual.Resolve(run)?.Clip.Length ?? 0f;
            visual.PlayCarryingPhase(run, walk,
                PathClipRules.SpeedRate(speed, loop, core.RunLoopDistance),
                core.IsPuppet ? "pause1" : null);
        }
    }
}
