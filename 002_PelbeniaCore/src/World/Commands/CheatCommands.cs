namespace Pelbenia.Core.World.Commands;

using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World.MiniGames;

/// <summary>The console cheat commands: the original set first, then this engine's own.</summary>
public static class CheatCommands
{
    public const string AdvancedMedpac = "g_i_medeqpmnt02";

    public const string AdvancedRepairKit = "g_i_drdrepeqp002";

    public const string ComputerSpike = "g_i_progspike01";
    public const string SecuritySpike = "g_i_secspike01";
    public const string SithArmour = "ptar_sitharmor";

    /// <summary>The largest stack a fixed-item command gives.</summary>
    public const int FixedItemCount = 99;
    public const int LeastCredits = 99;

    /// <summary>How long console answers stay on screen.</summary>
    public const float WhereAmISeconds = 10f;
    /// <summary>
    /// This must equal the number of commands Build adds before respec: heal, 8 skills, 6 abilities
    /// and 20 more make 35. Pelbenia skips exactly this many.
    /// </summary>
    public const int OriginalCount = 35;
    public const int AnswerColumn = 3;
    public const int AnswerRow = 3;

    /// <summary>In skill order, so the skill index is the list index.</summary>
    public static readonly string[] SkillCommands =
    [
        "setcomputeruse", "setdemolitions", "setstealth", "setawareness",
        "setpersuade", "setrepair", "setsecurity", "settreatinjury",
    ];

    public static readonly string[] AbilityCommands =
    [
        "setstrength", "setdexterity", "setconstitution", "setintelligence", "setwisdom", "setcharisma",
    ];

    /// <summary>
    /// The list is built once, when the class is first used.
    /// </summary>
    public static IReadOnlyList<CheatCommand> All { get; } = Build();

    private static CheatCommand[] Build()
    {
        List<CheatCommand> commands = [new CheatCommand("heal", CheatArgument.None, Heal)];
        for (int i = 0; i < SkillCommands.Length; i++)
        {
            // A for loop shares one variable across iterations, so each lambda captures its own
            // copy.
            int skill = i;
            commands.Add(new CheatCommand(SkillCommands[skill], CheatArgument.Text, c => SetSkill(c, skill)));
        }
        for (int i = 0; i < AbilityCommands.Length; i++)
        {
            // The index is cast to Ability, so this list's order must follow that enum's values.
            Ability ability = (Ability)i;
            commands.Add(new CheatCommand(AbilityCommands[i], CheatArgument.Text, c => SetAbility(c, ability)));
        }
        commands.AddRange(
        [
            new CheatCommand("addexp", CheatArgument.Text, AddExp),
            new CheatCommand("turbo", CheatArgument.None, _ => KeyboardMovement.Turbo = !KeyboardMovement.Turbo),
            new CheatCommand("invulnerability", CheatArgument.None, Invulnerability),
            new CheatCommand("restartminigame", CheatArgument.None, RestartMiniGame),
            new CheatCommand("bright", CheatArgument.None, Bright),
            new CheatCommand("addlightside", CheatArgument.Int, c => AddAlignment(c, Math.Clamp(c.IntArgument, -100L, 100L))),
            new CheatCommand("adddarkside", CheatArgument.Int, c => AddAlignment(c, Math.Clamp(-c.IntArgument, -100L, 100L))),
            new CheatCommand("revealmap", CheatArgument.None, _ => AreaMap.MapScreenFogDrawn = !AreaMap.MapScreenFogDrawn),
            new CheatCommand("givecredits", CheatArgument.Text, GiveCredits),
            new CheatCommand("giveitem", CheatArgument.Text, c => Acquire(c, ResRefOf(c.Word))),
            new CheatCommand("givemed", CheatArgument.Text, c => GiveFixed(c, AdvancedMedpac)),
            new CheatCommand("giverepair", CheatArgument.Text, c => GiveFixed(c, AdvancedRepairKit)),
            new CheatCommand("givecomspikes", CheatArgument.Text, c => GiveFixed(c, ComputerSpike)),
            new CheatCommand("givesecspikes", CheatArgument.Text, c => GiveFixed(c, SecuritySpike)),
            new CheatCommand("givesitharmour", CheatArgument.None, c => Acquire(c, SithArmour)),
            new CheatCommand("warp", CheatArgument.Text, Warp),
            new CheatCommand("infiniteuses", CheatArgument.None, _ => ItemSpells.InfiniteUses = !ItemSpells.InfiniteUses),
            new CheatCommand("whereami", CheatArgument.None, WhereAmI),
            new CheatCommand("addlevel", CheatArgument.None, AddLevel),
            new CheatCommand("dancedancemalak", CheatArgument.None, _ => CheatCodes.DanceDanceMalak = true),
        ]);
        // Respec is added after the original set, and running it does not mark the game as
        // cheated.
        commands.Add(new CheatCommand("respec", CheatArgument.Text, Respec, MarksCheat: false));
        return commands.ToArray();
    }

