using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.World;
using Godot;
using Environment = Godot.Environment;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// One scene's full post-processing pipeline: the world environment, glow, speed and motion blur, the video-effect
/// pass, and the stealth image distortion.
/// Every effect is its own <see cref="CompositorEffect"/> in a single <see cref="Compositor"/>; the chain order and
/// the effects' internal control-node positions live in <see cref="FrameOrder"/>.
/// </summary>
public sealed class ScenePipeline
{
	private readonly Node _host;
	private readonly AmbientOcclusionMask _objectMask, _lightMask;
	private AmbientOcclusionMode _ambientOcclusionMode = AmbientOcclusionMode.Off;
	private bool _ambientOcclusionSuspended;
	private AreaFog? _appliedFog;
	private bool _appliedForceSightFog;
	private VideoEffect? _overlaysFor;
	/// <summary>The "brightness curve" console toggle: follows the brightness option when on.</summary>
	private bool _brightnessCurveOff;
	/// <summary>The settings left suspended by region pick mode, restored when it ends.</summary>
	private (bool FrameBufferEffects, bool BrightnessCurve, Color Background)? _regionMaskSaved;
	private bool _blurActive;

	public Environment Environment { get; }

	public GlowEffect Glow { get; }

	public SpeedBlurPass SpeedBlur { get; }

	public MotionBlurPass MotionBlur { get; }

	public VideoEffectPass VideoEffect { get; }

	/// <summary>Compatibility renderer effects still emitted manually beside the opaque pass.</summary>
	public CompatPostEffects? Compat { get; }

	public StealthDistortionPass StealthDistortion { get; }

	public SaveShotPass SaveShot { get; }

	public AmbientOcclusionPass AmbientOcclusion { get; }

	public AmbientOcclusionOpaqueCapture AmbientOcclusionOpaque { get; }

	public AmbientOcclusionApply AmbientOcclusionApply { get; }

	public AmbientOcclusionApply AmbientOcclusionApplyBeforeBlur { get; }

	public AmbientOcclusionMode AmbientOcclusionMode => _ambientOcclusionMode;

	public BrightnessOverlay? Brightness { get; private set; }

	public ScenePipeline(Node host, System.Func<LoadedArea?> area)
	{
		_host = host;
		Environment = new()
		{
			BackgroundMode = Environment.BGMode.Color,
			BackgroundColor = Colors.Black,
			AmbientLightSource = Environment.AmbientSource.Color,
			AmbientLightColor = new(0.6f, 0.6f, 0.6f),
			TonemapMode = Environment.ToneMapper.Linear,
			TonemapExposure = 1,
			GlowEnabled = false,
		};

		Glow = new() { Enabled = false };
		SpeedBlur = new() { Enabled = false };
		MotionBlur = new() { Active = false };
		VideoEffect = new() { Enabled = false };
		StealthDistortion = new() { Enabled = false };

		// StealthDrawing holds these as shared references, so the pipeline constructed last is the
		// one it drives.
		StealthDrawing.Pass = StealthDistortion;
		StealthDrawing.OverlayPass = VideoEffect;

		if (RenderPath.Compatibility)
		{
			Compat = new();
			host.AddChild(Compat);
		}

		VideoEffect.Prepare();

		SaveShot = new();

		SaveShot.Prepare();

		AmbientOcclusion = new() { Enabled = false };
		// The capture and both apply passes all wrap the one AmbientOcclusion pass, so they share
		// its settings and textures.
		AmbientOcclusionOpaque = new(AmbientOcclusion) { Enabled = false };
		AmbientOcclusionApply = new(AmbientOcclusion) { Enabled = false };
		AmbientOcclusionApplyBeforeBlur = new(AmbientOcclusion) { Enabled = false };
		_objectMask = new(AmbientOcclusion, emissive: false, area) { Name = "AmbientOcclusionMaskObjects" };
		// The two masks sit at 120 and 121, ahead of the WorldEnvironment at 130. The brightness
		// overlay later goes to 160, after it.
		host.AddChild(FrameOrder.Place(_objectMask, FrameOrder.AmbientOcclusionMasks));
		_lightMask = new(AmbientOcclusion, emissive: true, area) { Name = "AmbientOcclusionMaskEmissive" };
		host.AddChild(FrameOrder.Place(_lightMask, 121));
		// Effects at the same callback stage run in array order. The opaque capture precedes the
		// occlusion pass. One apply runs before the speed and motion blurs, the other after Glow.
		host.AddChild(FrameOrder.Place(new WorldEnvironment
		{
			Environment = Environment,
			Compositor = new()
			{
				CompositorEffects = new Godot.Collections.Array<CompositorEffect>
				{
					MotionBlur.DepthCapture,
					AmbientOcclusionOpaque,
					OpaqueFrameCapture.Shared,
					AmbientOcclusion,
					AmbientOcclusionApplyBeforeBlur,
					SpeedBlur,
					MotionBlur,
					Glow,
					AmbientOcclusionApply,
					StealthDistortion,
					VideoEffect,
					SaveShot,
					GammaDecodePass.Shared,
				},
			},
		}, FrameOrder.WorldEnvironment));
	}

