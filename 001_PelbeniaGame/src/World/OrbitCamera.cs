using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Godot;
using GameVector = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>
/// A chase camera that orbits the leader. The arrow keys turn it with
/// acceleration and deceleration, and so do the right stick, mouse look and
/// the screen edges. The stick and the mouse tilt it. It can be locked onto
/// a target, switched to a combat style, held for a cutscene and handed to
/// a death camera.
/// </summary>
public partial class OrbitCamera : Camera3D, ICameraCast, IChaseCameraCollision, ICameraWallCast
{
    /// <summary>
    /// The camera style the area set, which the camera goes back to when
    /// combat ends.
    /// </summary>
    CameraStyle _areaStyle = CameraStyle.Default;

    /// <summary>
    /// The camera style used while combat has the stage.
    /// </summary>
    public CameraStyle CombatStyle { get; set; } = CameraStyle.Default;

    /// <summary>
    /// The style in effect now.
    /// </summary>
    CameraStyle _style = CameraStyle.Default;

    /// <summary>
    /// The chase spring that moves the eye towards its wanted place.
    /// </summary>
    readonly ChaseCameraMotion _motion = new ChaseCameraMotion(CameraStyle.Default.Distance);

    bool _combat;

    /// <summary>
    /// The keyboard turn's speed, in degrees a second.
    /// </summary>
    float _rotationSpeed;

    float _keyboardDps = 200f;
    float _keyboardAcceleration = 500f;
    float _keyboardDeceleration = 2000f;

    /// <summary>
    /// Degrees of yaw per mouse pixel, from the options' slider.
    /// </summary>
    float _mouseDegreesPerPixel = MouseDegreesPerPixel(44);

    /// <summary>
    /// Maps the options slider to degrees per pixel. The default 44 gives (19.8 + 10) / 100 ≈
    /// 0.298. A slider of 0 still gives 0.1.
    /// </summary>
    static float MouseDegreesPerPixel(int sensitivity) => (sensitivity * 0.45f + 10f) / 100f;

    GameOptions? _options;

    /// <summary>
    /// The field of view to go back to when a hold is released.
    /// </summary>
    float? _normalFov;

    /// <summary>
    /// Takes the options' camera speeds and the mouse sensitivity.
    /// </summary>
    public void LoadOptions(GameOptions options)
    {
        GameSettings settings = options.Game;
        _keyboardDps = settings.KeyboardCameraDps;
        _keyboardAcceleration = settings.KeyboardCameraAcceleration;
        _keyboardDeceleration = settings.KeyboardCameraDeceleration;
        _mouseDegreesPerPixel = MouseDegreesPerPixel(settings.MouseSensitivity);
        _mouseLookOption = settings.MouseLook;
        _options = options;
        PadSticks.Options = options;
    }

    /// <summary>
    /// How far the focus point sits above the leader's feet.
    /// </summary>
    public float FocusHeight { get; set; } = 1.6f;

    /// <summary>
    /// How far above the feet the combat camera's casts start.
    /// </summary>
    public float HeadPointHeight { get; set; } = 1.6f;

    /// <summary>
    /// How much lower the combat camera's eye sits than the style's height.
    /// </summary>
    public float CameraHeightOffset { get; set; }

    public GameVector LeaderUp { get; set; } = GameVector.UnitZ;

    /// <summary>
    /// Outside combat the wanted distance is the spring's own. In combat it is the style's.
    /// </summary>
    public float WantedDistance => !_combat ? _motion.WantedDistance : _style.Distance;

    /// <summary>
    /// Whether the combat camera has the stage.
    /// </summary>
    public bool CombatCameraUp => _combat && Current && !IsHeld && Death is null;

    public KeyBindings? Keys { get; set; }
    public bool EdgePan { get; set; } = true;
    bool _windowFocused = true;
    bool _mouseInWindow = true;

    /// <summary>
    /// The camera's angle above the horizon, in degrees.
    /// </summary>
    public float ViewPitch { get; private set; } = CameraStyle.Default.Pitch;

    /// <summary>
    /// The player's own tilt on top of the style's pitch.
    /// </summary>
    public float ViewTilt => _pitch.Tilt;

    /// <summary>
    /// Puts the pitch back to the style's own, for a relocation.
    /// </summary>
    public void ResetPitch()
    {
        _pitch.Fresh(_areaStyle.Pitch);
        ViewPitch = _pitch.Update(Game, _areaStyle.Pitch, _areaStyle.TiltUp, _areaStyle.TiltDown, 0f, 0f);
    }

