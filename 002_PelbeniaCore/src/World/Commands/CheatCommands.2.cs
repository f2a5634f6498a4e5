namespace Pelbenia.Core.World.Commands;

using System.Globalization;
using System.Numerics;

using Pelbenia.Core.Game;

/// <summary>
/// The console's cheat commands.
/// </summary>
public static class CheatCommands
{
    public const string AdvancedMedpac = "g_i_medeqpmnt02";
    public const string AdvancedRepairKit = "g_i_drdrepeqp002";
    public const string ComputerSpike = "g_i_progspike01";
    public const string SecuritySpike = "g_i_secspike01";

    /// <summary>The item <c>givesitharmour</c> creates.</summary>
    public const string SithArmour = "ptar_sitharmor";

    /// <summary>
    /// The count the fixed-item commands give when no count, or one above it, is typed.
    /// </summary>
    public const int FixedItemCount = 99;

    /// <summary>
    /// The floor on every positive <c>givecredits</c>: <c>givecredits 1</c> gives 99.
    /// </summary>
    public const int LeastCredits = 99;

    /// <summary>
    /// How long the <c>whereami</c> lines stay on screen.
    /// </summary>
    public const float WhereAmISeconds = 10.0f;

    private static CheatCommand[] Build()
    {
        var all = new List<CheatCommand>
        {
            new("heal", CheatArgument.None, Heal),
        };

        // One command per skill, in skill index order.
        for (int i = 0; i < SkillCommands.Length; i++)
        {
            // The loop variable is copied so that each lambda captures its own index and not the
            // last value of i.
            int skill = i;
            all.Add(new CheatCommand(SkillCommands[i], CheatArgument.Text, c => SetSkill(c, skill)));
        }

        // One command per ability, in ability index order.
        for (int i = 0; i < AbilityCommands.Length; i++)
        {
            // This relies on the ability enum values matching the AbilityCommands order starting
            // at 0.
            Ability ability = (Ability)i;
            all.Add(new CheatCommand(AbilityCommands[i], CheatArgument.Text, c => SetAbility(c, ability)));
        }

        all.AddRange(
        [
            new("addexp", CheatArgument.Text, AddExp),
            new("turbo", CheatArgument.None, _ => KeyboardMovement.Turbo = !KeyboardMovement.Turbo),
            new("invulnerability", CheatArgument.None, Invulnerability),
            new("restartminigame", CheatArgument.None, RestartMiniGame),
            new("bright", CheatArgument.None, Bright),

            new("addlightside", CheatArgument.Int, c => AddAlignment(c, Math.Clamp(c.IntArgument, -100L, 100L))),
            new("adddarkside", CheatArgument.Int, c => AddAlignment(c, -Math.Clamp(c.IntArgument, -100L, 100L))),

            new("revealmap", CheatArgument.None, _ => AreaMap.MapScreenFogDrawn = !AreaMap.MapScreenFogDrawn),

            new("givecredits", CheatArgument.Text, GiveCredits),
            new("giveitem", CheatArgument.Text, c => Acquire(c, ResRefOf(c.Word))),
            new("givemed", CheatArgument.Text, c => GiveFixed(c, AdvancedMedpac)),
            new("giverepair", CheatArgument.Text, c => GiveFixed(c, AdvancedRepairKit)),
            new("givecomspikes", CheatArgument.Text, c => GiveFixed(c, ComputerSpike)),
            new("givesecspikes", CheatArgument.Text, c => GiveFixed(c, SecuritySpike)),
            new("givesitharmour", CheatArgument.None, c => Acquire(c, SithArmour)),
            new("warp", CheatArgument.Text, Warp),
            new("infiniteuses", CheatArgument.None, _ => ItemSpells.InfiniteUses = !ItemSpells.InfiniteUses),
            new("whereami", CheatArgument.None, WhereAmI),

            // Raises the player to the next level through party experience.
            new("addlevel", CheatArgument.None, AddLevel),

            new("dancedancemalak", CheatArgument.None, _ => CheatCodes.DanceDanceMalak = true),
        ]);

        return [.. all];
    }

    // Applies a heal effect to the leader, then refills hit points (unless dead)
    // and force points.
    private static void Heal(CheatCall c)
    {
        GameWorld? world = c.World;
        // Every leader command quietly does nothing when there is no world or no leader.
        if (world is not { Leader: { } leader })
        {
            return;
        }

        world.ApplyEffect(leader, new Effect(EffectType.Heal), EffectDuration.Instant, 0.0f);

        if (!leader.IsDead)
        {
            leader.CurrentHitPoints = leader.MaxHitPoints;
        }

        // Math.Max stops a negative maximum from being stored as the current force points.
        leader.CurrentForcePoints = Math.Max(0, leader.MaxForcePoints);
    }

    // Sets the leader's skill to the typed value, clamped to 0..99.
    private static void SetSkill(CheatCall c, int skill)
    {
        CreatureObject? leader = c.World?.Leader;
        // The bound check allows a leader with fewer skill slots than there are skill commands.
        if (leader != null && skill < leader.Skills.Length)
        {
            leader.Skills[skill] = Math.Clamp(c.Number, 0, 99);
        }
    }

    // Sets the leader's base ability to the typed value, clamped to 0..99.
    private static void SetAbility(CheatCall c, Ability ability)
    {
        GameWorld? world = c.World;
        if (world is not { Leader: { } leader })
        {
            return;
        }

        int value = Math.Clamp(c.Number, 0, 99);
        LevelRules.SetAbilityBase(world.Data, leader, ability, value);
    }

