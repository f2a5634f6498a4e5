namespace Pelbenia.Game.Rendering;

/// <summary>How a canopy glass part is drawn (CanopyGlass.Look).</summary>
public enum GlassLook
{
    /// <summary>The part's own texture.</summary>
    Texture,
    /// <summary>Not drawn.</summary>
    Hidden,
    /// <summary>The procedural glass shading.</summary>
    Procedural,
}
