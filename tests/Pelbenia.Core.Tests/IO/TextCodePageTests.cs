/*
 * Checks TextCodePage, which maps text to single-byte code pages. The tests cover which characters
 * a page holds, the byte each one takes, which page a language uses, and rereading text that was
 * decoded through the wrong page. KotorEncoding.CanStore checks against Western when no page is
 * given.
 */
using System.Text;
using Pelbenia.Core.IO;
using Xunit;

namespace Pelbenia.Core.Tests.IO;

public class TextCodePageTests
{
    [Fact]
    public void EachPageHoldsOnlyItsOwnLetters()
    {
        var western = TextCodePage.Western;
        var cyrillic = TextCodePage.ForCodePage(1251);

        Assert.True(western.Holds('é'));
        Assert.False(western.Holds('Ж'));
        Assert.True(cyrillic.Holds('Ж'));
        // A letter the page lacks is not taken for its best fit.
        Assert.False(western.Holds('Ā'));
        Assert.False(western.Holds(0x1F600));
        Assert.False(KotorEncoding.CanStore('Ж'));
        Assert.True(KotorEncoding.CanStore('Ж', cyrillic));
    }

    [Fact]
    public void ByteOfGivesTheCellOrNone()
    {
        // ByteOf returns the byte a character encodes to on the page, or -1 when the page lacks
        // it.
        Assert.Equal(0xE9, TextCodePage.Western.ByteOf('é'));
        Assert.Equal(0xC6, TextCodePage.ForCodePage(1251).ByteOf('Ж'));
        Assert.Equal(-1, TextCodePage.Western.ByteOf('Ж'));
    }

    [Fact]
    public void PagesFollowTheLanguageAndCompareByReference()
    {
        // No language and language 0 both give the one shared Western instance. Language 5 uses
        // page 1250. Code page 0 is not choosable, while 1251 is.
        Assert.Same(TextCodePage.Western, TextCodePage.ForLanguage(null));
        Assert.Same(TextCodePage.Western, TextCodePage.ForLanguage(0));
        Assert.Equal(1250, TextCodePage.ForLanguage(5).CodePage);
        Assert.False(TextCodePage.Choosable(0));
        Assert.True(TextCodePage.Choosable(1251));
    }

    [Fact]
    public void RereadTurnsMisreadTextIntoThePagesOwn()
    {
        var cyrillic = TextCodePage.ForCodePage(1251);
        byte[] stored = cyrillic.Encode("Привет");
        // The Cyrillic bytes decoded as Western give garbled text. Reread encodes that text back
        // through Western and decodes the bytes with the Cyrillic page.
        string misread = TextCodePage.Western.Encoding.GetString(stored);

        Assert.Equal("Привет", cyrillic.Reread(misread, TextCodePage.Western));
    }
}
