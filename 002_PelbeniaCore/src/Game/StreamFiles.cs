using System;

namespace Pelbenia.Core.Game;

/// <summary>Folder sweeps for the music and voice indexes: WAVs and, when asked, MP3s, matched
/// case-insensitively with hidden files included; an MP3 and a WAV under the same key take a
/// single entry.</summary>
internal static partial class StreamFiles
{
    private static System.IO.EnumerationOptions Options(System.IO.SearchOption depth) => new()
    {
        RecurseSubdirectories = depth == System.IO.SearchOption.AllDirectories,
        MatchCasing = System.IO.MatchCasing.CaseInsensitive,
        // Hidden and system files are listed too.
        AttributesToSkip = System.IO.FileAttributes.None,
    };

    public static void AddFolder(Dictionary<string, string> index, string dir,
        System.IO.SearchOption depth, bool mp3, Func<string, string> keyOf, Func<string, bool>? visible = null)
    {
        var options = Options(depth);
        // MP3s are gathered first so a WAV under the same key can claim its MP3 in one pass.
        Dictionary<string, string>? pending = null;
        if (mp3)
        {
            pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in System.IO.Directory.EnumerateFiles(dir, "*.mp3", options))
                if (visible == null || visible(path))
                    pending.TryAdd(keyOf(path), path);
        }
        foreach (var path in System.IO.Directory.EnumerateFiles(dir, "*.wav", options))
            if (visible == null || visible(path))
            {
                var key = keyOf(path);
                // Keys already in the index win, so earlier folders take precedence over later
                // ones.
                if (!index.ContainsKey(key))
                    index[key] = pending != null && pending.Remove(key, out var mp3Path)
                        && !IsMp3Stub(path) ? mp3Path : path;
            }
        // MP3s with no WAV of their own are added last, again without overwriting existing keys.
        if (pending != null)
            foreach (var (key, path) in pending)
                index.TryAdd(key, path);
    }
}