    /// <summary>The commands past the original set, such as respecing a companion by name (respec mandalore).</summary>
    public static IEnumerable<CheatCommand> Pelbenia => All.Skip(OriginalCount);

    private static void Respec(CheatCall c)
    {
        GameWorld? world = c.World;
        if (world is null)
        {
            return;
        }
        string line;
        if (!ConsoleRegistry.SlotNames(world).TryGetValue(ConsoleRegistry.NormalizeSlotName(c.Argument), out int slot))
        {
            // An empty argument gets a usage hint rather than a lookup failure.
            line = c.Argument.Length == 0 ? "respec: name a companion (respec mandalore)" : "respec: no companion '" + c.Argument + "'";
        }
        else
        {
            (CompanionRejoinResult? restored, string error) = new CompanionRejoin(world).Run(slot);
            line = restored is null
                ? "respec: " + error
                : $"{restored.Name} respecced: level {restored.Level}"
                + (restored.ItemsToParty > 0 ? $", {restored.ItemsToParty} item(s) to the party" : "")
                + (restored.ArchetypePending ? ", choose an archetype" : "");
        }
        // The answer goes both to the log and on screen for WhereAmISeconds.
        world.Log("[cheat] " + line);
        c.Console.Screen.Add(AnswerColumn, AnswerRow, line, WhereAmISeconds);
    }

    private static void Heal(CheatCall c)
    {
        GameWorld? world = c.World;
        if (world is null || world.Leader is not { } leader)
        {
            return;
        }
        // The heal effect is applied even to a dead leader.
        world.ApplyEffect(leader, new Effect(EffectTypes.Heal), EffectDuration.Instant, 0f, false);
        // Only a living leader gets its hit points back; force points are restored regardless.
        if (!leader.IsDead)
        {
            leader.CurrentHitPoints = leader.MaxHitPoints;
        }
        // Taking the max with zero keeps force points from going negative when the maximum is
        // below zero.
        leader.CurrentForcePoints = Math.Max(0, leader.MaxForcePoints);
    }

    private static void SetSkill(CheatCall c, int skill)
    {
        // A skill index past the end of the leader's array is ignored.
        if (c.World is not { } world || world.Leader is not { } leader || skill >= leader.Skills.Length)
        {
            return;
        }
        leader.Skills[skill] = Math.Clamp(c.Number, 0, 99);
    }

    private static void SetAbility(CheatCall c, Ability ability)
    {
        if (c.World is not { } world || world.Leader is not { } leader)
        {
            return;
        }
        LevelRules.SetAbilityBase(world.Data, leader, ability, Math.Clamp(c.Number, 0, 99));
    }

    private static void AddExp(CheatCall c)
    {
        // Zero or negative amounts add nothing.
        if (c.Number > 0)
        {
            c.World?.AddPartyXP(c.Number, XpSource.Console, true);
        }
    }

    private static void Invulnerability(CheatCall c)
    {
        if (c.World is not { } world || world.Leader is not { } leader)
        {
            return;
        }
        // One toggle, taken from the leader's flag, is applied to everyone, so members whose flags
        // differed all end up matching.
        bool plot = !leader.Plot;
        // Every party member, not the leader alone.
        foreach (CreatureObject member in world.PartyMembers.ToArray())
        {
            member.Plot = plot;
        }
        // Setting it here means the leader ends with the toggled value even if it is absent from
        // PartyMembers.
        leader.Plot = plot;
    }

    /// <summary>Restarts the current module when a mini-game is running; with nothing in play it does nothing.</summary>
    private static void RestartMiniGame(CheatCall c)
    {
        if (c.World is { } world)
        {
            RestartMiniGame(world);
        }
    }

