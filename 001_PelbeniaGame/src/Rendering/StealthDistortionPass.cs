using System;
using Pelbenia.Core.Diagnostics;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Full-screen stealth distortion, run after the transparent pass. Where the scene colour's alpha is
/// below 1, the pixel is blended with a copy of the scene read at a point displaced by the
/// distortion table, by as much as the alpha leaves uncovered.
///
/// The table is a 32x32 grid stretched over the window and clamped at its edges.
/// </summary>
public partial class StealthDistortionPass : CompositorEffect
{
    // A work group of 8x8, and the 32x32 table as 1024 bytes.
    private const int Group = 8;
    /// <summary>
    /// 32x32 texels at one byte each; the shader packs four to a uint, so this is also the storage
    /// buffer's byte size.
    /// </summary>
    private const int Texels = 1024;

    // Null until the first _RenderCallback runs on the render thread.
    private RenderingDevice _rd;

    private Rid _copyShader;
    private Rid _copyPipeline;
    private Rid _distortShader;
    private Rid _distortPipeline;
    private Rid _texture;   // the 32x32 table, four bytes to a uint
    private Rid _copy;      // scene colour before this pass wrote to it — Copy's destination
    // The scene-colour size the copy was built for.
    // Compared each time, so no resolution handler is needed.
    private Vector2I _copySize;

    // When the effect last wrote, in IdleBuffers time — the colour copy is
    // freed once this effect has been idle for a while.
    private long _lastUsed;

    // Bad shader code fails the same way every frame; one message is enough.
    private bool _failed;

    // The CPU side: Submit writes here, _RenderCallback uploads it. Two arrays so
    // the upload never reads a table that is being written.
    private readonly object _lock = new();
    private readonly byte[] _pending = new byte[Texels];
    private readonly byte[] _upload = new byte[Texels];
    private bool _hasPending;