    ChasePitch _pitch;

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle scope = Profiler.Scope("OrbitCamera");
        float dt = (float)delta;
        UpdatePointerHold();
        // The death camera comes before the hold and the chase. While it is set, input never turns
        // or tilts the camera.
        if (Death is not null)
        {
            UpdateDeathCamera(dt);
            return;
        }
        if (IsHeld)
        {
            // A hold leaves the transform exactly as Hold set it.
            return;
        }
        UpdateCombatCamera();
        Rotate(dt);
        UpdateLock(dt);

        GameVector game = GameSpace.ToGame(Target);
        // The focus sits FocusHeight below Target in game Z. The combat head point adds
        // HeadPointHeight back, so with the defaults it lands at Target's height.
        GameVector focus = game with { Z = game.Z - FocusHeight };

        float eyeYaw = EyeYaw;
        GameVector eye;
        if (_combat)
        {
            GameVector head = focus with { Z = focus.Z + HeadPointHeight };
            GameVector wanted = ChaseCameraMotion.WantedEye(game, eyeYaw,
                _style.Distance, _style.Height - CameraHeightOffset);
            eye = CameraProbes.Resolve(head, wanted, LeaderUp, this);
            // Seeds the chase spring with the combat eye. When combat ends, the chase then starts
            // from where the camera is instead of jumping.
            _motion.Seed(eye, _style.Distance);
            // In combat the heading is the eased yaw itself, not taken from eye and focus.
            ViewHeading = eyeYaw;
        }
        else
        {
            eye = _motion.Update(delta, game, eyeYaw, _style.Distance,
                _style.Height, this);
            ViewHeading = ChaseCameraMotion.ViewHeading(eye, focus);
        }

        bool clipped = !_combat && _creatureClipping;
        // Traces only when the clip state changes, not every frame.
        if (Trace is not null && clipped != _creatureClipped)
        {
            Trace(!clipped ? "[trace] camera: creature test clear"
                : $"[trace] camera: creature test clips the eye, now {new System.Numerics.Vector2(eye.X - game.X, eye.Y - game.Y).Length():0.00} m back, {eye.Z - game.Z:0.00} m up");
        }
        _creatureClipped = clipped;

