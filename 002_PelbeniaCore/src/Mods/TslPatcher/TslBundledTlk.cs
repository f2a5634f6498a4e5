using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// A mod that ships its replacement dialogue as a whole <c>dialog.tlk</c> rather than a patch: the file itself is
/// kept, and applying it derives an overlay from it instead.
/// </summary>
public static class TslBundledTlk
{
    public const string Folder = "bundled";

    /// <summary>The id of the sub-mod that offers a bundled table.</summary>
    public const string SubmodId = "dialog-fixes";
    public const string Title = "Grammar and typo fixes";
    public const string Description = "Numerous corrections to the game's English text";

    public static string? PathIn(string modFolder, string modId)
    {
        if (KnownTslPatcherMods.BundledTlkOf(modId) is not { } file) return null;
        if (PathUtil.ResolveCaseInsensitive(modFolder, Folder) is not { } folder) return null;
        return PathUtil.ResolveCaseInsensitive(folder, file) is { } path && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Moves a bundled <c>dialog.tlk</c> out of an unpacked mod into the content's bundled folder, before its
    /// <c>changes.ini</c> is read. Returns the number of files moved.
    /// </summary>
    /// <remarks>
    /// Only a table beside the patch data, inside the unpacked folder, whose header reads as a table is taken.
    /// </remarks>
    public static int Keep(string modId, string patchData, string unpacked, string content)
    {
        if (KnownTslPatcherMods.BundledTlkOf(modId) is not { } file) return 0;

        // Trailing separators are trimmed so the prefix test below compares whole path segments.
        var data = Path.GetFullPath(patchData).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(unpacked).TrimEnd(Path.DirectorySeparatorChar);
        if (Path.GetDirectoryName(data) is not { } dir
            || !(dir + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (PathUtil.ResolveCaseInsensitive(dir, file) is not { } at) return 0;

        // A file whose header does not read as a table is left where it is.
        if (TlkFile.LanguageOf(at) is null) return 0;

        var destination = Path.Combine(content, Folder);
        Directory.CreateDirectory(destination);
        // The file name is lower-cased at the destination.
        File.Move(at, Path.Combine(destination, file.ToLowerInvariant()));
        return 1;
    }

    /// <summary>
    /// The sub-mod offering a mod's bundled English table, or <see langword="null"/> where it bundles none.
    /// </summary>
    public static ModSubmod? SubmodFor(string modId, string modFolder, IReadOnlyCollection<string> takenIds)
    {
        if (PathIn(modFolder, modId) is not { } path) return null;
        // Only a table with language 0 is offered.
        if (TlkFile.LanguageOf(path) != 0) return null;

        var id = SubmodId;
        // The id gets a suffix starting at 2 until it is free, for example "dialog-fixes", then
        // "dialog-fixes-2".
        for (var n = 2; takenIds.Contains(id); n++) id = $"{SubmodId}-{n}";
        return new ModSubmod(id, Title, Description, ModSaveLevel.Any,
            Array.Empty<string>(), Array.Empty<string>(),
            new[] { ModRequirement.OnCapability("english-install") })
        {
            DefaultOn = true,
            BundledTlk = path,
        };
    }

    /// <summary>
    /// A hash of a bundled table: its lower-cased file name folded together with its bytes.
    /// </summary>
    public static string HashOf(string path)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Putting the name in the hash means identical bytes under different file names hash
        // differently. Lower-casing it keeps the hash the same across case changes.
        hash.AppendData(System.Text.Encoding.UTF8.GetBytes("bundled " + Path.GetFileName(path).ToLowerInvariant() + "\n"));
        hash.AppendData(File.ReadAllBytes(path));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The corrections this table makes to the installation's own, as an overlay. Refused where the two tables'
    /// languages differ.
    /// </summary>
    public static TlkOverlay Build(GameInstall install, string path)
    {
        var shipped = TlkFile.Read(install.DialogTlkPath);
        var mod = TlkFile.Read(path);
        // A language-0 mod table means an English install is required. Any other mismatch reports
        // both language ids.
        if (shipped.LanguageId != mod.LanguageId)
            throw new TslPatchException(mod.LanguageId == 0
                ? "Needs " + Strings.InEnglish(() => ModCapabilities.Describe("english-install")) + "."
                : $"The installation's dialog.tlk is in language {shipped.LanguageId}, the mod's in {mod.LanguageId}.");
        return TlkOverlay.Difference(shipped, mod);
    }
}
