using System;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Ui;

/// <summary>
/// Localized interface words shared by the panels that draw them.
/// </summary>
public static class ExeWords
{
    /// <summary>
    /// Each word is looked up on every read, so a language change shows at once.
    /// </summary>
    public static string PointsRemaining => Localization.Strings.T("ui.exe.points_remaining");
    public static string CheatUsed => Localization.Strings.T("ui.exe.cheat_used");
    public static string OldSaveGame => Localization.Strings.T("ui.exe.old_save_game");
    public static string CorruptSave => Localization.Strings.T("ui.exe.corrupt_save");
    /// <summary>
    /// The range text and the metres are passed as arguments to the localized format.
    /// </summary>
    public static string RangeLine(string range, int metres) => Localization.Strings.T("ui.exe.range_line", range, metres);
    public static string BadStrRef => Localization.Strings.T("ui.exe.bad_strref");
    public static string WindowSize(int width, int height) => Localization.Strings.T("menu.options.window_size", width, height);
    public static string Fullscreen => Localization.Strings.T("menu.options.fullscreen");
    public static string Windowed => Localization.Strings.T("menu.options.windowed");

    // Without a code page the word is taken as it is.
    public static string OnPage(TextCodePage? page, Func<string> word) =>
        page is { } p ? Localization.Strings.ForPage(p, word) : word();
}
