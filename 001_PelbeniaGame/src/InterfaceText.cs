using System.IO;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Godot;

namespace Pelbenia.Game;

// One place decides the interface language, for every window: the launcher's against the OS locale
// or launcher.json, the game's against its dialog.tlk language or the player's choice.
public static class InterfaceText
{
    public static void UseForLauncher(LauncherPaths paths)
    {
        string chosen = LauncherSettings.Load(paths.SettingsFile).Language;
        // A language in launcher.json that is not in the known list is ignored, and the OS locale
        // decides instead.
        bool overridden = InterfaceLanguages.All.Any(l => l.Code == chosen);
        Use(overridden ? chosen : InterfaceLanguages.ForLocale(OS.GetLocale()), paths.UserDirectory,
            chosen == null ? $"system locale {OS.GetLocale()}" : "launcher.json");
    }

    // The installation's dialog language decides the default.
    public static void UseForGame(GameInstall install, int choice, string userDirectory) =>
        Use(InterfaceLanguages.ForGame(choice, install.DialogLanguage, install.TextPage.CodePage == 1251),
            userDirectory, choice == 0
                ? $"the installation's (dialog.tlk language {install.DialogLanguage})"
                : "Interface Language");

    static void Use(string language, string userDirectory, string why)
    {
        // ??= keeps any handler already set, so calling Use again does not replace it.
        Strings.Missing ??= key => ConsoleLog.Print($"text: no English for key '{key}' (lang/*/en.po)");
        string langDir = Path.Combine(userDirectory, "lang");
        // Each line Strings.Use returns about loading is written to the console log.
        foreach (string line in Strings.Use(language, new[] { langDir }))
            ConsoleLog.Print($"text: {line}");
        ConsoleLog.Print($"text: interface language {language} ({why}){(Directory.Exists(langDir) ? $", with {langDir}" : "")}");
    }
}
