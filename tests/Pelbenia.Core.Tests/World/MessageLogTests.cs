/*
 * Tests MessageLog's bounded feedback, combat and dialog lists.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class MessageLogTests {
    [Fact]
    public void AFullLogDropsItsOldestLine() {
        var log = new MessageLog();
        // Capacity + 1 lines push out the first line, "0", which leaves "1" through Capacity.
        for (int i = 0; i <= MessageLog.Capacity; i++) log.AddFeedback(i.ToString());

        Assert.Equal(MessageLog.Capacity, log.Feedback.Count);
        Assert.Equal("1", log.Feedback[0].Text);
        Assert.Equal(MessageLog.Capacity.ToString(), log.Feedback[^1].Text);
    }

    [Fact]
    public void CombatLinesStayOutOfTheNonCombatListAndEmptyLinesAreDropped() {
        var log = new MessageLog();
        // A combat-flagged feedback line stays in Feedback but not in NonCombatFeedback; AddCombat
        // fills only Combat, and an empty dialog line is dropped.
        log.AddFeedback("hit", combat: true);
        log.AddFeedback("found a key");
        log.AddCombat("round");
        log.AddDialog("", "Carth");

        Assert.Equal(new[] { "hit", "found a key" }, log.Feedback.Select(m => m.Text));
        Assert.Equal(new[] { "found a key" }, log.NonCombatFeedback.Select(m => m.Text));
        Assert.Equal(new[] { "round" }, log.Combat.Select(m => m.Text));
        Assert.Empty(log.Dialog);
    }
}
