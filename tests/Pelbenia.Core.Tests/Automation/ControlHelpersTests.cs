/*
 * Covers LogTap, a bounded log of lines read through a cursor, and UiControlName, the parser for
 * control paths. A wait cursor starts after the lines logged before the command, skips echo lines
 * and, once a hit is consumed, resumes after it. Control names parse into scopes, a name, indexed
 * parts and an occurrence, all lowercased.
 */
using System.Text.RegularExpressions;
using Pelbenia.Core.Automation;
using Xunit;

namespace Pelbenia.Core.Tests.Automation;

public class ControlHelpersTests {
    [Fact]
    public void WaitFindsEachLogLineOnceAndSkipsOurOwnEchoes() {
        var log = new LogTap();
        log.Add("game: before the command\n");
        log.BeginCommand();
        log.Add("probe: door opened\ncontrol> wait door\r\ngame: door opened\ngame: door opened again\n");
        // WaitStart sits after the lines added before BeginCommand, so "before the command" can
        // never match.
        var cursor = log.WaitStart;

        // The probe line and the control> echo also contain "door", but they are skipped; the
        // first hit is the game line.
        var first = log.Find(ref cursor, new Regex("door|before"));
        // Consuming moves WaitStart past the found line, so the next wait cannot return it again.
        log.Consume(cursor);
        var cursorAgain = log.WaitStart;
        var second = log.Find(ref cursorAgain, new Regex("door"));
        var missCursor = cursorAgain;

        Assert.Equal("game: door opened", first);
        Assert.Equal("game: door opened again", second);
        Assert.Null(log.Find(ref missCursor, new Regex("door")));
        // A miss leaves the cursor at Mark, the end of the log, so a later search resumes there.
        Assert.Equal(log.Mark, missCursor);
    }

    [Fact]
    public void CursorThatScrolledOutResumesAtTheOldestLine() {
        var log = new LogTap();
        log.Add("old match");
        // Capacity filler lines push "old match" out, so cursor 0 now points before the oldest
        // kept line.
        log.Add(string.Join('\n', Enumerable.Repeat("filler", LogTap.Capacity)));
        log.Add("new match");
        long cursor = 0;

        Assert.Equal("new match", log.Find(ref cursor, new Regex("match")));
    }

    [Fact]
    public void ControlNamesReadScopesPartsAndOccurrence() {
        // Surrounding spaces are trimmed, text is lowercased, a part without a number gets 0, and
        // "#1" is the occurrence.
        var name = UiControlName.Parse(" UI/options/list:Row:2:label#1 ");

        Assert.Equal(["options"], name.Scopes);
        Assert.Equal("list", name.Name);
        Assert.Equal([("row", 2), ("label", 0)], name.Parts);
        Assert.Equal(1, name.Index);
        Assert.Equal("ui/options/list:row:2:label:0#1", name.ToString());
        // Scopes and name match case-insensitively and in order, with other path segments allowed
        // between them; a path without "options" fails.
        Assert.True(name.Matches(["game", "Options", "tabs", "LIST"]));
        Assert.False(name.Matches(["tabs", "list"]));
    }

    [Theory]
    [InlineData("options/list")]
    [InlineData("ui//list")]
    [InlineData("ui/list#-1")]
    [InlineData("ui/list::x")]
    [InlineData("ui/list:0")]
    [InlineData("ui/list:row:2a")]
    public void MalformedControlNamesAreRefused(string spec) {
        Assert.Throws<FormatException>(() => UiControlName.Parse(spec));
    }
}