    /// <summary>
    /// Uniform sets are cached per target texture and rebuilt by Get when the colour layer or copy
    /// changes.
    /// </summary>
    private readonly ComputeUniformSet _copySet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image),
        _distortSet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image, RenderingDevice.UniformType.StorageBuffer);
    /// <summary>
    /// Two ivec2 under std430: the size at offset 0 and padding at offset 8, matching Params in
    /// both shaders.
    /// </summary>
    private readonly byte[] _push = new byte[16];

    /// <summary>A frame's table; null keeps the distortion off. 32x32 bytes.</summary>
    public void Submit(byte[] bytes)
    {
        lock (_lock)
        {
            if (bytes == null)
            {
                _hasPending = false;
                return;
            }
            // Copies exactly 1024 bytes; a shorter array throws here and a longer one is read only
            // up to its first 1024 bytes.
            Buffer.BlockCopy(bytes, 0, _pending, 0, Texels);
            _hasPending = true;
        }
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent)
            return;
        // Without scene buffers there is no colour layer to read or write, so the frame is skipped
        // before any GPU work.
        if (SceneBuffers.Of(renderData) is not {} buffers)
            return;
        lock (_lock)
        {
            // With no table this frame, the previous table and copy stay untouched; only the idle
            // timer can release the copy.
            if (!_hasPending)
            {
                // Nothing tagged for long enough — release the copy.
                if (_copy.IsValid && IdleBuffers.Expired(_lastUsed))
                    FreeCopy();
                return;
            }
            // Copied under the lock into a second array so Submit on the game thread can overwrite
            // _pending while the upload proceeds.
            Buffer.BlockCopy(_pending, 0, _upload, 0, Texels);
        }
        // Initialize runs on first use only; once it fails, _failed stops every later callback at
        // the top.
        if (_rd == null && !Initialize())
            return;
        var rd = _rd;
        var size = buffers.GetInternalSize();
        // A zero-sized target would create a zero-sized texture and dispatch no groups, so it is
        // skipped.
        if (size.X <= 0 || size.Y <= 0)
            return;
        using var work = Profiler.Scope("StealthDistortionPass");
        _lastUsed = IdleBuffers.Now;

        // A size change, or a copy freed by idling or ReleaseCopy, rebuilds the copy at the
        // current internal size.
        if (_copySize != size || !_copy.IsValid)
        {
            FreeCopy();
            // Matches the rgba16f image format both shaders declare for the copy.
            var format = new RDTextureFormat { Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
                Width = (uint)size.X, Height = (uint)size.Y,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit };
            _copy = rd.TextureCreate(format, new RDTextureView());
            _copySize = size;
        }

        rd.BufferUpdate(_texture, 0, Texels, _upload);
        // The push constant carries the size so the shaders can discard invocations past the edge
        // of the last partial group.
        BitConverter.TryWriteBytes(_push.AsSpan(0), size.X);
        BitConverter.TryWriteBytes(_push.AsSpan(4), size.Y);

        // Each view in a stereo target gets its own copy-then-distort pair, reusing one copy
        // texture in sequence.
        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            var color = buffers.GetColorLayer(view);
            // The copy must finish before the distort pass, because distort writes screen while
            // reading displaced neighbours from copy.
            Dispatch(_copyPipeline, _copySet.Get(rd, _copyShader, color, _copy), size);
            Dispatch(_distortPipeline, _distortSet.Get(rd, _distortShader, color, _copy, _texture), size);
        }
    }

    // Freed right after the dispatch that samples it was submitted, so the GPU runs
    // that dispatch first — the same submission order as every other per-frame update
    // to this device. Creating a fresh copy every frame without freeing would leak;
    // _RenderCallback frees the old copy before making a new one.
    private void FreeCopy()
    {
        if (_copy.IsValid)
            _rd.FreeRid(_copy);
        _copy = new Rid();
        _copySize = default;
    }

    /// <summary>Whether the colour copy is in GPU memory.</summary>
    public bool HoldsCopy => _copy.IsValid;

    private void Dispatch(Rid pipeline, Rid set, Vector2I size)
    {
        var rd = _rd;
        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
        // Rounds up; for example, 1919 wide gives (1919+7)/8 = 240 groups.
        rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    private bool Initialize()
    {
        // Null under the Compatibility renderer, where there is no RenderingDevice; the effect
        // then stays off for good.
        var rd = RenderingServer.GetRenderingDevice();
        if (rd == null)
        {
            _failed = true;
            return false;
        }
        _rd = rd;
        try
        {
            // R8 is a texture format, not a buffer one, and a one-texel texture as a placeholder
            // trips RenderingDevice's check against the set's own format. A zeroed buffer costs the
            // same.
            _texture = rd.StorageBufferCreate(Texels, new byte[Texels]);
            (_copyShader, _copyPipeline) = Compile(CopyCode);
            (_distortShader, _distortPipeline) = Compile(DistortCode);
            return true;
        }
        catch (Exception problem)
        {
            GD.PushError("Stealth distortion disabled: " + problem.Message);
            _failed = true;
            // Clearing _rd makes ReleaseCopy and Release skip freeing on a device whose setup
            // threw.
            _rd = null;
            return false;
        }
    }

    // The copy crosses to the render thread — the locals are not reachable from it.
    public void ReleaseCopy()
    {
        // FreeCopy touches RIDs owned by the rendering device, so it has to run on the render
        // thread.
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd != null)
                FreeCopy();
        }));
    }

    private (Rid shader, Rid pipeline) Compile(string code)
    {
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code };
        var spirv = _rd.ShaderCompileSpirVFromSource(source);
        // A compile error arrives as text, not an exception, so it is turned into one for
        // Initialize to report.
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            throw new InvalidOperationException(spirv.CompileErrorCompute);
        var shader = _rd.ShaderCreateFromSpirV(spirv);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    public void Release()
    {
        // Off first, on the game thread, so Godot stops building this on its next frame.
        Enabled = false;
        // Queued after the frames already submitted, so it runs once the callback can no longer
        // use these RIDs.
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null)
                return;
            // The copy is a per-viewport transient on this device too.
            foreach (var each in new[] { _copyShader, _distortShader, _texture, _copy })
                if (each.IsValid)
                    _rd.FreeRid(each);
            _rd = null;
            // Marks the effect as finished, so any late callback returns before touching the freed
            // RIDs.
            _failed = true;
        }));
    }

    // Storage images only, read with imageLoad and written with imageStore.
    // The push constant's second ivec2 pads it to 16 bytes.
    private const string CopyCode = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D copy;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    imageStore(copy, xy, imageLoad(screen, xy));
}
""";

    // The table arrives four bytes to a uint; each byte t becomes n = 2t−1. The copy is read at
    // the point displaced by 0.1 of the window times n and blended in by the pixel's coverage,
    // 1 − alpha.
    private const string DistortCode = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;
layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D copy;
layout(set = 0, binding = 2, std430) restrict readonly buffer Texture { uint bytes[]; };
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;

// distortiontex texel (column i, row j from the top), clamped to the edge, 0..1.
float texel(ivec2 t) {
    t = clamp(t, ivec2(0), ivec2(31));
    uint index = uint(t.y * 32 + t.x);
    return float((bytes[index >> 2] >> ((index & 3u) * 8u)) & 0xffu) / 255.0;
}
vec3 frame(ivec2 t) {
    return clamp(imageLoad(copy, clamp(t, ivec2(0), p.size - 1)).rgb, 0.0, 1.0);
}
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    vec4 c = imageLoad(screen, xy);
    float covered = clamp(1.0 - c.a, 0.0, 1.0);
    if (covered <= 0.0)
        return;
    vec2 centre = vec2(xy) + 0.5;
    // n: the 32x32 texture stretched over the window, bilinear.
    vec2 s = centre / vec2(p.size) * 32.0 - 0.5;
    ivec2 i0 = ivec2(floor(s));
    vec2 f = s - vec2(i0);
    float t = mix(mix(texel(i0), texel(i0 + ivec2(1, 0)), f.x), mix(texel(i0 + ivec2(0, 1)), texel(i0 + ivec2(1, 1)), f.x), f.y);
    float n = 2.0 * t - 1.0;
    // The copy at the displaced point (0.1·W·n right, 0.1·H·n up), bilinear in gamma space.
    vec2 q = centre + vec2(0.1 * float(p.size.x) * n, -0.1 * float(p.size.y) * n) - 0.5;
    ivec2 q0 = ivec2(floor(q));
    vec2 g = q - vec2(q0);
    vec3 d = mix(mix(frame(q0), frame(q0 + ivec2(1, 0)), g.x), mix(frame(q0 + ivec2(0, 1)), frame(q0 + ivec2(1, 1)), g.x), g.y);
    vec3 rgb = mix(c.rgb, d, covered);
    imageStore(screen, xy, vec4(rgb, 1.0));
}
""";
}
