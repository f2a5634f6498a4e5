using System;
using System.Runtime.InteropServices;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The fire body's sampled form, on the GPU: the signed distance to the capsule chain, its up-biased form and
/// the nearest capsule's normal height. It is baked on the render thread and sampled by the ray marcher as a
/// texture, in place of evaluating the chain once per step.
///
/// The grid is fit to the body's bounding box at bake time rather than a fixed room.
/// </summary>
internal sealed class FireBodyField
{
    /// <summary>
    /// The dispatch divides each size by Group with no remainder, so each size must stay a multiple
    /// of 4: 64/4, 112/4, 64/4 gives 16×28×16 groups.
    /// </summary>
    internal const int SizeX = 64;
    internal const int SizeY = 112;
    internal const int SizeZ = 64;
    const int Group = 4;
    /// <summary>
    /// 16 capsule starts, 16 capsule ends, then the box, the extent and the up value: 32 + 3 = 35
    /// vec4s, 560 bytes.
    /// </summary>
    const int Vec4s = 35;

    static RenderingDevice _rd;
    static Rid _shader, _pipeline;
    static bool _failed, _queued;

    /// One frame's worth of inputs per slot, so a bake still waiting on the render thread keeps its own.
    readonly byte[][] _data = { new byte[Vec4s * 16], new byte[Vec4s * 16], new byte[Vec4s * 16] };

    /// <summary>The texture once the bake has run; until then the body uses the chain evaluator.</summary>
    public Texture3Drd Texture { get; private set; }

    /// <summary>
    /// Slot of the latest packed inputs; -1 means nothing to bake, and the render thread then
    /// returns at once.
    /// </summary>
    volatile int _ready = -1;
    int _next;

    readonly Callable _bake;
    Rid _texture, _buffer, _set;
    volatile bool _made;

    public FireBodyField() => _bake = Callable.From(BakeOnRenderThread);

    public bool Ready
    {
        get
        {
            // The wrapper is made on the calling thread only once the render thread has created
            // the texture and dispatched a bake into it.
            if (Texture == null && _made && _texture.IsValid)
                Texture = new Texture3Drd { TextureRdRid = _texture };
            return Texture != null;
        }
    }

    /// <summary>
    /// The pipeline's once, at the first fire — compiled when it is first needed, never at scene start,
    /// where a room may have nothing to fire with.
    /// </summary>
    public static void Prewarm()
    {
        // Queued once per process; after that, Initialize on the render thread either keeps the
        // device or records the failure.
        if (_queued) return;
        _queued = true;
        RenderingServer.CallOnRenderThread(Callable.From(() => { Initialize(); }));
    }

    /// <summary>
    /// Expects at least 32 vec4s in packed: the first 16 are capsule starts (radius in w), the next
    /// 16 are ends (inverse squared length in w, as the shader's projection uses it).
    /// </summary>
    public void Bake(Vector4[] packed, int count, Vector3 min, Vector3 size, float k, float up)
    {
        // Writes into the slot after the last one handed out; with three slots, a pending bake's
        // inputs are not overwritten until two more bakes follow.
        var f = MemoryMarshal.Cast<byte, float>(_data[_next].AsSpan());
        for (int i = 0; i < 32; i++)
        {
            Vector4 v = packed[i];
            f[4 * i] = v.X; f[4 * i + 1] = v.Y; f[4 * i + 2] = v.Z; f[4 * i + 3] = v.W;
        }
        const int b = 128;
        // The count is carried as a float and rounded back in the shader, so counts above 16 are
        // clamped there by the loop bound.
        f[b]     = min.X; f[b + 1]  = min.Y; f[b + 2]  = min.Z; f[b + 3]  = count;
        f[b + 4] = size.X; f[b + 5] = size.Y; f[b + 6] = size.Z; f[b + 7] = k;
        f[b + 8] = up;
        f[b + 9] = 0f; f[b + 10] = 0f; f[b + 11] = 0f;
        // Published before the render-thread call, so the bake reads this frame's slot or a newer
        // one.
        _ready = _next;
        _next = (_next + 1) % _data.Length;
        RenderingServer.CallOnRenderThread(_bake);
    }

