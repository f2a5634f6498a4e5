using System.Diagnostics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The video effects of every camera that carries this pass, run after the transparent pass. The first is
/// an analogue-signal noise band over the frame. The second is a set of transition overlays: each is
/// blended over a copy of the screen that a distortion map displaces. Compositor effects are camera-wide,
/// so the noise goes first. The effects are written directly in GLSL as compute shaders that access the
/// screen as rgba16f.
/// </summary>
public partial class VideoEffectPass : CompositorEffect
{
    private const int Group = 8;

    /// <summary>The number of rows in the noise band.</summary>
    public const int NoiseSize = 32;

    /// <summary>How many times the noise band repeats down the screen.</summary>
    public const float NoiseRepeat = 7.5f;

    /// <summary>The noise amplitude, in the 0..1 colour range.</summary>
    public const float NoiseScale = 0.02f;

    /// <summary>The side of the square screen copy that the overlay pass samples.</summary>
    public const int CopySize = 128;

    /// <summary>How far each transition quad extends past the screen edges, in internal-resolution pixels.</summary>
    public const float Overscan = 25f;

    /// <summary>The largest displacement the distortion map applies, as a fraction of the quad on each axis.</summary>
    public const float Displacement = 0.15625f;

    private const int DistortionTexels = 32 * 32;
    private const int MaxOverlays = 2;

    private RenderingDevice? _rd;
    private Rid _shader;
    private Rid _pipeline;
    private Rid _params;
    private Rid _copyShader;
    private Rid _copyPipeline;
    private Rid _overlayShader;
    private Rid _overlayPipeline;
    private Rid _copy;
    private Rid _distortion;
    private bool _failed;

    private readonly System.Random _random = new();
    private readonly FixedTickClock _noiseClock = new(60); // the noise repaints at this rate
    private long _lastTimestamp;
    private bool _noiseFilled; // whether the noise has been filled at least once

    private volatile VideoEffect? _effect;
    private volatile VideoEffectOverlay[] _overlays = [];

    public VideoEffect? Effect { get => _effect; set => _effect = value; }

    /// <summary>The transition overlays to draw under this viewport. At most two are used, and the array is
    /// empty outside a transition.</summary>
    public VideoEffectOverlay[] Overlays { get => _overlays; set => _overlays = value; }

    /// <summary>The height of each letterbox bar, as a fraction of the internal height. The transition quad
    /// covers only the strip between the bars. A negative value means that the whole frame is covered.</summary>
    public float LetterboxShare { get; set; } = -1f;

    /// <summary>Whether <c>SubmitDistortion</c> is wanted right now: the pass is enabled and a transition
    /// overlay is in flight.</summary>
    public bool WantsDistortion => Enabled && _overlays.Length != 0;

    private readonly byte[] _pendingDistortion = new byte[DistortionTexels];
    private readonly byte[] _uploadDistortion = new byte[DistortionTexels]; // the render thread's own copy (read only there)
    private bool _hasDistortion;
    private readonly VideoEffectOverlay[] _slotOverlay = new VideoEffectOverlay[MaxOverlays];
    private readonly Rid[] _slotBuffer = new Rid[MaxOverlays];
    private readonly object _lock = new();

    private const int ParamFloats = 48;
    private readonly float[] _data = new float[ParamFloats];
    private readonly byte[] _bytes = new byte[ParamFloats * 4];
    private const RenderingDevice.UniformType Img = RenderingDevice.UniformType.Image, Buf = RenderingDevice.UniformType.StorageBuffer;
    private readonly ComputeUniformSet _set = new(Img, Buf);
    private readonly float[] _overlayPush = new float[12];
    private readonly byte[] _overlayPushBytes = new byte[12 * 4];
    private readonly byte[] _copyPushBytes = new byte[4 * 4];
    private readonly ComputeUniformSet[] _copySets = [new(Img, Img), new(Img, Img)];
    private readonly ComputeUniformSet[] _overlaySets = [new(Img, Img, Buf, Buf), new(Img, Img, Buf, Buf)];

