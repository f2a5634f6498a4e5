/*
 * Checks the lighting pieces behind scene rendering: how a mesh part is blended, which faces of a
 * cutout texture cast shadows, the haze an area's weather gives, and the light field built from
 * lightmapped rooms. The field tests build one lit floor in memory: its model, a one-texel
 * lightmap and a matching walkmesh. They hand the floor to LightFieldInputs.Gather, run
 * LightFieldBuild on the result, then sample the probe volume and the room level.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;
using Xunit;

namespace Pelbenia.Core.Tests.Lighting;

public class MeshShadingTests {
    [Fact]
    public void ALightmappedPartIsBlendedBeforeItsRecordIsRead() {
        // The part's record says additive, but a lightmapped part is blended with alpha from its
        // texture, alpha test 0 and no depth write.
        var state = MeshShading.Classify("additive", lightmapped: true, envMapped: false, textureAlphaIsTransparency: false, partAlpha: 1f);

        Assert.Equal(new MeshRenderState(MeshBlendMode.Blend, 0, DepthWrite: false, AlphaFromTexture: true), state);
    }

    [Fact]
    public void PunchThroughStaysOpaqueAndEnvironmentMapsIgnoreTheTextureAlpha() {
        // Punchthrough stays opaque with the punch-through alpha test and depth write, even at
        // part alpha 0.5.
        Assert.Equal(new MeshRenderState(MeshBlendMode.Opaque, MeshShading.PunchthroughAlphaTest, true, true),
            MeshShading.Classify("punchthrough", false, false, false, 0.5f));
        // An environment-mapped additive part blends additively without texture alpha. With no
        // record and alpha-is-transparency set, an env-mapped part is still opaque.
        Assert.Equal(new MeshRenderState(MeshBlendMode.Additive, null, false, false),
            MeshShading.Classify("additive", false, true, false, 1f));
        Assert.Equal(MeshBlendMode.Opaque, MeshShading.Classify(null, false, true, true, 1f).Blend);
    }
}

public class ShadowCastingTests {
    [Fact]
    public void ACutoutCasterKeepsOnlyTheFacesOverOpaqueTexels() {
        // 8×8, the left four columns opaque and the right four clear.
        var rgba = new byte[8 * 8 * 4];
        // i % 8 is the column, so columns 0 to 3 get alpha 255 and columns 4 to 7 get alpha 0.
        for (int i = 0; i < 64; i++) rgba[i * 4 + 3] = (byte)(i % 8 < 4 ? 255 : 0);
        var texture = new TextureData(8, 8, TextureFormat.Rgba8, [[rgba]]);
        // The first face's U runs from 0.05 to 0.4, all in the opaque half. The second's runs from
        // 0.55 to 0.85, all in the clear half.
        Vector2[] uv = [new(0.05f, 0), new(0.4f, 0), new(0.05f, 1), new(0.55f, 0), new(0.85f, 0), new(0.55f, 1)];
        MdlFace[] faces = [Face(0, 1, 2), Face(3, 4, 5)];

        var kept = ShadowCasting.CutoutCasterFaces(texture, uv, faces);

        Assert.Same(faces[0], Assert.Single(kept));
        // With no UVs, the same input array comes back.
        Assert.Same(faces, ShadowCasting.CutoutCasterFaces(texture, null, faces));
    }

    /// <summary>
    /// Material 1 is the value the floor's walkability test accepts.
    /// </summary>
    internal static MdlFace Face(int a, int b, int c) =>
        new() { V0 = a, V1 = b, V2 = c, Normal = Vector3.UnitZ, PlaneDistance = 0, Material = 1 };
}

public class WeatherHazeTests {
    static AreaInfo Area(bool fogOn) {
        // Colours are packed as DWords. Only the ambient colour, the sun-fog colour and the fog
        // switch are set.
        var root = new GffStruct()
            .Set("DynAmbientColor", GffFieldType.DWord, 0x000000FFu)  // red
            .Set("SunFogColor", GffFieldType.DWord, 0x00FF0000u)      // blue
            .Set("SunFogOn", GffFieldType.Byte, (byte)(fogOn ? 1 : 0));
        return AreaInfo.Read(new GffFile("ARE", root));
    }

    [Fact]
    public void TheFogColourJoinsTheHueOnlyWhenTheFogIsOn() {
        var off = WeatherHaze.For(false, Area(false), 2f);
        var on = WeatherHaze.For(false, Area(true), 2f);

        // With the fog off, green and blue stay equal. With it on, the blue fog raises blue above
        // green, and strength 2 gives cover 0.75.
        Assert.Equal(off.Colour.Y, off.Colour.Z, 5);
        Assert.True(on.Colour.Z > on.Colour.Y);
        Assert.Equal(0.75f, on.Cover, 5);
    }

    [Fact]
    public void NoStrengthGivesNoHaze() {
        // A negative strength gives no cover and no density.
        var haze = WeatherHaze.For(true, Area(true), -1f);

        Assert.Equal(0f, haze.Cover);
        Assert.Equal(0f, haze.Density);
    }
}

public class LightFieldBuildTests {
    static readonly Vector3 Ambient = new(0.1f);
    /// <summary>
    /// The lightmap texel's colour 200, 100, 50, scaled to the range 0 to 1.
    /// </summary>
    static readonly Vector3 Lit = new Vector3(200, 100, 50) / 255f;

    // A 4×4 floor at height 0 whose one-texel lightmap holds Lit; its walkmesh is the same floor.
    static LightFieldInputs Floor(bool facingUp) {
        Vector3[] at = [new(0, 0, 0), new(4, 0, 0), new(4, 4, 0), new(0, 4, 0)];
        // The reversed winding turns the floor's faces downward.
        MdlFace[] faces = facingUp
            ? [ShadowCastingTests.Face(0, 1, 2), ShadowCastingTests.Face(0, 2, 3)]
            : [ShadowCastingTests.Face(0, 2, 1), ShadowCastingTests.Face(0, 3, 2)];
        // All four UVs sit at 0.5, the middle of the one texel, so every lightmap lookup gets Lit.
        var mesh = new MdlMesh {
            Texture0 = "floor", Texture1 = "lm", Diffuse = Vector3.One, Ambient = Vector3.One, TransparencyHint = 0,
            Render = true, Shadow = false, Lightmapped = true, BackgroundGeometry = false, Beaming = false,
            RotateTexture = false, AnimateUv = false, UvDirection = Vector2.Zero, UvJitter = 0, UvJitterSpeed = 0,
            Positions = at, Uv1 = [new(0.5f), new(0.5f), new(0.5f), new(0.5f)], Faces = faces,
        };
        var model = new MdlModel {
            Name = "room", SupermodelName = "", Classification = default, IsTsl = false, BoundsMin = Vector3.Zero,
            BoundsMax = new(4, 4, 0), Radius = 3, AnimationScale = 1, Animations = [],
            Root = new MdlNode { Name = "room", NodeNumber = 0, NameIndex = 0, Flags = MdlNodeFlags.Header | MdlNodeFlags.Mesh, Mesh = mesh },
        };
        // Only the name lm resolves to this lightmap, and any other texture name gives null.
        var lightmap = new TextureData(1, 1, TextureFormat.Rgba8, [[new byte[] { 200, 100, 50, 255 }]]);
        // The walkmesh uses the same four corners and two triangles, with material 1 so the floor
        // counts as walkable.
        var walk = new BwmFile {
            Type = BwmType.Area, Position = Vector3.Zero, RelativeUsePositions = [], AbsoluteUsePositions = [], Vertices = at,
            Faces = [new BwmFace(0, 1, 2, 1, Vector3.UnitZ, 0), new BwmFace(0, 2, 3, 1, Vector3.UnitZ, 0)],
            Adjacency = [], AabbNodes = [], Edges = [], Perimeters = [],
        };
        // Gather takes the model at the origin, the texture lookup, the walkmesh, the walkability
        // test on material, RoomSight.All and the ambient.
        return LightFieldInputs.Gather([(model, Vector3.Zero)], name => name == "lm" ? lightmap : null,
            [walk], material => material == 1, RoomSight.All, Ambient);
    }

    [Fact]
    public void ALitFloorLightsTheProbesAboveIt() {
        var result = LightFieldBuild.Run(Floor(facingUp: true));

        // A probe just above the floor, sampled looking down, sees the floor's light.
        var below = result.Volume.Sample(new Vector3(2.5f, 2.5f, 0.25f), -Vector3.UnitZ);
        Assert.Equal(Lit.X, below.X, 2);
        Assert.Equal(Lit.Z, below.Z, 2);
        // The build takes 2 samples from this floor, and some probes get data.
        Assert.Equal(2, result.Field.Stats.Samples);
        Assert.True(result.Field.Stats.ProbesWithData > 0);
        // The level of the room around a point: its texture's tone times the light's luminance.
        Assert.Equal(0.5f * CreatureLighting.Y(Lit), result.Levels!.Level(new Vector3(2, 2, 0.5f), _ => 0.5f, 3f)!.Value, 3);
        // With no tone for the texture, there is no level.
        Assert.Null(result.Levels.Level(new Vector3(2, 2, 0.5f), _ => null, 3f));
    }

    [Fact]
    public void ASurfaceFacingAwayLeavesTheProbesAtTheAmbient() {
        var result = LightFieldBuild.Run(Floor(facingUp: false));

        // A floor facing away gives no probe any data, so every probe takes the ambient and the
        // mean there is 0.1.
        Assert.Equal(0, result.Field.Stats.ProbesWithData);
        Assert.Equal(result.Field.Stats.Probes, result.Field.Stats.AmbientProbes);
        Assert.Equal(Ambient.Y, result.Volume.SampleMean(new Vector3(2.5f, 2.5f, 1f)).Y, 2);
    }
}
