/*
 * Covers ReplySelector, which parses a comma-separated list of selectors and resolves each against
 * the replies shown. A selector can be a 1-based position, "last", R plus a reply index, or quoted
 * text. Failures give an error that lists every shown reply.
 */
using Pelbenia.Core.Automation;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.Automation;

public class ReplySelectorTests {
    private static readonly ConversationReply[] Shown =
        [new(12, "Do you have the pass?"), new(30, "Goodbye, \"friend\"", Active: false), new(31, "Goodbye.")];

    [Fact]
    public void QueueOfSelectorsPicksAmongTheShownReplies() {
        // Spaces around items are trimmed and empty items are dropped. Quoted text may hold commas
        // and escaped quotes.
        var queue = ReplySelector.ParseList("2, last,R12, \"bye, \\\"fr\" ,\"PASS\",,");

        var picks = queue.Select(s => s.Resolve(Shown)).ToList();

        Assert.Equal(["2", "last", "R12", "\"bye, \\\"fr\"", "\"PASS\""], queue.Select(s => s.ToString()));
        // "2" is position 1, "last" is 2 and R12 is 0. The quoted texts match R30 and R12 as
        // case-insensitive substrings, and the inactive R30 can still be picked.
        Assert.Equal([1, 2, 0, 1, 0], picks.Select(p => p.Position));
        Assert.All(picks, p => Assert.True(p.Ok));
    }

    [Theory]
    [InlineData("4")]
    [InlineData("R99")]
    [InlineData("\"nothing like it\"")]
    public void SelectorThatMatchesNothingSaysWhatWasShown(string text) {
        var pick = ReplySelector.Parse(text).Resolve(Shown);

        Assert.False(pick.Ok);
        // The list gives 1-based positions, R indices and an (inactive) mark, and shows the reply
        // text with its inner quotes as they are.
        Assert.EndsWith("not shown; shown: 1. R12 \"Do you have the pass?\"; 2. R30 (inactive) \"Goodbye, \"friend\"\"; 3. R31 \"Goodbye.\"", pick.Error);
    }

    [Theory]
    [InlineData("0")]
    [InlineData("E3")]
    [InlineData("\"\"")]
    [InlineData("\"open")]
    [InlineData("\"a\" b")]
    [InlineData("\"(\"")]
    public void MalformedSelectorsAreRefused(string text) {
        // Refused: position zero, an entry reference, empty or unclosed quotes, text after the
        // closing quote, and a quoted "(".
        Assert.Throws<FormatException>(() => ReplySelector.Parse(text));
    }

    [Fact]
    public void RouteWithoutADialogueCannotPick() {
        var pick = ReplySelector.Parse("route:E2").Resolve(Shown);
        Assert.Equal("reply route:E2: no dialogue to route through", pick.Error);
    }
}