    /// <summary>
    /// Hands the next render a 32×32 distortion map, one byte per texel, where 128 means no displacement.
    /// The bytes are copied and uploaded on the next frame that draws overlays.
    /// </summary>
    public void SubmitDistortion(byte[] bytes)
    {
        lock (_lock)
        {
            if (bytes is null)
                return;
            // A map shorter than 1024 bytes makes BlockCopy throw. Only the first 1024 bytes are
            // used.
            System.Buffer.BlockCopy(bytes, 0, _pendingDistortion, 0, DistortionTexels);
            _hasDistortion = true;
        }
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_failed || Effect is not { } effect || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent)
            return;
        if (SceneBuffers.Of(renderData) is not { } buffers)
            return;
        // The array is read once, so a concurrent swap of Overlays cannot change which overlays
        // this frame draws.
        var overlays = _overlays;
        if (!effect.ScanNoise && overlays.Length == 0)
            return;

        // Initialization runs lazily on the render thread. After a failure or Release, _failed
        // keeps the pass from retrying.
        if (_rd is null && !Initialize())
            return;
        var rd = _rd!;
        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0)
            return;

        using var scope = Profiler.Scope(nameof(VideoEffectPass));
        if (effect.ScanNoise)
            ScanNoise(rd, buffers, effect, size);
        if (overlays.Length != 0)
            DrawOverlays(rd, buffers, overlays, size);
    }

    /// <summary>Draws the analogue noise band on the framebuffer. The colour matrix is uploaded with the
    /// colour pass switched off.</summary>
    private void ScanNoise(RenderingDevice rd, RenderSceneBuffersRD buffers, VideoEffect effect, Vector2I size)
    {
        var data = _data;
        var m = effect.ColorMatrix;
        data[0] = m.M11; data[1] = m.M12; data[2] = m.M13; data[3] = 0f;
        data[4] = m.M21; data[5] = m.M22; data[6] = m.M23; data[7] = 0f;
        data[8] = m.M31; data[9] = m.M32; data[10] = m.M33; data[11] = 0f;
        // The colour pass is switched off here, so the matrix rows are uploaded but the shader
        // never applies them. The shader reads height from z and width from w.
        data[12] = 1f; data[13] = 0f; data[14] = size.Y; data[15] = size.X; // scan noise on, colour pass off, height, width

        // The noise is refilled on its own clock, whatever the frame rate. The first frame always fills it.
        long timestamp = Stopwatch.GetTimestamp();
        // The first frame has no previous timestamp, so it advances the clock by zero. The
        // !_noiseFilled check still fills the noise on that frame.
        double delta = _lastTimestamp == 0 ? 0 : (timestamp - _lastTimestamp) / (double)Stopwatch.Frequency;
        _lastTimestamp = timestamp;
        // At 60 ticks per second a 144 Hz frame rate repaints the noise on about every other or
        // third frame. At 30 Hz it repaints every frame.
        if (_noiseClock.Advance(delta) > 0 || !_noiseFilled)
        {
            _noiseFilled = true;
            for (int i = 0; i < NoiseSize; i++)
                data[16 + i] = _random.Next(256) / 255f * NoiseScale;
        }

        // This copies all 48 floats: 16 header floats and 32 noise rows, matching the Params block
        // layout in Code.
        System.Buffer.BlockCopy(data, 0, _bytes, 0, _bytes.Length);
        rd.BufferUpdate(_params, 0, (uint)_bytes.Length, _bytes);

        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            var image = buffers.GetColorLayer(view);
            var set = _set.Get(rd, _shader, image, _params, new Rid(), new Rid(), new Rid(), new Rid(), new Rid(), new Rid());
            long list = rd.ComputeListBegin();
            rd.ComputeListBindComputePipeline(list, _pipeline);
            rd.ComputeListBindUniformSet(list, set, 0);
            // The group count rounds up, so partial 8×8 tiles at the edges are dispatched. The
            // shader drops invocations outside the screen.
            rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
            rd.ComputeListEnd();
        }
    }

    /// <summary>Draws the transition overlays. For each overlay and view, the copy pass first writes a
    /// <c>CopySize</c> square copy of the screen. The overlay pass then samples that copy through the
    /// distortion map and blends the overlay frame over the screen. The quad extends past the screen by the
    /// overscan. With a <c>LetterboxShare</c>, the quad covers only the strip between the bars.</summary>
    private void DrawOverlays(RenderingDevice rd, RenderSceneBuffersRD buffers, VideoEffectOverlay[] overlays, Vector2I size)
    {
        lock (_lock)
        {
            if (_hasDistortion)
            {
                // The bytes are copied under the lock into a render-thread buffer, so a later
                // SubmitDistortion cannot change them while they upload.
                System.Buffer.BlockCopy(_pendingDistortion, 0, _uploadDistortion, 0, DistortionTexels);
                _hasDistortion = false;
                rd.BufferUpdate(_distortion, 0, DistortionTexels, _uploadDistortion);
            }
        }

        // With a share of 0.1 on a 720-high frame, each bar is 72 pixels. The quad then spans y
        // from 72 - 25 = 47 to 648 + 25 = 673.
        float letterbox = LetterboxShare >= 0 ? LetterboxShare * size.Y : -1f;
        float top = (letterbox >= 0 ? letterbox : 0f) - Overscan, bottom = (letterbox >= 0 ? size.Y - letterbox : size.Y) + Overscan;
        var push = _overlayPush;
        push[0] = size.X; push[1] = size.Y; push[2] = -Overscan; push[3] = size.X + Overscan; push[4] = top; push[5] = bottom;
        // Overlays past the second are ignored, because there are only two buffer slots and two
        // uniform-set caches.
        int count = System.Math.Min(overlays.Length, MaxOverlays);
        for (int index = 0; index < count; index++)
        {
            var overlay = overlays[index];
            if (BufferFor(rd, index, overlay) is not { } buffer)
                continue;
            // Frame index wraps by Frames. Frames must be non-zero, or the modulo throws.
            push[6] = overlay.Width; push[7] = overlay.Height; push[8] = overlay.Cycle.Frame % overlay.Frames; push[9] = 0f; push[10] = 0f; push[11] = 0f;
            System.Buffer.BlockCopy(push, 0, _overlayPushBytes, 0, _overlayPushBytes.Length);
            // The copy pass receives only the first four floats: the screen size and the start of
            // the quad x range, which it reads as padding.
            System.Buffer.BlockCopy(push, 0, _copyPushBytes, 0, _copyPushBytes.Length);
            for (uint view = 0; view < buffers.GetViewCount(); view++)
            {
                var image = buffers.GetColorLayer(view);
                // The copy must run before the overlay pass in the same view. The overlay reads
                // this copy and writes the same screen image.
                Dispatch(rd, _copyPipeline, _copySets[index].Get(rd, _copyShader, image, _copy, new Rid(), new Rid(), new Rid(), new Rid(), new Rid(), new Rid()), _copyPushBytes, CopySize, CopySize);
                Dispatch(rd, _overlayPipeline, _overlaySets[index].Get(rd, _overlayShader, image, _copy, _distortion, buffer, new Rid(), new Rid(), new Rid(), new Rid()), _overlayPushBytes, size.X, size.Y);
            }
        }
    }

    /// <summary>Runs one compute dispatch that covers the image. It serves both the copy pass and the
    /// distortion+overlay pass.</summary>
    private static void Dispatch(RenderingDevice rd, Rid pipeline, Rid set, byte[] push, int width, int height)
    {
        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        rd.ComputeListDispatch(list, (uint)((width + Group - 1) / Group), (uint)((height + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    /// <summary>
    /// The GPU buffer that holds one overlay's packed-RGBA frames. It is created on first use per slot and
    /// created again when the slot's overlay changes. The shader picks the frame to show on each dispatch,
    /// so nothing is uploaded again.
    /// </summary>
    private Rid? BufferFor(RenderingDevice rd, int slot, VideoEffectOverlay overlay)
    {
        // The slot keeps its buffer only while the same overlay instance is in it. Any new
        // instance, even with equal pixels, uploads again.
        if (ReferenceEquals(_slotOverlay[slot], overlay) && _slotBuffer[slot].IsValid)
            return _slotBuffer[slot];
        if (_slotBuffer[slot].IsValid)
            rd.FreeRid(_slotBuffer[slot]);
        // Rgba's byte length must cover Frames*Width*Height words, or the shader reads past the
        // buffer.
        _slotBuffer[slot] = rd.StorageBufferCreate((uint)overlay.Rgba.Length, overlay.Rgba);
        _slotOverlay[slot] = overlay;
        return _slotBuffer[slot];
    }

    /// <summary>Compiles the shaders and their pipelines. Creates the parameter buffer, the distortion buffer
    /// and the screen copy.</summary>
    private bool Initialize()
    {
        var rd = RenderingServer.GetRenderingDevice();
        if (rd is null)
        {
            _failed = true;
            return false;
        }
        _rd = rd;
        try
        {
            _params = rd.StorageBufferCreate(ParamFloats * 4, new byte[ParamFloats * 4]);
            (_shader, _pipeline) = Compile(rd, Code);
            (_copyShader, _copyPipeline) = Compile(rd, CopyCode);
            (_overlayShader, _overlayPipeline) = Compile(rd, OverlayCode);
            // The buffer starts at 128 everywhere, so a transition drawn before any
            // SubmitDistortion is barely displaced.
            var noInversion = new byte[DistortionTexels]; // the idle distortion: 128 is no displacement
            System.Array.Fill(noInversion, (byte)128);
            _distortion = rd.StorageBufferCreate(DistortionTexels, noInversion);
            var format = new RDTextureFormat
            {
                Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
                Width = CopySize,
                Height = CopySize,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit,
            };
            _copy = rd.TextureCreate(format, new RDTextureView());
            return true;
        }
        catch (System.Exception error)
        {
            GD.PushError($"Video effects disabled: {error.Message}");
            _failed = true;
            // Clearing _rd makes Release skip freeing. Resources created before the exception are
            // left as they are.
            _rd = null;
            return false;
        }
    }

    /// <summary>Compiles one GLSL compute shader and builds its pipeline.</summary>
    private static (Rid Shader, Rid Pipeline) Compile(RenderingDevice rd, string code)
    {
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code };
        var spirv = rd.ShaderCompileSpirVFromSource(source);
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            throw new System.InvalidOperationException(spirv.CompileErrorCompute);
        var shader = rd.ShaderCreateFromSpirV(spirv);
        return (shader, rd.ComputePipelineCreate(shader));
    }

    /// <summary>Compiles the effect now (render thread), instead of at its first rendered frame.</summary>
    public void Prepare()
    {
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd is null && !_failed)
                Initialize();
        }));
    }

    /// <summary>
    /// Disables the effect. Then it frees the compiled shaders, buffers and textures on the render thread,
    /// after the work already queued there. A released pass never initializes again.
    /// </summary>
    public void Release()
    {
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd is null)
                return;
            // Freeing each shader also frees its pipeline in Godot, so the pipelines are not
            // listed.
            foreach (var rid in new[] { _shader, _params, _copyShader, _overlayShader, _copy, _distortion, _slotBuffer[0], _slotBuffer[1] })
                if (rid.IsValid)
                    _rd.FreeRid(rid);
            _rd = null;
            // Setting _failed stops both _RenderCallback and Prepare from initializing again.
            _failed = true;
        }));
    }

    private const string Code = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;
        layout(set = 0, binding = 1, std430) restrict readonly buffer Params {
            vec4 rows[3];
            vec4 flags; // scan noise, colour pass, height, width
            float noise[32];
        } p;
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (float(xy.x) >= p.flags.w || float(xy.y) >= p.flags.z)
                return;
            vec4 c = imageLoad(screen, xy);
            vec3 g = clamp(c.rgb, 0.0, 1.0);
            if (p.flags.x != 0.0) {
                // t runs 0..7.5 down the screen; the band is the texel of the one sampled column (nearest, repeat).
                float t = (float(xy.y) + 0.5) / p.flags.z * 7.5;
                int row = int(floor(fract(t) * 32.0)) & 31;
                g = min(g + vec3(p.noise[row]), 1.0);
            }
            if (p.flags.y != 0.0)
                g = clamp(vec3(dot(p.rows[0].rgb, g), dot(p.rows[1].rgb, g), dot(p.rows[2].rgb, g)), 0.0, 1.0);
            imageStore(screen, xy, vec4(g, c.a));
        }
        """;

    private const string CopyCode = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
        layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D copy;
        layout(push_constant, std430) uniform Params { vec2 size; vec2 pad; } p;
        vec3 at(ivec2 t) {
            ivec2 s = ivec2(p.size);
            t = clamp(t, ivec2(0), s - 1);
            return clamp(imageLoad(screen, ivec2(t.x, s.y - 1 - t.y)).rgb, 0.0, 1.0); // GL row → image row
        }
        void main() {
            ivec2 ij = ivec2(gl_GlobalInvocationID.xy);
            if (ij.x >= 128 || ij.y >= 128)
                return;
            vec2 q = (vec2(ij) + 0.5) / 128.0 * p.size - 0.5;
            ivec2 q0 = ivec2(floor(q));
            vec2 f = q - vec2(q0);
            vec3 c = mix(mix(at(q0), at(q0 + ivec2(1, 0)), f.x), mix(at(q0 + ivec2(0, 1)), at(q0 + ivec2(1, 1)), f.x), f.y);
            imageStore(copy, ij, vec4(c, 1.0));
        }
        """;

    private const string OverlayCode = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;
        layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D copy;
        layout(set = 0, binding = 2, std430) restrict readonly buffer Distortion { uint dbytes[]; };
        layout(set = 0, binding = 3, std430) restrict readonly buffer Overlay { uint obytes[]; };
        layout(push_constant, std430) uniform Params {
            vec2 size;   // screen W, H
            vec2 qx;     // quad x0, x1
            vec2 qy;     // quad y0, y1 (GL, up)
            vec2 osize;  // overlay frame width, height
            vec4 frame;  // x: overlay frame index
        } p;

        float dtexel(ivec2 t) {
            t = clamp(t, ivec2(0), ivec2(31));
            uint index = uint(t.y * 32 + t.x);
            return float((dbytes[index >> 2] >> ((index & 3u) * 8u)) & 0xffu) / 255.0;
        }
        float distortion(vec2 uv) {
            vec2 s = uv * 32.0 - 0.5;
            ivec2 i0 = ivec2(floor(s));
            vec2 f = s - vec2(i0);
            return mix(mix(dtexel(i0), dtexel(i0 + ivec2(1, 0)), f.x), mix(dtexel(i0 + ivec2(0, 1)), dtexel(i0 + ivec2(1, 1)), f.x), f.y);
        }
        vec3 ctexel(ivec2 t) {
            return imageLoad(copy, clamp(t, ivec2(0), ivec2(127))).rgb;
        }
        vec3 copied(vec2 uv) {
            vec2 s = uv * 128.0 - 0.5;
            ivec2 i0 = ivec2(floor(s));
            vec2 f = s - vec2(i0);
            return mix(mix(ctexel(i0), ctexel(i0 + ivec2(1, 0)), f.x), mix(ctexel(i0 + ivec2(0, 1)), ctexel(i0 + ivec2(1, 1)), f.x), f.y);
        }
        vec4 otexel(ivec2 t) {
            ivec2 os = ivec2(p.osize);
            t = clamp(t, ivec2(0), os - 1);
            uint word = obytes[uint(p.frame.x) * uint(os.x * os.y) + uint(t.y * os.x + t.x)];
            return vec4(float(word & 0xffu), float((word >> 8) & 0xffu), float((word >> 16) & 0xffu), float(word >> 24)) / 255.0;
        }
        vec4 overlay(vec2 uv) {
            vec2 s = uv * p.osize - 0.5;
            ivec2 i0 = ivec2(floor(s));
            vec2 f = s - vec2(i0);
            return mix(mix(otexel(i0), otexel(i0 + ivec2(1, 0)), f.x), mix(otexel(i0 + ivec2(0, 1)), otexel(i0 + ivec2(1, 1)), f.x), f.y);
        }
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (float(xy.x) >= p.size.x || float(xy.y) >= p.size.y)
                return;
            vec2 gl = vec2(float(xy.x) + 0.5, p.size.y - (float(xy.y) + 0.5));
            if (gl.y < p.qy.x || gl.y > p.qy.y)
                return; // under the letterbox bars: outside the quad
            vec2 uv = vec2((gl.x - p.qx.x) / (p.qx.y - p.qx.x), (gl.y - p.qy.x) / (p.qy.y - p.qy.x));
            float n = 2.0 * distortion(uv) - 1.0; // n.x = n.y (red = green); n.z = 1 (blue 255)
            vec3 c = copied(uv + vec2(0.15625 * n));
            vec4 ov = overlay(uv);
            float keep = ov.a + 0.5 >= 0.500001 ? 1.0 : 0.0;
            vec3 o = clamp(keep * c + ov.rgb, 0.0, 1.0);
            vec4 s = imageLoad(screen, xy);
            vec3 g = clamp(s.rgb, 0.0, 1.0);
            imageStore(screen, xy, vec4(o * ov.a + g * (1.0 - ov.a), s.a));
        }
        """;
}
