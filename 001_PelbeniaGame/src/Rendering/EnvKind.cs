namespace Pelbenia.Game.Rendering;

/// <summary>A material's environment map; the value is what the env_kind uniform carries.</summary>
public enum EnvKind
{
    None,
    Cube,
    Sphere,
}
