namespace Pelbenia.Core.Hud.Widgets;

/// <summary>
/// Indexes the audio stream files of a folder by key, case-insensitively.
/// </summary>
internal static partial class StreamFiles
{
    /// <summary>
    /// AttributesToSkip None also enumerates hidden and system files, which the default skips.
    /// Case-insensitive matching lets *.wav find .WAV on case-sensitive file systems.
    /// </summary>
    private static EnumerationOptions Options(SearchOption depth) => new()
    {
        RecurseSubdirectories = depth == SearchOption.AllDirectories,
        MatchCasing = MatchCasing.CaseInsensitive,
        AttributesToSkip = FileAttributes.None,
    };

    /// <summary>
    /// Adds one folder's streams to the index, keys already there kept. A <c>.wav</c> with an
    /// <c>.mp3</c> of the same key takes the mp3 unless the wav is an mp3 stub; the remaining
    /// mp3s are added after.
    /// </summary>
    public static void AddFolder(Dictionary<string, string> index, string dir, SearchOption depth,
        bool mp3, Func<string, string> keyOf, Func<string, bool>? visible = null)
    {
        EnumerationOptions options = Options(depth);
        Dictionary<string, string>? mp3s = null;
        if (mp3)
        {
            mp3s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.EnumerateFiles(dir, "*.mp3", options))
            {
                if (visible == null || visible(path))
                {
                    // TryAdd keeps the first mp3 enumerated for a key.
                    mp3s.TryAdd(keyOf(path), path);
                }
            }
        }

        foreach (string path in Directory.EnumerateFiles(dir, "*.wav", options))
        {
            if (visible != null && !visible(path))
            {
                continue;
            }

            string key = keyOf(path);
            // A key already indexed keeps its earlier path; its mp3, if any, stays in mp3s and is
            // refused by TryAdd at the end.
            if (index.ContainsKey(key))
            {
                continue;
            }

            // The stub check runs only when an mp3 matched. The mp3 is removed even when a stub
            // wav is kept, so it is not added again at the end.
            index[key] = mp3s is not null && mp3s.Remove(key, out string? preferred) && !IsMp3Stub(path)
                ? preferred
                : path;
        }

        if (mp3s is not null)
        {
            foreach ((string key, string path) in mp3s)
            {
                // Adds mp3s without a wav of the same key, unless the key is already indexed.
                index.TryAdd(key, path);
            }
        }
    }
}
