using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>
/// Drives the player-controlled creature from held keys, click-to-move paths and the world's own
/// actions, and keeps its model and the camera in step with it.
/// </summary>
public partial class PlayerController : Node
{
	/// <summary>
	/// A path step reporting NoMove that shifts the position by less than 0.001 (squared distance
	/// under 1e-6) adds to the stuck time. Past 0.5 s the walk fails with aborted false. A Failed
	/// status from the walker fails at once with aborted true.
	/// </summary>
	const float StuckTime = 0.5f;
	const int PauseId = 10000;
	readonly KeyboardMovement _drive = new();
	DriveParameters _driveParameters = DriveParameters.Default;
	float _driveFactor = 1f;
	readonly KeyboardHold _hold = new();
	readonly CreatureTurner _turner = new();
	readonly IdleView _idle = new();
	JumpLanding _jumps = new();
	/// <summary>The camera style handed to the keyboard drive.</summary>
	public Pelbenia.Core.Game.CameraStyle Style { get; set; } = Pelbenia.Core.Game.CameraStyle.Default;
	float _focusHeight = 1.6f;

	Creature _creature = null!;
	CreatureObject _core = null!;
	AreaWalkmesh _walkmesh = null!;
	OrbitCamera _camera = null!;
	Vector3 _position;
	Vector3 _jumpOffset;
	bool _jumpShown;
	float _jumpFacing;
	KeyboardGate _lastGate;
	Vector2 _lastKeys;
	bool _traceDrive;
	float _traceTime;
	float _traceNext;
	int _controlResets;
	string? _tracedClip;
	double _lastBusyTime;
	bool _movedSinceBusy = true;
	bool _coasting;
	Func<string, bool>? _hasClip;
	Vector3 _written;
	float _writtenFacing;

	/// <summary>
	/// Directions to hold for a scripted length of time, replacing the player's input while any remain.
	/// </summary>
	public List<(Vector2 Keys, float Seconds)> ScriptedInput { get; } = new();

	/// <summary>The keyboard drive's current speed.</summary>
	public float ControllerSpeed => _drive.DriveSpeed;

	/// <summary>The facing the model shows.</summary>
	public float DisplayedFacing => _turner.Facing;

	/// <summary>
	/// Reads the camera hook's height and the appearance's camera offset into the camera, and reloads
	/// the drive parameters for the creature's current movement factor.
	/// </summary>
	void UpdateFocusHeight()
	{
		int bone = _creature.Visual.FindBone("camerahook");
		float hook = bone >= 0
			? _creature.Visual.Skeleton.GetBoneGlobalRest(bone).Origin.Z
			: 1.6f;
		float offset = _core.World?.Data.Get2DA("appearance")
			.GetFloat(_core.AppearanceType, "cameraheightoffset") ?? 0f;
		_focusHeight = hook + offset;
		_camera.CameraHeightOffset = offset;
		_camera.FocusHeight = _focusHeight;
		_camera.HeadPointHeight = HeadPointHeight(hook);
		_driveFactor = _core.MovementFactorClamped;
		_driveParameters = _core.World is { } world
			? DriveParameters.Load(world.Data, _core.AppearanceType, _driveFactor)
			: DriveParameters.Default;
	}

	/// <summary>
	/// Where the camera looks: the <c>head_g</c> bone's rest height, looked up on the models hung
	/// below <c>headhook</c> when the body has none; the fallback otherwise.
	/// </summary>
	float HeadPointHeight(float fallback)
	{
		AnimatedModel visual = _creature.Visual;
		int head = visual.FindBone("head_g");
		if (head >= 0)
		{
			float height = visual.Skeleton.GetBoneGlobalRest(head).Origin.Z;
			if (height > 0) return height;
		}
		int hook = visual.FindBone("headhook");
		if (hook >= 0)
		{
			var hookSpace = visual.Skeleton.GetBoneGlobalRest(hook);
			foreach (Node node in visual.FindChildren("*"))
				if (node is AnimatedModel child && child != visual)
				{
					int bone = child.FindBone("head_g");
					if (bone < 0) continue;
					float height = (hookSpace * child.Skeleton.GetBoneGlobalRest(bone)).Origin.Z;
					if (height > 0) return height;
				}
		}
		return fallback;
	}

	public Vector3 Position => _position;
	public float Facing => _facing;
	public float Radius => _creature.Radius;
	public float CreatureRadius => _core.CreaturePersonalSpace;
	public bool HasPath => _path is not null;
	/// <summary>The clip the visual is playing.</summary>
	public string CurrentAnimation => _creature.Visual.CurrentAnimation;
	/// <summary>The overlays layered on the base clip, "-" for none.</summary>
	public string OverlayNames
	{
		get
		{
			var names = new List<string>();
			if (_creature.Visual.CurrentOverlay is { } persistent) names.Add(persistent);
			names.AddRange(_creature.Visual.OneShotOverlays);
			return names.Count == 0 ? "-" : string.Join(",", names);
		}
	}

	/// <summary>Prints the hold gate, drive, path and world-driven traces, and turns the turner's trace on.</summary>
	public bool TraceDrive
	{
		get => _traceDrive;
		set => CreatureTurner.Trace = _traceDrive = value;
	}

	float _facing;
	PathWalker? _path;
	/// <summary>The object the path walks to; with <see cref="_pathInRange"/> it stops the walk.</summary>
	GameObject? _pathTarget;
	Func<bool>? _pathInRange;
	Action? _onArrive;
	Action<bool>? _onFail;
	float _stuck;

	/// <summary>Lets a driver block this frame's input.</summary>
	public Func<bool>? Blocked { get; set; }

	/// <summary>While this holds, the keys are dropped.</summary>
	public Func<bool>? FadeStopsKeys { get; set; }

