/*
 * Holds one save-list row as SaveList.ReadEntry and SaveList.Build produce it, with derived
 * properties read from its flags and source. SaveSidePanel carries the side panel's display
 * values.
 */
namespace Pelbenia.Core.World;

/// <summary>One row of the save list.</summary>
public sealed record SaveEntry(int Slot, string? Folder, SaveRowFlags Flags, SaveSource Source,
    string AreaName = "", uint TimePlayed = 0, string? SavedName = null,
    string Portrait0 = "", string Portrait1 = "", string Portrait2 = "", string Screenshot = "",
    string LastModule = "", ulong Timestamp = 0, string PcName = "", int? Difficulty = null,
    string CampaignId = "", int TlkTableGender = 0)
{
    public string Group => SaveCampaign.Key(CampaignId, PcName);

    /// <summary>
    /// A null folder marks the new-save cartouche that Build puts first on the Save screen.
    /// </summary>
    public bool IsNewSlot => Folder is null;

    public string Name => SaveList.NameOf(this)!;
    public bool Exists => (Flags & SaveRowFlags.Existing) != 0;
    public bool Corrupt => (Flags & SaveRowFlags.Corrupt) != 0;
    /// <summary>
    /// Goldberg and Backup sources start read-only, but Build overrides this per root with a `with`
    /// expression.
    /// </summary>
    public bool ReadOnly { get; init; } = Source is SaveSource.Goldberg or SaveSource.Backup;
    /// <summary>
    /// The Delete button needs a row that exists, is not corrupt and is writable.
    /// </summary>
    public bool Deletable => Exists && !Corrupt && !ReadOnly;
}

/// <summary>Everything the save dialog needs besides the row list.</summary>
public sealed record SaveSidePanel(string Planet, string Area, string CentrePortrait, string LeftPortrait,
    string RightPortrait, string ScreenFile, string ScreenTexture, string ScreenText,
    bool ScreenTextCheat, bool DeleteEnabled, bool DeleteDim, bool ActionDim);