	/// <summary>The options page's frame-buffer-effects toggle: Glow and the stealth image distortion together, the
	/// background clear with them.</summary>
	public void SetFrameBufferEffects(bool on)
	{
		Glow.Enabled = StealthDistortion.Enabled = on;
		// Only the compatibility renderer needs glow and the clear colour redone by hand.
		if (!RenderPath.Compatibility) return;
		CompatGlow.Apply(Environment, on);
		// The fog's clear colour depends on the glow state, so it is recomputed here. Before any
		// fog is applied the background is left alone.
		if (_appliedFog is { } fog) Environment.BackgroundColor = WithClearAlpha(SceneFog.ClearColor(fog, on));
	}

	/// <summary>Drops the buffers idle this frame.</summary>
	public void ReleaseIdleBuffers()
	{
		StealthDistortion.ReleaseCopy();
		MotionBlur.TrimIdle(true);
	}

	/// <summary>The picture is leaving the screen entirely, so every buffer goes, idle or not.</summary>
	public void ReleaseViewBuffers()
	{
		ReleaseIdleBuffers();
		AmbientOcclusion.ReleaseTextures();
	}

	/// <summary>Drops every effect's buffers outright.</summary>
	public void Release()
	{
		Glow.Release();
		SpeedBlur.Release();
		MotionBlur.Release();
		VideoEffect.Release();
		StealthDistortion.Release();
		AmbientOcclusion.Release();
		OpaqueFrameCapture.Shared.Release();
		SaveShot.Release();
	}

	/// <summary>Applies an area's fog to the render; a no-op while it is unchanged.</summary>
	public void ApplyFog(AreaFog fog, bool forceSight = false)
	{
		// The force-sight flag is part of the key, so the same fog with a different flag still
		// reapplies.
		if (_appliedFog == fog && _appliedForceSightFog == forceSight) return;
		_appliedFog = fog;
		_appliedForceSightFog = forceSight;
		SceneFog.Apply(ForceSightScene.Fog(fog, forceSight));
		Environment.BackgroundColor = WithClearAlpha(SceneFog.ClearColor(fog, Environment.GlowEnabled));
	}

	/// <summary>One frame of the video effect: point the pass at it, compile its overlay set when a new effect
	/// arrives, and advance every overlay's animation.</summary>
	public void UpdateVideoEffect(VideoEffect? effect, ResourceManager? resources, GameWorld? world, DialogueController? dialogue, double delta)
	{
		try
		{
			UpdateVideoEffectPass(effect, resources, world, dialogue, delta);
		}
		finally
		{
			Compat?.Sync(VideoEffect);
		}
	}