	/// <summary>Fires when held keys override the player's actions.</summary>
	public event Action? KeyboardOverride;

	public CreatureObject Core => _core;

	public void Initialize(Creature creature, CreatureObject core, AreaWalkmesh walkmesh,
		OrbitCamera camera, Vector3 position, float facing)
	{
		_creature = creature;
		_core = core;
		_walkmesh = walkmesh;
		_camera = camera;
		_position = position;
		_facing = facing;
		_turner.Snap(facing);
		ForgetJumps();
		_creature.Play("pause1", loop: true);
		_idle.Interrupt(core);
		UpdateFocusHeight();
		// Facing f points along (-sin f, cos f). Facing 0 looks along +Y, and facing pi/2 looks
		// along -X. Face, FollowStep and the drive all use this convention.
		_camera.LookAlong(GameSpace.ToGodot(new Vector3(-MathF.Sin(facing), MathF.Cos(facing), 0f)));
		Sync();
	}

	/// <summary>Hands control to another party member (Tab), keeping the camera angle and height.</summary>
	public void TakeControl(Creature creature, CreatureObject core)
	{
		// Taking control of the creature already controlled changes nothing, including the camera
		// pitch.
		if (core == _core) return;
		CancelPath();
		// The old member's drive fields are cleared before the swap. The per-frame clearing in
		// _Process only reaches the current creature.
		_core.DriveSpeed = 0;
		_core.DriveRunning = false;
		_core.LeaderPathMoving = false;
		_creature = creature;
		_core = core;
		_position = core.Position;
		_facing = core.Facing;
		_turner.Snap(creature.Facing);
		// Taking the new creature's snap serial stops ApplyFacingSnap from replaying a snap that
		// was made before control passed.
		_snapSerial = core.FacingSnapSerial;
		ForgetJumps();
		// Otherwise the drive's speed would carry over from the previous member, and the first
		// step would not start from rest.
		_drive.Reset();
		UpdateFocusHeight();
		_camera.ResetPitch();
		Sync();
	}

	/// <summary>Takes up a facing snapped onto the creature since the last frame.</summary>
	public void ApplyFacingSnap()
	{
		// This is public and may run before Initialize, while the creature fields are still null.
		if (_core is null || _creature is null || _core.FacingSnapSerial == _snapSerial) return;
		_snapSerial = _core.FacingSnapSerial;
		_facing = _core.Facing;
		_turner.Snap(_facing);
		// A scripted body already placed by a cutscene keeps the cutscene's facing.
		if (!_creature.Scripted || !_creature.CutscenePlaced)
			_creature.SetFacing(_facing);
	}

	/// <summary>Free-look rotation: the body turns in place, without moving and without moving the camera.</summary>
	public void TurnInFreeLook(float radians)
	{
		// This is the same resync as in _Process, so a free-look turn starts from a pose moved
		// from outside, not from a stale copy.
		if (_core.Position != _written || _core.Facing != _writtenFacing)
		{
			_position = _core.Position;
			_facing = _core.Facing;
		}
		// This keeps the facing within [-pi, pi). For example, 3.0 + 0.5 wraps to about -2.78.
		_facing = Mathf.Wrap(_facing + radians, -MathF.PI, MathF.PI);
		_turner.Snap(_facing);
		Sync(moveCamera: false);
	}

	/// <summary>
	/// Swaps in a new body without moving the character; the new creature takes the old one's
	/// place in the scene tree.
	/// </summary>
	public void ReplaceVisual(Creature creature)
	{
		AnimatedModel old = _creature.Visual;
		// The new visual goes under the old one's parent before the old one is queued for freeing.
		// QueueFree removes it only at the end of the frame.
		old.GetParent()?.AddChild(creature.Visual);
		creature.Visual.Name = old.Name;
		old.QueueFree();
		_creature = creature;
		UpdateFocusHeight();
		_creature.Play("pause1", loop: true);
		InterruptIdle();
		Sync(moveCamera: false);
	}

	/// <summary>The animated visual being driven.</summary>
	public Creature Visual => _creature;

	/// <param name="role">Which idle list the situation plays from.</param>
	IdleClip Standing(IdleRole role, float dt) => (_core.World is { } world)
		? _idle.Next(world, _core, _creature, role, dt)
		: new IdleClip("pause1", true, false, TurnAnimationKind.Other);

	/// <summary>Plays an idle clip and records it for the follower trace.</summary>
	void PlayIdle(IdleClip idle)
	{
		_creature.Play(idle.Name, loop: idle.Loop, restart: idle.Restart);
		TraceClip(idle.Name);
	}

	void InterruptIdle() => _idle.Interrupt(_core);

	void TraceClip(string clip)
	{
		// Only while the world traces followers, and only when the clip changes.
		if (_core.World is { TraceFollowers: true } && clip != _tracedClip)
			ConsoleLog.Print($"clip: leader {(_core.Tag.Length > 0 ? _core.Tag : "player")} {clip} (hp {_core.CurrentHitPoints}/{_core.MaxHitPoints})");
		// The last clip is recorded even while tracing is off. Turning tracing on therefore prints
		// only on the next change.
		_tracedClip = clip;
	}

	/// <summary>Walks a precomputed path, the click-to-move walker's.</summary>
	public void FollowPath(List<Vector3> path, Action? onArrive = null, Action<bool>? onFail = null,
		GameObject? target = null, Func<bool>? inRange = null)
	{
		// An empty path leaves _path null, and Arrive runs before this method returns. The
		// callbacks are stored first so the arrival still fires. Without a world, MinesKnown is
		// -1.
		_path = path.Count > 0 ? new PathWalker(_position, path) { MinesKnown = _core.World?.MineFinds ?? -1 } : null;
		_core.LatchPathRun(true);
		_pathTarget = target;
		_pathInRange = inRange;
		_drive.Reset(); // a click-to-move starts from rest, not from a held-key speed
		_onArrive = onArrive;
		_onFail = onFail;
		_stuck = 0;
		// Arrival is synchronous here, so onArrive can run inside the caller's own FollowPath
		// call.
		if (_path is null) Arrive();
	}

