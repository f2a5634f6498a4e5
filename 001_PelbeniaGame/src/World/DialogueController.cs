/*
 * Puts a running conversation on screen and feeds the player's input back into it. OnStarted
 * subscribes to the conversation's Changed and ShotChosen events. Each change compares the markers
 * last handled (entry serial, voice serial, stop count, animation list) with the conversation and
 * only acts on what moved: starting voice and lip sync, participant animations and reply rows.
 * Every frame, _Process applies voice stops, starts any lip clip waiting on its voice, slides the
 * letterbox bars, lays out the text and holds the orbit camera on a static camera, a model's
 * camera hook or a computed speaker shot. Computer conversations go to a separate panel instead.
 * Keyboard, mouse and controller input become skips or reply picks, held back while the bars slide
 * or the skip throttle applies.
 */
using System.Diagnostics;
using System.Globalization;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Dialogue;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// The conversation display and the input it listens to.
/// </summary>
public partial class DialogueController : Node
{
	private GameWorld _world = null!;
	/// <summary>
	/// Static cameras keyed by id; empty until Initialize fills it, so lookups before then find
	/// nothing.
	/// </summary>
	private IReadOnlyDictionary<int, GitCamera> _staticCameras = new Dictionary<int, GitCamera>();
	private IReadOnlyList<PickBody> _pickBodies = Array.Empty<PickBody>();
	private RoomPickGeometry _roomPick = RoomPickGeometry.Empty;
	/// <summary>
	/// Maps a game object to its creature view; the default returns null, so calls made before
	/// Initialize treat every object as having no creature.
	/// </summary>
	private Func<GameObject, Creature?> _creatureFor = _ => null;
	private Func<GameObject, Placeable?> _placeableFor = _ => null;

	/// <summary>The sound mixer the conversation's voice plays through.</summary>
	public SoundMixer? Mixer { get; set; }

	/// <summary>True while a conversation runs.</summary>
	public bool IsActive => _conversation is { Ended: false };

	/// <summary>True while a conversation that isn't a computer's runs.</summary>
	public bool InCameraConversation => _conversation is { Ended: false, IsComputer: false };

	/// <summary>The share of the view's height one letterbox bar covers, when drawn.</summary>
	public float? LetterboxShare
	{
		// Returns null when no conversation runs, the panel is hidden or no bar is drawn;
		// otherwise the drawn bar height over the visible height, e.g. 60 px of bar in a 720 px
		// view gives about 0.083.
		get
		{
			if (!IsActive || !_root.Visible || _barDrawn <= 0f)
			{
				return null;
			}
			float height = GetViewport().GetVisibleRect().Size.Y;
			// The negated comparison rejects a NaN height as well as zero or negative ones, so the
			// division below never runs on them.
			if (!(height > 0f))
			{
				return null;
			}
			return _barDrawn / height;
		}
	}

	private OrbitCamera _camera = null!;
	private Conversation? _conversation;
	/// <summary>
	/// The EntrySerial last handled by OnChanged; -1 marks that nothing has been handled yet.
	/// </summary>
	private int _shownEntry = -1;
	/// <summary>
	/// Creatures this controller has marked Scripted, kept so ReleaseScripted can unmark those the
	/// next animation list no longer drives.
	/// </summary>
	private readonly HashSet<Creature> _scripted = new();
	/// <summary>
	/// Stopwatch timestamp of the last voice start while tracing; -1 means no voice is being
	/// watched and TraceVoiceProgress is skipped.
	/// </summary>
	private long _voiceWatch = -1;
	/// <summary>
	/// Compared by reference, so two animation records with equal values still count as different;
	/// StartAnimations does not replay a clip whose record is already in here.
	/// </summary>
	private HashSet<ParticipantAnimation> _startedClips = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Placeables currently running a stunt; each one stays here until ReleaseStuntPlaceables ends
	/// its stunt.
	/// </summary>
	private readonly HashSet<Placeable> _stuntPlaceables = new();
	/// <summary>
	/// Placeables the current animation list started; any stunt placeable missing from this set is
	/// released.
	/// </summary>
	private readonly HashSet<Placeable> _activePlaceables = new();
	/// <summary>
	/// Scratch list that ReleaseStuntPlaceables fills and empties in the same call.
	/// </summary>
	private readonly List<Placeable> _releasedPlaceables = new();
	private readonly DialogueShot _shot = new();

	private OneShotStreamPlayer _voice = null!;
	private Control _root = null!;
	private GuiResources _gui = null!;
	/// <summary>
	/// The eye, velocity, look direction and frame number from the last traced frame, compared
	/// against by TraceHeldCamera.
	/// </summary>
	private Vector3 _traceEye;
	private Vector3 _traceVelocity;
	private Vector3 _traceLook;
	private ulong _traceFrame;

	/// <summary>The chase camera and its listener from before a live feed took the view.</summary>
	private (Transform3D Transform, Vector3 Listener)? _chaseBeforeFeed;

	private const string TalkAnimation = "talk";

	/// <summary>
	/// Read once when the type loads: only the variable's presence is tested, not its value.
	/// </summary>
	private static readonly bool TraceCamera =
		System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_CAMERA") is not null;

	/// <summary>
	/// Wires the controller to the world and the scene. It has to run before the node processes,
	/// because _world, _camera, _voice, _root and the UI views are only set here.
	/// </summary>
	public void Initialize(GameWorld world, OrbitCamera camera, CanvasLayer ui,
		IEnumerable<GitCamera> staticCameras, Func<GameObject, Creature?> creatureFor,
		Func<GameObject, Placeable?> placeableFor, GuiResources gui,
		IReadOnlyList<PickBody> pickBodies, RoomPickGeometry roomPick)
	{
		_world = world;
		_pickBodies = pickBodies;
		_roomPick = roomPick;
		_gui = gui;
		_camera = camera;
		// GroupBy followed by First keeps the first camera of each id, so duplicate ids don't make
		// ToDictionary throw.
		_staticCameras = staticCameras.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
		_creatureFor = creatureFor;
		_placeableFor = placeableFor;
		_voice = new OneShotStreamPlayer { Name = "Voice" };
		AddChild(_voice);
		// Routes the voice player through the surround routing before any line plays.
		SurroundRouting.RouteVoice(_voice);
		BuildUi(ui);
		// Barks outside conversations get lip sync through the same StartLipSync path; _ExitTree
		// removes the handler.
		world.BarkLipStarted += OnBarkLip;
	}

	public override void _ExitTree()
	{
		_world.BarkLipStarted -= OnBarkLip;
		_stuntPlaceables.Clear();
		_activePlaceables.Clear();
		// _root and the computer panel are children of the UI layer, not of this node, so they
		// have to be queued for freeing here explicitly.
		_root?.QueueFree();
		// IsInstanceValid skips a panel that has already been freed.
		if (_computer is { } computer && IsInstanceValid(computer))
		{
			computer.QueueFree();
		}
	}

	/// <summary>
	/// Resets every per-conversation marker, so the first OnChanged below treats the entry, voice,
	/// stops and animations as new.
	/// </summary>
	internal void OnStarted(Conversation conversation)
	{
		_conversation = conversation;
		_shownEntry = -1;
		// A null here differs from any animation list, so the first change always starts the
		// animations.
		_shownAnimations = null;
		_shownVoice = _shownStops = 0;
		_pendingLip = null;
		conversation.Changed += OnChanged;
		conversation.ShotChosen += OnShotChosen;
		ResetBars();
		// Only conversations that aren't computer ones hold skips until the words show;
		// _pendingEntry -1 lets the first entry claim that hold.
		_textPending = !conversation.IsComputer;
		_pendingEntry = -1;
		_lineText = "";
		// _pelbeniaView is built in BuildUi, which is why Initialize must have run first.
		_pelbeniaView!.Forget();
		_nav.Reset();
		UpdateView();
		// The panel only appears for non-computer conversations whose PanelShown is set; _Process
		// turns it on later if PanelShown becomes true.
		_root.Visible = !conversation.IsComputer && conversation.PanelShown;
		if (conversation.IsComputer)
		{
			_computer!.Open(conversation);
		}
		// Calling OnChanged directly applies the conversation's current state at once, instead of
		// waiting for its first event.
		OnChanged(conversation);
	}

