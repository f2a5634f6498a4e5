/*
 * Blend modes for GUI drawing: normal, additive or punchthrough.
 */
namespace Pelbenia.Core.Formats.Gui
{
    public enum GuiBlend
    {
        Normal,
        Additive,
        Punchthrough
    }
}
