/*
 * Temporarily replaces the materials of every visible geometry instance in one viewport with flat,
 * unshaded colours, then puts the originals back. Enable walks the scene tree from the root. For
 * each instance it classifies the surface from its ancestors and its first surface's region
 * material, saves the old override and overlay, and assigns a cached ShaderMaterial. Disable
 * restores the saved materials and disposes the cache. The object table and counts gathered by the
 * last Enable survive Disable, so WriteLegend can run after it, until Forget or the next Enable
 * clears them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Godot;
namespace Pelbenia.Game.Rendering;

/// <summary>
/// What an area is made of. Turning the mask on replaces every visible surface with a flat
/// colour. The red channel gives the surface's kind. For doors, placeables and creatures,
/// green and blue give the object's index, so a capture can be read against the legend.
/// </summary>
internal sealed class RegionMask
{
    /// <summary>
    /// The ordinal becomes the red channel as 12 + 20 * kind, so Floor (11) gives 232. A kind
    /// numbered 13 would pass 255. KindCounts is sized from Floor, so Floor must stay last.
    /// </summary>
    public enum Kind { None, Room, RoomUnlit, Sky, Water, Door, Placeable, Creature, Effect, Blended, Other, Floor }

    /// <summary>
    /// Index is 1-based, matching the green and blue channels. Textures maps each texture name seen
    /// on the object to its self-illumination colour.
    /// </summary>
    public sealed record Entry(int Index, Kind Kind, GameObject Object, SortedDictionary<string, Color> Textures);

    /// <summary>
    /// With cut_mode set, fragments whose coverage is below 0.35 are discarded. With split_floor,
    /// faces whose world normal points mostly up (y above 0.7) take floor_colour instead of
    /// region_colour.
    /// </summary>
    private const string ShaderCode = @"shader_type spatial;
render_mode unshaded, fog_disabled, shadows_disabled, cull_back, depth_draw_opaque;
uniform vec3 region_colour;
uniform vec3 floor_colour;
uniform bool split_floor = false;
uniform sampler2D albedo_tex : source_color, repeat_enable;
uniform int cut_mode = 0; // 0 none, 1 the texture's alpha, 2 an additive part's texel brightness
void fragment() {
    if (cut_mode != 0) {
        vec4 t = texture(albedo_tex, UV);
        float c = cut_mode == 1 ? t.a : max(max(t.r, t.g), t.b) * t.a;
        if (c < 0.35) discard;
    }
    vec3 world_normal = normalize((INV_VIEW_MATRIX * vec4(NORMAL, 0.0)).xyz);
    ALBEDO = split_floor && world_normal.y > 0.7 ? floor_colour : region_colour;
}";

    private static Shader _shader;

    /// <summary>
    /// The mask flattens a surface to one unshaded colour. The shader is registered with the
    /// pipeline shaders the first time it is used.
    /// </summary>
    internal static Shader MaskShader => _shader ??= PipelineShaders.Register(new Shader
    {
        Code = ShaderCode
    }, "region-mask");

    public bool On { get; private set; }
    public int Replaced => _saved.Count;
    public IReadOnlyList<Entry> Objects => _objects;

    private readonly List<(GeometryInstance3D Instance, Material Override, Material Overlay)> _saved = new();
    /// <summary>
    /// Instances with the same kind, index, cut texture and mode share one material, so the cache
    /// stays small.
    /// </summary>
    private readonly Dictionary<(int Kind, int Index, Texture2D Cut, int Mode), ShaderMaterial> _materials = new();
    private readonly List<Entry> _objects = new();
    /// <summary>
    /// Maps an owner's Id to its 1-based index, so every part of one object gets the same colour.
    /// </summary>
    private readonly Dictionary<uint, int> _indexOf = new();
    /// <summary>
    /// Ordinal sorting keeps the "# part" lines of the legend in a stable order.
    /// </summary>
    private readonly SortedDictionary<string, int> _parts = new(System.StringComparer.Ordinal);
    public int[] KindCounts { get; } = new int[(int)RegionMask.Kind.Floor + 1];

    public const string ObjectMeta = "region_object";
    public const string SkyRoomMeta = "region_sky";
    public const string TextureMeta = "region_tex";
    public const string WaterMeta = "region_water";
    public const string BackgroundMeta = "region_bg";
    /// <summary>
    /// Index 224 gives green 16 + 16 * (224 % 15) = 240 and blue 16 + 16 * 14 = 240. Index 225
    /// would need a blue of 256.
    /// </summary>
    public const int MaxObjects = 224;

    public void Enable(Viewport viewport, Node3D areaRoot, System.Func<uint, GameObject> lookup, IReadOnlyDictionary<Node, GameObject> owners)
    {
        // Restores any earlier replacement first, so _saved never holds an already masked material
        // as an "original".
        if (On) Disable();
        On = true;
        _parts.Clear();
        _objects.Clear();
        _indexOf.Clear();
        System.Array.Clear(KindCounts);
        // MaterialFor reads _shader directly, so the shader must be created here before the walk.
        var _ = MaskShader;
        // The owner map is only valid during the walk; Classify reads it as a second way to find
        // an owner.
        _owners = owners;
        Visit(viewport.GetTree().Root, viewport, areaRoot, lookup);
        _owners = null;
    }

    private IReadOnlyDictionary<Node, GameObject> _owners;

    /// <summary>
    /// Walks the whole tree from the root and changes the geometry that renders in this viewport.
    /// A SubViewport and everything under it is skipped.
    /// </summary>
    private void Visit(Node node, Viewport viewport, Node3D areaRoot, System.Func<uint, GameObject> lookup)
    {
        if (node is SubViewport)
            return;
        // Only instances drawn by the target viewport are changed; others in the tree keep their
        // materials.
        if (node is GeometryInstance3D geometry
            && geometry.IsVisibleInTree()
            && ReferenceEquals(geometry.GetViewport(), viewport))
            Apply(geometry, areaRoot, lookup);
        foreach (Node child in node.GetChildren())
            Visit(child, viewport, areaRoot, lookup);
    }

    private void Apply(GeometryInstance3D instance, Node3D areaRoot, System.Func<uint, GameObject> lookup)
    {
        var mesh = instance is MeshInstance3D mi ? mi.Mesh : null;
        // Only surface 0's material decides the region, even for meshes with several surfaces.
        var material = mesh != null && mesh.GetSurfaceCount() > 0 ? mesh.SurfaceGetMaterial(0) : null;
        var region = MaterialFactory.RegionOf(material);
        var (kind, owner) = Classify(instance, areaRoot, region, lookup);
        // A blended surface is counted as blended, unless it is sky, water or an effect.
        bool blended = region.HasValue
            && region.Value.Blend != MeshBlendMode.Opaque
            && kind != Kind.Sky && kind != Kind.Water && kind != Kind.Effect;
        // This overrides room, door, placeable and creature kinds, so a see-through door surface
        // counts as Blended but still keeps its object index.
        if (blended) kind = Kind.Blended;
        int index = 0;
        if (owner != null && ObjectKind(owner) is { } ok)
        {
            // When the table is full, TryGetValue has set index to 0, so the object is drawn with
            // index 0 and gets no legend row.
            if (!_indexOf.TryGetValue(owner.Id, out index) && _objects.Count < MaxObjects)
            {
                // Starts at 1 so that 0 can mean "no object".
                index = _objects.Count + 1;
                _indexOf[owner.Id] = index;
                _objects.Add(new Entry(index, ok, owner, new SortedDictionary<string, Color>(System.StringComparer.Ordinal)));
            }
            // A later surface with the same texture name overwrites the stored self-illumination.
            if (index > 0 && region.HasValue)
            {
                RegionMaterial mine = region.Value;
                if (mine.Texture != null && mine.Texture.Length > 0)
                    _objects[index - 1].Textures[mine.Texture] = mine.SelfIllum;
            }
        }
        int cut = 0;
        Texture2D cutTexture = null;
        // Cutting needs both an albedo texture and alpha taken from it; otherwise the surface is
        // drawn solid.
        if (region is { } mr && mr.Albedo != null && mr.AlphaFromTexture)
        {
            // Additive parts are cut by texel brightness times alpha, because their alpha alone
            // does not show where they are visible. Blended parts, or parts with an alpha test
            // above zero, are cut by alpha. Every other case draws solid.
            cut = mr.Blend == MeshBlendMode.Additive ? 2
                : mr.Blend == MeshBlendMode.Blend || mr.AlphaTest is > 0 ? 1
                : 0;
            if (cut != 0) cutTexture = mr.Albedo;
        }
        // Surfaces without an owner are tallied by a key built from kind, texture, lightmap,
        // background and blend.
        if (owner == null)
            _parts[$"{kind} {region?.Texture ?? "-"} lm={(region?.Lightmapped == true ? 1 : 0)} bg={(region?.Background == true ? 1 : 0)} blend={region?.Blend.ToString() ?? "-"}"] =
                _parts.GetValueOrDefault($"{kind} {region?.Texture ?? "-"} lm={(region?.Lightmapped == true ? 1 : 0)} bg={(region?.Background == true ? 1 : 0)} blend={region?.Blend.ToString() ?? "-"}") + 1;
        KindCounts[(int)kind]++;

        // The pair is saved before overwriting, and the overlay is cleared so nothing draws over
        // the mask colour.
        _saved.Add((instance, instance.MaterialOverride, instance.MaterialOverlay));
        instance.MaterialOverride = MaterialFor((int)kind, index, cutTexture, cut);
        instance.MaterialOverlay = null;
    }

    private static Kind? ObjectKind(GameObject obj) => obj switch
    {
        DoorObject => Kind.Door,
        PlaceableObject => Kind.Placeable,
        CreatureObject => Kind.Creature,
        _ => null
    };

    private (Kind Kind, GameObject Owner) Classify(GeometryInstance3D instance, Node3D areaRoot, RegionMaterial? region,
        System.Func<uint, GameObject> lookup)
    {
        bool effect = instance is EmitterNode;
        bool inside = false;
        bool inRooms = false;
        bool skyRoom = false;
        GameObject owner = null;
        // The walk climbs from the instance to areaRoot. The nearest owner wins, and at each level
        // the object meta is checked before the owner map.
        for (Node p = instance; p != null; p = p.GetParent())
        {
            if (p is EmitterNode) effect = true;
            if (owner == null && p.HasMeta(ObjectMeta))
                owner = lookup((uint)p.GetMeta(ObjectMeta).AsInt64());
            if (owner == null && _owners != null && _owners.TryGetValue(p, out GameObject record))
                owner = record;
            if (p.HasMeta(SkyRoomMeta)) skyRoom = true;
            if (p.Name == "Rooms") inRooms = true;
            if (ReferenceEquals(p, areaRoot)) { inside = true; break; }
        }
        // The order sets priority. Effects and anything outside areaRoot come first, then owners,
        // then non-room geometry, then lightmapped rooms, water, sky and unlit rooms.
        if (effect || !inside) return (Kind.Effect, owner);
        if (owner != null) return (ObjectKind(owner) ?? Kind.Other, owner);
        if (!inRooms) return (Kind.Other, null);
        if (region is { Lightmapped: true }) return (Kind.Room, null);
        // The texture test is case-sensitive and matches "water" anywhere in the name.
        if (region is { Water: true } || (region is { Texture: { } t } && t.Contains("water")))
            return (Kind.Water, null);
        if (skyRoom || region is { Background: true })
            return (Kind.Sky, null);
        return (Kind.RoomUnlit, null);
    }

    /// <summary>
    /// The mask colour. Red holds the kind, and green and blue hold the object index.
    /// </summary>
    public static Vector3 Colour(int kind, int index) =>
        new((12 + 20 * kind) / 255f, (16 + 16 * (index % 15)) / 255f, (16 + 16 * (index / 15)) / 255f);

    private ShaderMaterial MaterialFor(int kind, int index, Texture2D cut, int mode)
    {
        if (_materials.TryGetValue((kind, index, cut, mode), out ShaderMaterial m)) return m;
        m = new ShaderMaterial { Shader = _shader };
        m.SetShaderParameter("region_colour", Colour(kind, index));
        // Only room surfaces split off upward-facing faces as Floor, which keeps the same index.
        if (kind == (int)Kind.Room)
        {
            m.SetShaderParameter("split_floor", true);
            m.SetShaderParameter("floor_colour", Colour((int)Kind.Floor, index));
        }
        m.SetShaderParameter("cut_mode", mode);
        if (cut != null)
            m.SetShaderParameter("albedo_tex", cut);
        return _materials[(kind, index, cut, mode)] = m;
    }

    public void Disable()
    {
        foreach ((GeometryInstance3D instance, Material material, Material overlay) in _saved)
        {
            // Instances freed while the mask was on are skipped.
            if (!GodotObject.IsInstanceValid(instance)) continue;
            instance.MaterialOverride = material;
            instance.MaterialOverlay = overlay;
            InstanceUniforms.MaterialsChanged(instance);
        }
        _saved.Clear();
        // The materials are disposed here, and the next Enable builds new ones into the emptied
        // cache.
        foreach (ShaderMaterial m in _materials.Values) m.Dispose();
        _materials.Clear();
        On = false;
    }

    /// <summary>
    /// Writes the kind counts and the surface parts that have no owner. It then writes one row
    /// per object, with its textures and their self-illumination.
    /// </summary>
    public void WriteLegend(string path, string header)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("# ").AppendLine(header);
        sb.Append("# kinds");
        // Writes one name=count pair for every kind, including kinds with zero.
        for (int k = 0; k < KindCounts.Length; k++) sb.Append(inv, $" {(Kind)k}={KindCounts[k]}");
        sb.AppendLine();
        foreach ((string texture, int count) in _parts)
            sb.Append("# part ").Append(texture).Append(" x").AppendLine(count.ToString(inv));
        sb.AppendLine("index\tkind\ttag\ttemplate\tname\ttextures");
        foreach (Entry e in _objects)
        {
            var list = new List<string>();
            foreach ((string texture, Color c) in e.Textures)
                list.Add(string.Format(inv, "{0}={1:0.###},{2:0.###},{3:0.###}", texture, c.R, c.G, c.B));
            // Clean keeps each row on one line with exactly six tab-separated fields.
            sb.Append(inv, $"{e.Index}\t{e.Kind}\t{Clean(e.Object.Tag)}\t{Clean(e.Object.TemplateResRef)}\t{Clean(e.Object.Name)}\t{string.Join(';', list)}");
            sb.AppendLine();
        }
        string full = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(full);
        // A bare file name has no directory part, so nothing is created for it.
        if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
        File.WriteAllText(full, sb.ToString());
    }

    /// <summary>
    /// Unlike Disable, this also drops the object table, so a later WriteLegend lists no objects.
    /// </summary>
    public void Forget()
    {
        Disable();
        _objects.Clear();
        _indexOf.Clear();
    }

    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
}

/// <summary>
/// Apply and Classify read this to decide kind, blending, cutting and legend text. Texture is the
/// name used in the legend, and Albedo is the image used for cutting.
/// </summary>
internal readonly record struct RegionMaterial(
    bool Room, bool Lightmapped, MeshBlendMode Blend, float? AlphaTest, bool AlphaFromTexture,
    bool Water, bool Background, string Texture, Texture2D Albedo, Color SelfIllum);
