/*
 * Tracks which set of mods a game session runs under and switches to another set when a loaded
 * plan calls for one. Run is the patcher the session started with, and Current is the one in
 * effect after the last Switch. Patchers built for other sets are cached under a key joined from
 * the mods' record names. A conflict scan runs only when a newly built patcher first enters that
 * cache. PlanFor or NewGame yields a plan, Differs compares it with Current, and Switch returns
 * new GameData sharing the same resources and updates Current and LeftOut.
 */
using System.Linq;

namespace Pelbenia.Core.Mods;

public sealed class ModSession
{
    private readonly System.Collections.Generic.IReadOnlyList<ModLeftOut> _leftOut;
    private readonly System.Func<string, bool> _has;
    private readonly System.Collections.Generic.Dictionary<string, ModPatcher> _patchers;

    public ModSession(ModPatcher run, System.Collections.Generic.IReadOnlyList<ModLeftOut> leftOut, System.Func<string, bool> has)
    {
        _leftOut = leftOut;
        _has = has;
        _patchers = new(System.StringComparer.Ordinal);
        Run = run;
        Current = run;
        LeftOut = System.Array.Empty<ModPartLeftOut>();
    }

    public ModPatcher Run { get; }

    public System.Collections.Generic.IReadOnlyList<Mod> RunMods => Run?.Mods ?? System.Array.Empty<Mod>();

    public ModPatcher Current { get; private set; }

    public System.Collections.Generic.IReadOnlyList<ModPartLeftOut> LeftOut { get; private set; }

    public ModLoadPlan PlanFor(Pelbenia.Core.Formats.Gff.GffStruct pelbenia)
    {
        return ModSaveRecord.ForLoad(pelbenia, RunMods, _leftOut, _has);
    }

    /// <summary>
    /// A new game keeps the startup mods and leaves no parts out.
    /// </summary>
    public ModLoadPlan NewGame => new ModLoadPlan(RunMods, System.Array.Empty<ModPartLeftOut>(), null);

    public bool Differs(ModLoadPlan plan)
    {
        // Compares record names in order, so the same mods in another order count as different; a
        // null Current counts as no mods.
        return !SameMods(plan.Mods, Current?.Mods ?? System.Array.Empty<Mod>());
    }

    public Pelbenia.Core.Game.GameData Switch(Pelbenia.Core.Game.GameData data, ModLoadPlan plan, System.Action<string> log = null)
    {
        var target = PatcherFor(plan.Mods, data, log);
        var install = data.Install.WithMods(target?.Folders ?? System.Array.Empty<string>());
        data.Resources.SwitchMods(target, install.ModFolders);
        // TryAdd succeeds only for a freshly built patcher, so each mod set is scanned once; Run
        // and the no-mods null are never cached or scanned.
        if (target != null && target != Run && _patchers.TryAdd(Key(plan.Mods), target))
            ModConflictScan.Run(target, install, data.Resources);

        var next = new Pelbenia.Core.Game.GameData(install, data.Resources)
        {
            Log = data.Log,
            Options = data.Options,
            DebugMiniGameAutoWin = data.DebugMiniGameAutoWin,
            Features = target?.Features ?? EngineFeatures.None,
        };
        // Copies the talk gender and every base item cost multiplier into the new data.
        next.SetTalkGender(data.TalkGender);
        foreach (var (item, mul) in data.BaseItemCostMultipliers)
            next.BaseItemCostMultipliers[item] = mul;
        Current = target;
        LeftOut = plan.LeftOut;
        return next;
    }

    private ModPatcher PatcherFor(System.Collections.Generic.IReadOnlyList<Mod> mods, Pelbenia.Core.Game.GameData data, System.Action<string> log)
    {
        // Checked before the empty case, so an empty startup set yields Run rather than null.
        if (SameMods(mods, RunMods))
            return Run;
        if (mods.Count == 0)
            return null;
        return _patchers.TryGetValue(Key(mods), out var held) ? held : ModPatcher.ForMods(mods, data.Install.Game, log);
    }

    private static string Key(System.Collections.Generic.IReadOnlyList<Mod> mods)
    {
        // Mods with record names A and B give "A|B"; an empty list gives "", so two empty lists
        // match.
        return string.Join("|", mods.Select(m => m.RecordName));
    }

    private static bool SameMods(System.Collections.Generic.IReadOnlyList<Mod> a, System.Collections.Generic.IReadOnlyList<Mod> b)
    {
        return Key(a) == Key(b);
    }
}
