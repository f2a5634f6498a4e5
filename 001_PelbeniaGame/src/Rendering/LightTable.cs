using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Every scene light as one row of a float texture the lit shaders read by row (<see cref="Param"/>): column 0 the
/// place (Godot space) and the quadratic attenuation, column 1 the colour with the ambient flag plus twice the
/// light's class (<see cref="CreatureLighting.ClassOf"/>), column 2 the room lamp colour with the surface-cap flag,
/// column 3 the particle colour. Writes collect in the image; <see cref="Flush"/> uploads them once a frame.
/// </summary>
public static class LightTable
{
    /// <summary>The table's global sampler.</summary>
    public static readonly StringName Param = "pelbenia_light_table";

    /// <summary>The surface cap's global (SaberLightParameters.Cap).</summary>
    private static readonly StringName CapParam = "pelbenia_surface_cap";

    private const int Columns = 4;
    private const int FirstRows = 256;

    private static readonly Dictionary<SceneLight, int> Rows = [];
    private static readonly Stack<int> Free = [];
    private static Image? _image;
    private static ImageTexture? _texture;
    private static int _used;
    private static bool _globalAdded, _dirty, _resized;

    /// <summary>
    /// The shader functions of a surface-capped light: whether a row's light is capped, and a capped sum eased under
    /// the cap (SaberLights.CapSurface: unchanged to the knee, rolling off toward the cap above it). The table's
    /// sampler must be declared before it.
    /// </summary>
    public static string SurfaceCapCode => $$"""
        global uniform float {{CapParam}};
        bool table_capped(float row) { return texelFetch({{Param}}, ivec2(2, int(row)), 0).a > 0.5; }
        vec3 surface_cap(vec3 s) {
            float cap = {{CapParam}};
            float peak = max(s.r, max(s.g, s.b));
            float knee = cap * {{SaberLights.SurfaceKnee.ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture)}};
            if (cap <= 0.0 || peak <= knee) return s;
            return s * ((knee + (cap - knee) * (1.0 - exp(-(peak - knee) / (cap - knee)))) / peak);
        }
        """;

    /// <summary>The table's texture size, columns by rows.</summary>
    public static (int Width, int Height) Size => (Columns, _image?.GetHeight() ?? FirstRows);

    /// <summary>Declares the globals, once, with an empty table.</summary>
    public static void AddGlobal()
    {
        if (_globalAdded)
            return;
        _globalAdded = true;
        Ensure(FirstRows);
        RenderingServer.GlobalShaderParameterAdd(Param, RenderingServer.GlobalShaderParameterType.Sampler2D, _texture!);
        RenderingServer.GlobalShaderParameterAdd(CapParam, RenderingServer.GlobalShaderParameterType.Float, SaberLights.SurfaceCap);
    }

    /// <summary>Sets the surface cap the capped lights ease under.</summary>
    public static void SetSurfaceCap(float cap)
    {
        AddGlobal();
        RenderingServer.GlobalShaderParameterSet(CapParam, cap);
    }

    /// <summary>Gives a light a row (once) and writes it.</summary>
    public static void Add(SceneLight light)
    {
        if (!Rows.ContainsKey(light))
        {
            int row = Free.Count > 0 ? Free.Pop() : _used++;
            Ensure(row + 1);
            Rows[light] = row;
        }
        Write(light);
    }

    /// <summary>Frees a light's row, cleared.</summary>
    public static void Remove(SceneLight light)
    {
        if (!Rows.Remove(light, out int row))
            return;
        for (int column = 0; column < Columns; column++)
            _image!.SetPixel(column, row, default);
        Free.Push(row);
        _dirty = true;
    }

    /// <summary>A light's row; -1 when it has none.</summary>
    public static int RowOf(SceneLight light) => Rows.TryGetValue(light, out int row) ? row : -1;

    /// <summary>Writes a light's row again from the light (nothing for a light without one).</summary>
    public static void Write(SceneLight light)
    {
        if (!Rows.TryGetValue(light, out int row))
            return;
        var place = GameSpace.ToGodot(light.Position);
        var colour = light.Color;
        var room = RoomLamps.RoomColour(light);
        var particle = light.ParticleColour;
        float flags = (light.AmbientOnly ? 1f : 0f) + 2f * (int)CreatureLighting.ClassOf(light);
        _image!.SetPixel(0, row, new Color(place.X, place.Y, place.Z, light.QuadraticAttenuation));
        _image.SetPixel(1, row, new Color(colour.X, colour.Y, colour.Z, flags));
        _image.SetPixel(2, row, new Color(room.X, room.Y, room.Z, light.SurfaceCapped ? 1f : 0f));
        _image.SetPixel(3, row, new Color(particle.X, particle.Y, particle.Z, 0f));
        _dirty = true;
    }

    /// <summary>Uploads this frame's writes.</summary>
    public static void Flush()
    {
        if (!_dirty || _image is null)
            return;
        _dirty = false;
        if (_resized || _texture is null)
        {
            _resized = false;
            _texture = ImageTexture.CreateFromImage(_image);
            if (_globalAdded)
                RenderingServer.GlobalShaderParameterSet(Param, _texture);
        }
        else
            _texture.Update(_image);
    }

    /// <summary>Makes the image hold at least <paramref name="rows"/> rows, doubling it, its rows kept.</summary>
    private static void Ensure(int rows)
    {
        int height = _image?.GetHeight() ?? 0;
        if (rows <= height)
            return;
        int grown = Math.Max(FirstRows, height);
        while (grown < rows)
            grown *= 2;
        var image = Image.CreateEmpty(Columns, grown, false, Image.Format.Rgbaf);
        if (_image is not null)
            image.BlitRect(_image, new Rect2I(0, 0, Columns, height), Vector2I.Zero);
        _image = image;
        _texture ??= ImageTexture.CreateFromImage(image);
        _resized = true;
        _dirty = true;
    }
}
