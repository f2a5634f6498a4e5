using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

/// <summary>The game's camera rig: the free camera, the third-person orbit camera and the first-person free look view. Owns the three cameras and the
/// input paths that move between them.</summary>
internal sealed class CameraRig
{
    private readonly Main _main;
    private CreatureObject? _freeLookCore;

    public CameraRig(Main main) => _main = main;

    /// <summary>The session's free roaming camera.</summary>
    public FreeCamera? Free { get; private set; }
    /// <summary>The third-person camera that follows the leader.</summary>
    public OrbitCamera? Orbit { get; private set; }
    /// <summary>The first-person free look view.</summary>
    public FreeLookCamera? FreeLook { get; private set; }

    /// <summary>Create the three cameras under <paramref name="parent"/>.</summary>
    public void Build(Node parent, bool edgePan)
    {
        Free = new FreeCamera { Name = "FreeCamera", Near = 0.05f, Far = 1000f, Fov = 70f };
        Orbit = new OrbitCamera { Name = "OrbitCamera", Near = 0.1f, Far = 10000f, Fov = 60f, EdgePan = edgePan };
        parent.AddChild(FrameOrder.Place(Free, FrameOrder.FreeCamera));
        parent.AddChild(FrameOrder.Place(Orbit, FrameOrder.OrbitCamera));
        FreeLook = new FreeLookCamera { Name = "FreeLookCamera", Near = 0.1f, Far = 10000f, Fov = 55f };
        parent.AddChild(FrameOrder.Place(FreeLook, FrameOrder.FreeLookCamera));
        SceneFog.MarkWorldCamera(Free); SceneFog.MarkWorldCamera(Orbit); SceneFog.MarkWorldCamera(FreeLook);
    }

    /// <summary>Per-frame update: checks whether the free look view has to end.</summary>
    public void Update() => UpdateFreeLook();

    /// <summary>Pass the options to the two cursor-driven cameras.</summary>
    public void LoadOptions(GameOptions options) { Orbit?.LoadOptions(options); FreeLook?.LoadOptions(options); }

    /// <summary>Point the orbit camera and the free look view at a newly loaded area. <paramref name="style"/> is the camera style to use;
    /// <paramref name="gates"/> is the session's shared input coordination.</summary>
    public void AttachArea(LoadedArea area, CameraStyle style, InputGates gates)
    {
        Orbit.Style = style;
        Orbit.Game = area.World.Data.Install.Game;
        Orbit.ResetPitch();
        FreeLook.Style = style;
        // The combat camera style of this area's data.
        Orbit.CombatStyle = CameraStyle.Load(area.World.Data, 8);
        var cameraWorld = area.World;
        Orbit.CombatMode = () => cameraWorld.InCombatMode;
        // The death camera: orbit the downed creature.
        cameraWorld.PartyKilledCamera += downed => {
            LeaveFreeLook("game over", rebuild: false);                         // no leader to tail
            // While the free camera is current it keeps control, and the death camera runs on the
            // orbit camera in the background.
            if (_main._player is not null && !Free.Current) Orbit.MakeCurrent();
            Orbit.StartDeathCamera(() => downed is { Destroyed: false } ? downed.Position : null, downed?.Tag);
        };
        Orbit.InputSuspended = () => gates.Any(InputGate.Camera);                   // a camera input gate holds the orbit's look and zoom still
        Orbit.Trace = cameraWorld.Trace ? s => ConsoleLog.Print(s) : null;              // the orbit's trace follows the world's trace setting
        Orbit.SceneBodies = area.PickBodies;
        Orbit.RoomPick = area.RoomPick;
        // Shoulder collision against nearby creatures.
        var creatureCircles = new System.Collections.Generic.List<Pelbenia.Core.World.CameraCreatureTest.Circle>();
        Orbit.CreatureClip = (f, e) =>
        {
            CameraCreatureTest.Candidates(cameraWorld, f, e, creatureCircles);
            return CameraCreatureTest.Clip(f, e, creatureCircles, out var hit) ? hit : null;
        };
        // The `??=` keeps key bindings built for an earlier area, so they are created only once
        // per session.
        Orbit.Keys ??= new KeyBindings(area.World.Data);
        Orbit.LoadOptions(_main._data.Options);
        FreeLook.LoadOptions(_main._data.Options);
        FreeLook.Paused = () => cameraWorld.IsPaused;
        Orbit.AttachArea();
    }

    /// <summary>Detach the camera rig from a torn-down area: end a free look view and clear the free look's pause hook.</summary>
    public void LeaveArea()
    {
        // Leaving the view first makes sure the world's free look state ends before the area goes
        // away.
        LeaveFreeLook("unload", rebuild: false);              // the area changed underneath; no orbit cam to rebuild into
        FreeLook.Paused = null;
    }

    /// <summary>Detach the orbit camera from its area.</summary>
    public void DetachOrbit() => Orbit.DetachArea();

