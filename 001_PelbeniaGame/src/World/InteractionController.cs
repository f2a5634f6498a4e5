/*
 * Turns the pointer position, mouse clicks and key presses into a hovered object, a focused target
 * and orders for the player's leader. Each frame _Process drops a focus the leader can no longer
 * focus, fires an order queued during pause, then picks what lies under the pointer (hud panels,
 * then a ray against the area's pick bodies, then a screen-radius fallback) and runs the targeting
 * pass and the at-sight pause scan. A primary-button release runs the same Pick and either focuses
 * the clicked object or hands it to Order, which walks the player within reach along a planned
 * path and performs the object's action there. Focus, hover, the out-of-sight timer and the
 * pending order are state shared by these paths. Initialize must run before the node processes or
 * exits the tree.
 */
using System;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.World;

public partial class InteractionController : Node
{
    /// <summary>
    /// The cursor shape index last shown: 1 when nothing is hovered or input is blocked, otherwise
    /// what CursorFor chose.
    /// </summary>
    public int Cursor
    {
        get;
        private set;
    } = 1;

    /// <summary>
    /// Read once when the type initialises; only the exact value "1" turns on pick tracing, which
    /// fills _rayTrace and prints click diagnostics.
    /// </summary>
    private static readonly bool TracePick =
        System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_PICK") == "1";

    private const float ReachDistance = 0.6f; //Actor::ReachDistance
    /// <summary>
    /// The gui sound index played when a click release turns into an order.
    /// </summary>
    private const int GuiSoundAct = 6;

    private LoadedArea _area;
    private PlayerController _player;
    private Godot.Camera3D _camera;
    private System.Action<string> _message;
    private KeyBindings _keys;
    /// <summary>
    /// _hovered is whatever the pointer is over this frame; _target is the focus, kept across
    /// frames until something drops it.
    /// </summary>
    private Interactable _hovered, _target;
    /// <summary>
    /// Seconds the focus has been out of sight without a break; SightGrace adds each frame's delta
    /// to it, and every focus change or sighting sets it back to zero.
    /// </summary>
    private float _outOfSight;
    /// <summary>
    /// This frame's delta, stored so the cached _passSightGrace delegate reads the current value
    /// without a new closure being built each frame.
    /// </summary>
    private float _passDelta;
    /// <summary>
    /// These three predicates are built once, on the first UpdateTarget, and reused by every
    /// targeting pass after it.
    /// </summary>
    private System.Func<Interactable, bool> _passSightGrace;
    private System.Func<Interactable, bool> _passHostile;
    private System.Func<Interactable, bool> _passInSight;
    /// <summary>
    /// An order waiting for the world to unpause. Every new order, CancelOrders and a keyboard
    /// override clear it; _Process fires and clears it once the world is not paused.
    /// </summary>
    private (Interactable Target, System.Action<Interactable> Perform)? _pending;
    /// <summary>
    /// The leader's position on the previous frame, compared on the X/Y plane to release the camera
    /// lock.
    /// </summary>
    private System.Numerics.Vector3 _leaderWas;
    /// <summary>
    /// The last pointer position seen by _Input; the per-frame pick reads this instead of polling
    /// the viewport.
    /// </summary>
    private Vector2 _mouse;
    /// <summary>
    /// Which object gets the hover reticle. It can differ from _hovered: over the action box the
    /// reticle stays on the focus while nothing counts as hovered.
    /// </summary>
    private Interactable _hoverReticle;
    /// <summary>
    /// The focus as it was when the primary button went down, handed to MouseControls.Release on
    /// the matching release.
    /// </summary>
    private Interactable _targetAtPress;
    /// <summary>
    /// True only between a primary press that reached _UnhandledInput and its release; once
    /// FlushPress clears it, that release is swallowed.
    /// </summary>
    private bool _pressedInPlay;

    /// <summary>
    /// Limits for PointerPoints: the grid runs this many steps each way from the centre (13 by 13
    /// before clipping to the disc), and at most 12 ray points and 4 fallback points are reported.
    /// </summary>
    private const int PointerGridSteps = 6;
    private const int PointerRayPoints = 12;
    private const int PointerFallbackPoints = 4;

    /// <summary>
    /// The list handed to world.Sighting.Update: entries sorted by angle from the leader's facing,
    /// with sight tests made on demand through the owning controller.
    /// </summary>
    private sealed class SightingList : ISightingList
    {
        /// <summary>
        /// Set at the start of every UpdateSightings, before the sighting logic can call InSightAt.
        /// </summary>
        public InteractionController Owner;

        /// <summary>
        /// Angle is the absolute turn in radians from the leader's facing, between 0 and π; Index
        /// is the entry's position in _area.Interactables.
        /// </summary>
        public readonly System.Collections.Generic.List<(float Angle, int Index, Interactable Interactable, SightingKind Kind)>
            Entries = new System.Collections.Generic.List<(float, int, Interactable, SightingKind)>();

        public int Count => Entries.Count;

        public SightingKind KindAt(int index) => Entries[index].Kind;

        public bool InSightAt(int index) => Owner.InSight(Entries[index].Interactable);
    }

    /// <summary>
    /// Bodies the current ray has already passed through; cleared before each fine pass so they are
    /// skipped only for the rest of that one ray.
    /// </summary>
    private readonly System.Collections.Generic.List<PickBody> _passedThrough =
        new System.Collections.Generic.List<PickBody>();

    /// <summary>
    /// A description of the last ray pick, filled only while tracing; a click sets it to "not cast"
    /// first, so a pick answered by a hud panel leaves that text.
    /// </summary>
    private string _rayTrace = "";

    //The bodies the ray could graze, filled by the coarse pass of RayPick and tested in line order by
    //the fine pass
    private readonly System.Collections.Generic.List<PickBody> _rayCandidates =
        new System.Collections.Generic.List<PickBody>();

    /// <summary>
    /// A reused buffer for FallbackPick, cleared on each call instead of being allocated every
    /// frame.
    /// </summary>
    private readonly System.Collections.Generic.List<WorldPick.FallbackEntry> _fallback =
        new System.Collections.Generic.List<WorldPick.FallbackEntry>();
    private readonly SightingList _sightings = new SightingList();
    private readonly RayCaster _ray = new RayCaster();
    /// <summary>
    /// Each Update of these two returning true drops the focus inside UpdateTarget.
    /// </summary>
    private readonly KeyboardTargetDrop _keyboardDrop = new KeyboardTargetDrop();
    private readonly JumpTargetDrop _jumpDrop = new JumpTargetDrop();

    /// <summary>
    /// The raw focus; ShownFocus is the form filtered for display.
    /// </summary>
    public Interactable Focused => _target;

    public Interactable Hovered => _hovered;

    //What the hud shows as the selected target: nothing while blocked or while the focus can't be selected
    public Interactable ShownFocus =>
        Blocked?.Invoke() != true && (Focused is not { Selectable: false })
            ? Focused
            : null;

    /// <summary>
    /// An unset Blocked makes Invoke yield null, which is not true, so an unset callback counts as
    /// not blocked here and in ShownHoverReticle.
    /// </summary>
    public Interactable ShownHover =>
        Blocked?.Invoke() != true ? _hovered : null;

    /// <summary>
    /// Stores the scene references and subscribes to three events that _ExitTree removes, so the
    /// same area and player must still be in place when the node leaves the tree.
    /// </summary>
    public void Initialize(LoadedArea area, PlayerController player, Godot.Camera3D camera,
        Godot.CanvasLayer ui, System.Action<string> message)
    {
        _area = area;
        _player = player;
        _camera = camera;
        // Every message is printed to the console log before it reaches the caller's handler.
        _message = text =>
        {
            ConsoleLog.Print($"message: {text}");
            message(text);
        };
        // Bindings built from the world's data; _UnhandledInput matches key events against them.
        _keys = new KeyBindings(area.World.Data);
        // Seeds the pointer position so the first frame picks where the mouse really is; with no
        // viewport it starts at zero.
        _mouse = GetViewport()?.GetMousePosition() ?? default;
        area.World.TargetingRunsCombatModes = true;
        area.World.ContainerOpened += OnContainerOpened;
        area.World.LeaderTargetChosen += OnLeaderTargetChosen;
        player.KeyboardOverride += OnKeyboardOverride;
    }

