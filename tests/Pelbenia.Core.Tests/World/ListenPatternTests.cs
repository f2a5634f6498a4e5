/*
 * Checks ListenPattern.Matches, which tests a spoken line against a listen pattern without regard
 * to case.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class ListenPatternTests {
    [Fact]
    public void AListenerHearsAWildcardLineWithoutRegardToCase() {
        // *n takes only a number, so "lots" fails.
        Assert.True(ListenPattern.Matches("give me *n credits", "Give me 200 CREDITS"));
        Assert.False(ListenPattern.Matches("give me *n credits", "give me lots credits"));
    }

    /// <summary>
    /// An alternative must cover the whole text, so "yes please" and "xb" fail.
    /// </summary>
    [Theory]
    [InlineData("yes|no", "no", true)]
    [InlineData("yes|no", "yes please", false)]
    [InlineData("a|b", "xb", false)]
    [InlineData("(hi|hello) *a", "hello there", true)]
    public void EachAlternativeMustCoverTheWholeLine(string pattern, string text, bool heard) =>
        Assert.Equal(heard, ListenPattern.Matches(pattern, text));

    [Fact]
    public void AnEmptyPatternHearsNothingAndATrailingNewlineIsNoMatch() {
        Assert.False(ListenPattern.Matches("", ""));
        // The trailing newline is not ignored.
        Assert.False(ListenPattern.Matches("hi", "hi\n"));
    }

    [Fact]
    public void AnUnknownWildcardOrAnUnbalancedGroupIsPlainText() {
        // The unknown wildcard *x and the unmatched parenthesis are matched as literal characters.
        Assert.True(ListenPattern.Matches("a*x", "A*X"));
        Assert.True(ListenPattern.Matches("(hi", "(HI"));
        Assert.False(ListenPattern.Matches("(hi", "hi"));
    }
}