	public void CancelPath()
	{
		_path = null;
		_pathTarget = null;
		_pathInRange = null;
		_onArrive = null;
		_onFail = null;
	}

	/// <summary>Aims at a point on the ground without moving (a door click, a conversation partner).</summary>
	public void Face(Vector3 point)
	{
		var toward = new System.Numerics.Vector2(point.X - _position.X, point.Y - _position.Y);
		if (toward.LengthSquared() > 1e-6f)
			_facing = MathF.Atan2(-toward.X, toward.Y);
		Sync();
	}

	public override void _Process(double delta)
	{
		using Profiler.ScopeHandle _profile = Profiler.Scope(nameof(PlayerController));
		float dt = (float)delta;
		// These are cleared first so that every early return below leaves the creature with no
		// drive speed. Only a drive step that runs to the end writes them back.
		_core.DriveSpeed = 0; // overwritten below while keys are held; cleared when the player stops
		_core.DriveRunning = false;
		_core.LeaderPathMoving = false;
		// The model is separate from the creature; an outside move of the creature must land on it.
		if (_core.Position != _written || _core.Facing != _writtenFacing)
		{
			_position = _core.Position;
			_facing = _core.Facing;
		}
		// The snap runs after the resync, so a snapped facing beats an outside turn in the same
		// frame.
		ApplyFacingSnap();
		StepJump();
		// PlayerControlResets works as a counter. The drive is reset once each time it changes,
		// not for as long as it stays different.
		if (_core.World is { } state && state.PlayerControlResets != _controlResets)
		{
			_controlResets = state.PlayerControlResets;
			_drive.Reset();
		}
		bool blocked = Blocked?.Invoke() ?? false;
		// While blocked the input is never read, so scripted input does not count down and the
		// hold gate is not updated.
		Vector2 input = blocked ? default : ReadInput(dt);
		Vector2 held = blocked ? default : Hold(input, dt);
		TurnToHostileFocus(held, dt);
		if (blocked)
		{
			// The walk is dropped even though the drive may keep coasting.
			CancelPath(); // behind a GUI the keys must not drive the walk either
			// A drive still moving coasts to rest; a drive already stopped hands the body to the actions.
			if (_core.Actions.Count == 0 && _drive.Active)
			{
				Coast(dt);
				_creature.PlaySideOverlay(_core); // coast returns early
				return;
			}
			_drive.Reset();
			ActionStep(dt, moveCamera: false);
			return;
		}
		// Death applied: the drive and any click-to-move walk are dropped, and the world drives the body.
		if (_core.DeathApplied)
		{
			_drive.Reset();
			CancelPath();
			ActionStep(dt, moveCamera: true);
			return;
		}
		// While the creature has actions they drive the body; held keys still feed the drive of a
		// commandable creature that can move.
		if (_core.Actions.Count > 0)
		{
			_movedSinceBusy = false;
			_lastBusyTime = _core.World?.Time ?? 0;
			// Even while actions run, a commandable creature that can move steps its drive. The
			// step's result is discarded, because the actions own the body.
			if (_core.Commandable && _core.CanMove && (held != default || _drive.Active))
				DriveStep(held, dt);
			else
				_drive.Reset();
			CancelPath();
			ActionStep(dt, moveCamera: true);
			return;
		}
		bool loopingBase = _core.AnimationLoops;
		_creature.PlayOverlay(
			(_core.AnimationOverlay && !loopingBase) ? _core.Animation : null,
			false,
			_core.AnimationSerial,
			_core.AnimationOverlayCut);
		_creature.PlaySideOverlay(_core);
		// A player who cannot move drops the drive and any click-to-move walk.
		if (!_core.CanMove)
		{
			_drive.Reset();
			CancelPath();
		}
		// Held keys, or a drive still coasting, steer the body; on a path the step only feeds the drive.
		else if (held != default || _drive.Active)
		{
			DriveStep stepped = DriveStep(held, dt);
			// Off a path the drive step moves the body and returns. On a path the step is computed
			// and dropped, and the path walk moves the body instead.
			if (_path is null) { ApplyDrive(stepped, held, dt); Sync(); return; }
		}
		if (_path is not null)
		{
			FollowStep(dt);
		}
		else if (_core.Animation is not null && !_core.AnimationLoops && !_core.AnimationOverlay)
		{
			// A one-shot scripted clip plays through the world-driven step.
			ActionStep(dt, moveCamera: true);
			return;
		}
		else
		{
			PlayStanding(dt);
		}
		Sync();
	}

	/// <summary>Turns the body toward the hostile focus when the keyboard drive asks for it.</summary>
	void TurnToHostileFocus(Vector2 input, float dt)
	{
		if (_core.World is not { } world) return;
		float? turn = _drive.HostileFocusTurn(world, _core,
			new System.Numerics.Vector2(input.X, input.Y), _camera.CombatCameraUp, _path is not null,
			_turner.Facing, dt);
		if (turn is not { } facing) return;
		// _writtenFacing is written too, so next frame's resync does not mistake this turn for an
		// outside one.
		_facing = _writtenFacing = _core.Facing = facing;
		_turner.Snap(facing);
	}

