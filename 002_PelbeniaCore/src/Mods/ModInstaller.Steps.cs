using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

// The steps the mods window takes: read an archive into a plan, file the plan
// into the mods folder, and rename or remove what is there.
public static partial class ModInstaller
{
    /// <summary>
    /// Unpacks an archive beside the mods folder and reads what it holds. Nothing
    /// in the mods folder changes until the plan is committed.
    /// </summary>
    public static ModInstallPlan Prepare(string archive, ModCatalog catalog, string modsFolder,
        GameKind game, Action<double>? progress = null)
    {
        if (!archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new ModInstallException(() => UnsupportedFormat, whole: true);
        var root = StagingRoot(modsFolder);
        Clear(root);
        var staging = Path.Combine(root, Path.GetRandomFileName());
        var unpacked = Path.Combine(staging, "unpacked");
        Directory.CreateDirectory(unpacked);
        try
        {
            progress?.Invoke(0);
            try
            {
                using var stream = File.OpenRead(archive);
                SafeArchive.ExtractZip(stream, unpacked, Limits);
            }
            // A disk that is short of space, or an archive that cannot be opened, is told like a bad
            // archive, so the mods window hears of it rather than stalling.
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                throw new ModInstallException(() => Strings.T("launcher.mod_install.unreadable", e.Message));
            }
            // Programs are never kept: they are named among what the mod holds, not unpacked.
            var skipped = new List<string>();
            foreach (var file in Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories))
            {
                if (!NotUnpacked(Path.GetFileName(file))) continue;
                skipped.Add(Path.GetRelativePath(unpacked, file).Replace('\\', '/'));
                File.Delete(file);
            }
            var plan = Read(unpacked, staging, archive, catalog, game, null, skipped);
            progress?.Invoke(1);
            return plan;
        }
        catch
        {
            TryDelete(staging);
            throw;
        }
    }

    /// <summary>
    /// Files a plan into the mods folder under a free folder, replacing the
    /// mod it replaces, and titles it as the player named it.
    /// </summary>
    public static void Commit(ModInstallPlan plan, string modsFolder, string? name = null)
    {
        Directory.CreateDirectory(modsFolder);
        try
        {
            if (plan.Replaces is { } old) Directory.Delete(old.Folder, recursive: true);
            var folder = FreeFolder(modsFolder, plan.Mod.Id);
            Directory.Move(plan.Content, folder);
            if (!string.IsNullOrWhiteSpace(name) && name.Trim() != plan.Mod.Title) WriteTitle(folder, name.Trim());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ModInstallException(() => Strings.T("launcher.mod_install.not_moved", e.Message));
        }
        finally
        {
            TryDelete(plan.Staging);
        }
    }

    /// <summary>Gives an installed mod another title; its id and folder stay.</summary>
    public static void Rename(ModEntry entry, string title)
    {
        title = title.Trim();
        if (title.Length == 0) throw new ModInstallException(() => Strings.T("launcher.mod_install.no_name"));
        try { WriteTitle(entry.Folder, title); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ModInstallException(() => Strings.T("launcher.mod_install.not_renamed", e.Message));
        }
    }

    /// <summary>Deletes an installed mod's folder. Pelbenia's own mods stay.</summary>
    public static void Remove(ModEntry entry)
    {
        if (entry.Shipped || entry.IsWorkshop) throw new ModInstallException(() => Strings.T("launcher.mod_install.not_yours", entry.Id));
        try { if (Directory.Exists(entry.Folder)) Directory.Delete(entry.Folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ModInstallException(() => Strings.T("launcher.mod_install.not_removed", e.Message));
        }
    }

    /// <summary>The manifest's title replaced in place, leaving the rest of the file as written.</summary>
    private static void WriteTitle(string folder, string title)
    {
        var path = Path.Combine(folder, ModReader.ManifestName);
        var text = File.ReadAllText(path);
        var quoted = JsonSerializer.Serialize(title);
        File.WriteAllText(path, TitleWord().Replace(text, m => m.Groups[1].Value + quoted, 1));
    }
}
