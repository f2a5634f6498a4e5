/*
 * Downloads a recommended mod's zip into a fresh staging folder, streaming it with progress
 * reports, then extracts it, finds the mod's patch folder, checks that folder's tree hash against
 * the pinned value and commits the mod through ModInstaller. Expected failures, including
 * cancellation by the token, come back as an unsuccessful RecommendedModResult rather than an
 * exception. The staging folder is deleted on every path.
 */
using System.Net.Http;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Recommended;

public static partial class RecommendedModDownloader
{
    /// <summary>
    /// Downloads the mod's archive beside the mods folder, checks its patch folder against the
    /// pinned hash, and installs it the way an archive the player picked is installed.
    /// </summary>
    internal static async Task<RecommendedModResult> DownloadAndInstallAsync(
        RecommendedMod mod, GameInstall install, string modsDirectory,
        IProgress<RecommendedModProgress>? progress, CancellationToken ct, HttpClient http)
    {
        // A random name gives each call its own folder under the staging root.
        var work = Path.Combine(ModInstaller.StagingRoot(modsDirectory), Path.GetRandomFileName());
        Directory.CreateDirectory(work);
        try
        {
            var archive = Path.Combine(work, mod.Id + ".zip");
            using (var request = new HttpRequestMessage(HttpMethod.Get, mod.ArchiveUrl))
            {
                request.Headers.UserAgent.ParseAdd(UserAgent);
                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being buffered in memory.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, the mod's approximate size is used as the
                // total.
                var total = response.Content.Headers.ContentLength ?? mod.ApproximateBytes;
                await using var from = await response.Content.ReadAsStreamAsync(ct);
                await using var to = File.Create(archive);
                var buffer = new byte[81920];
                long bytes = 0;
                // Progress is reported after each chunk: a 200,000-byte file reports 81,920, then
                // 163,840, then 200,000 bytes.
                for (int read; (read = await from.ReadAsync(buffer, ct)) > 0;)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytes += read;
                    progress?.Report(new RecommendedModProgress(RecommendedModStage.Downloading, bytes, total));
                }
            }

            // The verifying and installing stages report 0 bytes with no total.
            progress?.Report(new RecommendedModProgress(RecommendedModStage.Verifying, 0, null));
            var unpacked = Path.Combine(work, "unpacked");
            using (var stream = File.OpenRead(archive))
                SafeArchive.ExtractZip(stream, unpacked, Limits);
            // The patch folder sits at the archive's top, or in the one folder a repository's
            // archive puts everything in.
            var data = new[] { unpacked }.Concat(Directory.GetDirectories(unpacked))
                .Select(d => PathUtil.ResolveCaseInsensitive(d, mod.Folder)).FirstOrDefault(Directory.Exists);
            if (data is null)
                return RecommendedModResult.Of(false, () => Strings.T("launcher.recommended.no_folder", mod.Title, mod.Folder), mod.Id);
            // A hash mismatch returns before ModInstaller runs, so nothing reaches the mods
            // folder.
            if (RecommendedMods.TreeHashOf(data) != mod.TreeHash)
                return RecommendedModResult.Of(false, () => Strings.T("launcher.recommended.hash_mismatch", mod.Title), mod.Id);

            progress?.Report(new RecommendedModProgress(RecommendedModStage.Installing, 0, null));
            var note = UseTranslation(mod, install, data);
            var plan = ModInstaller.Read(unpacked, work, archive, ModCatalog.Load(null, modsDirectory, mod.Game), mod.Game, mod.Version);
            ModInstaller.Commit(plan, modsDirectory);
            return RecommendedModResult.Of(true,
                () => Strings.T("launcher.recommended.installed", mod.Title) + (note?.Invoke() is { } line ? "\n" + line : ""),
                plan.Mod.Id, replaced: plan.Replaces is not null);
        }
        catch (ModInstallException e)
        {
            return new RecommendedModResult(false, e.Text, mod.Id) { LogMessage = e.Message };
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return RecommendedModResult.Of(false, () => Strings.T("launcher.recommended.download_failed", mod.Title, e.Message), mod.Id);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return RecommendedModResult.Of(false, () => Strings.T("launcher.recommended.cancelled", mod.Title), mod.Id, cancelled: true);
        }
        finally
        {
            Delete(work);
        }
    }
}