        Eye = eye;
        Focus = game;
        Position = GameSpace.ToGodot(eye);
        // Heading round the vertical with the view pitched above the
        // horizon.
        Basis = Basis.FromEuler(new Vector3(
            -Mathf.DegToRad(90f - ViewPitch), ViewHeading, 0f),
            EulerOrder.Yxz);
    }

    /// <summary>
    /// The death camera, which takes the camera outright while set.
    /// </summary>
    public DeathCamera? Death { get; private set; }

    /// <summary>
    /// The tag of the body the death camera is aimed at.
    /// </summary>
    public string? DeathTargetTag { get; private set; }

    Func<GameVector?>? _deathTarget;

    /// <summary>
    /// Hands the camera to a death. The eye is left where the camera is, its
    /// heading and pitch are taken from the current view, and the focus
    /// stands on the target.
    /// </summary>
    public void StartDeathCamera(Func<GameVector?> targetRoot, string targetTag)
    {
        // A hold is released first, so its field of view comes back before the death view takes
        // over.
        if (IsHeld)
        {
            Release();
        }

        GameVector eye = GameSpace.ToGame(GlobalPosition);
        Transform3D toWorld = GlobalTransform;
        GameVector lookDirection = GameSpace.ToGame(-toWorld.Basis.Z.Normalized());
        GameVector upDirection = GameSpace.ToGame(toWorld.Basis.Y.Normalized());
        // The pitch is measured from straight down: looking straight down gives 0 and level gives
        // 90. The clamp keeps rounding past ±1 from making Acos return NaN.
        float pitch = Mathf.RadToDeg(MathF.Acos(Math.Clamp(-lookDirection.Z, -1f, 1f)));
        float heading = DeathCamera.Heading(lookDirection,
            DeathCamera.Heading(upDirection, Mathf.RadToDeg(ViewHeading)));
        Death = new DeathCamera(eye, heading, pitch,
            targetRoot() ?? eye);
        _deathTarget = targetRoot;
        DeathTargetTag = targetTag;
        _lockTarget = null;
        _eyeYaw = null;
        _rotationSpeed = 0f;
        Trace?.Invoke($"[trace] camera: wipe camera on {targetTag ?? "nobody"}, yaw {Death.Yaw:0.0}, pitch {pitch:0.0}, orbit {Death.Orbit:0.0}");
    }

    void UpdateDeathCamera(float dt)
    {
        // When the target gives no position, the death camera stays frozen where it last was.
        if (Death is not { } death || _deathTarget?.Invoke() is not { } head)
        {
            return;
        }
        death.Update(dt, head, this);

        Eye = death.Eye;
        Focus = death.LookPoint;
        ViewHeading = Mathf.DegToRad(death.Yaw);
        ViewPitch = death.Pitch;
        Position = GameSpace.ToGodot(death.Eye);
        Basis = Basis.FromEuler(new Vector3(
            -Mathf.DegToRad(90f - death.Pitch), ViewHeading, 0f),
            EulerOrder.Yxz);
    }

    /// <summary>
    /// Where the segment first meets a room or a camera-tested body part,
    /// with the room's surface normal there, or the reversed segment's
    /// direction for a body part.
    /// </summary>
    bool ICameraWallCast.Cast(GameVector from, GameVector to, out GameVector hit, out GameVector normal)
    {
        hit = default;
        normal = default;
        // A zero-length segment never reports a hit, and the normalize below never sees a zero
        // vector from it.
        if (GameVector.DistanceSquared(from, to) <= 0f)
        {
            return false;
        }
        float t = 1f;
        bool found = false;
        PickRoom? room = null;
        int roomArea = -1;
        int area = 0;
        // The same t runs through every room and then every body part. The hit point is built from
        // whatever t the last successful test left.
        foreach (PickRoom each in RoomPick.Rooms)
        {
            if (each.Intersect(from, to, ref t, out area))
            {
                room = each;
                roomArea = area;
                found = true;
            }
        }
        if (SceneBodies is { } bodies)
        {
            Vector3 local = GameSpace.ToGodot(from);
            Vector3 toward = GameSpace.ToGodot(to);
            for (int body = 0; body < bodies.Count; body++)
            {
                if (!bodies[body].TestedByCamera)
                {
                    continue;
                }
                IReadOnlyList<PickPart> parts = bodies[body].Parts;
                for (int part = 0; part < parts.Count; part++)
                {
                    if (parts[part].InOtherCasts &&
                        parts[part].Intersect(local, toward, ref t, true))
                    {
                        // A body part found after a room replaces it. The normal then becomes the
                        // reversed segment direction instead of a room's surface normal.
                        room = null;
                        found = true;
                    }
                }
            }
        }
        if (!found)
        {
            return false;
        }

        hit = from + (to - from) * t;
        normal = room is not null ? room.AreaNormal(roomArea) : GameVector.Normalize(from - to);
        return true;
    }

    /// <summary>
    /// The focus of the view, as a world position in engine space.
    /// </summary>
    public Vector3 Target { get; set; }

    /// <summary>
    /// The outward heading of the eye from the leader, in radians.
    /// </summary>
    public float Yaw { get; set; }

    /// <summary>
    /// The rooms the camera's casts test against.
    /// </summary>
    public RoomPickGeometry RoomPick { get; set; } = RoomPickGeometry.Empty;

    /// <summary>
    /// The bodies the camera's casts test against.
    /// </summary>
    public IReadOnlyList<PickBody>? SceneBodies { get; set; }

    /// <summary>
    /// Asked for a closer eye where a creature stands between the focus and
    /// the wanted eye.
    /// </summary>
    public Func<GameVector, GameVector, GameVector?>? CreatureClip { get; set; }

    bool _creatureClipping;
    bool _creatureClipped;

    /// <summary>
    /// The eye and the focus this frame, in game space.
    /// </summary>
    public GameVector Eye { get; private set; }
    public GameVector Focus { get; private set; }

    /// <summary>
    /// The horizontal view heading, in radians, from the eye to the focus.
    /// </summary>
    public float ViewHeading { get; private set; }

    /// <summary>
    /// Whether the camera has come to rest on the leader.
    /// </summary>
    public bool SettledAt(GameVector? leader)
    {
        // Death, hold and combat are never reported as unsettled, because none of them use the
        // chase spring.
        if (Death is not null || IsHeld || _combat)
        {
            return true;
        }
        if (!_motion.Settled)
        {
            return false;
        }
        if (leader is { } at)
        {
            // Settled means the focus is within 5 cm of the leader across the ground. Height is
            // ignored.
            return new System.Numerics.Vector2(at.X - Focus.X, at.Y - Focus.Y).LengthSquared() < 0.05f * 0.05f;
        }
        return true;
    }

    public void Unsettle()
    {
        _motion.Unsettle();
    }

    /// <summary>
    /// Where the segment first meets a room or a camera-tested body part.
    /// </summary>
    public bool ChaseBlocker(GameVector from, GameVector to, out GameVector hit)
    {
        hit = default;
        // A zero-length segment never reports a hit.
        if (GameVector.DistanceSquared(from, to) <= 0f)
        {
            return false;
        }
        float t = 1f;
        bool found = RoomPick.Intersect(from, to, ref t, out _);
        if (SceneBodies is { } bodies)
        {
            Vector3 local = GameSpace.ToGodot(from);
            Vector3 toward = GameSpace.ToGodot(to);
            for (int body = 0; body < bodies.Count; body++)
            {
                if (!bodies[body].TestedByCamera)
                {
                    continue;
                }
                IReadOnlyList<PickPart> parts = bodies[body].Parts;
                for (int part = 0; part < parts.Count; part++)
                {
                    if (parts[part].InOtherCasts)
                    {
                        // Found is or'ed so that a miss on a body part cannot clear a room hit.
                        found |= parts[part].Intersect(local, toward, ref t, true);
                    }
                }
            }
        }
        if (found)
        {
            hit = from + (to - from) * t;
        }
        return found;
    }

    bool ICameraCast.Cast(GameVector from, GameVector to, out GameVector hit)
    {
        return ChaseBlocker(from, to, out hit);
    }

    GameVector IChaseCameraCollision.Collide(GameVector focus, GameVector wantedEye)
    {
        _creatureClipping = false;
        // The creature clip is asked first. Wall casts then resolve from its closer eye, and the
        // flag is used by the trace.
        if (CreatureClip?.Invoke(focus, wantedEye) is { } clipped)
        {
            wantedEye = clipped;
            _creatureClipping = true;
        }
        return CameraProbes.Resolve(focus, wantedEye, LeaderUp, this);
    }

    /// <summary>
    /// What the camera is for, set by the area. Combat keeps its own style
    /// until it ends.
    /// </summary>
    public CameraStyle Style
    {
        get => _areaStyle;
        set
        {
            _areaStyle = value;
            if (!_combat)
            {
                ApplyStyle(value);
            }
        }
    }

    /// <summary>
    /// Asked each frame whether the combat camera has the stage.
    /// </summary>
    public Func<bool>? CombatMode { get; set; }

    /// <summary>
    /// Asked whether the game is off key input.
    /// </summary>
    public Func<bool>? InputSuspended { get; set; }

    bool Suspended => InputSuspended?.Invoke() == true;

    /// <summary>
    /// Reports the camera's changes to the running log.
    /// </summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// Applies a camera style: its distance feeds the chase spring and its
    /// view angle the field of view.
    /// </summary>
    void ApplyStyle(CameraStyle style, bool keepDistance = false)
    {
        _style = style;
        if (!keepDistance)
        {
            _motion.Reset(style.Distance);
        }
        if (IsHeld)
        {
            // While held, a new style's view angle is kept for Release instead of replacing the
            // hold's field of view.
            _normalFov = style.ViewAngle;
        }
        else
        {
            Fov = style.ViewAngle;
        }
    }

    /// <summary>
    /// Switches between the combat style and the area's style as combat
    /// starts and ends.
    /// </summary>
    void UpdateCombatCamera()
    {
        bool combat = CombatMode?.Invoke() == true;
        // Resets happen only on a change of state, so calling this several times in one frame is
        // harmless.
        if (combat == _combat)
        {
            return;
        }
        _combat = combat;
        // Commits the eased heading to Yaw, so dropping the easing below causes no jump.
        Yaw = EyeYaw;
        _lockTarget = null;
        _eyeYaw = null;
        _turnRate = 0f;
        _rotationSpeed = 0f;
        _rotatedByHand = false;
        // Leaving combat keeps the spring's current distance instead of resetting it.
        ApplyStyle(combat ? CombatStyle : _areaStyle, keepDistance: !combat);
        Trace?.Invoke($"[trace] camera: combat camera {(combat ? "on" : "off")}, heading {Mathf.RadToDeg(Yaw):0.0}, distance {WantedDistance:0.00}");
    }

    /// <summary>
    /// Turns the camera to look from the leader towards the focus, or along
    /// its current facing where there is none, and starts the chase afresh.
    /// </summary>
    public void FaceInCombat(GameVector leader, GameVector? focus)
    {
        UpdateCombatCamera();

        float wantX = 0f;
        float wantY = 0f;
        if (focus is { } seen)
        {
            wantX = seen.X - leader.X;
            wantY = seen.Y - leader.Y;
        }
        // With no focus, or a focus right on the leader, the current facing is kept instead of
        // taking Atan2 of zero.
        if (wantX != 0f || wantY != 0f)
        {
            // Yaw is the heading from Atan2(-x, y) in game axes. A focus straight ahead along +Y
            // gives 0.
            Yaw = Mathf.Atan2(-wantX, wantY);
        }
        else
        {
            // Flattened so only the heading counts. LookAlong ignores it if the camera points
            // straight down.
            Vector3 sideways = -GlobalTransform.Basis.Z;
            sideways.Y = 0f;
            LookAlong(sideways);
        }
        _lockTarget = null;
        _eyeYaw = null;
        _turnRate = 0f;
        _rotationSpeed = 0f;
        _rotatedByHand = false;
        _motion.Reset(_style.Distance);
    }

    /// <summary>
    /// Holds the camera at a fixed transform, with the field of view fitted
    /// to the band height.
    /// </summary>
    public void Hold(Transform3D transform, float? fov)
    {
        // Only the first hold saves the field of view. Holds in a row therefore still give back
        // the one from before any hold.
        if (_normalFov is null)
        {
            _normalFov = Fov;
        }
        GlobalTransform = transform;
        Vector2 size = GetViewport().GetVisibleRect().Size;
        Fov = CinematicProjection.VerticalFov(fov ?? _normalFov.Value, size.X, size.Y,
            BandHeight ?? size.Y * 0.5714286f);
        IsHeld = true;
    }

    public float? BandHeight { get; set; }

    /// <summary>
    /// Gives the camera back to the chase after a hold.
    /// </summary>
    public void Release()
    {
        if (_normalFov is { } fov)
        {
            Fov = fov;
        }
        _normalFov = null;
        IsHeld = false;
    }

    public bool IsHeld { get; private set; }

    /// <summary>
    /// Sets the view heading and starts the chase afresh.
    /// </summary>
    public void Rebuild(float facing)
    {
        UpdateCombatCamera();
        Yaw = facing;
        _lockTarget = null;
        _eyeYaw = null;
        _turnRate = 0f;
        _rotationSpeed = 0f;
        _rotatedByHand = false;
        _motion.Reset(_style.Distance);
    }

    /// <summary>
    /// Keeps the camera turned towards a target, outside combat.
    /// </summary>
    public void LockOn(Func<GameVector?> target)
    {
        if (CombatMode?.Invoke() != true)
        {
            _lockTarget = target;
        }
    }

    public void Unlock()
    {
        _lockTarget = null;
    }

    public bool IsLocked => _lockTarget is not null;

    const float LockOffset = 0.2617994f;
    const float LockReleaseSide = 0.866f;
    const float MinTurnRate = 2.5f;
    const float MaxTurnRate = 7.5f;

    Func<GameVector?>? _lockTarget;

    /// <summary>
    /// The eased heading the eye is on while it turns to a new yaw.
    /// </summary>
    float? _eyeYaw;

    float _turnRate;

    /// <summary>
    /// Set when the player turned the camera, which drops a lock.
    /// </summary>
    bool _rotatedByHand;

    /// <summary>
    /// The horizontal forward direction of the eye's heading.
    /// </summary>
    public Vector3 FlatForward => new(-Mathf.Sin(EyeYaw), 0f, -Mathf.Cos(EyeYaw));

    /// <summary>
    /// The eye's heading: the eased one while it turns, the yaw otherwise.
    /// </summary>
    float EyeYaw => _eyeYaw ?? Yaw;

    /// <summary>
    /// Sets the view heading in one step.
    /// </summary>
    public void Face(float heading)
    {
        Yaw = heading;
        _lockTarget = null;
        _eyeYaw = null;
        _turnRate = 0f;
        _motion.Unsettle();
    }

    /// <summary>
    /// Aims the view heading along a horizontal direction in engine space.
    /// </summary>
    public void LookAlong(Vector3 direction)
    {
        // A zero direction leaves Yaw untouched.
        if (direction.LengthSquared() <= 0f)
        {
            return;
        }
        Yaw = Mathf.Atan2(-direction.X, -direction.Z);
    }

    /// <summary>
    /// Whether mouse motion turns the camera: the look button is held or the
    /// options' mouse look is on, and looking is not blocked.
    /// </summary>
    public bool MouseLook
    {
        get
        {
            bool turning = LookAboutHeld();
            return !LookIsBlocked && MouseControls.MouseLook(turning, _mouseLookOption);
        }
    }

    /// <summary>
    /// Asked whether something holds looking off.
    /// </summary>
    public Func<bool>? LookBlocked { get; set; }
    bool LookIsBlocked => Suspended || LookBlocked?.Invoke() == true;

    bool _mouseLookOption;

    /// <summary>
    /// Whether the look button is down: the secondary mouse button, or a
    /// key bound to either lookabout command. A press that came down while
    /// looking was blocked is ignored until it is let go.
    /// </summary>
    bool LookAboutHeld()
    {
        bool held = HeldInput.ButtonHeld(MouseButtons.Secondary)
            || Keys is { } keys
                && (keys.IsHeld("LeftLookabout", InputContexts.PC)
                    || keys.IsHeld("RightLookabout", InputContexts.PC));
        // Letting the button go clears the ignore. A press that starts while blocked stays ignored
        // even after the block lifts, until it is released.
        if (!held)
        {
            _lookAboutIgnored = false;
        }
        else if (LookIsBlocked)
        {
            _lookAboutIgnored = true;
        }
        return held && !_lookAboutIgnored;
    }

    bool _lookAboutIgnored;

    /// <summary>
    /// Captures the pointer while looking and gives it back, where it was,
    /// when looking stops. A capture lost while looking is not taken again
    /// until looking stops.
    /// </summary>
    void UpdatePointerHold()
    {
        bool looking = Current && MouseLook;
        // When something else freed the pointer during a look, it is not captured again until
        // looking stops.
        if (_pointerHeld && Input.MouseMode != Input.MouseModeEnum.Captured)
        {
            _pointerHeld = false;
            _pointerLost = looking;
        }
        if (!looking)
        {
            _pointerLost = false;
            if (_pointerHeld)
            {
                _pointerHeld = false;
                Input.MouseMode = Input.MouseModeEnum.Visible;
                Viewport? window = GetViewport();
                // Puts the pointer back where it was when capture began.
                window?.WarpMouse(_pointerHeldAt);
            }
            return;
        }
        // Capture is taken only from a visible pointer, so another mouse mode is never overridden.
        if (_pointerHeld || _pointerLost || Input.MouseMode != Input.MouseModeEnum.Visible)
        {
            return;
        }
        Viewport? viewport = GetViewport();
        if (viewport is null)
        {
            return;
        }
        _pointerHeldAt = viewport.GetMousePosition();
        Input.MouseMode = Input.MouseModeEnum.Captured;
        _pointerHeld = true;
    }

    bool _pointerHeld;
    Vector2 _pointerHeldAt;
    bool _pointerLost;

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!Current || Suspended)
        {
            return;
        }
        if (@event is InputEventMouseButton button)
        {
            if (button.ButtonIndex == MouseButtons.Secondary)
            {
                UpdatePointerHold();
            }
            return;
        }
        // Mouselook: the horizontal motion turns the camera unless a turn
        // key is held, and the vertical motion tilts it.
        if (@event is InputEventMouseMotion motion && MouseLook)
        {
            // A held turn key wins over mouse turning. The tilt still follows the mouse.
            if (KeyAxis() == 0f && motion.Relative.X != 0f)
            {
                Yaw -= Mathf.DegToRad(motion.Relative.X * _mouseDegreesPerPixel);
                _rotatedByHand = true;
            }
            if (motion.Relative.Y != 0f)
            {
                _mouseTilt += StickMath.TiltUp(motion.Relative.Y, _options?.Game.ReverseMouseYAxis != false)
                              * _mouseDegreesPerPixel;
                // Restarts the grace count that keeps the tilt in effect just after the mouse
                // stops.
                _mouseTiltIdle = 0f;
            }
        }
    }

    /// <summary>
    /// Asked whether edge panning, the turn keys and the stick are held off.
    /// </summary>
    public Func<bool>? EdgePanBlocked { get; set; }

    /// <summary>
    /// Lets go of everything the area handed the camera and stops it.
    /// </summary>
    public void DetachArea()
    {
        Release();
        BandHeight = null;
        // The pointer is freed only if this camera captured it.
        if (_pointerHeld && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;
        }
        _pointerHeld = false;
        _pointerLost = false;
        EdgePanBlocked = null;
        LookBlocked = null;
        CombatMode = null;
        InputSuspended = null;
        Trace = null;
        SceneBodies = null;
        RoomPick = RoomPickGeometry.Empty;
        CreatureClip = null;
        _lockTarget = null;
        Death = null;
        _deathTarget = null;
        DeathTargetTag = null;
        // With processing off, nothing keeps running on the cleared callbacks until AttachArea.
        SetProcess(false);
        SetProcessUnhandledInput(false);
    }

    public void AttachArea()
    {
        SetProcess(true);
        SetProcessUnhandledInput(true);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusIn || what == NotificationWMWindowFocusIn)
        {
            _windowFocused = true;
            return;
        }
        if (what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
        {
            _windowFocused = false;
            return;
        }
        if (what == NotificationWMMouseEnter)
        {
            _mouseInWindow = true;
            return;
        }
        if (what == NotificationWMMouseExit)
        {
            _mouseInWindow = false;
        }
    }

    float KeyAxis()
    {
        float key = 0f;
        if (Current && !Suspended && EdgePanBlocked?.Invoke() != true
            && Keys is { } keys)
        {
            if (keys.IsHeld("CameraRotateLeft", InputContexts.PC))
            {
                key += 1f;
            }
            if (keys.IsHeld("CameraRotateRight", InputContexts.PC))
            {
                key -= 1f;
            }
        }
        return key;
    }

    /// <summary>
    /// Whether the stick may turn and tilt the camera right now.
    /// </summary>
    bool StickAllowed =>
        Current && !Suspended && EdgePanBlocked?.Invoke() != true;

    /// <summary>
    /// Which game is running, for the pitch's easing.
    /// </summary>
    public GameKind Game { get; set; }
    float _mouseTilt;

    /// <summary>
    /// How long the pointer has rested since it last moved, which keeps
    /// the vertical tilt in effect briefly after a stop.
    /// </summary>
    float _mouseTiltIdle = float.MaxValue;
    const float MouseTiltGrace = 0.15f;

    /// <summary>
    /// Rotates the view one frame's turn, from the right stick, the turn
    /// keys or the screen edges.
    /// </summary>
    void Rotate(float dt)
    {
        float key = KeyAxis();
        bool stickAllowed = StickAllowed;
        float stick = stickAllowed ? PadSticks.Right.X : 0f;
        Tilt(stickAllowed ? PadSticks.TiltInput : 0f, dt);
        if (stick != 0f)
        {
            // The stick replaces the keys, scaled by CameraSpeed, and is not clamped below.
            key = -Mathf.Clamp(stick, -1f, 1f) * PadSticks.CameraSpeed;
        }
        else if (key == 0f && EdgePan)
        {
            // At either edge of the window, with the keys and the stick at
            // rest and the pointer free, the camera turns towards that edge.
            if (_options?.Pelbenia.ScreenEdgeTurning == true && Current
                && !Suspended
                && EdgePanBlocked?.Invoke() != true
                && Input.MouseMode == Input.MouseModeEnum.Visible && !MouseLook
                && _windowFocused && _mouseInWindow && DisplayServer.WindowIsFocused()
                && GetViewport() is { } window)
            {
                float x = window.GetMousePosition().X;
                float width = window.GetVisibleRect().Size.X;
                // The edge zone is at least 2 pixels wide. On a 1920-pixel window it stays 2. On
                // 3840 it is 3.84.
                float margin = Mathf.Max(2f, width * 0.001f);
                if (x <= margin)
                {
                    key += 1f;
                }
                else if (x >= width - 1f - margin)
                {
                    key -= 1f;
                }
            }
        }
        if (stick == 0f)
        {
            key = Mathf.Clamp(key, -1f, 1f);
        }
        // Accelerates by the acceleration towards the speed the key asks
        // for, and slows by the deceleration once it is let go.
        float rate = key == 0f ? _keyboardDeceleration : _keyboardAcceleration;
        // Eases the turn speed towards key × _keyboardDps degrees a second. The time constant is
        // _keyboardDps / rate. With the defaults, speeding up takes 200 / 500 = 0.4 s and slowing
        // down takes 200 / 2000 = 0.1 s. A stick value above 1 × CameraSpeed asks for more than
        // the keyboard's top speed.
        _rotationSpeed += (rate * key - rate / _keyboardDps * _rotationSpeed) * dt;
        // Snaps a fading turn below half a degree a second to zero. Otherwise the decay would
        // never reach zero and would keep setting _rotatedByHand, which drops any lock.
        if (key == 0f && Mathf.Abs(_rotationSpeed) < 0.5f)
        {
            _rotationSpeed = 0f;
        }
        if (_rotationSpeed != 0f)
        {
            Yaw += Mathf.DegToRad(_rotationSpeed * dt);
            _rotatedByHand = true;
        }
    }

    void Tilt(float stick, float dt)
    {
        // The idle count starts at MaxValue and stays there until the mouse first moves, so there
        // is no grace before any motion.
        _mouseTiltIdle = _mouseTiltIdle < float.MaxValue ? _mouseTiltIdle + dt : _mouseTiltIdle;
        bool tiltByMouse = MouseLook && Current;
        bool lookHeld = LookAboutHeld();
        bool keepTilt = tiltByMouse && (lookHeld || _mouseTiltIdle <= MouseTiltGrace);
        float mouse = tiltByMouse ? _mouseTilt : 0f;
        // The gathered mouse tilt is used once per frame and then cleared.
        _mouseTilt = 0f;
        // With vertical camera off, the tilt still goes through Update with zero input, so the
        // pitch can settle back.
        if (_options?.Pelbenia.DisableVerticalCamera == true)
        {
            stick = 0f;
            mouse = 0f;
            keepTilt = false;
        }
        // Combat always eases the pitch as that game kind, whatever Game is set to.
        ViewPitch = _pitch.Update(_combat ? GameKind.K1 : Game, _style.Pitch,
            _style.TiltUp, _style.TiltDown, stick, mouse,
            stick != 0f || keepTilt, _combat, dt);
    }

    /// <summary>
    /// Turns the yaw to follow a locked target, and eases the eye's heading
    /// after the yaw, faster the further the eye has to travel.
    /// </summary>
    void UpdateLock(float dt)
    {
        // A hand turn this frame drops the lock and the easing, so the eye follows Yaw at once.
        if (_rotatedByHand)
        {
            _rotatedByHand = false;
            _lockTarget = null;
            _eyeYaw = null;
        }
        float from = EyeYaw;
        if (_lockTarget?.Invoke() is { } target)
        {
            float toX = target.X - Target.X;
            // Target is in engine space, and the target here is in game space. So the engine Z is
            // negated to stand for the game's Y before the two are compared.
            float toY = target.Y - -Target.Z;
            // The target's offset across the view line. If it is under LockReleaseSide, the lock
            // lets go after this last turn. The yaw is still aimed one last time below.
            float side = -Mathf.Cos(Yaw) * toX - Mathf.Sin(Yaw) * toY;
            if (Mathf.Abs(side) < LockReleaseSide)
            {
                _lockTarget = null;
            }
            // Aims a fixed LockOffset to one side of the target, on the side the target already
            // lies. With 0.2617994 rad that is 15°.
            Yaw = Mathf.Atan2(-toX, toY) - (side < 0f ? -LockOffset : LockOffset);
        }
        else if (_eyeYaw is null || Mathf.Abs(Mathf.Wrap(Yaw - _eyeYaw.Value, -Mathf.Pi, Mathf.Pi)) < 0.001f)
        {
            _turnRate = 0f;
            _eyeYaw = null;
            return;
        }
        float turn = Mathf.Wrap(Yaw - from, -Mathf.Pi, Mathf.Pi);
        // The length of the chord the eye sweeps round the leader. At distance 5 and a 90° turn it
        // is 2 × 5 × sin 45° ≈ 7.07, which is over 1, so the rate climbs 3 a second. A small turn
        // of under 1 unit lets the rate sink 5 a second.
        float travel = 2f * WantedDistance * Mathf.Abs(Mathf.Sin(turn / 2f));
        _turnRate += travel > 1f ? 3f * dt : -5f * dt;
        // The rate always stays between 2.5 and 7.5, whatever happened in earlier frames.
        _turnRate = Mathf.Clamp(_turnRate, MinTurnRate, MaxTurnRate);
        // Moves the eye a share of the remaining wrapped turn each frame. Because of this, _eyeYaw
        // lags Yaw until the check above finds them within 0.001 rad.
        _eyeYaw = from + turn * OriginalFrameRate.EaseShare(_turnRate * (1f / 30f), dt);
    }
}
