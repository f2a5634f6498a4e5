/*
 * Puts a first-person camera at the player's eye each frame and turns the player from rotate keys,
 * the right pad stick and mouse motion. Mouse deltas build up through AddMouse between frames, and
 * Place uses them and then zeroes them. Yaw and pitch from keys or stick are eased through the
 * shared FreeLookMotion. Enter must set a player before _Process does anything, and Leave puts
 * back the hidden head. The camera never stores its own yaw: it turns the player and then copies
 * the player's facing.
 */
using Godot;
using System;
using Pelbenia.Core;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;
using Pelbenia.Game;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

public partial class FreeLookCamera : Camera3D
{
    public int HeadHiddenCount => _head.HiddenCount;

    readonly FreeLookMotion _motion = new();
    readonly FreeLookHead _head = new();
    PlayerController _player;
    public KeyBindings Keys { get; set; }
    public Func<bool> Paused { get; set; }
    float _mouseX, _mouseY;
    public CameraStyle Style { get; set; } = CameraStyle.Default;
    float _sensitivityFactor = 29.8f, _keyboardDps = 200f, _keyboardAcceleration = 500f, _keyboardDeceleration = 2000f;
    GameOptions _options;
    public float Pitch => _motion.Pitch;
    public float Heading { get; private set; }
    public string EyeNode { get; private set; } = "";
    public PlayerController Player => _player;
    public CameraShake Shake { get; set; }

    public void LoadOptions(GameOptions options)
    {
        GameSettings settings = options.Game;
        _options = options;
        // Maps the setting linearly, so a MouseSensitivity of 44 gives 44 * 0.45 + 10 = 29.8, the
        // same as the field's default.
        _sensitivityFactor = settings.MouseSensitivity * 0.45f + 10;
        _keyboardDps = settings.KeyboardCameraDps;
        _keyboardAcceleration = settings.KeyboardCameraAcceleration;
        _keyboardDeceleration = settings.KeyboardCameraDeceleration;
    }

    public void Enter(PlayerController player, float fov)
    {
        _player = player;
        _motion.Reset();
        _mouseX = _mouseY = 0;
        Fov = fov;
        // Places the camera at the eye with zero elapsed time before it becomes current.
        Place(0);
        MakeCurrent();
    }

    public void Leave()
    {
        _head.Restore();
        _player = null;
        _mouseX = _mouseY = 0;
    }

    public void AddMouse(Vector2 relative)
    {
        _mouseX += relative.X;
        _mouseY += relative.Y;
    }

    public override void _Process(double delta)
    {
        // Does nothing once the player is gone or freed, or while another camera is current.
        if (_player == null || !Current || !GodotObject.IsInstanceValid(_player))
            return;
        using Profiler.ScopeHandle _scope = Profiler.Scope("FreeLookCamera");
        Place((float)delta);
    }

    void Place(float dt)
    {
        PlayerController player = _player;

        float rotate = 0;
        if (Keys?.IsHeld("CameraRotateLeft") == true)
            rotate++;
        if (Keys?.IsHeld("CameraRotateRight") == true)
            rotate--;

        // The right stick is a rate input: its deflection takes the place of the rotate keys.
        Vector2 padLook = PadSticks.Right;
        // Any stick deflection replaces the key total. Its sign is flipped to match the keys,
        // where right is negative: X = 0.5 gives -0.5 * CameraSpeed.
        float unnormalizedRotate = padLook.X != 0
            ? -Mathf.Clamp(padLook.X, -1, 1) * PadSticks.CameraSpeed
            : rotate;
        float keyboardRotationDegrees = _motion.Turn(dt, unnormalizedRotate, _keyboardDps, _keyboardAcceleration, _keyboardDeceleration);

        // Mouse yaw is added only while no rotate key is held. Stick deflection does not block it.
        if (rotate == 0 && _mouseX != 0)
            keyboardRotationDegrees += FreeLookMotion.MouseTurnDegrees(_mouseX, _sensitivityFactor, Style.FreeLookRotateSpeed);
        // While paused the player is not turned, but the mouse deltas below are still cleared.
        if (keyboardRotationDegrees != 0 && Paused?.Invoke() != true)
            player.TurnInFreeLook(Mathf.DegToRad(keyboardRotationDegrees));

        // With no options loaded, the Y axis counts as reversed.
        bool reverse = _options?.Game.ReverseMouseYAxis ?? true;
        // A null tilt tells UpdatePitch that the mouse gave no pitch this frame.
        float? tiltDegrees = _mouseY == 0 ? null : FreeLookMotion.MousePitchDegrees(StickMath.TiltUp(_mouseY, reverse), _sensitivityFactor, Style.FreeLookTiltSpeed);

        float tilt = 0, unnormalizedTilt = 0;
        if (Keys?.IsHeld("ActionUp") == true)
            tilt++;
        if (Keys?.IsHeld("ActionDown") == true)
            tilt--;
        float analogTilt = PadSticks.TiltInput;
        if (analogTilt != 0)
            unnormalizedTilt = analogTilt;
        else
            unnormalizedTilt = tilt;

        _motion.UpdatePitch(dt, tiltDegrees, unnormalizedTilt, Style.FreeLookUp, Style.FreeLookDown);
        // Clears the mouse deltas so each one is applied only once.
        _mouseX = _mouseY = 0;

        // Keep the head (and what it wears) out of the first-person frame.
        _head.Hide(player.Visual);

        // The eye sits at the free-look hook, else the camera hook, else two units above the model's root.
        AnimatedModel visual = player.Visual.Visual;
        Vector3 eye;
        if (visual.NodeGlobalPosition("freelookhook") is Vector3 freelook)
        {
            eye = freelook;
            EyeNode = "freelookhook";
        }
        else if (visual.NodeGlobalPosition("camerahook") is Vector3 sight)
        {
            eye = sight;
            EyeNode = "camerahook";
        }
        else
        {
            eye = visual.GlobalPosition + Vector3.Up * 2;
            EyeNode = "root+2";
        }
        // Heading is read back after TurnInFreeLook, so the camera takes the player's facing as it
        // is after this frame's turn.
        float heading = player.Facing;
        Heading = Mathf.RadToDeg(heading);
        GlobalPosition = eye;

        // With YXZ order the camera yaws by the heading, then pitches by the eased pitch plus any
        // shake pitch, and never rolls.
        GlobalBasis = Basis.FromEuler(new Vector3(Mathf.DegToRad(_motion.Pitch + (Shake?.Pitch ?? 0)), heading, 0), EulerOrder.Yxz);
    }
}
