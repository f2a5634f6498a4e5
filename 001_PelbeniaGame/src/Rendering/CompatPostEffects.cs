using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Godot;
using GodotArray = Godot.Collections.Array;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The Compatibility renderer's stand-ins for the effect passes it lacks: the stealth pass, the scan noise and the
/// distortion overlays. Each reads a screen copy of what was drawn before it, so they run in that order: stealth, then
/// the noise, then the overlays (each inside its own copy). A fullscreen ColorRect carries each shader.
/// </summary>
public partial class CompatPostEffects : CanvasLayer
{
    private const int DistortionSide = 32;
    private const int MaxOverlays = 2;

    private static CompatPostEffects? _instance;
    private static Image? _distortionImage;
    private static ImageTexture? _distortion;
    private static Shader? _overlayShader;

    private readonly ColorRect _stealth;
    private readonly BackBufferCopy _stealthCopy;
    private readonly ColorRect _noise;
    private readonly ShaderMaterial _noiseMaterial;
    private bool _noiseFilled;
    private long _lastTimestamp;

    private readonly BackBufferCopy[] _copies = new BackBufferCopy[MaxOverlays];
    private readonly ColorRect[] _overlayRects = new ColorRect[MaxOverlays];
    private readonly ShaderMaterial[] _overlayMaterials = new ShaderMaterial[MaxOverlays];
    private readonly Image?[] _overlayImages = new Image?[MaxOverlays];
    private readonly ImageTexture?[] _overlayTextures = new ImageTexture?[MaxOverlays];
    private readonly VideoEffectOverlay?[] _overlayShown = new VideoEffectOverlay?[MaxOverlays];
    private readonly int[] _overlayFrame = new int[MaxOverlays];
    private readonly float[] _noiseValues = new float[32];
    private readonly Random _random = new();
    private readonly FixedTickClock _noiseClock = new(30d);

    private const string StealthCode = @"shader_type canvas_item;
render_mode unshaded, blend_disabled;
uniform sampler2D screen_tex : hint_screen_texture, filter_linear, repeat_disable;
uniform sampler2D distortion : filter_linear, repeat_disable;
void fragment() {
    vec4 c = texture(screen_tex, SCREEN_UV);
    float covered = clamp(1.0 - c.a, 0.0, 1.0);
    vec3 rgb = clamp(c.rgb, 0.0, 1.0);
    if (covered > 0.0) {
        float n = 2.0 * texture(distortion, SCREEN_UV).r - 1.0;
        vec3 d = clamp(texture(screen_tex, clamp(SCREEN_UV + vec2(0.1 * n, -0.1 * n), vec2(0.0), vec2(1.0))).rgb, 0.0, 1.0);
        rgb = mix(rgb, d, covered);
    }
    COLOR = vec4(rgb, 1.0);
}";

    private const string NoiseCode = @"shader_type canvas_item;
render_mode unshaded, blend_disabled;
uniform sampler2D screen_tex : hint_screen_texture, filter_nearest, repeat_disable;
uniform float noise[32];
void fragment() {
    vec3 g = clamp(texture(screen_tex, SCREEN_UV).rgb, 0.0, 1.0);
    float t = SCREEN_UV.y * 7.5;
    int row = int(floor(fract(t) * 32.0)) & 31;
    COLOR = vec4(min(g + vec3(noise[row]), 1.0), 1.0);
}";

