/*
 * Flag bits that clamp U and V; Clamp sets both bits and Repeat sets neither.
 */
using System;

namespace Pelbenia.Core.Formats.Textures
{
    [Flags]
    public enum TextureWrap
    {
        Repeat = 0,
        ClampU = 1,
        ClampV = 2,
        Clamp = 3
    }
}
