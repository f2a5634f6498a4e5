using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Recommended;

/// <summary>Describes the outcome of a recommended mod install without reaching into ViewModel state.</summary>
/// <param name="Ok">True when the mod executable is now installed or already current.</param>
/// <param name="Message">Localized status message shown to the user.</param>
/// <param name="ModId">Catalog id selected for this install; null only for installs with no catalog entry.</param>
/// <param name="Replaced">True when an existing install was replaced or its known assets were restored.</param>
/// <param name="Cancelled">True when the user cancelled during an overwrite/asset-replacement decision.</param>
public sealed record RecommendedModResult(
    bool Ok, string Message, string? ModId, bool Replaced = false, bool Cancelled = false)
{
    /// <summary>Creates a result whose log message is always English, independent of the active UI language.</summary>
    public static RecommendedModResult Of(bool ok, Func<string> message,
                                          string? modId, bool replaced = false, bool cancelled = false) =>
        new(ok, message(), modId, replaced, cancelled) { LogMessage = Strings.InEnglish(message) };

    /// <summary>English text for <see cref="Orchestration.InstallEventKind.RecommendedInstalled" /> Content; falls back to <see cref="Message" />.</summary>
    public string LogMessage { get; init; } = Message;

    /// <summary>Records the mod the result installed as enabled, on a copy of the settings; the caller acts on the result.</summary>
    public ModSettings ApplyTo(ModSettings settings, ModCatalog catalog) =>
        Ok && !Replaced && ModId is { } installedId
            && catalog.Entries.FirstOrDefault(e => !e.Shipped && e.Id == installedId) is { } entry
        ? ModChoices.Set(settings, entry, true)
        : settings;
}