	/// <summary>Holds the static camera a line's shot names.</summary>
	private void OnShotChosen(Conversation conversation)
	{
		// Ignores events from a conversation other than the current one, computer conversations
		// and moments with no entry.
		if (conversation != _conversation || conversation.IsComputer || conversation.Entry is not { } entry)
		{
			return;
		}
		// Only angle 6 holds a static camera here. An entry whose camera animation lies in 1000
		// through 1727, while the dialog names a camera model, is left alone.
		if (conversation.ShotAngle != 6
			|| (entry.CameraAnimation is >= 1000 and < 1728 && conversation.Dialog.CameraModel.Length > 0))
		{
			return;
		}
		// An id with no matching static camera leaves the camera as it was.
		var camera = _staticCameras.GetValueOrDefault(entry.CameraId);
		if (camera is null)
		{
			return;
		}
		_lastStatic = camera;
		// Storing the field of view in _fov lets a later hook framing without its own field of
		// view keep using it.
		_camera.Hold(GameSpace.ToGodot(camera.Transform), _fov = camera.FieldOfView);
	}

	private void OnChanged(Conversation conversation)
	{
		// On end both handlers are removed. Stops and teardown only run if this is still the
		// current conversation, so a stale conversation ending can't tear down a newer one.
		if (conversation.Ended)
		{
			conversation.Changed -= OnChanged;
			conversation.ShotChosen -= OnShotChosen;
			if (_conversation == conversation)
			{
				ApplyVoiceStops(conversation);
				End();
			}
			return;
		}
		if (conversation.EntrySerial != _shownEntry)
		{
			_shownEntry = conversation.EntrySerial;
			// The first positive entry serial claims the pending text. A later, different entry
			// that arrives while text is still pending drops the hold. Example: start with
			// _pendingEntry -1; entry 1 sets it to 1; entry 2 clears _textPending.
			if (_textPending && _pendingEntry < 0 && _shownEntry > 0)
			{
				_pendingEntry = _shownEntry;
			}
			else if (_textPending && _pendingEntry > 0 && _pendingEntry != _shownEntry)
			{
				_textPending = false;
			}
			// Trace only: an entry with no voice of its own while the previous voice is still
			// playing.
			if (conversation.Entry is { VoiceResRef: { Length: 0 } } && _world.Trace && _voice.Playing)
			{
				var creature = _creatureFor(conversation.VoiceLipSpeaker!);
				string lip = creature is not null && IsInstanceValid(creature.Visual)
					&& creature.Visual.LipTime is { } lipTime
					? string.Create(CultureInfo.InvariantCulture,
						$"lip on {conversation.VoiceLipSpeaker} at {lipTime:0.00} s")
					: "no lip";
				ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
					$"[trace] dialogue unvoiced entry {conversation.EntrySerial}: voice carries on at " +
					$"{_voice.GetPlaybackPosition():0.00} s, {lip}"));
			}
		}
		// Stops are applied before a new voice starts; in the other order, a stop counted along
		// with the new voice would cut off the stream that was just started.
		ApplyVoiceStops(conversation);
		if (conversation.VoiceSerial != _shownVoice)
		{
			_shownVoice = conversation.VoiceSerial;
			using (Profiler.Scope("DialogueUI.Voice"))
			{
				StartVoice(conversation);
			}
		}
		// Compared by reference: a new list object restarts the animations even if its contents
		// are equal, while a list changed in place does not.
		if (!ReferenceEquals(conversation.Animations, _shownAnimations))
		{
			_shownAnimations = conversation.Animations;
			using (Profiler.Scope("DialogueUI.Animations"))
			{
				StartAnimations(conversation);
			}
		}
		// The text is empty whenever ShowsText is false. It goes to both views so switching the
		// look keeps the current line.
		_lineText = conversation.ShowsText ? conversation.Text : "";
		if (_message is not null)
		{
			_message.Text = _lineText;
		}
		_pelbeniaView!.SetLine(_lineText);
		using (Profiler.Scope("DialogueUI.Replies"))
		{
			ShowReplies(conversation);
		}
	}

	/// <summary>
	/// Tears down everything a conversation put on screen or on creatures and returns the camera to
	/// play.
	/// </summary>
	private void End()
	{
		_conversation = null;
		_shownEntry = -1;
		_shownAnimations = null;
		_root.Visible = false;
		_computer!.Close();
		_fade.Visible = false;
		_pendingLip = null;
		_chaseBeforeFeed = null;
		AudioListener.AfterFeed = null;
		// An empty keep set releases every scripted creature.
		ReleaseScripted(new HashSet<Creature>());
		_activePlaceables.Clear();
		// With the active set just cleared, every running stunt placeable is released.
		ReleaseStuntPlaceables();
		_startedClips.Clear();
		// Read before Release, so the camera is only rebuilt when the conversation had actually
		// held it.
		bool held = _camera.IsHeld;
		_camera.Release();
		_camera.BandHeight = null;
		// In combat the camera faces the leader toward the party focus; otherwise it is rebuilt
		// from the leader's facing.
		if (held && _world.Leader is { } leader)
		{
			if (_world.InCombatMode)
			{
				_camera.FaceInCombat(leader.Position, leader.PartyFocus?.Position);
				return;
			}
			_camera.Rebuild(leader.Facing);
		}
	}

	public override void _Process(double delta)
	{
		using (Profiler.Scope("DialogueController"))
		{
			// A local copy keeps the whole frame on one conversation even if a call below ends it.
			var conversation = _conversation;
			if (conversation is null || conversation.Ended)
			{
				return;
			}
			if (_voiceWatch >= 0 && _world.Trace)
			{
				TraceVoiceProgress(conversation);
			}
			// Runs every frame as well as on Changed, because stops and voice playback can change
			// between events; a waiting lip clip starts as soon as the voice reports Playing.
			ApplyVoiceStops(conversation);
			StartPendingLip();
			// Refreshes the reply rows when the speaking flag flips without a Changed event.
			if (conversation.IsSpeaking != _shownSpeaking)
			{
				ShowReplies(conversation);
			}
			RefreshNumbers(conversation);
			// Computer conversations skip the letterbox: no bars, fade, layout or speaker camera,
			// only the feed camera.
			if (conversation.IsComputer)
			{
				_computer!.UpdateFeed(conversation);
				var padCommand = _nav.Tick(delta);
				if (padCommand != UiNavCommand.None)
				{
					Pad(conversation, padCommand);
				}
				UpdateAnimations(conversation);
				UpdateComputerCamera(conversation);
				return;
			}
			// While the panel is hidden, nothing below runs, including animation placement and the
			// camera.
			if (!conversation.PanelShown)
			{
				return;
			}
			if (!_root.Visible)
			{
				_root.Visible = true;
			}
			// The look preference is checked every frame, so a change takes effect in the middle
			// of a line.
			UpdateView();
			var command = _nav.Tick(delta);
			if (command != UiNavCommand.None)
			{
				Pad(conversation, command);
			}
			// The real delta is passed here so the bars advance their slide; other callers pass 0
			// to reflow without sliding.
			Layout(delta);
			UpdateFade(conversation);
			UpdateAnimations(conversation);
			UpdateCamera(conversation);
			if (TraceCamera && _camera.IsHeld)
			{
				TraceHeldCamera(conversation, delta);
			}
		}
	}

	/// <summary>
	/// Traces a frame of the held camera's motion: its movement, the turn
	/// between frames, and the line's own time.
	/// </summary>
	private void TraceHeldCamera(Conversation conversation, double delta)
	{
		// Returns 0 for near-zero vectors, where normalising would give no usable direction.
		static float Deg(Vector3 a, Vector3 b)
		{
			if (a.LengthSquared() < 1e-12f || b.LengthSquared() < 1e-12f)
			{
				return 0f;
			}
			return Mathf.RadToDeg(a.Normalized().AngleTo(b.Normalized()));
		}

		var transform = _camera.GlobalTransform;
		var eye = GameSpace.V(GameSpace.ToGame(transform.Origin));
		var look = GameSpace.V(GameSpace.ToGame(-transform.Basis.Z));
		var frame = Engine.GetProcessFrames();
		// A line is only printed for consecutive frames with positive delta; after a gap the
		// velocity resets to zero instead of showing one huge jump.
		bool fresh = frame == _traceFrame + 1 && delta > 0;
		// Example: an eye that moved 0.1 units in a 1/60 s frame gives a speed of 6 units per
		// second.
		var velocity = fresh ? (eye - _traceEye) / (float)delta : Vector3.Zero;
		if (fresh)
		{
			ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
				$"camera: frame={frame} dt={delta * 1000:0.00}ms " +
				$"line={conversation.LineTime:0.0000} cam={conversation.CameraTime:0.0000} " +
				$"eye={eye.X:0.000},{eye.Y:0.000},{eye.Z:0.000} " +
				$"step={(eye - _traceEye).Length():0.0000} dv={(velocity - _traceVelocity).Length():0.000} " +
				$"turn={Deg(_traceVelocity, velocity):0.00} viewturn={Deg(_traceLook, look):0.000}"));
		}
		_traceEye = eye;
		_traceVelocity = velocity;
		_traceLook = look;
		_traceFrame = frame;
	}

	/// <summary>
	/// A computer conversation's camera: the live feed's static camera while
	/// a feed is up, and the listener back at the chase camera once it's down.
	/// </summary>
	private void UpdateComputerCamera(Conversation conversation)
	{
		// The computer view has no letterbox band.
		_camera.BandHeight = null;
		var feed = conversation.LiveFeed;
		if (feed is null)
		{
			// When the feed drops, the listener is sent back to the saved chase listener once; the
			// AfterFeed check stops this from repeating every frame, and the camera itself stays
			// held.
			if (_camera.IsHeld && _chaseBeforeFeed is { } chase && AudioListener.AfterFeed is null)
			{
				AudioListener.AfterFeed = chase;
				if (_world.Trace)
				{
					ConsoleLog.Print("[trace] dialogue feed down: listener back at the chase listener " +
						FormatGame(chase.Listener));
				}
			}
			return;
		}
		// A feed naming an unknown camera falls back to the static camera last held.
		var camera = _staticCameras.GetValueOrDefault(feed.CameraId) ?? _lastStatic;
		if (camera is null)
		{
			return;
		}
		// A feed coming up clears any listener set by an earlier feed drop.
		if (AudioListener.AfterFeed is not null)
		{
			AudioListener.AfterFeed = null;
			if (_world.Trace)
			{
				ConsoleLog.Print("[trace] dialogue feed up: listener at the feed camera");
			}
		}
		// The chase transform is only captured before the first hold, so later feed frames don't
		// overwrite it with the feed camera's own transform.
		if (!_camera.IsHeld)
		{
			var before = _camera.GlobalTransform.Orthonormalized();
			_chaseBeforeFeed = (before, AudioListener.Lean(before.Origin, _camera.Target));
		}
		_lastStatic = camera;
		_camera.Hold(GameSpace.ToGodot(camera.Transform), _fov = camera.FieldOfView);
	}

	private static string FormatGame(Vector3 godot)
	{
		// Converts from Godot axes to game axes before printing, so traces read in game
		// coordinates.
		var game = GameSpace.ToGame(godot);
		return string.Create(CultureInfo.InvariantCulture, $"({game.X:0.00}, {game.Y:0.00}, {game.Z:0.00})");
	}

	private void UpdateFade(Conversation conversation)
	{
		// Alpha comes from FadeAlpha and the colour from the fade's RGB; an alpha of 0 hides the
		// rectangle.
		float alpha = conversation.FadeAlpha;
		bool shown = alpha > 0f;
		if (shown)
		{
			var c = conversation.Fade.Color;
			var color = new Color(c.X, c.Y, c.Z, alpha);
			// The colour and visibility are only written when they change, not on every frame.
			if (_fade.Color != color)
			{
				_fade.Color = color;
			}
		}
		if (_fade.Visible != shown)
		{
			_fade.Visible = shown;
		}
	}

	private void StartVoice(Conversation conversation)
	{
		// Clears any lip clip still waiting on the previous voice.
		_pendingLip = null;
		PlayVoice(conversation.VoiceStream, conversation.VoiceResRef);
		if (conversation.VoiceLipSpeaker is not { } speaker || conversation.VoiceLip is not { } lip)
		{
			return;
		}
		// With no stream there is no audio to wait for, so the lip clip starts at once.
		if (conversation.VoiceStream is null)
		{
			StartLipSync(speaker, lip);
			return;
		}
		// Otherwise the lip clip waits: StartPendingLip tries now and then again every frame until
		// the voice reports Playing.
		_pendingLip = (speaker, lip);
		StartPendingLip();
	}

	/// <summary>Starts the waiting lip clip once its voice is playing.</summary>
	private void StartPendingLip()
	{
		if (_pendingLip is not { } pending || !_voice.Playing)
		{
			return;
		}
		_pendingLip = null;
		StartLipSync(pending.Speaker, pending.Lip);
	}

	private void StartLipSync(GameObject who, LipFile lip)
	{
		// Needs a creature with a valid visual and a resolvable "talk" binding; without either, no
		// lip plays.
		var creature = _creatureFor(who);
		if (creature is null || !IsInstanceValid(creature.Visual))
		{
			return;
		}
		var binding = creature.Resolve(TalkAnimation);
		if (binding is null)
		{
			return;
		}
		creature.Visual.StartLip(binding.Clip, lip);
	}

	private void OnBarkLip(CreatureObject who, LipFile lip)
	{
		StartLipSync(who, lip);
	}

	private void ApplyVoiceStops(Conversation conversation)
	{
		// Acts only when the stop count has moved; several increments between calls still cause
		// one stop pass.
		if (conversation.VoiceStops == _shownStops)
		{
			return;
		}
		_shownStops = conversation.VoiceStops;
		_pendingLip = null;
		// Paused streams are stopped too, not only playing ones.
		if (_voice.Playing || _voice.StreamPaused)
		{
			if (_world.Trace)
			{
				ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
					$"[trace] dialogue voice stopped at {_voice.GetPlaybackPosition():0.00} s" +
					$"{(_voice.StreamPaused ? " (held by the sound mode)" : "")}"));
			}
			_voice.StopStream();
		}
		// Stops the lip clip on the object the conversation names, separately from the voice.
		if (conversation.LipStoppedOn is { } stopped)
		{
			var creature = _creatureFor(stopped);
			if (creature is not null && IsInstanceValid(creature.Visual))
			{
				creature.Visual.StopLip();
			}
		}
	}

	private void PlayVoice(SoundFile? sound, string resRef)
	{
		// The previous voice is always stopped first, so a missing file also silences the line
		// before it.
		_voice.StopStream();
		if (sound is null)
		{
			if (_world.Trace)
			{
				ConsoleLog.Print("[trace] dialogue voice " + resRef + ": no such file, silent");
			}
			return;
		}
		// A sound that gives no stream leaves the voice silent, with no trace line.
		var stream = SoundStreams.From(sound, false);
		if (stream is null)
		{
			return;
		}
		_voice.Stream = stream;
		// The volume comes from the mixer's gain for the non-player chat group; with no mixer it
		// plays at 0 dB.
		_voice.VolumeDb = Mixer is { } mixer
			? SoundStreams.Db(mixer.StreamGain(SoundGroup.NonPlayerChat, 127, 1f, null))
			: 0f;
		// PlayIn can fail; the trace below reports that case as having no stream voice.
		bool started = _voice.PlayIn(Mixer, SoundGroup.NonPlayerChat);
		if (started)
		{
			// Only a voice that actually started is registered with the sound mode gate.
			SoundModeGate.Started(_voice, SoundGroup.NonPlayerChat, Mixer?.Modes, false, null);
		}
		if (_world.Trace)
		{
			ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
				$"[trace] dialogue voice {resRef} ({sound.Duration:0.00} s): " +
				$"{(started ? "started" : "no stream voice, silent")}, " +
				$"{Mixer?.Voices.PlayingStreams}/{Mixer?.Voices.CapacityStreams} streams, " +
				$"volume {_voice.VolumeDb:0.0} dB, mode {Mixer?.Modes.Current}, paused {_voice.StreamPaused}"));
		}
		// Starts the watch that TraceVoiceProgress uses to report how long the voice took to be
		// heard.
		if (started && _world.Trace)
		{
			_voiceWatch = Stopwatch.GetTimestamp();
			_voiceWatchLine = _conversation?.LineTime ?? 0f;
		}
	}

	/// <summary>Traces the moment the started voice is first heard.</summary>
	private void TraceVoiceProgress(Conversation conversation)
	{
		// Reports a voice that stopped before reaching any position, then stops watching.
		if (!_voice.Playing)
		{
			ConsoleLog.Print("[trace] dialogue voice stopped before it was heard");
			_voiceWatch = -1;
			return;
		}
		double position = _voice.GetPlaybackPosition();
		// Keeps waiting while the position is still 0; the first positive position is reported
		// once, as real time and line time since the start.
		if (position <= 0)
		{
			return;
		}
		double real = Stopwatch.GetElapsedTime(_voiceWatch).TotalSeconds;
		ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
			$"[trace] dialogue voice heard: position {position:0.000} s, {real:0.000} s real and " +
			$"{conversation.LineTime - _voiceWatchLine:0.000} s of line time after its start, " +
			$"paused {_voice.StreamPaused}, mode {Mixer?.Modes.Current}"));
		_voiceWatch = -1;
	}

	private void StartAnimations(Conversation conversation)
	{
		// Fresh sets are built for this list; they replace _startedClips and feed the release of
		// creatures that are no longer scripted.
		var scripted = new HashSet<Creature>();
		var started = new HashSet<ParticipantAnimation>(ReferenceEqualityComparer.Instance);
		// Cleared before the loop, so any stunt placeable this list doesn't start again is
		// released below.
		_activePlaceables.Clear();
		foreach (var animation in conversation.Animations)
		{
			// A participant with no creature view is tried as a placeable, which can only play a
			// stunt clip.
			var creature = _creatureFor(animation.Participant);
			if (creature is null)
			{
				var placeable = _placeableFor(animation.Participant);
				if (placeable is not null && StartPlaceableStunt(placeable, animation))
				{
					started.Add(animation);
				}
				continue;
			}
			// A stunt clip skips Resolve and plays at a position scale of 1; otherwise the
			// creature resolves the named clip and may return nothing.
			var binding = animation.StuntClip is { } stunt
				? new ClipBinding(stunt, 1f)
				: creature.Resolve(animation.Clip);
			if (binding is null)
			{
				continue;
			}
			creature.Scripted = true;
			// A creature counts as cutscene-placed when it plays a stunt or is placed at the
			// origin.
			creature.CutscenePlaced = animation.StuntClip is not null || animation.PlacesAtOrigin;
			SetStuntPlaced(creature, animation.PlacesAtOrigin);
			// A record that was already started under the previous list is not replayed, so an
			// animation that carries over keeps running.
			if (!_startedClips.Contains(animation))
			{
				creature.Visual.Play(binding.Clip, animation.Loops, binding.PositionScale,
					creature.CutscenePlaced ? 0f : null, true, false);
			}
			started.Add(animation);
			scripted.Add(creature);
		}
		// Order matters: swap the started set, release creatures not in the new set, end stunts
		// not restarted, then record the new scripted creatures.
		_startedClips = started;
		ReleaseScripted(scripted);
		ReleaseStuntPlaceables();
		_scripted.UnionWith(scripted);
		// Applies placement at once instead of waiting for the next frame.
		UpdateAnimations(conversation);
	}

	private bool StartPlaceableStunt(Placeable placeable, ParticipantAnimation animation)
	{
		// Needs a stunt clip and a PlayStunt that accepts it. The last argument asks for a restart
		// only when the record wasn't already started.
		if (animation.StuntClip is not { } clip
			|| !placeable.PlayStunt(clip, animation.Loops, animation.PlacesAtOrigin, !_startedClips.Contains(animation)))
		{
			return false;
		}
		SetStuntPlaced(placeable.Visual, animation.PlacesAtOrigin);
		_activePlaceables.Add(placeable);
		_stuntPlaceables.Add(placeable);
		return true;
	}

	private void ReleaseStuntPlaceables()
	{
		// Collects the stunts to release first, because removing from the set while iterating over
		// it would throw.
		foreach (var placeable in _stuntPlaceables)
		{
			if (!_activePlaceables.Contains(placeable))
			{
				_releasedPlaceables.Add(placeable);
			}
		}
		foreach (var placeable in _releasedPlaceables)
		{
			_stuntPlaceables.Remove(placeable);
			placeable.EndStunt();
			SetStuntPlaced(placeable.Visual, false);
		}
		// The scratch list is emptied so the next call starts clean.
		_releasedPlaceables.Clear();
	}

	/// <summary>
	/// Each frame, repositions every scripted creature that a stunt or origin placement drives.
	/// </summary>
	private void UpdateAnimations(Conversation conversation)
	{
		foreach (var animation in conversation.Animations)
		{
			var creature = _creatureFor(animation.Participant);
			if (creature is null || !creature.Scripted)
			{
				continue;
			}
			if (animation is { StuntModel: { } model, StuntClip: { } clip })
			{
				// If the creature's own model has the cutscene dummy bone, the visual stays at
				// identity; otherwise the stunt model's dummy node is sampled at the time since
				// the animation started, and the visual is moved there.
				if (creature.Visual.FindBone(CutsceneDummy) >= 0)
				{
					creature.Visual.Transform = Transform3D.Identity;
				}
				else if (NodePose.Sample(model, clip, CutsceneDummy, conversation.Clock - animation.StartedAt) is { } pose)
				{
					creature.Visual.Transform = GameSpace.T(pose);
				}
			}
			else if (animation.PlacesAtOrigin)
			{
				// Placement at the origin pins the visual's local transform to identity.
				creature.Visual.Transform = Transform3D.Identity;
			}
		}
	}

	private void ReleaseScripted(HashSet<Creature> keep)
	{
		// ToList takes a snapshot, because the loop removes from _scripted.
		foreach (var creature in _scripted.Where(c => !keep.Contains(c)).ToList())
		{
			creature.Scripted = false;
			SetStuntPlaced(creature, false);
			_scripted.Remove(creature);
		}
	}

	private static void SetStuntPlaced(Creature creature, bool placed)
	{
		SetStuntPlaced(creature.Visual, placed);
	}

	private static void SetStuntPlaced(Node3D? visual, bool placed)
	{
		// Only a visual whose parent is a room cull node carries the flag; other visuals are left
		// untouched.
		if (visual is not null && IsInstanceValid(visual) && visual.GetParent() is RoomCullNode room)
		{
			room.StuntPlaced = placed;
		}
	}

	private void UpdateCamera(Conversation conversation)
	{
		// _fov is reset for each new conversation so a field of view never carries over from the
		// last one.
		if (conversation != _fovConversation)
		{
			_fovConversation = conversation;
			_fov = null;
		}
		var entry = conversation.Entry;
		if (entry is null)
		{
			return;
		}
		// Order of precedence: placeable camera, then the model's camera hook, then a static
		// camera at angle 6, then a framed shot.
		if (conversation.PlaceableCamera is { } placeableCamera
			&& _staticCameras.GetValueOrDefault(placeableCamera) is { } fixedCamera)
		{
			_lastStatic = fixedCamera;
			_camera.Hold(GameSpace.ToGodot(fixedCamera.Transform), _fov = fixedCamera.FieldOfView);
			return;
		}
		if (conversation.CameraOnHook && conversation.CameraModel is { } model
			&& NodePose.Sample(model, conversation.CameraClip, "camerahook", conversation.CameraTime) is { } hook)
		{
			// Only a positive field of view on the entry replaces _fov; otherwise the hook keeps
			// the last one, which may be null.
			if (entry.CameraFieldOfView is { } fieldOfView && fieldOfView > 0f)
			{
				_fov = fieldOfView;
			}
			_camera.Hold(GameSpace.ToGodot(hook), _fov);
			return;
		}
		// Angle 5 reuses the last angle and does not store itself. Example: ShotAngle 6 and then 5
		// keeps angle 6.
		int angle = conversation.ShotAngle == 5 ? _lastAngle : conversation.ShotAngle;
		if (conversation.ShotAngle != 5)
		{
			_lastAngle = angle;
		}
		var shotEntry = conversation.ShotNode ?? entry;
		// Falls back to the static camera last held when the shot entry's camera id is unknown.
		if (angle == 6 && (_staticCameras.GetValueOrDefault(shotEntry.CameraId) ?? _lastStatic) is { } staticCamera)
		{
			_lastStatic = staticCamera;
			_camera.Hold(GameSpace.ToGodot(staticCamera.Transform), _fov = staticCamera.FieldOfView);
			return;
		}
		FrameSpeaker(conversation, angle);
	}

	/// <summary>Frames the speaker and the listener with the canned dialogue shot.</summary>
	private void FrameSpeaker(Conversation conversation, int angle)
	{
		// The shot's own speaker, listener and node take priority over the conversation's; without
		// all three, the camera isn't moved.
		if ((conversation.ShotSpeaker ?? conversation.Speaker) is not { } speaker
			|| (conversation.ShotListener ?? conversation.Listener) is not { } listener
			|| (conversation.ShotNode ?? conversation.Entry) is not { } entry)
		{
			return;
		}
		// The shot's remembered state is reset for each new conversation.
		if (conversation != _shotConversation)
		{
			_shotConversation = conversation;
			_shot.Reset();
		}
		// An entry counts as new by reference, which lets DialogueShot choose a fresh side or pair
		// only when the line changes.
		bool newEntry = !ReferenceEquals(entry, _shotEntry);
		_shotEntry = entry;
		var (eye, aim) = _shot.Compute(angle, speaker, listener, newEntry, conversation.Dialog.OldHitCheck,
			Participant, CastFor, entry.CamHeightOffset, entry.TarHeightOffset,
			CloseUpRange(conversation, entry, speaker));
		if (newEntry && _world.Trace)
		{
			string totals = _shot.PickedTotals is { } picked
				? $" (new pair, totals {picked.Item1}/{picked.Item2})"
				: "";
			ConsoleLog.Print($"[trace] dialogue shot: angle {angle} side {_shot.Side}{totals}" +
				$"{(_shot.Obstructed ? " obstructed" : "")} {speaker.Tag} -> {listener.Tag}, " +
				$"eye ({eye.X:0.00}, {eye.Y:0.00}, {eye.Z:0.00}) aim ({aim.X:0.00}, {aim.Y:0.00}, {aim.Z:0.00})");
		}
		var godotEye = GameSpace.ToGodot(eye);
		// Builds the camera at the eye, looking at the aim with world up, held at the dialogue
		// field of view.
		_camera.Hold(Transform3D.Identity.Translated(godotEye).LookingAt(GameSpace.ToGodot(aim), Vector3.Up),
			_fov = DialogueFieldOfView);
	}

	private ShotParticipant Participant(GameObject participant)
	{
		var creature = _creatureFor(participant);
		if (creature is not null && IsInstanceValid(creature.Visual))
		{
			// For a creature, the height is the camerahook bone's Z above the feet, e.g. feet at Z
			// 0 and the hook at 1.7 give 1.7; without the bone it is 1.5 and there is no hook
			// point.
			var position = GameSpace.ToGame(creature.Visual.GlobalPosition);
			int bone = creature.Visual.FindBone("camerahook");
			if (bone >= 0)
			{
				var hook = GameSpace.ToGame(creature.Visual.Skeleton.GlobalTransform
					* creature.Visual.Skeleton.GetBoneGlobalPose(bone).Origin);
				return new ShotParticipant(position, hook.Z - position.Z, hook);
			}
			return new ShotParticipant(position, 1.5f, null);
		}
		// For anything else, the camerahook node of the first pick part is used when there is one,
		// with the object's position and a height of 1.5.
		System.Numerics.Vector3? point = null;
		var body = BodyOf(participant);
		if (body?.Parts is { Count: > 0 } parts
			&& Interactable.NodePoint(parts[0].Root, "camerahook") is { } node)
		{
			point = GameSpace.ToGame(node);
		}
		return new ShotParticipant(participant.Position, 1.5f, point);
	}

	private PickBody? BodyOf(GameObject participant)
	{
		// A linear search by reference; it returns null when the object has no pick body.
		var bodies = _pickBodies;
		for (int i = 0; i < bodies.Count; i++)
		{
			if (ReferenceEquals(bodies[i].Core, participant))
			{
				return bodies[i];
			}
		}
		return null;
	}

	private DialogueShot.Cast CastFor(GameObject speaker, GameObject listener)
	{
		// The closure captures the speaker and listener, so each cast knows whose bodies only
		// block with held items.
		return new DialogueShot.Cast((from, to) => Cast(speaker, listener, from, to));
	}

	/// <summary>
	/// Casts the shot's line of sight through the rooms and the bodies; the
	/// speaker and the listener block it only with what they hold.
	/// </summary>
	private ShotCastResult Cast(GameObject speaker, GameObject listener,
		System.Numerics.Vector3 from, System.Numerics.Vector3 to)
	{
		// A line of zero length can't hit anything.
		if (System.Numerics.Vector3.DistanceSquared(from, to) <= 0f)
		{
			return ShotCastResult.Clear;
		}
		float fraction = 1f;
		var hit = ShotHit.None;
		PickRoom room = default;
		// The room test shortens the fraction to its hit. The same fraction goes by ref to each
		// body below, so every test only counts hits nearer than the nearest so far.
		if (_roomPick.Intersect(from, to, ref fraction, out room))
		{
			hit = ShotHit.Room;
		}
		var godotFrom = GameSpace.ToGodot(from);
		var godotTo = GameSpace.ToGodot(to);
		var bodies = _pickBodies;
		for (int i = 0; i < bodies.Count; i++)
		{
			var body = bodies[i];
			// Disabled bodies and destroyed objects are ignored.
			if (body.Disabled || body.Core is not { Destroyed: false } core)
			{
				continue;
			}
			bool participant = ReferenceEquals(core, speaker) || ReferenceEquals(core, listener);
			var weapons = participant ? _creatureFor(core)?.Weapons : null;
			var parts = body.Parts;
			bool isCreature = core is CreatureObject;
			for (int j = 0; j < parts.Count; j++)
			{
				// The speaker and listener only block the shot with items in their hands, never
				// with their own bodies.
				if (participant && !IsHandItem(weapons, parts[j].Root))
				{
					continue;
				}
				if (parts[j].InOtherCasts && parts[j].Intersect(godotFrom, godotTo, ref fraction, !isCreature))
				{
					hit = ShotHit.Model;
				}
			}
		}
		return new ShotCastResult(hit, fraction);
	}

	private static bool IsHandItem(IReadOnlyList<StaticModel>? weapons, Node3D root)
	{
		// With no weapon list, no part counts as a hand item.
		if (weapons is null)
		{
			return false;
		}
		for (int i = 0; i < weapons.Count; i++)
		{
			if (ReferenceEquals(weapons[i].Root, root))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>The close-up range of the speaker's dialogue animation on the entry, or zero.</summary>
	private float CloseUpRange(Conversation conversation, DialogNode entry, GameObject speaker)
	{
		foreach (var animation in entry.Animations)
		{
			// Dialogue animations numbered 10000 and up index the dialoganimations table at that
			// number minus 10000, e.g. 10003 reads row 3. The speaker's first such animation wins,
			// and a missing value gives 0.
			if (animation.Animation >= 10000
				&& ReferenceEquals(conversation.Participant(animation.Participant), speaker))
			{
				return _world.Data.Get2DA("dialoganimations")
					.GetFloat(animation.Animation - 10000, "cu_pb_range") ?? 0f;
			}
		}
		return 0f;
	}

	public override void _Input(InputEvent @event)
	{
		var conversation = _conversation;
		// Handled in _Input, which Godot runs before the GUI, so the computer panel's controls
		// can't swallow the left click that skips.
		if (conversation is { Ended: false, IsComputer: true } && _computer!.Pelbenia
			&& @event is InputEventMouseButton { Pressed: true } mouse
			&& mouse.ButtonIndex == MouseButtons.Primary
			&& (conversation.IsContinueOnly || conversation.IsSpeaking))
		{
			TrySkip(conversation, "left click on the terminal");
			GetViewport().SetInputAsHandled();
		}
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		var conversation = _conversation;
		if (conversation is null || conversation.Ended)
		{
			return;
		}
		// Every controller event is consumed while a conversation runs, even one that maps to no
		// command.
		if (@event is InputEventJoypadButton or InputEventJoypadMotion)
		{
			var command = _nav.Feed(@event);
			if (command != UiNavCommand.None)
			{
				Pad(conversation, command);
			}
			GetViewport().SetInputAsHandled();
			return;
		}
		switch (@event)
		{
			// Placed before the skip case: with replies shown, Enter picks the selected row
			// instead of skipping.
			case InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter } key
				when RepliesShown:
			{
				int selected = SelectedReply;
				if (selected >= 0)
				{
					TryPick(conversation, selected, KeyName(key));
				}
				break;
			}
			// Echo is allowed here, so holding Up or Down keeps moving the selection.
			case InputEventKey { Pressed: true, Keycode: Key.Up or Key.Down } key when RepliesShown:
				MoveSelection(key.Keycode == Key.Down ? 1 : -1);
				break;
			// Keys 1 to 9 become numbers 1 to 9; NumberKey maps the shown number to a reply index,
			// or -1 when none matches. They go through Pick directly, without TryPick's throttle
			// check.
			case InputEventKey { Pressed: true, Echo: false, Keycode: >= Key.Key1 and <= Key.Key9 } key:
				if (RepliesShown)
				{
					int index = NumberKey((int)(key.Keycode - Key.Key1) + 1);
					if (index >= 0)
					{
						Pick(conversation, index, KeyName(key));
					}
				}
				break;
			case InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter or Key.Space } key
				when conversation.IsContinueOnly || conversation.IsSpeaking:
				TrySkip(conversation, KeyName(key));
				break;
			case InputEventMouseButton { Pressed: true } mouse
				when mouse.ButtonIndex == MouseButtons.Primary
					&& (conversation.IsContinueOnly || conversation.IsSpeaking):
				TrySkip(conversation, "left click");
				break;
			// Events not handled here are left unmarked for other nodes.
			default:
				return;
		}
		GetViewport().SetInputAsHandled();
	}

	/// <summary>A controller command: moves the selection, picks, or goes on.</summary>
	private void Pad(Conversation conversation, UiNavCommand command)
	{
		// Accept and Start pick the selected row while replies are up; otherwise they continue a
		// line that is speaking or offers only a continue.
		switch (command)
		{
			case UiNavCommand.Up or UiNavCommand.Down:
				if (RepliesShown)
				{
					MoveSelection(command == UiNavCommand.Down ? 1 : -1);
				}
				break;
			case UiNavCommand.Accept or UiNavCommand.Start:
				if (RepliesShown)
				{
					int selected = SelectedReply;
					if (selected >= 0)
					{
						TryPick(conversation, selected, PadName(command));
					}
				}
				else if (conversation.IsContinueOnly || conversation.IsSpeaking)
				{
					TrySkip(conversation, PadName(command));
				}
				break;
		}
	}

	private void TrySkip(Conversation conversation, string by)
	{
		// Skips wait while the words are pending or the bars are still sliding in.
		if (SkipBlocked)
		{
			_world.Log("[dialog] " + by + " ignored: the line's text isn't shown yet");
			return;
		}
		if (conversation.SkipThrottled)
		{
			_world.Log($"[dialog] {by} ignored: the skip throttle ({conversation.LineTime:0.00} s into the line)");
			return;
		}
		// Choosing index 0 is how the line is continued.
		conversation.Choose(0, by);
	}

	private void TryPick(Conversation conversation, int index, string by)
	{
		// A pick only checks the throttle; unlike a skip, it isn't held back by pending text.
		if (conversation.SkipThrottled)
		{
			_world.Log($"[dialog] {by} on reply {index + 1} ignored: the skip throttle");
			return;
		}
		Pick(conversation, index, by);
	}

	private static string KeyName(InputEventKey key) => $"key {key.Keycode}";

	private static string PadName(UiNavCommand command) =>
		command == UiNavCommand.Start ? "pad Start" : "pad A";

	private void BuildUi(CanvasLayer ui)
	{
		// The root covers the whole screen but ignores the mouse, so clicks reach the world and
		// the reply rows.
		_root = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
		_root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		ui.AddChild(_root);
		_fade = new ColorRect
		{
			Color = Colors.Transparent,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_fade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		// The fade is added before the bars and the views, so it is drawn beneath them.
		_root.AddChild(_fade);
		_topBar = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
		_bottomBar = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
		_root.AddChild(_topBar);
		_root.AddChild(_bottomBar);
		// Tries the "dialog" layout first, then "dialog_p"; with neither, only the modern view
		// exists, and Layout returns early.
		_view = GuiView.Create(_gui, "dialog") ?? GuiView.Create(_gui, "dialog_p");
		if (_view is not null)
		{
			_root.AddChild(_view);
			_message = _view.Find("LBL_MESSAGE");
			_replyList = _view.Find("LB_REPLIES") as GuiListBox;
			if (_message is not null)
			{
				_message.TextColor = TextBlue;
			}
			if (_replyList is not null)
			{
				_replyList.StretchRows = true;
				_replies = new ReplyListView(_replyList, TextBlue, HoverReplyColor);
				_replies.Picked += OnReplyClicked;
			}
		}
		_pelbeniaView = new UiConversationView { Name = "PelbeniaConversation", Visible = false };
		_root.AddChild(_pelbeniaView);
		_pelbeniaView.Picked += OnReplyClicked;
		// A resize reflows with a delta of 0, which doesn't advance the bar slide.
		_root.Resized += () => Layout(0);
		_computer = new ComputerPanel { Name = "ComputerPanel", Mixer = Mixer };
		_computer.Initialize(_gui);
		_computer.ReplyClicked += OnReplyClicked;
		ui.AddChild(_computer);
	}

	private void ResetBars()
	{
		_barShown = 0f;
		_barDrawn = 0f;
		_barArrived = false;
		_slideTime = 0;
	}

	private static readonly Color TextBlue = new(0f, 0.659f, 0.98f, 1f);
	private static readonly Color HoverReplyColor = new(0.97f, 0.99f, 0f, 1f);

	/// <summary>The participant animations last started.</summary>
	private object? _shownAnimations;

	/// <summary>The voice serial last started.</summary>
	private int _shownVoice;

	/// <summary>The stops already applied.</summary>
	private int _shownStops;

	/// <summary>The voice whose lip clip still waits on the audible stream.</summary>
	private (GameObject Speaker, LipFile Lip)? _pendingLip;

	/// <summary>The conversation line's time when its voice started.</summary>
	private float _voiceWatchLine;

	/// <summary>The line's text as shown.</summary>
	private string _lineText = "";

	private Conversation? _fovConversation;
	private const string CutsceneDummy = "cutscenedummy";

	/// <summary>The static camera last held.</summary>
	private GitCamera? _lastStatic;

	/// <summary>The angle the alternating cameras are on.</summary>
	private int _lastAngle;

	/// <summary>
	/// The field of view the current camera framing is held at, when its
	/// command gave one.
	/// </summary>
	private float? _fov;
	private Conversation? _shotConversation;
	private object? _shotEntry;

	/// <summary>The field of view the canned dialogue cameras hold.</summary>
	private const float DialogueFieldOfView = 55f;

	/// <summary>The caption's text alignment in the message band.</summary>
	private const int CenterTop = 0x0A;

	/// <summary>The caption's text alignment in the top band.</summary>
	private const int CenterBottom = 0x22;
	private ColorRect _fade = null!;
	private ColorRect _topBar = null!;
	private ColorRect _bottomBar = null!;
	private GuiView? _view;
	private GuiControlNode? _message;
	private GuiListBox? _replyList;

	private readonly UiNav _nav = new();
	private bool _shownSpeaking;
	/// <summary>
	/// True while the conversation offers replies; set in ShowReplies.
	/// </summary>
	private bool _choosing;
	private float _barShown;
	private float _barDrawn;
	private bool _barArrived;
	private double _slideTime;

	/// <summary>The computer conversation's panel.</summary>
	private ComputerPanel? _computer;

	/// <summary>True while the line's words are still pending: skips wait for them.</summary>
	private bool _textPending;

	/// <summary>The entry the pending words belong to.</summary>
	private int _pendingEntry;

	/// <summary>True while the line's words are being typed.</summary>
	public bool TextPending => _textPending;

	/// <summary>True while the bars of a conversation that isn't a computer's are still sliding in.</summary>
	private bool TextHeld =>
		_conversation is { IsComputer: false } && !_barArrived;

	/// <summary>True while input waits: the line's words are still typing.</summary>
	private bool SkipBlocked => _textPending || TextHeld;

	/// <summary>True while the choices are up: the rows and their numbers.</summary>
	private bool RepliesShown => _choosing && !TextHeld;

	/// <summary>The modern look's dialogue view.</summary>
	private UiConversationView? _pelbeniaView;

	/// <summary>True while the modern look is the one shown.</summary>
	private bool _pelbenia;

	/// <summary>The caption and the reply rows: their words and their selection.</summary>
	private ReplyListView? _replies;

	/// <summary>The computer conversation's panel.</summary>
	public ComputerPanel? Computer => _computer;

	private void ShowReplies(Conversation conversation)
	{
		// Returns before the computer branch as well, so without the reply list nothing here is
		// refreshed.
		if (_replyList is null)
		{
			return;
		}
		_choosing = conversation.RepliesOffered;
		_shownSpeaking = conversation.IsSpeaking;
		if (conversation.IsComputer)
		{
			_computer!.Refresh(conversation, _choosing);
			return;
		}
		// An empty array when no replies are offered clears the shown rows.
		var items = _choosing
			? conversation.Replies
			: Array.Empty<ConversationReply>();
		// Only the look that is currently shown receives the rows.
		if (_pelbenia)
		{
			_pelbeniaView!.Show(items, -1);
		}
		else
		{
			_replies?.Show(items);
		}
		Layout(0);
	}

	/// <summary>Switches the drawn look when the preference changes mid-line.</summary>
	private void UpdateView()
	{
		bool pelbenia = PelbeniaUi.Uses(UiScreen.Conversation);
		if (pelbenia == _pelbenia)
		{
			return;
		}
		// The old frame's selection is what the new one shows.
		int selected = SelectedReply;
		_pelbenia = pelbenia;
		if (_view is not null)
		{
			_view.Visible = !pelbenia;
		}
		_pelbeniaView!.Visible = pelbenia;
		// The navigation state is reset so held inputs don't carry into the new view.
		_nav.Reset();
		var conversation = _conversation;
		if (conversation is null || conversation.Ended || conversation.IsComputer)
		{
			return;
		}
		var items = _choosing
			? conversation.Replies
			: Array.Empty<ConversationReply>();
		if (pelbenia)
		{
			// The modern view forgets its old state, then gets the current line and the
			// carried-over selection.
			_pelbeniaView.Forget();
			_pelbeniaView.SetLine(_lineText);
			_pelbeniaView.Show(items, selected);
		}
		else
		{
			_replies?.Show(items);
		}
		Layout(0);
	}

	/// <summary>Brings the shown replies' numbers in step with the panel.</summary>
	private void RefreshNumbers(Conversation conversation)
	{
		if (conversation.IsComputer)
		{
			_computer!.RefreshNumbers();
			return;
		}
		if (_pelbenia)
		{
			_pelbeniaView!.RefreshNumbers();
		}
		else
		{
			_replies?.RefreshNumbers();
		}
	}

	/// <summary>
	/// What the conversation display shows now: its mode, the words and
	/// replies shown, and the panel's whole state.
	/// </summary>
	public string DescribeUi()
	{
		var conversation = _conversation;
		if (conversation is null || conversation.Ended)
		{
			// Produces one line of key=value pairs; bar_px reads 0 whenever the panel is hidden.
			return "conversation: shown=0";
		}
		var sb = new System.Text.StringBuilder();
		string view = conversation.IsComputer
			? _computer!.Pelbenia ? "computer-pelbenia" : "computer"
			: _pelbenia ? "pelbenia" : "original";
		sb.Append("conversation: shown=1 interface=").Append(PelbeniaUi.Interface)
			.Append(" view=").Append(view)
			.Append(" panel=").Append(_root.Visible ? 1 : 0)
			.Append(" bar_px=").Append(_root.Visible ? (int)_barShown : 0)
			.Append(" input=").Append(InputMode.Instance?.Mode.ToString() ?? "none")
			.Append(" numbers_setting=").Append((int)(PelbeniaUi.Options?.Pelbenia.ConversationChoiceNumbers ?? 0))
			.Append(" text_pending=").Append(_textPending ? 1 : 0)
			.Append(" bars_arrived=").Append(_barArrived ? 1 : 0)
			.Append(" text_held=").Append(TextHeld ? 1 : 0)
			.Append(" choosing=").Append(_choosing ? 1 : 0);
		if (conversation.IsComputer && _computer!.Pelbenia)
		{
			var c = _computer.PelbeniaView;
			sb.Append(" header=").Append(Quote(c.HeaderText))
				.Append(" line=").Append(Quote(c.MessageText))
				.Append(" feed=").Append(c.FeedShown ? 1 : 0)
				.Append(" window_rect=").Append(RectText(c.WindowRect))
				.Append(" list_rect=").Append(RectText(c.ListRect))
				.Append(" return_rect=").Append(c.FeedShown ? RectText(c.ReturnRect) : "none");
			// The modern computer panel is reported with four counters.
			for (int i = 0; i < 4; i++)
			{
				sb.Append(" counter.").Append(i + 1).Append('=').Append(Quote(c.CounterText(i)));
			}
			AppendRows(sb, c.Count, c.Numbered, c.RowText, c.Selected,
				"FocusBorder", UiColorRole.Accent.ToString());
			return sb.ToString();
		}
		if (conversation.IsComputer)
		{
			var rows = _computer!.Replies;
			if (rows is not null)
			{
				AppendRows(sb, rows.Count, rows.Numbered, rows.RowText, rows.Selected,
					"yellow", "lavender");
			}
			return sb.ToString();
		}
		if (_pelbenia)
		{
			sb.Append(" line=").Append(Quote(_pelbeniaView!.LineText))
				.Append(" line_place=").Append(_pelbeniaView.LinePlace)
				.Append(" line_visible=").Append(_pelbeniaView.LineVisible ? 1 : 0)
				.Append(" modern=").Append(_pelbeniaView.Modern ? 1 : 0)
				.Append(" line_size=").Append(_pelbeniaView.LineSize)
				.Append(" bar=").Append(_barShown.ToString("0", CultureInfo.InvariantCulture))
				.Append(" line_rect=").Append(RectText(_pelbeniaView.LineRect))
				.Append(" list_visible=").Append(_pelbeniaView.ListVisible ? 1 : 0)
				.Append(" list_rect=").Append(RectText(_pelbeniaView.ListRect))
				.Append(" cue_up=").Append(_pelbeniaView.CueUp ? 1 : 0)
				.Append(" cue_down=").Append(_pelbeniaView.CueDown ? 1 : 0);
			AppendRows(sb, _pelbeniaView.Count, _pelbeniaView.Numbered, _pelbeniaView.RowText,
				_pelbeniaView.Selected, "FocusBorder", UiColorRole.Accent.ToString());
		}
		else
		{
			bool topLine = _message?.TextAlignment == CenterBottom;
			sb.Append(" line=").Append(Quote(_message?.Text ?? ""))
				.Append(" line_place=").Append(topLine ? "top" : "message")
				.Append(" line_visible=")
				.Append(_message is { Visible: true, Text.Length: > 0 } ? 1 : 0)
				.Append(" line_rect=").Append(_message is null
					? "none" : RectText(_message.GetGlobalRect()))
				.Append(" list_visible=").Append(_replyList is { Visible: true } ? 1 : 0)
				.Append(" list_rect=").Append(_replyList is null
					? "none" : RectText(_replyList.GetGlobalRect()));
			if (_replies is not null)
			{
				AppendRows(sb, _replies.Count, _replies.Numbered, _replies.RowText,
					_replies.Selected, "yellow", "blue");
			}
		}
		return sb.ToString();
	}

	/// <summary>A string with its line breaks shown, in double quotes.</summary>
	private static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

	/// <summary>A rectangle as whole pixels.</summary>
	private static string RectText(Rect2 r) =>
		$"{r.Position.X.ToString("0", CultureInfo.InvariantCulture)}," +
		$"{r.Position.Y.ToString("0", CultureInfo.InvariantCulture)}," +
		$"{r.Size.X.ToString("0", CultureInfo.InvariantCulture)}," +
		$"{r.Size.Y.ToString("0", CultureInfo.InvariantCulture)}";

	/// <summary>
	/// A reply list's rows, the selection and the two roles the rows are
	/// drawn in, for <see cref="DescribeUi"/>.
	/// </summary>
	private static void AppendRows(System.Text.StringBuilder sb, int count,
		bool numbered, Func<int, string> text, int selected,
		string focusRole, string restRole)
	{
		sb.Append(" numbers=").Append(numbered ? 1 : 0).Append(" rows=").Append(count);
		for (int i = 0; i < count; i++)
		{
			sb.Append(" row.").Append(i + 1).Append('=').Append(Quote(text(i)));
		}
		// The focused row is written 1-based, so a selection of -1 is written as 0 with role none.
		sb.Append(" focused=").Append(selected + 1)
			.Append(" focused_role=").Append(selected >= 0 ? focusRole : "none")
			.Append(" rest_role=").Append(restRole);
	}

	/// <summary>
	/// -1 means no selection, including when the classic look has no reply list.
	/// </summary>
	private int SelectedReply => _conversation is { IsComputer: true }
		? _computer!.SelectedReply
		: _pelbenia ? _pelbeniaView!.Selected : _replies?.Selected ?? -1;
	private void MoveSelection(int delta)
	{
		if (_conversation is { IsComputer: true })
		{
			_computer!.MoveSelection(delta);
		}
		else if (_pelbenia)
		{
			_pelbeniaView!.Move(delta);
		}
		else
		{
			_replies?.Move(delta);
		}
	}
	private int NumberKey(int number) => _conversation is { IsComputer: true }
		? _computer!.NumberKey(number)
		: _pelbenia ? _pelbeniaView!.NumberKey(number) : _replies?.NumberKey(number) ?? -1;

	private static Rect2 ToRect(ScreenRect r) => new(r.X, r.Y, r.Width, r.Height);

	private void Layout(double delta)
	{
		var size = _root.Size;
		int width = (int)size.X;
		int height = (int)size.Y;
		// Does nothing until the root has a size and the classic view with its message and reply
		// list has loaded; this applies to the modern look as well.
		if (width <= 0 || height <= 0 || _message is null || _replyList is null || _view is null)
		{
			return;
		}
		// Scale is relative to 800 by 600, e.g. 1600 by 900 gives min(2, 1.5) = 1.5.
		float scale = Mathf.Min(size.X / 800f, size.Y / 600f);
		var narrow = _world.Data.Options.Pelbenia.ConversationNarrowText;
		float replyWidth = ConversationLayout.Column(
			width, height, scale, narrow).Item2;
		ConversationFrame frame;
		float barHeight;
		if (_pelbenia)
		{
			barHeight = ConversationLayout.StaticBarHeight(
				width, height, scale, _pelbeniaView!.RowPitchAt100(width, height));
			frame = ConversationLayout.StaticFrame(width, height, scale, barHeight,
				_choosing, _pelbeniaView.ListHeight(scale, barHeight - 5f * scale), narrow);
		}
		else
		{
			_message.Scale = scale;
			_message.TextScaleBase = 1f;
			// The height of "X" at an effectively unlimited width gives one line's height.
			float baseLine = _message.TextHeight("X", 1e6f);
			float rowHeight = ConversationLayout.ReplyHeight(scale, baseLine / scale);
			float textHeight = _message.TextHeight(_message.Text ?? "", replyWidth);
			frame = ConversationLayout.Frame(width, height, scale, baseLine, textHeight,
				_choosing, rowHeight, narrow);
			barHeight = ConversationLayout.FixedBarHeight(width, height, scale, baseLine);
		}
		// The modern strip draws no bars and doesn't slide.
		bool modern = _pelbenia && _world.Data.Options.Pelbenia.ModernConversation;
		if (modern && !_barArrived)
		{
			_barArrived = true;
		}
		// The camera frames the band between the two bars.
		_camera.BandHeight = height - 2f * barHeight;
		if (delta > 0 && !_barArrived)
		{
			_slideTime += delta;
			if (_world.Trace)
			{
				ConsoleLog.Print($"[dialog] bars sliding: dt {delta:0.000} s, " +
					$"{_slideTime:0.000} s in");
			}
		}
		(_barShown, _barArrived) = delta > 0 && !_barArrived
			? ConversationLayout.Slide(frame.TopBar.Height, _slideTime)
			: _barArrived ? (frame.TopBar.Height, true) : (_barShown, _barArrived);
		// The modern look draws bars of 0 height, while _barShown keeps the layout's value.
		float barShown = modern ? 0f : _barShown;
		_barDrawn = barShown;
		_topBar.Position = Vector2.Zero;
		_topBar.Size = new Vector2(size.X, barShown);
		_bottomBar.Position = new Vector2(0, size.Y - barShown);
		_bottomBar.Size = new Vector2(size.X, barShown);

		if (_pelbenia)
		{
			// Pending text is released as soon as the bars are in.
			if (_barArrived)
			{
				_textPending = false;
			}
			if (modern)
			{
				// Replies are only placed once the bars have arrived.
				_pelbeniaView!.PlaceModern(_barArrived, _choosing && _barArrived, delta);
			}
			else
			{
				_pelbeniaView!.Place(frame.Message, frame.TopLine,
					frame.Replies ?? frame.Message ?? frame.BottomBar, scale,
					_barArrived, _choosing && _barArrived);
			}
			return;
		}
		// The line goes in the message rectangle, aligned to the top; otherwise in the top band,
		// aligned to the bottom and shown only once the bars are in.
		if (frame.Message is { } message)
		{
			_view.PlaceOnScreen(_message, ToRect(message), scale);
			_message.TextAlignment = CenterTop;
			_message.Visible = true;
		}
		else if (frame.TopLine is { } topLine)
		{
			_view.PlaceOnScreen(_message, ToRect(topLine), scale);
			_message.TextAlignment = CenterBottom;
			_message.Visible = _barArrived;
		}
		// The words stop being held the moment the bars are in.
		if (_barArrived)
		{
			_textPending = false;
		}
		// Hides the line while the bars are still sliding in.
		if (!_barArrived)
		{
			_message.Visible = false;
		}
		_replyList.Visible = _choosing && _barArrived;
		var bottom = frame.BottomBar;
		// Replies fall back to the message rectangle and then to the bottom bar when the frame
		// gives no reply rectangle.
		_view.PlaceOnScreen(_replyList, ToRect(frame.Replies ?? frame.Message ?? bottom), scale);
		_message.QueueRedraw();
	}

	/// <summary>The reply row the mouse chose.</summary>
	private void OnReplyClicked(int index)
	{
		// Clicks only count while replies are offered in a running conversation.
		if (_conversation is { } conversation && !conversation.Ended && _choosing)
		{
			TryPick(conversation, index, "a click on the reply row");
		}
	}

	private static void Pick(Conversation conversation, int index, string by)
	{
		// Out-of-range indices are ignored before any sound plays.
		if (index < 0 || index >= conversation.Replies.Count)
		{
			return;
		}
		GuiControlNode.PlaySound(0);
		conversation.Choose(index, by);
	}
}
