/*
 * Tests the requirement rules between mods: which mods a start keeps and why others are left out,
 * version checks, placing requirements first in the order, and walking chains of requirements and
 * dependents. Nothing reports every capability as absent.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public class ModRequirementsTests {
    private static Mod ModOf(string id, params ModRequirement[] requires) =>
        new(id, [GameKind.K1], "1.0.0", id, "", "/mods/" + id, []) { Requires = requires };

    private static bool Nothing(string capability) => false;

    [Fact]
    public void AStartLeavesOutWhatCantRun_AndWhatNeedsIt() {
        var needsTsl = ModOf("a", ModRequirement.OnCapability(ModCapabilities.TslInstall));
        var needsA = ModOf("b", ModRequirement.OnMod("a"));
        var free = ModOf("c");

        // Mod a needs TslInstall, which Nothing denies, so a is left out. Mod b is left out after
        // it because it needs a.
        var start = ModRequirements.ForStart([needsTsl, needsA, free], Nothing);

        Assert.Equal(["c"], start.Mods.Select(m => m.Id));
        Assert.Equal(["a", "b"], start.LeftOut.Select(l => l.Id));
    }

    [Fact]
    public void AMissingRequirementIsToldFromOneThatIsOff() {
        var needsA = ModOf("b", ModRequirement.OnMod("a"));

        var notInstalled = ModRequirements.ForStart([needsA], Nothing).LeftOut.Single().Reason;
        // The installed callback distinguishes a required mod that is absent from one that is
        // present but switched off.
        var off = ModRequirements.ForStart([needsA], Nothing, installed: id => id == "a").LeftOut.Single().Reason;

        Assert.Contains("isn't installed", notInstalled);
        Assert.Contains("isn't on", off);
    }

    [Fact]
    public void ARequirementTooOldLeavesTheModOut() {
        var old = ModOf("a") with { Version = "1.2.0" };
        // Versions compare part by part as numbers, so 1.2.0 is older than 1.10.0 and b is left
        // out.
        var needsNewer = ModOf("b", ModRequirement.OnMod("a", "1.10.0"));

        Assert.Equal(["a"], ModRequirements.ForStart([old, needsNewer], Nothing).Mods.Select(m => m.Id));
    }

    [Fact]
    public void OrderPutsARequirementFirst() {
        var a = ModOf("a");
        var b = ModOf("b", ModRequirement.OnMod("a"));
        var c = ModOf("c");

        // Mod b must wait for a. Mods c and a, which have no requirements, keep their input order,
        // and b follows a.
        Assert.Equal(["c", "a", "b"], ModRequirements.Order([b, c, a]).Select(m => m.Id));
    }

    [Fact]
    public void RequirementsAndDependentsFollowTheChain() {
        var requirements = new ModRequirements([ModOf("a"), ModOf("b", ModRequirement.OnMod("a")), ModOf("c", ModRequirement.OnMod("b"))], Nothing);

        Assert.True(requirements.Any);
        // Requirements walks from c to b to a, nearest first. Dependents walks the chain the other
        // way.
        Assert.Equal(["b", "a"], requirements.Requirements("c"));
        Assert.Equal(["b", "c"], requirements.Dependents("a"));
        Assert.Null(requirements.Broken("c"));
        // With b absent, c's requirement is broken.
        Assert.NotNull(new ModRequirements([ModOf("c", ModRequirement.OnMod("b"))], Nothing).Broken("c"));
    }
}
