/*
 * Tests how ResourceManager chooses among sources. Each source has a priority; the highest
 * priority wins, and among equal priorities the source added last wins. Manager sets up an
 * override folder and a module ERF that both hold feat and spells, plus a later override folder
 * holding only Feat.
 */
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Resources;
using Xunit;

namespace Pelbenia.Core.Tests.Resources;

public sealed class ResourceManagerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbenia-resources-").FullName;
    private static readonly ResourceId Feat = new("feat", ResourceType.TwoDA), Spells = new("spells", ResourceType.TwoDA);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private DirectorySource Folder(string name, params (string File, string Text)[] files)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(dir, file), text);
        return new DirectorySource(dir);
    }

    private ResourceManager Manager(out DirectorySource later)
    {
        string module = Path.Combine(_folder, "m01.mod");
        File.WriteAllBytes(module, ErfWriter.Write("MOD ", [new ErfEntry("feat", ResourceType.TwoDA, "module"u8.ToArray()),
            new ErfEntry("spells", ResourceType.TwoDA, "module"u8.ToArray())]));
        var manager = new ResourceManager();
        manager.AddSource(Folder("override", ("feat.2da", "override"), ("spells.2da", "override")), ResourcePriority.Override);
        manager.AddSource(ErfFile.Open(module), ResourcePriority.Module);
        // Added after the first override folder at the same priority, so it wins for feat; its
        // mixed-case Feat.2da still matches the lowercase resource name.
        manager.AddSource(later = Folder("mods", ("Feat.2da", "mod")), ResourcePriority.Override);
        return manager;
    }

    [Fact]
    public void TheHighestSourceWinsAndAmongEqualsTheLastAdded()
    {
        using var manager = Manager(out var later);

        Assert.Equal("mod"u8.ToArray(), manager.Read(Feat));
        Assert.Same(later, manager.Locate(Feat));
        Assert.Equal("override"u8.ToArray(), manager.Read(Spells));
        // TryReadVanilla passes over both override folders and returns the module's copy, which
        // differs from what Read gives, and IsModded reports true.
        Assert.Equal("module"u8.ToArray(), manager.TryReadVanilla(Feat));
        Assert.True(manager.IsModded(Feat));
        Assert.Throws<FileNotFoundException>(() => manager.Read("nothing", ResourceType.TwoDA));
    }

    [Fact]
    public void AFileGoneSinceItsFolderWasScannedIsReadFromTheNextSource()
    {
        using var manager = Manager(out var later);
        var logged = new List<string>();
        manager.Log = logged.Add;
        // The file is deleted after its folder was scanned, so the manager still lists it there.
        File.Delete(Path.Combine(later.DirectoryPath, "Feat.2da"));

        // The read falls through to the first override folder and logs exactly one line about the
        // missing file.
        Assert.Equal("override"u8.ToArray(), manager.Read(Feat));
        Assert.Single(logged);
    }
}
