/*
 * Names emitter controller codes as uint constants. Most sit four apart: AlphaEnd 80 through
 * BlurLength 180 run without a break, and the lightning codes continue from 184 to 200. AlphaMid
 * 216 through RandomBirthRate 240 form a second run. The color codes and Detonate stand alone, and
 * the lightning group is declared after them even though its values are lower.
 */
namespace Pelbenia.Core.Formats.Mdl
{
    public static class EmitterControllers
    {
        public const uint AlphaEnd = 80;

        public const uint AlphaStart = 84;

        public const uint BirthRate = 88;

        public const uint Bounce = 92;

        public const uint CombineTime = 96;

        public const uint Drag = 100;

        public const uint Fps = 104;

        public const uint FrameEnd = 108;

        public const uint FrameStart = 112;

        public const uint Gravity = 116;

        public const uint LifeExpectancy = 120;

        public const uint Mass = 124;

        public const uint P2PBezier2 = 128;

        public const uint P2PBezier3 = 132;

        public const uint ParticleRotation = 136;

        public const uint RandomVelocity = 140;

        public const uint SizeStart = 144;

        public const uint SizeEnd = 148;

        public const uint SizeStartY = 152;

        public const uint SizeEndY = 156;

        public const uint Spread = 160;

        public const uint Threshold = 164;

        public const uint Velocity = 168;

        public const uint XSize = 172;

        public const uint YSize = 176;

        public const uint BlurLength = 180;

        public const uint AlphaMid = 216;

        public const uint PercentStart = 220;

        public const uint PercentMid = 224;

        public const uint PercentEnd = 228;

        public const uint SizeMid = 232;

        public const uint SizeMidY = 236;

        public const uint RandomBirthRate = 240;

        public const uint ColorMid = 284;

        public const uint ColorEnd = 380;

        /// <summary>
        /// ColorStart has the highest of the three color codes, above both ColorEnd and ColorMid.
        /// </summary>
        public const uint ColorStart = 392;

        public const uint Detonate = 502;

        public const uint LightningDelay = 184;

        public const uint LightningRadius = 188;

        public const uint LightningScale = 192;

        public const uint LightningSubDiv = 196;

        public const uint LightningZigZag = 200;

        /// <summary>
        /// Shares its value with <see cref="TargetSize"/>.
        /// </summary>
        public const uint LightningEndJitter = 252;

        /// <summary>
        /// Because the values are equal, a switch over these codes can hold only one of the two as
        /// a case label, and a lookup by value cannot tell them apart.
        /// </summary>
        public const uint TargetSize = 252;
    }
}
