/*
 * Adds a glow to each rendered view as a Godot compositor effect that runs on the render thread
 * after the transparent pass. On the first callback it creates five square RGBA8 targets, a
 * storage buffer holding the three channel tables, and four compute shaders with their pipelines;
 * a failure here or a missing device latches the effect off. For every view it runs six dispatches
 * in a fixed order, each reading the target the one before it wrote: bright pass, three
 * downsamples, blur, composite. The 16-byte push block is shared by the bright and composite
 * passes, and Release frees the resources later on the render thread.
 */
using System;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The bright pass and the glow, on the render thread after the transparent pass.
///
/// The bright pass maps the frame, rounded to eight bits, through the three channel tables into a
/// 512-pixel target; three two-to-one downsamples take it to 64 pixels, the blur spreads its tap
/// groups over a 256-pixel target, and the composite adds that bilinearly onto the frame, clamped.
/// </summary>
public partial class GlowEffect : CompositorEffect
{
    /// <summary>Selects the area-averaged bright pass on axes reduced more than 2:1.</summary>
    public static volatile bool Steady = true;

    /// <summary>
    /// Dispatch divides by this, rounding up, so it must equal the local size written into every
    /// shader string; for example a 1000-pixel width gives (1000 + 7) / 8 = 125 groups.
    /// </summary>
    private const int Group = 8; // Local size of every shader below.
    private RenderingDevice _rd;
    /// <summary>
    /// Intermediate targets with fixed sizes (512, 256, 128, 64 and 256 pixels square), shared by
    /// all views because each view's dispatches finish writing them before the next view starts.
    /// </summary>
    private Rid _bright, _down256, _down128, _down64, _blur;
    private Rid _tables;
    private Rid _brightShader, _downShader, _blurShader, _compositeShader;
    private Rid _brightPipeline, _downPipeline, _blurPipeline, _compositePipeline;
    /// <summary>
    /// Once set, every later callback returns at its first check, so initialization is never
    /// retried.
    /// </summary>
    private bool _failed;

