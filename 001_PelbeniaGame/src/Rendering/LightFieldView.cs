using System.Globalization;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Godot;
using NVector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// An area's light field on the GPU: the packed volume (<see cref="LightFieldVolume"/>, one texel per column, layer
/// and face, faces and layers along the depth) and its floor heights as global textures, with the grid in global
/// vectors, for the lit shaders' <see cref="ShaderCode"/>. The field is live while the node is in the tree.
/// </summary>
public partial class LightFieldView : Node
{
    /// <summary>What the materials draw of the field: the frame as usual, the field's light on the textures, or the
    /// field's light alone (view.field off|on|raw).</summary>
    public enum ViewModes
    {
        Off,
        Drawn,
        Unblended,
    }

    /// <summary>The volume's size: columns, rows, layers, and w 1 while a field is live.</summary>
    public static readonly StringName SizeParam = "pelbenia_field_size";

    /// <summary>The view mode, as its number.</summary>
    public static readonly StringName ViewParam = "pelbenia_field_view";

    private static readonly StringName FieldParam = "pelbenia_field";
    private static readonly StringName FloorParam = "pelbenia_field_floor";
    private static readonly StringName GridParam = "pelbenia_field_grid";
    private static readonly StringName LayersParam = "pelbenia_field_layers";
    private static readonly StringName BlendParam = "pelbenia_field_blend";

    /// <summary>The layers the shader reads (the layer heights it takes); a field with more is read up to the last.</summary>
    private const int MaxLayers = 4;

    /// <summary>Where an object's light is read, over its origin (m): about a body's middle.</summary>
    private const float ObjectReadHeight = 1f;

    private static bool _globalsAdded;
    private static LightFieldView? _live;

    private readonly LightFieldResult _result;
    private readonly double _waitMs;
    private ImageTexture3D? _field;
    private ImageTexture? _floor;
    private double _uploadMs;

    public LightFieldView(LightFieldResult result, double waitMs)
    {
        _result = result;
        _waitMs = waitMs;
        Name = "LightField";
        Upload();
    }

    /// <summary>The packed field.</summary>
    public LightFieldVolume Volume => _result.Volume;

    /// <summary>What the bake did.</summary>
    public LightFieldStats Stats => _result.Field.Stats;

    /// <summary>The bake's, the packing's, the main thread's wait and the upload's milliseconds.</summary>
    public (double Build, double Pack, double Wait, double Upload) Times => (_result.BuildMs, _result.PackMs, _waitMs, _uploadMs);

    /// <summary>The view mode drawn now.</summary>
    public static ViewModes ViewMode { get; private set; }

    /// <summary>The height blend toward the original's lighting (FieldHeightBlend): from the first height over the
    /// field's floor to the second; null while it is off.</summary>
    public static (float Safety, float Full)? HeightBlend { get; private set; } = (FieldHeightBlend.Start, FieldHeightBlend.End);

