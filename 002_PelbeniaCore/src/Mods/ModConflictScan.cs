using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.Mods;

/// <summary>
/// Checks each fix of the mods being applied against the files that are
/// actually there. A fix is blocked when a file it needs is missing, or when
/// the file it changes already holds a conflicting version from another mod,
/// the override folder or a module archive.
/// </summary>
public sealed class ModConflictScan : IDisposable
{
    private readonly GameInstall _install;
    private readonly ResourceManager _resources;
    private readonly List<(string Name, string Root, IResourceSource Source)> _replaced = [];
    private List<IResourceSource>? _installedModules;
    private EngineFunctionTable? _functions;

    private ModConflictScan(GameInstall install, ResourceManager resources)
    {
        _install = install;
        _resources = resources;

        // Every archive that mods put in their modules folders.
        foreach (var folder in install.ModDataFolders("modules"))
        {
            // The trim makes GetDirectoryName give the folder's parent, not the folder itself,
            // whether or not it ends in a separator.
            var root = Path.GetDirectoryName(folder.TrimEnd('/', '\\'));
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                OpenReplaced(file, root);
            }
        }

        // And the .mod files in the game's own modules folder.
        if (install.ModulesPath is { } directory)
        {
            // Only visible .mod files of the game's own folder; these carry no root.
            foreach (var file in Directory.EnumerateFiles(directory, "*.mod").Where(install.IsVisible))
            {
                OpenReplaced(file, null);
            }
        }
    }

    /// <summary>
    /// Adds a <see cref="BlockedFix"/> to <paramref name="patcher"/> for each
    /// fix whose files are missing or that would rewrite a file which is
    /// already changed in a conflicting way.
    /// </summary>
    public static void Run(ModPatcher patcher, GameInstall install, ResourceManager resources)
    {
        using var scan = new ModConflictScan(install, resources);

        foreach (var mod in patcher.Mods)
        {
            var merged = new HashSet<ResourceId>();
            var added = new List<ModColumnAdd>();

            foreach (var fix in mod.Fixes)
            {
                // Taken before this fix's own merges are added, so a fix's rows see its own merges
                // only by their position in its rows.
                var mergedBefore = new HashSet<ResourceId>(merged);
                merged.UnionWith(fix.Rows.OfType<ModTableFrom>().Select(f => f.File));

                // A copy needs every file it copies from.
                var copies = fix.Copies.SelectMany(Sources).Where(s => !resources.Contains(s)).ToList();
                if (copies.Count > 0)
                {
                    patcher.Block(new BlockedFix(mod.Id, fix.Id, "the game's files",
                        $"no {copies[0]} to copy") { Kind = BlockedBy.GameFiles });
                    // Each check stops at the first missing file, so a fix gets at most one block,
                    // and the name in the reason is only the first missing one.
                    continue;
                }

                // A rule hook needs a hook point of its name in this build.
                if (fix.RuleHooks.FirstOrDefault(h => (h.IsEvent ? EventNames.Find(h.Rule) : RuleNames.Find(h.Rule)) is null) is { } unknown)
                {
                    patcher.Block(new BlockedFix(mod.Id, fix.Id, "this build",
                        $"no {unknown.Kind} {unknown.Rule}") { Kind = BlockedBy.ThisBuild });
                    continue;
                }

                // And its script.
                if (fix.RuleHooks.FirstOrDefault(h => !resources.Contains(new ResourceId(h.Script, ResourceType.Ncs))) is { } hook)
                {
                    patcher.Block(new BlockedFix(mod.Id, fix.Id, "the mod's files",
                        $"no script {hook.Script} for {hook.Kind} {hook.Rule}") { Kind = BlockedBy.ModFiles });
                    continue;
                }

                // So does a feat use.
                if (fix.FeatUses.FirstOrDefault(u => !resources.Contains(new ResourceId(u.Script, ResourceType.Ncs))) is { } use)
                {
                    patcher.Block(new BlockedFix(mod.Id, fix.Id, "the mod's files",
                        $"no script {use.Script} for featUse {use.Feat}") { Kind = BlockedBy.ModFiles });
                    continue;
                }

                // And an action entry, for its script and for the one that
                // decides whether it is shown, where it names them.
                if (fix.ActionEntries.SelectMany(e => new (string What, string? Script)[]
                {
                    ($"actionEntry {e.Id}", e.Script),
                    ($"actionEntry {e.Id}", e.ShownIf)
                }).FirstOrDefault(s => s.Script is not null && !resources.Contains(new ResourceId(s.Script, ResourceType.Ncs))) is { Script: { } missing } shown)
                {
                    patcher.Block(new BlockedFix(mod.Id, fix.Id, "the mod's files",
                        $"no script {missing} for {shown.What}") { Kind = BlockedBy.ModFiles });
                    continue;
                }

                // Same snapshot rule as for merges: earlier fixes' column adds, without this
                // fix's.
                var addedBefore = new List<ModColumnAdd>(added);
                added.AddRange(fix.Rows.OfType<ModColumnAdd>());

                var written = fix.Edits.Select<ModEdit, (ResourceId File, Func<byte[], byte[]?, string?> Conflict)>(
                        e => (e.File, (data, vanilla) => Conflict(e, data, vanilla, resources.ModContext)))
                    .Concat(fix.Rows.Select<ModTableEdit, (ResourceId, Func<byte[], byte[]?, string?>)>(e => (e.File,
                        (data, vanilla) => TableConflict(e, data, vanilla, mergedBefore.Contains(e.File) || fix.Rows.TakeWhile(r => !ReferenceEquals(r, e)).Any(r => r is ModTableFrom && r.File == e.File),
                            addedBefore.Concat(fix.Rows.TakeWhile(r => !ReferenceEquals(r, e)).OfType<ModColumnAdd>()).Where(a => a.File == e.File)))))
                    .Concat(fix.ClipKeys.Select(e => (e.File, new Func<byte[], byte[]?, string?>(
                        (data, vanilla) => ModelConflict(e, data, vanilla)))))
                    .Concat(fix.Drops.Select(d => (new ResourceId(d.Script, ResourceType.Ncs),
                        new Func<byte[], byte[]?, string?>((data, _) => scan.DropConflict(d, data)))));

                foreach (var (file, conflict) in written)
                {
                    if (scan.Check(file, conflict) is { } block)
                    {
                        patcher.Block(new BlockedFix(mod.Id, fix.Id, block.Mod, block.Reason)
                        { ByFolder = block.Folder, ByFile = block.File, Kind = block.Kind });
                        // Only the first conflicting file blocks the fix; the rest of its files
                        // aren't checked.
                        break;
                    }
                }
            }
        }
    }

    private static IEnumerable<ResourceId> Sources(ModCopy copy) =>
        copy.Properties is { } properties ? [copy.Source, properties.From] : [copy.Source];

    /// <summary>
    /// Looks for a copy of <paramref name="file"/> that conflicts with the
    /// change: first the one the resource manager finds at installed priority
    /// or above, then each module archive opened for the scan.
    /// </summary>
    private (string Mod, string Reason, string? Folder, string? File, BlockedBy Kind)? Check(ResourceId file, Func<byte[], byte[]?, string?> conflict)
    {
        // A copy below installed priority isn't checked here, and a found copy with no conflict
        // still lets the module archives be checked below.
        if (_resources.Find(file) is { } found && found.Priority >= ResourcePriority.Module
            && found.Source.TryRead(file) is { } theirs
            && conflict(theirs, _resources.TryReadVanilla(file) ?? InstalledCopy(file)) is { } overriden)
        {
            return (OwnerOf(found.Source, file), overriden,
                (found.Source as ModAssetsSource)?.RootOf(file), file.ToString(), found.Source is ModAssetsSource ? BlockedBy.Mod : BlockedBy.File);
        }

        foreach (var (name, root, source) in _replaced)
        {
            if (source.TryRead(file) is { } archived && conflict(archived, ModuleCopy(name, file)) is { } reason)
            {
                return (name, reason, root, name, BlockedBy.File);
            }
        }

        return null;
    }

    /// <summary>
    /// A dropped script has to decode and has to suit the engine's functions.
    /// The function table is read from the game's library once per scan.
    /// </summary>
    private string? DropConflict(ModDrop drop, byte[] data)
    {
        NcsProgram program;
        try { program = NcsProgram.Read(data, drop.Script); }
        catch (InvalidDataException error) { return $"{drop.Script} doesn't decode ({error.Message})"; }

        if (_functions is null)
        {
            if (_resources.TryRead(new ResourceId("nwscript", ResourceType.Nss)) is not { } library)
            {
                // With no nwscript library the drop is let through, and the table stays unread so
                // a later drop tries again.
                return null;
            }

            _functions = EngineFunctionTable.ForGame(library);
        }

        return ModPatcher.DropProblem(drop, program, _functions);
    }

    /// <summary>
    /// A table edit against the file as it stands, with the columns the mod
    /// added earlier put in. After a merge, an added row is no conflict, and
    /// neither is a changed row that lies past the file's end or within the
    /// game's own rows.
    /// </summary>
    private static string? TableConflict(ModTableEdit edit, byte[] data, byte[]? vanilla, bool afterMerge, IEnumerable<ModColumnAdd> addedBefore)
    {
        // Tables are always read as K1 here, for the found copy and the baseline alike.
        var found = TwoDATable.Read(data, GameKind.K1);
        foreach (var added in addedBefore)
        {
            // Columns the file doesn't have yet are added here, so that edits
            // to them aren't taken for conflicts.
            var missing = added.Columns.Where(c => found.ColumnIndex(c) < 0).ToList();
            if (missing.Count > 0)
            {
                // Applied in the order the adds came, so a column named by two adds is put in only
                // once.
                found = found.WithColumns(missing);
            }
        }

        var baseline = vanilla is null ? null : TwoDATable.Read(vanilla, GameKind.K1);
        // After a merge, a row change is let through when its row is at or past the current end,
        // or below the vanilla row count; with no vanilla copy the second test is false, so only
        // rows past the end pass.
        return afterMerge
            && (edit is ModRowAdd || edit is ModRowChange { Row: var row } && (row >= found.RowCount || row < baseline?.RowCount))
            ? null
            : ModPatcher.TableProblem(edit, found, found, baseline);
    }

    /// <summary>
    /// A model's clip keys against the game's copy where there is one.
    /// </summary>
    private static string? ModelConflict(ModClipKeys edit, byte[] data, byte[]? vanilla) =>
        ModPatcher.ClipKeysProblem(edit, Formats.Mdl.MdlReader.Read(data, []), vanilla is null ? null : Formats.Mdl.MdlReader.Read(vanilla, []));

    private static string? Conflict(ModEdit edit, byte[] data, byte[]? vanilla, ModReadContext context)
    {
        // Read with the context's code page, or else the one for its language.
        var page = context.Page ?? TextCodePage.ForLanguage(context.Language);
        var found = GffFile.Read(data, page);
        return ModPatcher.Problem(edit, found, found, vanilla is null ? null : GffFile.Read(vanilla, page),
            context.EditLanguage);
    }

    private static string OwnerOf(IResourceSource source, ResourceId file) =>
        source is ModAssetsSource assets ? assets.ModOf(file) ?? source.Name : "the override folder";

    /// <summary>
    /// Opens an archive for the scan, leaving out a dialogue archive whose
    /// module is already there as a .mod.
    /// </summary>
    private void OpenReplaced(string path, string? root)
    {
        var area = Path.GetFileNameWithoutExtension(path);
        if (area.EndsWith("_dlg", StringComparison.OrdinalIgnoreCase)
            && _install.ResolveStacked($"modules/{area[..^4]}.mod").Count > 0)
        {
            return;
        }

        var source = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mod" or ".erf" => ErfFile.Open(path),
            ".rim" => (IResourceSource)RimFile.Open(path),
            _ => null
        };
        // Files other than .mod, .erf or .rim are left out.
        if (source is not null)
        {
            _replaced.Add((Path.GetFileName(path), root, source));
        }
    }

    /// <summary>
    /// The installed module's copy of a file, for the area an archive belongs
    /// to.
    /// </summary>
    private byte[]? ModuleCopy(string archiveName, ResourceId file)
    {
        var area = Path.GetFileNameWithoutExtension(archiveName);
        if (area.EndsWith("_s", StringComparison.OrdinalIgnoreCase) || area.EndsWith("_dlg", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts at the last underscore, so "x_s" and "x_dlg" both give "x"; names with other
            // underscores keep them.
            area = area[..area.LastIndexOf('_')];
        }

        var stack = ResourceManager.OpenInstalledModule(_install, area);
        try
        {
            // The first copy found in the stack wins; the stack is disposed whatever happens,
            // since it's opened anew for each call.
            return stack.Select(s => s.TryRead(file)).FirstOrDefault(data => data is not null);
        }
        finally
        {
            foreach (var disposable in stack.OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// The copy of a file in the game's .rim archives, for when the manager
    /// has no vanilla one. The archives are opened once and kept for the scan.
    /// </summary>
    private byte[]? InstalledCopy(ResourceId file)
    {
        // Opened on first need and kept for the scan; ordered case-insensitively so the first
        // match is the same from run to run.
        _installedModules ??= _install.ModulesPath is not { } modules ? []
            : Directory.EnumerateFiles(modules, "*.rim").Where(_install.IsVisible)
                .Order(StringComparer.OrdinalIgnoreCase).Select(RimFile.Open).Cast<IResourceSource>().ToList();

        foreach (var source in _installedModules)
        {
            if (source.TryRead(file) is { } data)
            {
                return data;
            }
        }

        return null;
    }

    public void Dispose()
    {
        foreach (var (_, _, source) in _replaced)
        {
            (source as IDisposable)?.Dispose();
        }

        // The .rim archives exist only if a vanilla fallback was ever needed.
        foreach (var source in _installedModules ?? [])
        {
            (source as IDisposable)?.Dispose();
        }
    }
}
