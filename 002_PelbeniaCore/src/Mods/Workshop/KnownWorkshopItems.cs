using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Workshop;

// The workshop items the launcher knows by number, one number per install language.
public static class KnownWorkshopItems
{
	/// <summary>
	/// The first pair is also the fallback for any install language without its own item.
	/// </summary>
	public static readonly KnownWorkshopItem Tslrcm = new(
		"tslrcm",
		new[] { ("en", "485537937"), ("de", "485551190"), ("ru", "2143250983") },
		"tslrcm");

	public static readonly IReadOnlyList<KnownWorkshopItem> All = new[] { Tslrcm };

	// Which of the known workshop items an id names, or none.
	public static KnownWorkshopItem? Of(string itemId)
		=> All.FirstOrDefault(k => k.Ids.Contains(itemId, StringComparer.Ordinal));

	/// <summary>
	/// Null when the mod id names no workshop item or names one the launcher does not know.
	/// </summary>
	public static KnownWorkshopItem? OfModId(string modId)
		=> WorkshopMods.ItemIdOf(modId) is { } item ? Of(item) : null;

	// A known item's localized title; any other item is named by its id.
	public static string DisplayName(string itemId)
		=> Of(itemId)?.Key == "tslrcm" ? Strings.T("launcher.workshop.tslrcm.name") : Strings.T("launcher.workshop.unnamed", itemId);

	/// <summary>
	/// Items other than the known one have no description: the empty string.
	/// </summary>
	public static string DisplayDescription(string itemId)
		=> Of(itemId)?.Key == "tslrcm" ? Strings.T("launcher.workshop.tslrcm.description") : "";
}