    private const string OverlayCode = @"shader_type canvas_item;
render_mode unshaded, blend_disabled;
uniform sampler2D screen_tex : hint_screen_texture, filter_linear, repeat_disable;
uniform sampler2D overlay : filter_linear, repeat_disable;
uniform sampler2D distortion : filter_linear, repeat_disable;
uniform vec4 quad = vec4(25.0, -1.0, 0.0, 0.0);

vec3 copy_texel(vec2 ij) {
    // texel (i, j) of the 128 x 128 copy, row j counted up (GL): the screen at its centre, bilinear.
    vec2 c = (clamp(ij, vec2(0.0), vec2(127.0)) + 0.5) / 128.0;
    return clamp(texture(screen_tex, vec2(c.x, 1.0 - c.y)).rgb, 0.0, 1.0);
}
vec3 copied(vec2 uv) {
    vec2 s = uv * 128.0 - 0.5;
    vec2 i0 = floor(s);
    vec2 f = s - i0;
    return mix(mix(copy_texel(i0), copy_texel(i0 + vec2(1.0, 0.0)), f.x),
               mix(copy_texel(i0 + vec2(0.0, 1.0)), copy_texel(i0 + vec2(1.0, 1.0)), f.x), f.y);
}
void fragment() {
    vec2 size = 1.0 / SCREEN_PIXEL_SIZE;
    vec2 gl = vec2(SCREEN_UV.x, 1.0 - SCREEN_UV.y) * size;
    float bar = quad.y >= 0.0 ? quad.y * size.y : -1.0;
    float y0 = (bar >= 0.0 ? bar : 0.0) - quad.x;
    float y1 = (bar >= 0.0 ? size.y - bar : size.y) + quad.x;
    vec3 g = clamp(texture(screen_tex, SCREEN_UV).rgb, 0.0, 1.0);
    if (gl.y < y0 || gl.y > y1) {
        COLOR = vec4(g, 1.0); // under the letterbox bars: outside the quad
    } else {
        vec2 uv = vec2((gl.x + quad.x) / (size.x + 2.0 * quad.x), (gl.y - y0) / (y1 - y0));
        // distortiontex row 0 is the quad's top here as in the pass (its row j at the quad's GL row j).
        float n = 2.0 * texture(distortion, uv).r - 1.0;
        vec3 c = copied(uv + vec2(0.15625 * n));
        vec4 ov = texture(overlay, uv);
        float keep = ov.a >= 0.000001 ? 1.0 : 0.0;
        vec3 o = clamp(keep * c + ov.rgb, 0.0, 1.0);
        COLOR = vec4(o * ov.a + g * (1.0 - ov.a), 1.0);
    }
}";

    public CompatPostEffects()
    {
        Name = nameof(CompatPostEffects);
        // Layer -2 puts these passes below layers 0 and up, so anything on those is drawn after
        // them and never shimmered, noised or distorted.
        Layer = -2;
        _instance = this;
        // The distortion image and texture are static and shared by every instance; only the first
        // construction builds them.
        if (_distortion == null)
        {
            // Every byte is 128, so 2 × (128 / 255) - 1 ≈ 0.004 in the shaders: practically no
            // offset until a field is submitted.
            var neutral = new byte[DistortionSide * DistortionSide];
            Array.Fill(neutral, (byte)128);
            _distortionImage = Image.CreateFromData(DistortionSide, DistortionSide, false, Image.Format.L8, neutral);
            _distortion = ImageTexture.CreateFromImage(_distortionImage);
        }

        var material = new ShaderMaterial { Shader = new Shader { Code = StealthCode } };
        material.SetShaderParameter(DistortionTexParam, _distortion);
        _stealth = FullScreen("Stealth", material);
        AddChild(_stealth);
        // The copy is a sibling placed after the stealth rect; both start hidden and are shown
        // together by SubmitFrame.
        _stealthCopy = new BackBufferCopy { Name = "StealthCopy", CopyMode = BackBufferCopy.CopyModeEnum.Viewport, Visible = false };
        AddChild(_stealthCopy);

        _noiseMaterial = new ShaderMaterial { Shader = new Shader { Code = NoiseCode } };
        _noise = FullScreen("ScanNoise", _noiseMaterial);
        AddChild(_noise);

        // Each overlay gets its own viewport copy ahead of its rect, so the second overlay
        // distorts a screen that already has the first.
        for (int i = 0; i < MaxOverlays; i++)
        {
            _copies[i] = new BackBufferCopy { Name = "Copy" + i, CopyMode = BackBufferCopy.CopyModeEnum.Viewport, Visible = false };
            AddChild(_copies[i]);
            // All overlay materials share one static Shader built on first use; only their
            // parameters differ.
            _overlayMaterials[i] = new ShaderMaterial { Shader = _overlayShader ??= new Shader { Code = OverlayCode } };
            _overlayMaterials[i].SetShaderParameter(DistortionTexParam, _distortion);
            _overlayRects[i] = FullScreen("Overlay" + i, _overlayMaterials[i]);
            AddChild(_overlayRects[i]);
        }
    }

    /// <summary>This frame's distortion field and stealth flag. Without a live instance nothing here runs,
    /// matching the effect's being off.</summary>
    public static void SubmitFrame(byte[]? distortion, bool stealth)
    {
        var instance = _instance;
        if (instance == null || !GodotObject.IsInstanceValid(instance))
            return;
        // A null field keeps the previous one; the array must hold DistortionSide × DistortionSide
        // = 1024 L8 bytes.
        if (distortion != null && _distortionImage != null && _distortion != null)
        {
            _distortionImage.SetData(DistortionSide, DistortionSide, false, Image.Format.L8, distortion);
            _distortion.Update(_distortionImage);
        }
        instance._stealth.Visible = stealth;
        instance._stealthCopy.Visible = stealth;
    }