	/// <summary>
	/// Runs the keys through the hold gate, publishes the party status the gate writes, and
	/// overrides the player's actions when the gate says so.
	/// </summary>
	Vector2 Hold(Vector2 keys, float dt)
	{
		bool combat = _core.World?.InCombatMode ?? false;
		float speed = ControllerSpeed;
		bool busy = _core.Actions.Count > 0 || _path is not null;
		_hold.CombatMovement = _core.World?.CombatMovement ?? false;
		// The hold gate is told which game the install is. Without a world it keeps whatever it
		// last had.
		if (_core.World is { } game) _hold.Game = game.Data.Install.Game;
		// A force jump holds the keys while it runs.
		bool blocked = _core.World?.KeysHeldByForceJump(_core) ?? false;
		KeyboardGate gate = _hold.Update(busy, combat, keys != Vector2.Zero, _core.Commandable,
			speed, dt, blocked);
		// The party status is written only when the gate returns a new one. A null result leaves
		// the status as it is.
		if (_core.World is { } hold && _hold.StatusWrite(combat, speed, hold.PartyStatus(_core)) is { } status)
			hold.SetPartyStatus(_core, status);
		if (TraceDrive && (gate != _lastGate || keys != _lastKeys))
			ConsoleLog.Print($"hold: t {_traceTime:0.000} world {_core.World?.Time:0.00} {gate} (busy {busy}, combat mode {combat}, jump hold {blocked}, keys {keys}, timer {_hold.Timer:0.000}, speed {speed:0.00}, status {_core.World?.PartyStatus(_core)})");
		_lastGate = gate;
		_lastKeys = keys;
		switch (gate)
		{
			case KeyboardGate.Hold: return default;
			// An override still lets the keys through on the same frame.
			case KeyboardGate.Override: Override(); return keys;
			default: return keys;
		}
	}

	/// <summary>
	/// Held keys override the player's actions: combat targets and actions are cleared, the walk
	/// stops, and a commandable creature left without actions drops its scripted animation.
	/// </summary>
	void Override()
	{
		// With a world, only the combat targets are cleared here. The actions are cleared directly
		// only when there is no world.
		if (_core.World is { } dream) dream.ClearCombatTargets(_core);
		else if (_core.Commandable) _core.Actions.Clear();
		// A click-to-move walk stops here as well.
		CancelPath();
		// The scripted animation is dropped only once no actions remain. An action left in place
		// keeps its clip.
		if (_core.Actions.Count == 0 && _core.Commandable) _core.Animation = null;
		KeyboardOverride?.Invoke();
	}

	/// <param name="moveCamera">False while input is blocked, leaving the camera where it is.</param>
	void ActionStep(float dt, bool moveCamera)
	{
		// Actions move the creature, so the local pose is taken from it and not from this
		// controller.
		_position = _core.Position;
		_facing = _core.Facing;
		// A changed serial means a new scripted clip since the last step. Only then is it
		// restarted or held on its last frame.
		bool started = _core.Animation is not null && _core.AnimationSerial != _serial;
		_serial = _core.AnimationSerial;
		string? overlay = _core.AnimationOverlay ? _core.Animation : null;
		// A scripted base clip drives the body unless the turner has stopped it.
		bool scripted = _core.Animation is not null && overlay is null && !_turner.Stopped(_core);
		IdleClip? idle = null;
		if (_core.ShownMotion != CreatureMotion.Idle)
		{
			InterruptIdle();
		}
		else if (scripted)
		{
			_idle.OtherClipPlaying(_core, !_core.AnimationLoops);
		}
		else if (overlay is not null && _core.World is { } movingWorld)
		{
			// An overlay plays over the base idle its rules pick.
			InterruptIdle();
			idle = new IdleClip(IdleView.ClipFor(movingWorld, _core, _creature,
				IdleRules.OverlayBaseId(movingWorld, _core)), true, false, TurnAnimationKind.Other);
		}
		else
		{
			idle = Standing(IdleRole.Other, dt);
		}
		InjuredMotionClip? injured = !scripted && _core.ShownMotion != CreatureMotion.Idle
			? InjuredMotion(_core.ShownMotion == CreatureMotion.Running)
			: null;
		MotionClipChoice? motionClip = !scripted && _core.ShownMotion != CreatureMotion.Idle
			? MotionChoice(_core.ShownMotion == CreatureMotion.Running, injured)
			: null;
		string clip = scripted
			? _core.Animation!
			: motionClip?.Name ?? idle?.Name ?? "pause1";
		TurnAnimationKind turningKind = scripted
			? _core.World is { } turning ? VisualTurning.Classify(turning, _core, clip) : TurnAnimationKind.Other
			: _core.ShownMotion switch
		{
			CreatureMotion.Walking => TurnAnimationKind.Other,
			// Only a plain run turns as a run; any other run turns as a walk.
			CreatureMotion.Running => motionClip?.PlainRun == true ? TurnAnimationKind.Running : TurnAnimationKind.Other,
			_ => idle?.Kind ?? TurnAnimationKind.Other
		};
		// A snap made during the actions jumps the model straight to the new facing instead of
		// playing a turn clip toward it.
		if (_core.FacingSnapSerial != _snapSerial)
		{
			_snapSerial = _core.FacingSnapSerial;
			_turner.Snap(_facing);
		}
		string? turnClip = Turn(dt, turningKind);
		if (turnClip is not null)
		{
			if (idle is not null) _idle.TurnClipPlaying(_core);
			// A turn-in-place clip takes priority over idle, motion and scripted clips on this
			// frame.
			_creature.Play(turnClip, loop: false, restart: _turner.TakeRestart());
		}
		else if (idle is not null)
		{
			IdleClip standing = idle.Value;
			PlayIdle(standing);
		}
		else if (injured is { WalkPaced: true })
		{
			// A limp with a walk pace plays at a rate from the clip's length. A missing clip
			// passes length 0.
			_creature.Play(clip, true, rate: _core.MotionWalkPacedRate(_creature.Resolve(clip)?.Clip.Length ?? 0),
				restart: false);
		}
		else if (motionClip is not null && _core.PathMotion
			&& _core.ShownMotion == CreatureMotion.Running && !_core.StealthMovement)
		{
			// A run along a path goes through the path-run player with its walk and start clips.
			bool plain = motionClip.Value.PlainRun;
			string runStart = plain ? _weaponClips.StandInWalk(_core.RunShowsWalk)
				: InjuredClip(false) ?? _weaponClips.Walk;
			CreatureView.PlayPathRun(_creature, _core, clip, runStart, plain ? runStart : "pause1", !plain);
		}
		else if (scripted && _core.ReactionPlayedOut)
		{
			// A played-out reaction holds its loop rather than falling back to an ambient one.
			_creature.Play(_idle.ReactionLoop(_core.World, _core, _creature, IdleRole.Other), true);
		}
		else
		{
			// A movement clip's rate follows the creature's motion; a scripted clip keeps its own.
			float rate = scripted
				? _core.AnimationRate
				: _creature.Resolve(clip) is { Clip.Length: > 0 } walk ? _core.MotionClipRate(walk.Clip.Length) : 1f;
			_creature.Play(clip, loop: !scripted || _core.AnimationLoops,
				restart: started && scripted,
				rate: rate);
		}
		_creature.PlayOverlay(overlay, _core.AnimationLoops, _core.AnimationSerial, _core.AnimationOverlayCut);
		_creature.PlaySideOverlay(_core);
		// Coast calls this step for scripted clips and keeps its own trace, so this trace stays
		// quiet while _coasting is set.
		if (TraceDrive && !_coasting)
		{
			_traceTime += dt;
			if (_traceTime >= _traceNext)
			{
				_traceNext = _traceTime + 0.1f;
				ConsoleLog.Print($"world-driven: t {_traceTime:0.000} pos ({_core.Position.X:0.00}, {_core.Position.Y:0.00}) motion {_core.Motion} scripted {_core.Animation ?? "-"} world {_core.World?.Time:0.000} anim {_creature.Visual.CurrentAnimation} overlays {OverlayNames} rate {_creature.Visual.PlaybackRate:0.00}");
			}
		}
		Sync(moveCamera);
	}

