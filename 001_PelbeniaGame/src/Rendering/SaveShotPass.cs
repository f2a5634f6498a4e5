using System.Threading.Tasks;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Captures the rendered scene after the transparent pass. The save crop of the screen is
/// area-averaged into a 256 × 256 picture, and the picture is handed back as interleaved RGB
/// bytes for the save game.
/// </summary>
public partial class SaveShotPass : CompositorEffect
{
    /// <summary>Side of the captured map.</summary>
    private const int Size = 256;

    /// <summary>Workgroup edge of the compute dispatch: 256 / 8 = 32 per axis.</summary>
    private const int Group = 8;

    /// <summary>
    /// Render-thread state, kept across frames and created on first use.
    /// </summary>
    private RenderingDevice _rd;
    private Rid _shader;
    private Rid _pipeline;
    private Rid _target;

    /// <summary>Whether creation failed or the pass was released; held permanently.</summary>
    private bool _failed;

    /// <summary>
    /// Each invocation writes one output texel as the area-weighted mean of the crop texels under
    /// it. For a 512 × 512 crop, sx = sy = 2, so each texel averages a 2 × 2 block; the weights sum
    /// to sx * sy, which the final division removes. HDR colour is clamped to 0..1 before it goes
    /// into the rgba8 target.
    /// </summary>
    private const string Code = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
        layout(rgba8, set = 0, binding = 1) uniform restrict writeonly image2D shot;
        layout(push_constant, std430) uniform Params { ivec4 crop; } p;
        void main() {
            ivec2 o = ivec2(gl_GlobalInvocationID.xy);
            if (o.x >= 256 || o.y >= 256)
                return;
            float sx = float(p.crop.z) / 256.0, sy = float(p.crop.w) / 256.0;
            float x0 = float(o.x) * sx, x1 = float(o.x + 1) * sx, y0 = float(o.y) * sy, y1 = float(o.y + 1) * sy;
            vec3 sum = vec3(0.0);
            for (int y = int(floor(y0)); y < int(ceil(y1)); y++) {
                float wy = min(y1, float(y + 1)) - max(y0, float(y));
                if (wy <= 0.0)
                    continue;
                for (int x = int(floor(x0)); x < int(ceil(x1)); x++) {
                    float wx = min(x1, float(x + 1)) - max(x0, float(x));
                    if (wx <= 0.0)
                        continue;
                    vec3 c = clamp(imageLoad(screen, ivec2(p.crop.x + x, p.crop.y + y)).rgb, 0.0, 1.0);
                    sum += c * (wx * wy);
                }
            }
            imageStore(shot, o, vec4(sum / (sx * sy), 1.0));
        }
        """;

    public SaveShotPass()
    {
        // Set here so that the callback's type check at the top of _RenderCallback matches this
        // effect's own stage.
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
    }

    /// <summary>Whether no picture can be taken: creation failed, or the compatibility renderer is used.</summary>
    public bool Unavailable => _failed || RenderPath.Compatibility;

    /// <summary>Create the thread-affine pipeline without waiting for a viewport callback.</summary>
    public void Prepare() => RenderingServer.CallOnRenderThread(Callable.From(() =>
    {
        // Only runs on the render thread, because the device and its RIDs are used from there.
        // Once _failed is set, it is never retried.
        if (_rd == null && !_failed) Initialize();
    }));

    /// <summary>
    /// Cross-thread handoff with no blocking wait. A request is served by the next compositor
    /// callback, and the asynchronous readback completes it a frame or two later.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// _requested is a pending request that no dispatch has served yet, and _inFlight is one
    /// waiting for readback. At most one of each exists at a time.
    /// </summary>
    private TaskCompletionSource<byte[]> _requested, _inFlight;

    public Task<byte[]> Request()
    {
        lock (_lock)
        {
            if (_failed) return Task.FromResult<byte[]>(null);
            // Repeated calls before the next dispatch share one task. Continuations run
            // asynchronously so that they never execute on the render thread inside the lock.
            return (_requested ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        TaskCompletionSource<byte[]> request;
        lock (_lock)
        {
            // While a readback is in flight, a new request stays queued for a later frame.
            if (_requested == null || _inFlight != null) return;
            request = _requested;
        }
        if (effectCallbackType != (int)CompositorEffect.EffectCallbackTypeEnum.PostTransparent)
            return;
        if (SceneBuffers.Of(renderData) is not { } buffers)
            return;
        // A failed initialisation completes the request with null instead of leaving it pending.
        if (_rd == null && !Initialize()) { Finish(request, null); return; }

        RenderingDevice rd = _rd;
        Vector2I size = buffers.GetInternalSize();
        // An empty buffer leaves the request queued, and a later frame serves it.
        if (size.X <= 0 || size.Y <= 0)
            return;
        // The part of the internal size the picture is sampled from.
        var (ox, oy, w, h) = SaveGameWriter.ScreenCrop(size.X, size.Y);
        // These offsets match the ivec4 crop layout: x, y, then width and height at 4-byte steps.
        System.BitConverter.TryWriteBytes(_push.AsSpan(0), ox);
        System.BitConverter.TryWriteBytes(_push.AsSpan(4), oy);
        System.BitConverter.TryWriteBytes(_push.AsSpan(8), w);
        System.BitConverter.TryWriteBytes(_push.AsSpan(12), h);

        Rid source = buffers.GetColorLayer(0);
        Rid set = _set.Get(rd, _shader, source, _target);

        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, _pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
        // The 256 / 8 = 32 groups per axis cover the map exactly. The shader's bounds check only
        // matters if Size stops being a multiple of Group.
        int groups = Size / Group;
        rd.ComputeListDispatch(list, (uint)groups, (uint)groups, 1);
        rd.ComputeListEnd();

        // The handoff happens before the readback starts, so OnData always finds the request in
        // _inFlight.
        lock (_lock)
        {
            _requested = null;
            _inFlight = request;
        }
        // If scheduling fails, the empty array makes OnData complete the request with null.
        if (rd.TextureGetDataAsync(_target, 0,
                Callable.From<byte[]>(OnData)) != Error.Ok)
            OnData([]);
    }

    private void OnData(byte[] rgba)
    {
        TaskCompletionSource<byte[]> request;
        lock (_lock)
        {
            // Clearing _inFlight here lets the next queued request be dispatched.
            request = _inFlight;
            _inFlight = null;
        }
        // After Release has already completed the request, the late callback has nothing to do.
        if (request == null) return;
        // A short or empty readback gives null, so the RGB loop never reads past the end of the
        // buffer.
        if (rgba.Length < Size * Size * 4) { request.TrySetResult(null); return; }
        // RGBA bytes to the save's interleaved RGB; alpha is dropped.
        var rgb = new byte[Size * Size * 3];
        for (int s = 0, d = 0; d < rgb.Length; s += 4, d += 3)
        {
            rgb[d]     = rgba[s];
            rgb[d + 1] = rgba[s + 1];
            rgb[d + 2] = rgba[s + 2];
        }
        request.TrySetResult(rgb);
    }

    private void Finish(TaskCompletionSource<byte[]> request, byte[] result)
    {
        // The request is only cleared if it is still the current one, so a newer request is not
        // lost.
        lock (_lock) { if (_requested == request) _requested = null; }
        request.TrySetResult(result);
    }

    private bool Initialize()
    {
        RenderingDevice rd = RenderingServer.GetRenderingDevice();
        if (rd == null)
        {
            _failed = true;
            return false;
        }
        try
        {
            var source = new RDShaderSource
            {
                Language = RenderingDevice.ShaderLanguage.Glsl,
                SourceCompute = Code,
            };
            var spirv = rd.ShaderCompileSpirVFromSource(source);
            if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
                throw new System.InvalidOperationException(spirv.CompileErrorCompute);
            _shader = rd.ShaderCreateFromSpirV(spirv);
            // If this throws, the catch block sets _failed and the pass stays permanently
            // disabled.
            _pipeline = rd.ComputePipelineCreate(_shader, null);

            using var format = new RDTextureFormat
            {
                Format = RenderingDevice.DataFormat.R8G8B8A8Unorm,
                Width = Size,
                Height = Size,
                UsageBits = RenderingDevice.TextureUsageBits.StorageBit
                          | RenderingDevice.TextureUsageBits.CanCopyFromBit,
            };
            using var view = new RDTextureView();
            _target = rd.TextureCreate(format, view);
            _rd = rd;
            return true;
        }
        catch (System.Exception e)
        {
            // A failed capture is non-fatal: the save gets no picture.
            GD.PushError($"Save picture pass disabled: {e.Message}");
            _failed = true;
            return false;
        }
    }

    public void Release()
    {
        // Disabling first stops further callbacks from being scheduled before the resources are
        // freed.
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null) return;
            if (_target.IsValid) _rd.FreeRid(_target);
            if (_shader.IsValid) _rd.FreeRid(_shader);
            _rd = null;
            _failed = true;
        }));
        // This completes any awaiting callers with null, so no task is left pending after release.
        lock (_lock) { _requested?.TrySetResult(null); _inFlight?.TrySetResult(null); _requested = _inFlight = null; }
    }

    // cropOrigin.xy, cropSize.xy, in texels. A push constant re-recorded every dispatch, so its
    // value is the crop this frame is sampled with.
    private readonly byte[] _push = new byte[16];

    private readonly ComputeUniformSet _set = new([
        RenderingDevice.UniformType.Image,
        RenderingDevice.UniformType.Image,
    ]);

}
