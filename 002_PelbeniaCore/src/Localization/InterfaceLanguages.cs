using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelbenia.Core.Localization;

/// <summary>One selectable interface language.</summary>
/// <param name="Code">The language code: "fr", "zh_TW", "pl", ….</param>
/// <param name="EnglishName">The language's name in English, as the choice labels show it.</param>
/// <param name="NativeName">The same name in its own script — 繁體中文, 日本語, Русский.</param>
/// <param name="TlkLanguageId">The game's own language id for this language, if it has one.</param>
/// <param name="PluralForms">The language's Plural-Forms header.</param>
public sealed record InterfaceLanguage(string Code, string EnglishName, string NativeName,
                                       int? TlkLanguageId, string PluralForms);

/// <summary>The interface languages the port can localise into, ordered by their choice
/// numbers: choice 0 is "Auto", choice 1 is the first entry of <see cref="All"/>.</summary>
public static class InterfaceLanguages
{
    /// <summary>The default language's code.</summary>
    public const string English = "en";

    /// <summary>The labels of the choices: "Auto" first, then each language's English name.</summary>
    public static string[] ChoiceLabels()
    {
        // Index 0 is "Auto", so the label at index i matches choice i and ForChoice(i) returns the
        // language at All[i - 1].
        var labels = new List<string> { "Auto" };
        labels.AddRange(All.Select(l => l.EnglishName));
        return labels.ToArray();
    }

    /// <summary>The code of the language at <paramref name="choice"/>, or null for Auto
    /// and out-of-range choices.</summary>
    public static string? ForChoice(int choice)
    {
        // Choice 0 (Auto), negative choices and anything past the last language all give null, so
        // the caller falls back to the installed game's language.
        if (choice < 1 || choice > All.Count)
            return null;
        // Choices are one-based over All; for example, choice 2 gives All[1], "fr".
        return All[choice - 1].Code;
    }

    /// <summary>The chosen language, or the installed game's when the choice is Auto.</summary>
    public static string ForGame(int choice, int? tlkLanguageId, bool cyrillic) =>
        ForChoice(choice) ?? ForInstall(tlkLanguageId, cyrillic);

    /// <summary>The language matching the installed game's language id; Russian for a
    /// Cyrillic install, English when nothing matches.</summary>
    public static string ForInstall(int? tlkLanguageId, bool cyrillic)
    {
        // A Cyrillic install takes priority over the language id, because Russian has no language
        // id of its own to match.
        if (cyrillic)
            return "ru";
        // A missing id is compared as 0, which matches English. An id that no entry carries, such
        // as 6, also ends up as English.
        return All.FirstOrDefault(l => l.TlkLanguageId == tlkLanguageId.GetValueOrDefault())?.Code ?? English;
    }

    /// <summary>The language for a locale name such as "fr-FR" or "zh-Hant-TW"; English
    /// when none matches.</summary>
    public static string ForLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
            return English;
        // Dashes become underscores so that "zh-Hant-TW" and "zh_Hant_TW" split the same way.
        string normalized = locale.Replace('-', '_');
        // Only the part before the first separator is compared with the codes, so "fr_FR" and
        // "fr_CA" both give "fr".
        string lang = normalized.Split('_')[0].ToLowerInvariant();
        if (lang == "zh")
        {
            // Chinese needs the script or region to pick a variant: "Hant", TW, HK or MO mean
            // Traditional, and anything else, including a bare "zh", means Simplified.
            string upper = normalized.ToUpperInvariant();
            if (!upper.Contains("HANT") && !upper.Contains("_TW") && !upper.Contains("_HK") && !upper.Contains("_MO"))
                return "zh_CN";
            return "zh_TW";
        }
        // Codes are matched exactly against the lower-cased language part, so the "zh_TW" and
        // "zh_CN" entries are reached only through the branch above.
        return All.FirstOrDefault(l => l.Code == lang)?.Code ?? English;
    }

    /// <summary>The culture for a language code; the invariant culture when there is none.</summary>
    public static CultureInfo CultureOf(string code)
    {
        try
        {
            // Codes use underscores, but culture names use dashes.
            string tag = code.Replace('_', '-');
            // The two Chinese codes are given their script subtags, so "zh_TW" becomes
            // "zh-Hant-TW".
            string name = tag switch
            {
                "zh-TW" => "zh-Hant-TW",
                "zh-CN" => "zh-Hans-CN",
                _ => tag,
            };
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            // Names the runtime cannot resolve fall back to the invariant culture instead of
            // throwing.
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>All interface languages, in choice order.</summary>
    public static IReadOnlyList<InterfaceLanguage> All { get; } =
    [
        new("en", "English", "English", 0, "nplurals=2; plural=(n != 1);"),
        new("fr", "French", "Français", 1, "nplurals=2; plural=(n > 1);"),
        new("de", "German", "Deutsch", 2, "nplurals=2; plural=(n != 1);"),
        new("it", "Italian", "Italiano", 3, "nplurals=2; plural=(n != 1);"),
        new("es", "Spanish", "Español", 4, "nplurals=2; plural=(n != 1);"),
        new("pl", "Polish", "Polski", 5,
            "nplurals=3; plural=(n==1 ? 0 : n%10>=2 && n%10<=4 && (n%100<10 || n%100>=20) ? 1 : 2);"),
        new("ru", "Russian", "Русский", null,
            "nplurals=3; plural=(n%10==1 && n%100!=11 ? 0 : n%10>=2 && n%10<=4 && (n%100<10 || n%100>=20) ? 1 : 2);"),
        new("ko", "Korean", "한국어", 128, "nplurals=1; plural=0;"),
        new("zh_TW", "Chinese (Traditional)", "繁體中文", 129, "nplurals=1; plural=0;"),
        new("zh_CN", "Chinese (Simplified)", "简体中文", 130, "nplurals=1; plural=0;"),
        new("ja", "Japanese", "日本語", 131, "nplurals=1; plural=0;"),
    ];
}