    private const RenderingDevice.UniformType Img = RenderingDevice.UniformType.Image;
    /// <summary>
    /// One helper per pass, built with the uniform types of that shader's bindings in binding
    /// order; only the bright pass has a third binding, the table storage buffer, and Get is given
    /// the resources in that same order.
    /// </summary>
    private readonly ComputeUniformSet _brightSet = new(Img, Img, RenderingDevice.UniformType.StorageBuffer), _down256Set = new(Img, Img), _down128Set = new(Img, Img),
        _down64Set = new(Img, Img), _blurSet = new(Img, Img), _compositeSet = new(Img, Img);
    /// <summary>
    /// Laid out to match the std430 Params block of the bright and composite shaders: bytes 0-7 are
    /// the frame size, and the shader reads the steady flag at bytes 8-11 as p.pad.x.
    /// </summary>
    private readonly byte[] _screenSize = new byte[16]; // Vector2I size; int steady; int pad

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Runs only at the post-transparent stage and only when scene buffers can be obtained from
        // the render data.
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent ||
            SceneBuffers.Of(renderData) is not { } buffers)
            return;
        // Initialization is deferred to the first qualifying callback so the device is obtained
        // and the resources are created on the render thread.
        if (_rd == null && !Initialize())
            return;
        RenderingDevice rd = _rd;
        Vector2I size = buffers.GetInternalSize();
        // An empty frame is skipped; the bright pass would otherwise divide by a zero-size
        // footprint.
        if (size.X <= 0 || size.Y <= 0)
            return;
        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            Rid screen = buffers.GetColorLayer(view);
            // Rewritten for every view, so a change to Steady from another thread reaches the next
            // view; the size is the same for all views.
            BitConverter.TryWriteBytes(_screenSize.AsSpan(0), size.X);
            BitConverter.TryWriteBytes(_screenSize.AsSpan(4), size.Y);
            // Steady only affects axes longer than 1024 pixels. For width 1920, output pixel 0
            // averages frame pixels 0 to 3 ((1 * 1920 - 1) / 512 = 3) with shares 512, 512, 512
            // and 384 over 1920, which sum to 1. Shorter axes keep the bilinear tap.
            BitConverter.TryWriteBytes(_screenSize.AsSpan(8), Steady ? 1 : 0);
            // The bright output is always 512 square whatever the frame size. Each frame value is
            // clamped to 0..1 and rounded to eight bits, then looked up in the tables at index v *
            // 256 - 0.5, interpolating between neighbouring entries.
            Dispatch(_brightPipeline, _brightSet.Get(rd, _brightShader, screen, _bright, _tables), _screenSize, 512, 512);
            // Each downsample writes half the size of its source, so the chain goes 512 to 256 to
            // 128 to 64.
            Dispatch(_downPipeline, _down256Set.Get(rd, _downShader, _bright, _down256), null, 256, 256);
            Dispatch(_downPipeline, _down128Set.Get(rd, _downShader, _down256, _down128), null, 128, 128);
            Dispatch(_downPipeline, _down64Set.Get(rd, _downShader, _down128, _down64), null, 64, 64);
            // The blur reads the 64-pixel result and writes 256 pixels, so it spreads the glow and
            // upsamples by four in one pass.
            Dispatch(_blurPipeline, _blurSet.Get(rd, _blurShader, _down64, _blur), null, 256, 256);
            // The composite covers the whole internal size and writes the frame in place, reading
            // the blur bilinearly.
            Dispatch(_compositePipeline, _compositeSet.Get(rd, _compositeShader, screen, _blur), _screenSize, size.X, size.Y);
        }
    }

    /// <summary>
    /// Each pass opens and ends its own compute list, so a pass is recorded after the previous one
    /// has been submitted and can read that pass's output.
    /// </summary>
    private void Dispatch(Rid pipeline, Rid set, byte[] push, int width, int height)
    {
        RenderingDevice rd = _rd;
        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        if (push != null)
            rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        // Work groups are rounded up, so edge invocations can fall outside the image; each shader
        // returns early for those.
        rd.ComputeListDispatch(list, (uint)((width + Group - 1) / Group), (uint)((height + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    private bool Initialize()
    {
        // A null device, for example on a renderer without a RenderingDevice, disables the effect
        // for good.
        RenderingDevice rd = RenderingServer.GetRenderingDevice();
        if (rd == null)
        {
            _failed = true;
            return false;
        }
        _rd = rd;
        try
        {
            _bright = CreateTarget(512);
            _down256 = CreateTarget(256);
            _down128 = CreateTarget(128);
            _down64 = CreateTarget(64);
            _blur = CreateTarget(256);
            // Tables is read as three channels of 256 integer entries, indexed [channel][value].
            int[][] tables = FrameBufferGlow.Tables();
            // 256 entries of 16 bytes each, matching the vec4 stride of the std430 table array;
            // the fourth float of each entry stays zero. Green of value 10 goes at byte 10 * 16 +
            // 4 = 164.
            var tableBytes = new byte[4096];
            for (var x = 0; x < 256; x++)
                for (var c = 0; c < 3; c++)
                    BitConverter.TryWriteBytes(tableBytes.AsSpan(x * 16 + c * 4), (float)tables[c][x]);
            _tables = rd.StorageBufferCreate((uint)tableBytes.Length, tableBytes);
            (_brightShader, _brightPipeline) = Compile(BrightCode);
            (_downShader, _downPipeline) = Compile(DownsampleCode);
            (_blurShader, _blurPipeline) = Compile(BlurCode());
            (_compositeShader, _compositePipeline) = Compile(CompositeCode);
            return true;
        }
        catch (Exception ex)
        {
            // The error is logged and _rd is cleared, so a later Release callback returns without
            // freeing anything.
            GD.PushError("Frame Buffer glow disabled: " + ex.Message);
            _failed = true;
            _rd = null;
            return false;
        }
    }

    private Rid CreateTarget(int size)
    {
        // Usable both as a storage image for imageLoad and imageStore and as a sampled texture.
        var format = new RDTextureFormat
        {
            Format = RenderingDevice.DataFormat.R8G8B8A8Unorm,
            Width = (uint)size,
            Height = (uint)size,
            UsageBits = RenderingDevice.TextureUsageBits.StorageBit | RenderingDevice.TextureUsageBits.SamplingBit
        };
        return _rd.TextureCreate(format, new RDTextureView());
    }

    private (Rid, Rid) Compile(string code)
    {
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code };
        RDShaderSpirV spirv = _rd.ShaderCompileSpirVFromSource(source);
        // The compiler reports errors as text rather than by throwing, so a non-empty message is
        // turned into an exception for Initialize to catch.
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            throw new InvalidOperationException(spirv.CompileErrorCompute);
        Rid shader = _rd.ShaderCreateFromSpirV(spirv);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    /// <summary>Queues the resource release onto the render thread and disables the effect.</summary>
    public void Release()
    {
        // Cleared at once on the calling thread, while the freeing waits for the render thread
        // that owns the device resources.
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null)
                return;
            // Each valid RID among the shaders, the targets and the table buffer is freed.
            foreach (Rid rid in new[] { _brightShader, _downShader, _blurShader, _compositeShader,
                         _bright, _down256, _down128, _down64, _blur, _tables })
                if (rid.IsValid)
                    _rd.FreeRid(rid);
            _rd = null;
            // Latching _failed prevents a later callback from creating the resources again.
            _failed = true;
        }));
    }

    /// <summary>The blur shader: the tap groups over the 64-pixel downsample, bilinearly
    /// interpolated, each group weighted, saturated and stored with eight-bit round trips.</summary>
    private static string BlurCode()
    {
        // Invariant culture pins the decimal separator the GLSL parser needs on any locale.
        var s = new StringBuilder(Common);
        s.AppendLine("layout(rgba8, set = 0, binding = 0) uniform restrict readonly image2D src;");
        s.AppendLine("layout(rgba8, set = 0, binding = 1) uniform restrict writeonly image2D dst;");
        // N is the source size, and tap offsets are in source texels because they are divided by
        // N.
        s.AppendLine("const float N = 64.0;");
        s.AppendLine("vec3 texel(ivec2 t) {");
        // Taps outside the 64-pixel source read as black instead of clamping to the edge, so glow
        // fades toward the borders.
        s.AppendLine("    return any(lessThan(t, ivec2(0))) || any(greaterThanEqual(t, ivec2(N))) ? vec3(0.0) : imageLoad(src, t).rgb;");
        s.AppendLine("}");
        s.AppendLine("vec3 bilinear(vec2 uv) {");
        // The coordinate is mapped onto texel centres: uv 0.5 gives s = 31.5, i0 = 31 and f = 0.5,
        // an even mix of texels 31 and 32.
        s.AppendLine("    vec2 s = clamp(uv, 0.0, 1.0) * N - 0.5;");
        s.AppendLine("    ivec2 i0 = ivec2(floor(s));");
        s.AppendLine("    vec2 f = s - vec2(i0);");
        s.AppendLine("    return mix(mix(texel(i0), texel(i0 + ivec2(1, 0)), f.x), mix(texel(i0 + ivec2(0, 1)), texel(i0 + ivec2(1, 1)), f.x), f.y);");
        s.AppendLine("}");
        // Rounds to eight-bit steps, for example 0.25 becomes round(63.75) = 64, so 64 / 255.
        s.AppendLine("vec3 q(vec3 v) { return round(v * 255.0) / 255.0; }");
        s.AppendLine("void main() {");
        s.AppendLine("    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);");
        s.AppendLine("    if (any(greaterThanEqual(xy, imageSize(dst))))");
        s.AppendLine("        return;");
        // The centre of each destination pixel in 0..1; pixel 0 of the 256-pixel target gives 0.5
        // / 256.
        s.AppendLine("    vec2 uv = (vec2(xy) + 0.5) / vec2(imageSize(dst));");
        s.AppendLine("    vec3 dst_rgb = vec3(0.0);");
        s.AppendLine("    vec3 sum;");
        CultureInfo c = CultureInfo.InvariantCulture;
        // Taps are taken four to a group, so group 2 covers taps 8 to 11; the last group holds
        // fewer when the weight count isn't a multiple of four.
        for (var group = 0; group < FrameBufferGlow.GroupCount; group++)
        {
            s.AppendLine("    sum = vec3(0.0);");
            for (int tap = group * 4; tap < Math.Min((group + 1) * 4, FrameBufferGlow.Weights.Length); tap++)
            {
                (int dx, int dy) = FrameBufferGlow.TapOffset(tap);
                // Each tap adds its weight times a bilinear read at the tap's offset from this
                // pixel's uv.
                s.AppendLine(string.Format(c,
                    "    sum += {0:0.0###} * bilinear(uv + vec2({1}.0, {2}.0) / N);",
                    FrameBufferGlow.Weights[tap], dx, dy));
            }
            // Each group saturates onto the sum so far, with an eight-bit round trip of the group
            // and of the result.
            s.AppendLine(string.Format(c,
                "    dst_rgb = q(min(dst_rgb + {0:0.0###} * q(clamp(sum, 0.0, 1.0)), 1.0));",
                0.35f));
        }
        // Alpha is stored as 1; the composite reads only rgb.
        s.AppendLine("    imageStore(dst, xy, vec4(dst_rgb, 1.0));");
        s.AppendLine("}");
        return s.ToString();
    }

    /// <summary>
    /// Same header as the other shaders, with a local size that matches Group.
    /// </summary>
    private const string Common = "#version 450\r\n" +
                                  "layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;\r\n";

    // The bright pass: each of the 512 output pixels takes the two-by-two bilinear tap of the
    // frame through the tables; in steady mode an axis of more than 1024 pixels instead takes every
    // pixel of the footprint through the tables, averaged by coverage.
    private const string BrightCode = "#version 450\r\n" +
                                      "layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;\r\n" +
                                      "layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;\r\n" +
                                      "layout(rgba8, set = 0, binding = 1) uniform restrict writeonly image2D dst;\r\n" +
                                      "layout(set = 0, binding = 2, std430) restrict readonly buffer Tables { vec4 table[]; };\r\n" +
                                      "layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;\r\n" +
                                      "\r\n" +
                                      "vec3 frame(ivec2 t) {\r\n" +
                                      "    t = clamp(t, ivec2(0), p.size - 1);\r\n" +
                                      "    return round(clamp(imageLoad(screen, t).rgb, 0.0, 1.0) * 255.0) / 255.0;\r\n" +
                                      "}\r\n" +
                                      "float lookup(float v, int c) {\r\n" +
                                      "    float t = clamp(v * 256.0 - 0.5, 0.0, 255.5);\r\n" +
                                      "    int i = int(t);\r\n" +
                                      "    float hi = i < 255 ? table[i + 1][c] : 0.0;\r\n" +
                                      "    return mix(table[i][c], hi, t - float(i));\r\n" +
                                      "}\r\n" +
                                      "float edge(float v) { return 1.0 - abs(clamp(v, 0.0, 1.0) - 0.5); }\r\n" +
                                      "vec3 bright(vec3 c) { return vec3(lookup(c.r, 0) * 0.5, lookup(c.g, 1) * edge(c.b), lookup(c.b, 2) * edge(c.g)) / 255.0; }\r\n" +
                                      "// Pixel k's share of texel t's footprint on an axis of n pixels, in units of 1/512 pixel.\r\n" +
                                      "float share(int n, int t, int k) { return float(min((t + 1) * n, (k + 1) * 512) - max(t * n, k * 512)) / float(n); }\r\n" +
                                      "void main() {\r\n" +
                                      "    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);\r\n" +
                                      "    if (xy.x >= 512 || xy.y >= 512)\r\n" +
                                      "        return;\r\n" +
                                      "    vec2 s = (vec2(xy) + 0.5) * vec2(p.size) / 512.0 - 0.5;\r\n" +
                                      "    ivec2 i0 = ivec2(floor(s));\r\n" +
                                      "    vec2 f = s - vec2(i0);\r\n" +
                                      "    bvec2 area = bvec2(p.pad.x != 0 && p.size.x > 1024, p.pad.x != 0 && p.size.y > 1024);\r\n" +
                                      "    if (!any(area)) {\r\n" +
                                      "        vec3 c = mix(mix(frame(i0), frame(i0 + ivec2(1, 0)), f.x), mix(frame(i0 + ivec2(0, 1)), frame(i0 + ivec2(1, 1)), f.x), f.y);\r\n" +
                                      "        vec3 g = vec3(lookup(c.r, 0) * 0.5, lookup(c.g, 1) * edge(c.b), lookup(c.b, 2) * edge(c.g)) / 255.0;\r\n" +
                                      "        imageStore(dst, xy, vec4(g, 1.0));\r\n" +
                                      "        return;\r\n" +
                                      "    }\r\n" +
                                      "    // Pelbenia's steady bright pass (lighting.md Round 2 C \"Pelbenia\"): on an axis reduced more than 2:1,\r\n" +
                                      "    // every pixel of the footprint through the tables, averaged by coverage; an axis at 2:1 or less\r\n" +
                                      "    // keeps the bilinear tap, interpolated before the tables.\r\n" +
                                      "    ivec2 lo = ivec2(area.x ? (xy.x * p.size.x) / 512 : i0.x, area.y ? (xy.y * p.size.y) / 512 : i0.y);\r\n" +
                                      "    ivec2 hi = ivec2(area.x ? ((xy.x + 1) * p.size.x - 1) / 512 : i0.x, area.y ? ((xy.y + 1) * p.size.y - 1) / 512 : i0.y);\r\n" +
                                      "    vec3 sum = vec3(0.0);\r\n" +
                                      "    for (int y = lo.y; y <= hi.y; y++) {\r\n" +
                                      "        float wy = area.y ? share(p.size.y, xy.y, y) : 1.0;\r\n" +
                                      "        for (int x = lo.x; x <= hi.x; x++) {\r\n" +
                                      "            float w = wy * (area.x ? share(p.size.x, xy.x, x) : 1.0);\r\n" +
                                      "            vec3 c = area.x ? frame(ivec2(x, y)) : mix(frame(ivec2(x, y)), frame(ivec2(x + 1, y)), f.x);\r\n" +
                                      "            if (!area.y)\r\n" +
                                      "                c = mix(c, area.x ? frame(ivec2(x, y + 1)) : mix(frame(ivec2(x, y + 1)), frame(ivec2(x + 1, y + 1)), f.x), f.y);\r\n" +
                                      "            sum += w * bright(c);\r\n" +
                                      "        }\r\n" +
                                      "    }\r\n" +
                                      "    imageStore(dst, xy, vec4(sum, 1.0));\r\n" +
                                      "}";

    /// <summary>
    /// Averages a two-by-two block with equal weights; the source is exactly twice the destination,
    /// so every read stays in bounds. Output pixel (3, 5) reads source pixels (6..7, 10..11).
    /// </summary>
    private const string DownsampleCode = "#version 450\r\n" +
                                          "layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;\r\n" +
                                          "layout(rgba8, set = 0, binding = 0) uniform restrict readonly image2D src;\r\n" +
                                          "layout(rgba8, set = 0, binding = 1) uniform restrict writeonly image2D dst;\r\n" +
                                          "void main() {\r\n" +
                                          "    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);\r\n" +
                                          "    if (any(greaterThanEqual(xy, imageSize(dst))))\r\n" +
                                          "        return;\r\n" +
                                          "    ivec2 s = xy * 2;\r\n" +
                                          "    vec4 sum = imageLoad(src, s) + imageLoad(src, s + ivec2(1, 0)) + imageLoad(src, s + ivec2(0, 1)) + imageLoad(src, s + ivec2(1, 1));\r\n" +
                                          "    imageStore(dst, xy, vec4(sum.rgb * 0.25, 1.0));\r\n" +
                                          "}";

    /// <summary>
    /// Each frame pixel maps onto the blur's texel centres, and out-of-range texels read as black.
    /// Where the glow is exactly zero the pixel is left untouched. Otherwise the frame colour is
    /// clamped to 0..1 before the glow is added, so values above 1 end at 1 there. With width 1920
    /// and a 256-pixel blur, x = 0 gives s = 0.5 / 1920 * 256 - 0.5 ≈ -0.43, a mix of black and
    /// texel 0.
    /// </summary>
    private const string CompositeCode = "#version 450\r\n" +
                                         "layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;\r\n" +
                                         "layout(rgba16f, set = 0, binding = 0) uniform restrict image2D screen;\r\n" +
                                         "layout(rgba8, set = 0, binding = 1) uniform restrict readonly image2D blur;\r\n" +
                                         "layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;\r\n" +
                                         "vec3 texel(ivec2 t) {\r\n" +
                                         "    return any(lessThan(t, ivec2(0))) || any(greaterThanEqual(t, imageSize(blur))) ? vec3(0.0) : imageLoad(blur, t).rgb;\r\n" +
                                         "}\r\n" +
                                         "void main() {\r\n" +
                                         "    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);\r\n" +
                                         "    if (xy.x >= p.size.x || xy.y >= p.size.y)\r\n" +
                                         "        return;\r\n" +
                                         "    vec2 s = (vec2(xy) + 0.5) / vec2(p.size) * vec2(imageSize(blur)) - 0.5;\r\n" +
                                         "    ivec2 i0 = ivec2(floor(s));\r\n" +
                                         "    vec2 f = s - vec2(i0);\r\n" +
                                         "    vec3 b = mix(mix(texel(i0), texel(i0 + ivec2(1, 0)), f.x), mix(texel(i0 + ivec2(0, 1)), texel(i0 + ivec2(1, 1)), f.x), f.y);\r\n" +
                                         "    vec4 c = imageLoad(screen, xy);\r\n" +
                                         "    if (all(equal(b, vec3(0.0))))\r\n" +
                                         "        return;\r\n" +
                                         "    imageStore(screen, xy, vec4(min(clamp(c.rgb, 0.0, 1.0) + b, 1.0), c.a));\r\n" +
                                         "}";
}