	private void UpdateVideoEffectPass(VideoEffect? effect, ResourceManager? resources, GameWorld? world, DialogueController? dialogue, double delta)
	{
		VideoEffect.Effect = effect;
		// The pass runs only with Glow on, so it is off whenever frame-buffer effects are off or a
		// region pick holds Glow off.
		VideoEffect.Enabled = effect is not null && Glow.Enabled;
		// Compared by reference: a new effect instance with identical overlays is still rebuilt,
		// and a change to null clears the set.
		if (!ReferenceEquals(effect, _overlaysFor))
		{
			_overlaysFor = effect;
			var overlaysResourceValues = effect?.Overlays ?? System.Array.Empty<string>();
			var overlaysList = new System.Collections.Generic.List<VideoEffectOverlay>(overlaysResourceValues.Count);
			// Without resources the list stays empty, yet the effect is already recorded. Its
			// overlays are not retried until a different effect arrives.
			if (resources is not null)
				foreach (var resource in overlaysResourceValues)
				{
					var overlay = VideoEffectOverlay.Get(resources, resource);
					// Overlay names that don't resolve are dropped without notice.
					if (overlay is not null) overlaysList.Add(overlay);
				}
			VideoEffect.Overlays = overlaysList.ToArray();
			if (world?.Trace == true)
				ConsoleLog.Print($"[video] overlays: {(overlaysList.Count == 0 ? "none" : string.Join(", ", overlaysResourceValues))} (frame {Engine.GetProcessFrames()})");
			if (overlaysList.Count > 0) StealthDrawing.WakeForOverlay();
		}
		var overlays = VideoEffect.Overlays;
		// With no overlays the letterbox share is left at its last value.
		if (overlays.Length == 0) return;
		// A paused world freezes overlay animation by advancing it by zero.
		var overlayDelta = world?.IsPaused == true ? 0 : delta;
		foreach (var overlay in overlays) overlay.Cycle.Advance(overlayDelta);
		// -1 stands for no dialogue controller.
		VideoEffect.LetterboxShare = dialogue?.LetterboxShare ?? -1;
	}

	/// <summary>One frame of the brightness option: builds the whitening layer on first use, keeps its value current.</summary>
	public void ApplyBrightness(int brightness)
	{
		if (Brightness is null)
		{
			// The overlay takes the console toggle's state, since the toggle may have been set
			// before the overlay existed.
			Brightness = new() { Name = "BrightnessOverlay", Visible = !_brightnessCurveOff };
			_host.AddChild(FrameOrder.Place(Brightness, FrameOrder.Brightness));
		}
		Brightness.Apply(brightness);
	}

	/// <summary>The console's brightness-curve toggle. Suspended curve state (region pick) applies at its end.</summary>
	public string BrightnessCurveCommand(string? mode)
	{
		ConsoleException Usage() => new("usage: view.brightnesscurve [on|off]");
		if (mode is not null)
		{
			bool on = mode switch { "on" => true, "off" => false, _ => throw Usage() };
			// During a region-pick hold the overlay stays hidden. The choice goes into the saved
			// state, and the release applies it.
			if (_regionMaskSaved is { } saved) _regionMaskSaved = saved with { BrightnessCurve = on };
			else if (Brightness is not null) Brightness.Visible = on;
			// Recorded even before the overlay exists, for its creation to read.
			_brightnessCurveOff = !on;
		}
		return "brightness curve " + (_brightnessCurveOff ? "off" : "on");
	}

	/// <summary>Strips the post pipeline for a region-pick frame: glow, brightness overlay, background colour and
	/// ambient occlusion are held off until the pick ends.</summary>
	public void HoldForRegionMask()
	{
		// Only the first hold takes a snapshot, so a repeated hold cannot save the already
		// stripped state.
		if (_regionMaskSaved is null)
		{
			_regionMaskSaved = (Glow.Enabled, Brightness?.Visible ?? false, Environment.BackgroundColor);
			Glow.Enabled = false;
			if (Brightness is not null) Brightness.Visible = false;
			Environment.BackgroundColor = Colors.Black;
		}
		// Suspension is reasserted on every call, outside the snapshot guard.
		SuspendAmbientOcclusion(true);
	}

