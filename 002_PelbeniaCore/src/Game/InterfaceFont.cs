/*
 * Interface font choice; Default is 0 and the other font is 1.
 */
namespace Pelbenia.Core.Game
{
    public enum InterfaceFont
    {
        Default,
        OpenDyslexic
    }
}
