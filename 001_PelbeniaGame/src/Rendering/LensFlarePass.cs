using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Lens flares: textured, coloured, additively blended screen-space
/// elements drawn for each flared light.
/// </summary>
/// <remarks>
/// Per light per frame: the light must be in flare range; its flare
/// intensity steps up or down depending on whether the camera-to-light
/// line is blocked; the facing and the plane point come from the light's
/// unit direction in camera space; each element is coloured and sized
/// from the light, its intensity and its distance, and is skipped when
/// it would be empty or black.
/// </remarks>
public partial class LensFlarePass : CanvasLayer
{
    public required SceneLighting Lighting { get; init; }
    public required ResourceManager Resources { get; init; }

    /// <summary>
    /// The current area's room pick geometry, used for blocking.
    /// </summary>
    public RoomPickGeometry RoomPick { get; init; } = RoomPickGeometry.Empty;

    /// <summary>
    /// The bodies checked for lens-flare blocking; only those in the flare
    /// cast are used.
    /// </summary>
    public IReadOnlyList<PickBody> Bodies { get; init; } = [];

    /// <summary>
    /// The area's model parts, for blocking. Only consulted for a light the
    /// room geometry and the bodies do not already block.
    /// </summary>
    public Func<IReadOnlyList<PickPart>>? Models { get; init; }

    /// <summary>Whether the game is paused; flares hold their intensity while it is. Optional.</summary>
    public Func<bool>? Paused { get; init; }

    /// <summary>
    /// The current video effect, whose colour matrix recolours the screen.
    /// Read each frame.
    /// </summary>
    public Func<VideoEffect?>? VideoColour { get; init; }

    private static ShaderMaterial? _material;
    private Rid _item;
    private bool _drawn;
    private string? _lastModel;
    private string? _lastNode;
    private float _lastT;

