/*
 * Value sets with no logic that name lighting and shading choices: baked verdicts, shading modes,
 * emissive rules, force sight looks, programs and techniques, mesh blend modes, object field kinds
 * and room lamp settings.
 */
namespace Pelbenia.Core.Lighting;

public enum BakedVerdict {
    Unclear,
    Baked,
    NotBaked,
}

public enum CreatureShadingMode {
    Original,
    Pelbenia,
}

public enum EmissiveRule {
    ToneLevel,
    DecalAdditiveAnimated,
    Keyed,
    DedicatedPart,
    AllMeshesFull,
}

public enum ForceSightLook {
    Plain,
    Aura,
    Ghost,
    Tinted,
}

public enum ForceSightProgram {
    Aura,
    AuraEnv,
    Grey,
    GreyLightmapped,
    GreyEnv,
    GreyLightmapEnv,
    Tinted,
}

public enum ForceSightTechnique {
    Plain,
    Lightmapped,
    EnvMapped,
    LightmapEnv,
    Bump,
    LightmappedBump,
    Dirt,
    DirtLightmapEnv,
}

public enum MeshBlendMode {
    Opaque,
    Blend,
    Additive,
}

public enum ObjectFieldClass {
    Original,
    Plain,
    ToneLevel,
}

public enum ObjectFieldKind {
    None,
    Door,
    Placeable,
    RoomPart,
}

/// <summary>
/// Same names and values as CreatureShadingMode, but a separate type, so converting between the two
/// needs an explicit cast.
/// </summary>
public enum ObjectShadingMode {
    Original,
    Pelbenia,
}

public enum ObjectShadingScope {
    None,
    Creature,
    Preview,
}

/// <summary>
/// Numbering starts at 1, so default(RoomLampEvaluation), as in an unset field, is 0 and matches no
/// named member.
/// </summary>
public enum RoomLampEvaluation {
    Vertex = 1,
    Fragment = 2,
    KeepHue = 3,
}

public enum RoomLampMode {
    Off,
    Pulse,
    Lamps,
    All,
}

public enum RoomLampUse {
    None,
    Full,
    HueOnly,
}