    public void Sync(VideoEffectPass pass)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first call has no earlier timestamp, so it passes zero elapsed time instead of the
        // time since process start.
        double delta = _lastTimestamp == 0 ? 0 : (now - _lastTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency;
        _lastTimestamp = now;
        var effect = pass.Enabled ? pass.Effect : null;

        bool scanNoise = effect is { ScanNoise: true };
        _noise.Visible = scanNoise;
        if (scanNoise)
        {
            // The filled strip is reused until the noise clock ticks; each tick picks new values for the rows.
            if (_noiseClock.Advance(delta) > 0 || !_noiseFilled)
            {
                _noiseFilled = true;
                for (int i = 0; i < _noiseValues.Length; i++)
                    _noiseValues[i] = _random.Next(256) / 255.0f * 0.02f;
                _noiseMaterial.SetShaderParameter(NoiseParam, _noiseValues);
            }
        }
        else
            _noiseFilled = false;

        // Overlays beyond MaxOverlays are ignored; a disabled pass hides every slot.
        var overlays = effect == null ? Array.Empty<VideoEffectOverlay>() : pass.Overlays;
        float letterboxShare = pass.LetterboxShare;
        for (int i = 0; i < MaxOverlays; i++)
        {
            bool shown = i < overlays.Length && ShowOverlay(i, overlays[i]);
            _copies[i].Visible = shown;
            _overlayRects[i].Visible = shown;
            if (shown)
            {
                // Quad is (25 pixels of margin, letterbox share); the shader widens the quad by
                // that margin on each side and treats a negative share as no bars.
                _overlayMaterials[i].SetShaderParameter(QuadParam, new Vector4(25f, letterboxShare, 0, 0));
                continue;
            }
            // Only while one is still shown: the idle frames reassign nothing, and the bindings are released
            // on that one frame.
            if (_overlayShown[i] != null)
            {
                _overlayShown[i] = null;
                _overlayImages[i] = null;
                _overlayTextures[i] = null;
                _overlayMaterials[i].SetShaderParameter(OverlayParam, default);
            }
        }
    }

    private bool ShowOverlay(int slot, VideoEffectOverlay overlay)
    {
        // An empty or frameless overlay hides the slot and keeps whatever it last uploaded.
        if (overlay.Width <= 0 || overlay.Height <= 0 || overlay.Frames <= 0)
            return false;
        // The frame index wraps, so a cycle running past the last frame loops; a negative Frame
        // would give a negative index.
        int frame = overlay.Cycle.Frame % overlay.Frames;
        // The same overlay object on the same frame needs no upload; a different object with equal
        // contents is re-uploaded.
        if (ReferenceEquals(_overlayShown[slot], overlay) && _overlayFrame[slot] == frame)
            return true;
        // RGBA8 is 4 bytes a pixel; frames are packed one after another, e.g. 64 × 32 gives 8192
        // bytes each, so frame 3 starts at byte 24576.
        int frameBytes = overlay.Width * overlay.Height * 4;
        var pixels = overlay.Rgba.AsSpan(frame * frameBytes, frameBytes).ToArray();
        var image = _overlayImages[slot];
        // Same size: refresh the existing texture in place, so the material's binding stays valid.
        // Otherwise a new texture is made and must be rebound.
        if (image != null && _overlayTextures[slot] != null && image.GetWidth() == overlay.Width && image.GetHeight() == overlay.Height)
        {
            image.SetData(overlay.Width, overlay.Height, false, Image.Format.Rgba8, pixels);
            _overlayTextures[slot]!.Update(image);
        }
        else
        {
            _overlayImages[slot] = image = Image.CreateFromData(overlay.Width, overlay.Height, false, Image.Format.Rgba8, pixels);
            _overlayTextures[slot] = ImageTexture.CreateFromImage(image);
            _overlayMaterials[slot].SetShaderParameter(OverlayParam, _overlayTextures[slot]);
        }
        _overlayShown[slot] = overlay;
        _overlayFrame[slot] = frame;
        return true;
    }

