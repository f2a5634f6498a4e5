using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// The campaign's identity, recorded in a save so that a load finds the saves of the same
/// campaign. Where a save carries no identity, the party name is the only thing left to match on.
/// </summary>
public static class SaveCampaign
{
    /// <summary>The save field that holds the campaign's identity.</summary>
    public const string Label = "BRCAMPAIGN";

    /// <summary>
    /// Thirty-two hex digits with no dashes, so the identity is a plain token in the save field.
    /// </summary>
    public static string NewId() => System.Guid.NewGuid().ToString("N");

    public static string Read(GffStruct info)
    {
        return !info.Contains(Label) ? "" : info.GetString(Label, "");
    }

    /// <summary>
    /// Identity where there is one, the party name where there is not, `""` where there is
    /// neither.
    /// </summary>
    public static string Key(string campaignId, string pcName)
    {
        // An identity always wins over a name, so two campaigns whose characters share a name stay
        // apart.
        if (campaignId.Length > 0)
        {
            return "id:" + campaignId;
        }
        return pcName.Length > 0 ? "name:" + pcName : "";
    }

    /// <summary>
    /// The key for a running world, as passed to <see cref="SaveSlotFolders.Find"/>.
    /// </summary>
    public static string ForWorld(GameWorld world) => Key(world.Campaign.CampaignId, SaveCharacterName.ForWorld(world));
}
