/*
 * Bits telling whether an entry has text, a sound and a sound length.
 */
using System;

namespace Pelbenia.Core.Formats.Tlk
{
    [Flags]
    public enum TlkEntryFlags : uint
    {
        None,
        TextPresent = 1,
        SoundPresent = 2,
        SoundLengthPresent = 4
    }
}
