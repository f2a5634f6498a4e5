using System;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Copies the opaque pass's results - the scene color and the depth buffer - aside before the
/// transparent pass runs.
///
/// A <see cref="Texture2Drd"/> binds a render-device texture to a <c>sampler2D</c>;
/// <see cref="ColorCopy"/> and <see cref="DepthCopy"/> are that bridge. The textures are
/// created and freed on the render thread, so they are toggled there.
/// </summary>
public partial class OpaqueFrameCapture : CompositorEffect
{
    /// <summary>
    /// Must match local_size_x and local_size_y in the shader; the dispatch divides the size by it,
    /// so the two values change together.
    /// </summary>
    private const int Group = 8; // local_size_x/y in Code
    private const string Code = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
layout(set = 0, binding = 1) uniform sampler2D depth_sampler;
layout(rgba16f, set = 0, binding = 2) uniform restrict writeonly image2D color_copy;
layout(r32f, set = 0, binding = 3) uniform restrict writeonly image2D depth_copy;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    imageStore(color_copy, xy, imageLoad(screen, xy));
    imageStore(depth_copy, xy, vec4(texelFetch(depth_sampler, xy, 0).x));
}
""";

    public static OpaqueFrameCapture Shared { get; } = new OpaqueFrameCapture();

    public OpaqueFrameCapture() => EffectCallbackType = EffectCallbackTypeEnum.PreTransparent;

    /// <summary>
    /// The scene color before the transparent pass. Transparent materials sample it for
    /// refraction.
    /// </summary>
    public static Texture2Drd ColorCopy { get; } = new Texture2Drd();

    /// <summary>
    /// The depth buffer at the same moment, before any transparent surface is drawn, so what
    /// is here is opaque - sampling it is sampling the scene.
    /// </summary>
    public static Texture2Drd DepthCopy { get; } = new Texture2Drd();

    /// <summary>
    /// Enables, disables, or resizes the capture.
    ///
    /// Main thread and idempotent: the world holds one capture, so every consumer calls this
    /// and only the last one's size sticks.
    /// </summary>
    public static void Want(bool on, Vector2I size)
    {
        var effect = Shared;

        // A zero or negative size never replaces the wanted size, and an unchanged size queues no
        // render-thread work, so calling this every frame costs little.
        if (on && size.X > 0 && size.Y > 0 && size != effect._wantedSize)
        {
            effect._wantedSize = size;

            // Created or resized on the render thread.
            RenderingServer.CallOnRenderThread(Callable.From(() => effect.EnsureTextures(size)));
        }

        if (effect.Enabled != on)
            effect.Enabled = on;
    }

    /// <summary>
    /// Disables the capture, shrinks its textures to a single texel and forgets the size, so
    /// <see cref="Want"/> rebuilds them at the next needed size.
    /// </summary>
    public static void FreeCopies()
    {
        var effect = Shared;

        if (effect.Enabled)
            effect.Enabled = false;

        // A zero wanted size means the copies are already shrunk or were never built, so a second
        // call queues nothing.
        if (effect._wantedSize == Vector2I.Zero)
            return;

        // Clearing the wanted size lets the next Want with any real size queue a rebuild, even
        // when it matches the old size.
        effect._wantedSize = Vector2I.Zero;

        RenderingServer.CallOnRenderThread(Callable.From(effect.FreeTextures));
    }

    private void EnsureTextures(Vector2I size)
    {
        if (_failed || (_rd == null && !Initialize()))
            return;

        if (size != _size)
            CreateTextures(size);
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Only the pre-transparent point has finished opaque color and depth; any earlier or later
        // callback would capture a different frame state.
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PreTransparent)
            return;

        // Only one view is copied, layer 0, so multi-view rendering such as stereo is skipped
        // rather than half copied.
        if (SceneBuffers.Of(renderData) is not { } sceneBuffers || sceneBuffers.GetViewCount() != 1)
            return;

        if (_rd == null && !Initialize())
            return;

        var rd = _rd;

        var size = sceneBuffers.GetInternalSize();

        if (size.X <= 0 || size.Y <= 0)
            return;

        var colorSource = sceneBuffers.GetColorLayer(0);
        var depthSource = sceneBuffers.GetDepthLayer(0);

        if (!colorSource.IsValid || !depthSource.IsValid)
            return;

        // The scene's own size wins over the wanted size, so the copies follow internal-resolution
        // changes even when no consumer calls Want.
        if (size != _size)
            CreateTextures(size);

        // Only the first eight bytes are written; the other eight stay zero and fill the shader's
        // unused pad field, which keeps the push constant at 16 bytes.
        BitConverter.TryWriteBytes(_push.AsSpan(0), size.X);
        BitConverter.TryWriteBytes(_push.AsSpan(4), size.Y);

        var list = rd.ComputeListBegin();

        rd.ComputeListBindComputePipeline(list, _pipeline);
        rd.ComputeListBindUniformSet(list, _set.Get(rd, _shader, colorSource, depthSource, _color, _depth), 0);
        rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
        // Rounds up so a partial tile at the right or bottom edge still runs; e.g. 1921 wide over
        // 8 gives 241 groups, and the shader's bounds check drops the 7 extra columns.
        rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    /// <summary>
    /// Replaces both copies with textures of the given size - rgba16f color, r32f depth -
    /// usable for storage and sampling.
    /// </summary>
    private void CreateTextures(Vector2I size)
    {
        // The old RIDs are kept so they can be freed only after the shared textures point at the
        // new ones.
        var color = _color;
        var depth = _depth;

        _color = CreateTexture(size, RenderingDevice.DataFormat.R16G16B16A16Sfloat);
        _depth = CreateTexture(size, RenderingDevice.DataFormat.R32Sfloat);
        _size = size;

        // Retargeting repoints anything sampling the old RID, which is then freed.
        ColorCopy.TextureRdRid = _color;
        DepthCopy.TextureRdRid = _depth;

        if (color.IsValid)
            _rd.FreeRid(color);

        if (depth.IsValid)
            _rd.FreeRid(depth);
    }

    private Rid CreateTexture(Vector2I size, RenderingDevice.DataFormat dataFormat)
    {
        var format = new RDTextureFormat
        {
            Format = dataFormat,
            Width = (uint)size.X,
            Height = (uint)size.Y,
            UsageBits = RenderingDevice.TextureUsageBits.StorageBit | RenderingDevice.TextureUsageBits.SamplingBit,
        };

        return _rd.TextureCreate(format, new RDTextureView(), null);
    }

    /// <summary>
    /// Shrinks the textures to a single texel, so anything still sampling them keeps a valid
    /// binding.
    /// </summary>
    private void FreeTextures()
    {
        // A size of 1 or less means the textures are already shrunk or never made; no second
        // replacement is needed.
        if (_rd == null || _size.X <= 1)
            return;

        CreateTextures(new Vector2I(1, 1));
    }

    private bool Initialize()
    {
        var rd = RenderingServer.GetRenderingDevice();

        if (rd == null)
        {
            // With no rendering device the effect cannot run, and it is marked failed so no later
            // frame retries.
            _failed = true;
            return false;
        }

        _rd = rd;

        try
        {
            var source = new RDShaderSource
            {
                Language = RenderingDevice.ShaderLanguage.Glsl,
                SourceCompute = Code,
            };

            var spirv = rd.ShaderCompileSpirVFromSource(source);

            if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
                throw new InvalidOperationException(spirv.CompileErrorCompute);

            _shader = rd.ShaderCreateFromSpirV(spirv);
            _pipeline = rd.ComputePipelineCreate(_shader);
            _sampler = rd.SamplerCreate(new RDSamplerState
            {
                MinFilter = RenderingDevice.SamplerFilter.Nearest,
                MagFilter = RenderingDevice.SamplerFilter.Nearest,
                RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
                RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            });
            // The uniform set reads the sampler from here, so this must run before the first
            // dispatch.
            _set.Sampler = _sampler;

            return true;
        }
        catch (Exception e)
        {
            // Skipping the effect for good is the whole outcome, not a freeze.
            GD.PushError("Opaque frame capture disabled: " + e.Message);

            _failed = true;
            _rd = null;

            return false;
        }
    }

    public void Release()
    {
        Enabled = false;

        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null)
                return;

            // Repoint first, so anything materials still bind resolves to Texture2Drd's empty
            // default instead of a RID about to be freed.
            ColorCopy.TextureRdRid = default;
            DepthCopy.TextureRdRid = default;

            foreach (var rid in new[] { _color, _depth })
            {
                if (rid.IsValid)
                    _rd.FreeRid(rid);
            }

            foreach (var rid in new[] { _shader, _sampler })
            {
                if (rid.IsValid)
                    _rd.FreeRid(rid);
            }

            _rd = null;
            // Setting this stops later render callbacks and EnsureTextures from using the freed
            // shader and pipeline.
            _failed = true; // compiled resources are gone either way
        }));
    }

    private RenderingDevice _rd;
    private Rid _shader;
    private Rid _pipeline;
    private Rid _sampler;
    private Rid _color;
    private Rid _depth;
    private Vector2I _size;
    private bool _failed;

    private readonly byte[] _push = new byte[16];
    /// <summary>
    /// Binding numbers match the shader: 0 the scene color, 1 the depth sampler, 2 and 3 the two
    /// copies.
    /// </summary>
    private readonly ComputeUniformSet _set = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.SamplerWithTexture,
        RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image);

    private Vector2I _wantedSize;
}