    private static ColorRect FullScreen(string name, Material material)
    {
        // Starts hidden and ignores the mouse, so an idle pass neither draws nor blocks input.
        var rect = new ColorRect
        {
            Name = name,
            Material = material,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return rect;
    }

    private static StringName NoiseParam { get; } = new("noise");
    private static StringName OverlayParam { get; } = new("overlay");
    private static StringName QuadParam { get; } = new("quad");
    private static StringName DistortionTexParam { get; } = new("distortion");

}

/// <summary>A cached compute uniform set: rebuilt only when one of the bound RIDs changes or the set is no longer
/// valid, so the RID stays stable between those changes.</summary>
internal sealed class ComputeUniformSet(params RenderingDevice.UniformType[] types)
{
    private readonly RenderingDevice.UniformType[] _types = types;
    /// <summary>
    /// One bound RID per declared type; binding i matches type i.
    /// </summary>
    private readonly Rid[] _bound = new Rid[types.Length];
    private Rid _set;

    // Added ahead of the texture in every sampler-with-texture binding.
    public Rid Sampler { get; set; }

    public Rid Get(RenderingDevice rd, Rid shader, Rid a, Rid b = default, Rid c = default, Rid d = default,
        Rid e = default, Rid f = default, Rid g = default, Rid h = default)
    {
        // Arguments beyond the declared type count are ignored by Same and Bind, so a two-binding
        // set only compares a and b.
        if (_set.IsValid && Same(0, a) && Same(1, b) && Same(2, c) && Same(3, d) && Same(4, e) && Same(5, f) && Same(6, g) && Same(7, h)
            && rd.UniformSetIsValid(_set))
            return _set;
        Bind(0, a);
        Bind(1, b);
        Bind(2, c);
        Bind(3, d);
        Bind(4, e);
        Bind(5, f);
        Bind(6, g);
        Bind(7, h);
        var uniforms = new RDUniform[_bound.Length];
        using var array = new GodotArray();
        for (int i = 0; i < uniforms.Length; i++)
        {
            uniforms[i] = new RDUniform { UniformType = _types[i], Binding = i };
            if (_types[i] == RenderingDevice.UniformType.SamplerWithTexture)
                uniforms[i].AddId(Sampler);
            uniforms[i].AddId(_bound[i]);
            array.Add(uniforms[i]);
        }
        // The engine's cache returns the same set for equal uniforms on the same shader and set 0.
        _set = UniformSetCacheRD.GetCache(shader, 0, new Godot.Collections.Array<RDUniform>(array));
        // The RDUniform wrappers are only needed to build the request and are released right
        // after.
        foreach (var u in uniforms)
            u.Dispose();
        return _set;
    }

    /// <summary>
    /// Slots past the declared count always compare equal.
    /// </summary>
    private bool Same(int i, Rid rid) => i >= _bound.Length || _bound[i] == rid;
    private void Bind(int i, Rid rid) { if (i < _bound.Length) _bound[i] = rid; }
}

/// <summary>
/// The creature light field's global shader parameters, and the shading code that surface shaders append.
/// </summary>
public static class CreatureFieldShading
{
    public static readonly StringName Param = new("pelbenia_creature_light");
    public static readonly StringName ReferenceParam = new("pelbenia_creature_light_ref");

    // What the globals were last set to, readable back; before any set, the starting values.
    public static (float Share, float Low, float High, float Hue, float Reference) Values { get; private set; } =
        (0.25f, 0.9f, 1.25f, 0.5f, 1f);

    private static bool _added;

    /// <summary>Declares the globals with the current values once per session, so a shader built before the first
    /// set reads those values, never zero.</summary>
    public static void EnsureGlobals()
    {
        // Adding a global twice is not repeated; after the first add, only Set changes the values.
        if (_added)
            return;
        _added = true;
        var v = Values;
        RenderingServer.GlobalShaderParameterAdd(Param, RenderingServer.GlobalShaderParameterType.Vec4, new Vector4(v.Share, v.Low, v.High, v.Hue));
        // The second vector is (reference, 0.25, 1, 0); y and z are fixed here and read by the
        // shader as the diffuse scale for isolated light and the per-vertex floor factor.
        RenderingServer.GlobalShaderParameterAdd(ReferenceParam, RenderingServer.GlobalShaderParameterType.Vec4, new Vector4(v.Reference, 0.25f, 1, 0));
    }