	/// <summary>Ends the region-pick hold, restoring what the options had.</summary>
	public void ReleaseRegionMaskHold()
	{
		// Occlusion resumes before the early return, so it comes back even when no snapshot was
		// taken.
		SuspendAmbientOcclusion(false);
		if (_regionMaskSaved is not { } saved) return;
		Glow.Enabled = saved.FrameBufferEffects;
		if (Brightness is not null) Brightness.Visible = saved.BrightnessCurve;
		// The saved colour's alpha may be stale, because the occlusion state can differ from when
		// it was saved.
		Environment.BackgroundColor = WithClearAlpha(saved.Background);
		_regionMaskSaved = null;
	}

	public void ApplySsaoOption(bool on)
		=> SetAmbientOcclusionMode(on ? AmbientOcclusionMode.Full : AmbientOcclusionMode.Off);

	private void SetAmbientOcclusionMode(AmbientOcclusionMode mode)
	{
		_ambientOcclusionMode = mode;
		// The old state is read first so that only an on-to-off change frees the textures.
		var current = AmbientOcclusion.Enabled;
		var next = AmbientOcclusionOpaque.Enabled = AmbientOcclusionApply.Enabled
			= mode == AmbientOcclusionMode.Full && !_ambientOcclusionSuspended && !RenderPath.Compatibility;
		AmbientOcclusion.Enabled = next;
		if (current && !next) AmbientOcclusion.ReleaseTextures();
		AmbientOcclusionRankedMark.SetOcclusion(AmbientOcclusion.Enabled);
		// The clear alpha has to follow the new occlusion state: 0 while it runs, 1 otherwise.
		Environment.BackgroundColor = WithClearAlpha(Environment.BackgroundColor);
		// Re-evaluated so the before-blur apply follows the new occlusion state.
		SetBlurActive(_blurActive);
	}

	/// <summary>Records whether motion or speed streaks will blur this opaque color target next frame.</summary>
	public void SetBlurActive(bool on)
	{
		_blurActive = on;
		var next = on && AmbientOcclusion.Enabled;
		if (AmbientOcclusionApplyBeforeBlur.Enabled != next) AmbientOcclusionApplyBeforeBlur.Enabled = next;
	}

	private Color WithClearAlpha(Color color)
	{
		color.A = AmbientOcclusion.Enabled ? 0 : 1;
		return color;
	}

	private void SuspendAmbientOcclusion(bool suspended)
	{
		_ambientOcclusionSuspended = suspended;
		SetAmbientOcclusionMode(_ambientOcclusionMode);
	}

	public string AmbientOcclusionCommand(ConsoleCall c)
	{
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		float F(int index, float fallback)
		{
			if (!c.Has(index)) return fallback;
			// !(value > 0) rejects NaN as well as zero and negatives.
			if (!float.TryParse(c.Arg(index), System.Globalization.NumberStyles.Float, inv, out var value) || !(value > 0))
				throw c.Usage();
			return value;
		}
		if (c.Has(0))
		{
			// IsDefined rejects undefined numbers such as "7", and int.TryParse rejects defined
			// ones such as "0", so only names pass. A fourth argument is refused.
			if (!System.Enum.TryParse<AmbientOcclusionMode>(c.Arg(0), true, out var mode) || !System.Enum.IsDefined(mode)
				|| int.TryParse(c.Arg(0), out _) || c.Has(3)) throw c.Usage();
			// An omitted strength or radius resets to 1 or 0.5 rather than keeping its current
			// value.
			AmbientOcclusion.Strength = F(1, 1);
			AmbientOcclusion.Radius = F(2, 0.5f);
			SetAmbientOcclusionMode(mode);
		}
		var masked = string.Format(inv, "{0}/{1}/{2}/{3}",
			_objectMask.TaggedOf(AmbientOcclusionObject.Creature),
			_objectMask.TaggedOf(AmbientOcclusionObject.Door),
			_objectMask.TaggedOf(AmbientOcclusionObject.Placeable), _lightMask.Tagged);
		return string.Format(inv, "ao {0} strength={1:0.###} radius={2:0.###} masked={3} show={4}",
			_ambientOcclusionMode.ToString().ToLowerInvariant(), AmbientOcclusion.Strength,
			AmbientOcclusion.Radius, masked, AmbientOcclusion.ShowMode.ToString().ToLowerInvariant());
	}

