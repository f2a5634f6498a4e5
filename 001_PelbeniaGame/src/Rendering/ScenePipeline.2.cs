/*
 * Builds a Godot environment and a compositor whose ordered effect list carries the post passes,
 * and adds two ambient-occlusion mask nodes and the world environment to the host at fixed
 * frame-order slots. Callers then switch frame-buffer effects, fog, the per-frame video effect and
 * brightness at run time. Whether ambient occlusion runs is decided only in
 * SetAmbientOcclusionMode, from the chosen mode, a suspension flag and the render path, and the
 * background clear alpha follows that result. A region-mask hold saves glow, overlay visibility
 * and background colour and restores them on release. The console-command methods take an optional
 * argument, change one setting, and return a status line with the current value or throw a usage
 * error.
 */
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core;
using Pelbenia.Core.Area;
using Pelbenia.Core.Content;
using Pelbenia.Core.Grammars;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Formats.Binary;
using Pelbenia.Game.Formats.Gff;
using Pelbenia.Game.Input;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Views;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Owns the world environment and the compositor's post-effect chain,
/// applies area fog, brightness and ambient occlusion, and answers the
/// view console commands that tune them.
/// </summary>
public sealed class ScenePipeline
{
    /// <summary>
    /// Parent node for the brightness overlay, which is created lazily after construction.
    /// </summary>
    private readonly Node _host;
    /// <summary>
    /// Tags ordinary objects per class; its counts feed the masked= field of the ao status line.
    /// </summary>
    private readonly AmbientOcclusionMask _objectMask;
    /// <summary>
    /// The emissive twin of the object mask; it also reports the dialogue-head count.
    /// </summary>
    private readonly AmbientOcclusionMask _lightMask;
    /// <summary>
    /// The requested mode, kept even while occlusion is forced off, so that lifting a suspension
    /// restores it.
    /// </summary>
    private AmbientOcclusionMode _ambientOcclusionMode;
    private bool _ambientOcclusionSuspended;
    /// <summary>
    /// ApplyFog compares against this pair to skip re-applying unchanged fog; null until the first
    /// ApplyFog call.
    /// </summary>
    private AreaFog? _appliedFog;
    private bool _appliedForceSightFog;
    /// <summary>
    /// The effect whose overlays were last resolved, compared by reference so the lookup runs once
    /// per change of effect rather than every frame.
    /// </summary>
    private VideoEffect _overlaysFor;

    public Environment Environment { get; }

    public GlowEffect Glow { get; }

    public SpeedBlurPass SpeedBlur { get; }

    public MotionBlurPass MotionBlur { get; }

    public VideoEffectPass VideoEffect { get; }

    /// <summary>
    /// The Compatibility-renderer stand-in for the <see cref="Glow"/>
    /// switch (docs/rendering.md § No render graph on Compatibility).
    /// Null on the forward path.
    /// </summary>
    public CompatPostEffects Compat { get; }

    /// <summary>
    /// The stealth heat-shimmer (docs/rendering.md § Post effects, § Two
    /// buffer consumers): the nwmain VidEffectHeatHaze stage, drawn ahead
    /// of the video-effect pass.
    /// </summary>
    public StealthDistortionPass StealthDistortion { get; }

    /// <summary>
    /// The temporary save-generation render over the active
    /// viewport (docs/rendering.md § Save shot compositor).
    /// </summary>
    public SaveShotPass SaveShot { get; }

    public AmbientOcclusionPass AmbientOcclusion { get; }

    public AmbientOcclusionOpaqueCapture AmbientOcclusionOpaque { get; }

    public AmbientOcclusionApply AmbientOcclusionApply { get; }

    public AmbientOcclusionMode AmbientOcclusionMode => _ambientOcclusionMode;

    /// <summary>
    /// The black full-viewport overlay that emulates nwmain's legacy
    /// opaque <c>fade</c> brightness command.
    /// </summary>
    public BrightnessOverlay Brightness { get; private set; }
    /// <summary>
    /// Remembered so that an overlay created later by ApplyBrightness starts hidden when the curve
    /// was switched off first.
    /// </summary>
    private bool _brightnessCurveOff;
    /// <summary>
    /// Non-null exactly while a region-mask hold is active; holds the glow, overlay-visibility and
    /// background values to restore.
    /// </summary>
    private (bool Glow, bool Overlay, Color Background)? _regionMaskSaved;

