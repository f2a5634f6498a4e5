/*
 * Single-bit uint masks for emitter options, thirteen distinct bits from 1 to 4096. Any set of
 * them combines with bitwise or, and each one is tested with bitwise and.
 */
using System;

namespace Pelbenia.Core.Formats.Mdl
{
    public static class EmitterFlags
    {
        public const uint P2P = 1;

        public const uint P2PSelect = 2;

        public const uint AffectedByWind = 4;

        public const uint Tinted = 8;

        public const uint Bounce = 16;

        public const uint Random = 32;

        public const uint Inherit = 64;

        public const uint InheritVelocity = 128;

        public const uint InheritLocal = 256;

        public const uint Splat = 512;

        public const uint InheritPart = 1024;

        public const uint DepthTexture = 2048;

        public const uint RandomEveryStep = 4096;
    }
}