    public PlayerController Player => _player;

    /// <summary>
    /// Keyboard driving takes over: focus, grace timer and pending order are cleared and the camera
    /// lock released. Unlike DropFocus this does not tell the world the leader's target is gone.
    /// </summary>
    private void OnKeyboardOverride()
    {
        _target = null;
        _outOfSight = 0f;
        _pending = null;
        if (_camera is OrbitCamera orbit) orbit.Unlock();
    }

    private void OnContainerOpened(PlaceableObject container, CreatureObject user)
    {
        // Only containers opened by the controlled creature reach ContainerOpened subscribers;
        // openings by anyone else are ignored.
        if (user == _player.Core)
            ContainerOpened?.Invoke(container);
    }

    //The script's own target: a target the leader can't focus changes nothing
    private void OnLeaderTargetChosen(GameObject target)
    {
        if (!Targeting.CanFocus(target, _player.Core)) return;
        // Maps the world object to its interactable by identity; with no match the focus stays as
        // it was.
        var focus = _area.Interactables.FirstOrDefault(i => i.Core == target);
        if (focus != null)
            SetFocus(focus, "the leader's next target");
    }

    /// <summary>
    /// Resets the grace timer even when the focus is unchanged, so a re-pick of the same target
    /// refreshes its one-second grace; only a real change is traced and reported to the world.
    /// </summary>
    private void SetFocus(Interactable focus, string why)
    {
        _outOfSight = 0f;
        if (focus == _target) return;
        _target = focus;
        var world = _area.World;
        if (world.Trace) world.Log($"[trace] focus: {focus.Core} ({why}) at {world.Time:0.00}");
        world.LeaderTargetNotified(focus.Core);
    }

    /// <summary>
    /// Undoes the subscriptions made in Initialize; it relies on _area and _player having been set
    /// there.
    /// </summary>
    public override void _ExitTree()
    {
        _area.World.ContainerOpened -= OnContainerOpened;
        _area.World.LeaderTargetChosen -= OnLeaderTargetChosen;
        _player.KeyboardOverride -= OnKeyboardOverride;
    }

    //While the world view doesn't run under the cursor: no focus, no hover reticle, the cursor shape steady
    public System.Func<bool> Blocked { get; set; }

    /// <summary>
    /// True only when Blocked is set and returns true.
    /// </summary>
    public bool InputBlocked => Blocked?.Invoke() == true;

    public System.Func<bool> ActivationBlocked { get; set; }

    /// <summary>
    /// True when ActivationBlocked says so, tracing the drop; callers take true as "swallow the
    /// activation", so a click release or the default action key is consumed without an order.
    /// </summary>
    public bool ActivationHeld
    {
        get
        {
            if (ActivationBlocked?.Invoke() != true) return false;
            var held = _area.World;
            if (held is { Trace: true }) held.Log($"[trace] activation dropped: held after a conversation at {held.Time:0.00} s");
            return true;
        }
    }

    public System.Func<bool> ScanBlocked { get; set; }

    public bool ScanWaiting => ScanBlocked?.Invoke() == true;

    public GameCursors Cursors { get; set; }

    /// <summary>
    /// Clears the queued order and stops the walk the player is on, which also stops a FollowPath
    /// callback from performing later.
    /// </summary>
    public void CancelOrders()
    {
        _pending = null;
        _player.CancelPath();
    }

    public event System.Action<PlaceableObject> ContainerOpened;

    public override void _Process(double delta)
    {
        // A node queued for deletion skips the whole frame, so nothing below reads a scene being
        // torn down.
        if (IsQueuedForDeletion()) return;
        using (Profiler.Scope("InteractionController"))
        {
            var leader = _player.Core.Position;
            //A leader that moved lets go of the camera lock
            if (_camera is OrbitCamera orbit && orbit.IsLocked
                && System.Numerics.Vector2.DistanceSquared(new System.Numerics.Vector2(leader.X, leader.Y),
                    new System.Numerics.Vector2(_leaderWas.X, _leaderWas.Y)) > 1e-6f)
                orbit.Unlock();
            // Recorded after the lock test, so the comparison is frame to frame; the 1e-6 bound on
            // the squared planar distance means any move over 0.001 units releases the lock.
            _leaderWas = leader;
            // A focus the leader can no longer focus is cleared here without a world notification,
            // before the pending order and the pick run.
            if (_target != null && !Targeting.CanFocus(_target.Core, _player.Core))
            {
                _target = null;
                _outOfSight = 0f;
            }
            //An order queued while paused fires on resume
            if (_pending is { } pending && !_area.World.IsPaused)
            {
                // Cleared before the call so it fires once, and an order queued by the call itself
                // is kept.
                _pending = null;
                pending.Perform(pending.Target);
            }
            // A blocked frame clears hover and shows cursor 1, and still pushes the focus to the
            // world's combat modes, but skips the pick, the targeting pass and the at-sight scan.
            if (Blocked?.Invoke() == true)
            {
                _hovered = null;
                _hoverReticle = null;
                HoverLayer = PickLayer.None;
                // With Cursors unset the null-conditional call skips its argument too, so Cursor
                // keeps its old value; the same holds for the assignment at the end of the frame.
                Cursors?.Show(Cursor = 1);
                UpdateCombatModes();
                return;
            }
            // The world pick runs only with a visible pointer, the world camera current and mouse
            // look off; otherwise hover is cleared but the targeting pass still runs.
            var pointer = Input.MouseMode == Input.MouseModeEnum.Visible && _camera.Current && !MouseLook;
            using (Profiler.Scope("InteractionController.Pick"))
            {
                if (pointer)
                    (_hovered, _hoverReticle, HoverLayer) = Pick(_mouse);
                else
                {
                    _hovered = null;
                    _hoverReticle = null;
                    HoverLayer = PickLayer.None;
                }
            }
            var reticle = _hoverReticle?.Core;
            // A reticle survives only when HoverReticleMarks accepts its object, whichever layer
            // chose it.
            if (reticle != null && !WorldPick.HoverReticleMarks(reticle))
                _hoverReticle = null;
            // While the scan is blocked the focus is left as is: no drops, no re-pick and no
            // at-sight pause.
            if (ScanBlocked?.Invoke() != true)
                UpdateTarget((float)delta);
            UpdateCombatModes();
            Cursors?.Show(Cursor = CursorFor(_hovered));
        }
    }

    /// <summary>
    /// The world sees the focus only while it is valid; a destroyed focus is reported as null
    /// although _target still holds it.
    /// </summary>
    private void UpdateCombatModes()
    {
        _area.World.SetLeaderFocus(_target is { Valid: true } ? _target.Core : null);
        _area.World.UpdateCombatModes();
    }

    public Vector2 MousePosition => _mouse;

    public PickLayer HoverLayer { get; private set; }

    public Interactable ShownHoverReticle =>
        Blocked?.Invoke() != true ? _hoverReticle : null;

    /// <summary>
    /// A gui node counts when it is clickable; a UiControl counts only when its mouse filter stops
    /// the mouse. Any other control, or null, does not count.
    /// </summary>
    private static bool IsHudControl(Control control) =>
        control is GuiControlNode node
            ? node.Clickable
            : control is UiControl && control.MouseFilter == Control.MouseFilterEnum.Stop;

    /// <summary>
    /// Answers which hud panel lies under a screen point; Pick reads only NamePanel and ActionBox,
    /// and only while there is a focus.
    /// </summary>
    public System.Func<Vector2, PickLayer> HudPanelAt { get; set; }

