/*
 * Button sets for a message box: none, OK, or OK and Cancel.
 */
namespace Pelbenia.Core.Game
{
    public enum MessageBoxButtons
    {
        None,
        OkOnly,
        OkCancel
    }
}