    /// <summary>Put the cameras in place after a map load: a --camera "x,y,z,tx,ty,tz" view on the free camera, else the orbit camera when there is a
    /// player, else the free camera framing the module's entry.</summary>
    public void PlaceCameras(ModuleInfo module)
    {
        // --camera takes "x,y,z,tx,ty,tz" game units, the target point after the eye.
        if (_main._args.TryGetValue("camera", out var raw)
            && raw.Split(',').Select(static s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray() is { Length: 6 } cam)
        {
            // The first three values are where the camera stands and the last three are the point
            // it looks at, so the view direction is the second point minus the first.
            var target = new Vector3(cam[0], cam[1], cam[2]);
            var look = new Vector3(cam[3], cam[4], cam[5]);
            Free!.Position = GameSpace.ToGodot(target);
            Free.LookAlong(GameSpace.ToGodot(look - target));
            Free.MakeCurrent();
            return;
        }
        if (_main._player is not null)
        {
            Orbit!.MakeCurrent();
            return;
        }
        // This raises the camera 1.7 units on the game's Z axis above the entry point; for
        // example, an entry at (10, 4, 0) puts the eye at (10, 4, 1.7).
        var eye = module.EntryPosition + new Vector3(0.0f, 0.0f, 1.7f);            // roughly eye height
        Free!.Position = GameSpace.ToGodot(eye);
        var facing = module.EntryDirection;                                      // look the way the party arrives
        // Dropping Z keeps the opening view level, whatever pitch the entry direction carries.
        Free.LookAlong(GameSpace.ToGodot(new Vector3(facing.X, facing.Y, 0.0f)));
        Free.MakeCurrent();
    }

    /// <summary>Swap between the free camera and the orbit camera: from the free camera to the orbit camera when there is a player, otherwise the free
    /// camera takes over the orbit camera's viewpoint.</summary>
    public void ToggleCamera()
    {
        if (Free!.Current && _main._player is not null)
        {
            Orbit!.MakeCurrent();
        }
        else
        {
            // Keep the current viewpoint.
            Free.GlobalTransform = Orbit!.GlobalTransform;
            // Godot cameras look down their local -Z, so this re-aims the free camera along the
            // orbit camera's exact forward after the transform copy.
            Free.LookAlong(-Orbit.GlobalTransform.Basis.Z);
            Free.MakeCurrent();
        }
        // Both branches leave the cursor visible, releasing any capture the free look view had
        // set.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    // --- The first-person free look view ---

    /// <summary>Is a free look view up right now?</summary>
    internal bool InFreeLook => _freeLookCore is not null;

    /// <summary>Enter the free look view if it can be entered, turning the leader toward the orbit camera's view first. Refused in combat mode, while the
    /// leader acts, while paused, while input is taken, or with no leader.</summary>
    internal bool EnterFreeLook(string source)
    {
        // A second entry while the view is up is refused, as is an entry with no leader or no
        // loaded world.
        if (InFreeLook || _main._player is not { } player || _main._area?.World is not { } world)
            return false;
        // Entry also needs the orbit camera to be current and not held, so the view never starts
        // from the free camera.
        if (world.InCombatMode || player.Core.Actions.Count > 0 || world.IsPaused || player.Blocked?.Invoke() is true
            || world.TransitionPending || !Orbit!.Current || Orbit.IsHeld || _main.InputBlockReason() is not null)
        {
            if (world.Trace)
                world.Log($"[trace] freelook: refused ({source}: combat mode {world.InCombatMode}, actions {player.Core.Actions.Count}, paused {world.IsPaused})");
            return false;
        }
        // Setting this makes InFreeLook true; it also records which creature the view belongs to,
        // so UpdateFreeLook can detect a leader swap.
        _freeLookCore = player.Core;
        // The leader turns by the signed shortest angle toward the orbit camera's view, so the
        // first-person view opens where the orbit camera was looking.
        float target = FreeLookMotion.EntryFacing(Orbit.Eye, player.Core.Position, player.Facing);
        player.TurnInFreeLook(Mathf.AngleDifference(player.Facing, target));
        FreeLook!.Keys = Orbit.Keys;
        // The view inherits the orbit camera's field of view, so entering does not visibly zoom.
        FreeLook.Enter(player, Orbit.Fov);
        world.FreeLook.Start(player.Core);
        Input.MouseMode = Input.MouseModeEnum.Captured;
        ConsoleLog.Print($"[input] freelook: on ({source})");
        return true;
    }

    /// <summary>Leave the free look view and hand back to the orbit camera. <paramref name="rebuild"/> rebuilds the orbit camera behind the same leader;
    /// it is false when the leader is gone or the area is being torn down.</summary>
    private void LeaveFreeLook(string reason, bool rebuild = true)
    {
        if (!InFreeLook) return;
        // The state is cleared before anything else runs, so a call made again from inside End or
        // Leave returns at the guard.
        var core = _freeLookCore;
        _freeLookCore = null;
        _main._area?.World.FreeLook.End(reason);
        FreeLook!.Leave();
        // The rebuild happens only when the same creature is still the leader; a different leader
        // keeps the orbit camera's own placement.
        if (rebuild && _main._player is { } player && player.Core == core)
        {
            // Rebuild the orbit camera behind the leader's facing.
            Orbit!.Rebuild(player.Core.Facing);
        }
        // The free camera is never taken over here; the orbit camera becomes current only when it
        // isn't active.
        if (_main._player is not null && !Free.Current) Orbit.MakeCurrent();
        // The mouse is freed only if it is still captured, leaving other mouse modes set elsewhere
        // alone.
        if (Input.MouseMode == Input.MouseModeEnum.Captured) Input.MouseMode = Input.MouseModeEnum.Visible;
        ConsoleLog.Print($"[input] freelook: off ({reason})");
    }

    /// <summary>Run every frame: ends the free look view when the leader changed, moves, acts, the left stick is held, input is taken, the view was ended
    /// elsewhere or its camera is no longer current.</summary>
    private void UpdateFreeLook()
    {
        if (!InFreeLook) return;
        string? interrupted = null;
        // A missing player, a missing world or a different leader all count as a leader change,
        // and that reason alone skips the rebuild.
        if (_main._player is not { } player || _main._area?.World is not { } world || player.Core != _freeLookCore) interrupted = "leader changed";
        else if (player.Core.LeaderPathMoving || player.Core.Motion != CreatureMotion.Idle) interrupted = "leader moving";
        else if (player.Core.Actions.Count > 0) interrupted = "leader action";
        else if (PadSticks.Left != Vector2.Zero) interrupted = "left stick";
        else if (player.Blocked?.Invoke() is true || world.TransitionPending || Orbit!.IsHeld
            || _main.InputBlockReason() is not null) interrupted = "input taken";
        else if (!world.FreeLook.Up) interrupted = world.FreeLook.EndedBy ?? "view ended";
        else if (!FreeLook!.Current) interrupted = "camera taken";
        // Only the first matching reason in the chain above is reported.
        if (interrupted is not null) LeaveFreeLook(interrupted, rebuild: interrupted != "leader changed");
    }

    /// <summary>The free look's input handler, run ahead of the orbit camera's: mouse motion turns the view, mouse buttons and triggers are eaten, R3, the
    /// free look key and the selection keys end it, and a menu key ends it and passes through.</summary>
    internal bool FreeLookInput(InputEvent @event)
    {
        // While the dev console has focus, every event passes through so typing is not swallowed
        // by the view.
        if (!InFreeLook || _main._dev.ConsoleFocused) return false;
        switch (@event)
        {
            case InputEventMouseMotion motion:
                FreeLook.AddMouse(motion.Relative);
                return true;
            // A mouse button mid-look is eaten.
            case InputEventMouseButton: return true;
            case InputEventJoypadButton jb:
                // Only the press of R3 ends the view; its release and every other pad button are
                // still eaten.
                if (jb.ButtonIndex == JoyButton.RightStick && jb.Pressed) LeaveFreeLook("R3");
                return true;
            // The triggers are eaten; any other stick motion passes through.
            case InputEventJoypadMotion jm:
                // Returning true eats the event; the left stick passes through and is caught next
                // frame by the left-stick check.
                return jm.Axis is JoyAxis.TriggerLeft or JoyAxis.TriggerRight;
            case InputEventKey { Pressed: true, Echo: false } key when Orbit!.Keys is { } k:
                if (k.Is(key, "Freelook", InputContexts.FreeLook)) { LeaveFreeLook("Freelook key"); return true; }
                if (k.Is(key, "SelectPrev", InputContexts.FreeLook) || k.Is(key, "SelectNext", InputContexts.FreeLook)
                    || k.Is(key, "PartyActive", InputContexts.FreeLook)) { LeaveFreeLook("key"); return true; }
                if (k.Is(key, "ChangeChar", InputContexts.FreeLook)) { LeaveFreeLook("Tab"); GuiControlNode.PlaySound(GuiSound.Click); return true; }
                // A pause or menu key closes the look first, then the press goes through.
                if (k.Is(key, "Pause", InputContexts.FreeLook) || k.Is(key, "GUI", InputContexts.FreeLook)
                    || GameMenu.Tabs.Any(t => k.Is(key, t.KeyAction, InputContexts.FreeLook))) { LeaveFreeLook("key"); return false; }
                // Eat keys that are unbound in the free look context but bound in the action map.
                return !k.IsBound(key, InputContexts.FreeLook) && k.IsBound(key, InputContexts.PC);
            default: return false;
        }
    }

    /// <summary>The console command for the free look toggle ("on", "off" or none to toggle): entering is refused under the same conditions as any other
    /// entry.</summary>
    internal string FreeLookCommand(string? arg)
    {
        // With no argument, or any word other than on or off, the view toggles.
        bool want = arg?.ToLowerInvariant() switch { "on" => true, "off" => false, _ => !InFreeLook };
        // Asking for "on" while the view is already up changes nothing and reports on.
        if (want && !InFreeLook && !EnterFreeLook("console"))
            return "freelook: off (refused: in combat mode, busy, paused or input taken)";
        if (!want) LeaveFreeLook("console");
        return "freelook: " + (InFreeLook ? "on" : "off");
    }
}
