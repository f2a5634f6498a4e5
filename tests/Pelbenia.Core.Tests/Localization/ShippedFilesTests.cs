/*
 * Checks the localization and theme files that ship with the game. The built-in English catalog
 * answers plain, formatted and plural launcher keys. Writing translation files for a language
 * gives one file per component, and their entry counts add up to the English key count. Each
 * game's theme file parses, and the store variant overlay leaves it unchanged.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Xunit;

namespace Pelbenia.Core.Tests.Localization;

public class ShippedFilesTests
{
    [Fact]
    public void TheShippedEnglishAnswersLauncherKeysAndALanguageWithoutTextFallsBackToIt()
    {
        var english = StringCatalog.Load("en");

        Assert.Equal("Play", english.Get("launcher.common.play"));
        Assert.Equal("Starting X", english.Format("launcher.task.starting", ["X"]));
        // Plural picks the singular text for 1 and the plural text for 3. The count shows up in
        // the result even though the argument list is empty.
        Assert.Equal(["Waiting for 1 Workshop item", "Waiting for 3 Workshop items"],
            new long[] { 1, 3 }.Select(n => english.Plural("launcher.workshop.wait.title", n, [])));
        Assert.Empty(english.Problems);
        // The shipped German has no text for this key, so the English text is returned.
        Assert.Equal("Play", StringCatalog.Load("de").Get("launcher.common.play"));
    }

    [Fact]
    public void MakingTranslationFilesWritesEveryPartAndOffersTheLanguage()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var german = InterfaceLanguages.All.Single(l => l.Code == "de");
            var results = TranslationFiles.Write(folder, german, TranslationFiles.BuiltInEnglish());

            Assert.Equal(["chargen", "hud", "launcher", "menu", "options", "ui"], results.Select(r => r.Component));
            Assert.All(results, r => Assert.True(r.Created && File.Exists(r.Path)));
            // The totals across all component files must equal the number of English keys, so no
            // key is dropped from or repeated across components.
            Assert.Equal(StringCatalog.Load("en").Keys.Count(), results.Sum(r => r.Counts.Total));
            // Available scans the given folders, and the files just written are enough for German
            // to be offered.
            Assert.Contains(TranslationFiles.Available([folder]), l => l.Code == "de");
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void BothThemesParseAndTheStoreVariantKeepsThem()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Pelbenia.sln"))) root = root.Parent!;
        string Read(string name) => File.ReadAllText(Path.Combine(root.FullName, "001_PelbeniaGame", "src", "Ui", "Themes", name));

        foreach (var game in new[] { GameKind.K1, GameKind.TSL })
        {
            var theme = UiTheme.Parse(Read(UiTheme.FileName(game)));
            // Overlaying the store variant on a parsed theme must return a theme equal to the
            // original.
            Assert.Equal(theme, UiTheme.ParseVariant(theme, Read(UiTheme.StoreVariantFileName)));
        }
    }
}
