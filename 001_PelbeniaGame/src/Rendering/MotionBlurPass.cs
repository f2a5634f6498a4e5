using System;
using Pelbenia.Core.World.MiniGames;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Motion blur: a compositor effect that runs after the transparent stage and blurs the frame in place along each
/// pixel's motion.
/// </summary>
public partial class MotionBlurPass : CompositorEffect
{
    /// <summary>
    /// This must match local_size_x and local_size_y in every kernel, since Groups divides pixel
    /// counts by it.
    /// </summary>
    private const int Group = 16;

    /// <summary>The longest a frame's motion becomes a streak, in uv.</summary>
    public const float MaxLength = 0.06f;

    /// <summary>More than this in one frame is not motion: the HUD's digits, which jump in from z = -100 when they change.</summary>
    private const float CutLength = 0.15f;

    /// <summary>The smallest tile (in pixels).</summary>
    private const int BaseTileSize = 40;

    /// <summary>The samples the blur blends per pixel.</summary>
    private const int Samples = 16;

    /// <summary>
    /// These are written into the blur push constant as minimum_user_threshold and importance_bias,
    /// in this order.
    /// </summary>
    private const float MinimumUserThreshold = 1.5f;
    private const float ImportanceBias = 40f;

    /// <summary>How much a sample's offset may be jittered.</summary>
    private const float MaximumJitter = 0.95f;

    private RenderingDevice _rd;
    private Rid _sampler;
    private Rid _preShader, _preMsShader, _tileXShader, _tileYShader, _neighborShader, _copyShader, _blurShader;
    private Rid _prePipeline, _preMsPipeline, _tileXPipeline, _tileYPipeline, _neighborPipeline, _copyPipeline, _blurPipeline;
    private Rid _captureShader, _captureMsShader, _capturePipeline, _captureMsPipeline;
    private Rid _source, _velocity, _tileMaxX, _tileMax, _neighborMax;
    private Rid _opaqueDepth;            // the depth at the end of the opaque stage
    private readonly MotionBlurDepthCapture _capture;
    private bool _captured;

    private Vector2I _size;
    private int _tileSize;
    private Vector2I _tiles;
    private bool _failed;
    private volatile bool _restart;      // just turned on: last frame's camera is stale
    private int _frame;                  // the frame, for the sample pattern's interleaved gradient noise
    /// <summary>
    /// Each buffer's length must match the push-constant block of its shader. The offsets written
    /// in _RenderCallback and CaptureOpaqueDepth follow those std430 layouts.
    /// </summary>
    private readonly byte[] _prePush = new byte[32], _tilePush = new byte[16], _blurPush = new byte[32], _copyPush = new byte[16], _capturePush = new byte[16];
    private static readonly byte[] NoPush = [];
    private const RenderingDevice.UniformType Tex = RenderingDevice.UniformType.SamplerWithTexture, Img = RenderingDevice.UniformType.Image;
    private readonly ComputeUniformSet _captureSet = new(Tex, Img), _captureMsSet = new(Tex, Img),
        _preSet = new(Tex, Tex, Img, RenderingDevice.UniformType.UniformBuffer, Tex), _preMsSet = new(Tex, Tex, Img, RenderingDevice.UniformType.UniformBuffer, Tex),
        _tileXSet = new(Tex, Img), _tileYSet = new(Tex, Img), _neighborSet = new(Tex, Img), _copySet = new(Img, Img), _blurSet = new(Img, Tex, Tex, Tex);

    /// <summary>The depth capture is made here, since it needs its owner.</summary>
    public MotionBlurPass() => _capture = new MotionBlurDepthCapture(this);

    /// <summary>The effect that captures the opaque stage's depth, which runs along with this one.</summary>
    public CompositorEffect DepthCapture => _capture;

    /// <summary>On while racing; turning it on skips the first frame, whose previous camera is stale.</summary>
    public bool Active { get => _active; set { if (value && !_active) _restart = true; _active = value; _capture.Enabled = value; UpdateEnabled(); } }
    private volatile bool _active;

    /// <summary>Keeps the effect enabled before racing starts, so its resources are ready.</summary>
    public bool Warming { get => _warming; set { _warming = value; UpdateEnabled(); } }
    private bool _warming;

    private void UpdateEnabled()
    {
        var on = _active || _warming;
        // The textures outlive the switch-off; TrimIdle frees them once it has been off long enough.
        if (Enabled && !on) _offSince = IdleBuffers.Now;
        Enabled = on;
        // Godot's motion vectors only while it runs.
        NeedsMotionVectors = on;
        PipelineViews.RootMotionVectors = on;
    }