	/// <summary>Reads or sets the per-class occlusion weights: each class's share of full strength.</summary>
	public string AmbientOcclusionClassCommand(ConsoleCall c)
	{
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		var shares = AmbientOcclusion.ClassShares;
		// Arguments apply left to right. "default" resets every class, later arguments override
		// it, and a bad argument throws after earlier ones were already written.
		for (var i = 0; c.Has(i); i++)
		{
			var arg = c.Arg(i).ToLowerInvariant();
			if (arg == "default")
			{
				System.Array.Copy(AmbientOcclusionPass.DefaultShares, shares, shares.Length);
				continue;
			}
			var equals = arg.IndexOf('=');
			// equals > 0 requires a non-empty name, so "=1" is refused. The name is lower-cased
			// before lookup, so ClassNames must be lower-case to match.
			var cls = equals > 0 ? System.Array.IndexOf(AmbientOcclusionPass.ClassNames, arg[..equals]) : -1;
			if (cls < 0 || !float.TryParse(arg[(equals + 1)..], System.Globalization.NumberStyles.Float, inv, out var share) || share < 0) throw c.Usage();
			shares[cls] = share;
		}
		var parts = new string[shares.Length];
		for (var i = 0; i < shares.Length; i++)
			parts[i] = string.Format(inv, "{0}={1:0.###}", AmbientOcclusionPass.ClassNames[i], shares[i]);
		return "ao class " + string.Join(' ', parts);
	}

	/// <summary>Reads or sets whether omni lights are exempt from ambient occlusion or occluded.</summary>
	public string AmbientOcclusionLightsCommand(string? state)
	{
		if (state is not null)
		{
			AmbientOcclusion.ExemptLights = state switch
			{
				"exempt" => true,
				"occluded" => false,
				_ => throw new ConsoleException("usage: view.aolights [exempt|occluded]"),
			};
		}
		return "ao lights " + (AmbientOcclusion.ExemptLights ? "exempt" : "occluded");
	}

	/// <summary>Reads or sets how the model's ranked pick regions draw: as a mark or as flat frame colours.</summary>
	public string AmbientOcclusionRankedCommand(string? state)
	{
		if (state is not null) AmbientOcclusionRankedMark.Set(state switch
		{
			"mark" => true,
			"frame" => false,
			_ => throw new ConsoleException("usage: view.aoranked [mark|frame]"),
		});
		return "ao ranked " + (AmbientOcclusionRankedMark.Enabled ? "mark" : "frame");
	}

