/*
 * Rewrites the finished colour buffer in place, turning sRGB-encoded values into linear ones after
 * the transparent pass. The first qualifying callback calls Initialize, which compiles the
 * embedded GLSL compute shader and builds a pipeline on the rendering device. Either failure path
 * sets _failed, so later callbacks return at once. Each callback writes the internal size into the
 * push constant and dispatches one grid of 8x8 workgroups per view. Release turns the effect off
 * and frees the shader on the render thread, then sets _failed so no further dispatch happens.
 */
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// sRGB -> linear on the finished color buffer, after the transparent pass: a compute shader
/// reads and rewrites every pixel of each view's color layer.
/// </summary>
public partial class GammaDecodePass : CompositorEffect
{
    public static GammaDecodePass Shared { get; } = new();

    public GammaDecodePass()
    {
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent || SceneBuffers.Of(renderData) is not { } buffers)
        {
            return;
        }

        // Setup waits for the first callback, so the device is fetched on the render thread; once
        // it fails, _failed stops it from being tried again.
        if (_rd == null && !Initialize())
        {
            return;
        }

        var rd = _rd!;
        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0)
        {
            return;
        }

        // Bytes 0-7 hold the size as two ints in machine byte order, matching the shader's ivec2
        // size; bytes 8-15 stay zero as the pad.
        BitConverter.TryWriteBytes(_push.AsSpan(0, 4), size.X);
        BitConverter.TryWriteBytes(_push.AsSpan(4, 4), size.Y);

        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            var color = buffers.GetColorLayer(view);
            var list = rd.ComputeListBegin();
            rd.ComputeListBindComputePipeline(list, _pipeline);
            rd.ComputeListBindUniformSet(list, _set.Get(rd, _shader, color), 0);
            rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
            // Rounds up so partial tiles are covered: a width of 1921 gives (1921 + 7) / 8 = 241
            // groups, and the shader's bounds check drops the extra invocations.
            rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
            rd.ComputeListEnd();
        }
    }

    /// <summary>On the render thread, under the first callback.</summary>
    private bool Initialize()
    {
        if (RenderingServer.GetRenderingDevice() is not { } rd)
        {
            _failed = true;
            return false;
        }

        _rd = rd;
        try
        {
            var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = Code };
            var spirv = rd.ShaderCompileSpirVFromSource(source, true);
            if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            {
                throw new InvalidOperationException(spirv.CompileErrorCompute);
            }
            _shader = rd.ShaderCreateFromSpirV(spirv);
            _pipeline = rd.ComputePipelineCreate(_shader);
            return true;
        }
        catch (Exception ex)
        {
            GD.PushError("Gamma decode disabled: " + ex.Message);
            _failed = true;
            // With _failed also set, no later callback sees a device whose shader or pipeline was
            // never built.
            _rd = null;
            return false;
        }
    }

    /// <summary>The effect stops, the device's resources go; the render thread does the freeing.</summary>
    public void Release()
    {
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null)
            {
                return;
            }

            if (_shader.IsValid)
            {
                _rd.FreeRid(_shader);
            }

            _rd = null;
            // Stops any callback still queued after the freeing from running Initialize again.
            _failed = true;
        }));
    }

    /// <summary>
    /// Must equal local_size_x and local_size_y in Code, or the dispatch count leaves pixels
    /// unvisited.
    /// </summary>
    private const int Group = 8;
    /// <summary>
    /// Colour is clamped to 0..1 and then decoded: values below 0.04045 are divided by 12.92,
    /// others use the 2.4 power curve, so 0.5 becomes about 0.214; alpha is kept.
    /// </summary>
    private const string Code = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;
        layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            vec4 c = imageLoad(screen, xy);
            vec3 g = clamp(c.rgb, 0.0, 1.0);
            vec3 l = mix(g / 12.92, pow((g + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), g));
            imageStore(screen, xy, vec4(l, c.a));
        }
        """;

    private readonly byte[] _push = new byte[16];
    private readonly ComputeUniformSet _set = new(RenderingDevice.UniformType.Image);
    private RenderingDevice? _rd;
    private Rid _shader;
    private Rid _pipeline;
    private bool _failed;
}