    // Zero, negative and non-numeric operands are no-ops.
    private static void AddExp(CheatCall c)
    {
        if (c.Number > 0)
        {
            c.World?.AddPartyXP(c.Number, XpSource.Console, announce: true);
        }
    }

    // Toggles the Plot flag on the leader and every party member.
    private static void Invulnerability(CheatCall c)
    {
        GameWorld? world = c.World;
        if (world is not { Leader: { } leader })
        {
            return;
        }

        bool invulnerable = !leader.Plot;
        // The party is copied before the loop. The new state comes from the leader's old flag, and
        // the leader is set last even when it is not in the party list.
        foreach (CreatureObject member in world.PartyMembers.ToArray())
        {
            member.Plot = invulnerable;
        }
        leader.Plot = invulnerable;
    }

    private static void RestartMiniGame(CheatCall c)
    {
        if (c.World is { } world)
        {
            RestartMiniGame(world);
        }
    }

    public static bool RestartMiniGame(GameWorld world)
    {
        // This only restarts a module that is running a minigame and has a name.
        if (world.MiniGame == null || world.ModuleName.Length == 0)
        {
            return false;
        }
        world.StartNewModule(world.ModuleName);
        return true;
    }

    // Replaces the sun light with a zero and a full-white term.
    private static void Bright(CheatCall c)
    {
        if (c.World is { } world)
        {
            world.SunLightOverride = (Vector3.Zero, Vector3.One);
        }
    }

    private static void AddAlignment(CheatCall c, long delta)
    {
        if (c.World is { Leader: { } leader })
        {
            c.World.AdjustAlignmentCore(leader, (int)delta);
        }
    }

    /// <summary>Gives the leader the typed amount of credits, at least <see cref="LeastCredits"/>.</summary>
    private static void GiveCredits(CheatCall c)
    {
        int amount = c.Number;
        if (amount > 0 && c.World is { Leader: { } leader } world)
        {
            world.AddGold(leader, Math.Max(amount, LeastCredits));
        }
    }

    // Negative counts give nothing; zero or counts above the fixed count give
    // the fixed count.
    public static int FixedCount(int n) => n < 0 ? 0 : n is > 0 and <= FixedItemCount ? n : FixedItemCount;

    private static void GiveFixed(CheatCall c, string resRef)
    {
        int count = FixedCount(c.Number);
        // Each unit is created by its own call, one item at a time.
        for (int i = 0; i < count; i++)
        {
            Acquire(c, resRef);
        }
    }

    /// <summary>The word lower-cased and cut to 16 characters.</summary>
    private static string ResRefOf(string word)
    {
        string lower = word.ToLowerInvariant();
        // The cut keeps resource names within 16 characters. An empty word creates nothing.
        return lower.Length > 16 ? lower[..16] : lower;
    }

    /// <summary>Creates one item on the leader.</summary>
    private static void Acquire(CheatCall c, string resRef)
    {
        if (c.World is { Leader: { } leader } && resRef.Length > 0)
        {
            ItemRules.CreateOnObject(c.World, resRef, 1, leader, true, true, true);
        }
    }

    /// <summary>
    /// Starts the module named by the first word of the argument.
    /// </summary>
    private static void Warp(CheatCall c)
    {
        // Warp is passed the word unchanged, with no lower-casing or cut, and may be empty.
        c.World?.StartNewModule(c.Word);
    }

    // Shows the module name and the leader's position on screen.
    private static void WhereAmI(CheatCall c)
    {
        if (c.World is not { Leader: { } leader } world)
        {
            return;
        }

        c.Console.Screen.Add(3, 3, "Module: " + world.ModuleName, WhereAmISeconds);

        Vector3 p = leader.Position;
        c.Console.Screen.Add(3, 4, string.Create(CultureInfo.InvariantCulture, $"Position: ({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00})"), WhereAmISeconds);
    }

    // Gives the party the experience the player's next level needs. Players at
    // level 20 or above, and non-Jedi at 15 or above, are left alone.
    private static void AddLevel(CheatCall c)
    {
        GameWorld? world = c.World;
        if (world is not { Player: { } player })
        {
            return;
        }

        int level = LevelRules.TotalLevel(player);
        // The player is capped at level 20 overall, and at level 15 when not a Jedi.
        if (level >= 20 || (level >= 15 && !LevelRules.IsJedi(world.Data, player)))
        {
            return;
        }

        // No level known, or too much to pass as an int.
        uint required = LevelRules.ExperienceNeeded(world.Data, level);
        // Both 0 and uint.MaxValue act as markers for "no value". Any value above int.MaxValue
        // would turn negative when cast to int.
        if (required == 0 || required == uint.MaxValue || required > int.MaxValue)
        {
            return;
        }

        world.AddPartyXP((int)required, XpSource.Console, announce: true);
    }

    /// <summary>The 8 <c>SetSkill</c> commands, in skill index order.</summary>
    public static readonly string[] SkillCommands =
    [
        "setcomputeruse", "setdemolitions", "setstealth", "setawareness",
        "setpersuade", "setrepair", "setsecurity", "settreatinjury",
    ];

    /// <summary>The 6 <c>SetAbility</c> commands, in ability index order.</summary>
    public static readonly string[] AbilityCommands =
    [
        "setstrength", "setdexterity", "setconstitution", "setintelligence", "setwisdom", "setcharisma",
    ];

    /// <summary>
    /// This is declared after the command name arrays because static initialisers run in textual
    /// order, so Build sees both arrays already filled.
    /// </summary>
    public static IReadOnlyList<CheatCommand> All { get; } = Build();
}

/// <summary>
/// One cheat command: its label, the argument it takes, and what it runs.
/// </summary>
public sealed record CheatCommand(string Name, CheatArgument Argument, Action<CheatCall> Run);
