/*
 * An integer rectangle kept as left, top and size, with its right and bottom edges derived from
 * them.
 */
namespace Pelbenia.Core.Formats.Gui;

public readonly record struct GuiRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}
