using Pelbenia.Core.Formats.Audio;

namespace Pelbenia.Core.Game;

internal static partial class StreamFiles
{
    /// <summary>Whether a <c>.wav</c> holds MPEG audio itself, behind a WAVE header or none, rather than PCM.</summary>
    private static bool IsMp3Stub(string path)
    {
        try { return SoundFile.Read(System.IO.File.ReadAllBytes(path)).Encoding == SoundEncoding.Mp3; }
        catch (Exception e) when (e is System.IO.InvalidDataException or System.IO.IOException or UnauthorizedAccessException) { return false; }
    }
}
