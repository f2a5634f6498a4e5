/*
 * Control type codes; Invalid is -1, and the values 0, 1 and 3 have no name.
 */
namespace Pelbenia.Core.Formats.Gui
{
    public enum GuiControlType
    {
        Invalid = -1,
        Panel = 2,
        Label = 4,
        ProtoItem = 5,
        Button = 6,
        CheckBox = 7,
        Slider = 8,
        ScrollBar = 9,
        ProgressBar = 10,
        ListBox = 11
    }
}
