/*
 * Supplies the pieces for downloading and installing a recommended mod. The public entry point
 * forwards to an overload that takes the process-wide HttpClient. UserAgent builds the request
 * identity, UseTranslation copies a language's translation files into the game data folder, and
 * Delete removes a folder while swallowing IO and access errors.
 */
using System.Net.Http;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.Recommended;

/// <summary>Download a recommended mod and install it as if it were a patch file.</summary>
public static partial class RecommendedModDownloader
{
    /// <summary>
    /// "Pelbenia/" followed by the running version, reduced to token characters
    /// (letters, digits, '.', '-', '_', '+'); "0" when nothing is left.
    /// </summary>
    public static string UserAgent
    {
        get
        {
            // Filtering keeps the header a valid product token, so "1.2 beta" becomes "1.2beta".
            var version = new string(Updates.PelbeniaVersion.Current
                .Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+')
                .ToArray());
            return "Pelbenia/" + (version.Length > 0 ? version : "0");
        }
    }

    /// <summary>
    /// Returns a deferred note factory, or null when the install has no dialog language or it is 0;
    /// a language with no usable translation folder yields the "no translation" note instead.
    /// </summary>
    internal static Func<string?>? UseTranslation(RecommendedMod mod, GameInstall install,
                                                  string data)
    {
        var language = install.DialogLanguage;
        if (language is { } code
         && mod.Translations.TryGetValue(code, out var folder)
         && PathUtil.ResolveCaseInsensitive(data, folder) is { } directory
         && Directory.Exists(directory))
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("info.rtf", StringComparison.OrdinalIgnoreCase)) continue;
                // A file whose name already exists under data, ignoring case, is overwritten in
                // place, so no copy differing only in case appears; otherwise it is added under
                // data.
                File.Copy(file, PathUtil.ResolveCaseInsensitive(data, name)
                                ?? Path.Combine(data, name), overwrite: true);
            }
            // A folder named "translation_French" shows "French" in the note.
            var title = folder.Replace("translation_", "");
            return () => Localization.Strings.T("launcher.recommended.note_translation", title);
        }

        return language is null or 0
            ? null
            : () => Localization.Strings.T("launcher.recommended.note_no_translation", language);
    }

    public static Task<RecommendedModResult> DownloadAndInstallAsync(
        RecommendedMod mod, GameInstall install, string modsDirectory,
        IProgress<RecommendedModProgress>? progress, CancellationToken ct)
        => DownloadAndInstallAsync(mod, install, modsDirectory, progress, ct, SharedHttp.Value);

    private static readonly ExtractLimits Limits =
        new(100_000, 4_294_967_296L, 8_589_934_592L, 0L, null);

    /// <summary>One client per process.</summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(() => new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(30)
    });

    private static void Delete(string folder)
    {
        // Only IO and access failures are swallowed, so cleanup cannot throw those two exception
        // types.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
