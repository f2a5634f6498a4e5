namespace Pelbenia.Game.Rendering;

/// <summary>Whether the screen-space ambient occlusion runs (view.ao off|full, the SSAO option).</summary>
public enum AmbientOcclusionMode
{
    Off,
    Full,
}