    public ScenePipeline(Node host, System.Func<LoadedArea> area)
    {
        _host = host;
        Environment = new Environment
        {
            BackgroundMode = Environment.BGMode.Color,
            BackgroundColor = Colors.Black,
            AmbientLightSource = Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.6f, 0.6f, 0.6f, 1f),
            TonemapMode = Environment.ToneMapper.Linear,
            TonemapExposure = 1.0f,
            GlowEnabled = false,
        };

        // Every pass starts disabled; SetFrameBufferEffects, UpdateVideoEffect and
        // SetAmbientOcclusionMode switch them on later.
        Glow = new GlowEffect { Enabled = false };
        SpeedBlur = new SpeedBlurPass { Enabled = false };
        MotionBlur = new MotionBlurPass { Active = false };
        VideoEffect = new VideoEffectPass { Enabled = false };

        StealthDistortion = new StealthDistortionPass { Enabled = false };
        // StealthDrawing keeps static references to the shimmer and video-effect passes, so those
        // passes are shared process-wide.
        StealthDrawing.Pass = StealthDistortion;
        StealthDrawing.OverlayPass = VideoEffect;

        // Compat path (docs/rendering.md § No render graph on
        // Compatibility).
        if (RenderPath.Compatibility)
            host.AddChild(Compat = new CompatPostEffects());
        VideoEffect.Prepare();

        SaveShot = new SaveShotPass();
        SaveShot.Prepare();

        // The coded screen-space pass;
        // docs/parity/screen-space-ambient-occlusion.md.
        AmbientOcclusion = new AmbientOcclusionPass { Enabled = false };
        // The opaque capture and the apply stage both work on the same AmbientOcclusion pass, and
        // SetAmbientOcclusionMode always enables all three together.
        AmbientOcclusionOpaque = new AmbientOcclusionOpaqueCapture(AmbientOcclusion) { Enabled = false };
        AmbientOcclusionApply =
            new AmbientOcclusionApply(AmbientOcclusion) { Enabled = false };
        // Class 0 = static mesh + solid-ish placeables (floors, props);
        // class 1 = moving creatures (player, NPCs, mounts) whose narrow
        // rest hulls otherwise falsely cover the ground when they stand
        // next to it; class 2 = door panels; class 3 = nwmain's opaque
        // "placeable" draw bucket. Footprints: docs/parity/screen-space-
        // ambient-occlusion.md § Separate object classes.
        _objectMask = new AmbientOcclusionMask(AmbientOcclusion, emissive: false, area)
        {
            Name = "AmbientOcclusionMaskObjects",
        };
        // The two masks take separate slots, 120 and 121; the world environment takes 130 and the
        // brightness overlay 160.
        host.AddChild(FrameOrder.Place(_objectMask, 120));
        _lightMask = new AmbientOcclusionMask(AmbientOcclusion, emissive: true, area)
        {
            Name = "AmbientOcclusionMaskEmissive",
        };
        host.AddChild(FrameOrder.Place(_lightMask, 121));