    /// <summary>
    /// The shader functions: the field's light at a point for a normal, its six faces' mean, and the height blend;
    /// positions and normals are Godot's, the field's are the game's.
    /// </summary>
    public static string ShaderCode => $$"""
        global uniform sampler3D {{FieldParam}} : filter_linear, repeat_disable;
        global uniform sampler2D {{FloorParam}} : filter_linear, repeat_disable;
        global uniform vec4 {{SizeParam}};
        global uniform vec4 {{GridParam}};
        global uniform vec4 {{LayersParam}};
        global uniform vec4 {{BlendParam}};
        global uniform float {{ViewParam}};
        varying vec3 field_lit;
        // Where a point stands over the field's floor: its column as a texture coordinate, and its height.
        vec2 light_field_at(vec3 P, out float h) {
            vec3 g = vec3(P.x, -P.z, P.y);
            vec2 cell = clamp((g.xy - {{GridParam}}.xy) / {{GridParam}}.z, vec2(0.5), {{SizeParam}}.xy - vec2(0.5));
            vec2 uv = cell / {{SizeParam}}.xy;
            h = g.z - ({{GridParam}}.w + texture({{FloorParam}}, uv).r);
            return uv;
        }
        float light_field_layer(float h) {
            vec4 l = {{LayersParam}};
            int last = min(int({{SizeParam}}.z), {{MaxLayers}}) - 1;
            if (h <= l.x || last < 1) return 0.0;
            if (h <= l.y || last < 2) return min(1.0, (h - l.x) / max(l.y - l.x, 1e-4));
            if (h <= l.z || last < 3) return 1.0 + min(1.0, (h - l.y) / max(l.z - l.y, 1e-4));
            return 2.0 + min(1.0, (h - l.z) / max(l.w - l.z, 1e-4));
        }
        vec3 light_field_face(vec2 uv, float layer, float face) {
            float layers = {{SizeParam}}.z;
            float l0 = floor(layer);
            float l1 = min(l0 + 1.0, layers - 1.0);
            float depth = 6.0 * layers;
            vec3 a = texture({{FieldParam}}, vec3(uv, (face * layers + l0 + 0.5) / depth)).rgb;
            vec3 b = texture({{FieldParam}}, vec3(uv, (face * layers + l1 + 0.5) / depth)).rgb;
            return mix(a, b, layer - l0);
        }
        // fn: the faces the normal leans toward, by its squared weights; fm: the six faces' mean.
        void light_field_cube(vec3 P, vec3 N, out vec3 fn, out vec3 fm) {
            float h;
            vec2 uv = light_field_at(P, h);
            float layer = light_field_layer(h);
            vec3 n = normalize(vec3(N.x, -N.z, N.y));
            vec3 px = light_field_face(uv, layer, 0.0), nx = light_field_face(uv, layer, 1.0);
            vec3 py = light_field_face(uv, layer, 2.0), ny = light_field_face(uv, layer, 3.0);
            vec3 pz = light_field_face(uv, layer, 4.0), nz = light_field_face(uv, layer, 5.0);
            fn = (n.x >= 0.0 ? px : nx) * n.x * n.x + (n.y >= 0.0 ? py : ny) * n.y * n.y + (n.z >= 0.0 ? pz : nz) * n.z * n.z;
            fm = (px + nx + py + ny + pz + nz) / 6.0;
        }
        vec3 light_field(vec3 P, vec3 N) {
            vec3 fn, fm;
            light_field_cube(P, N, fn, fm);
            return fn;
        }
        // How far the height blend has gone toward the original's lighting: 0 on the floor, 1 high above it.
        float light_field_blend(vec3 P) {
            if ({{BlendParam}}.z < 0.5) return 0.0;
            float h;
            light_field_at(P, h);
            return smoothstep({{BlendParam}}.x, {{BlendParam}}.y, h);
        }
        """;