    private long _offSince;
    private volatile bool _held;

    /// <summary>Whether it still holds its frame's textures.</summary>
    public bool HoldsTextures => _held;

    /// <summary>Frees the textures once the effect has been off long enough, or at once with <paramref name="now"/>.</summary>
    public void TrimIdle(bool now = false)
    {
        // _freeing keeps a second free from being queued before the first runs. Enabled, or an
        // unexpired idle period, keeps the textures unless now is set.
        if (!_held || _freeing || Enabled || !now && !IdleBuffers.Expired(_offSince)) return;
        _freeing = true;
        // On the render thread, which owns the textures.
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            _freeing = false;
            // The effect may have been switched back on between queuing and running, so active and
            // warming are checked again on the render thread.
            if (_rd is not null && !_active && !_warming) FreeTextures();
        }));
    }

    private volatile bool _freeing;

    /// <summary>The aspect ratio the exposure is worked out for.</summary>
    public float Ratio { get; set; } = 16f / 9f;

    /// <summary>The last frame's duration in seconds, set from the process and read on the render thread.</summary>
    public float FrameTime { get; set; }

    /// <summary>
    /// The world-space centre and radius of the sphere that stays sharp: the controlled car and what moves with it.
    /// </summary>
    public (Vector3 Centre, float Radius) Sharp { get; set; }

    /// <summary>
    /// The world height at and below which nothing is sharp: the ground inside the sphere keeps its motion.
    /// </summary>
    public float SharpFloor { get; set; }

    /// <summary>
    /// On the render thread, from <see cref="MotionBlurDepthCapture"/>'s callback, before the transparent stage:
    /// the depth then holds only the opaque stage's surfaces.
    /// </summary>
    internal void CaptureOpaqueDepth(RenderData renderData)
    {
        // Cleared first, so any early return leaves the render callback with no capture for this
        // frame.
        _captured = false;
        if (_failed || SceneBuffers.Of(renderData) is not { } buffers) return;
        if (_rd is null && !Initialize()) return;

        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0) return;
        // A view count other than one is skipped here. The render callback then finds _captured
        // false and leaves that frame unblurred.
        if (buffers.GetViewCount() != 1) return;   // a single view only
        // Resizing happens only here, so the opaque depth texture always exists at the size the
        // later passes check.
        if (size != _size) CreateTextures(size);

        // With MSAA on, the depth layer is multisampled and needs the sampler2DMS variant of the
        // shader.
        var multiview = buffers.GetMsaa3D() is not RenderingServer.ViewportMsaa.Disabled;
        var depth = buffers.GetDepthLayer(0, multiview);
        if (!depth.IsValid) return;

        BitConverter.TryWriteBytes(_capturePush.AsSpan(0), size.X);
        BitConverter.TryWriteBytes(_capturePush.AsSpan(4), size.Y);
        if (multiview)
            Dispatch(_captureMsPipeline, _captureMsSet.Get(_rd, _captureMsShader, depth, _opaqueDepth), Groups(size.X), Groups(size.Y), _capturePush);
        else
            Dispatch(_capturePipeline, _captureSet.Get(_rd, _captureShader, depth, _opaqueDepth), Groups(size.X), Groups(size.Y), _capturePush);
        _captured = true;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Consumed before the checks, so a stale capture never serves a later frame.
        var captured = _captured;
        _captured = false;
        if (_failed || effectCallbackType is not (int)EffectCallbackTypeEnum.PostTransparent
            || SceneBuffers.Of(renderData) is not { } buffers || renderData.GetRenderSceneData() is not RenderSceneDataRD renderScene)
            return;
        if (_rd is null && !Initialize()) return;

        // The textures are sized by the capture; a frame without a fresh capture at this size passes unchanged.
        var size = buffers.GetInternalSize();
        // _size is set only by the capture's CreateTextures. A size mismatch means the textures
        // belong to another resolution, so binding them would be wrong.
        if (!captured || !_active || size != _size || buffers.GetViewCount() != 1) return;
        // The first frame after turning on is skipped because the previous camera in the scene
        // data is stale, and its velocities would streak the whole frame.
        if (_restart) { _restart = false; return; }

        var exposure = SpeedBlur.ExposureSeconds(Ratio);
        if (exposure <= 0f) return;     // no exposure, no blur

        // The exposure in frames, so the streak's length doesn't follow the frame rate.
        var intensity = exposure / Math.Max(FrameTime, 0.0001f);
        if (_tiles.X <= 0 || _tiles.Y <= 0) return;   // a window narrower than a tile: the picture passes unchanged

        // The frame is blurred in place.
        var input = buffers.GetColorLayer(0);
        var multiview = buffers.GetMsaa3D() is not RenderingServer.ViewportMsaa.Disabled;
        var velocity = buffers.GetVelocityLayer(0, multiview);
        var depth = buffers.GetDepthLayer(0, multiview);
        var uniforms = renderScene.GetUniformBuffer();
        if (!velocity.IsValid || !depth.IsValid || !uniforms.IsValid) return;

        var (centre, radius) = Sharp;

        // The centre into view space, where the pre-blur pass compares it.
        var centreView = renderScene.GetCamTransform().AffineInverse() * centre;

        Write(_prePush, 0, centreView.X, centreView.Y, centreView.Z, radius);
        Write(_prePush, 16, intensity, MaxLength, CutLength, SharpFloor);
        BitConverter.TryWriteBytes(_tilePush.AsSpan(0), _tileSize);
        BitConverter.TryWriteBytes(_copyPush.AsSpan(0), size.X);
        BitConverter.TryWriteBytes(_copyPush.AsSpan(4), size.Y);
        Write(_blurPush, 0, MinimumUserThreshold, ImportanceBias, MaximumJitter, intensity);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(16), _tileSize);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(20), Samples);
        BitConverter.TryWriteBytes(_blurPush.AsSpan(24), _frame);
        // _frame stays in 0..7; the blur shader offsets its interleaved gradient noise by this
        // index, so the sample pattern repeats every eight frames.
        _frame = (_frame + 1) % 8;    // the noise pattern cycles over eight frames

        var rd = _rd;
        // Every dispatch reads the previous one's output: velocity, then tile maxima along x, then
        // along y, then the neighbour maximum. The blur needs all of them, so this order must
        // hold.
        if (multiview) Dispatch(_preMsPipeline, _preMsSet.Get(rd, _preMsShader, depth, velocity, _velocity, uniforms, _opaqueDepth), Groups(size.X), Groups(size.Y), _prePush);
        else Dispatch(_prePipeline, _preSet.Get(rd, _preShader, depth, velocity, _velocity, uniforms, _opaqueDepth), Groups(size.X), Groups(size.Y), _prePush);
        Dispatch(_tileXPipeline, _tileXSet.Get(rd, _tileXShader, _velocity, _tileMaxX), Groups(_tiles.X), Groups(size.Y), _tilePush);
        Dispatch(_tileYPipeline, _tileYSet.Get(rd, _tileYShader, _tileMaxX, _tileMax), Groups(_tiles.X), Groups(_tiles.Y), _tilePush);
        Dispatch(_neighborPipeline, _neighborSet.Get(rd, _neighborShader, _tileMax, _neighborMax), Groups(_tiles.X), Groups(_tiles.Y), NoPush);

        // The colour is copied first, so the blur reads the copy while it writes the frame.
        Dispatch(_copyPipeline, _copySet.Get(rd, _copyShader, input, _source), Groups(size.X), Groups(size.Y), _copyPush);
        Dispatch(_blurPipeline, _blurSet.Get(rd, _blurShader, input, _source, _velocity, _neighborMax), Groups(size.X), Groups(size.Y), _blurPush);
    }

    /// <summary>
    /// This rounds up so partial groups cover the edges. Example: 1080 pixels with a group of 16
    /// gives 68 groups. The kernels drop the invocations outside the image.
    /// </summary>
    private static uint Groups(int pixels) => (uint)((pixels + Group - 1) / Group);

    private static void Write(byte[] push, int offset, float a, float b, float c, float d)
    {
        BitConverter.TryWriteBytes(push.AsSpan(offset), a);
        BitConverter.TryWriteBytes(push.AsSpan(offset + 4), b);
        BitConverter.TryWriteBytes(push.AsSpan(offset + 8), c);
        BitConverter.TryWriteBytes(push.AsSpan(offset + 12), d);
    }

    private void Dispatch(Rid pipeline, Rid set, uint x, uint y, byte[] push)
    {
        var rd = _rd;
        var list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        if (push.Length > 0) rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        rd.ComputeListDispatch(list, x, y, 1);
        rd.ComputeListEnd();
    }

    /// <summary>
    /// Builds the textures for a render size, with tiles large enough to hold the longest streak.
    /// </summary>
    private void CreateTextures(Vector2I size)
    {
        FreeTextures();

        // At least the base size, and large enough to hold the longest streak.
        _tileSize = Math.Max(BaseTileSize, (int)MathF.Ceiling(MaxLength * Math.Max(size.X, size.Y) * 0.5f) + 1);
        // Integer division drops the partial tile at the right and bottom edges. A side shorter
        // than one tile gives zero tiles, and the render callback then leaves the frame unchanged.
        _tiles = new Vector2I(size.X / _tileSize, size.Y / _tileSize);

        _source = CreateTexture(size.X, size.Y);
        _velocity = CreateTexture(size.X, size.Y);
        // The opaque stage's depth, to tell transparent surfaces from it.
        _opaqueDepth = CreateTexture(size.X, size.Y, RenderingDevice.DataFormat.R32Sfloat);

        if (_tiles.X > 0 && _tiles.Y > 0)
        {
            // The x pass shrinks only the width, so its output keeps full height for the y pass to
            // reduce.
            _tileMaxX = CreateTexture(_tiles.X, size.Y);   // the vertical pass's input, at full height
            _tileMax = CreateTexture(_tiles.X, _tiles.Y);
            _neighborMax = CreateTexture(_tiles.X, _tiles.Y);
        }

        _size = size;
        _held = true;
    }

    private Rid CreateTexture(int width, int height, RenderingDevice.DataFormat dataFormat = RenderingDevice.DataFormat.R16G16B16A16Sfloat)
    {
        var format = new RDTextureFormat
        {
            Format = dataFormat,
            Width = (uint)width,
            Height = (uint)height,
            UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit,
        };
        return _rd.TextureCreate(format, new RDTextureView());
    }

    /// <summary>Frees the frame's textures, skipping those that were never made.</summary>
    private void FreeTextures()
    {
        // Tile textures stay invalid when there are no tiles, so each handle is checked before it
        // is freed.
        foreach (var rid in new[] { _source, _velocity, _tileMaxX, _tileMax, _neighborMax, _opaqueDepth })
            if (rid.IsValid) _rd.FreeRid(rid);
        _opaqueDepth = _neighborMax = _tileMax = _tileMaxX = _velocity = _source = default;
        _size = default;
        _held = false;
    }

    private bool Initialize()
    {
        var rd = RenderingServer.GetRenderingDevice();
        if (rd is null) { _failed = true; return false; }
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
            // One nearest, clamp-to-edge sampler serves every set, so velocity and tile lookups
            // never blend neighbouring texels.
            _captureSet.Sampler = _captureMsSet.Sampler = _preSet.Sampler = _preMsSet.Sampler = _tileXSet.Sampler = _tileYSet.Sampler
                = _neighborSet.Sampler = _blurSet.Sampler = _sampler;

            (_captureShader, _capturePipeline) = Compile(CaptureCode);
            (_captureMsShader, _captureMsPipeline) = Compile(CaptureCode.Replace("#define MS 0", "#define MS 1"));
            (_preShader, _prePipeline) = Compile(PreBlurCode);
            (_preMsShader, _preMsPipeline) = Compile(PreBlurCode.Replace("#define MS 0", "#define MS 1"));
            (_tileXShader, _tileXPipeline) = Compile(TileMaxXCode);
            (_tileYShader, _tileYPipeline) = Compile(TileMaxYCode);
            (_neighborShader, _neighborPipeline) = Compile(NeighborMaxCode);
            (_copyShader, _copyPipeline) = Compile(CopyCode);
            (_blurShader, _blurPipeline) = Compile(BlurCode);
            return true;
        }
        catch (Exception e)
        {
            GD.PushError("Motion blur disabled: " + e.Message);
            // A failure is final. _failed makes both callbacks return at once, and Initialize is
            // never retried.
            _failed = true;
            _rd = null;
            return false;
        }
    }

    private (Rid Shader, Rid Pipeline) Compile(string code)
    {
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code };
        var spirv = _rd.ShaderCompileSpirVFromSource(source);
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            throw new InvalidOperationException(spirv.CompileErrorCompute);

        var shader = _rd.ShaderCreateFromSpirV(spirv);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    /// <summary>
    /// Turns the effect off and frees its GPU resources on the render thread; the instance is not used again.
    /// </summary>
    public void Release()
    {
        Active = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd is null) return;
            FreeTextures();
            foreach (var rid in new[] { _captureShader, _captureMsShader, _preShader, _preMsShader, _tileXShader, _tileYShader, _neighborShader, _copyShader, _blurShader, _sampler })
                if (rid.IsValid) _rd.FreeRid(rid);
            _rd = null;
            // Setting _failed keeps a late callback from initializing a fresh device after the
            // release.
            _failed = true;   // it won't initialize again
        }));
    }
}