        host.AddChild(FrameOrder.Place(new WorldEnvironment
        {
            Environment = Environment,
            // The effect passes over the composited 3D view run in this
            // order: the depth and opaque captures, SpeedBlur, MotionBlur,
            // ambient occlusion and glow, then the stealth heat-shimmer
            // ahead of VideoEffect, the save shot, and GammaDecodePass last.
            Compositor = new Compositor
            {
                // MotionBlur.DepthCapture runs first in the pass list. The
                // opaque captures run after it:
                // AmbientOcclusionOpaqueCapture (docs/rendering.md
                // § Opaque-only gate 1) and OpaqueFrameCapture
                // (gate 2).
                CompositorEffects = new Godot.Collections.Array<CompositorEffect>(
                    new CompositorEffect[]
                    {
                        MotionBlur.DepthCapture,
                        AmbientOcclusionOpaque,
                        OpaqueFrameCapture.Shared,
                        SpeedBlur,
                        MotionBlur,
                        AmbientOcclusion,
                        Glow,
                        AmbientOcclusionApply,
                        // The stealth shimmer precedes VideoEffect
                        // (docs/rendering.md § Two buffer consumers).
                        StealthDistortion,
                        VideoEffect,
                        SaveShot,
                        GammaDecodePass.Shared,
                    }),
            },
        }, 130));
    }

    /// <summary>
    /// Glow and the stealth shimmer share one switch, and UpdateVideoEffect reads the glow flag to
    /// gate the video pass. On the Compatibility path the environment glow is also set, and the fog
    /// clear colour is recomputed because it depends on the glow flag.
    /// </summary>
    public void SetFrameBufferEffects(bool on)
    {
        Glow.Enabled = StealthDistortion.Enabled = on;
        if (!RenderPath.Compatibility)
            return;
        CompatGlow.Apply(Environment, on);
        // Skipped until ApplyFog has run once, since there is no fog to derive a colour from
        // before then.
        if (_appliedFog is { } fog)
            Environment.BackgroundColor = WithClearAlpha(SceneFog.ClearColor(fog, on));
    }

    /// <summary>
    /// Drops the shimmer's buffer copy and trims motion blur; ReleaseViewBuffers adds the
    /// ambient-occlusion textures on top of this.
    /// </summary>
    public void ReleaseIdleBuffers()
    {
        StealthDistortion.ReleaseCopy();
        MotionBlur.TrimIdle(true);
    }

    public void ReleaseViewBuffers()
    {
        ReleaseIdleBuffers();
        AmbientOcclusion.ReleaseTextures();
    }

    /// <summary>
    /// Releases the resources held by the passes named here, including the shared opaque frame
    /// capture, which other users of that capture also depend on.
    /// </summary>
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

    public void ApplyFog(AreaFog fog, bool forceSight = false)
    {
        // Repeating the same fog with the same force-sight flag does nothing, so calling this
        // every frame is cheap.
        if (_appliedFog == fog && _appliedForceSightFog == forceSight)
            return;
        _appliedFog = fog;
        _appliedForceSightFog = forceSight;
        SceneFog.Apply(ForceSightScene.Fog(fog, forceSight));
        // The clear colour is taken from the environment's glow flag, and its alpha is then set
        // from the ambient-occlusion state.
        Environment.BackgroundColor = WithClearAlpha(SceneFog.ClearColor(fog, Environment.GlowEnabled));
    }

    public void UpdateVideoEffect(
        VideoEffect effect,
        ResourceManager resources,
        GameWorld world,
        DialogueController dialogue,
        double delta)
    {
        // The finally block keeps the Compatibility post effects in step with the video pass even
        // if the update throws part-way.
        try
        {
            UpdateVideoEffectPass(effect, resources, world, dialogue, delta);
        }
        finally
        {
            Compat?.Sync(VideoEffect);
        }
    }

    private void UpdateVideoEffectPass(
        VideoEffect effect,
        ResourceManager resources,
        GameWorld world,
        DialogueController dialogue,
        double delta)
    {
        VideoEffect.Effect = effect;
        // The pass runs only when there is an effect and frame-buffer effects are on; otherwise
        // the effect is stored but not drawn.
        VideoEffect.Enabled = effect is not null && Glow.Enabled;
        if (!ReferenceEquals(effect, _overlaysFor))
        {
            _overlaysFor = effect;
            // A null effect resolves to no names, so switching the effect off clears the overlay
            // array.
            IReadOnlyList<string> names = effect?.Overlays ?? System.Array.Empty<string>();
            var found = new List<VideoEffectOverlay>(names.Count);
            // Without a resource manager nothing is resolved, even when the effect names overlays.
            if (resources is not null)
            {
                foreach (string name in names)
                {
                    var overlay = VideoEffectOverlay.Get(resources, name);
                    // Names that cannot be resolved are dropped, so Overlays can be shorter than
                    // names.
                    if (overlay != null)
                        found.Add(overlay);
                }
            }
            VideoEffect.Overlays = found.ToArray();
            if (world?.Trace == true)
                ConsoleLog.Print($"[video] overlays: {(found.Count == 0 ? "none" : string.Join(", ", names))} (frame {Engine.GetProcessFrames()})");
            if (found.Count > 0)
                StealthDrawing.WakeForOverlay();
        }

        var overlays = VideoEffect.Overlays;
        // With no overlays, the cycles are not advanced and the letterbox share is not updated.
        if (overlays.Length == 0)
            return;
        // While the world is paused the step is zero, so overlay animations hold their frame.
        double step = world?.IsPaused == true ? 0d : delta;
        foreach (var overlay in overlays)
            overlay.Cycle.Advance(step);
        // -1 is written when there is no dialogue controller.
        VideoEffect.LetterboxShare = dialogue?.LetterboxShare ?? -1f;
    }

    /// <summary>
    /// The overlay is created on first use and added to the host, starting visible only if the
    /// brightness curve is on.
    /// </summary>
    public void ApplyBrightness(int brightness)
    {
        if (Brightness is null)
        {
            Brightness = new BrightnessOverlay
            {
                Name = "BrightnessOverlay",
                Visible = !_brightnessCurveOff,
            };
            _host.AddChild(FrameOrder.Place(Brightness, 160));
        }
        Brightness.Apply(brightness);
    }

    /// <summary>
    /// A null mode only queries. Otherwise the new state goes into the saved hold tuple when a hold
    /// is active, so release restores it, or to the live overlay if one exists; the flag is kept in
    /// every case for later creation.
    /// </summary>
    public string BrightnessCurveCommand(string mode)
    {
        if (mode is not null)
        {
            bool on = mode switch
            {
                "on" => true,
                "off" => false,
                _ => throw new ConsoleException("usage: view.brightnesscurve [on|off]"),
            };
            if (_regionMaskSaved is { } saved)
            {
                saved.Overlay = on;
                // The pattern match yields a copy of the tuple, so the change must be written back
                // to take effect.
                _regionMaskSaved = saved;
            }
            else if (Brightness is not null)
            {
                Brightness.Visible = on;
            }
            _brightnessCurveOff = !on;
        }
        return "brightness curve " + (_brightnessCurveOff ? "off" : "on");
    }

    /// <summary>
    /// Values are saved only on the first call, so a repeated hold cannot overwrite the real
    /// settings with the masked ones. Suspension is reapplied on every call, and the black
    /// background gets alpha 1 because suspension turns occlusion off.
    /// </summary>
    public void HoldForRegionMask()
    {
        if (_regionMaskSaved is null)
        {
            _regionMaskSaved = (Glow.Enabled, Brightness?.Visible ?? false, Environment.BackgroundColor);
            Glow.Enabled = false;
            if (Brightness is not null)
                Brightness.Visible = false;
            Environment.BackgroundColor = Colors.Black;
        }
        SuspendAmbientOcclusion(true);
    }

    public void ReleaseRegionMaskHold()
    {
        // Occlusion is resumed before the background is restored, so WithClearAlpha computes the
        // restored colour's alpha against the resumed state.
        SuspendAmbientOcclusion(false);
        if (_regionMaskSaved is { } saved)
        {
            Glow.Enabled = saved.Glow;
            if (Brightness is not null)
                Brightness.Visible = saved.Overlay;
            Environment.BackgroundColor = WithClearAlpha(saved.Background);
            _regionMaskSaved = null;
        }
    }

    public void ApplySsaoOption(bool on)
        => SetAmbientOcclusionMode(on ? AmbientOcclusionMode.Full : AmbientOcclusionMode.Off);

    /// <summary>
    /// Enabled only for Full mode when not suspended and not on the Compatibility path. Textures
    /// are freed only on an enabled-to-disabled change, and the background alpha is recomputed
    /// because it depends on the result.
    /// </summary>
    private void SetAmbientOcclusionMode(AmbientOcclusionMode mode)
    {
        _ambientOcclusionMode = mode;
        bool wasEnabled = AmbientOcclusion.Enabled;
        AmbientOcclusion.Enabled = AmbientOcclusionOpaque.Enabled = AmbientOcclusionApply.Enabled =
            mode == AmbientOcclusionMode.Full && !_ambientOcclusionSuspended && !RenderPath.Compatibility;
        if (wasEnabled && !AmbientOcclusion.Enabled)
            AmbientOcclusion.ReleaseTextures();
        AmbientOcclusionRankedMark.SetOcclusion(AmbientOcclusion.Enabled);
        Environment.BackgroundColor = WithClearAlpha(Environment.BackgroundColor);
    }

    private Color WithClearAlpha(Color color)
    {
        // Alpha 0 while occlusion runs, 1 otherwise; every background assignment in this class
        // goes through here, apart from the hold's black fill.
        color.A = AmbientOcclusion.Enabled ? 0f : 1f;
        return color;
    }

    private void SuspendAmbientOcclusion(bool suspended)
    {
        _ambientOcclusionSuspended = suspended;
        SetAmbientOcclusionMode(_ambientOcclusionMode);
    }

    /// <summary>
    /// With no argument it only reports. Otherwise the first argument is a mode and is followed by
    /// up to two positive numbers, strength and radius.
    /// </summary>
    public string AmbientOcclusionCommand(ConsoleCall c)
    {
        var inv = CultureInfo.InvariantCulture;

        float F(int i, float fallback)
        {
            if (!c.Has(i))
                return fallback;
            // Writing !(value > 0f) also rejects NaN, since NaN compares false against everything.
            if (!float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value) || !(value > 0f))
                throw c.Usage();
            return value;
        }

        if (c.Has(0))
        {
            // Enum.TryParse ignores case but also accepts numeric text such as "1", so numeric
            // arguments and undefined values are rejected explicitly. A fourth argument is also an
            // error.
            if (!System.Enum.TryParse(c.Arg(0), true, out AmbientOcclusionMode mode)
                || !System.Enum.IsDefined(mode)
                || int.TryParse(c.Arg(0), out _)
                || c.Has(3))
                throw c.Usage();
            // Omitted values fall back to 1 and 0.5 instead of keeping the current ones. For
            // example, "full 2" sets strength 2 and radius 0.5.
            AmbientOcclusion.Strength = F(1, 1f);
            AmbientOcclusion.Radius = F(2, 0.5f);
            SetAmbientOcclusionMode(mode);
        }

        // Tag counts in the order creature/door/placeable, followed by the emissive mask's total.
        string masked = string.Format(inv, "{0}/{1}/{2}/{3}",
            _objectMask.TaggedOf(AmbientOcclusionObject.Creature),
            _objectMask.TaggedOf(AmbientOcclusionObject.Door),
            _objectMask.TaggedOf(AmbientOcclusionObject.Placeable),
            _lightMask.Tagged);
        return string.Format(inv, "ao {0} strength={1:0.###} radius={2:0.###} masked={3} show={4}",
            _ambientOcclusionMode.ToString().ToLowerInvariant(),
            AmbientOcclusion.Strength,
            AmbientOcclusion.Radius,
            masked,
            AmbientOcclusion.ShowMode.ToString().ToLowerInvariant());
    }

    public string AmbientOcclusionClassCommand(ConsoleCall c)
    {
        var inv = CultureInfo.InvariantCulture;
        // Edits are written into the array that ClassShares returns, and nothing is assigned back.
        float[] shares = AmbientOcclusion.ClassShares;
        // Arguments are applied left to right, so "default" followed by name=value resets
        // everything and then overrides one class. A bad argument throws after the earlier ones
        // have already been applied.
        for (int i = 0; c.Has(i); i++)
        {
            string arg = c.Arg(i).ToLowerInvariant();
            if (arg == "default")
            {
                System.Array.Copy(AmbientOcclusionPass.DefaultShares, shares, shares.Length);
                continue;
            }
            int eq = arg.IndexOf('=');
            // eq > 0 requires a non-empty name before '='. A missing '=' gives -1, which becomes a
            // usage error, as does an unknown class name.
            int index = eq > 0 ? System.Array.IndexOf(AmbientOcclusionPass.ClassNames, arg.Substring(0, eq)) : -1;
            if (index < 0
                || !float.TryParse(arg.Substring(eq + 1), NumberStyles.Float, inv, out float share)
                || share < 0f)
                throw c.Usage();
            shares[index] = share;
        }

        // Reports every class with up to three decimals, whether or not it was changed.
        var parts = new string[shares.Length];
        for (int i = 0; i < shares.Length; i++)
            parts[i] = string.Format(inv, "{0}={1:0.###}", AmbientOcclusionPass.ClassNames[i], shares[i]);
        return "ao class " + string.Join(' ', parts);
    }

    public string AmbientOcclusionLightsCommand(string state)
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

    public string AmbientOcclusionRankedCommand(string state)
    {
        if (state is not null)
        {
            bool mark = state switch
            {
                "mark" => true,
                "frame" => false,
                _ => throw new ConsoleException("usage: view.aoranked [mark|frame]"),
            };
            // The ranked-mark setting is static, so the change applies beyond this pipeline
            // instance.
            AmbientOcclusionRankedMark.Set(mark);
        }
        return "ao ranked " + (AmbientOcclusionRankedMark.Enabled ? "mark" : "frame");
    }

    public string AmbientOcclusionHeadsCommand(string state)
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
        // The masked count comes from the emissive mask.
        int heads = _lightMask?.Heads ?? 0;
        return string.Format(CultureInfo.InvariantCulture, "ao heads {0} active={1} masked={2}",
            AmbientOcclusion.ExemptDialogueHeads ? "dialogue" : "occluded",
            AmbientOcclusion.HeadsExempt != false ? 1 : 0,
            heads);
    }

    public string AmbientOcclusionFloorCommand(string rule)
    {
        if (rule is not null)
        {
            AmbientOcclusion.FloorRule = rule switch
            {
                "wall" => AmbientOcclusionFloor.Wall,
                "floor" => AmbientOcclusionFloor.Floor,
                _ => throw new ConsoleException("usage: view.aofloor [wall|floor]"),
            };
        }
        return "ao floor " + AmbientOcclusion.FloorRule.ToString().ToLowerInvariant();
    }

    public string AmbientOcclusionMaskCheckCommand()
    {
        // Each unmarked shader is listed on its own line after the summary; the summary also
        // counts masks outside the world view.
        var unmarked = _objectMask.UnmarkedShaders();
        string summary = string.Format(CultureInfo.InvariantCulture,
            "ao mask check meshes={0} unmarked={1} outside={2}",
            _objectMask.Tagged,
            unmarked.Count,
            AmbientOcclusionMasksOutsideWorldView());
        if (unmarked.Count != 0)
            return summary + "\n" + string.Join('\n', unmarked);
        return summary;
    }

    /// <summary>
    /// Sums both masks' out-of-view counts.
    /// </summary>
    public int AmbientOcclusionMasksOutsideWorldView()
        => _objectMask.OutsideWorldView() + _lightMask.OutsideWorldView();

    public string AmbientOcclusionMaskCommand(string state)
    {
        if (state is not null)
        {
            // Only the four listed names are accepted; any other value throws without changing the
            // current resolution.
            AmbientOcclusion.MaskResolution = state switch
            {
                "full" => AmbientOcclusionMaskResolution.Full,
                "half" => AmbientOcclusionMaskResolution.Half,
                "halfnearest" => AmbientOcclusionMaskResolution.HalfNearest,
                "halfobjects" => AmbientOcclusionMaskResolution.HalfObjects,
                _ => throw new ConsoleException("usage: view.aomask [full|half|halfnearest|halfobjects]"),
            };
        }
        return "ao mask " + AmbientOcclusion.MaskResolution.ToString().ToLowerInvariant();
    }

    public string AmbientOcclusionShowCommand(string state)
    {
        if (state is not null)
        {
            // A null state only reports the current show mode; the ao status line echoes it as
            // well.
            AmbientOcclusion.ShowMode = state switch
            {
                "on" => AmbientOcclusionShow.On,
                "off" => AmbientOcclusionShow.Off,
                "class" => AmbientOcclusionShow.Class,
                _ => throw new ConsoleException("usage: view.aoshow [on|off|class]"),
            };
        }
        return "ao show " + AmbientOcclusion.ShowMode.ToString().ToLowerInvariant();
    }
}
