namespace Pelbenia.Game.Rendering;

/// <summary>What an ambient occlusion mask tags: the object mask's classes (each mesh's class code is the
/// value plus one, in AmbientOcclusionPass.ClassNames order), and the light mask's emissive surfaces.</summary>
public enum AmbientOcclusionObject
{
    Creature,
    Door,
    Placeable,
    Emissive,
}