	/// <summary>Plays the standing idle, or a turn-in-place clip while the body turns.</summary>
	void PlayStanding(float dt)
	{
		IdleClip standing = Standing(IdleRole.Keyboard, dt);
		string? turn = Turn(dt, standing.Kind);
		if (turn is not null)
		{
			_idle.TurnClipPlaying(_core);
			_creature.Play(turn, loop: false, restart: _turner.TakeRestart());
			return;
		}
		PlayIdle(standing);
	}

	/// <summary>The turn-in-place clip toward the body's facing, or null while it does not turn.</summary>
	string? Turn(float dt, TurnAnimationKind kind) => _turner.Update(_core.World, _core, _creature,
		VisualTurning.Direction(_jumpShown ? _jumpFacing : _facing), dt, kind);

	int _serial;
	int _snapSerial;

	/// <summary>Follows the world's shown jump: the model's offset and facing while it shows.</summary>
	void StepJump()
	{
		_jumpShown = _core.ShownJump(out Vector3 from, out float facing);
		// The two serials are summed, so a change in either one registers as a new jump for the
		// landing tracker.
		JumpDraw drew = _jumps.Step(_core.JumpSerial + _core.ShownJumpSerial);
		// The offset is how far the shown jump sits from the creature's real position. It is zero
		// when the jump is shown at that position.
		_jumpOffset = from - _core.Position;
		_jumpFacing = facing;
		if (drew != JumpDraw.None && _core.World is { Trace: true })
			ConsoleLog.Print($"jump draw: {_core.Tag} {drew} at ({from.X:0.00}, {from.Y:0.00}){(_jumpShown ? " (shown before it runs)" : "")}");
	}

	/// <summary>Drops the jump state when a creature is taken over.</summary>
	void ForgetJumps()
	{
		_jumps = new JumpLanding();
		_jumpOffset = default;
		_jumpShown = false;
	}

	Vector2 ReadInput(float dt)
	{
		Vector2 intent = default;
		if (_camera.Current)
		{
			if (Held("ActionUp", Key.W)) intent.Y += 1;
			if (Held("ActionDown", Key.S)) intent.Y -= 1;
			if (Held("ActionRight", Key.C)) intent.X += 1;
			if (Held("ActionLeft", Key.Z)) intent.X -= 1;
			Vector2 stick = PadSticks.Left;
			// A deflected stick replaces the keys entirely. Its Y is negated so that pushing up
			// drives forward, like W.
			if (stick != default) intent = new Vector2(stick.X, -stick.Y);
		}
		// Scripted input replaces both the keys and the stick, and works even when the camera is
		// not current.
		if (ScriptedInput.Count > 0)
		{
			(Vector2 keys, float seconds) = ScriptedInput[0];
			intent = keys;
			// Each frame removes dt from the head entry. An entry with no more than dt left is
			// removed whole, and the surplus does not carry into the next entry.
			if (seconds > dt) ScriptedInput[0] = (keys, seconds - dt);
			else ScriptedInput.RemoveAt(0);
			if (ScriptedInput.Count == 0)
				ConsoleLog.Print($"autorun: done at {_position} facing {Mathf.RadToDeg(_facing):0.0}");
		}
		// A fade drops scripted input as well as the keys, but the scripted time is still spent.
		if (FadeStopsKeys?.Invoke() ?? false) intent = default;

		if (_camera.Current)
		{
			// Mouse look and the primary button shape the forward axis.
			intent.Y = Pelbenia.Core.World.MouseControls.ForwardAxis(intent.Y, _camera.MouseLook,
				HeldInput.ButtonHeld(MouseButtons.Primary));
		}
		// A pending transition zeroes everything read above, the mouse-shaped forward axis
		// included.
		bool stunned = _core.World?.TransitionPending ?? false;
		return stunned ? default : intent;
	}

