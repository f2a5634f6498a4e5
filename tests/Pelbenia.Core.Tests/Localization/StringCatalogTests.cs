/*
 * Tests the gettext-style PO reader, a catalog built from PO texts, and the plural rule parser.
 * Two inline texts serve as English and Polish sources. The Polish one has a header with a
 * three-form plural rule, a translator comment, a fuzzy entry, and a slot string that uses one
 * more placeholder than English. The catalog test shows which Polish entries are used and which
 * fall back to English.
 */
using Pelbenia.Core.Localization;
using Xunit;

namespace Pelbenia.Core.Tests.Localization;

public class StringCatalogTests
{
    private const string English = """
        msgid "save.done"
        msgstr "Saved."

        msgid "save.count"
        msgid_plural "save.count"
        msgstr[0] "{0} save in {1}"
        msgstr[1] "{0} saves in {1}"

        msgid "save.slot"
        msgstr "Slot {0}"

        msgid "save.old"
        msgstr "Old"
        """;

    /// <summary>
    /// The header entry, with an empty msgid, carries Language and Plural-Forms. This rule maps 1
    /// to form 0, numbers ending in 2 to 4 outside 12 to 14 to form 1, and everything else to form
    /// 2.
    /// </summary>
    private const string Polish = """
        msgid ""
        msgstr ""
        "Language: pl\n"
        "Plural-Forms: nplurals=3; plural=(n==1 ? 0 : n%10>=2 && n%10<=4 && (n%100<10 || n%100>=20) ? 1 : 2);\n"

        #. shown after saving
        msgid "save.done"
        msgstr "Zapisano."

        msgid "save.count"
        msgid_plural "save.count"
        msgstr[0] "{0} zapis w {1}"
        msgstr[1] "{0} zapisy w {1}"
        msgstr[2] "{0} zapisów w {1}"

        msgid "save.slot"
        msgstr "Miejsce {0} {1}"

        #, fuzzy
        msgid "save.old"
        msgstr "Stary"
        """;

    [Fact]
    public void APoFileReadsItsHeaderEntriesAndFlags()
    {
        var po = PoFile.Parse(Polish, "pl.po");

        // The header is not counted as an entry, so four entries remain.
        Assert.Equal(("pl", 4), (po.Language, po.Entries.Count));
        Assert.StartsWith("nplurals=3;", po.PluralForms);
        Assert.Equal(("shown after saving", false), (po.Entries[0].Comment, po.Entries[0].Fuzzy));
        Assert.Equal((true, 3), (po.Entries[1].Plural, po.Entries[1].Forms.Count));
        Assert.True(po.Entries[3].Fuzzy);
        // A msgid repeated in one file is refused, and so is an unknown escape sequence such as
        // backslash-q.
        Assert.Throws<InvalidDataException>(() => PoFile.Parse("msgid \"a\"\nmsgstr \"b\"\n\nmsgid \"a\"\nmsgstr \"c\"", "twice.po"));
        Assert.Throws<InvalidDataException>(() => PoFile.Parse("msgid \"a\"\nmsgstr \"b\\q\"", "escape.po"));
    }

    [Fact]
    public void ACatalogTranslatesByTheLanguagesPluralRuleAndFallsBackToEnglish()
    {
        var catalog = StringCatalog.FromTexts("pl", new Dictionary<string, string[]> { ["en"] = [English], ["pl"] = [Polish] });
        var missing = new List<string>();
        catalog.Missing = missing.Add;

        Assert.Equal("Zapisano.", catalog.Get("save.done"));
        // Through the Polish rule, 1 gives form 0. The numbers 3 and 22 end in 2 to 4 outside the
        // teens and give form 1. The numbers 5 and 12 give form 2, so 12 is not treated like 22.
        Assert.Equal(["1 zapis w A", "3 zapisy w A", "5 zapisów w A", "22 zapisy w A", "12 zapisów w A"],
            new long[] { 1, 3, 5, 22, 12 }.Select(n => catalog.Plural("save.count", n, ["A"])));
        // The Polish entry is marked fuzzy and is not used, so the English text comes back.
        Assert.Equal("Old", catalog.Get("save.old"));
        // The Polish slot text asks for a {1} that English does not have, and with one argument
        // the English text is what comes back.
        Assert.Equal("Slot 4", catalog.Format("save.slot", [4]));
        Assert.Equal("no.such.key", catalog.Get("no.such.key"));
        catalog.Get("no.such.key");
        // An unknown key comes back as itself. Missing receives it only once, even though it was
        // looked up twice.
        Assert.Equal(["no.such.key"], missing);
        Assert.Empty(catalog.Problems);
    }

    [Fact]
    public void APluralRuleRefusesAHeaderWithoutBothFields()
    {
        // A negative count still gives a valid form index: under plural=n%3, -5 gives 2.
        Assert.Equal(2, PluralRule.Parse("nplurals=3; plural=n%3;").FormFor(-5));
        // A header missing plural=, or declaring zero forms, is refused.
        Assert.Throws<InvalidDataException>(() => PluralRule.Parse("nplurals=2;"));
        Assert.Throws<InvalidDataException>(() => PluralRule.Parse("nplurals=0; plural=0;"));
    }
}
