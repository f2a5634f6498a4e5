using Godot;
using System;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The original's motion blur (swoop-racing.md 7): the frame is blended with a low-resolution
/// history image at the speed ratio, and the blended frame is then downsampled back into the
/// history, which the next frame uses.
/// </summary>
public partial class SpeedBlurPass : CompositorEffect
{
    private const int Group = 8;
    public const int HistorySize = 128;
    public const int EnhancedDivisor = 4;

    private RenderingDevice? _rd;
    private Rid _history;
    // Two pipeline versions: the original's bilinear downsample with an 8-bit rounding
    // store, and the enhanced four-tap average with an unrounded store.
    private Rid _compositeShader, _downShader, _compositePipeline, _downPipeline;
    private Rid _originalCompositeShader, _originalDownShader, _originalCompositePipeline, _originalDownPipeline;
    private Vector2I _historySize;
    private bool _failed;
    private volatile bool _seed = true;
    private readonly byte[] _push = new byte[16];
    private readonly byte[] _downPush = new byte[16];
    private readonly ComputeUniformSet _compositeSet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image);
    private readonly ComputeUniformSet _downSet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image);
    private readonly ComputeUniformSet _originalCompositeSet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image);
    private readonly ComputeUniformSet _originalDownSet = new(RenderingDevice.UniformType.Image, RenderingDevice.UniformType.Image);

    public float Ratio { get; set; } = 0.75f;
    public float FrameTime { get; set; } = 1f / 30f;
    /// <summary>Whether the history is the original's fixed 128² (false) or follows the screen
    /// at quarter resolution (true, the enhanced sharp mode).</summary>
    public bool ScaledHistory { get; set; }

    public SpeedBlurPass() => EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;

    /// <summary>Discards the history.</summary>
    public void Restart() => _seed = true;

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent)
            return;

        if (SceneBuffers.Of(renderData) is not { } buffers)
            return;
        if (_rd is null && !Initialize())
            return;
        var bufferSize = buffers.GetInternalSize();
        if (bufferSize.X <= 0 || bufferSize.Y <= 0)
            return;
        Vector2I targetSize = ScaledHistory
            ? new Vector2I(Math.Max(1, bufferSize.X / EnhancedDivisor),
                           Math.Max(1, bufferSize.Y / EnhancedDivisor))
            : new Vector2I(HistorySize, HistorySize);
        if (targetSize != _historySize)
        {
            CreateHistory(targetSize);
            _seed = true;
        }

        BitConverter.TryWriteBytes(_push.AsSpan(0), bufferSize.X);
        BitConverter.TryWriteBytes(_push.AsSpan(4), bufferSize.Y);
        float ratio = Math.Clamp(Ratio, 0f, 1f);
        BitConverter.TryWriteBytes(_push.AsSpan(8), ratio);
        BitConverter.TryWriteBytes(_downPush.AsSpan(0), bufferSize.X);
        BitConverter.TryWriteBytes(_downPush.AsSpan(4), bufferSize.Y);
        // The history update's outputs (SpeedBlur.HistoryUpdate). While seeding, the history
        // is filled straight from the frame (output 1, nothing kept from the old history).
        float output, framePmax;
        if (!_seed)
            (output, framePmax) = SpeedBlur.HistoryUpdate(ratio, FrameTime);
        else
        {
            output = 1f;
            framePmax = 0f;
        }
        BitConverter.TryWriteBytes(_downPush.AsSpan(8), output);
        BitConverter.TryWriteBytes(_downPush.AsSpan(12), framePmax);

        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            var color = buffers.GetColorLayer(view);
            var composite = ScaledHistory ? _compositeShader : _originalCompositeShader;
            var composite_pipeline = ScaledHistory ? _compositePipeline : _originalCompositePipeline;
            var composite_set = ScaledHistory ? _compositeSet : _originalCompositeSet;
            var down = ScaledHistory ? _downShader : _originalDownShader;
            var down_pipeline = ScaledHistory ? _downPipeline : _originalDownPipeline;
            var down_set = ScaledHistory ? _downSet : _originalDownSet;
            if (_seed)
            {
                Dispatch(down_pipeline, down_set.Get(_rd!, down, color, _history),
                    _historySize.X, _historySize.Y, _downPush);
            }
            Dispatch(composite_pipeline, composite_set.Get(_rd!, composite, color, _history),
                bufferSize.X, bufferSize.Y, _push);
            Dispatch(down_pipeline, down_set.Get(_rd!, down, color, _history),
                _historySize.X, _historySize.Y, _downPush);
        }
        _seed = false;
    }

    private void Dispatch(Rid pipeline, Rid set, int width, int height, byte[] push)
    {
        var device = _rd!;
        long list = device.ComputeListBegin();
        device.ComputeListBindComputePipeline(list, pipeline);
        device.ComputeListBindUniformSet(list, set, 0);
        device.ComputeListSetPushConstant(list, push, (uint)push.Length);
        device.ComputeListDispatch(list, (uint)((width + Group - 1) / Group), (uint)((height + Group - 1) / Group), 1);
        device.ComputeListEnd();
    }

    private void CreateHistory(Vector2I size)
    {
        if (_history.IsValid)
            _rd!.FreeRid(_history);
        var format = new RDTextureFormat
        {
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            Width = (uint)size.X, Height = (uint)size.Y,
            UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit,
        };
        _history = _rd!.TextureCreate(format, new RDTextureView());
        _historySize = size;
    }

    private bool Initialize()
    {
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd is null)
        {
            _failed = true;
            return false;
        }
        try
        {
            (_compositeShader, _compositePipeline) = Compile(CompositeCode);
            (_downShader, _downPipeline) = Compile(DownCode);
            (_originalCompositeShader, _originalCompositePipeline) =
                Compile(CompositeCode.Replace("#define ORIGINAL 0", "#define ORIGINAL 1"));
            (_originalDownShader, _originalDownPipeline) =
                Compile(DownCode.Replace("#define ORIGINAL 0", "#define ORIGINAL 1"));
            return true;
        }
        catch (Exception e)
        {
            GD.PushError($"Speed blur disabled: {e.Message}");
            _failed = true;
            _rd = null;
            return false;
        }
    }

    private (Rid Shader, Rid Pipeline) Compile(string code)
    {
        var spirV = _rd!.ShaderCompileSpirVFromSource(new RDShaderSource
        {
            Language = RenderingDevice.ShaderLanguage.Glsl,
            SourceCompute = code,
        });
        if (!string.IsNullOrEmpty(spirV.CompileErrorCompute))
            throw new InvalidOperationException(spirV.CompileErrorCompute);
        var shader = _rd.ShaderCreateFromSpirV(spirV);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    public void Release()
    {
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd is null)
                return;
            foreach (var rid in new[] { _compositeShader, _downShader, _originalCompositeShader, _originalDownShader, _history })
                if (rid.IsValid) _rd.FreeRid(rid);
            _rd = null;
            _failed = true;
        }));
    }

    private const string Common = """
        #version 450
        #define ORIGINAL 0
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(push_constant, std430) uniform Params { ivec2 size; float ratio; float pad; } p;
        // The original's 8-bit frame buffer and pbuffer (swoop-racing.md 7; round to nearest is [I]).
        vec3 store(vec3 c) {
        #if ORIGINAL
            return floor(clamp(c, 0.0, 1.0) * 255.0 + 0.5) / 255.0;
        #else
            return clamp(c, 0.0, 1.0);
        #endif
        }
        """;

    // Frame = frame × (1 − r) + history × r for the whole frame (swoop-racing.md 7,
    // [I] -- it is an ordinary partial add, exact here since color is clamped).
    private const string CompositeCode = Common + """

        layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;
        layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D history;
        vec3 texel(ivec2 t) {
            return imageLoad(history, clamp(t, ivec2(0), imageSize(history) - 1)).rgb;
        }
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            if (xy.x >= p.size.x || xy.y >= p.size.y)
                return;
            vec2 s = (vec2(xy) + 0.5) / vec2(p.size) * vec2(imageSize(history)) - 0.5;
            ivec2 i0 = ivec2(floor(s));
            vec2 f = s - vec2(i0);
            vec3 h = mix(mix(texel(i0), texel(i0 + ivec2(1, 0)), f.x),
                         mix(texel(i0 + ivec2(0, 1)), texel(i0 + ivec2(1, 1)), f.x), f.y);
            vec4 c = imageLoad(screen, xy);
            imageStore(screen, xy, vec4(store(mix(clamp(c.rgb, 0.0, 1.0), h, p.ratio)), c.a));
        }
        """;

    // History = the frame downsampled to the history size, blended with the old history (swoop-racing.md 7).
    private const string DownCode = Common + """

        layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
        layout(rgba16f, set = 0, binding = 1) uniform restrict image2D history;
        vec3 pixel(ivec2 t) {
            return clamp(imageLoad(screen, clamp(t, ivec2(0), p.size - 1)).rgb, 0.0, 1.0);
        }
        vec3 at(vec2 uv) {
            ivec2 t = clamp(ivec2(uv * vec2(p.size)), ivec2(0), p.size - 1);
            return clamp(imageLoad(screen, t).rgb, 0.0, 1.0);
        }
        void main() {
            ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
            ivec2 n = imageSize(history);
            if (any(greaterThanEqual(xy, n)))
                return;
            vec2 cell = 1.0 / vec2(n);
            vec2 o = vec2(xy) * cell;
        #if ORIGINAL
            vec2 s = (vec2(xy) + 0.5) * vec2(p.size) / vec2(n) - 0.5;
            ivec2 i0 = ivec2(floor(s));
            vec2 f = s - vec2(i0);
            vec3 down = mix(mix(pixel(i0), pixel(i0 + ivec2(1, 0)), f.x),
                            mix(pixel(i0 + ivec2(0, 1)), pixel(i0 + ivec2(1, 1)), f.x), f.y);
        #else
            vec3 down = 0.25 * (at(o + cell * vec2(0.25, 0.25)) + at(o + cell * vec2(0.75, 0.25))
                              + at(o + cell * vec2(0.25, 0.75)) + at(o + cell * vec2(0.75, 0.75)));
        #endif
            vec3 old = imageLoad(history, xy).rgb;
            imageStore(history, xy, vec4(store(down * p.ratio + old * p.pad), 1.0));
        }
        """;
}
