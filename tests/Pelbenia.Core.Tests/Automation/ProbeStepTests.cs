/*
 * Covers ConsoleSources.ReadStep, which turns one probe line into a command. A leading "?" marks
 * the command as allowed to fail, a "#" after whitespace starts a comment, and trailing space is
 * trimmed. A "#" inside quotes or joined to the text before it stays in the command, and a line
 * with no command left gives null.
 */
using Pelbenia.Core.World.Commands;
using Xunit;

namespace Pelbenia.Core.Tests.Automation;

public class ProbeStepTests {
    // Each line of a --probe file, as ProbeLine.Read hands it to the control channel.
    [Theory]
    [InlineData("? console world.unpause", "console world.unpause", true)]
    [InlineData("wait frames 3  # settle", "wait frames 3", false)]
    [InlineData("party.add 6 # x", "party.add 6", false)]
    [InlineData("\"my cmd\" \"a # b\"#c # note", "\"my cmd\" \"a # b\"#c", false)]
    [InlineData("  # only a comment", null, false)]
    [InlineData("?  ", null, false)]
    public void ProbeLineRunsItsCommandUpToTheComment(string line, string? command, bool mayFail) {
        var step = ConsoleSources.ReadStep(line);

        Assert.Equal(command, step?.Command);
        if (step is { } read) Assert.Equal(mayFail, read.MayFail);
    }
}