    public LensFlarePass()
    {
        // Layer -1 sits below canvas layers at the default layer 0. Always processing keeps the
        // clear and redraw running while the scene tree is paused.
        Name = "LensFlares";
        Layer = -1;
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>The shared 1x1 white fallback, made lazily.</summary>
    private static Texture2D MissingTexture
    {
        get
        {
            if (_missingTexture == null)
            {
                // A white texel leaves the vertex colour unchanged, so a missing texture still
                // draws as a plain coloured quad.
                Image image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                image.Fill(Colors.White);
                _missingTexture = ImageTexture.CreateFromImage(image);
            }
            return _missingTexture;
        }
    }

    public override void _Ready()
    {
        _item = RenderingServer.CanvasItemCreate();
        RenderingServer.CanvasItemSetParent(_item, GetCanvas());
        // Every flare element on this item uses the shared additive material.
        RenderingServer.CanvasItemSetMaterial(_item, Material().GetRid());
        RenderingServer.CanvasItemSetDefaultTextureFilter(_item, RenderingServer.CanvasItemTextureFilter.LinearWithMipmaps);

        // The video effect's colour matrix, applied to the whole screen
        // and drawn after the flares.
        _colourItem = RenderingServer.CanvasItemCreate();
        RenderingServer.CanvasItemSetParent(_colourItem, GetCanvas());
        // Draw index 1 puts the recolour after the flare item, so the flares are recoloured too.
        RenderingServer.CanvasItemSetDrawIndex(_colourItem, 1);
        _colourMaterial = new ShaderMaterial
        {
            Shader = _colourShader ??= new Shader { Code = ColourCode },
        };
        RenderingServer.CanvasItemSetMaterial(_colourItem, _colourMaterial.GetRid());
    }

    public override void _ExitTree()
    {
        // The RIDs are freed and reset so a second exit does not free them twice. Clearing the
        // per-pass cache makes a re-entered pass load its textures again.
        if (_item.IsValid) RenderingServer.FreeRid(_item);
        _item = default;
        if (_colourItem.IsValid) RenderingServer.FreeRid(_colourItem);
        _colourItem = default;
        _colourEffect = null;
        _textures.Clear();
    }

    /// <summary>
    /// The shared additive material: textured quads in the vertex colour,
    /// turned to a dimmed grey while the force-sight parameter is set.
    /// </summary>
    private static ShaderMaterial Material()
    {
        // The material is static and shared by every pass, and is built once on first use.
        if (_material != null) return _material;
        ForceSightDrawing.EnsureGlobals();
        return _material = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = $@"shader_type canvas_item;
render_mode blend_add, unshaded;
{ForceSightDrawing.Uniform}
void fragment() {{
    vec3 rgb = COLOR.rgb; // COLOR comes in as texel × vertex colour
    if ({ForceSightDrawing.Param}.x > 0.5)
        rgb = vec3(clamp(dot(rgb, vec3(0.3, 0.59, 0.11)) * 0.65, 0.0, 1.0));
    COLOR = vec4(rgb, 1.0);
}}",
            },
        };
    }

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle _scope = Profiler.Scope("LensFlares");

        // Items added last frame stay on the canvas item until cleared, so the clear must come
        // before any new drawing. The flag skips the call on frames that drew nothing.
        if (_drawn)
        {
            RenderingServer.CanvasItemClear(_item);
            _drawn = false;
        }

        UpdateVideoColour();

        IReadOnlyList<SceneLight> lights = Lighting.FlareLights;
        if (lights.Count == 0) return;
        Viewport? viewport = GetViewport();
        Camera3D? camera = viewport?.GetCamera3D();
        if (camera == null) return;

        // A zero step keeps StepIntensity from moving the intensity while the game is paused.
        float step = (Paused?.Invoke() ?? false) ? 0f : (float)delta;
        Transform3D transform = camera.GlobalTransform;
        Basis inverse = transform.Basis.Inverse();
        System.Numerics.Vector3 cameraPosition = SceneLighting.ToGame(transform.Origin);
        Godot.Projection projection = camera.GetCameraProjection();
        Vector2 screen = viewport!.GetVisibleRect().Size;

        for (int i = 0; i < lights.Count; i++)
        {
            SceneLight light = lights[i];
            float gameDistance = System.Numerics.Vector3.Distance(light.Position, cameraPosition);
            if (!LensFlares.InRange(gameDistance, light.FlareRadius)) continue;

            // Blocked by anything on the line from the camera to the light.
            bool blocked = Blocked(transform.Origin, GameSpace.ToGodot(light.Position));
            // The stepped intensity is written back onto the light, so the fade carries across
            // frames. It is stepped before the facing test, so a light behind the camera still
            // fades in or out.
            float intensity = light.FlareIntensity = LensFlares.StepIntensity(light.FlareIntensity, blocked: blocked, dt: step);
            if (intensity <= 0f) continue;

            // Unit direction from the camera to the light, in camera space.
            Vector3 offset = inverse * (GameSpace.ToGodot(light.Position) - transform.Origin);
            // A light exactly at the camera has no direction to normalise.
            if (offset.LengthSquared() == 0f) continue;
            Vector3 unit = offset.Normalized();
            System.Numerics.Vector3 direction = new(unit.X, unit.Y, unit.Z);
            float facing = LensFlares.Facing(direction);
            // A facing of zero or less leaves nothing to draw for this light.
            if (facing <= 0f) continue;

            System.Numerics.Vector2 plane = LensFlares.PlanePoint(direction);

            IReadOnlyList<MdlFlare> flares = light.Flares;
            for (int j = 0; j < flares.Count; j++)
            {
                MdlFlare flare = flares[j];
                System.Numerics.Vector3 colour = LensFlares.ElementColor(flare.ColorShift, light.Color, intensity, facing, light.FlareRadius, gameDistance);
                float half = LensFlares.HalfSize(flare.Size, light.FlareRadius, gameDistance);
                // Zero-size or black elements add nothing under additive blending, so they are
                // skipped before any texture is loaded.
                if (half <= 0f || LensFlares.RoundsToBlack(colour)) continue;

                Texture2D texture = Texture(flare.Texture);
                System.Numerics.Vector2 centre = LensFlares.ElementCentre(plane, flare.Position);

                // Centre and half are in the same camera-space units that ToScreen takes. Y is
                // flipped when mapped to pixels.
                Vector2 lowerLeft = ToScreen(projection, screen, centre.X - half, centre.Y + half);
                Vector2 upperRight = ToScreen(projection, screen, centre.X + half, centre.Y - half);
                Rect2 rect = new(lowerLeft, upperRight - lowerLeft);
                RenderingServer.CanvasItemAddTextureRect(_item, rect, texture.GetRid(), false, new Color(colour.X, colour.Y, colour.Z, 1f));
                _drawn = true;
            }
        }
    }

    /// <summary>
    /// The video colour recolour material and its full-screen item,
    /// rebuilt only when the effect changes or the viewport resizes.
    /// </summary>
    private void UpdateVideoColour()
    {
        VideoEffect? effect = VideoColour?.Invoke();
        if (effect is not { ColorPass: true }) effect = null;
        Vector2 screen = GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        // An unchanged effect needs no rebuild. The viewport size only matters while there is an
        // effect to draw.
        if (effect == _colourEffect && (effect == null || screen == _colourSize))
            return; // nothing changed

        RenderingServer.CanvasItemClear(_colourItem);
        _colourEffect = effect;
        _colourSize = screen;
        // This return comes after the clear, so no stale rect is left behind. A zero-sized
        // viewport gets nothing drawn but still records its size, so a later resize triggers a
        // rebuild.
        if (effect == null || screen.X <= 0f || screen.Y <= 0f) return;

        // The matrix's upper 3x3, one row per output channel, applied to
        // the screen sampled unfiltered.
        System.Numerics.Matrix4x4 m = effect.ColorMatrix;
        // Each output channel is the dot product of its row with the sampled colour. For example,
        // a row_r of (1, 0, 0) keeps red as it was.
        _colourMaterial!.SetShaderParameter(RowR, new Vector3(m.M11, m.M12, m.M13));
        _colourMaterial.SetShaderParameter(RowG, new Vector3(m.M21, m.M22, m.M23));
        _colourMaterial.SetShaderParameter(RowB, new Vector3(m.M31, m.M32, m.M33));
        RenderingServer.CanvasItemAddRect(_colourItem, new Rect2(Vector2.Zero, screen), Colors.White);
    }

    /// <summary>
    /// The screen position, in pixels, of the camera-space point
    /// (x, y, -2) under the camera's projection.
    /// </summary>
    private static Vector2 ToScreen(Godot.Projection projection, Vector2 screen, float x, float y)
    {
        // The point is placed at depth -2 in camera space. Under a perspective projection, W comes
        // from that depth.
        Vector4 clip = projection * new Vector4(x, y, -2f, 1f);
        float ndcX = clip.X / clip.W;
        float ndcY = clip.Y / clip.W;
        // NDC runs from -1 to 1. Y is flipped because screen pixels grow downward. For example, on
        // a 1920x1080 screen, ndcX 0.5 gives x 1440 and ndcY 0.5 gives y 270.
        return new Vector2((ndcX * 0.5f + 0.5f) * screen.X, (0.5f - ndcY * 0.5f) * screen.Y);
    }

    private bool Blocked(Vector3 from, Vector3 to)
    {
        // The parameter starts at 1, meaning the whole segment, and a hit lowers it to the
        // fraction along the line. Describe multiplies that fraction by distance. For example, a
        // hit at 0.25 on a 40-unit line reads @10.0.
        float parameter = 1f;
        PickRoom? room = null;
        // Room pick works in game space, while the parts below are given Godot-space points.
        if (RoomPick.Intersect(SceneLighting.ToGame(from), SceneLighting.ToGame(to), ref parameter, out room))
        {
            // The last hit is kept only for the Describe readout.
            _lastModel = room?.Name;
            _lastNode = "walkmesh";
            _lastT = parameter;
            return true;
        }
        foreach (PickBody body in Bodies)
        {
            // Bodies outside the flare cast never block a flare.
            if (!body.InFlareCast) continue;
            foreach (PickPart part in body.Parts)
                if (Hits(part, from, to)) return true;
        }
        // Then the area's models.
        IReadOnlyList<PickPart>? models = Models?.Invoke();
        if (models != null)
        {
            for (int i = 0; i < models.Count; i++)
                if (Hits(models[i], from, to)) return true;
        }
        return false;
    }

    private bool Hits(PickPart part, Vector3 from, Vector3 to)
    {
        float parameter = 1f;
        // Each part starts from the full segment. The first part that reports a hit ends the
        // search, so later parts are not tested.
        if (!part.InOtherCasts || !part.Intersect(from, to, ref parameter, coarse: false)) return false;
        _lastModel = part.Model.Name;
        // A hit with no node reports a null node name.
        _lastNode = part.LastHit is { } hit ? part.Model.NodeList[hit.NodeIndex].Name : null;
        _lastT = parameter;
        return true;
    }

    /// <summary>
    /// A debug readout for every flared light: distance, radius,
    /// intensity and what blocks it ("-" for a clear line, "out" when out
    /// of range), with the hit's distance along the line.
    /// </summary>
    public string Describe()
    {
        // Describe runs Blocked again, so it overwrites the last-hit fields but never changes any
        // flare intensity.
        IReadOnlyList<SceneLight> lights = Lighting.FlareLights;
        if (lights.Count == 0) return "none";
        Camera3D? camera = GetViewport()?.GetCamera3D();
        if (camera == null) return "none";

        Vector3 cameraPosition = camera.GlobalTransform.Origin;
        System.Text.StringBuilder builder = new();
        for (int i = 0; i < lights.Count; i++)
        {
            SceneLight light = lights[i];
            float distance = System.Numerics.Vector3.Distance(light.Position, SceneLighting.ToGame(cameraPosition));
            if (!LensFlares.InRange(distance, light.FlareRadius))
            {
                // The separator is placed before every entry except the first.
                builder.Append(i > 0 ? "," : "")
                       .Append(FormattableString.Invariant($"{light.Name} d={distance:0.0} r={light.FlareRadius:0} I={light.FlareIntensity:0.00} hit=out"));
                continue;
            }
            bool blocked = Blocked(cameraPosition, GameSpace.ToGodot(light.Position));
            string hit = blocked ? FormattableString.Invariant($"{_lastModel}/{_lastNode}@{_lastT * distance:0.0}") : "-";
            builder.Append(i > 0 ? "," : "")
                   .Append(FormattableString.Invariant($"{light.Name} d={distance:0.0} r={light.FlareRadius:0} I={light.FlareIntensity:0.00} hit={hit}"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// A flare element's texture, cached per pass; textures that do not
    /// come from the module are also shared between passes. Falls back to
    /// plain white for anything missing.
    /// </summary>
    private Texture2D Texture(string resRef)
    {
        // A failed load is cached as null, so it is not retried every frame and keeps falling back
        // to white.
        if (_textures.TryGetValue(resRef, out Texture2D? cached)) return cached ?? MissingTexture;
        bool fromModule = !UiIcons.FromModule(Resources, resRef);
        // Textures in the shared cache are reused across passes and also copied into this pass's
        // cache.
        if (fromModule && SharedTextures.TryGetValue(resRef, out cached))
            return (_textures[resRef] = cached) ?? MissingTexture;
        Texture2D? texture = null;
        try
        {
            TextureData? data = TextureLoader.Load(Resources, resRef);
            if (data != null)
            {
                Image image = Image.CreateFromData(data.Width, data.Height, false, Image.Format.Rgba8, data.ToRgba8());
                // The image is flipped before the mipmaps are generated, so every level has the
                // same orientation.
                image.FlipY();
                image.GenerateMipmaps();
                texture = ImageTexture.CreateFromImage(image);
            }
            else ConsoleLog.Print("lens flare: texture " + resRef + " not found");
        }
        catch (Exception ex) { ConsoleLog.Print("lens flare: texture " + resRef + ": " + ex.Message); }
        // A null result is shared as well, so other passes do not retry it either.
        if (fromModule) SharedTextures[resRef] = texture;
        return (_textures[resRef] = texture) ?? MissingTexture;
    }

    private static readonly Dictionary<string, Texture2D?> SharedTextures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly StringName RowR = "row_r";
    private static readonly StringName RowG = "row_g";
    private static readonly StringName RowB = "row_b";

    private static Godot.Shader? _colourShader;
    private ShaderMaterial? _colourMaterial;
    private Rid _colourItem;
    private VideoEffect? _colourEffect;
    private Vector2 _colourSize;

    private const string ColourCode = """
        shader_type canvas_item;
        render_mode unshaded, blend_disabled;
        uniform sampler2D screen : hint_screen_texture, filter_nearest;
        uniform vec3 row_r;
        uniform vec3 row_g;
        uniform vec3 row_b;
        void fragment() {
            vec3 g = clamp(texture(screen, SCREEN_UV).rgb, 0.0, 1.0);
            COLOR = vec4(clamp(vec3(dot(row_r, g), dot(row_g, g), dot(row_b, g)), 0.0, 1.0), 1.0);
        }
        """;

    private readonly Dictionary<string, Texture2D?> _textures = new(StringComparer.OrdinalIgnoreCase);
    private static Texture2D? _missingTexture;
}
