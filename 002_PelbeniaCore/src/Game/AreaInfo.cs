using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Core.Game;

/// <summary>
/// The area file's fields the loader and the scene read: the sun's colours and fog, the dynamic
/// ambient, the camera style row, the default environment map and the wind.
/// </summary>
public sealed class AreaInfo
{
    /// <summary>The level unlit surfaces read at, from DynAmbientColor.</summary>
    public required Vector3 DynamicAmbientColor { get; init; }

    /// <summary>The sun's ambient and diffuse colours, from SunAmbientColor and SunDiffuseColor.</summary>
    public required (Vector3 Ambient, Vector3 Diffuse) SunLight { get; init; }

    /// <summary>The sun's distance fog: SunFogOn, SunFogNear, SunFogFar and SunFogColor.</summary>
    public required AreaFog Fog { get; init; }

    /// <summary>The area's camerastyle row.</summary>
    public required int CameraStyle { get; init; }

    /// <summary>The area's environment map, or null when it names none.</summary>
    public string? DefaultEnvMap { get; init; }

    /// <summary>The wind strength, 0 for none.</summary>
    public required int WindPower { get; init; }

    /// <summary>Reads the fields from a parsed area file.</summary>
    public static AreaInfo Read(GffFile are)
    {
        var root = are.Root;
        var envMap = root.GetString("DefaultEnvMap", "").Trim();
        // A fog whose fields are missing keeps the off fog's distances.
        return new AreaInfo
        {
            DynamicAmbientColor = Color(root, "DynAmbientColor"),
            SunLight = (Color(root, "SunAmbientColor"), Color(root, "SunDiffuseColor")),
            Fog = new AreaFog(root.GetBool("SunFogOn"),
                root.GetFloat("SunFogNear", AreaFog.None.Start),
                root.GetFloat("SunFogFar", AreaFog.None.End),
                Color(root, "SunFogColor")),
            CameraStyle = root.GetInt("CameraStyle"),
            DefaultEnvMap = envMap.Length > 0 ? envMap : null,
            WindPower = root.GetInt("WindPower"),
        };
    }

    /// <summary>
    /// A colour field: a packed 0x00BBGGRR value, 0..1 per channel; black when it is missing.
    /// </summary>
    public static Vector3 Color(GffStruct are, string label)
    {
        var packed = (uint)are.GetInteger(label);
        return new Vector3(
            (packed & 0xFF) / 255f,
            ((packed >> 8) & 0xFF) / 255f,
            ((packed >> 16) & 0xFF) / 255f);
    }
}