    /// <summary>Only while a mini-game is running: outside one this command has nothing to restart.</summary>
    public static bool RestartMiniGame(GameWorld world)
    {
        // With no mini-game, or no module name to reload, nothing happens and false is returned.
        if (world.MiniGame is null || world.ModuleName.Length == 0)
        {
            return false;
        }
        world.StartNewModule(world.ModuleName, "", []);
        return true;
    }

    private static void Bright(CheatCall c)
    {
        if (c.World is { } world)
        {
            world.SunLightOverride = (Vector3.Zero, Vector3.One);
        }
    }

    /// <summary>The caller clamps the value into [-100,100]; addlightside passes the typed argument and adddarkside its negation.</summary>
    private static void AddAlignment(CheatCall c, long delta)
    {
        if (c.World is { } world && world.Leader is { } leader)
        {
            // The caller's clamp to [-100,100] keeps this cast lossless.
            world.AdjustAlignmentCore(leader, (int)delta, false);
        }
    }

    private static void GiveCredits(CheatCall c)
    {
        int amount = c.Number;
        if (amount > 0 && c.World is { } world && world.Leader is { } leader)
        {
            // A positive amount below LeastCredits is raised to it: givecredits 5 gives 99, and
            // 500 gives 500. Zero or less gives nothing.
            world.AddGold(leader, Math.Max(amount, LeastCredits));
        }
    }

    /// <summary>The resref of an item named in the command's own word (<c>giveitem directionalmodel001</c>).</summary>
    private static string ResRefOf(string word)
    {
        // A resref is lowercase and at most sixteen characters.
        string folded = word.ToLowerInvariant();
        // A longer word keeps only its first sixteen characters.
        return folded.Length <= 16 ? folded : folded[..16];
    }

    private static void Acquire(CheatCall c, string resRef)
    {
        // An empty resref gives nothing.
        if (c.World is { } world && world.Leader is { } leader && resRef.Length > 0)
        {
            // Each call creates one item; the fixed-item commands repeat it to build a stack.
            ItemRules.CreateOnObject(world, resRef, 1, leader, true, true, true);
        }
    }

    /// <summary>A negative number asks for nothing, zero for the full <see cref="FixedItemCount"/>, and that is also the cap.</summary>
    public static int FixedCount(int n) => n switch
    {
        < 0 => 0,
        0 => FixedItemCount,
        <= FixedItemCount => n,
        _ => FixedItemCount,
    };

    private static void GiveFixed(CheatCall c, string resRef)
    {
        // givemed 5 gives five, 0 gives 99, 500 is capped at 99, and a negative number gives none.
        int count = FixedCount(c.Number);
        for (int i = 0; i < count; i++)
        {
            Acquire(c, resRef);
        }
    }

    private static void Warp(CheatCall c) => c.World?.StartNewModule(c.Word, "", []);

    private static void WhereAmI(CheatCall c)
    {
        if (c.World is not { } world || world.Leader is not { } leader)
        {
            return;
        }
        c.Console.Screen.Add(AnswerColumn, AnswerRow, "Module: " + world.ModuleName, WhereAmISeconds);
        Vector3 p = leader.Position;
        // Invariant formatting keeps a dot as the decimal separator in every locale. This line
        // sits one row under the module name.
        c.Console.Screen.Add(AnswerColumn, AnswerRow + 1, FormattableString.Invariant($"Position: ({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00})"), WhereAmISeconds);
    }

    /// <summary>Exactly one level of experience for the player, nothing for a companion.</summary>
    private static void AddLevel(CheatCall c)
    {
        if (c.World is not { } world || world.Player is not { } player)
        {
            return;
        }
        int level = LevelRules.TotalLevel(player);
        // No level is added at 20 or above.
        if (level >= 20)
        {
            return;
        }
        // A character who is not a Jedi stops at level 15.
        if (level >= 15 && !LevelRules.IsJedi(world.Data, player))
        {
            return;
        }
        uint needed = LevelRules.ExperienceNeeded(world.Data, level);
        // Zero and uint.MaxValue add nothing, and anything above int.MaxValue could not pass the
        // int cast below.
        if (needed is 0 or uint.MaxValue || needed > int.MaxValue)
        {
            return;
        }
        world.AddPartyXP((int)needed, XpSource.Console, true);
    }
}

/// <summary>One registered command: its name as the console matches it, what Enter must have parsed before it, what it does, and whether the run marks the game as cheated.</summary>
public sealed record CheatCommand(
    string Name,
    CheatArgument Argument,
    Action<CheatCall> Run,
    bool MarksCheat = true);
