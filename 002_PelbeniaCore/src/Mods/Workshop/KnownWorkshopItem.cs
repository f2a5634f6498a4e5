using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.Workshop;

// One known workshop source: the item id it has per install language, and what it stands for.
public sealed record KnownWorkshopItem(
	string Key,
	IReadOnlyList<(string InstallLanguage, string ItemId)> ItemsByLanguage,
	string StandsFor)
{
	/// <summary>
	/// Every language's item id, so any of them identifies the same known item.
	/// </summary>
	public IEnumerable<string> Ids => ItemsByLanguage.Select(i => i.ItemId);

	// The item id for an install language; falls back to the first entry if that language has no item of its own.
	public string ItemFor(string installLanguage)
		=> ItemsByLanguage.FirstOrDefault(i => i.InstallLanguage == installLanguage).ItemId ?? ItemsByLanguage[0].ItemId;

	/// <summary>
	/// A 1251 text page is taken as a hint for the install's interface language.
	/// </summary>
	public string ItemFor(GameInstall install)
		=> ItemFor(Localization.InterfaceLanguages.ForInstall(install.DialogLanguage, install.TextPage.CodePage == 1251));
}
