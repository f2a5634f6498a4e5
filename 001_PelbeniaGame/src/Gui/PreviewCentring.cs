namespace Pelbenia.Game.Gui;

/// <summary>How an upgrade preview model is centred in its view.</summary>
public enum PreviewCentring
{
    /// <summary>The model stays where its hook puts it.</summary>
    None,
    /// <summary>Centred across the view only.</summary>
    Horizontal,
    /// <summary>Centred across and up the view, and fitted to it.</summary>
    Full,
}