	/// <summary>A held gameplay action, or its default key when no bindings are set.</summary>
	bool Held(string action, Key fallback) =>
		Keys?.IsHeld(action, Pelbenia.Core.Game.InputContexts.PC) ?? Godot.Input.IsKeyPressed(fallback);

	public KeyBindings? Keys { get; set; }

	float _cameraHeading;

	DriveStep DriveStep(Vector2 input, float dt)
	{
		Godot.Vector3 flat = _camera.FlatForward;
		// Godot's forward is -Z, so the flat forward is negated to land on the same heading
		// convention as the creature's facing.
		_cameraHeading = MathF.Atan2(-flat.X, -flat.Z);
		bool walking = Keys?.IsHeld("WALKMODIFY", Pelbenia.Core.Game.InputContexts.PC) ?? false;
		// The drive parameters reload only when the movement factor changes.
		if (_core.MovementFactorClamped != _driveFactor)
			UpdateFocusHeight();
		DriveParameters drive = KeyboardMovement.FrameDrive(_driveParameters, _core);
		return _drive.Update(new System.Numerics.Vector2(input.X, input.Y), walking, _cameraHeading, _turner.Facing, drive,
			Style, dt);
	}

	/// <summary>Applies one keyboard drive step: the facing, the speed, the move over the walkmesh and the clip.</summary>
	void ApplyDrive(DriveStep step, Vector2 input, float dt)
	{
		_facing = step.Facing;
		_turner.Snap(step.Facing);
		// Only a positive speed latches the run state. Coming to rest keeps the last latched
		// value.
		_core.DriveSpeed = step.Speed; // the visual's clip rate reads this
		_core.DriveRunning = DriveRuns(step.Speed);
		if (step.Speed > 0)
		{
			_core.MovementTakesClip();
			_core.DriveRunLatched = _core.DriveRunning;
		}
		if (step.Distance > 0)
		{
			// With a world the move goes through KeyboardSlide. Otherwise it uses the plain
			// walkmesh move with the visual's radius.
			_position = _core.World is { } world
				? KeyboardSlide.Move(
					world, _core, _walkmesh,
					_position,
					new System.Numerics.Vector2(-MathF.Sin(step.MoveFacing), MathF.Cos(step.MoveFacing)) * step.Distance,
					dt)
				: _walkmesh.Move(
					_position,
					new System.Numerics.Vector2(-MathF.Sin(step.MoveFacing), MathF.Cos(step.MoveFacing)) * step.Distance,
					_creature.Radius);
		}
		PlayMovementClip(step.Speed, dt);
		// _movedSinceBusy is cleared while actions run, so this prints once per stretch of motion
		// after them.
		if (TraceDrive && step.Distance > 0 && !_movedSinceBusy)
		{
			// The first stretch of player motion after the creature's actions have been running.
			_movedSinceBusy = true;
			ConsoleLog.Print($"drive: moves again at world {_core.World?.Time:0.000} (busy until {_lastBusyTime:0.000}) speed {step.Speed:0.00}");
		}
		if (TraceDrive)
		{
			_traceTime += dt;
			if (_traceTime >= _traceNext)
			{
				_traceNext = _traceTime + 0.1f;
				ConsoleLog.Print($"drive: t {_traceTime:0.000} input {input} pos ({_position.X:0.00}, {_position.Y:0.00}) facing {Mathf.RadToDeg(_facing):0.0} camera {Mathf.RadToDeg(_cameraHeading):0.0} speed {step.Speed:0.00} world {_core.World?.Time:0.000} anim {_creature.Visual.CurrentAnimation} overlays {OverlayNames} rate {_creature.Visual.PlaybackRate:0.00}");
			}
		}
	}

	void Coast(float dt)
	{
		if (_core.FacingSnapSerial != _snapSerial)
		{
			_snapSerial = _core.FacingSnapSerial;
			_turner.Snap(_facing);
		}
		DriveStep step = DriveStep(default, dt);
		_facing = step.Facing;
		_turner.Snap(step.Facing);
		_core.DriveSpeed = step.Speed;
		_core.DriveRunning = DriveRuns(step.Speed);
		// A dialog animation holds the body in place while the drive coasts down.
		bool moves = step.Distance > 0
			&& !(_core.World is { } world && _core.PlaysDialogAnimation(world));
		if (moves && _core.World is { } field)
			_position = KeyboardSlide.Move(field, _core, _walkmesh, _position,
				new System.Numerics.Vector2(-MathF.Sin(step.MoveFacing), MathF.Cos(step.MoveFacing)) * step.Distance, dt);
		else if (moves)
			_position = _walkmesh.Move(_position,
				new System.Numerics.Vector2(-MathF.Sin(step.MoveFacing), MathF.Cos(step.MoveFacing)) * step.Distance,
				_creature.Radius);
		// A scripted clip during the coast hands the visual to ActionStep. ActionStep rereads the
		// pose from the creature, so Sync writes the coasted pose first.
		if (_core.Animation is not null)
		{
			// The scripted clip drives the visual through the world-driven step.
			Sync();
			_coasting = true; // the world-driven trace stays out of the coast's trace
			ActionStep(dt, moveCamera: true);
			_coasting = false;
		}
		else
		{
			PlayMovementClip(step.Speed, dt);
			Sync();
		}
		if (TraceDrive)
		{
			_traceTime += dt;
			// The last line is printed as soon as the drive comes to rest, even before 0.1 s has
			// passed.
			if (_traceTime >= _traceNext || !_drive.Active)
			{
				_traceNext = _traceTime + 0.1f;
				ConsoleLog.Print($"drive: t {_traceTime:0.000} coast (GUI mode) pos ({_position.X:0.00}, {_position.Y:0.00}) facing {Mathf.RadToDeg(_facing):0.0} speed {step.Speed:0.00} v {_drive.Velocity.Length():0.00} scripted {_core.Animation ?? "-"} anim {_creature.Visual.CurrentAnimation} rate {_creature.Visual.PlaybackRate:0.00}{(_drive.Active ? "" : " (at rest)")}");
			}
		}
	}