    static bool Initialize()
    {
        // A failure is permanent for the process; every later bake returns without work.
        if (_failed) return false;
        if (_rd != null) return true;
        var rd = RenderingServer.GetRenderingDevice();
        if (rd == null) { _failed = true; return false; }
        try
        {
            var spirv = rd.ShaderCompileSpirVFromSource(
                new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = Code });
            if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
                throw new InvalidOperationException(spirv.CompileErrorCompute);
            _shader = rd.ShaderCreateFromSpirV(spirv);
            _pipeline = rd.ComputePipelineCreate(_shader);
            _rd = rd;
            return true;
        }
        catch (Exception e)
        {
            GD.PushError("Fire body field disabled (the capsules evaluated per step instead): " + e.Message);
            _failed = true;
            return false;
        }
    }

    void BakeOnRenderThread()
    {
        // Read once so a newer Bake during this call cannot switch slots halfway.
        int slot = _ready;
        if (slot < 0 || !Initialize()) return;
        var rd = _rd;
        if (!_texture.IsValid)
        {
            var format = new RDTextureFormat
            {
                TextureType = RenderingDevice.TextureType.Type3D,
                Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
                Width = SizeX, Height = SizeY, Depth = SizeZ,
                // Storage for the bake, sampling for the marcher.
                UsageBits = RenderingDevice.TextureUsageBits.StorageBit | RenderingDevice.TextureUsageBits.SamplingBit,
            };
            using var format_ = format;
            using var view = new RDTextureView();
            _texture = rd.TextureCreate(format_, view);
            _buffer = rd.StorageBufferCreate(Vec4s * 16);
            using var tex = new RDUniform
            {
                UniformType = RenderingDevice.UniformType.Image, Binding = 0,
            };
            tex.AddId(_texture);
            using var buf = new RDUniform
            {
                UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = 1,
            };
            buf.AddId(_buffer);
            var uniforms = new Godot.Collections.Array<RDUniform> { tex, buf };
            _set = rd.UniformSetCreate(uniforms, _shader, 0);
        }
        // The whole block is uploaded every bake, including unused capsule slots beyond the count.
        rd.BufferUpdate(_buffer, 0, Vec4s * 16, _data[slot]);
        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, _pipeline);
        rd.ComputeListBindUniformSet(list, _set, 0);
        rd.ComputeListDispatch(list, SizeX / Group, SizeY / Group, SizeZ / Group);
        rd.ComputeListEnd();
        _made = true;
    }

    public void Release()
    {
        if (Texture != null) { Texture.TextureRdRid = default; Texture = null; }
        // Cleared first so a bake already queued on the render thread finds no slot and skips.
        _ready = -1; // nothing ready until the next bake
        // The GPU resources are freed on the render thread, where they were made.
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            var rd = _rd;
            if (rd == null) return;
            // A set is freed along with the resources it uses, so it may already be gone.
            if (_set.IsValid && rd.UniformSetIsValid(_set)) rd.FreeRid(_set);
            if (_buffer.IsValid) rd.FreeRid(_buffer);
            if (_texture.IsValid) rd.FreeRid(_texture);
            _texture = _buffer = _set = default;
            _made = false;
        }));
    }

    static readonly string Code = $@"#version 450
layout(local_size_x = {Group}, local_size_y = {Group}, local_size_z = {Group}) in;
layout(rgba16f, set = 0, binding = 0) uniform restrict writeonly image3D field;
layout(set = 0, binding = 1, std430) restrict readonly buffer Capsules {{ vec4 v[]; }} caps;
const int CAPS = 16;
void main() {{
    ivec3 id = ivec3(gl_GlobalInvocationID);
    vec4 box = caps.v[2 * CAPS];
    vec4 extent = caps.v[2 * CAPS + 1];
    int n = int(box.w + 0.5);
    float k = extent.w;
    float up = caps.v[2 * CAPS + 2].x;
    vec3 p = box.xyz + (vec3(id) + 0.5) / vec3({SizeX}.0, {SizeY}.0, {SizeZ}.0) * extent.xyz;
    float d = 1e9;
    float best = 1e9;
    float ny = 0.0;
    float du = 1e9;
    float hk = 0.5 / k;
    for (int i = 0; i < CAPS; i++) {{
        if (i >= n) break;
        vec4 ca = caps.v[i];
        vec4 cb = caps.v[CAPS + i];
        vec3 ba = cb.xyz - ca.xyz;
        vec3 pa = p - ca.xyz;
        float f = clamp(dot(pa, ba) * cb.w, 0.0, 1.0);
        vec3 w = pa - ba * f;
        float ll = dot(w, w);
        float il = inversesqrt(max(ll, 1e-8));
        float nyi = w.y * il;
        float di = ll * il - ca.w;
        float ui = di > 0.0 ? di * mix(1.0, up, max(nyi, 0.0)) : di;
        if (di < best) {{ best = di; ny = nyi; }}
        float m = clamp(0.5 + (d - di) * hk, 0.0, 1.0);
        d = d > 1e8 ? di : mix(d, di, m) - k * m * (1.0 - m);
        m = clamp(0.5 + (du - ui) * hk, 0.0, 1.0);
        du = du > 1e8 ? ui : mix(du, ui, m) - k * m * (1.0 - m);
    }}
    imageStore(field, id, vec4(d, du, ny, 0.0));
}}";
}
