/*
 * A padded image plane whose rows start Stride bytes apart in Data.
 */
namespace Pelbenia.Core.Formats.Bink;

public readonly record struct BinkPlane(byte[] Data, int Stride, int PaddedHeight, int Width, int Height)
{
    public ReadOnlySpan<byte> Row(int y) => Data.AsSpan(y * Stride, Width);
}