	/// <summary>The injured walk or run clip, when the creature is injured and its model has the clip.</summary>
	string? InjuredClip(bool run)
	{
		if (_core.World is not { } world || !CombatRules.Injured(world, _core)) return null;
		// This returns null unless the creature counts as injured and its model resolves the clip.
		string? clip = CombatRules.Clip(world, _core, run ? 10094 : 10093);
		return clip is not null && _creature.Resolve(clip) is not null ? clip : null;
	}

	InjuredMotionClip? InjuredMotion(bool run) => _core.World is not { } world ? null
		: CombatRules.InjuredMotion(world, _core, run, _hasClip ??= name => _creature.Resolve(name) is not null);

	/// <summary>The weapon-dependent movement clips.</summary>
	readonly WeaponMotionClips _weaponClips = new();

	WeaponMotionClips WeaponClips()
	{
		_weaponClips.Refresh(_core.World, _core, _creature, _hasClip ??= name => _creature.Resolve(name) is not null);
		return _weaponClips;
	}

	MotionClipChoice MotionChoice(bool run, InjuredMotionClip? injured) => WeaponClips().Choose(
		run, injured, injured is null ? CreatureView.StealthClip(_core, _creature) : null);

	/// <summary>Whether this frame's drive speed plays the run clip.</summary>
	bool DriveRuns(float speed) => KeyboardMovement.ClipFor(speed, _driveParameters,
		_core.StealthMovement) == MovementClip.Run;

	/// <summary>
	/// Plays the walk or run cycle a keyboard drive speed stands on, at the rate the speed and the
	/// clip's length give; a limping body plays at its limp rate. Standing still plays the idle.
	/// </summary>
	void PlayMovementClip(float speed, float dt)
	{
		bool stealth = _core.StealthMovement;
		MovementClip clip = KeyboardMovement.ClipFor(speed, _driveParameters, stealth);
		// A neutral drive speed plays the ambient idle and leaves the idle running.
		if (clip == MovementClip.Idle) { PlayIdle(Standing(IdleRole.Keyboard, dt)); return; }
		InterruptIdle();
		// The clip speed is derived from the drive speed and used only for the playback rate. The
		// run or walk choice is made from the raw speed above.
		speed = KeyboardMovement.ClipSpeed(speed, _driveParameters, stealth);
		bool running = clip == MovementClip.Run;
		InjuredMotionClip? injured = InjuredMotion(running);
		string name = MotionChoice(running, injured).Name;
		ClipBinding? bound = _creature.Resolve(name);
		float rate = bound is { Clip.Length: > 0 }
			? injured is { WalkPaced: true }
				? CombatRules.LimpRate(_driveParameters, bound.Clip.Length)
				: KeyboardMovement.ClipPlaybackRateFromClipLength(clip, speed, bound.Clip.Length, _driveParameters)
			: 1f;
		_creature.Play(name, loop: true, rate: rate);
	}

	/// <summary>
	/// Walks the click-to-move path one frame and plays its walk or run clip; arrives at the end or
	/// in range of the target, and fails on an aborted walk or one stuck too long.
	/// </summary>
	void FollowStep(float dt)
	{
		// Without a world the walk arrives at once instead of failing.
		if (_core.World is not { } world) { Arrive(); return; }
		Vector3 before = _position;
		bool walking = !_core.PathStepRuns;
		float speed = walking ? _core.EffectiveWalkSpeed : _core.EffectiveRunSpeed;
		var step = _path!.Step(world, _core, _position, _path.FrameDistance(_core, _position, speed, dt),
			_pathTarget, 0, false);
		// WalkmeshBlocked still counts as moving along the path for the leader flag. Only Arrived,
		// DestinationOccupied and Aborted clear it.
		_core.LeaderPathMoving = step.Status is PathStepStatus.Moving or PathStepStatus.WalkmeshBlocked;
		_position = step.Position;
		if (step.Direction != System.Numerics.Vector2.Zero)
			_facing = MathF.Atan2(-step.Direction.X, step.Direction.Y);
		// A limping run turns as a walk.
		Turn(dt, walking || InjuredMotion(true)?.Name is not null ? TurnAnimationKind.Other : TurnAnimationKind.Running);
		if (step.Status is PathStepStatus.Moving or PathStepStatus.WalkmeshBlocked)
		{
			// The speed this frame actually moved over the ground.
			float frameSpeed = dt > 0
				? System.Numerics.Vector2.Distance(new System.Numerics.Vector2(before.X, before.Y), new System.Numerics.Vector2(_position.X, _position.Y)) / dt
				: -1f;
			if (walking)
				PlayPathWalkClip(_path.PlanarRemainingLength(_position), dt, frameSpeed);
			else
				PlayPathClip(_path.PlanarRemainingLength(_position), dt, frameSpeed);
		}
		if (TraceDrive)
		{
			_traceTime += dt;
			if (_traceTime >= _traceNext || step.Status != PathStepStatus.Moving)
			{
				_traceNext = _traceTime + 0.1f;
				ConsoleLog.Print($"path: t {_traceTime:0.000} pos ({_position.X:0.00}, {_position.Y:0.00}) facing {Mathf.RadToDeg(_facing):0.0} model {Mathf.RadToDeg(_turner.Facing):0.0} speed {System.Numerics.Vector2.Distance(new System.Numerics.Vector2(before.X, before.Y), new System.Numerics.Vector2(_position.X, _position.Y)) / MathF.Max(dt, 1e-6f):0.00} anim {_creature.Visual.CurrentAnimation} rate {_creature.Visual.PlaybackRate:0.00} factor {_core.SpeedFactor:0.000} ease {_core.PathClipEase:0.000} {step.Status} bumps {_path?.Bumps} next {_path?.Path?.Count switch { > 0 => _path.Path[0].ToString("0.00"), _ => "-" }}");
			}
		}
		// The range check runs after Sync so that it sees the position written this frame. It can
		// end the walk before the step's own status is handled.
		if (_pathInRange is { } found)
		{
			Sync();
			if (found()) { Arrive(); return; }
		}
		switch (step.Status)
		{
			case PathStepStatus.Arrived:
			case PathStepStatus.DestinationOccupied:
				Arrive();
				break;
			case PathStepStatus.Aborted:
				Fail(true);
				break;
			default:
				// A WalkmeshBlocked step that still shifts the body resets the stuck time, as any Moving
				// step does.
				if (step.Status == PathStepStatus.WalkmeshBlocked && Vector3.DistanceSquared(before, _position) < 1e-6f)
				{
					_stuck += dt;
					if (_stuck > StuckTime) Fail(false);
				}
				else
				{
					_stuck = 0;
				}
				break;
		}
	}

