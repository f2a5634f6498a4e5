using System;
using System.Linq;
using System.Runtime.InteropServices;
using Pelbenia.Core.Diagnostics;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>What the ambient occlusion does to the frame.</summary>
public enum AmbientOcclusionShow

{
    /// <summary>The final frame.</summary>
    Final,
    /// <summary>The occlusion signal alone (white where nothing is occluded).</summary>
    Analysis,
    /// <summary>Each pixel's receiving class, colour-coded (AmbientOcclusionPass.ClassNames).</summary>
    Class,
}

/// <summary>Which share a floor takes for its occlusion by room geometry.</summary>
public enum AmbientOcclusionFloor
{
    Wall,
    Floor,
}

/// <summary>The screen-space ambient occlusion effect: a prep pass packs the depth and classifies each pixel (sky,
/// world, the object classes from the captured masks, light sources), an occlusion pass weighs 16 spiral taps
/// inside a world radius by the receiving class's shares, two depth-aware blur passes smooth the result, and after
/// the glow the occluded share is removed from the frame.</summary>
public partial class AmbientOcclusionPass : CompositorEffect
{
    public static readonly float[] DefaultShares = { 0.3f, 0.7f, 0.6f, 0.5f, 1f, 0.35f };
    public static readonly string[] ClassNames = { "creature", "door", "placeable", "wall", "floor", "ceiling" };

    /// <summary>The receiving classes' shares of the occlusion, in ClassNames order (creature, door, placeable,
    /// wall, floor, ceiling); negative shares count as 0, and a class whose share is 0 takes no occlusion.</summary>
    public float[] ClassShares { get; } = { 0.30f, 0.70f, 0.60f, 0.50f, 1.00f, 0.35f };

    /// <summary>Whether pixels that bloom keep their light.</summary>
    public bool ExemptLights { get; set; } = true;

    /// <summary>Whether a conversation partner's head is exempt while a conversation runs (HeadsExempt).</summary>
    public bool ExemptDialogueHeads { get; set; } = true;

    /// <summary>The mask's resolution: with Half or HalfObjects the prep also matches the 2×2 mask texels around
    /// each pixel.</summary>
    public AmbientOcclusionMaskResolution MaskResolution { get; set; } = AmbientOcclusionMaskResolution.HalfObjects;

    /// <summary>Whether a conversation is running.</summary>
    public bool InConversation { get; set; }
    public bool HeadsExempt => Enabled && ExemptDialogueHeads && InConversation;

    private const int Group = 8;               // 8×8 compute work groups

    private RenderingDevice _rd;
    private Rid _sampler;
    private Rid _prepShader, _prepPipeline, _prepMsShader, _prepMsPipeline, _aoShader, _aoPipeline;
    private Rid _blurShader, _blurPipeline, _applyShader, _applyPipeline, _captureShader, _capturePipeline;
    private Rid _finalShader, _finalPipeline, _classShader, _classPipeline;
    private Rid _opaqueShader, _opaquePipeline, _opaqueMsShader, _opaqueMsPipeline;
    private Rid _seedShader, _seedPipeline, _objectCaptureShader, _objectCapturePipeline;
    private Rid _captureSingleShader, _captureSinglePipeline;                         // captures the light sources' depth into their own buffer
    private long _seedFormat;
    private Rid _seedTarget, _seedFramebuffer;                  // the colour target the seed framebuffer was made for
    private Rid _depth;                  // r32f: the packed depth (negated over objects)
    private Rid _kind;                   // r8ui: the class code (+10 for a light source)
    private Rid _maskStandIn;            // rgba32f 1×1 filler for a mask that does not exist
    private Rid _ao;                     // r32f: the occlusion, then the final blur's result
    private Rid _aoBlur;                 // r32f: the horizontally blurred occlusion
    private Rid _base;                   // rgba16f: the colour removed from the frame, and the alpha written back
    private Rid _class;                  // r32f: the receiving class (view.aoshow class only)
    private Rid _mask;                   // rgba32f: the three object classes' mask depths, the light sources' in alpha
    private Rid _opaque;                 // rgba16f: the opaque stage's colour + its view depth
    private bool _applyPending;          // the final ran: ApplyAfterGlow applies it
    private bool _opaqueFresh;           // the opaque image is this frame's
    private Vector2I _size;              // the size the screen sized textures were made for
    private Vector2I _maskSize;          // the size the mask texture was made for
    private Vector2I _maskLightSize;     // the size the light-source mask buffer was made for
    private Rid _maskLight;              // r32f: the light sources' depths when the mask cannot hold them
    private bool _lightApart;            // the light-source mask captured this frame sits in its own buffer
    private bool _failed;
    private Rid _classBound;             // the class pass's output when there is one, else the occlusion (the blur's second binding)
    private int _maskFresh;              // this frame's capture bits (1 creature, 2 door, 4 placeable, 8 light sources): the render callback consumes and clears them
    private const RenderingDevice.UniformType Tex = RenderingDevice.UniformType.SamplerWithTexture, Img = RenderingDevice.UniformType.Image,
        Ubo = RenderingDevice.UniformType.UniformBuffer;
    private readonly ComputeUniformSet _prepSet = new(Tex, Img, Ubo, Img, Tex, Img), _prepMsSet = new(Tex, Img, Ubo, Img, Tex, Img),
        _aoSet = new(Img, Img, Img, Img, Ubo), _classSet = new(Img, Img, Img, Img, Ubo), _blurSet = new(Img, Img, Img, Ubo),
        _finalSet = new(Img, Img, Img, Ubo, Img, Img, Img, Img), _opaqueSet = new(Tex, Img, Ubo, Img), _opaqueMsSet = new(Tex, Tex, Ubo, Img),
        _applySet = new(Img, Img, Img, Img), _captureSet = new(Tex, Img), _captureSingleSet = new(Tex, Img), _objectCaptureSet = new(Tex, Tex, Img);
    private readonly byte[] _prepPush = new byte[32], _aoPush = new byte[112], _blurPush = new byte[16], _capturePush = new byte[16];

    public float Strength { get; set; } = 0.25f;
    public float Radius { get; set; } = 1.75f;  // the world radius
    /// <summary>The crease threshold in degrees: a world tap on a world pixel rising little over the pixel's plane
    /// is weighted by its own face's angle to that plane.</summary>
    public const float DefaultCreaseAngle = 45f;
    public float CreaseAngle { get; set; } = DefaultCreaseAngle;
    /// <summary>Over room geometry, a face whose angle off the pixel's own plane falls within the band's bottom
    /// does not occlude; beyond the band's top its occlusion is full.</summary>
    public const float CreaseBand = 15f;
    /// <summary>Room geometry's occlusion of a room pixel fades out with the distance.</summary>
    public const float DefaultRoomFadeStart = 10f, DefaultRoomFadeEnd = 20f;
    public float RoomFadeStart { get; set; } = DefaultRoomFadeStart;
    public float RoomFadeEnd { get; set; } = DefaultRoomFadeEnd;
    /// <summary>Which share a floor takes for its occlusion by room geometry: Wall (the wall share) or Floor (its
    /// own).</summary>
    public AmbientOcclusionFloor FloorRule { get; set; } = AmbientOcclusionFloor.Floor;
    public AmbientOcclusionShow ShowMode { get; set; } = AmbientOcclusionShow.Final;

