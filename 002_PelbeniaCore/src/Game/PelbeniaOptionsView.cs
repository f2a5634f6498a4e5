/*
 * Which options view is shown: the Pelbenia view or the original one.
 */
namespace Pelbenia.Core.Game;

public enum PelbeniaOptionsView
{
    Pelbenia,
    Original
}
