/*
 * Input context flags, one bit each so they can combine; None is zero.
 */
using System;

namespace Pelbenia.Core.Game
{
    [Flags]
    public enum InputContexts
    {
        None = 0,
        PC = 1,
        MiniGame = 2,
        PCGUI = 4,
        Dialog = 8,
        FreeLook = 16,
        Movie = 32
    }
}