    /// <summary>Captures the light sources' depth into the mask's alpha, or into a buffer of its own when the mask
    /// does not match the size.</summary>
    internal void CaptureMask(RenderData renderData)
    {
        var rd = CaptureTarget(renderData, true, out var depth, out _, out var size);
        if (rd == null) return;
        BitConverter.TryWriteBytes(_capturePush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(4, 4), size.Y);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(8, 4), 3);       // the alpha channel
        BitConverter.TryWriteBytes(_capturePush.AsSpan(12, 4), 0);
        if (_lightApart)
            Dispatch(_captureSinglePipeline, _captureSingleSet.Get(rd, _captureSingleShader, depth, _maskLight), size, _capturePush);
        else
            Dispatch(_capturePipeline, _captureSet.Get(rd, _captureShader, depth, _mask), size, _capturePush);
        _maskFresh |= 8;
    }

    /// <summary>Tags the object classes' depths into the mask from the colour target's marker colours.</summary>
    internal void CaptureObjects(RenderData renderData)
    {
        var rd = CaptureTarget(renderData, false, out var depth, out var colour, out var size);
        if (rd == null || !colour.IsValid) return;
        BitConverter.TryWriteBytes(_capturePush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(4, 4), size.Y);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(8, 4), 0);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(12, 4), 0);
        Dispatch(_objectCapturePipeline, _objectCaptureSet.Get(rd, _objectCaptureShader, depth, colour, _mask), size, _capturePush);
        _maskFresh |= 7;
    }

    /// <summary>The device, depth, colour and size of a capture (no MSAA), with the buffer it writes made for the
    /// size; null when there is nothing to capture.</summary>
    private RenderingDevice CaptureTarget(RenderData renderData, bool light, out Rid depth, out Rid colour, out Vector2I size)
    {
        depth = colour = default;
        size = default;
        if (_failed || SceneBuffers.Of(renderData) is not { } buffers) return null;
        if (_rd == null && !Initialize()) return null;
        var rd = _rd;

        size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1 || buffers.GetMsaa3D() != RenderingServer.ViewportMsaa.Disabled)
            return null;
        depth = buffers.GetDepthLayer(0, false);
        if (!depth.IsValid) return null;
        colour = buffers.GetColorLayer(0, false);

        if (light)
        {
            _lightApart = size != _maskSize || !_mask.IsValid;
            if (!_lightApart)
            {
                FreeRid(ref _maskLight);
                _maskLightSize = default;
            }
            else if (size != _maskLightSize || !_maskLight.IsValid)
            {
                FreeRid(ref _maskLight);
                _maskLight = MakeTexture(RenderingDevice.DataFormat.R32Sfloat, size);
                _maskLightSize = size;
            }
            return rd;
        }

        if (size != _maskSize || !_mask.IsValid)
        {
            if (_mask.IsValid) rd.FreeRid(_mask);
            _mask = MakeTexture(RenderingDevice.DataFormat.R32G32B32A32Sfloat, size);
            _maskSize = size;
            _maskFresh = 0;
        }
        return rd;
    }

    /// <summary>Captures the opaque stage's colour and view depth, then seeds the colour target's alpha.</summary>
    internal void CaptureOpaque(RenderData renderData)
    {
        _opaqueFresh = false;
        if (_failed || SceneBuffers.Of(renderData) is not { } buffers || renderData.GetRenderSceneData() is not RenderSceneDataRD scene) return;
        if (_rd == null && !Initialize()) return;
        var rd = _rd;

        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1) return;
        using var profile = Profiler.Scope("AmbientOcclusionOpaque");

        if (size != _size || !_depth.IsValid) CreateTextures(size);

        bool msaa = buffers.GetMsaa3D() != 0;
        var depthSource = buffers.GetDepthLayer(0, msaa);
        var colourSource = buffers.GetColorLayer(0, msaa);
        var sceneUniform = scene.GetUniformBuffer();
        var target = buffers.GetColorTexture(msaa);
        if (!depthSource.IsValid || !colourSource.IsValid || !sceneUniform.IsValid || !target.IsValid) return;

        BitConverter.TryWriteBytes(_prepPush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(4, 4), size.Y);
        if (msaa)
            Dispatch(_opaqueMsPipeline, _opaqueMsSet.Get(rd, _opaqueMsShader, depthSource, colourSource, sceneUniform, _opaque), size, _prepPush);
        else
            Dispatch(_opaquePipeline, _opaqueSet.Get(rd, _opaqueShader, depthSource, colourSource, sceneUniform, _opaque), size, _prepPush);
        _opaqueFresh = SeedAlpha(target);
    }

    /// <summary>Seeds the target's alpha with 0.5 by a full-screen triangle, writing alpha only. Returns false when
    /// the framebuffer or the pipeline could not be made.</summary>
    private bool SeedAlpha(Rid target)
    {
        var rd = _rd;
        if (target != _seedTarget || !_seedFramebuffer.IsValid || !rd.FramebufferIsValid(_seedFramebuffer))
        {
            if (_seedFramebuffer.IsValid && rd.FramebufferIsValid(_seedFramebuffer))
                rd.FreeRid(_seedFramebuffer);
            _seedFramebuffer = rd.FramebufferCreate(new Godot.Collections.Array<Rid> { target });
            _seedTarget = target;
            if (!_seedFramebuffer.IsValid) return false;
        }

        var format = rd.FramebufferGetFormat(_seedFramebuffer);
        if (format != _seedFormat || !_seedPipeline.IsValid)
        {
            if (_seedPipeline.IsValid && rd.RenderPipelineIsValid(_seedPipeline)) rd.FreeRid(_seedPipeline);
            var rasterizer = new RDPipelineRasterizationState();
            var multisample = new RDPipelineMultisampleState
            {
                SampleCount = rd.FramebufferFormatGetTextureSamples(format),   // the target's sample count
            };
            var depthStencil = new RDPipelineDepthStencilState();
            var attachment = new RDPipelineColorBlendStateAttachment
            {
                EnableBlend = false,
                WriteR = false, WriteG = false, WriteB = false, WriteA = true,   // alpha only
            };
            var blend = new RDPipelineColorBlendState { Attachments = new Godot.Collections.Array<RDPipelineColorBlendStateAttachment> { attachment } };
            _seedPipeline = rd.RenderPipelineCreate(_seedShader, format, -1,
                RenderingDevice.RenderPrimitive.Triangles, rasterizer, multisample, depthStencil, blend);
            _seedFormat = format;
            if (!_seedPipeline.IsValid) return false;
        }

        var list = rd.DrawListBegin(_seedFramebuffer, RenderingDevice.DrawFlags.DefaultAll, null, 1f, 0);
        rd.DrawListBindRenderPipeline(list, _seedPipeline);
        rd.DrawListDraw(list, false, 1, 3);
        rd.DrawListEnd();
        return true;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        int fresh = _maskFresh;
        _maskFresh = 0;
        bool opaqueFresh = _opaqueFresh;
        _opaqueFresh = false;
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent) return;
        if (SceneBuffers.Of(renderData) is not { } buffers || renderData.GetRenderSceneData() is not RenderSceneDataRD scene) return;
        if (_rd == null && !Initialize()) return;
        var rd = _rd;

        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1) return;
        using var profile = Profiler.Scope("AmbientOcclusionPass");

        if (size != _size || !_depth.IsValid) CreateTextures(size);

        bool msaa = buffers.GetMsaa3D() != 0;
        var depthSource = buffers.GetDepthLayer(0, msaa);
        var colourSource = buffers.GetColorLayer(0);
        var sceneUniform = scene.GetUniformBuffer();
        if (!depthSource.IsValid || !colourSource.IsValid || !sceneUniform.IsValid) return;

        // The capture bits since the last callback count only while the mask exists.
        int maskBits = _mask.IsValid ? fresh : 0;

        // The half-tangent scale lets the pass convert a world radius to on-screen pixels.
        float projectionScaleY = Math.Abs(scene.GetCamProjection().Y.Y) * size.Y * 0.5f;
        BitConverter.TryWriteBytes(_prepPush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(4, 4), size.Y);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(8, 4), maskBits != 0 ? _maskSize.X : 0);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(12, 4), maskBits != 0 ? _maskSize.Y : 0);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(16, 4), maskBits);
        var maskResolution = MaskResolution;
        bool lightApart = _lightApart && _maskLight.IsValid;   // the light sources' depths sit in their own buffer
        int flags = (maskResolution is AmbientOcclusionMaskResolution.Half or AmbientOcclusionMaskResolution.HalfObjects ? 1 : 0) | (lightApart ? 4 : 0);
        var light = lightApart ? _maskLightSize : _maskSize;
        BitConverter.TryWriteBytes(_prepPush.AsSpan(20, 4), flags);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(24, 4), maskBits != 0 ? light.X : 0);
        BitConverter.TryWriteBytes(_prepPush.AsSpan(28, 4), maskBits != 0 ? light.Y : 0);

        // A 1×1 stand-in where no mask exists; the light sources' depths from their own buffer or the mask's alpha.
        var masks = _mask.IsValid ? _mask : _maskStandIn;
        var lightMasks = lightApart ? _maskLight : masks;

        if (msaa)
            Dispatch(_prepMsPipeline, _prepMsSet.Get(rd, _prepMsShader, depthSource, _depth, sceneUniform, masks, lightMasks, _kind), size, _prepPush);
        else
            Dispatch(_prepPipeline, _prepSet.Get(rd, _prepShader, depthSource, _depth, sceneUniform, masks, lightMasks, _kind), size, _prepPush);

        BitConverter.TryWriteBytes(_aoPush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(4, 4), size.Y);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(8, 4), projectionScaleY);
        // Radius and strength clamped so a zero or negative setting keeps the pass valid.
        BitConverter.TryWriteBytes(_aoPush.AsSpan(12, 4), Math.Max(Radius, 0.01f));
        BitConverter.TryWriteBytes(_aoPush.AsSpan(16, 4), Math.Max(Strength, 0f));
        BitConverter.TryWriteBytes(_aoPush.AsSpan(20, 4), 0.02f);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(24, 4), (int)FloorRule);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(28, 4), 0);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(32, 4), size.Y * 0.12f);      // the pixel cap: 12 % of the height
        BitConverter.TryWriteBytes(_aoPush.AsSpan(36, 4), 40f);                 // the whole occlusion fades out between these distances
        BitConverter.TryWriteBytes(_aoPush.AsSpan(40, 4), 80f);
        const float pi = MathF.PI;
        float crease = Math.Clamp(CreaseAngle, 0f, 70f);                        // 0..70 degrees
        float lower = MathF.Max(crease - CreaseBand, 0f) * pi / 180f;           // the band's bottom
        float upper = (crease + CreaseBand) * pi / 180f;                        // the band's top
        BitConverter.TryWriteBytes(_aoPush.AsSpan(44, 4), crease > 0f ? MathF.Sin(upper) : 0f);     // the crease gate: taps rising less than this sine are tested (0 disables it)
        // World up in view space, for the floor and ceiling test.
        var view = scene.GetCamTransform();
        var up = (view.Basis.Inverse() * Vector3.Up).Normalized();
        BitConverter.TryWriteBytes(_aoPush.AsSpan(48, 4), up.X);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(52, 4), up.Y);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(56, 4), up.Z);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(60, 4), 0f);
        for (int i = 0; i < 6; i++)                                             // creature, door, placeable, wall, floor, ceiling
            BitConverter.TryWriteBytes(_aoPush.AsSpan(64 + i * 4, 4), Math.Max(ClassShares[i], 0f));
        BitConverter.TryWriteBytes(_aoPush.AsSpan(88, 4), MathF.Cos(upper));   // faces turned past the band's top occlude fully
        BitConverter.TryWriteBytes(_aoPush.AsSpan(92, 4), MathF.Cos(lower));   // faces within the band's bottom do not occlude
        bool fades = RoomFadeEnd > RoomFadeStart;                             // without a fade range the room fade never starts
        BitConverter.TryWriteBytes(_aoPush.AsSpan(96, 4), fades ? Math.Max(RoomFadeStart, 0f) : 1e9f);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(100, 4), fades ? RoomFadeEnd : 2e9f);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(104, 4), 0f);
        BitConverter.TryWriteBytes(_aoPush.AsSpan(108, 4), 0f);

        // view.aoshow class: the class pass writes each pixel's receiving class, which the apply shows; otherwise the
        // occlusion pass's class binding is the blurred occlusion.
        var mode = ShowMode;
        if (mode == AmbientOcclusionShow.Class && !_class.IsValid)
            _class = MakeTexture(RenderingDevice.DataFormat.R32Sfloat, size);
        _classBound = _class.IsValid ? _class : _aoBlur;
        if (mode == AmbientOcclusionShow.Class)
            Dispatch(_classPipeline, _classSet.Get(rd, _classShader, _depth, _ao, _class, _kind, sceneUniform), size, _aoPush);

        Dispatch(_aoPipeline, _aoSet.Get(rd, _aoShader, _depth, _ao, _classBound, _kind, sceneUniform), size, _aoPush);

        BitConverter.TryWriteBytes(_blurPush.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(4, 4), size.Y);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(8, 4), (int)mode);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(12, 4), ExemptLights ? 1 : 0);
        Dispatch(_blurPipeline, _blurSet.Get(rd, _blurShader, _ao, _depth, _aoBlur, sceneUniform), size, _blurPush);

        // The final pass: the vertical blur and the share to remove from the frame; flag 2 when this frame's opaque
        // image was captured.
        BitConverter.TryWriteBytes(_blurPush.AsSpan(12, 4), (ExemptLights ? 1 : 0) | (opaqueFresh ? 2 : 0));
        Dispatch(_finalPipeline, _finalSet.Get(rd, _finalShader, _aoBlur, _depth, _ao, sceneUniform, colourSource, _base, _opaque, _kind), size, _blurPush);
        _applyPending = true;   // applied after the glow effect runs (ApplyAfterGlow)
    }

    /// <summary>Applies the final pass's result to the frame after the glow effect ran.</summary>
    internal void ApplyAfterGlow(RenderData renderData)
    {
        bool pending = _applyPending;
        _applyPending = false;
        if (!pending || _failed || _rd == null
            || SceneBuffers.Of(renderData) is not { } buffers) return;
        var size = buffers.GetInternalSize();
        if (size != _size || buffers.GetViewCount() != 1) return;
        var colourSource = buffers.GetColorLayer(0);
        if (!colourSource.IsValid) return;
        using var profile = Profiler.Scope("AmbientOcclusionApply");
        Dispatch(_applyPipeline, _applySet.Get(_rd, _applyShader, _ao, _base, colourSource, _classBound), size, _blurPush);
    }

    /// <summary>Records one full-frame compute dispatch.</summary>
    private void Dispatch(Rid pipeline, Rid set, Vector2I size, byte[] push)
    {
        var rd = _rd;
        var list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        rd.ComputeListSetPushConstant(list, push, (uint)push.Length);      // the full fixed size
        rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    private Rid MakeTexture(RenderingDevice.DataFormat format, Vector2I size) => _rd.TextureCreate(new RDTextureFormat
    {
        Format = format,
        Width = (uint)size.X,
        Height = (uint)size.Y,
        UsageBits = RenderingDevice.TextureUsageBits.StorageBit | RenderingDevice.TextureUsageBits.SamplingBit,
    }, new RDTextureView());

    private void CreateTextures(Vector2I size)
    {
        FreeTextures();
        _depth = MakeTexture(RenderingDevice.DataFormat.R32Sfloat, size);
        _kind = MakeTexture(RenderingDevice.DataFormat.R8Uint, size);
        _maskStandIn = MakeTexture(RenderingDevice.DataFormat.R32G32B32A32Sfloat, new Vector2I(1, 1));   // 1×1: no mask
        _ao = MakeTexture(RenderingDevice.DataFormat.R32Sfloat, size);
        _aoBlur = MakeTexture(RenderingDevice.DataFormat.R32Sfloat, size);
        _base = MakeTexture(RenderingDevice.DataFormat.R16G16B16A16Sfloat, size);
        _opaque = MakeTexture(RenderingDevice.DataFormat.R16G16B16A16Sfloat, size);
        _size = size;
    }

    private void FreeTextures()
    {
        FreeRid(ref _depth);
        FreeRid(ref _kind);
        FreeRid(ref _maskStandIn);
        FreeRid(ref _ao);
        FreeRid(ref _aoBlur);
        FreeRid(ref _base);
        FreeRid(ref _class);
        FreeRid(ref _opaque);
        _classBound = default;
        _size = default;                     // recreate on next use
    }

    private void FreeRid(ref Rid rid)
    {
        if (rid.IsValid) _rd.FreeRid(rid);
        rid = default;
    }

    /// <summary>Frees the screen sized textures and the masks on the render thread: the next callback's size test
    /// creates fresh ones.</summary>
    public void ReleaseTextures()
    {
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null) return;
            FreeTextures();
            FreeRid(ref _mask);                // the mask re-creates with the new size and clears next capture
            FreeRid(ref _maskLight);           // so do the light sources' mask depths
            _maskLightSize = _maskSize = default;
            _maskFresh = 0;
            _applyPending = false;             // a glow callback around the torn-down run has nothing to apply
            _opaqueFresh = false;
        }));
    }

    private bool Initialize()
    {
        var rd = RenderingServer.GetRenderingDevice();
        if (rd == null) { _failed = true; return false; }
        _rd = rd;
        try
        {
            _sampler = rd.SamplerCreate(new RDSamplerState
            {
                MinFilter = RenderingDevice.SamplerFilter.Nearest,
                MagFilter = RenderingDevice.SamplerFilter.Nearest,
                RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
                RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            });
            _prepSet.Sampler = _prepMsSet.Sampler = _captureSet.Sampler = _captureSingleSet.Sampler = _objectCaptureSet.Sampler = _opaqueSet.Sampler = _opaqueMsSet.Sampler = _sampler;
            (_prepShader, _prepPipeline) = Compile(PrepCode);
            (_prepMsShader, _prepMsPipeline) = Compile(PrepCode.Replace("#define MS 0", "#define MS 1"));
            (_aoShader, _aoPipeline) = Compile(AoCode);
            (_classShader, _classPipeline) = Compile(AoCode.Replace("#define CLASS_ONLY 0", "#define CLASS_ONLY 1"));
            (_blurShader, _blurPipeline) = Compile(BlurCode);
            (_finalShader, _finalPipeline) = Compile(BlurCode.Replace("#define APPLY 0", "#define APPLY 1"));
            (_applyShader, _applyPipeline) = Compile(ApplyCode);
            (_captureShader, _capturePipeline) = Compile(CaptureCode);
            (_captureSingleShader, _captureSinglePipeline) = Compile(CaptureCode.Replace("#define SINGLE 0", "#define SINGLE 1"));
            (_objectCaptureShader, _objectCapturePipeline) = Compile(ObjectCaptureCode);
            (_opaqueShader, _opaquePipeline) = Compile(OpaqueCode);
            (_opaqueMsShader, _opaqueMsPipeline) = Compile(OpaqueCode.Replace("#define MS 0", "#define MS 1"));
            var seedSource = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceVertex = SeedVertexCode, SourceFragment = SeedFragmentCode };
            var seedSpirv = rd.ShaderCompileSpirVFromSource(seedSource);
            if (!string.IsNullOrEmpty(seedSpirv.CompileErrorVertex) || !string.IsNullOrEmpty(seedSpirv.CompileErrorFragment))
                throw new InvalidOperationException(seedSpirv.CompileErrorVertex + seedSpirv.CompileErrorFragment);
            _seedShader = rd.ShaderCreateFromSpirV(seedSpirv);
            return true;
        }
        catch (Exception error)
        {
            GD.PushError($"Ambient occlusion disabled: {error.Message}");
            _failed = true;
            _rd = null;
            return false;
        }
    }

    private (Rid shader, Rid pipeline) Compile(string code)
    {
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code.Replace("VIEW_POS", ViewPosCode) };
        var spirv = _rd.ShaderCompileSpirVFromSource(source);
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute)) throw new InvalidOperationException(spirv.CompileErrorCompute);
        var shader = _rd.ShaderCreateFromSpirV(spirv);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    /// <summary>Disables the effect and frees everything it made on the render thread; the pass stays off.</summary>
    public void Release()
    {
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null) return;
            FreeTextures();
            if (_seedFramebuffer.IsValid && _rd.FramebufferIsValid(_seedFramebuffer))
                _rd.FreeRid(_seedFramebuffer);
            FreeRid(ref _maskLight);
            foreach (var rid in new[] { _prepShader, _prepMsShader, _aoShader, _blurShader, _applyShader, _finalShader, _classShader,
                         _captureShader, _captureSingleShader, _objectCaptureShader, _opaqueShader, _opaqueMsShader, _seedShader, _mask, _sampler })
            {
                if (rid.IsValid) _rd.FreeRid(rid);
            }
            _rd = null;
            _failed = true;
        }));
    }

    // The view-space position at texel t from depth d, pasted in for VIEW_POS.
    private const string ViewPosCode = """
        vec3 view_pos(ivec2 t, float d) {
            vec2 ndc = (vec2(t) + 0.5) / vec2(p.size) * 2.0 - 1.0;
            vec4 v = scene.inv_projection_matrix * vec4(ndc, d, 1.0);
            return v.xyz / v.w;
        }
        """;

    private const string SeedVertexCode = """
        #version 450
        void main() {
            vec2 uv = vec2(float((gl_VertexIndex << 1) & 2), float(gl_VertexIndex & 2));
            gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    private const string SeedFragmentCode = """
        #version 450
        layout(location = 0) out vec4 frag_color;
        void main() {
            frag_color = vec4(0.0, 0.0, 0.0, 0.5);
        }
        """;

    // Copies the depth into one channel of the mask (push constant: ivec2 size; int channel; pad), or with SINGLE
    // into an r32f image of its own.
    private const string CaptureCode = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        #define SINGLE 0
        layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
        #if SINGLE
        layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D mask_img;
        #else
        layout(rgba32f, set = 0, binding = 1) uniform restrict image2D mask_img;
        #endif
        layout(push_constant, std430) uniform Params { ivec2 size; int channel; int pad; } p;
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            #if SINGLE
            imageStore(mask_img, xy, vec4(texelFetch(depth_sampler, xy, 0).x));
            #else
            vec4 m = imageLoad(mask_img, xy);
            m[p.channel] = texelFetch(depth_sampler, xy, 0).x;
            imageStore(mask_img, xy, m);
            #endif
        }
        """;

    // The packed depth and each pixel's class. Push constant: ivec2 size; ivec2 mask_size; int fresh (capture bits:
    // 1, 2, 4 the object classes, 8 the light sources); int flags (1: match the 2×2 mask texels around a pixel too,
    // 4: the light sources' depths in their own image); ivec2 light_size.
    private const string PrepCode = """
        #version 450
        #define MS 0
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        #if MS
        layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
        #else
        layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
        #endif
        layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D depth_out;
        layout(set = 0, binding = 2, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
        layout(rgba32f, set = 0, binding = 3) uniform restrict readonly image2D mask_img;
        layout(set = 0, binding = 4) uniform sampler2D light_tex; // the light sources' depth: mask_img's a, or an image of its own (flags 4: its r)
        layout(r8ui, set = 0, binding = 5) uniform restrict writeonly uimage2D kind_out;
        layout(push_constant, std430) uniform Params { ivec2 size; ivec2 mask_size; int fresh; int flags; ivec2 light_size; } p;
        VIEW_POS
        float light_depth(ivec2 t) {
            vec4 l = texelFetch(light_tex, clamp(t, ivec2(0), p.light_size - 1), 0);
            return (p.flags & 4) != 0 ? l.r : l.a;
        }
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            float d = texelFetch(depth_sampler, xy, 0).x;
            vec2 ndc = (vec2(xy) + 0.5) / vec2(p.size) * 2.0 - 1.0;
            vec3 P = view_pos(xy, d);
            float kind = d > 0.0 ? 1.0 : 0.0;
            if (d > 0.0 && p.mask_size.x > 0) {
                vec2 fm = (vec2(xy) + 0.5) * vec2(p.mask_size) / vec2(p.size);
                ivec2 m = clamp(ivec2(fm), ivec2(0), p.mask_size - 1);
                vec4 dm = imageLoad(mask_img, m);
                float best = 0.02 + 0.01 * abs(P.z);
                float tolerance = best;
                int front = -1; // the class whose mask surface lies in front of the frame's
                for (int c = 0; c < 3; c++) {
                    if ((p.fresh & (1 << c)) == 0 || dm[c] <= 0.0)
                        continue;
                    vec4 vm = scene.inv_projection_matrix * vec4(ndc, dm[c], 1.0);
                    float dz = abs(vm.z / vm.w - P.z);
                    if (dz <= best) {
                        best = dz;
                        kind = 3.0 + float(c);
                    }
                    if (vm.z / vm.w - P.z > tolerance)
                        front = c;
                }
                // A mask at a lower resolution (view.aomask half, research/ambient-occlusion.md 13): where the texel the
                // pixel falls in matched nothing, the three others of the 2x2 texels around the pixel's centre are matched
                // too (the nearest depth match winning), so an object's edge keeps the pixels the coarser grid put outside
                // it; the front class excluded as below.
                if ((p.flags & 1) != 0 && kind == 1.0) {
                    ivec2 b = ivec2(floor(fm - 0.5));
                    for (int j = 0; j < 4; j++) {
                        ivec2 t = clamp(b + ivec2(j & 1, j >> 1), ivec2(0), p.mask_size - 1);
                        if (t == m)
                            continue;
                        vec4 dn = imageLoad(mask_img, t);
                        for (int c = 0; c < 3; c++) {
                            if ((p.fresh & (1 << c)) == 0 || c == front || dn[c] <= 0.0)
                                continue;
                            vec4 vm = scene.inv_projection_matrix * vec4(ndc, dn[c], 1.0);
                            float dz = abs(vm.z / vm.w - P.z);
                            if (dz <= best) {
                                best = dz;
                                kind = 3.0 + float(c);
                            }
                        }
                    }
                }
                // The object mask keeps only the frontmost object surface (AmbientOcclusionMask): where it lies in front of
                // the frame's (a silhouette pixel whose depth sample, sample 0 with MSAA, fell on what is behind the
                // object), the surface behind is another class's or the world's, as a mask of each class gave it at the
                // pixel's centre: the classes frontmost at the pixels around stand in for it, the nearest match winning.
                if (front >= 0 && kind == 1.0) {
                    for (int dy = -1; dy <= 1; dy++) {
                        for (int dx = -1; dx <= 1; dx++) {
                            if (dx == 0 && dy == 0)
                                continue;
                            vec4 dn = imageLoad(mask_img, clamp(m + ivec2(dx, dy), ivec2(0), p.mask_size - 1));
                            for (int c = 0; c < 3; c++) {
                                if ((p.fresh & (1 << c)) == 0 || c == front || dn[c] <= 0.0)
                                    continue;
                                vec4 vm = scene.inv_projection_matrix * vec4(ndc, dn[c], 1.0);
                                float dz = abs(vm.z / vm.w - P.z);
                                if (dz <= best) {
                                    best = dz;
                                    kind = 3.0 + float(c);
                                }
                            }
                        }
                    }
                }
                // A light source (the fourth mask) frontmost here: + 10, never occluded (at a lower resolution, the texel
                // the pixel falls in: the 2x2 texels around it grew the exempt rims, research/ambient-occlusion.md 13).
                if ((p.fresh & 8) != 0) {
                    float dl = light_depth(ivec2((vec2(xy) + 0.5) * vec2(p.light_size) / vec2(p.size)));
                    if (dl > 0.0) {
                        vec4 ve = scene.inv_projection_matrix * vec4(ndc, dl, 1.0);
                        if (abs(ve.z / ve.w - P.z) <= tolerance)
                            kind += 10.0;
                    }
                }
            }
            // The packed depth: the raw depth, negated for an object pixel (the taps' only question about the class), 0 the
            // sky; the class code beside it.
            imageStore(depth_out, xy, vec4(mod(kind, 10.0) > 2.5 ? -d : d));
            imageStore(kind_out, xy, uvec4(uint(kind)));
        }
        """;

    // The opaque stage's colour (the samples averaged with MSAA) with its view depth in alpha; 60000 where the
    // opaque stage painted nothing.
    private const string OpaqueCode = """
        #version 450
        #define MS 0
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        #if MS
        layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
        #else
        layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
        #endif
        #if MS
        layout(set = 0, binding = 1) uniform sampler2DMS color_sampler;
        #else
        layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D color_img;
        #endif
        layout(set = 0, binding = 2, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
        layout(rgba16f, set = 0, binding = 3) uniform restrict writeonly image2D opaque_out;
        layout(push_constant, std430) uniform Params { ivec2 size; ivec2 mask_size; int fresh; int pad0; int pad1; int pad2; } p;
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            float d = texelFetch(depth_sampler, xy, 0).x;
            float z = 60000.0;
            #if MS
            // The multisampled colour read as it is (its samples averaged, as the resolve would): no resolve of its own.
            int n = textureSamples(color_sampler);
            vec4 o = vec4(0.0);
            for (int s = 0; s < n; s++)
                o += texelFetch(color_sampler, xy, s);
            o /= float(n);
            #else
            vec4 o = imageLoad(color_img, xy);
            #endif
            // Unpainted by the opaque stage (the clear's alpha 0, ScenePipeline.WithClearAlpha): a part drawn in the
            // transparent stage over a depth from the prepass will show here, so it counts as drawn there (z unmatched).
            if (d > 0.0 && o.a >= 0.5) {
                vec2 ndc = (vec2(xy) + 0.5) / vec2(p.size) * 2.0 - 1.0;
                vec4 v = scene.inv_projection_matrix * vec4(ndc, d, 1.0);
                z = v.z / v.w;
            }
            imageStore(opaque_out, xy, vec4(o.rgb, z));
        }
        """;

    // Tags object pixels from the colour target's marker colours (class k of 1..3: r = k, g = 10 − k, b = 20) into the
    // mask's first three channels, clearing them elsewhere; the alpha is kept. Push constant: ivec2 size, two pad ints.
    private const string ObjectCaptureCode = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
        layout(set = 0, binding = 1) uniform sampler2D color_sampler;
        layout(rgba32f, set = 0, binding = 2) uniform restrict image2D mask_img;
        layout(push_constant, std430) uniform Params { ivec2 size; int pad0; int pad1; } p;
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            vec4 m = imageLoad(mask_img, xy);
            float d = texelFetch(depth_sampler, xy, 0).x;
            vec3 c = texelFetch(color_sampler, xy, 0).rgb;
            float k = floor(c.r + 0.5);
            m.rgb = vec3(0.0);
            if (d > 0.0 && k >= 1.0 && k <= 3.0 && abs(c.r - k) < 0.05 && abs(c.g - (10.0 - k)) < 0.05 && abs(c.b - 20.0) < 0.05)
                m[int(k) - 1] = d;
            imageStore(mask_img, xy, m);
        }
        """;

    // The occlusion: 16 spiral taps inside the world radius (capped in screen pixels), each weighted
    // (r² − d²)³·max(0, v·N − bias)/(d² + 0.01), summed apart for object and world taps and scaled by the receiving
    // class's shares; the result exp(−k·sum), fading to 1 with the distance. CLASS_ONLY writes the receiving class
    // instead. Push constant: see Params.
    private const string AoCode = """
        #version 450
        #define CLASS_ONLY 0
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D depth_img;
        layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D ao_out;
        #if CLASS_ONLY
        layout(r32f, set = 0, binding = 2) uniform restrict writeonly image2D class_out;
        #else
        layout(r32f, set = 0, binding = 2) uniform restrict readonly image2D class_img; // the class pass's (view.aoshow class)
        #endif
        layout(r8ui, set = 0, binding = 3) uniform restrict readonly uimage2D kind_img;
        layout(set = 0, binding = 4, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
        layout(push_constant, std430) uniform Params {
            ivec2 size; float pixels_per_unit; float radius; float strength; float bias; int floor_rule; int pad0;
            float max_px; float fade_start; float fade_end; float crease_gate;
            vec4 up;
            float share_creature; float share_door; float share_placeable; float share_wall;
            float share_floor; float share_ceiling; float crease_full; float crease_none;
            float room_fade_start; float room_fade_end; float pad1; float pad2;
        } p;
        #define SAMPLES 16
        #define TURNS 7.0

        VIEW_POS
        // The position at texel t (clamped) and w: 0 sky, 1 world, 3 an object (the packed depth's sign).
        vec4 pos(ivec2 t) {
            t = clamp(t, ivec2(0), p.size - 1);
            float s = imageLoad(depth_img, t).r;
            return vec4(view_pos(t, abs(s)), s == 0.0 ? 0.0 : (s < 0.0 ? 3.0 : 1.0));
        }

        // The offset from Q (at texel t) to the world surface at the texel beside it in direction dir, or a huge offset
        // where there is none (off the frame, the sky, an object): the crease test's tap normal (ambient-occlusion.md 17).
        vec3 crease_side(ivec2 t, ivec2 dir, vec3 Q) {
            ivec2 n = t + dir;
            if (any(lessThan(n, ivec2(0))) || any(greaterThanEqual(n, p.size)))
                return vec3(1e6);
            float sn = imageLoad(depth_img, n).r;
            if (sn <= 0.0)
                return vec3(1e6);
            return view_pos(n, sn) - Q;
        }

        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            vec4 c = pos(xy);
            c.w = float(imageLoad(kind_img, xy).r % 10u); // the class without the light-source flag (+10): 0 sky, 1 world, 3-5 an object class
            vec3 P = c.xyz;
            float dist = -P.z;
            if (c.w == 0.0 || dist <= 0.0) {
                #if CLASS_ONLY
                imageStore(class_out, xy, vec4(0.0));
                #else
                imageStore(ao_out, xy, vec4(1.0));
                #endif
                return;
            }
            // The face normal from the nearer neighbour on each axis (the low-poly faces stay flat).
            vec4 l = pos(xy - ivec2(1, 0)), r = pos(xy + ivec2(1, 0)), u = pos(xy - ivec2(0, 1)), d = pos(xy + ivec2(0, 1));
            vec3 dx = (r.w > 0.0 && (l.w == 0.0 || abs(r.z - P.z) < abs(P.z - l.z))) ? r.xyz - P : P - l.xyz;
            vec3 dy = (d.w > 0.0 && (u.w == 0.0 || abs(d.z - P.z) < abs(P.z - u.z))) ? d.xyz - P : P - u.xyz;
            vec3 N = normalize(cross(dx, dy));
            if (dot(N, -P) < 0.0)
                N = -N;
            // The receiving class's shares, (by objects, by the world): an object's by its mask; the world's by its normal
            // against up (within ~45 degrees: a floor, its seams with the room taking the wall share; facing down: a ceiling).
            // Class codes for view.aoshow class: 1 wall, 2 floor, 3 ceiling, 4 creature, 5 door, 6 placeable.
            vec2 share;
            float kind;
            float facing = dot(N, p.up.xyz);
            if (c.w > 4.5) {
                share = vec2(p.share_placeable); kind = 6.0;
            } else if (c.w > 3.5) {
                share = vec2(p.share_door); kind = 5.0;
            } else if (c.w > 2.5) {
                share = vec2(p.share_creature); kind = 4.0;
            } else if (facing > 0.7) {
                share = vec2(p.share_floor, p.share_wall); kind = 2.0;
            } else if (facing < -0.7) {
                share = vec2(p.share_ceiling); kind = 3.0;
            } else {
                share = vec2(p.share_wall); kind = 1.0;
            }
            #if CLASS_ONLY
            imageStore(class_out, xy, vec4(kind));
            return;
            #else
            // A floor's occlusion by room geometry (view.aofloor): 0 the wall share (the baked floor-to-wall seams, and room
            // furniture modelled into the room with them), 1 the floor share.
            if (kind == 2.0 && p.floor_rule == 1)
                share.y = share.x;
            #endif
            float rpx = min(p.radius * p.pixels_per_unit / dist, p.max_px);
            if (dist >= p.fade_end || rpx < 1.5 || (share.x <= 0.0 && share.y <= 0.0)) {
                imageStore(ao_out, xy, vec4(1.0));
                return;
            }
            // The radius the spiral really covers: where the pixel cap holds it (close-ups, ambient-occlusion.md 12), the
            // world radius shrinks with it, so the falloff and the normalisation are those of the disc sampled. Without it
            // every tap of a capped spiral lies in the inner part of the radius at nearly full weight and the occlusion
            // grows as the camera comes closer (a head on a pillow drew a black halo).
            float radius = min(p.radius, rpx * dist / p.pixels_per_unit);
            float r2 = radius * radius;
            // Interleaved gradient noise: a fixed per-pixel turn of the spiral (the blur takes it out).
            float angle0 = 6.2831853 * fract(52.9829189 * fract(dot(vec2(xy), vec2(0.06711056, 0.00583715))));
            // Room geometry's occlusion of a room pixel fades out with the distance (view.aoroomfade, ambient-occlusion.md
            // 17a): far away the radius is a thin line on the screen, and a coarse mesh's real crevices drew as ink lines.
            float room_keep = c.w < 1.5 ? 1.0 - smoothstep(p.room_fade_start, p.room_fade_end, dist) : 1.0;
            vec2 sum = vec2(0.0); // by objects, by the world
            for (int i = 0; i < SAMPLES; i++) {
                float alpha = (float(i) + 0.5) / float(SAMPLES);
                float angle = alpha * TURNS * 6.2831853 + angle0;
                vec2 off = vec2(cos(angle), sin(angle)) * (alpha * rpx);
                // One r32f texel a tap (a quarter of the old positions' bytes: the taps are cache-miss bound), the position
                // rebuilt as the prep built it (research/lighting.md "Shader cost", B1).
                ivec2 t = clamp(xy + ivec2(round(off)), ivec2(0), p.size - 1);
                float s = imageLoad(depth_img, t).r;
                if (s == 0.0 || (s > 0.0 && room_keep <= 0.0))
                    continue;
                vec3 v = view_pos(t, abs(s)) - P;
                float vv = dot(v, v);
                if (vv >= r2)
                    continue;
                float vn = dot(v, N) - p.bias;
                if (!(vn > 0.0)) // a NaN normal (a pixel on the frame's edge has no neighbour on one side) counts nothing
                    continue;
                float f = r2 - vv;
                float o = f * f * f * vn / (vv + 0.01);
                if (s > 0.0)
                    o *= room_keep;
                // Shallow creases in room geometry (view.aocrease, ambient-occlusion.md 17): a world tap on a world pixel
                // rising less than the crease band's top over the pixel's plane may lie on a face meeting that plane at a
                // shallow concave crease (on a plane through the crease a tap rises at most the crease's angle); the tap's
                // own face normal, from the depth beside it (the nearer neighbour on each axis, as the pixel's), tells.
                // Faces within the band's bottom of the pixel's plane don't occlude, beyond its top fully: the flat faces
                // of a coarse smoothed mesh (Dxun's cliffs) draw no line at each edge, while corners keep their occlusion,
                // and objects (contact, creatures' own shading) are untouched. A tap at a depth edge keeps its weight.
                if (s > 0.0 && c.w < 1.5 && vn * vn < p.crease_gate * p.crease_gate * vv) {
                    vec3 Q = v + P;
                    vec3 l2 = crease_side(t, ivec2(-1, 0), Q), r2s = crease_side(t, ivec2(1, 0), Q);
                    vec3 u2 = crease_side(t, ivec2(0, -1), Q), d2 = crease_side(t, ivec2(0, 1), Q);
                    // Each side's offset from Q (w-less: a side off the surface is marked by a huge length).
                    vec3 ex = dot(r2s, r2s) < dot(l2, l2) ? r2s : -l2;
                    vec3 ey = dot(d2, d2) < dot(u2, u2) ? d2 : -u2;
                    float jump = 0.05 * abs(Q.z) + 0.05;
                    if (abs(ex.z) <= jump && abs(ey.z) <= jump) {
                        vec3 nt = cross(ex, ey);
                        float len = length(nt);
                        if (dot(nt, Q) > 0.0) // toward the camera, as N
                            nt = -nt;
                        if (len > 0.0)
                            o *= 1.0 - smoothstep(p.crease_full, p.crease_none, dot(nt, N) / len);
                    }
                }
                if (s < 0.0)
                    sum.x += o;
                else
                    sum.y += o;
            }
            // SAO's 1 − k·sum, taken as exp(−k·sum): the same for light occlusion, but a deep contact (feet on the floor, a
            // door deep in its frame) tends toward black softly instead of clipping to a flat black blob.
            float a = exp(-dot(sum, share) * p.strength * 5.0 / (r2 * r2 * r2 * float(SAMPLES)));
            a = mix(a, 1.0, smoothstep(p.fade_start, p.fade_end, dist));
            imageStore(ao_out, xy, vec4(a));
        }
        """;

    // The 9-tap depth-aware blur, horizontal; with APPLY vertical, also writing the share to remove from the frame and
    // the alpha to write back. Push constant: ivec2 size; int show; int exempt (bit 1: blooming pixels keep their
    // light, bit 2: this frame's opaque image exists).
    private const string BlurCode = """
        #version 450
        #define APPLY 0
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D src;
        layout(r32f, set = 0, binding = 1) uniform restrict readonly image2D depth_img;
        layout(r32f, set = 0, binding = 2) uniform restrict writeonly image2D dst;
        layout(set = 0, binding = 3, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
        #if APPLY
        layout(rgba16f, set = 0, binding = 4) uniform restrict readonly image2D frame;
        layout(rgba16f, set = 0, binding = 5) uniform restrict writeonly image2D base;
        layout(rgba16f, set = 0, binding = 6) uniform restrict readonly image2D opaque_img;
        layout(r8ui, set = 0, binding = 7) uniform restrict readonly uimage2D kind_img;
        #endif
        layout(push_constant, std430) uniform Params { ivec2 size; int show; int exempt; } p;
        VIEW_POS
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            #if APPLY
            ivec2 dir = ivec2(0, 1);
            #else
            ivec2 dir = ivec2(1, 0);
            #endif
            // The view depths from the packed depth, as the prep built the positions (research/lighting.md "Shader cost", B2).
            float s0 = imageLoad(depth_img, xy).r;
            float z0 = s0 != 0.0 ? view_pos(xy, abs(s0)).z : 0.0;
            float a;
            if (s0 == 0.0) {
                a = 1.0;
            } else {
                float tolerance = 0.03 * abs(z0) + 0.02;
                float total = 0.0, weight = 0.0;
                for (int i = -4; i <= 4; i++) {
                    ivec2 t = clamp(xy + dir * (i * 2), ivec2(0), p.size - 1);
                    float s = imageLoad(depth_img, t).r;
                    if (s == 0.0)
                        continue;
                    float dz = (view_pos(t, abs(s)).z - z0) / tolerance;
                    float w = exp(-0.08 * float(i * i)) * exp(-dz * dz);
                    total += imageLoad(src, t).r * w;
                    weight += w;
                }
                a = weight > 0.0 ? total / weight : imageLoad(src, xy).r;
            }
            #if APPLY
            vec4 t = imageLoad(frame, xy);
            vec3 b = clamp(t.rgb, 0.0, 1.0);
            // A pixel of the light-source mask keeps all of its light: a light source (drawn there only while lights are
            // exempt) or a head in a conversation (research/ambient-occlusion.md 11).
            if (imageLoad(kind_img, xy).r >= 10u)
                a = 1.0;
            if ((p.exempt & 1) != 0) {
                // So does a pixel that blooms (the glow's thresholds with the 16/255 knee, the largest channel's weight).
                const float knee = 16.0 / 255.0;
                float red = smoothstep(234.0 / 255.0 - knee, 234.0 / 255.0, b.r);
                float green = smoothstep(216.0 / 255.0 - knee, 216.0 / 255.0, b.g);
                float blue = smoothstep(216.0 / 255.0 - knee, 216.0 / 255.0, b.b);
                a = mix(a, 1.0, max(red, max(green, blue)));
            }
            // The share of the frame the occlusion takes: the frame's own where the surface measured on was drawn in the
            // transparent stage (its depth written there: a room part at its draw-order rank, a blended part writing
            // depth), else only the opaque surface's share still showing through whatever blended over it (τ from the
            // alpha seeded at 0.5; a stealth-masked pixel 1 lower). The alpha goes back to 1 (0 where the stealth mask is).
            vec3 share = b * (1.0 - a);
            float alpha = t.a;
            if ((p.exempt & 2) != 0) {
                vec4 o = imageLoad(opaque_img, xy);
                float tau = t.a < 0.25 ? clamp(-2.0 * t.a, 0.0, 1.0) : clamp(2.0 * (1.0 - t.a), 0.0, 1.0);
                // The same depth sample turned into view depth the same way at both ends, so only the opaque image's
                // half-float rounding (2^-11 relative) separates an unchanged surface: a tight match, so a ranked part a
                // few centimetres over an opaque one (a pillow on a mattress) counts as drawn in the transparent stage
                // (ambient-occlusion.md 12).
                // Above 1: a ranked opaque room part's mark (AmbientOcclusionRankedMark, ambient-occlusion.md 16), 1 + 16·τ
                // with τ the share of that part still showing through what blended over it. Its own colour under them is
                // gone, so the frame's share is taken by τ²: none under thick smoke, all of it where nothing covers it.
                if (t.a > 1.0005) {
                    float tr = clamp((t.a - 1.0) / 16.0, 0.0, 1.0);
                    share *= tr * tr;
                }
                else if (s0 != 0.0 && abs(o.w - z0) <= 0.001 + 0.001 * abs(z0))
                    share = clamp(o.rgb, 0.0, 1.0) * (1.0 - a) * tau;
                alpha = clamp(2.0 * t.a, 0.0, 1.0);
            }
            imageStore(base, xy, vec4(share, alpha));
            #endif
            imageStore(dst, xy, vec4(a));
        }
        """;

    // Removes the share from the frame, or shows the occlusion (show ≠ 0) or the class colours (show 2); the alpha
    // is the final pass's. Push constant: ivec2 size; int show; int exempt.
    private const string ApplyCode = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D ao_img;
        layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D base_img;
        layout(rgba16f, set = 0, binding = 2) uniform restrict image2D frame;
        layout(r32f, set = 0, binding = 3) uniform restrict readonly image2D class_img;
        layout(push_constant, std430) uniform Params { ivec2 size; int show; int exempt; } p;
        // view.aoshow class: sky black, wall red, floor green, ceiling blue, creature yellow, door magenta, placeable cyan.
        const vec3 CLASS_COLOURS[7] = vec3[7](vec3(0.0), vec3(0.8, 0.15, 0.15), vec3(0.15, 0.8, 0.15), vec3(0.2, 0.3, 0.9),
            vec3(0.9, 0.85, 0.1), vec3(0.85, 0.2, 0.85), vec3(0.1, 0.8, 0.85));
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            float a = imageLoad(ao_img, xy).r;
            vec4 b = imageLoad(base_img, xy);
            vec4 c = imageLoad(frame, xy);
            if (p.show == 2) {
                int k = clamp(int(imageLoad(class_img, xy).r + 0.5), 0, 6);
                imageStore(frame, xy, vec4(CLASS_COLOURS[k], b.a));
                return;
            }
            imageStore(frame, xy, p.show != 0 ? vec4(vec3(a), b.a) : vec4(max(c.rgb - b.rgb, vec3(0.0)), b.a));
        }
        """;
}
