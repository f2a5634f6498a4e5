/*
 * Node type bits held in a ushort; they can be combined, and no member uses the 1024 bit.
 */
using System;

namespace Pelbenia.Core.Formats.Mdl
{
    [Flags]
    public enum MdlNodeFlags : ushort
    {
        Header = 1,
        Light = 2,
        Emitter = 4,
        Camera = 8,
        Reference = 16,
        Mesh = 32,
        Skin = 64,
        Anim = 128,
        Dangly = 256,
        Aabb = 512,
        Saber = 2048
    }
}
