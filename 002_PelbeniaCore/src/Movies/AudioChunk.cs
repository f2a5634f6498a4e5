namespace Pelbenia.Core.Movies;

/// <summary>
/// An interval of decoded audio: interleaved stereo f32 LEFT-RIGHT pairs at
/// <see cref="IVideoDecoder.AudioSampleRate"/>.
/// </summary>
public sealed record AudioChunk(double Time, float[] Samples) : MovieSample(Time)
{
    /// <summary>
    /// Each frame is one left-right pair, so an odd trailing sample is dropped.
    /// </summary>
    public int FrameCount => Samples.Length / 2;
}
