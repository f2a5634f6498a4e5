using System.Linq;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// Everything the DeadlyStream card needs to show and do, boiled down from the bag and the
/// catalog. Plain data, so the card's behaviour is unit-testable.
/// </summary>
public sealed record TslrcmRow(
    bool SteamInstall,
    string ItemId,
    WorkshopItem? Subscribed,
    ModEntry? Managed,
    bool ManagedOn)
{
    /// <summary>The Steam-page URL for the item — where a subscribe happens.</summary>
    public static string SteamPage(string itemId) => "steam://url/CommunityFilePage/" + itemId;

    /// <summary>
    /// The itemId passed in is stored as given, and Subscribed is the snapshot item with that
    /// same id.
    /// </summary>
    public static TslrcmRow For(
        InstallSource source,
        string itemId,
        WorkshopSnapshot? workshop,
        ModCatalog catalog,
        ModSettings settings)
    {
        // Match on the id, not its position: the snapshot lists multiple ids in sighting
        // order, and "the first one found" would point a second TSLRCM at the first one's
        // folder.
        WorkshopItem? item = workshop?.Items.FirstOrDefault(i => string.Equals(i.Id, itemId, StringComparison.Ordinal));
        // Only a user-installed copy counts: shipped entries and workshop-backed entries are
        // skipped, so a workshop subscription never shows up here as a DeadlyStream install.
        ModEntry? managed = catalog.Entries.FirstOrDefault(e => !e.Shipped && !e.IsWorkshop && e.Id == KnownWorkshopItems.Tslrcm.StandsFor);
        // ManagedOn is false whenever there is no managed entry, so Status can fall back to the
        // workshop or not-installed card.
        return new TslrcmRow(source == InstallSource.Steam, itemId, item, managed, managed != null && ModChoices.IsOn(settings, managed));
    }

    /// <summary>Which card the DeadlyStream line renders as.</summary>
    public TslrcmStatus Status =>
        Managed != null && (ManagedOn || Subscribed == null)
            ? TslrcmStatus.FromDeadlyStream
            : Subscribed == null ? TslrcmStatus.NotInstalled : TslrcmStatus.FromWorkshop;

    /// <summary>Offered only on a Steam install, which can open the Steam page.</summary>
    public bool ShowsSubscribe => Status == TslrcmStatus.NotInstalled && SteamInstall;

    /// <summary>What the name's and description's tooltip reads.</summary>
    public string Tooltip => Strings.T("launcher.workshop.tslrcm.name") + "\n" + Strings.T("launcher.workshop.tslrcm.description");
}
