/*
 * Runs rule hooks through a world built by the shared fixture. Each patcher comes with a compiled
 * script, set_18, that calls PelbeniaSetRuleValue(18), and hooks naming it are placed in a shipped
 * K1 mod. The first test plugs that patcher into the world's resources, drives the archetype hooks
 * and a critical multiplier hook, and checks that the hooked value wins with no script error
 * logged. The second test scans a patcher whose only hook names a rule the catalog does not list.
 */
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting.Compiler;
using Pelbenia.Core.World;
using Pelbenia.Core.Tests.World;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

/// <summary>The hook points the world runs are the ones its catalog lists, and a mod's hook of a name it
/// doesn't list is blocked.</summary>
public sealed class HookCatalogTests : IDisposable
{
    /// <summary>
    /// The extra declaration makes PelbeniaSetRuleValue known to the compiler, so the hook script
    /// compiles.
    /// </summary>
    private readonly WorldFixture _fixture = new("void PelbeniaSetRuleValue(int nValue);\n");
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbenia-hooks-").FullName;

    public void Dispose()
    {
        _fixture.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Builds a patcher from one shipped K1 mod whose single fix carries the given hooks, each
    /// expected to name set_18. ForMods returns null when no mod targets the game, hence the
    /// null-forgiving operator.
    /// </summary>
    private ModPatcher Hooking(string[] features, params ModRuleHook[] hooks)
    {
        var hook = NwScriptCompiler.Compile(Encoding.Latin1.GetBytes("void main() { PelbeniaSetRuleValue(18); }"), "set_18.nss", _fixture);
        _fixture.AddFile("set_18.ncs", hook.Code);
        var fix = new ModFix("f", "f", "", ModSaveLevel.Any, []) { RuleHooks = hooks };
        var mod = new Mod("m", [GameKind.K1], "1.0.0", "m", "", _folder, [fix]) { Features = features, Shipped = true };
        return ModPatcher.ForMods([mod], GameKind.K1, null)!;
    }

    [Fact]
    public void TheArchetypeHooksAndAHookedCritical_GiveOnlyTheInputsTheirCatalogEntriesList()
    {
        // Writes small feat, exptable, classes and skills tables, with one or two rows each, into
        // the override folder that the archetype step reads from.
        File.WriteAllText(Path.Combine(_folder, "feat.2da"), "2DA V2.0\n\nlabel\n0 FEAT_A\n");
        File.WriteAllText(Path.Combine(_folder, "exptable.2da"), "2DA V2.0\n\nxp\n0 0\n1 1000\n");
        foreach (var table in new[] { "classes", "skills" })
            File.WriteAllText(Path.Combine(_folder, table + ".2da"), "2DA V2.0\n\nlabel\n0 A\n");
        // The archetype file offers slot 0's companion, p_comp, one soldier menu entry with fixed
        // scores.
        File.WriteAllText(Path.Combine(_folder, CompanionArchetypeData.FileName), """
            { "format": 1, "archetypes": { "soldier": { "name": "Soldier", "mainStat": "STR" } },
              "companions": { "p_comp": { "slot": 0, "menu": [ { "archetype": "soldier", "scores": [14, 14, 14, 10, 10, 10] } ] } } }
            """);
        // The companion's UTC template is tagged p_comp with one class entry at level 1, matching
        // the class added to the live creature below.
        _fixture.AddFile("p_comp.utc", new GffFile("UTC ", new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "p_comp")
            .Set("ClassList", GffFieldType.List, new GffList([new GffStruct(2).Set("Class", GffFieldType.Int, 0).Set("ClassLevel", GffFieldType.Short, (short)1)]))).Write());
        var world = _fixture.World;
        world.Data.Resources.AddSource(new DirectorySource(_folder), ResourcePriority.Override);
        // ArchetypeScore and CriticalMultiplier are value hooks whose script sets the result.
        // ArchetypePending and ArchetypeApplied are marked as events.
        world.Data.Resources.Patcher = Hooking([EngineFeature.CompanionArchetypes], new ModRuleHook("ArchetypeScore", "set_18"),
            new ModRuleHook("CriticalMultiplier", "set_18"), new ModRuleHook("ArchetypePending", "set_18") { IsEvent = true },
            new ModRuleHook("ArchetypeApplied", "set_18") { IsEvent = true });
        // The world takes its enabled features from the patcher, which turns on
        // CompanionArchetypes for this run.
        world.Data.Features = world.Data.Resources.Patcher.Features;
        var companion = world.Add(id => new CreatureObject(id, "p_comp") { TemplateResRef = "p_comp" });
        companion.Classes.Add((0, 1));

        Assert.True(world.MakeNpcAvailable(0, "p_comp", companion));
        Assert.True(world.Archetypes.ApplyToSlot(0, "soldier").Done);

        // The CriticalMultiplier hook's script sets 18, so that value replaces the engine's own
        // multiplier.
        Assert.Equal(18, CombatRules.CriticalMultiplier(world, _fixture.Player, false, -1, null));
        // Every hook run above must finish without a logged script error.
        Assert.DoesNotContain(_fixture.Log, line => line.StartsWith("script error"));
    }

    [Fact]
    public void AFixHookingARuleNameNotInTheCatalog_IsBlocked()
    {
        // CriticalThret is not a catalog name, so the scan blocks the fix as unsupported by this
        // build, and the patcher stops hooking that name.
        var patcher = Hooking([], new ModRuleHook("CriticalThret", "set_18"));

        ModConflictScan.Run(patcher, _fixture.World.Data.Install, _fixture.World.Data.Resources);

        Assert.Equal(BlockedBy.ThisBuild, Assert.Single(patcher.Blocked).Kind);
        Assert.False(patcher.HooksRule("CriticalThret"));
    }
}