    //The hud panels over a standing target first, then a hud control, then the ray and the fallback
    private (Interactable Hovered, Interactable Reticle, PickLayer Layer) Pick(Vector2 screen)
    {
        var focus = _target;
        if (focus != null)
        {
            // Over the name panel the focus is both hovered and reticled; over the action box it
            // is only reticled, with nothing hovered, so a release there focuses nothing new.
            switch (HudPanelAt?.Invoke(screen) ?? PickLayer.None)
            {
                case PickLayer.NamePanel: return (focus, focus, PickLayer.NamePanel);
                case PickLayer.ActionBox: return (null, focus, PickLayer.ActionBox);
            }
        }
        // A clickable hud control under the pointer hides the world: no hover and no reticle.
        if (IsHudControl(GetViewport().GuiGetHoveredControl()))
            return (null, null, PickLayer.None);
        // The camera position in game coordinates, used by the reticle rule and the fallback range
        // test.
        var eye = GameSpace.ToGame(_camera.GlobalPosition);
        Interactable rayPicked;
        using (Profiler.Scope("InteractionController.Pick.Ray"))
            rayPicked = RayPick(screen);
        // A ray hit is always hovered, but reticled only when HoverReticleShown allows it for this
        // eye and leader.
        if (rayPicked != null)
            return (rayPicked, WorldPick.HoverReticleShown(rayPicked.Core, eye, _player.Core) ? rayPicked : null, PickLayer.Ray);
        Interactable fallback;
        using (Profiler.Scope("InteractionController.Pick.Fallback"))
            fallback = FallbackPick(screen, eye);
        // A fallback pick of the current focus gets no reticle; any other fallback pick does.
        if (fallback != null)
            return (fallback, fallback == _target ? null : fallback, PickLayer.Fallback);
        return (null, null, PickLayer.None);
    }

    public string RayTrace => TracePick ? _rayTrace : null;

    //The nearest in-sight candidate whose look point falls within the fallback radius of the screen point
    private Interactable FallbackPick(Vector2 screen, System.Numerics.Vector3 eye)
    {
        var leader = _player.Core;
        var size = GetViewport().GetVisibleRect().Size;
        // The radius comes from the viewport size and stays squared, so it compares directly with
        // squared pixel distances without a square root.
        var radiusSquared = WorldPick.FallbackRadiusSquared(size.X, size.Y);
        var interactables = _area.Interactables;
        _fallback.Clear();
        for (int i = 0; i < interactables.Count; i++)
        {
            var candidate = interactables[i];
            // A candidate must be a target candidate, in targeting range and within the fallback
            // range of both eye and leader.
            if (!Targeting.IsCandidate(candidate.Core, leader) || !Targeting.InRange(candidate.Core, leader)
                || !WorldPick.FallbackInRange(candidate.Core.Position, eye, leader.Position))
                continue;
            // Without a look point, or with one behind the camera, the unprojected screen point
            // would be meaningless, so the candidate is skipped.
            if (candidate.LookPoint() is not { } look || _camera.IsPositionBehind(look)) continue;
            var distanceSquared = (_camera.UnprojectPosition(look) - screen).LengthSquared();
            if (distanceSquared <= radiusSquared)
                _fallback.Add(new WorldPick.FallbackEntry(i, distanceSquared));
        }
        if (_fallback.Count == 0) return null;
        // After sorting, sight lines are tested one entry at a time, stopping at the first in
        // sight, so only as many sight tests run as needed; none in sight gives null.
        WorldPick.SortFallback(_fallback);
        foreach (var entry in _fallback)
            if (InSight(interactables[entry.Index]))
                return interactables[entry.Index];
        return null;
    }

    /// <summary>
    /// Drops come first, in order: an unselectable focus, a script jump of the leader, then
    /// keyboard movement. The targeting pass then keeps the focus, re-picks one or clears it, and
    /// the at-sight scan runs on every call.
    /// </summary>
    private void UpdateTarget(float delta)
    {
        var world = _area.World;
        var combat = world.InCombatMode;
        if (_target != null && !_target.Selectable)
            DropFocus();
        // The jump check is evaluated before the focus test, so its state is updated every frame
        // even with no focus.
        if (_jumpDrop.Update(_player.Core) && _target != null)
        {
            if (TracePick) ConsoleLog.Print($"target: dropped {_target.Tag} after a script jump of the leader");
            DropFocus();
        }
        // While paused the && stops before Update, so keyboard movement is not counted during a
        // pause.
        if (!world.IsPaused && _keyboardDrop.Update(world.InCombatMode, world.AutoPauseDeferredFor > 0f,
                _target != null, _player.ControllerSpeed, delta))
        {
            if (_player.TraceDrive) ConsoleLog.Print($"target: dropped {_target?.Tag} after {0.5f} s of keyboard movement");
            DropFocus();
        }
        // Stored before the pass because the cached sight-grace delegate reads it; the ??= lines
        // build each delegate only on the first call.
        _passDelta = delta;
        _passSightGrace ??= focus => SightGrace(focus, _passDelta);
        _passHostile ??= IsLivingHostile;
        _passInSight ??= InSight;
        var pass = Targeting.Pass<Interactable>(world, _target, _area.Interactables, i => i.Core, _player.Core,
            combat, _passHostile, _passInSight, _passSightGrace);
        switch (pass.Outcome)
        {
            case TargetPassOutcome.Repick:
                // The reason text is used only for the trace line in SetFocus.
                SetFocus(pass.Focus, combat && pass.HostileCandidate ? "combat re-pick" : "re-pick");
                break;
            // Any other outcome keeps the current focus untouched.
            case TargetPassOutcome.Clear:
                if (TracePick) ConsoleLog.Print($"target: dropped {_target.Tag} (not kept, held or re-picked)");
                DropFocus();
                break;
        }
        UpdateSightings(delta);
    }

    /// <summary>
    /// The at-sight pause: the living hostiles and the hostile mines the player knows of, nearest
    /// the leader's facing first, are scanned, and the first one that comes into view pauses.
    /// </summary>
    private void UpdateSightings(float delta)
    {
        var world = _area.World;
        var leader = _player.Core;
        _sightings.Owner = this;
        _sightings.Entries.Clear();
        var interactables = _area.Interactables;
        for (int i = 0; i < interactables.Count; i++)
        {
            var candidate = interactables[i];
            // A trap counts only while it is shown and hostile to the player; any other object
            // counts when it is a living hostile, and everything else is skipped.
            var kind = candidate.Core is TriggerObject { IsTrap: true, TrapShown: true, TrapHostileToPlayer: true }
                ? SightingKind.Mine
                : IsLivingHostile(candidate) ? SightingKind.Creature : SightingKind.None;
            if (kind == SightingKind.None) continue;
            // Bearing to the candidate minus the leader's facing; IEEERemainder folds it into
            // -π..π. Example: bearing 5.934 rad, facing 0.175 rad gives 5.759, folded to -0.524,
            // stored as 0.524.
            float turn = GameGeometry.FacingOf(candidate.Position - leader.Position) - leader.Facing;
            _sightings.Entries.Add((MathF.Abs(MathF.IEEERemainder(turn, 2f * MathF.PI)), i, candidate, kind));
        }
        // Ascending, so index 0 is the candidate nearest the leader's facing.
        _sightings.Entries.Sort((a, b) => a.Angle.CompareTo(b.Angle));
        // The result is an index into the sorted entries, negative when nothing pauses; the
        // entry's kind picks the mine or enemy pause trigger.
        int pause = world.Sighting.Update(_sightings, world.IsPaused, world.ConversationsBegun, delta,
            world.AutoPauseDeferredFor > 0f);
        if (pause >= 0)
            world.TriggerAutoPause(_sightings.KindAt(pause) == SightingKind.Mine
                ? AutoPauseTrigger.MineSighted : AutoPauseTrigger.EnemySighted);
    }

    /// <summary>
    /// The full drop: unlike the silent clears in _Process and OnKeyboardOverride, it also tells
    /// the world the leader has no target.
    /// </summary>
    private void DropFocus()
    {
        _target = null;
        _outOfSight = 0f;
        _area.World.LeaderTargetNotified(null);
    }

    //A focus out of sight is kept for a one second grace
    private bool SightGrace(Interactable focus, float delta)
    {
        // True keeps the focus. Example with 0.4 s frames out of sight: 0.4 and 0.8 keep it, 1.2
        // lets it go; one frame in sight starts the count again.
        if (InSight(focus))
        {
            _outOfSight = 0f;
            return true;
        }
        // Adds and compares in one step; the bound is strict, so exactly one second out of sight
        // already fails.
        return (_outOfSight += delta) < 1f;
    }

