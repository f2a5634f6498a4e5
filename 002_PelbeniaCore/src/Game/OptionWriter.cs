/*
 * Option writer kinds, numbered from Never 0 to TslOnly 7.
 */
namespace Pelbenia.Core.Game
{
    public enum OptionWriter
    {
        Never,
        Save,
        SaveAndImmediate,
        Immediate,
        Startup,
        Pelbenia,
        SaveTsl,
        TslOnly
    }
}