    /// <summary>Pushes the scene settings to every surface shader through the globals.</summary>
    public static void Set(float share, float low, float high, float hue, float x)
    {
        // The globals must exist before they can be set, so a Set before any shader still declares
        // them first.
        EnsureGlobals();
        // Values is updated before the engine call, so a read-back reflects the request even if
        // the engine rejects it.
        Values = (share, low, high, hue, x);
        RenderingServer.GlobalShaderParameterSet(Param, new Vector4(share, low, high, hue));
        RenderingServer.GlobalShaderParameterSet(ReferenceParam, new Vector4(x, 0.25f, 1, 0));
    }

    /// <summary>
    /// The per-vertex creature light, GLSL, appended to the surface shaders. Per light its term accumulates into the
    /// plain pair and, scaled by the share, into the field pair; effect lights go apart. Under the field the result is
    /// blended from the field's light cube by the ratio of the luminances, clamped to the low and high bounds and kept
    /// above the per-vertex floor; without the field, the ambient plus the lights.
    /// </summary>
    internal static string ShaderCode => $@"global uniform vec4 {Param};
global uniform vec4 {ReferenceParam};
const vec3 CREATURE_LUMA = vec3(0.299, 0.587, 0.114);
float creature_light_shadow(int slot) {{ return 1.0; }} // the light's shadow factor (plan section 7): 1 until Better shadows
void creature_light(vec3 P, vec3 N, int slot, float row, float w, inout vec3 st, inout vec3 iso, inout vec3 sh, inout vec3 sharedIso, inout vec3 fx, inout vec3 fxc) {{
    vec4 lp = table_pos(row);
    vec4 lc = table_col(row, w);
    float shadow = creature_light_shadow(slot);
    vec3 t = shadow * light_term(P, N, lp, lc);
    float cls = table_class(row); // 0 the area's baked, 1 an effect's, 2 the area's live (CreatureLighting.LightClass)
    if (cls > 0.5 && cls < 1.5) {{ if (table_capped(row)) fxc += t; else fx += t; return; }} // a surface-capped light (LightTable.SurfaceCapCode) apart
    vec3 d = lp.xyz - P;
    float att = 1.0 / (1.0 + lp.w * dot(d, d));
    vec3 i = shadow * att * lc.rgb * (lc.a > 0.5 ? mat_ambient : mat_diffuse * {ReferenceParam}.y);
    float s = cls > 1.5 ? 1.0 : {Param}.x;
    st += t;
    iso += i;
    sh += s * t;
    sharedIso += s * i;
}}
vec3 creature_field_light(vec3 P, vec3 N, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 ambient) {{
    vec4 k = {Param};
    float x = {ReferenceParam}.x;
    vec3 amb = ambient * mat_ambient;
    if ({LightFieldView.SizeParam}.w < 0.5)
        return amb + st; // no field in this area: the original's rule
    // The height blend (FieldHeightBlend): toward the original's rule by the height above the field's floor.
    float b = light_field_blend(P);
    if (b >= 1.0)
        return amb + st;
    vec3 fn, fm;
    light_field_cube(P, N, fn, fm);
    fn = mix(fn, vec3(dot(fn, CREATURE_LUMA)), k.w);
    fm = mix(fm, vec3(dot(fm, CREATURE_LUMA)), k.w);
    vec3 cl = max(fm * mat_ambient + (fn - fm) * mat_diffuse, vec3(0.0)) + sh;
    float ys = dot(fm * mat_ambient + sharedIso, CREATURE_LUMA);
    float yr = x * dot(amb + iso, CREATURE_LUMA);
    vec3 fl;
    if (yr <= 1e-4)
        fl = cl;
    else if (ys <= 1e-4)
        fl = max(k.y, {ReferenceParam}.z) * x * (amb + st);
    else {{
        float r = ys / yr;
        fl = cl * (clamp(r, k.y, k.z) / r);
        // The per-vertex floor (CreatureLighting.VertexFloor): never below it × the original's
        // light at this vertex and normal, so a face turned toward a dim part of the field stays readable. The
        // shortfall is filled in the original's hue, never by scaling a near-black vertex's own (its hue is only
        // quantization and clamping: red and black blotches, tar_m04aa by the fire).
        vec3 rf = x * (amb + st);
        float yr0 = dot(rf, CREATURE_LUMA);
        float yv = dot(fl, CREATURE_LUMA);
        float yf = {ReferenceParam}.z * yr0;
        if (yv < yf && yr0 > 1e-6)
            fl += rf * ((yf - yv) / yr0);
    }}
    return mix(fl, amb + st, b);
}}";
}
