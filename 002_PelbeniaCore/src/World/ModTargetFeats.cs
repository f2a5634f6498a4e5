using Pelbenia.Core.Mods;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The mod-designated selectable feats: which entries stand in the target box besides the game's
/// special attacks, and the FeatUse dispatch that runs one.
/// </summary>
public static class ModTargetFeats
{
    public const string FeatUseName = "FeatUse";

    /// <summary>FeatUse source: the target box's special-attack menu.</summary>
    public const int FromTargetBox = 0;

    /// <summary>FeatUse source: the talent script.</summary>
    public const int FromTalent = 1;
    /// <summary>
    /// The target box's special-attack entries for the leader: the game's ranged or melee lists, then
    /// the mod's groups that are not restricted to the other kind of weapon.
    /// </summary>
    public static void SpecialAttackEntries(GameWorld world, CreatureObject leader, List<int> into)
    {
        into.Clear();
        bool ranged = CombatRules.IsRanged(world, leader);
        // Each game list adds at most one feat: the first one the leader holds.
        foreach (var list in ranged ? SpecialAttacks.Ranged : SpecialAttacks.Melee)
            AddBest(leader, list, into);
        var patcher = world.Data.Resources.Patcher;
        // Without a patcher only the game's own special attacks are listed.
        if (patcher == null) return;
        foreach (var group in patcher.TargetFeatGroups)
        {
            var weapons = group.Weapons;
            // A group restricted to the other weapon kind is skipped; unrestricted groups show for
            // both.
            if (weapons == (ranged ? ModTargetWeapons.Melee : ModTargetWeapons.Ranged))
                continue;
            AddBest(leader, group.Feats, into);
        }
    }

    /// <summary>One group's entry: the first feat in it the leader holds, unless already listed.</summary>
    private static void AddBest(CreatureObject leader, IReadOnlyList<int> group, List<int> into)
    {
        foreach (int feat in group)
            if (leader.HasFeat(feat)) { if (!into.Contains(feat)) into.Add(feat); return; }
    }

    /// <summary>
    /// Runs the feat's FeatUse script when the mod has one and no FeatUse run for that feat is
    /// already in progress. Returns whether it ran.
    /// </summary>
    public static bool Dispatch(GameWorld world, CreatureObject user, GameObject? target, int feat, int source)
    {
        var patcher = world.Data.Resources.Patcher;
        if (patcher == null || !patcher.HasFeatUses)
            return false;
        if (patcher.FeatUseOf(feat) is not { } found)
            return false;
        var (script, module, file) = found;
        // This refuses to re-enter a FeatUse run for the same feat, so a script that uses its own
        // feat cannot recurse.
        if (world.RuleFrameRunning(FeatUseName, "feat", feat))
            return false;
        var inputs = new RuleInputs()
            .Object("user", user.Id).Object("target", target?.Id ?? GameWorld.Invalid)
            .Int("feat", feat).Int("source", source);
        // A dispatch that does not run counts as not handled, and nothing is logged.
        if (!world.RunModDispatch(FeatUseName, inputs, user.Id, script, module, file))
            return false;
        world.Log($"mod {module}/{file}: featUse {feat} by {user} on {target?.ToString() ?? "nothing"} runs '{script}'");
        return true;
    }

    /// <summary>The FeatUse hook's inputs: user, target, feat and source.</summary>
    public static readonly HookPoint FeatUsePoint = HookParts.Dispatch(FeatUseName,
        "A dispatched feat used, in place of its attack", "user",
        HookParts.Object("user", null),
        HookParts.Object("target", null),
        HookParts.Int("feat", null),
        HookParts.Int("source", HookParts.Values("feat-use-sources",
            "FeatUse sources", (FromTargetBox, "target box"), (FromTalent, "talent script")), null));
}
