/*
 * Value sets for scene drawing: grass blade rules, haze kinds and owners, haze rule flags, and
 * byte-sized pipeline class, draw and shadow choices.
 */
using System;

namespace Pelbenia.Core.Scene;

public enum GrassBladeRule {
    Lightmap,
    Lit,
    Emissive,
    EmissiveLightmap,
}

public enum HazeKind {
    None,
    Standing,
    Sheet,
}

public enum HazeOwner {
    Room,
    WorldObject,
    Transient,
}

/// <summary>
/// Each rule is its own bit from 1 to 64, so rules combine with |; Texture | Size is 5, all seven
/// together are 127.
/// </summary>
[Flags]
public enum HazeRules {
    None = 0,
    Texture = 1,
    Blend = 2,
    Size = 4,
    Area = 8,
    Speed = 16,
    Life = 32,
    Owner = 64,
}

public enum PipelineClass : byte {
    Dynamic,
    Static,
    Text,
}

public enum PipelineDraw : byte {
    Surface,
    NextPass,
    Overlay,
}

public enum PipelineShadow : byte {
    None,
    Casts,
    Only,
}