    private bool IsLivingHostile(Interactable i) =>
        Targeting.IsHostileTarget(_area.World, i.Core, _player.Core);

    public void CycleTarget(bool next)
    {
        // Candidates come ordered by angle around the leader; the combat filter below applies only
        // when at least one living hostile is in sight.
        var candidates = Targeting.ByAngle<Interactable>(_area.Interactables, i => i.Core, _player.Core);
        //In combat the cycle keeps to the living hostiles when any is in sight
        if (_area.World.InCombatMode && candidates.Any(i => IsLivingHostile(i) && InSight(i)))
            candidates = candidates.Where(IsLivingHostile).ToList();
        // Cycle may return null; the focus is then cleared and the world told so, and no camera
        // lock is taken.
        _target = Targeting.Cycle<Interactable>(candidates, _target, next, InSight);
        _outOfSight = 0f;
        _area.World.LeaderTargetNotified(_target?.Core);
        if (_target is { } target)
            LockCamera(target);
        // In combat every cycle press triggers the new-target pause, even when the cycle found
        // nothing.
        if (_area.World.InCombatMode)
            _area.World.TriggerAutoPause(AutoPauseTrigger.NewTargetSelected);
    }

    private void LockCamera(Interactable target)
    {
        // The lock follows the target through a closure that returns null once the target is no
        // longer valid.
        if (_camera is OrbitCamera orbit)
            orbit.LockOn(() => target.Valid ? target.Position : default(System.Numerics.Vector3?));
    }

    /// <summary>
    /// A diagnostic list of the candidates by angle, each marked seen or hidden, with flags for a
    /// missing look point or missing pick parts.
    /// </summary>
    public string DescribeCandidates() =>
        string.Join(", ", Targeting.ByAngle<Interactable>(_area.Interactables, i => i.Core, _player.Core)
            .Select(i => $"{i.Tag}({i.Name}) {(InSight(i) ? "seen" : "hidden")}" +
                         $"{(i.LookPoint() == null ? " no-model" : "")}" +
                         $"{(i.Pick?.Parts is { Count: > 0 } ? "" : " no-pick")}"));

    //The sight line from 1.5 m above the leader's feet to the target's sight point
    private bool InSight(Interactable target) =>
        SightLine.TargetingClear(_area, _player.Position + new System.Numerics.Vector3(0f, 0f, 1.5f),
            Targeting.SightPoint(target.Core), target.Core, _player.Core);

    public string WhyNotKept(Interactable target)
    {
        // The candidate rule answers first; only a target that passes it gets the sight-line test,
        // with the same 1.5 m eye height as InSight.
        var reason = Targeting.WhyNotCandidate(target.Core, _player.Core);
        if (reason == null && !SightLine.TargetingClear(_area, _player.Core.Position + new System.Numerics.Vector3(0f, 0f, 1.5f),
                Targeting.SightPoint(target.Core), target.Core, _player.Core))
            return "out of the leader's line of sight (dropped after the 1 s grace)";
        return reason;
    }

    /// <summary>
    /// Nothing hovered gives cursor 1. The focused object's cursor depends on its action; any other
    /// object's only on whether it is a target candidate. Doors are flagged in both cases.
    /// </summary>
    private int CursorFor(Interactable hovered)
    {
        if (hovered == null) return 1;
        var focused = hovered == Focused;
        return TargetPresentation.Cursor(focused, !focused && IsTargetCandidate(hovered),
            focused ? hovered.Action : InteractionAction.None, hovered.Door != null);
    }

    private bool IsTargetCandidate(Interactable i)
    {
        var leader = _player.Core;
        return Targeting.IsCandidate(i.Core, leader) && Targeting.InRange(i.Core, leader);
    }

    private bool MouseLook => _camera is OrbitCamera orbit && orbit.MouseLook;

    /// <summary>
    /// Forgets the pending press, so the release that follows it is swallowed instead of picking.
    /// </summary>
    public void FlushPress()
    {
        _pressedInPlay = false;
    }