    /// <summary>Declares the globals, once, with no field live.</summary>
    public static void EnsureGlobals()
    {
        if (_globalsAdded)
            return;
        _globalsAdded = true;
        var emptyField = new ImageTexture3D();
        emptyField.Create(Image.Format.Rgba8, 1, 1, 1, false, [Image.CreateEmpty(1, 1, false, Image.Format.Rgba8)]);
        RenderingServer.GlobalShaderParameterAdd(FieldParam, RenderingServer.GlobalShaderParameterType.Sampler3D, emptyField);
        RenderingServer.GlobalShaderParameterAdd(FloorParam, RenderingServer.GlobalShaderParameterType.Sampler2D,
            ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rh)));
        RenderingServer.GlobalShaderParameterAdd(SizeParam, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(GridParam, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(LayersParam, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(BlendParam, RenderingServer.GlobalShaderParameterType.Vec4, BlendValue());
        RenderingServer.GlobalShaderParameterAdd(ViewParam, RenderingServer.GlobalShaderParameterType.Float, (float)ViewMode);
    }

    /// <summary>Sets the view mode by its number (0 off, 1 on, 2 raw).</summary>
    public static void SetView(int mode)
    {
        ViewMode = (ViewModes)Math.Clamp(mode, 0, 2);
        EnsureGlobals();
        RenderingServer.GlobalShaderParameterSet(ViewParam, (float)ViewMode);
    }

    /// <summary>Sets the height blend's heights, or turns it off.</summary>
    public static void SetHeightBlend((float Safety, float Full)? blend)
    {
        HeightBlend = blend;
        EnsureGlobals();
        RenderingServer.GlobalShaderParameterSet(BlendParam, BlendValue());
    }

    /// <summary>How far the height blend has gone at a point (0 without a field or with the blend off).</summary>
    public static float BlendAt(LightFieldVolume? volume, NVector3 point) =>
        volume is { HasColumns: true } && HeightBlend is { } blend
            ? FieldHeightBlend.Weight(volume.HeightAboveFloor(point), blend.Safety, blend.Full)
            : 0f;

    /// <summary>Where over an object's origin the field is read for it.</summary>
    public static float ReadHeight(GameObject obj) => ObjectReadHeight;

    /// <summary>The field at a point, as the view.field and probe readings list it.</summary>
    public void Describe(NVector3 point, List<string> lines)
    {
        var inv = CultureInfo.InvariantCulture;
        var volume = Volume;
        string C(NVector3 c) => string.Format(inv, "{0:0.000},{1:0.000},{2:0.000}", c.X, c.Y, c.Z);
        lines.Add(string.Format(inv, "field at {0:0.00},{1:0.00},{2:0.00}: height {3:0.00} layer {4:0.00} blend {5:0.00}",
            point.X, point.Y, point.Z, volume.HeightAboveFloor(point), volume.Locate(point).Layer, BlendAt(volume, point)));
        lines.Add("field mean=" + C(volume.SampleMean(point)) + " up=" + C(volume.Sample(point, NVector3.UnitZ))
            + " down=" + C(volume.Sample(point, -NVector3.UnitZ)));
    }

    public override void _EnterTree()
    {
        _live = this;
        Publish();
    }

    public override void _ExitTree()
    {
        if (_live != this)
            return;
        _live = null;
        EnsureGlobals();
        RenderingServer.GlobalShaderParameterSet(SizeParam, Vector4.Zero);
    }

    /// <summary>Makes the volume's and the floor's textures.</summary>
    private void Upload()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var volume = Volume;
        int slice = volume.Width * volume.Height * 4;
        var slices = new Godot.Collections.Array<Image>();
        for (int z = 0; z < volume.Depth; z++)
            slices.Add(Image.CreateFromData(volume.Width, volume.Height, false, Image.Format.Rgba8,
                volume.Rgba.AsSpan(z * slice, slice).ToArray()));
        _field = new ImageTexture3D();
        _field.Create(Image.Format.Rgba8, volume.Width, volume.Height, volume.Depth, false, slices);
        var floor = new byte[volume.Floor.Length * 2];
        for (int i = 0; i < volume.Floor.Length; i++)
            BitConverter.TryWriteBytes(floor.AsSpan(i * 2, 2), volume.Floor[i]);
        _floor = ImageTexture.CreateFromImage(Image.CreateFromData(volume.Width, volume.Height, false, Image.Format.Rh, floor));
        _uploadMs = watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>Makes this field the one the shaders read.</summary>
    private void Publish()
    {
        EnsureGlobals();
        var volume = Volume;
        var heights = new float[MaxLayers];
        for (int i = 0; i < MaxLayers; i++)
            heights[i] = volume.LayerHeights[Math.Min(i, volume.LayerHeights.Length - 1)];
        RenderingServer.GlobalShaderParameterSet(FieldParam, _field!);
        RenderingServer.GlobalShaderParameterSet(FloorParam, _floor!);
        RenderingServer.GlobalShaderParameterSet(GridParam, new Vector4(volume.Origin.X, volume.Origin.Y, volume.CellSize, volume.FloorBase));
        RenderingServer.GlobalShaderParameterSet(LayersParam, new Vector4(heights[0], heights[1], heights[2], heights[3]));
        RenderingServer.GlobalShaderParameterSet(SizeParam, new Vector4(volume.Width, volume.Height, volume.Layers,
            volume.HasColumns ? 1f : 0f));
    }

    private static Vector4 BlendValue() => HeightBlend is { } blend
        ? new Vector4(blend.Safety, blend.Full, 1f, 0f)
        : Vector4.Zero;
}
