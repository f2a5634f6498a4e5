/*
 * Checks the developer console's member registry, the original-style cheat console and the console
 * session. Members are registered under a root name or for object kinds, and each runs, reads or
 * refuses input from a command line passed to Execute. The tests cover when a member needs a
 * loaded world and how bad numbers and assignments fail. They also cover which members count as
 * cheats, integer scanning in cheat arguments, and the pause a session holds on a world.
 */
using System.Text;
using Pelbenia.Core.World.Commands;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class ConsoleTests
{
    [Fact]
    public void ARootMember_RunsWithItsArguments_AndOneNeedingAWorldWaitsForAModule()
    {
        var registry = new ConsoleRegistry();
        // NoWorld lets the member run while no module is loaded; its result joins its arguments
        // with "+".
        registry.Member("probe", "echo", "WORDS", "echoes its words").NoWorld().Runs(c => string.Join("+", c.Args));
        // Without NoWorld the member needs a world, so running it against a null world fails with
        // "no module loaded".
        registry.Member("probe", "count", "N", "needs the world").Runs(c => c.Int(0).ToString());

        Assert.Equal(new ConsoleResult("a+b"), registry.Execute(null, "probe.echo a b"));
        Assert.Equal(new ConsoleResult("no module loaded", true), registry.Execute(null, "probe.count 3"));
        // Blank input gives an empty result that is not a failure.
        Assert.Equal(new ConsoleResult(""), registry.Execute(null, "   "));
    }

    [Fact]
    public void ABadNumber_FailsWithTheUsage_AndAReadOnlyPropertyRefusesAValue()
    {
        var registry = new ConsoleRegistry();
        // If argument 0 does not parse as an int, the call fails and the text shows the member's
        // usage.
        registry.Member("probe", "twice", "N", "doubles N").NoWorld().Runs(c => (2 * c.Int(0)).ToString());
        // Reads registers a read-only property: reading it prints name=value, and an assignment is
        // refused.
        registry.Member("probe", "name", "", "a name").NoWorld().Reads(_ => "x");

        ConsoleResult bad = registry.Execute(null, "probe.twice many");
        ConsoleResult assigned = registry.Execute(null, "probe.name = y");

        Assert.True(bad.Failed);
        Assert.Contains("usage: ", bad.Text);
        Assert.Equal(new ConsoleResult("name=x"), registry.Execute(null, "probe.name"));
        Assert.Equal(new ConsoleResult("name is read-only", true), assigned);
    }

    [Fact]
    public void AnObjectMember_ForKindsAlreadyTaken_IsARegistrationError()
    {
        var registry = new ConsoleRegistry();
        registry.Member(ObjectKinds.Creature, "hp", helpText: "hit points");

        // Creature | Door overlaps the Creature kind that "hp" already has, so the registration
        // throws.
        Assert.Throws<InvalidOperationException>(() => registry.Member(ObjectKinds.Creature | ObjectKinds.Door, "hp", help: "hit points"));
    }

    [Fact]
    public void RootMembersCheatOnlyWhereTheirRootSaysSo_ObjectMembersAlways_AndTheirOwnRuleWins()
    {
        var registry = new ConsoleRegistry();
        // Every member of the "cheaty" root counts as a cheat unless it says otherwise.
        registry.Root("cheaty").MembersCheat = true;

        Assert.Equal(ConsoleCheat.Never, registry.CheatRule(registry.Member("plain", "read").Member));
        Assert.Equal(ConsoleCheat.Always, registry.CheatRule(registry.Member("cheaty", "give").Member));
        // NoCheat on the member overrides its root's rule.
        Assert.Equal(ConsoleCheat.Never, registry.CheatRule(registry.Member("cheaty", "look").NoCheat().Member));
        // Object members count as cheats without any root setting.
        Assert.Equal(ConsoleCheat.Always, registry.CheatRule(registry.Member(ObjectKinds.Creature, "kill").Member));
    }

    [Fact]
    public void TheCheatConsole_NamesAnUnknownVerb()
        => Assert.Equal("Function nosuch not found", new CheatConsole().Execute("nosuch 3", null!, null));

    [Fact]
    public void OnlyRespec_FollowsTheOriginalCheats_AndItAloneLeavesTheGameUncheated()
    {
        // All holds the original cheats first, then exactly one added command, respec, which alone
        // does not mark the game as cheated.
        Assert.Equal(CheatCommands.OriginalCount + 1, CheatCommands.All.Count);
        CheatCommand respec = Assert.Single(CheatCommands.Pelbenia);
        Assert.Equal("respec", respec.Name);
        Assert.False(respec.MarksCheat);
        Assert.All(CheatCommands.All.Take(CheatCommands.OriginalCount), c => Assert.True(c.MarksCheat));
    }

    [Fact]
    public void TheIconMember_ShowsAnEffectIcon_AndOffTakesItAway()
    {
        var registry = new ConsoleRegistry();
        // Register adds the world members, among them player.icon.
        WorldConsole.Register(registry);
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]>
        {
            ["effecticon.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel IconResRef Priority\n0 None **** ****\n1 Poison ia_poison 1\n"),
        });

        ConsoleResult shown = registry.Execute(fixture.World, "player.icon 1");
        ConsoleResult off = registry.Execute(fixture.World, "player.icon off");

        // "icon 1" adds icon 1 to the player's list, and "icon off" clears the whole list.
        Assert.EndsWith(": icons [1]", shown.Text);
        Assert.EndsWith(": icons []", off.Text);
    }

    /// <summary>
    /// ScanInt skips leading spaces, takes a sign and digits, and stops at the first other
    /// character. It clamps overflow to int.MaxValue and gives null when no digit comes first, as
    /// with "-" or "x1".
    /// </summary>
    [Theory]
    [InlineData("  -42abc", -42)]
    [InlineData("99999999999", int.MaxValue)]
    [InlineData("-", null)]
    [InlineData("x1", null)]
    public void ACheatNumber_IsScannedAsTheConsoleReadsIt(string text, int? value)
        => Assert.Equal(value, CheatConsole.ScanInt(text));

    [Fact]
    public void TheConsoleOpenedOverAnotherWorld_ReleasesThePauseItHeldOnTheFirst()
    {
        using var first = new WorldFixture();
        using var second = new WorldFixture();
        var session = new ConsoleSession();

        // Opening the session over the second world releases the pause it held on the first, so
        // only the second stays paused.
        session.Open(first.World, null, false);
        session.Open(second.World, null, false);

        Assert.False(first.World.IsPaused);
        Assert.True(second.World.IsPaused);
    }
}
