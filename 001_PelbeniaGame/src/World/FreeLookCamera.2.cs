using System;
using Godot;
using Pelbenia.Animation;
using Pelbenia.Core;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World
{
    /// <summary>The third-person free-look camera: the mouse/key/pad motion and tilt clamps are the
    /// shared <see cref="FreeLookMotion"/>; this class turns the player and places the camera at
    /// the model's eye node.</summary>
    public partial class FreeLookCamera : Camera3D
    {
        private PlayerController _player;
        private readonly FreeLookMotion _motion = new FreeLookMotion();
        private float _mouseX;
        private float _mouseY;
        /// <summary>The player's facing in degrees.</summary>
        public float Heading { get; private set; }

        /// <summary>The eye node used last: `freelookhook`, else `camerahook`, else the model's
        /// root raised by 2 units.</summary>
        public string EyeNode { get; private set; } = "";
        public KeyBindings Keys { get; set; }
        /// <summary>While it returns true the free-look does not turn the player.</summary>
        public Func<bool> Paused { get; set; }
        public float Pitch => _motion.Pitch;

        /// <summary>The rotate/tilt speeds and tilt limits of the free-look.</summary>
        public CameraStyle Style { get; set; } = CameraStyle.Default;
        public void LoadOptions(GameOptions options)
        {
            GameSettings game = options.Game;
            _options = options;
            // Sensitivity maps linearly: 0 gives a factor of 10, and 44 gives 44 * 0.45 + 10 =
            // 29.8, the value used before any options are loaded.
            _sensitivityFactor = game.MouseSensitivity * 0.45f + 10f;
            _keyboardDps = game.KeyboardCameraDps;
            _keyboardAcceleration = game.KeyboardCameraAcceleration;
            _keyboardDeceleration = game.KeyboardCameraDeceleration;
        }
        private GameOptions _options;
        private float _sensitivityFactor = 29.8f;
        private float _keyboardDps = 200f;
        private float _keyboardAcceleration = 500f;
        private float _keyboardDeceleration = 2000f;
        public PlayerController Player => _player;
        /// <summary>Starts the free-look on the given player and makes this camera current.</summary>
        public void Enter(PlayerController player, float fov)
        {
            _player = player;
            _motion.Reset();
            _mouseX = _mouseY = 0;
            Fov = fov;
            Place(0);
            MakeCurrent();
        }

        public void Leave()
        {
            _player = null;
            // Clearing the player stops _Process from placing the camera until Enter is called
            // again.
            _mouseX = _mouseY = 0;
        }

        public void AddMouse(Vector2 relative)
        {
            _mouseX += relative.X;
            _mouseY += relative.Y;
        }

        public override void _Process(double delta)
        {
            if (_player == null || !Current || !IsInstanceValid(_player)) return;
            using var scope = Profiler.Scope("FreeLookCamera");
            Place((float)delta);
        }

        /// <summary>
        /// Place(0) runs from Enter so the camera takes its position and basis before it becomes
        /// current; a zero dt there should leave the key turn and pitch easing at rest.
        /// </summary>
        private void Place(float dt)
        {
            PlayerController player = _player;

            // Turning the player: rotate keys, or the right stick when it is moved.
            float turn = 0;
            KeyBindings keys = Keys;
            if (keys != null)
            {
                if (keys.IsHeld("CameraRotateLeft", InputContexts.Game)) turn += 1;
                if (keys.IsHeld("CameraRotateRight", InputContexts.Game)) turn -= 1;
            }
            Vector2 right = PadSticks.Right;
            // Any horizontal right-stick deflection takes over from the rotate keys; the stick is
            // clamped to [-1, 1] and negated so that pushing right turns the same way as the right
            // rotate key (-1).
            float turnInput = right.X != 0 ? -Mathf.Clamp(right.X, -1f, 1f) * PadSticks.CameraSpeed : turn;
            float heading = _motion.Turn(dt, turnInput, _keyboardDps, _keyboardAcceleration, _keyboardDeceleration);
            // The mouse turns only while no rotate key is held.
            if (turn == 0 && _mouseX != 0)
            {
                heading += FreeLookMotion.MouseTurnDegrees(_mouseX, _sensitivityFactor, Style.FreeLookRotateSpeed);
            }
            // A zero heading skips the call, and while Paused returns true the frame's turn is
            // dropped rather than held for later.
            if (heading != 0 && !(Paused?.Invoke() ?? false))
            {
                player.TurnInFreeLook(Mathf.DegToRad(heading));
            }

            // Tilt: mouse Y (optionally reversed), the action up/down keys, or the pad's tilt input.
            bool reverseY = _options?.Game.ReverseMouseYAxis ?? true;
            float? mouseTilt = _mouseY == 0 ? null : FreeLookMotion.MousePitchDegrees(StickMath.TiltUp(_mouseY, reverseY), _sensitivityFactor, Style.FreeLookTiltSpeed);
            float tiltInput = 0;
            KeyBindings keysHeld = Keys;
            if (keysHeld != null)
            {
                if (keysHeld.IsHeld("ActionUp", InputContexts.Game)) tiltInput += 1;
                if (keysHeld.IsHeld("ActionDown", InputContexts.Game)) tiltInput -= 1;
            }
            float pad = PadSticks.TiltInput;
            // The pad's tilt input, when nonzero, replaces the ActionUp/ActionDown keys instead of
            // adding to them.
            _motion.UpdatePitch(dt, mouseTilt, pad != 0 ? pad : tiltInput, Style.FreeLookUp, Style.FreeLookDown);
            // Mouse deltas pile up between frames in AddMouse and are used once here; clearing
            // them stops a single mouse move from turning the view again on later frames.
            _mouseX = _mouseY = 0;

            // The eye node: `freelookhook`, else `camerahook`, else the root raised by 2 units.
            var visual = player.Visual.Visual;
            Vector3 eye;
            Vector3? hook = visual.NodeGlobalPosition("freelookhook");
            if (hook.HasValue)
            {
                eye = hook.Value;
                EyeNode = "freelookhook";
            }
            else
            {
                hook = visual.NodeGlobalPosition("camerahook");
                if (hook.HasValue)
                {
                    eye = hook.Value;
                    EyeNode = "camerahook";
                }
                else
                {
                    eye = visual.GlobalPosition + Vector3.Up * 2;
                    EyeNode = "root+2";
                }
            }

            // Heading and the yaw come from the player's facing after the turn, so the camera
            // always looks the way the player faces, and only pitch is the camera's own.
            float facing = player.Facing;
            Heading = Mathf.RadToDeg(facing);
            GlobalPosition = eye;
            // The YXZ order applies the yaw about the world up axis before the pitch, so tilting
            // never rolls the view.
            GlobalBasis = Basis.FromEuler(new Vector3(Mathf.DegToRad(_motion.Pitch), facing, 0),
                EulerOrder.Yxz);
        }
    }
}