    public override void _Input(InputEvent @event)
    {
        // Every mouse event updates the pointer position, even while blocked.
        if (@event is InputEventMouse mouse)
            _mouse = mouse.Position;
        //Mouse look swallows the primary button unless a hud control other than the gui's own is under it
        var swallow = @event is InputEventMouseButton button && button.ButtonIndex == MouseButtons.Primary
            && _camera.Current && Blocked?.Invoke() != true && MouseLook;
        if (swallow)
        {
            var hovered = GetViewport().GuiGetHoveredControl();
            // The click stays swallowed only when nothing, or the gui's own node, is under the
            // pointer; any other control receives it.
            swallow = hovered == null || hovered is GuiControlNode;
        }
        if (swallow)
            GetViewport().SetInputAsHandled();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Nothing here runs while another camera is current or input is blocked, so those events
        // stay unhandled for other nodes.
        if (!_camera.Current || Blocked?.Invoke() == true) return;
        if (@event is InputEventMouseButton click && click.ButtonIndex == MouseButtons.Primary
            && Input.MouseMode == Input.MouseModeEnum.Visible)
        {
            if (click.Pressed)
            {
                // The press only records the focus and the pressed flag; picking and acting wait
                // for the release.
                _targetAtPress = _target;
                _pressedInPlay = true;
            }
            else
            {
                //A release whose press didn't land in play is swallowed
                if (!_pressedInPlay)
                {
                    GetViewport().SetInputAsHandled();
                    return;
                }
                _pressedInPlay = false;
            }
            // A press or release over a clickable hud control is left unhandled for the hud; on a
            // release the pressed flag has already been cleared above.
            if (IsHudControl(GetViewport().GuiGetHoveredControl())) return;
            if (!click.Pressed)
            {
                // Set before Pick, so a pick answered before the ray is cast still reports a value
                // when tracing.
                _rayTrace = "not cast";
                var picked = Pick(click.Position);
                if (TracePick)
                {
                    var size = GetViewport().GetVisibleRect().Size;
                    ConsoleLog.Print($"pick: click at {click.Position}: {picked.Layer} {picked.Hovered?.Tag ?? "none"}; ray {_rayTrace}; " +
                        $"r {MathF.Sqrt(WorldPick.FallbackRadiusSquared(size.X, size.Y)):0} px, candidates " +
                        string.Join(", ", _area.Interactables
                            .Where(i => Targeting.IsCandidate(i.Core, _player.Core) && i.LookPoint() is { } look
                                        && !_camera.IsPositionBehind(look))
                            .Select(i => $"{i.Tag} at {_camera.UnprojectPosition(i.LookPoint().Value).Round()} " +
                                         $"d {(_camera.UnprojectPosition(i.LookPoint().Value) - click.Position).Length():0} " +
                                         $"{(InSight(i) ? "seen" : "hidden")}")));
                }
                // Release decides, from what the click hovered, the current focus and the focus at
                // press time, whether to act on a target or only focus one.
                var result = MouseControls.Release<Interactable>(picked.Hovered, _target, _targetAtPress);
                if (result.Act && result.Target is { } acted)
                {
                    // A held activation consumes the click with no sound and no order.
                    if (ActivationHeld)
                    {
                        GetViewport().SetInputAsHandled();
                        return;
                    }
                    GuiControlNode.PlaySound(GuiSoundAct);
                    Order(acted);
                }
                else if (result.Target is { } clicked && clicked != _target)
                    Focus(clicked);
            }
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only fresh key presses count, not repeats; each handler returning false lets the key
        // fall through to the next check and stay unhandled.
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            if (_keys.Is(key, "SelectPrev", InputContexts.PC) || _keys.Is(key, "SelectNext", InputContexts.PC))
            {
                CycleTarget(_keys.Is(key, "SelectNext", InputContexts.PC));
                GetViewport().SetInputAsHandled();
                return;
            }
            // Holding Ctrl with the default action unlocks a focused door before the order is
            // given.
            if (_keys.Is(key, "DefaultAction", InputContexts.PC) && DefaultActionKey(key.CtrlPressed))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            if (_keys.Is(key, "CancleCombat", InputContexts.PC) && CancelCombatKey())
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            if (_keys.Is(key, "ClearOneAction", InputContexts.PC) && ClearOneKey())
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            if (_keys.Is(key, "Flourish", InputContexts.PC) && FlourishKey())
                GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Whether the world view currently takes input: the world camera is current and Blocked does
    /// not say true.
    /// </summary>
    public bool TakesInput => _camera.Current && Blocked?.Invoke() != true;

    /// <summary>
    /// Returns whether the key was consumed: false with no selectable focus, true without ordering
    /// while activation is held, otherwise true after ordering the focus.
    /// </summary>
    public bool DefaultActionKey(bool forceUnlock = false)
    {
        var focus = Focused;
        if (focus == null || !focus.Selectable) return false;
        if (ActivationHeld) return true;
        // The door's Locked flag is written directly, before Order picks the door's action.
        if (forceUnlock && focus.Door is { } door)
            door.Core.Locked = false;
        Order(focus);
        return true;
    }

    public bool CancelCombatKey()
    {
        // Consumed only in combat mode with a leader present; otherwise the key falls through.
        if (!_area.World.InCombatMode || _area.World.Leader is not { } leader) return false;
        _area.World.Disengage(leader);
        return true;
    }

    public bool FlourishKey() =>
        _area.World.Leader is { } leader && _area.World.Flourish(leader, leader.Moving);

    public bool ClearOneKey() =>
        _area.World.Leader is { } leader && _area.World.ClearOneAction(leader);

    public void ClearFocus()
    {
        DropFocus();
    }

    /// <summary>
    /// A click focus: unlike SetFocus it does not notify the world and sets the focus even when
    /// unchanged. A target the leader can't focus leaves everything as it was.
    /// </summary>
    public void Focus(Interactable target)
    {
        if (!Targeting.CanFocus(target.Core, _player.Core)) return;
        _target = target;
        _outOfSight = 0f;
        var world = _area.World;
        if (world is { Trace: true }) world.Log($"[trace] focus: {target.Core} (click) at {world.Time:0.00}");
    }

    //Walks the player to reach of the interactable and performs its command there; within reach it
    //performs at once, or queues the command while paused
    public void Order(Interactable target, System.Action<Interactable> perform = null)
    {
        // Cleared first, so an earlier queued order is dropped even when this call returns without
        // acting.
        _pending = null;
        if (target.Action == InteractionAction.None) return;
        if (!Targeting.CanFocus(target.Core, _player.Core)) return;
        var door = target.Core as DoorObject;
        // Only a default order on a closed, still door arms the door window; an explicit perform
        // skips it.
        if (perform == null && door is { OpenState: 0, Moving: false })
            _area.World.ArmAutoPauseDoorWindow();
        if (target.Core is TriggerObject { IsTrap: true } && perform == null)
        {
            // A trap's default order recovers when its action is RecoverMine and disarms
            // otherwise, with no walk planned here.
            OrderMine(target, target.Action == InteractionAction.RecoverMine);
            return;
        }
        if (target.Action == InteractionAction.Attack && perform == null)
        {
            // An attack order gives up silently when the world offers no hostile actions.
            if (!TargetBoxes.OffersHostileActions(_area.World)) return;
            OrderAttack(target);
            return;
        }
        if (target.Action == InteractionAction.Talk && perform == null
            && target.Core is CreatureObject talker)
        {
            _player.CancelPath();
            _area.World.TalkTo(talker);
            return;
        }
        if (target.Action == InteractionAction.Locked && perform == null)
        {
            // When the tutorial shows, the bash waits until it closes and checks the target is
            // still valid, since it may be destroyed meanwhile.
            if (_area.World.ShowTutorial(33))
            {
                AfterTutorial(33, () =>
                {
                    if (target.Valid) OrderBash(target);
                });
                return;
            }
            OrderBash(target);
            return;
        }
        // A default Open or Use on a placeable goes straight to the world's use order, without
        // walking here.
        var placeable = perform == null ? target.Core as PlaceableObject : null;
        if (placeable != null
            && (target.Action == InteractionAction.Open || target.Action == InteractionAction.Use))
        {
            _player.CancelPath();
            _area.World.OrderUseObject(_player.Core, placeable);
            return;
        }
        //With no explicit press (left-click, menu row), going and performing are one order
        perform ??= Perform;
        // Inside reach nothing is planned: the command runs now, or waits in _pending while
        // paused.
        if (WithinReach(target))
        {
            //While paused no command runs, so the approach stays a pending order that fires on resume
            if (_area.World.IsPaused) _pending = (target, perform);
            else perform(target);
            return;
        }
        // A null path means no approach point could be reached, and the player is told so.
        var path = BestPathTo(target, out var slowStart);
        if (path == null) { _message($"Can't reach {target.Name}."); return; }
        TraceRoute(path);
        PathWalker.DropForSlowStart(_area.World, _player.Core, slowStart);
        // Arrival performs the command. On an abort the command still runs if the player stands
        // within reach plus 1 m of slack; otherwise a failure that was not an abort shows the
        // message. Doors and placeables also hand over a reach test.
        _player.FollowPath(path, () => perform(target),
            aborted =>
            {
                if (WithinReach(target, 1f)) perform(target);
                else if (!aborted) _message($"Can't reach {target.Name}.");
            },
            target.Core,
            target.Core is DoorObject or PlaceableObject ? () => WithinReach(target) : null);
    }

    //An explicit mine command: recover, or disarm
    public void OrderMine(Interactable target, bool recover)
    {
        // Focuses the mine and stops any walk, then asks the world to use demolitions on it, the
        // recover flag choosing the mode value passed.
        Focus(target);
        _pending = null;
        _player.CancelPath();
        if (target.Valid) _area.World.UseDemolitions(_player.Core, target.Core, recover ? 101 : 0);
    }

    //An explicit security command, from a menu
    public void OrderSecurity(Interactable target)
    {
        // These explicit orders plan no path here: they focus, cancel the current walk and hand
        // the command to the world; a door arms the door window first.
        Focus(target);
        _pending = null;
        _player.CancelPath();
        if (target.Valid && target.Core is DoorObject) _area.World.ArmAutoPauseDoorWindow();
        if (target.Valid) _area.World.UseSecurity(target.Core, _player.Core);
    }

    public void OrderSecurityTool(Interactable target, ItemObject tool)
    {
        Focus(target);
        _pending = null;
        _player.CancelPath();
        if (target.Valid) _area.World.UseSecurity(target.Core, _player.Core, tool);
    }

    //An explicit bash command, from a menu
    public void OrderBash(Interactable target)
    {
        // Bashing a door also clears the leader's combat targets before the attack order is given.
        Focus(target);
        _pending = null;
        _player.CancelPath();
        if (!target.Valid) return;
        if (target.Core is DoorObject) { _area.World.ArmAutoPauseDoorWindow(); _area.World.ClearCombatTargets(_player.Core); }
        _area.World.OrderAttack(_player.Core, target.Core);
    }

    //Shows a tutorial window and runs the continuation once it closes; without a handler the
    //continuation runs at once
    public System.Action<int, System.Action> WhenTutorialClosed { get; set; }

    /// <summary>
    /// Runs the continuation through the handler when one is set, otherwise at once.
    /// </summary>
    private void AfterTutorial(int row, System.Action then)
    {
        if (WhenTutorialClosed is { } gate) gate(row, then); else then();
    }

    /// <summary>
    /// A feat press (feat 0 or more) is sent straight away, after tutorial 0 if it shows. Without a
    /// feat the world's hud gate decides: send now, re-run this method after tutorial 34, or do
    /// nothing.
    /// </summary>
    public void OrderAttack(Interactable target, int feat = -1)
    {
        var world = _area.World;
        //An explicit feat press fires now, after the tutorial if one shows
        if (feat >= 0)
        {
            if (world.ShowTutorial(0)) AfterTutorial(0, () => SendAttack(target, feat));
            else SendAttack(target, feat);
            return;
        }
        switch (world.TryHudAttack(_player.Core))
        {
            case HudAttackGate.Send: SendAttack(target, -1); break;
            // The re-run goes through the gate again, so a later gate can still refuse.
            case HudAttackGate.AfterTutorial: AfterTutorial(34, () => { if (target.Valid) OrderAttack(target); }); break;
        }
    }

    private void SendAttack(Interactable target, int feat)
    {
        // A target destroyed while a tutorial was open is ignored here.
        if (!target.Valid) return;
        Focus(target);
        _pending = null;
        _player.CancelPath();
        // A mod feat dispatch that handles the feat replaces the normal attack and skips entering
        // combat mode.
        if (feat >= 0 && ModTargetFeats.Dispatch(_area.World, _player.Core, target.Core, feat, ModTargetFeats.FromTargetBox)) return;
        _area.World.OrderAttack(_player.Core, target.Core,
            new ScheduledAttack(target.Core, Feat: feat));
        _area.World.EnterCombatMode(_player.Core);
    }

    /// <summary>
    /// Item use and force powers plan no path here: they focus the target, cancel the walk and pass
    /// everything to the world.
    /// </summary>
    public void OrderUseItem(Interactable target, ItemObject item, int propertyIndex)
    {
        Focus(target);
        _pending = null;
        _player.CancelPath();
        _area.World.OrderItemUse(_player.Core, item, propertyIndex, target.Core);
    }

    public void OrderForcePower(Interactable target, int spell,
        System.Action<int, System.Action> tutorial, ItemObject item = null, bool combatMode = true)
    {
        Focus(target);
        _pending = null;
        _player.CancelPath();
        _area.World.OrderForcePower(_player.Core, spell, target.Core, combatMode, tutorial, item);
    }

    //Move order to a ground point; nothing is pending after it
    public bool MoveTo(System.Numerics.Vector3 point)
    {
        _pending = null;
        // Plans with no target object and zero confirm distance; the slow-start flag is the only
        // output used.
        var path = PathWalker.Plan(_area.World, _area.Walkmesh, _player.Core, _player.Position, point,
            null, null, 0f, out _, out var slowStart);
        if (path == null) return false;
        TraceRoute(path);
        PathWalker.DropForSlowStart(_area.World, _player.Core, slowStart);
        // No arrival or abort callbacks, so nothing runs when the walk ends.
        _player.FollowPath(path, null, null, null, null);
        return true;
    }

    /// <summary>
    /// Faces the target, then acts by kind and action. A door opens only when closed and still and
    /// closes only when open and still; any other pairing does nothing beyond facing.
    /// </summary>
    private void Perform(Interactable target)
    {
        if (!target.Valid) return;
        _player.Face(target.Position);
        var world = _area.World;
        var player = _player.Core;
        switch (target.Kind)
        {
            case InteractableKind.Door when target.Action == InteractionAction.Locked:
                world.OpenLockedDoor((DoorObject)target.Core, player);
                break;
            case InteractableKind.Door when target.Action == InteractionAction.Open
                                            && target.Core is DoorObject d && !d.IsOpen && !d.Moving:
                //Which side the player stands on decides the way the door opens
                world.OpenDoor(d, player, target.Door.OpenSideFor(player.Position));
                break;
            case InteractableKind.Door when target.Action == InteractionAction.Close
                                            && target.Core is DoorObject c && c.IsOpen && !c.Moving:
                world.CloseDoor(c, player);
                break;
            case InteractableKind.Placeable when target.Action == InteractionAction.Open && target.Core is PlaceableObject p:
                world.OpenContainer(p, player, ActionQueue.NewGroup);
                break;
            case InteractableKind.Placeable when target.Action == InteractionAction.Close && target.Core is PlaceableObject p:
                world.CloseContainer(p, player, false);
                break;
            case InteractableKind.Placeable when target.Action == InteractionAction.Use
                                                 && target.Core is PlaceableObject p:
                world.UsePlaceable(p, player); break;
            case InteractableKind.Creature when target.Action == InteractionAction.Talk
                                                && target.Core is CreatureObject speaker:
                world.TalkTo(speaker); break;
        }
    }

    /// <summary>
    /// Doors and placeables defer to the world's range test with the slack. Others use planar
    /// distance: within approach distance plus 0.3 m plus slack. Example: radius 0.5 and player
    /// radius 0.4 give approach 1.2, so reach is 1.5 m, or 2.5 m with slack 1.
    /// </summary>
    private bool WithinReach(Interactable target, float slack = 0f)
    {
        //Doors and placeables: the object's own range test owns the question
        if (target.Core is DoorObject or PlaceableObject)
            return _area.World.InRangeOfObject(_player.Core, target.Core, slack);
        return PlanarDistance(target.Position, _player.Position) <= ApproachDistance(target) + 0.3f + slack;
    }

    //The range an approach of this target must settle within: the interaction radius for an object,
    //the combat approach range for a creature
    private float ApproachDistance(Interactable target)
    {
        // Anything that is not a creature uses both radii plus 0.3 m, so a bigger object or player
        // stops farther out.
        if (target.Core is not CreatureObject creature)
            return target.Radius + _player.Radius + 0.3f;
        return CombatRules.CreatureApproachRange(_player.Core, creature);
    }

    private void TraceRoute(System.Collections.Generic.List<System.Numerics.Vector3> path)
    {
        // Printed only while driving is traced; the path's points are listed in order, with a note
        // when the old planner is in use.
        if (_player.TraceDrive)
            ConsoleLog.Print($"route: from ({_player.Position.X:0.00}, {_player.Position.Y:0.00}) {path.Count} points: " +
                $"{string.Join(" ", path.Select(p => $"({p.X:0.00}, {p.Y:0.00})"))}{(PathWalker.UseOldPlanner ? " (old planner)" : "")}");
    }

    //Doors and placeables walk to their approach point; anything else takes the shortest path among
    //the approach points around it, preferring a path that doesn't start slow
    private System.Collections.Generic.List<System.Numerics.Vector3> BestPathTo(Interactable target, out bool slowStart)
    {
        // Doors and placeables walk to the world's approach point, dropped onto the floor when one
        // is found there, with the world's confirm distance.
        if (target.Core is DoorObject or PlaceableObject)
        {
            var (spot, confirmDist) = _area.World.ApproachPoint(_player.Core, target.Core, false);
            if (_area.Walkmesh.TryFindFloor(new System.Numerics.Vector2(spot.X, spot.Y), spot.Z, out float spotZ)) spot.Z = spotZ;
            return PathWalker.Plan(_area.World, _area.Walkmesh, _player.Core, _player.Position, spot,
                target.Core, null, confirmDist, out _, out slowStart);
        }
        // Each approach point without floor or path is skipped. The shortest fast path and the
        // shortest slow path are kept apart, and any fast path wins over every slow one, whatever
        // their lengths.
        var candidates = ApproachPoints(target);
        System.Collections.Generic.List<System.Numerics.Vector3> best = null, bestSlow = null;
        float bestLength = float.MaxValue, bestSlowLength = float.MaxValue;
        bool bestSlowSpot = false, bestSlowSlowSpot = false;
        foreach (var candidate in candidates)
        {
            if (!_area.Walkmesh.TryFindFloor(new System.Numerics.Vector2(candidate.X, candidate.Y), candidate.Z, out var floor)) continue;
            var spot = candidate;
            spot.Z = floor;
            var path = PathWalker.Plan(_area.World, _area.Walkmesh, _player.Core, _player.Position, spot, target.Core,
                null, 0f, out var wasSlow, out var wasSlowSpot);
            if (path == null) continue;
            var length = PathLength(path);
            if ((wasSlow ? length < bestSlowLength : length < bestLength))
            {
                if (wasSlow) { (bestSlow, bestSlowLength, bestSlowSlowSpot) = (path, length, wasSlowSpot); }
                else { (best, bestLength, bestSlowSpot) = (path, length, wasSlowSpot); }
            }
        }
        // The slow-start flag comes from the same plan as the path returned; with no path at all
        // it is false.
        slowStart = best != null ? bestSlowSpot : bestSlowSlowSpot;
        return best ?? bestSlow;
    }

    //Eight points around the target at the approach distance: first the one toward the leader, then
    //offsets to each side of it in turn and finally the opposite side
    private System.Collections.Generic.IEnumerable<System.Numerics.Vector3> ApproachPoints(Interactable target)
    {
        // Offsets are in radians: 0.6, 1.3 and 2.2 rad fan out to each side of the leader-facing
        // point, and π is directly behind the target. A leader standing on the target gives base
        // angle 0.
        var distance = ApproachDistance(target);
        var toLeader = new System.Numerics.Vector2(
            _player.Position.X - target.Position.X, _player.Position.Y - target.Position.Y);
        var baseAngle = toLeader.LengthSquared() > 1e-6f ? MathF.Atan2(toLeader.Y, toLeader.X) : 0f;
        foreach (var offset in new[] { 0f, 0.6f, -0.6f, 1.3f, -1.3f, 2.2f, -2.2f, MathF.PI })
        {
            var angle = baseAngle + offset;
            yield return target.Position + new System.Numerics.Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f) * distance;
        }
    }

    //Planar - floors differ in height
    private static float PlanarDistance(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
    {
        // Height is left out: two points 3 m apart on the plane but on floors 2 m apart measure 3.
        return System.Numerics.Vector2.Distance(new System.Numerics.Vector2(a.X, a.Y), new System.Numerics.Vector2(b.X, b.Y));
    }

    /// <summary>
    /// Measured from the player's position through every point, so the first leg counts too; an
    /// empty path measures 0.
    /// </summary>
    private float PathLength(System.Collections.Generic.List<System.Numerics.Vector3> path)
    {
        var total = 0f;
        var previous = _player.Position;
        foreach (var point in path) { total += System.Numerics.Vector3.Distance(previous, point); previous = point; }
        return total;
    }

    //The world pick under a screen point: the ray first, then the fallback
    public (Interactable Hovered, PickLayer Layer) WorldPickAt(Vector2 screen)
    {
        if (RayPick(screen) is { } rayPicked) return (rayPicked, PickLayer.Ray);
        var eye = GameSpace.ToGame(_camera.GlobalPosition);
        return FallbackPick(screen, eye) is { } picked ? (picked, PickLayer.Fallback) : (null, PickLayer.None);
    }

    //One sphere around a target's pose: the creature sphere for a creature, the union of the posed
    //parts' spheres for a piece, else the look point with half a metre; null when nothing of it is live.
    private static (Vector3? Centre, float Radius) ScreenSphere(Interactable target)
    {
        // A creature uses its first part's geometry; other pieces merge only parts whose root is
        // still valid and in the tree.
        var parts = target.Pick?.Parts;
        if (parts is { Count: > 0 })
        {
            if (target.Core is CreatureObject body)
            {
                var (meshCentre, meshRadius) = CreatureSphere(body, parts[0].Geometry);
                return (GameSpace.ToGodot(meshCentre), meshRadius);
            }
            Aabb? bounds = null;
            for (int i = 0; i < parts.Count; i++)
                if (GodotObject.IsInstanceValid(parts[i].Root) && parts[i].Root.IsInsideTree())
                {
                    var (c, r) = parts[i].PoseSphere();
                    // Each part's sphere becomes a cube of edge 2r, and the cubes merge into one
                    // box.
                    var box = new Aabb(c - new Vector3(r, r, r), new Vector3(2f * r, 2f * r, 2f * r));
                    bounds = bounds == null ? box : bounds.Value.Merge(box);
                }
            if (bounds is { } merged)
                return (merged.GetCenter(), merged.Size.Length() / 2f / MathF.Sqrt(3f));
        }
        return (target.LookPoint(), 0.5f);
    }

    //The screen points over a target where the pick answers with it: the look point, then a grid
    //across its on-screen sphere nearest the centre first. Ray answers come first, then up to four
    //fallback ones. Returns null when there are any; otherwise why there are none.
    public string PointerPoints(Interactable target,
        System.Collections.Generic.List<(Vector2 Screen, PickLayer Layer)> points)
    {
        // Cleared first, so the caller's list reflects only this call.
        points.Clear();
        if (!target.Valid) return "destroyed";
        if (!target.Selectable) return "not selectable (not perceived, or no action)";
        if (target.Core == _player.Core)
            return "the controlled creature (the pick never takes it)";
        if (!Targeting.CanFocus(target.Core, _player.Core))
            return "not pickable by the leader";
        if (!_camera.Current)
            return "the world camera isn't current";
        if (Input.MouseMode != Input.MouseModeEnum.Visible)
            return $"out of the pointer's reach: the pointer is {Input.MouseMode} (hidden in Pad mode), so the world pick is off";
        if (MouseLook)
            return "out of the pointer's reach: mouse look is on, so the world pick is off";
        var size = GetViewport().GetVisibleRect().Size;
        var (centre, radius) = ScreenSphere(target);
        if (centre is not { } anchor || _camera.IsPositionBehind(anchor)) return "off screen (behind the camera)";
        var at = _camera.UnprojectPosition(anchor);
        // The on-screen radius is the pixel distance between the anchor and the anchor moved by
        // the world radius along the camera's right axis, with at least 2 px.
        var across = _camera.UnprojectPosition(anchor + _camera.GlobalTransform.Basis.X * radius);
        var halfWidth = MathF.Max(2f, (across - at).Length());
        // The viewport inset by one pixel on each side; points on its very edge are not probed.
        var viewport = new Rect2(1f, 1f, size.X - 2f, size.Y - 2f);
        if (!viewport.Intersects(new Rect2(at - new Vector2(halfWidth, halfWidth),
                new Vector2(2f * halfWidth, 2f * halfWidth)), false))
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"off screen (at {at.X:0},{at.Y:0}, radius {halfWidth:0} px)");
        var candidates = new System.Collections.Generic.List<Vector2>();
        // The look point is probed first, ahead of the grid.
        if (target.LookPoint() is { } look && !_camera.IsPositionBehind(look))
            candidates.Add(_camera.UnprojectPosition(look));
        // Grid steps split the radius into six. Example: a 30 px radius steps 5 px, and only
        // offsets within the disc are kept.
        var screenStep = halfWidth / PointerGridSteps;
        var edge = new System.Collections.Generic.List<(float Key, Vector2 At)>();
        for (var y = -PointerGridSteps; y <= PointerGridSteps; y++)
            for (var x = -PointerGridSteps; x <= PointerGridSteps; x++)
            {
                var offset = new Vector2(x * screenStep, y * screenStep);
                if (offset.LengthSquared() <= halfWidth * halfWidth)
                    edge.Add((offset.LengthSquared(), at + offset));
            }
        // Sorted by distance from the centre, so probes move outward.
        edge.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (var (_, point) in edge)
            candidates.Add(point);
        var fallback = new System.Collections.Generic.List<Vector2>();
        var seen = 0;
        var others = new System.Collections.Generic.Dictionary<string, int>();
        // Each point inside the viewport is probed with the world pick. Ray answers for the target
        // are kept up to 12, fallback ones up to 4; any other answer is tallied by tag, then name,
        // or "nothing".
        foreach (var point in candidates)
        {
            if (viewport.HasPoint(point))
            {
                seen++;
                var (hovered, layer) = WorldPickAt(point);
                if (hovered == target)
                    switch (layer)
                    {
                        case PickLayer.Ray when points.Count < PointerRayPoints: points.Add((point.Round(), layer)); break;
                        case PickLayer.Fallback when fallback.Count < PointerFallbackPoints: fallback.Add(point.Round()); break;
                    }
                else
                {
                    var name = hovered == null ? "nothing" : hovered.Tag.Length > 0 ? hovered.Tag : hovered.Name;
                    others[name] = others.GetValueOrDefault(name) + 1;
                }
            }
        }
        // Fallback points go after all ray points, so ray answers lead the list.
        foreach (var point in fallback)
            points.Add((point, PickLayer.Fallback));
        if (points.Count > 0) return null;
        // With no point found, the message tells apart nothing probed on screen from points that
        // answered with other objects, most frequent first.
        return seen == 0 ? "off screen"
            : $"not under the pointer at any of {seen} points across it (the pick gave " +
              $"{string.Join(", ", others.OrderByDescending(o => o.Value).Select(o => $"{o.Key} x{o.Value}"))})";
    }

    private static string RayNode(PickPart part)
    {
        // Without a recorded hit the node name is reported as "?".
        var hit = part.LastHit;
        return hit == null ? "?" : part.Model.NodeList[hit.NodeIndex].Name;
    }

    private Interactable RayPick(Vector2 screen)
    {
        // The ray runs from 0.1 to 10000 units in front of the camera, in Godot space.
        var origin = _camera.ProjectRayOrigin(screen);
        var direction = _camera.ProjectRayNormal(screen);
        var near = origin + direction * 0.1f;
        var farPoint = origin + direction * 10000f;
        var leader = _player.Core;
        var bodies = _area.PickBodies;
        //The ray's geometry in game units, cast once for every body below
        var nearUnits = GameSpace.ToGame(near);
        var farUnits = GameSpace.ToGame(farPoint);
        var directionUnits = GameSpace.ToGame(direction);
        //Coarse pass first: only bodies whose pose spheres the segment touches go on to the fine pass
        _rayCandidates.Clear();
        float pickingSight = 0f; //the farthest candidate's far side, as an along-ray distance
        for (int i = 0; i < bodies.Count; i++)
        {
            PickBody body = bodies[i];
            // Faded bodies, bodies the leader can't focus and ray-transparent bodies never become
            // candidates; bodies with no core skip the focus test.
            if (body.FadedOut) continue;
            GameObject what = body.Core;
            if (what != null && !Targeting.CanFocus(what, leader)) continue;
            if (body.RayTransparent) continue;
            System.Collections.Generic.IReadOnlyList<PickPart> bodyParts = body.Parts;
            if (bodyParts.Count == 0) continue;
            if (what is CreatureObject pawn)
            {
                // A creature is tested with one sphere from its first part's geometry instead of
                // part by part.
                var (bodyCenter, measure) = CreatureSphere(pawn, bodyParts[0].Geometry);
                //A creature playing a cutscene clip is always a candidate and keeps the ray at full length
                if (pawn.PlayingCutsceneClip) pickingSight = 10000f;
                else
                {
                    if (!WorldPick.SegmentHitsSphere(nearUnits, farUnits, bodyCenter, measure)) continue;
                    // The centre's distance along the ray plus the radius is the sphere's far
                    // side. Example: centre 12 along with radius 1 gives 13.
                    pickingSight = MathF.Max(pickingSight, System.Numerics.Vector3.Dot(bodyCenter - nearUnits, directionUnits) + measure);
                }
                _rayCandidates.Add(body);
                continue;
            }
            bool any = false;
            for (int p = 0; p < bodyParts.Count; p++)
            {
                // For a body with no core, parts whose root is gone or out of the tree are
                // skipped.
                if (what is null && !(bodyParts[p].Root is not null && GodotObject.IsInstanceValid(bodyParts[p].Root) && bodyParts[p].Root.IsInsideTree())) continue;
                var (c, r) = bodyParts[p].PoseSphere();
                if (!WorldPick.SegmentHitsSphere(nearUnits, farUnits, GameSpace.ToGame(c), r)) continue;
                any = true;
                pickingSight = MathF.Max(pickingSight, System.Numerics.Vector3.Dot(GameSpace.ToGame(c) - nearUnits, directionUnits) + r);
            }
            if (any) _rayCandidates.Add(body);
        }
        if (_rayCandidates.Count == 0)
        {
            if (TracePick) _rayTrace = "no object near the ray";
            return null;
        }
        // The ray is shortened to just past the farthest candidate's far side, capped at its full
        // length; a cutscene creature keeps the full length.
        Vector3 end = near + direction * MathF.Min(pickingSight + 0.1f, 10000f);
        //The ray also stops at a room's walkmesh
        var endUnits = GameSpace.ToGame(end);
        float roomFraction = 1f;
        PickRoom roomStrike = default;
        bool roomStruck;
        using (Profiler.Scope("InteractionController.Pick.Rooms"))
            roomStruck = _area.RoomPick.Intersect(nearUnits, endUnits, ref roomFraction, out roomStrike);
        // A walkmesh hit cuts the ray at that fraction, so bodies behind the room's floor or walls
        // can't be hit.
        end = roomStruck ? near + (end - near) * roomFraction : end;
        endUnits = GameSpace.ToGame(end);
        //Fine pass: the nearest part the ray hits answers; a body the pick passes through is skipped
        //for the rest of the ray
        _passedThrough.Clear();
        // Up to eight rounds: each finds the nearest hit among bodies not yet passed through, and
        // a pass-through starts another round; after eight rounds nothing is picked.
        for (int line = 0; line < 8; line++)
        {
            {
                // Shared by ref across every part tested this round, so a hit can narrow it for
                // the parts after it, and the last recorded hit is the answer.
                float fraction = 1f;
                PickBody from = null;
                PickPart subObject = null;
                for (int i = 0; i < _rayCandidates.Count; i++)
                {
                    PickBody body = _rayCandidates[i];
                    if (_passedThrough.Contains(body)) continue;
                    var parts = body.Parts;
                    bool hitsCreature = body.Core is CreatureObject;
                    if (body.Core is CreatureObject pawn)
                    {
                        var (center, measure) = CreatureSphere(pawn, parts[0].Geometry);
                        // The sphere test is repeated against the shortened segment, so a creature
                        // beyond the room cut is skipped.
                        if (!pawn.PlayingCutsceneClip && !WorldPick.SegmentHitsSphere(nearUnits, endUnits, center, measure)) continue;
                    }
                    for (int p = 0; p < parts.Count; p++)
                        if (parts[p].Intersect(near, end, ref fraction, !hitsCreature))
                        {
                            from = body;
                            subObject = parts[p];
                        }
                }
                var hitObject = from?.Core;
                // A hit with no core, such as a visual effect, is refused; otherwise the object's
                // own rule decides.
                var hit = hitObject == null ? PickHit.Refused : WorldPick.Classify(hitObject, from.Owner?.Selectable, from.IgnoreStaticHitcheck);
                var hitContainer = from?.Owner; //the interactable the mesh belongs to (body bag)
                var rayCore = from?.Core;
                // When the hit object stands in for another, that object's interactable answers,
                // taken only while it is selectable.
                if (rayCore != null && WorldPick.PickedObject(rayCore) is var other && other != rayCore)
                {
                    hitContainer = _area.Loader.InteractableFor(other);
                    hit = hitContainer is { Selectable: true } ? PickHit.Taken : PickHit.Refused;
                }
                if (TracePick)
                    _rayTrace = (from != null ? $"{from.Core?.Tag ?? "visual effect"} model {subObject.Model.Name} node {RayNode(subObject)} at {near.DistanceTo(end) * fraction:0.00} m → {hit}" +
                        (hitContainer != null && hitContainer != from.Owner ? $" ({hitContainer.Name}, its body bag)" : "") : "no object") +
                        (roomStruck ? $" (room {roomStrike.Name} walkmesh at {near.DistanceTo(end):0.00} m)" : "") +
                        $"; {_rayCandidates.Count} near the ray";
                // No hit ends the pick; Taken returns the interactable, PassThrough skips the body
                // and casts again, anything else picks nothing.
                if (from == null) return null;
                switch (hit)
                {
                    case PickHit.Taken: return hitContainer;
                    case PickHit.PassThrough: _passedThrough.Add(from); break;
                    default: return null;
                }
            }
        }
        return null;
    }

    //One sphere around a creature's mesh, levelled to its position: the rest centre's height above the
    //feet, the pose radius widened by the rest centre's horizontal offset
    private static (System.Numerics.Vector3 Centre, float Radius) CreatureSphere(CreatureObject creature, ModelPickGeometry body)
    {
        var rest = body.RestCenter;
        // Example: rest centre (0.3, 0.4, 1.0) and pose radius 0.8 give a centre 1 m above the
        // feet and a radius of 0.8 + 0.5 = 1.3.
        var centre = creature.Position + new System.Numerics.Vector3(0f, 0f, rest.Z);
        return (centre, body.PoseRadius + MathF.Sqrt(rest.X * rest.X + rest.Y * rest.Y));
    }
}