	/// <summary>
	/// Plays the path's run: a limping body's limp walk, otherwise the run, walk and start clips the
	/// path-run player blends by the frame's speed.
	/// </summary>
	void PlayPathClip(float remaining, float dt, float frameSpeed)
	{
		InterruptIdle();
		_core.UpdatePathClip(true, remaining, dt, frameSpeed);
		GameWorld? world = _core.World;
		if (InjuredMotion(true) is { } limp && limp.WalkPaced && limp.Name is not null)
		{
			string walking = limp.Name;
			float walkFrames = _creature.Resolve(walking)?.Clip.Length ?? 0;
			_creature.Play(walking, true, rate: CombatRules.LimpRate(_driveParameters, walkFrames));
			return;
		}
		string? run = InjuredClip(true);
		var clips = WeaponClips();
		string intoRun = run ?? clips.Run;
		string intoWalk = run is not null ? InjuredClip(false) ?? clips.Walk : clips.StandInWalk(_core.RunShowsWalk);
		// An injured run starts from the PauseId clip when the model has one, otherwise from
		// pause1. An uninjured run starts from its walk clip.
		string gaitStart = run is null
			? intoWalk
			: Resolvable(world is not null ? CombatRules.Clip(world, _core, PauseId) : null, "pause1");
		CreatureView.PlayPathRun(_creature, _core, intoRun, intoWalk, gaitStart, run is not null);
	}

	/// <summary>Plays the path's walk cycle at the rate the path's clip speed gives.</summary>
	void PlayPathWalkClip(float remaining, float dt, float frameSpeed)
	{
		InterruptIdle();
		_core.UpdatePathClip(false, remaining, dt, frameSpeed);
		string clip = MotionChoice(false, InjuredMotion(false)).Name;
		float clipFrames = _creature.Resolve(clip)?.Clip.Length ?? 0;
		_creature.Play(clip, true, rate: PathClipRules.SpeedRate(_core.PathClipSpeed, clipFrames,
			_core.WalkLoopDistance));
	}

	string Resolvable(string? name, string fallback) =>
		name is not null && _creature.Resolve(name) is not null ? name : fallback;

	/// <summary>The walk failed: the path is dropped, the body idles, and the failure callback runs.</summary>
	void Fail(bool aborted)
	{
		// The callback is taken before CancelPath clears it and invoked last. A callback that
		// starts a new path is therefore not wiped by this method.
		Action<bool>? done = _onFail;
		CancelPath();
		InterruptIdle();
		PlayIdle(Standing(IdleRole.Keyboard, 0));
		done?.Invoke(aborted);
	}

	void Arrive()
	{
		// Same order as Fail: take the callback, clear the path, settle the idle, then invoke.
		Action? done = _onArrive;
		CancelPath();
		InterruptIdle();
		PlayIdle(Standing(IdleRole.Keyboard, 0));
		done?.Invoke();
	}

	/// <summary>
	/// Writes the position and facing to the creature, moves the model and frames the camera on it.
	/// A scripted body shows no jump offset and is placed only when no cutscene placed it.
	/// </summary>
	void Sync(bool moveCamera = true)
	{
		_core.Position = _written = _position;
		_core.Facing = _writtenFacing = _facing;
		Vector3 visual = _position;
		// Only a body that is not scripted shows the jump offset. A scripted body drops the offset
		// and follows the logical facing directly.
		if (!_creature.Scripted) visual += _jumpOffset;
		if (!_creature.Scripted)
		{
			_creature.Visual.Position = GameSpace.V(visual);
			_creature.SetFacing(_turner.Facing);
		}
		else
		{
			_jumpOffset = default;
			// The turner is snapped so that no turn clip is pending once scripting ends.
			_turner.Snap(_facing);
			if (!_creature.CutscenePlaced)
			{
				_creature.Visual.Position = GameSpace.V(_position);
				_creature.SetFacing(_facing);
			}
		}
		if (moveCamera)
		{
			// The camera frames the shown position, jump offset included, raised by the focus
			// height.
			_camera.Target = GameSpace.ToGodot(visual + new Vector3(0, 0, _focusHeight));
			// The camera's up follows the model's own up axis.
			_camera.LeaderUp = GameSpace.N(_creature.Visual.Quaternion * Godot.Vector3.Back);
		}
	}
}
