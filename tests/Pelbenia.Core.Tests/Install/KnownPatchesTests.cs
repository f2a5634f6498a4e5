/*
 * Checks KnownPatches, which spots a community patch already applied to a game folder by a script
 * it leaves inside a module archive. It then keeps the managed mod of the same patch out of the
 * load. The Patch helper writes that module with a chosen script name, so the same folder can be
 * made to carry the mark or not. The constructor makes the Modules folder, and Dispose removes the
 * game folder.
 */
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Xunit;

namespace Pelbenia.Core.Tests.Install;

public class KnownPatchesTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each instance, named with a GUID so no two tests share it.
    /// </summary>
    private readonly string _game = Path.Combine(Path.GetTempPath(), "pelbenia-patches-" + Guid.NewGuid().ToString("N"));

    public KnownPatchesTests() => Directory.CreateDirectory(Path.Combine(_game, "Modules"));

    public void Dispose() => Directory.Delete(_game, true);

    /// <summary>The community patch's mark: its script inside the module archive, the folder named in another case.</summary>
    private void Patch(string script)
        => File.WriteAllBytes(Path.Combine(_game, "Modules", "tar_m09ab.mod"), ErfWriter.Write("MOD ",
            [new ErfEntry(script, ResourceTypes.FromExtension("ncs"), [1, 2, 3])]));

    [Fact]
    public void APatchedFolder_IsFound_AndLeavesItsManagedModOut()
    {
        Patch("cp_tar09_govatk");

        var found = KnownPatches.Find(_game, GameKind.K1);

        // The found patch's id is k1cp, which maps to its managed mod's id.
        Assert.Equal(new[] { "k1cp" }, found.Select(p => p.Id));
        Assert.Equal("k1-community-patch", KnownPatches.ManagedIdOf("k1cp"));
        // LeftOutReason gives a reason only for the managed mod whose patch is already present.
        Assert.NotNull(KnownPatches.LeftOutReason("k1-community-patch", found.Select(p => p.Id)));
        Assert.Null(KnownPatches.LeftOutReason("k1-restoration", found.Select(p => p.Id)));
    }

    [Fact]
    public void AFolderWithoutTheMark_OrOfTheOtherGame_FindsNothing()
    {
        Patch("k_other_script");

        // Another script name is no mark, and a marked folder still finds nothing for TSL.
        Assert.Empty(KnownPatches.Find(_game, GameKind.K1));
        Patch("cp_tar09_govatk");
        Assert.Empty(KnownPatches.Find(_game, GameKind.TSL));
    }

    [Fact]
    public void APatchIsADuplicate_OnlyWhileItsModIsInTheLoadOrder()
    {
        // A found patch counts as a duplicate only while its managed mod is in the load order. An
        // unknown id never does.
        Assert.Single(KnownPatches.Duplicates(["k1cp"], new ModSettings { LoadOrder = ["k1-community-patch"] }));
        Assert.Empty(KnownPatches.Duplicates(["k1cp"], new ModSettings()));
        Assert.Empty(KnownPatches.Duplicates(["unknown"], new ModSettings { LoadOrder = ["k1-community-patch"] }));
    }
}