	/// <summary>Reads or sets whether dialogue heads are exempt from ambient occlusion or occluded like any creature.</summary>
	public string AmbientOcclusionHeadsCommand(string? state)
	{
		if (state is not null)
		{
			AmbientOcclusion.ExemptDialogueHeads = state switch
			{
				"dialogue" => true,
				"occluded" => false,
				_ => throw new ConsoleException("usage: view.aoheads [dialogue|occluded]"),
			};
		}
		var masked = _lightMask?.Heads ?? 0;
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, "ao heads {0} active={1} masked={2}",
			AmbientOcclusion.ExemptDialogueHeads ? "dialogue" : "occluded",
			AmbientOcclusion.HeadsExempt ? 1 : 0, masked);
	}

	/// <summary>Reads or sets the metres over which area ground fades out of ambient occlusion (<c>view.aoroomfade</c>).</summary>
	public string AmbientOcclusionRoomFadeCommand(string? near, string? far)
	{
		if (near is not null)
		{
			// "off" sets 0-0, which reports as off because the end must exceed the start.
			if (near == "default") (AmbientOcclusion.RoomFadeStart, AmbientOcclusion.RoomFadeEnd) = (10, 20);
			else if (near == "off") (AmbientOcclusion.RoomFadeStart, AmbientOcclusion.RoomFadeEnd) = (0, 0);
			else if (float.TryParse(near, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var start) && start >= 0
				&& far is not null && float.TryParse(far, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var end) && end > start)
				(AmbientOcclusion.RoomFadeStart, AmbientOcclusion.RoomFadeEnd) = (start, end);
			else throw new ConsoleException("usage: view.aoroomfade [NEAR FAR (metres, FAR > NEAR)|off|default]");
		}
		return "ao room fade " + AmbientOcclusionRoomFadeText();
	}

	public string AmbientOcclusionRoomFadeText()
		=> AmbientOcclusion.RoomFadeEnd > AmbientOcclusion.RoomFadeStart
			? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}-{1:0.#}",
				AmbientOcclusion.RoomFadeStart, AmbientOcclusion.RoomFadeEnd)
			: "off";

	/// <summary>Reads or sets the crease threshold angle in degrees (<c>view.aocrease</c>); 0-70.</summary>
	public string AmbientOcclusionCreaseCommand(string? angle)
	{
		if (angle is not null)
		{
			if (angle == "default") AmbientOcclusion.CreaseAngle = 45;
			else if (float.TryParse(angle, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var a) && a >= 0 && a <= 70)
				AmbientOcclusion.CreaseAngle = a;
			else throw new ConsoleException("usage: view.aocrease [DEGREES (0-70)|default]");
		}
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, "ao crease {0:0.#}",
			AmbientOcclusion.CreaseAngle);
	}

	/// <summary>Reads or sets the small-feature weighting (<c>view.aofloor</c>): wall or floor.</summary>
	public string AmbientOcclusionFloorCommand(string? rule)
	{
		if (rule is not null)
			AmbientOcclusion.FloorRule = rule switch
			{
				"wall" => AmbientOcclusionFloor.Wall,
				"floor" => AmbientOcclusionFloor.Floor,
				_ => throw new ConsoleException("usage: view.aofloor [wall|floor]"),
			};
		return "ao floor " + AmbientOcclusion.FloorRule.ToString().ToLowerInvariant();
	}

	/// <summary>Reports how many loaded meshes carry ambient-occlusion mask markers, listing the unmarked ones.</summary>
	public string AmbientOcclusionMaskCheckCommand()
	{
		var unmarked = _objectMask.UnmarkedShaders();
		var text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
			"ao mask check meshes={0} unmarked={1} outside={2}",
			_objectMask.Tagged, unmarked.Count, AmbientOcclusionMasksOutsideWorldView());
		// Unmarked shader names follow only when there are any.
		return unmarked.Count != 0 ? text + "\n" + string.Join('\n', unmarked) : text;
	}

	/// <summary>Mask marks bound to instances outside the active world view — 0 when healthy.</summary>
	public int AmbientOcclusionMasksOutsideWorldView() => _objectMask.OutsideWorldView() + _lightMask.OutsideWorldView();

	/// <summary>Reads or sets the low-tier mask resolution: full, half, halfnearest, or halfobjects.</summary>
	public string AmbientOcclusionMaskCommand(string? state)
	{
		if (state is not null)
			AmbientOcclusion.MaskResolution = state switch
			{
				"full" => AmbientOcclusionMaskResolution.Full,
				"half" => AmbientOcclusionMaskResolution.Half,
				"halfnearest" => AmbientOcclusionMaskResolution.HalfNearest,
				"halfobjects" => AmbientOcclusionMaskResolution.HalfObjects,
				_ => throw new ConsoleException("usage: view.aomask [full|half|halfnearest|halfobjects]"),
			};
		return "ao mask " + AmbientOcclusion.MaskResolution.ToString().ToLowerInvariant();
	}

	public string AmbientOcclusionShowCommand(string? state)
	{
		if (state is not null)
			AmbientOcclusion.ShowMode = state switch
			{
				"on" => AmbientOcclusionShow.Analysis,
				"off" => AmbientOcclusionShow.Final,
				"class" => AmbientOcclusionShow.Class,
				_ => throw new ConsoleException("usage: view.aoshow [on|off|class]"),
			};
		return "ao show " + AmbientOcclusion.ShowMode.ToString().ToLowerInvariant();
	}
}
